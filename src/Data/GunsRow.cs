/*
 * One gun entry. GunPool copies these from Sheets.Guns and also creates new ones for database
 * guns, using Id "gun_" plus the PickupId.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class GunsRow
    {
        public string Id;
        /// <summary>
        /// GunPool and GunRanges match PickupId against Gungeon pickup ids.
        /// </summary>
        public int PickupId;
        public string Name;
        public string Tier;
        public int Price;

        public string Verified;

        public GunsRow() { }
    }
}
