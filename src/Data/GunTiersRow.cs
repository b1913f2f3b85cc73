/*
 * One tier's three weights, for early, mid and late, plus a ColorHex string. The weights default
 * to zero.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class GunTiersRow
    {
        public string Id;
        public float WeightEarly;
        public float WeightMid;
        public float WeightLate;
        public string ColorHex;

        public string Verified;

        public GunTiersRow() { }
    }
}
