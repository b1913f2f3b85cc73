/*
 * Describes one hook as text: target type and method, kind, system and purpose, with no logic
 * attached.
 */
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class HooksRow
    {
        public string Id;
        public string TargetType;
        public string TargetMethod;
        public string Kind;
        public string System;
        public string Purpose;

        public string Verified;

        public HooksRow() { }
    }
}
