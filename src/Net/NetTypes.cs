using System.Collections.Generic;
using System.IO;

namespace GungeonRounds.Net
{
    /// <summary>
    /// One network message. Code is its first byte on the wire, and MsgFactory.Create turns it
    /// back into the message.
    /// </summary>
    public interface INetMsg
    {
        byte Code { get; }
        bool Reliable { get; }
        void Write(BinaryWriter w);
        void Read(PacketReader r);
    }

    /// <summary>A packet as a transport received it, from a peer.</summary>
    public struct Packet
    {
        public int Peer;
        public byte[] Data;
    }

    /// <summary>
    /// A link to the other players: UdpTransport or SteamTransport. The host is peer 0 to a client.
    /// </summary>
    public interface ITransport
    {
        bool IsHost { get; }
        bool Ready { get; }
        string Address { get; }
        string Error { get; }
        /// <summary>A negative peer means everyone.</summary>
        void Send(int peer, byte[] data, bool reliable);
        /// <summary>Fills the lists with what arrived and who joined or left since the last call.</summary>
        void Poll(List<Packet> into, List<int> joined, List<int> left);
        void Close();
    }

    /// <summary>The codes NetSession handles itself; everything else goes to Sync.</summary>
    public static class MsgCode
    {
        public const byte Hello = MsgHello.CODE;
        public const byte Welcome = MsgWelcome.CODE;
        public const byte Ready = MsgReady.CODE;
        public const byte Look = MsgLook.CODE;
        public const byte Ping = MsgPing.CODE;
        public const byte Pong = MsgPong.CODE;
        public const byte Bye = MsgBye.CODE;
    }
}
