/*
 * Defines the reliable session messages for a roster, a stage start, a stage-ready report, the go
 * signal for a round and a welcome. BinaryWriter.Write(byte[]) emits no length of its own, so each
 * byte array goes out as an int count followed by the raw bytes. A null array is written as an
 * empty one with count 0. Strings use BinaryWriter's own length-prefixed UTF-8 form, and a null
 * string is sent as an empty one.
 */
using System.IO;
using UnityEngine;

namespace GungeonRounds.Net
{
    public sealed class MsgRoster : INetMsg
    {
        public const byte CODE = 3;
        public byte[] Fighters;
        public byte[] Settings;
        public bool Active;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// The wire layout is a count, the Fighters bytes, a count, the Settings bytes, then Active
        /// as one byte. With 10 fighter bytes and 3 setting bytes that is 4+10+4+3+1 = 22 bytes.
        /// Read passes a different number to Blob for each array, 4096 and 256.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write((Fighters ?? new byte[0]).Length); w.Write(Fighters ?? new byte[0]); w.Write((Settings ?? new byte[0]).Length); w.Write(Settings ?? new byte[0]); w.Write(Active); }
        public void Read(PacketReader r) { Fighters = r.Blob(4096); Settings = r.Blob(256); Active = r.ReadBoolean(); }
    }

    public sealed class MsgStartStage : INetMsg
    {
        public const byte CODE = 4;
        public int Stage;
        public string Chamber;
        public int Seed;
        public bool Boss;
        public int Rooms;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Chamber is written before Seed, Boss and Rooms, so the variable-length string shifts
        /// every later field and Read must take Str first.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Stage); w.Write(Chamber ?? ""); w.Write(Seed); w.Write(Boss); w.Write(Rooms); }
        public void Read(PacketReader r) { Stage = r.ReadInt32(); Chamber = r.Str(64); Seed = r.ReadInt32(); Boss = r.ReadBoolean(); Rooms = r.ReadInt32(); }
    }

    public sealed class MsgStageReady : INetMsg
    {
        public const byte CODE = 5;
        public int Stage, Hash;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Stage); w.Write(Hash); }
        public void Read(PacketReader r) { Stage = r.ReadInt32(); Hash = r.ReadInt32(); }
    }

    public sealed class MsgRoundGo : INetMsg
    {
        public const byte CODE = 6;
        public int Stage;
        public float ServerTime;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Stage); w.Write(ServerTime); }
        public void Read(PacketReader r) { Stage = r.ReadInt32(); ServerTime = r.ReadSingle(); }
    }

    public sealed class MsgWelcome : INetMsg
    {
        public const byte CODE = 2;
        public int Peer;
        public byte[] Settings;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Settings is framed after the 4-byte Peer, so an empty array makes the message 8 bytes.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Peer); w.Write((Settings ?? new byte[0]).Length); w.Write(Settings ?? new byte[0]); }
        public void Read(PacketReader r) { Peer = r.ReadInt32(); Settings = r.Blob(256); }
    }
}
