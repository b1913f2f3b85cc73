/*
 * Defines the economy and between-round messages: money totals and changes, money drops and
 * pickups, round and match results, the shop window, shop actions and shop state, a ready flag,
 * and a ping/pong pair. Every message here is reliable except MsgPing and MsgPong. Each one writes
 * its fields in a fixed order that its Read must reproduce. Arrays use an int count plus raw
 * bytes, and a null array is written as an empty one.
 */
using System.IO;
using UnityEngine;

namespace GungeonRounds.Net
{
    public sealed class MsgMoney : INetMsg
    {
        public const byte CODE = 26;
        public byte Slot; public int Total; public int Delta; public byte Reason;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Both the new Total and the Delta travel together with a Reason byte, 1+4+4+1 = 10 bytes,
        /// so the receiver gets the balance and the change in one message.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Slot); w.Write(Total); w.Write(Delta); w.Write(Reason); }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Total = r.ReadInt32(); Delta = r.ReadInt32(); Reason = r.ReadByte(); }
    }

    public sealed class MsgMoneyDrop : INetMsg
    {
        public const byte CODE = 27;
        public int Id; public Vector2 Pos; public int Value;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Id, Pos.x, Pos.y and Value make a fixed 16-byte message.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Pos.x); w.Write(Pos.y); w.Write(Value); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Pos = r.Vec2(); Value = r.ReadInt32(); }
    }

    public sealed class MsgMoneyGrab : INetMsg
    {
        public const byte CODE = 28;
        public int Id; public byte Slot;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Slot); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Slot = r.ReadByte(); }
    }

    public sealed class MsgMoneyTaken : INetMsg
    {
        public const byte CODE = 29;
        /// <summary>
        /// Carries the same Id and Slot as MsgMoneyGrab plus a Value, 9 bytes in all.
        /// </summary>
        public int Id; public byte Slot; public int Value;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Id); w.Write(Slot); w.Write(Value); }
        public void Read(PacketReader r) { Id = r.ReadInt32(); Slot = r.ReadByte(); Value = r.ReadInt32(); }
    }

    public sealed class MsgRoundEnd : INetMsg
    {
        public const byte CODE = 30;
        public byte Winner; public byte[] Scores; public byte GoldMask;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        /// <summary>
        /// Scores sits between the Winner and GoldMask bytes, so GoldMask can only be read after
        /// the whole Scores array. With 4 scores the message is 1+4+4+1 = 10 bytes.
        /// </summary>
        public void Write(BinaryWriter w) { w.Write(Winner); w.Write((Scores ?? new byte[0]).Length); w.Write(Scores ?? new byte[0]); w.Write(GoldMask); }
        public void Read(PacketReader r) { Winner = r.ReadByte(); Scores = r.Blob(512); GoldMask = r.ReadByte(); }
    }

    public sealed class MsgShopOpen : INetMsg
    {
        public const byte CODE = 31;
        public int Stage; public float Until;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Stage); w.Write(Until); }
        public void Read(PacketReader r) { Stage = r.ReadInt32(); Until = r.ReadSingle(); }
    }

    public sealed class MsgShopAction : INetMsg
    {
        public const byte CODE = 32;
        public byte Kind; public int Index;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Kind); w.Write(Index); }
        public void Read(PacketReader r) { Kind = r.ReadByte(); Index = r.ReadInt32(); }
    }

    public sealed class MsgShopState : INetMsg
    {
        public const byte CODE = 33;
        public byte Slot;
        public byte[] Offer;
        public int Money;
        public byte[] Owned;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w)
        {
            w.Write(Slot);
            // Two arrays framed the same way sit on either side of Money, so the order Slot,
            // Offer, Money, Owned must match Read exactly. Read passes 1024 for Offer and 8192 for
            // Owned.
            w.Write((Offer ?? new byte[0]).Length); w.Write(Offer ?? new byte[0]);
            w.Write(Money);
            w.Write((Owned ?? new byte[0]).Length); w.Write(Owned ?? new byte[0]);
        }
        public void Read(PacketReader r) { Slot = r.ReadByte(); Offer = r.Blob(1024); Money = r.ReadInt32(); Owned = r.Blob(8192); }
    }

    public sealed class MsgReady : INetMsg
    {
        public const byte CODE = 34;
        public bool Ready;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w) { w.Write(Ready); }
        public void Read(PacketReader r) { Ready = r.ReadBoolean(); }
    }

    public sealed class MsgMatchEnd : INetMsg
    {
        public const byte CODE = 42;
        /// <summary>
        /// Awards starts as an empty string, and a null value is written as empty too.
        /// </summary>
        public byte Winner; public byte[] Scores; public string Awards = "";
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return true; } }
        public void Write(BinaryWriter w)
        {
            w.Write(Winner); w.Write((Scores ?? new byte[0]).Length); w.Write(Scores ?? new byte[0]);
            // Awards is turned into UTF-8 bytes and framed like the arrays, with an int count then
            // the bytes, instead of using BinaryWriter's string form. That is why Read decodes it
            // from a Blob. For example, "ab" goes out as count 2 followed by two bytes.
            byte[] a = System.Text.Encoding.UTF8.GetBytes(Awards ?? "");
            w.Write(a.Length); w.Write(a);
        }
        public void Read(PacketReader r)
        {
            Winner = r.ReadByte(); Scores = r.Blob(512);
            Awards = System.Text.Encoding.UTF8.GetString(r.Blob(2048));
        }
    }

    public sealed class MsgPing : INetMsg
    {
        public const byte CODE = 50;
        public float T;
        public byte Code { get { return CODE; } }
        /// <summary>
        /// Ping and Pong each carry a single 4-byte float and are sent unreliably.
        /// </summary>
        public bool Reliable { get { return false; } }
        public void Write(BinaryWriter w) { w.Write(T); }
        public void Read(PacketReader r) { T = r.ReadSingle(); }
    }

    public sealed class MsgPong : INetMsg
    {
        public const byte CODE = 51;
        public float T;
        public byte Code { get { return CODE; } }
        public bool Reliable { get { return false; } }
        public void Write(BinaryWriter w) { w.Write(T); }
        public void Read(PacketReader r) { T = r.ReadSingle(); }
    }
}
