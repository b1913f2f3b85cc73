/*
 * Holds one enemy's Guid, Name, Hp, Money, Weight and Tier, plus the Chambers it lists. Chambers
 * stays null unless it is assigned.
 */
using System;
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class EnemiesRow
    {
        public string Id;
        public string Guid;
        public string Name;

        public float Hp;
        public int Money;
        public int Weight;
        public int Tier;
        public string[] Chambers;

        public string Verified;

        public EnemiesRow() { }
    }
}
