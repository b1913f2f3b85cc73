using System;

namespace GungeonRounds.Net
{
    // Thrown when a packet can't be read.
    public sealed class BadPacketException : Exception
    {
        /// <summary>
        /// The message carries the reason the packet couldn't be read.
        /// </summary>
        public BadPacketException(string why) : base(why) { }
    }
}
