/*
 * Wraps a received byte array in a BinaryReader, adding count-prefixed blob and string reads for
 * the messages' Read methods.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace GungeonRounds.Net
{
    public sealed class PacketReader
    {
        private readonly BinaryReader _r;

        /// <summary>
        /// Null data gives an empty stream, so the first read throws EndOfStreamException.
        /// </summary>
        public PacketReader(byte[] data) { _r = new BinaryReader(new MemoryStream(data ?? new byte[0])); }

        /// <summary>
        /// For example, 23 after reading 9 bytes of a 32-byte packet.
        /// </summary>
        public long Left { get { return _r.BaseStream.Length - _r.BaseStream.Position; } }

        public byte ReadByte() { return _r.ReadByte(); }
        public bool ReadBoolean() { return _r.ReadBoolean(); }
        public short ReadInt16() { return _r.ReadInt16(); }
        public ushort ReadUInt16() { return _r.ReadUInt16(); }
        public int ReadInt32() { return _r.ReadInt32(); }
        public float ReadSingle() { return _r.ReadSingle(); }

        public Vector2 Vec2()
        {
            float x = _r.ReadSingle(), y = _r.ReadSingle();
            return new Vector2(x, y);
        }

        /// <summary>
        /// A blob with a four-byte count in front of it, capped at max bytes.
        /// </summary>
        public byte[] Blob(int max)
        {
            int n = _r.ReadInt32();
            // A count of zero or less gives an empty array.
            if (n <= 0) return new byte[0];
            // A count of 3000 with max 2048 reads 2048 bytes; ReadBytes returns fewer if the
            // stream ends first.
            byte[] b = _r.ReadBytes(Math.Min(n, max));
            return b;
        }

        public string Str(int max)
        {
            // The length is a single byte, 0 to 255, before the cap.
            int n = Math.Min(_r.ReadByte(), max);
            byte[] b = _r.ReadBytes(n);
            return Encoding.UTF8.GetString(b);
        }
    }
}
