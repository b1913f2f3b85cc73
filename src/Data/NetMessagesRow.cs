/*
 * One message entry: an int Code plus text for channel, sender, fields and when, with no logic.
 */
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class NetMessagesRow
    {
        public string Id;
        public int Code;
        public string Channel;
        public string Sender;
        public string Fields;
        public string When;

        public string Verified;

        public NetMessagesRow() { }
    }
}
