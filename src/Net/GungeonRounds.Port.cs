using System;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace GungeonRounds.Net
{
    /// <summary>
    /// The reader every message uses. Every read is checked against its cap and what is
    /// left of the packet, and anything out of range throws BadPacketException, which
    /// the receive path in NetSession answers by dropping that packet.
    /// </summary>
    public sealed class PacketReader : BinaryReader
    {
        public const int MaxPacket = 32 * 1024;
        public const int MaxString = 256;
        public const int MaxBlob = 8 * 1024;

        /// <summary>
        /// The stream covers only this message's slice of the array, so Length and Position are
        /// relative to the slice. Left is what remains of this message, not of the whole packet.
        /// </summary>
        public int Left { get { return (int)(BaseStream.Length - BaseStream.Position); } }

        public PacketReader(byte[] data) : this(data, 0, data != null ? data.Length : 0) { }

        public PacketReader(byte[] data, int offset, int count)
            : base(new MemoryStream(data ?? new byte[0], offset, count, false), Encoding.UTF8)
        {
            // A bundle reads every entry out of one array, so the stream is over it by
            // offset instead of being copied out of it.
        }

        private static void Fail(string why) { throw new BadPacketException(why); }

        public string Str(int maxBytes)
        {
            // The length is checked against the cap and against what is left before any bytes are
            // read. A forged length therefore never allocates. The cap is in bytes, not
            // characters.
            int n = base.Read7BitEncodedInt();
            if (n < 0 || n > maxBytes) Fail("string of " + n + " bytes (cap " + maxBytes + ")");
            if (n > Left) Fail("string of " + n + " bytes with " + Left + " left");
            return n == 0 ? "" : Encoding.UTF8.GetString(base.ReadBytes(n));
        }

        /// <summary>
        /// Every ReadString in a message's Read goes through the 256-byte cap.
        /// </summary>
        public override string ReadString() { return Str(MaxString); }

        public override byte[] ReadBytes(int count)
        {
            if (count < 0 || count > Left) Fail("read of " + count + " bytes with " + Left + " left");
            return base.ReadBytes(count);
        }

        /// <summary>A length-prefixed byte blob. The prefix is an int, so every cap check
        /// that consumes one has to catch negative and huge values, not just over-cap ones.</summary>
        public byte[] Blob(int maxBytes)
        {
            // The prefix is a four-byte signed int, so a negative value is rejected as well.
            int n = ReadInt32();
            if (n < 0 || n > maxBytes) Fail("blob of " + n + " bytes (cap " + maxBytes + ")");
            if (n > Left) Fail("blob of " + n + " bytes with " + Left + " left");
            return base.ReadBytes(n);
        }

        /// <summary>A count, checked against both the caller's limit and what could
        /// possibly fit in what is left of the packet before any buffer is made.</summary>
        public int Count(int n, int minBytesEach, int max, string what)
        {
            if (n < 0 || n > max) Fail(what + ": count " + n + " (cap " + max + ")");
            // The multiply is done in long so a huge count cannot wrap around and pass the test.
            // This runs before the caller allocates anything. For example, 10 items of at least 8
            // bytes each need 80 bytes, so they fail with 50 left. A minimum of zero or less is
            // treated as one byte per item.
            if ((long)n * Math.Max(1, minBytesEach) > Left)
                Fail(what + ": " + n + " items can't fit in " + Left + " bytes");
            return n;
        }

        public override float ReadSingle()
        {
            float f = base.ReadSingle();
            // Infinity and NaN fail on their own. Any finite value beyond a billion in magnitude
            // is rejected too.
            if (float.IsNaN(f) || float.IsInfinity(f) || Mathf.Abs(f) > 1e9f) Fail("bad number");
            return f;
        }

        // Positions are kept within MaxCoord on both axes.
        public const float MaxCoord = 100000f;
        public Vector2 Vec2()
        {
            // Both coordinates have already passed the ReadSingle checks, so only the tighter map
            // bound is tested here.
            float x = ReadSingle(), y = ReadSingle();
            if (Mathf.Abs(x) > MaxCoord || Mathf.Abs(y) > MaxCoord) Fail("position off the map");
            return new Vector2(x, y);
        }
    }
}
