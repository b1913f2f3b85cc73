/*
 * Plain record pairing a boss Id and Guid with its Name, Chamber and Verified text.
 */
using System;
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class BossesRow
    {
        public string Id;
        public string Guid;
        public string Name;
        public string Chamber;
        public string Verified;
    }
}
