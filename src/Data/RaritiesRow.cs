/*
 * One rarity's early, mid and late weights, an int MinStage, and a ColorHex string. Numbers that
 * are never assigned stay 0.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class RaritiesRow
    {
        public string Id;
        public float WeightEarly;
        public float WeightMid;
        public float WeightLate;
        public int MinStage;
        public string ColorHex;

        public string Verified;

        public RaritiesRow() { }
    }
}
