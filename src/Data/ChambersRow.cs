/*
 * Holds one chamber entry as plain fields: its Order, Name, prefab and scene strings, highest
 * enemy tier and two enemy multipliers.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class ChambersRow
    {
        public string Id;
        public int Order;
        public string Name;
        public string DungeonPrefab;
        public string Scene;
        public int EnemyTierMax;
        /// <summary>
        /// Both multipliers default to 0 when unset, not 1.
        /// </summary>
        public float EnemyHpMult;
        public float EnemyDamageMult;
        public string Verified;
    }
}
