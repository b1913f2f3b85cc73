/*
 * One relic's text fields, plus two plain floats, Value and Value2, and a Cosmetic string.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class RelicsRow
    {
        public string Id;
        public string Name;
        public string Description;
        public string ColorHex;
        public float Value;
        public float Value2;
        public string Cosmetic;

        public string Verified;
    }
}
