/*
 * Defines the network messages: each has a one-byte code, a reliability flag, and a Write that
 * puts fields on a BinaryWriter in a fixed order, which Read takes back from a PacketReader in the
 * same order. MsgFactory turns a received code into a fresh, empty message, and Read then fills
 * it. Null strings are written as empty and null arrays as zero-length, so they come back as ""
 * and as empty arrays, never as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GungeonRounds.Fighters;

namespace GungeonRounds.Net
{
    // ---- Connection ----------------------------------------------------

    public sealed class MsgHello : INetMsg
    {
        /// <summary>
        /// MsgFactory.Create switches on these values, so every message's CODE must be different;
        /// duplicate case labels in that switch would not compile.
        /// </summary>
        public const byte CODE = 1;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public string Name;
        public int Face;
        public string Look;
        public string Version;

        /// <summary>
        /// Fields go out in the order Name, Face, Look, Version, and Read must take them in exactly
        /// that order.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Name ?? ""); w.Write(Face); w.Write(Look ?? ""); w.Write(Version ?? ""); }
        /// <summary>
        /// Str reads one length byte and then that many UTF-8 bytes, capped here at 128 for Name
        /// and Look and at 32 for Version.
        /// </summary>
        public void Read(PacketReader r) { Name = r.Str(128); Face = r.ReadInt32(); Look = r.Str(128); Version = r.Str(32); }
    }

    public sealed class MsgBye : INetMsg
    {
        public const byte CODE = 52;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public string Reason;
        public void Write(BinaryWriter w) { w.Write(Reason ?? ""); }
        /// <summary>
        /// A single length byte can hold at most 255, so this 256 cap always takes the stated
        /// length in full.
        /// </summary>
        public void Read(PacketReader r) { Reason = r.Str(256); }
    }

    // ---- Stage flow ----------------------------------------------------

    public sealed class MsgCrumble : INetMsg
    {
        public const byte CODE = 20;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public float Clock;
        public int Fallen;
        /// <summary>
        /// Eight bytes: a float clock followed by an int32 count.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Clock); w.Write(Fallen); }
        public void Read(PacketReader r) { Clock = r.ReadSingle(); Fallen = r.ReadInt32(); }
    }

    // ---- Fighters ------------------------------------------------------

    public sealed class MsgFighterState : INetMsg
    {
        public const byte CODE = 10;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Marked unreliable, unlike most messages in this set.
        /// </summary>
        public bool Reliable { get { return false; } }

        /// <summary>
        /// A byte, so slot values range from 0 to 255.
        /// </summary>
        public byte Slot;
        public float T;
        public UnityEngine.Vector2 Pos;
        public UnityEngine.Vector2 Vel;
        public float Aim;
        public byte Flags;
        /// <summary>
        /// A short, so gun ids must fit from -32768 to 32767.
        /// </summary>
        public short Gun;
        public float Hp;

        public void Write(BinaryWriter w)
        {
            // Fixed 32-byte layout: 1 slot, 4 time, 8 position, 8 velocity, 4 aim, 1 flags, 2 gun,
            // 4 health.
            w.Write(Slot); w.Write(T);
            w.Write(Pos.x); w.Write(Pos.y);
            w.Write(Vel.x); w.Write(Vel.y);
            w.Write(Aim); w.Write(Flags); w.Write(Gun); w.Write(Hp);
        }
        public void Read(PacketReader r)
        {
            Slot = r.ReadByte(); T = r.ReadSingle();
            // Vec2 reads x and then y, matching the write order of Pos.x and Pos.y.
            Pos = r.Vec2(); Vel = r.Vec2();
            Aim = r.ReadSingle(); Flags = r.ReadByte(); Gun = r.ReadInt16(); Hp = r.ReadSingle();
        }
    }

    public sealed class MsgFire : INetMsg
    {
        public const byte CODE = 11;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public short Gun;
        public UnityEngine.Vector2 Pos;
        public float Angle;
        public int Seed;

        /// <summary>
        /// Fixed 19-byte layout: 1 slot, 2 gun, 8 position, 4 angle, 4 seed.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Gun); w.Write(Pos.x); w.Write(Pos.y); w.Write(Angle); w.Write(Seed); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Gun = r.ReadInt16(); Pos = r.Vec2(); Angle = r.ReadSingle(); Seed = r.ReadInt32(); }
    }

    public sealed class MsgHit : INetMsg
    {
        public const byte CODE = 12;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Victim;
        public byte Attacker;
        public float Dmg;
        public byte Kind;

        /// <summary>
        /// Fixed 7-byte layout: victim, attacker, a float damage and a kind byte.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Victim); w.Write(Attacker); w.Write(Dmg); w.Write(Kind); }
        public void Read(PacketReader r) { Victim = r.ReadByte(); Attacker = r.ReadByte(); Dmg = r.ReadSingle(); Kind = r.ReadByte(); }
    }

    public sealed class MsgDeath : INetMsg
    {
        public const byte CODE = 13;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Victim;
        public byte Killer;
        public bool Fall;
        public bool Out;

        /// <summary>
        /// Each bool is written as one byte, so the message body is 4 bytes.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Victim); w.Write(Killer); w.Write(Fall); w.Write(Out); }
        public void Read(PacketReader r) { Victim = r.ReadByte(); Killer = r.ReadByte(); Fall = r.ReadBoolean(); Out = r.ReadBoolean(); }
    }

    public sealed class MsgAim : INetMsg
    {
        public const byte CODE = 44;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Marked unreliable, like MsgFighterState.
        /// </summary>
        public bool Reliable { get { return false; } }
        public byte Slot;
        public UnityEngine.Vector2 Target;
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Target.x); w.Write(Target.y); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Target = r.Vec2(); }
    }

    public sealed class MsgFx : INetMsg
    {
        public const byte CODE = 37;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot;
        public byte Kind;
        /// <summary>
        /// Two bytes: the slot and the effect kind.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Kind); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Kind = r.ReadByte(); }
    }

    public sealed class MsgKnot : INetMsg
    {
        public const byte CODE = 53;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Reliability follows Kind at the moment the property is read: Kind 0 is unreliable and
        /// any other value is reliable.
        /// </summary>
        public bool Reliable { get { return Kind != 0; } }
        public byte Kind;
        public byte Id;
        public byte Slot;
        public byte A;
        public UnityEngine.Vector2 Pos;
        public float T;
        public ushort Arms;

        public void Write(BinaryWriter w)
        {
            // Fixed 18-byte layout: four bytes, 8 for position, 4 for T and 2 for Arms.
            w.Write(Kind); w.Write(Id); w.Write(Slot); w.Write(A);
            w.Write(Pos.x); w.Write(Pos.y);
            w.Write(T); w.Write(Arms);
        }
        public void Read(PacketReader r)
        {
            Kind = r.ReadByte(); Id = r.ReadByte(); Slot = r.ReadByte(); A = r.ReadByte();
            // C# evaluates arguments left to right, so x is read before y, the same order as Vec2.
            Pos = new UnityEngine.Vector2(r.ReadSingle(), r.ReadSingle());
            T = r.ReadSingle(); Arms = r.ReadUInt16();
        }
    }

    // ---- Enemies -------------------------------------------------------

    public sealed class MsgEnemySpawn : INetMsg
    {
        public const byte CODE = 21;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public int Id;
        public string Guid;
        public UnityEngine.Vector2 Pos;

        /// <summary>
        /// The int id, the length-prefixed Guid string, then the position as two floats.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Guid ?? ""); w.Write(Pos.x); w.Write(Pos.y); }
        /// <summary>
        /// Guid is capped at 64 bytes when read.
        /// </summary>
        public void Read(PacketReader r) { Id = r.ReadInt32(); Guid = r.Str(64); Pos = r.Vec2(); }
    }

    public sealed class MsgEnemyState : INetMsg
    {
        public const byte CODE = 22;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return false; } }
        public byte[] States;
        /// <summary>
        /// An int32 count followed by the bytes, which is the layout Blob expects.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write((States ?? new byte[0]).Length); w.Write(States ?? new byte[0]); }
        /// <summary>
        /// A received count above 2048 is cut to 2048 bytes.
        /// </summary>
        public void Read(PacketReader r) { States = r.Blob(2048); }
    }

    public sealed class MsgEnemyFire : INetMsg
    {
        public const byte CODE = 23;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return false; } }
        public byte[] Shots;
        /// <summary>
        /// Same count-then-bytes layout as MsgEnemyState.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write((Shots ?? new byte[0]).Length); w.Write(Shots ?? new byte[0]); }
        /// <summary>
        /// Capped at 2048 bytes, like enemy state.
        /// </summary>
        public void Read(PacketReader r) { Shots = r.Blob(2048); }
    }

    public sealed class MsgEnemyHit : INetMsg
    {
        public const byte CODE = 24;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public int Id;
        public byte Attacker;
        public float Dmg;
        public bool Crit;

        /// <summary>
        /// Fixed 10-byte layout: int id, attacker byte, float damage and a crit bool.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Attacker); w.Write(Dmg); w.Write(Crit); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Attacker = r.ReadByte(); Dmg = r.ReadSingle(); Crit = r.ReadBoolean(); }
    }

    public sealed class MsgEnemyDead : INetMsg
    {
        public const byte CODE = 25;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public int Id;
        public byte Killer;
        public int Money;

        /// <summary>
        /// Fixed 9-byte layout: int id, killer byte and int money.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Killer); w.Write(Money); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Killer = r.ReadByte(); Money = r.ReadInt32(); }
    }

    public sealed class MsgEnemyRoster : INetMsg
    {
        public const byte CODE = 47;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte[] List;
        public void Write(BinaryWriter w) { w.Write((List ?? new byte[0]).Length); w.Write(List ?? new byte[0]); }
        /// <summary>
        /// This blob has the largest cap in the set, 8192 bytes.
        /// </summary>
        public void Read(PacketReader r) { List = r.Blob(8192); }
    }

    // ---- Chests --------------------------------------------------------

    public sealed class MsgChestTry : INetMsg
    {
        public const byte CODE = 35;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public int Id;
        public byte Slot;
        /// <summary>
        /// Five bytes: the int chest id and the slot.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Slot); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Slot = r.ReadByte(); }
    }

    public sealed class MsgChestOpen : INetMsg
    {
        public const byte CODE = 36;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public int Id;
        public byte Slot;
        public string Relic;
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Slot); w.Write(Relic ?? ""); }
        /// <summary>
        /// Relic is capped at 64 bytes when read.
        /// </summary>
        public void Read(PacketReader r) { Id = r.ReadInt32(); Slot = r.ReadByte(); Relic = r.Str(64); }
    }

    // ---- Boss ----------------------------------------------------------

    public sealed class MsgBossDamage : INetMsg
    {
        public const byte CODE = 40;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte[] Damage;
        public void Write(BinaryWriter w) { w.Write((Damage ?? new byte[0]).Length); w.Write(Damage ?? new byte[0]); }
        /// <summary>
        /// The count-prefixed damage blob is capped at 4096 bytes.
        /// </summary>
        public void Read(PacketReader r) { Damage = r.Blob(4096); }
    }

    public sealed class MsgBossResult : INetMsg
    {
        public const byte CODE = 41;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public bool Cleared;
        public byte Top;
        public byte[] Damage;
        /// <summary>
        /// Cleared and Top come before the count-prefixed Damage blob, and Read takes them in that
        /// order.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Cleared); w.Write(Top); w.Write((Damage ?? new byte[0]).Length); w.Write(Damage ?? new byte[0]); }
        public void Read(PacketReader r) { Cleared = r.ReadBoolean(); Top = r.ReadByte(); Damage = r.Blob(4096); }
    }

    public sealed class MsgBossScore : INetMsg
    {
        public const byte CODE = 45;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public byte Slot; public byte[] Data;
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write((Data ?? new byte[0]).Length); w.Write(Data ?? new byte[0]); }
        /// <summary>
        /// The slot byte comes first, then a count-prefixed blob capped at 256 bytes.
        /// </summary>
        public void Read(PacketReader r) { Slot = r.ReadByte(); Data = r.Blob(256); }
    }

    public static class MsgFactory
    {
        /// <summary>
        /// Returns a new instance with default fields for Read to fill; an unknown code returns
        /// null, which the caller has to handle before calling Read.
        /// </summary>
        public static INetMsg Create(byte code)
        {
            switch (code)
            {
                case MsgHello.CODE: return new MsgHello();
                case MsgWelcome.CODE: return new MsgWelcome();
                case MsgRoster.CODE: return new MsgRoster();
                case MsgStartStage.CODE: return new MsgStartStage();
                case MsgStageReady.CODE: return new MsgStageReady();
                case MsgRoundGo.CODE: return new MsgRoundGo();

                case MsgFighterState.CODE: return new MsgFighterState();
                case MsgFire.CODE: return new MsgFire();
                case MsgHit.CODE: return new MsgHit();
                case MsgDeath.CODE: return new MsgDeath();
                case MsgRespawn.CODE: return new MsgRespawn();
                case MsgRoll.CODE: return new MsgRoll();

                case MsgCrumble.CODE: return new MsgCrumble();
                case MsgEnemySpawn.CODE: return new MsgEnemySpawn();
                case MsgEnemyState.CODE: return new MsgEnemyState();
                case MsgEnemyFire.CODE: return new MsgEnemyFire();
                case MsgEnemyHit.CODE: return new MsgEnemyHit();
                case MsgEnemyDead.CODE: return new MsgEnemyDead();
                case MsgMoney.CODE: return new MsgMoney();
                case MsgMoneyDrop.CODE: return new MsgMoneyDrop();
                case MsgMoneyGrab.CODE: return new MsgMoneyGrab();
                case MsgMoneyTaken.CODE: return new MsgMoneyTaken();

                case MsgRoundEnd.CODE: return new MsgRoundEnd();
                case MsgShopOpen.CODE: return new MsgShopOpen();
                case MsgShopAction.CODE: return new MsgShopAction();
                case MsgShopState.CODE: return new MsgShopState();
                case MsgReady.CODE: return new MsgReady();

                case MsgChestTry.CODE: return new MsgChestTry();
                case MsgChestOpen.CODE: return new MsgChestOpen();
                case MsgFx.CODE: return new MsgFx();
                case MsgShopTime.CODE: return new MsgShopTime();
                case MsgPvpHit.CODE: return new MsgPvpHit();

                case MsgBossDamage.CODE: return new MsgBossDamage();
                case MsgBossResult.CODE: return new MsgBossResult();
                case MsgMatchEnd.CODE: return new MsgMatchEnd();

                case MsgPing.CODE: return new MsgPing();
                case MsgPong.CODE: return new MsgPong();
                case MsgBye.CODE: return new MsgBye();
                case MsgStatus.CODE: return new MsgStatus();
                case MsgAim.CODE: return new MsgAim();
                case MsgBossScore.CODE: return new MsgBossScore();
                case MsgLook.CODE: return new MsgLook();
                case MsgEnemyRoster.CODE: return new MsgEnemyRoster();
                case MsgTaunt.CODE: return new MsgTaunt();
                case MsgVote.CODE: return new MsgVote();
                case MsgKnot.CODE: return new MsgKnot();
                case MsgRelic.CODE: return new MsgRelic();
                default: return null;
            }
        }
    }
}
