/*
 * Defines messages for extra shop time, taunts, votes, status snapshots, player looks and relic
 * events. Most are reliable, but MsgStatus is always unreliable and MsgRelic chooses per instance
 * from its Kind. Each one writes a fixed sequence of fields that Read mirrors in the same order.
 */
using System.IO;
using UnityEngine;

namespace GungeonRounds.Net
{
    public sealed class MsgShopTime : INetMsg
    {
        public const byte CODE = 38;
        public byte Slot; public float Extra;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Extra); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Extra = r.ReadSingle(); }
    }

    public sealed class MsgTaunt : INetMsg
    {
        public const byte CODE = 48;
        public byte Slot, Kind, Line;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Kind); w.Write(Line); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Kind = r.ReadByte(); Line = r.ReadByte(); }
    }

    public sealed class MsgVote : INetMsg
    {
        public const byte CODE = 49;
        public byte Slot; public byte Choice; public bool Decided;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Choice); w.Write(Decided); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Choice = r.ReadByte(); Decided = r.ReadBoolean(); }
    }

    public sealed class MsgStatus : INetMsg
    {
        public const byte CODE = 43;
        /// <summary>
        /// MsgPvpHit sends the four status values as 4-byte floats, but this message packs each
        /// into one byte, so the whole snapshot is 6 bytes.
        /// </summary>
        public byte Slot; public byte Burn, Chill, Shock, Toxin; public byte Flags;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return false; } }
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Burn); w.Write(Chill); w.Write(Shock); w.Write(Toxin); w.Write(Flags); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Burn = r.ReadByte(); Chill = r.ReadByte(); Shock = r.ReadByte(); Toxin = r.ReadByte(); Flags = r.ReadByte(); }
    }

    public sealed class MsgLook : INetMsg
    {
        public const byte CODE = 46;
        public string Look;
        /// <summary>
        /// Color starts at -1 when not set and is written as-is after the Look string. A null Look
        /// goes out as an empty string.
        /// </summary>
        public int Color = -1;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Look ?? ""); w.Write(Color); }
        public void Read(PacketReader r) { Look = r.Str(128); Color = r.ReadInt32(); }
    }

    public sealed class MsgRelic : INetMsg
    {
        public const byte CODE = 54;
        public byte Kind, Slot, A; public int B;
        public Vector2 P1, P2; public float F;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Reliability is computed from Kind each time the property is read: Kind 1 is unreliable
        /// and every other Kind is reliable. Kind must therefore be set before Reliable is checked.
        /// </summary>
        public bool Reliable { get { return Kind != 1; } }
        public void Write(BinaryWriter w)
        {
            // Every Kind writes the same 27-byte layout: three bytes, B as 4 bytes, four floats
            // for P1 and P2, then F.
            w.Write(Kind); w.Write(Slot); w.Write(A); w.Write(B);
            w.Write(P1.x); w.Write(P1.y); w.Write(P2.x); w.Write(P2.y);
            w.Write(F);
        }
        public void Read(PacketReader r)
        {
            Kind = r.ReadByte(); Slot = r.ReadByte(); A = r.ReadByte(); B = r.ReadInt32();
            // C# evaluates constructor arguments left to right, so the first float read becomes x
            // and the second becomes y. This matches the x-then-y order that Write uses.
            P1 = new Vector2(r.ReadSingle(), r.ReadSingle());
            P2 = new Vector2(r.ReadSingle(), r.ReadSingle());
            F = r.ReadSingle();
        }
    }
}
