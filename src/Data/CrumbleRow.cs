/*
 * Pairs a time value AtS with a FloorPct value; the empty constructor sets nothing.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class CrumbleRow
    {
        public string Id;
        public float AtS;
        public float FloorPct;

        public string Verified;

        public CrumbleRow() { }
    }
}
