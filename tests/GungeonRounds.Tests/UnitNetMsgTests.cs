/*
 * Checks the message layer with no running game. Every code that MsgFactory knows is filled with
 * per-field values, encoded by NetSession.Encode and read back, and it must come back equal with
 * no bytes left over. Every INetMsg class in the assembly must have a factory case. A table of
 * hand-written malformed byte strings checks that PacketReader throws BadPacketException instead
 * of reading past its data or taking absurd values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GungeonRounds.Net;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // Every message survives the wire, and the reader refuses what no writer makes.
    public class UnitNetMsgTests
    {
        /// <summary>
        /// Values are offset by the field index k, so two fields read back in swapped order will
        /// differ. The é in strings exercises non-ASCII encoding.
        /// </summary>
        static object Fill(Type t, int k)
        {
            if (t == typeof(byte)) return (byte)(k + 1);
            if (t == typeof(bool)) return true;
            if (t == typeof(short)) return (short)(-1000 - k);
            if (t == typeof(ushort)) return (ushort)(40000 + k);
            if (t == typeof(int)) return -100000 - k;
            if (t == typeof(float)) return 1.5f + k;
            if (t == typeof(string)) return "s" + k + "\u00e9";
            if (t == typeof(Vector2)) return new Vector2(k + 0.25f, -(k + 0.5f));
            if (t == typeof(byte[])) return new byte[] { 1, 2, 3, (byte)k };
            throw new InvalidOperationException("no filler for a field of type " + t);
        }

        static bool Same(object a, object b)
        {
            // Arrays are compared by content, because Equals compares byte arrays by reference.
            if (a is byte[] x && b is byte[] y) return x.SequenceEqual(y);
            return Equals(a, b);
        }

        [Fact]
        public void UnitEveryMessageKindRoundTripsThroughFactoryAndReader()
        {
            var known = new HashSet<Type>();
            // Probes all 256 possible first bytes. A null from the factory means the code is
            // unused.
            for (int code = 0; code < 256; code++)
            {
                var m = MsgFactory.Create((byte)code);
                if (m == null) continue;
                Assert.Equal((byte)code, m.Code);
                known.Add(m.GetType());

                var fields = m.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(m, Fill(fields[i].FieldType, i));
                var data = NetSession.Encode(m);
                Assert.Equal((byte)code, data[0]);

                var back = MsgFactory.Create(data[0]);
                // Reading starts after the code byte. Left must reach 0, so a reader that skips a
                // field or reads too little fails as well as one that misreads.
                var r = new PacketReader(data, 1, data.Length - 1);
                back.Read(r);
                Assert.True(r.Left == 0, m.GetType().Name + " left " + r.Left + " bytes unread");
                foreach (var f in fields)
                    Assert.True(Same(f.GetValue(m), f.GetValue(back)),
                        m.GetType().Name + "." + f.Name + ": wrote " + f.GetValue(m) + ", read " + f.GetValue(back));
            }
            // Every message class in the mod has a case in the factory, or its packets are dropped.
            var all = typeof(INetMsg).Assembly.GetTypes()
                .Where(t => typeof(INetMsg).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
            foreach (var t in all) Assert.True(known.Contains(t), t.Name + " has no MsgFactory case");
        }

        // Each case: the bytes, and the read that must refuse them.
        static readonly Dictionary<string, KeyValuePair<byte[], Action<PacketReader>>> Bad = new Dictionary<string, KeyValuePair<byte[], Action<PacketReader>>>
        {
            // Short: a length or count that claims more than the packet holds.
            ["string longer than the packet"] = Case(w => { w.Write((byte)10); w.Write((byte)65); }, r => r.Str(64)),
            ["blob longer than the packet"] = Case(w => { w.Write(100); w.Write((byte)1); }, r => r.Blob(4096)),
            ["count that cannot fit"] = Case(w => w.Write(0L), r => r.Count(10, 8, 100, "items")),
            // Oversized: over the caller's cap, and a negative length.
            ["string over its cap"] = Case(w => w.Write(new string('a', 40)), r => r.Str(32)),
            ["negative blob length"] = Case(w => { w.Write(-1); w.Write(0); }, r => r.Blob(4096)),
            ["count over its cap"] = Case(w => w.Write(new byte[64]), r => r.Count(11, 1, 10, "items")),
            // A non-finite number, and a position off the map.
            ["NaN"] = Case(w => w.Write(float.NaN), r => r.ReadSingle()),
            ["position off the map"] = Case(w => { w.Write(1f); w.Write(200000f); }, r => r.Vec2()),
        };

        /// <summary>
        /// Captures whatever the writer emitted as the packet's bytes. Each case pairs those bytes
        /// with the read that must fail.
        /// </summary>
        static KeyValuePair<byte[], Action<PacketReader>> Case(Action<BinaryWriter> write, Action<PacketReader> read)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return new KeyValuePair<byte[], Action<PacketReader>>(ms.ToArray(), read);
        }

        /// <summary>
        /// Supplies each case name as a test row, so every case passes or fails on its own.
        /// </summary>
        public static IEnumerable<object[]> BadNames() => Bad.Keys.Select(k => new object[] { k });

        [Theory]
        [MemberData(nameof(BadNames))]
        public void UnitPacketReaderRejects(string what)
        {
            var c = Bad[what];
            Assert.Throws<BadPacketException>(() => c.Value(new PacketReader(c.Key)));
        }
    }
}
