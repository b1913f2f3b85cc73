/*
 * Defines three reliable combat messages: a player-versus-player hit, a respawn and a roll. Each
 * one exposes its fixed byte code and mirrors Write and Read field by field. The stream carries no
 * field tags, so Read has to consume values in exactly the order and widths that Write emits them.
 */
using System.IO;
using UnityEngine;

namespace GungeonRounds.Net
{
    public sealed class MsgPvpHit : INetMsg
    {
        public const byte CODE = 39;
        public byte Victim, Attacker;
        public float Dmg;
        public Vector2 Push;
        public float Burn, Chill, Shock, Toxin;
        public byte Flags;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// The payload is always 31 bytes: two slot bytes, then Dmg, Push.x, Push.y and the four
        /// status floats at 4 bytes each (7 × 4 = 28), then one Flags byte.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(Victim); w.Write(Attacker);
            w.Write(Dmg); w.Write(Push.x); w.Write(Push.y);
            w.Write(Burn); w.Write(Chill); w.Write(Shock); w.Write(Toxin);
            w.Write(Flags);
        }
        public void Read(PacketReader r)
        {
            Victim = r.ReadByte(); Attacker = r.ReadByte();
            Dmg = r.ReadSingle(); Push = r.Vec2();
            Burn = r.ReadSingle(); Chill = r.ReadSingle(); Shock = r.ReadSingle(); Toxin = r.ReadSingle();
            Flags = r.ReadByte();
        }
    }

    public sealed class MsgRespawn : INetMsg
    {
        public const byte CODE = 14;
        public byte Slot; public Vector2 Pos;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Pos goes out as x then y, which makes 9 bytes together with the slot byte.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Pos.x); w.Write(Pos.y); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Pos = r.Vec2(); }
    }

    public sealed class MsgRoll : INetMsg
    {
        public const byte CODE = 15;
        public byte Slot; public Vector2 Dir;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Dir.x); w.Write(Dir.y); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Dir = r.Vec2(); }
    }
}
