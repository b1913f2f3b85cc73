/*
 * Seven reliable network messages, each with a fixed one-byte code. Each Write puts its fields on
 * the wire in a set order, and the matching Read must take them back in that same order. Byte
 * arrays go out as an Int32 length followed by the bytes. On reading, Blob and Str are given a
 * cap: 2048 for the roster, 64 for the stage roster, 512 for spawns and 256 for looks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GungeonRounds.Fighters;

// Left out of the build (see GungeonRounds.csproj): the first copies of these messages, moved here
// verbatim from Msg.cs. The copies in the build are in CoreMsgs.cs (MsgWelcome, MsgRoster,
// MsgStartStage, MsgStageReady, MsgRoundGo), OtherMsgs.cs (MsgLook, MsgTaunt) and BattleMsgs2.cs
// (MsgRoll).
namespace GungeonRounds.Net
{
    public sealed class MsgWelcome : INetMsg
    {
        public const byte CODE = 2;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Every message here is sent reliable.
        /// </summary>
        public bool Reliable { get { return true; } }
        public byte Slot;
        public void Write(BinaryWriter w) { w.Write(Slot); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); }
    }

    public sealed class MsgRoster : INetMsg
    {
        public const byte CODE = 3;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte[] Data;
        /// <summary>
        /// A null Data is written as length 0 with no bytes, so the length prefix is always
        /// present.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write((Data ?? new byte[0]).Length); w.Write(Data ?? new byte[0]); }
        public void Read(PacketReader r) { Data = r.Blob(2048); }
    }

    public sealed class MsgStartStage : INetMsg
    {
        public const byte CODE = 4;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte StageSeed;
        public byte BossSeed;
        public byte[] Roster;
        public int Variant;
        public int Options;

        /// <summary>
        /// The wire order is StageSeed, BossSeed, roster length and bytes, Variant, Options.
        /// Reordering Write without Read shifts every later field.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(StageSeed); w.Write(BossSeed); w.Write((Roster ?? new byte[0]).Length); w.Write(Roster ?? new byte[0]); w.Write(Variant); w.Write(Options); }
        /// <summary>
        /// The roster cap of 64 is far below MsgRoster's 2048, though both carry roster bytes.
        /// </summary>
        public void Read(PacketReader r) { StageSeed = r.ReadByte(); BossSeed = r.ReadByte(); Roster = r.Blob(64); Variant = r.ReadInt32(); Options = r.ReadInt32(); }
    }

    public sealed class MsgStageReady : INetMsg
    {
        public const byte CODE = 5;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public void Write(BinaryWriter w) { w.Write(Slot); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); }
    }

    public sealed class MsgRoundGo : INetMsg
    {
        public const byte CODE = 6;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte[] Spawns;
        /// <summary>
        /// Variant is a byte here but an int in MsgStartStage, so each takes a different number of
        /// bytes on the wire.
        /// </summary>
        public byte Variant;
        public void Write(BinaryWriter w) { w.Write((Spawns ?? new byte[0]).Length); w.Write(Spawns ?? new byte[0]); w.Write(Variant); }
        /// <summary>
        /// Variant is read only when a byte is left, so a message that ends right after Spawns
        /// reads as Variant 0.
        /// </summary>
        public void Read(PacketReader r) { Spawns = r.Blob(512); Variant = r.Left >= 1 ? r.ReadByte() : (byte)0; }
    }

    public sealed class MsgLook : INetMsg
    {
        public const byte CODE = 46;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public string Looks;

        /// <summary>
        /// A null Looks goes out as an empty string. BinaryWriter writes it with a length prefix
        /// ahead of the UTF-8 bytes.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Looks ?? ""); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Looks = r.Str(256); }
    }

    public sealed class MsgTaunt : INetMsg
    {
        public const byte CODE = 48;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public byte Taunt;
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Taunt); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Taunt = r.ReadByte(); }
    }

    public sealed class MsgRoll : INetMsg
    {
        public const byte CODE = 15;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public UnityEngine.Vector2 Dir;
        /// <summary>
        /// Dir is sent as two floats, x then y, and Vec2 reads them back.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Dir.x); w.Write(Dir.y); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Dir = r.Vec2(); }
    }
}
