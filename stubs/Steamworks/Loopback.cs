// Stand-in for Steam's lobby servers and P2P relay (Steamworks): lobbies and packets carried between copies on this machine over loopback UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Steamworks
{
    /// <summary>
    /// Each copy owns one UDP socket on 127.0.0.1. A lobby id carries its creator's port in its
    /// low 16 bits; the creator holds the lobby and sends its whole state to every member after
    /// each change, and the members keep that copy. Every datagram starts with a kind byte and
    /// the sender's SteamID, so each copy learns where the others listen.
    /// </summary>
    internal static class Loopback
    {
        const ulong LobbyBase = 0x0186000000000000UL;
        const byte Join = 1, Joined = 2, State = 3, Leave = 4, Data = 5;
        const double JoinTimeoutSeconds = 5.0;

        internal sealed class Lobby
        {
            public ulong Owner;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        internal static readonly CSteamID Me;
        internal static readonly string Name;
        internal static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
        internal static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        static Socket _sock;
        static ushort _seq;
        static ulong _lastCall;
        static ulong _invite;
        static readonly Dictionary<ulong, int> Ports = new Dictionary<ulong, int>();
        // Joins waiting for the creator's answer, by lobby id.
        static readonly Dictionary<ulong, SteamAPICall_t> _joining = new Dictionary<ulong, SteamAPICall_t>();
        static readonly Dictionary<ulong, DateTime> _joinDeadline = new Dictionary<ulong, DateTime>();
        // Packets are delivered from accepted sessions; others wait for AcceptP2PSessionWithUser.
        static readonly HashSet<ulong> _sessions = new HashSet<ulong>();
        static readonly Dictionary<ulong, List<byte[]>> _held = new Dictionary<ulong, List<byte[]>>();
        static readonly Queue<KeyValuePair<ulong, byte[]>> _in = new Queue<KeyValuePair<ulong, byte[]>>();
        static readonly byte[] _rx = new byte[65536];

        static Loopback()
        {
            // GR_STEAM_ID and GR_STEAM_NAME give this copy's SteamID and persona name.
            string id = Environment.GetEnvironmentVariable("GR_STEAM_ID");
            // Without GR_STEAM_ID the id is offset by the process id, so copies on one machine
            // differ, while Steam takes the id from the signed-in account.
            Me = new CSteamID(string.IsNullOrEmpty(id)
                ? 76561197960265728UL + (ulong)System.Diagnostics.Process.GetCurrentProcess().Id
                : ulong.Parse(id));
            string name = Environment.GetEnvironmentVariable("GR_STEAM_NAME");
            Name = string.IsNullOrEmpty(name) ? "Player" : name;
            Names[Me.m_SteamID] = Name;
        }

        internal static bool Running => _sock != null;
        static int Port => ((IPEndPoint)_sock.LocalEndPoint).Port;

        internal static bool Start()
        {
            if (_sock != null) return true;
            try
            {
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                s.ReceiveBufferSize = 4 << 20;
                s.Blocking = false;
                _sock = s;
            }
            catch (SocketException) { return false; }
            Ports[Me.m_SteamID] = Port;
            // GR_STEAM_INVITE=<lobby id> stands for an invite accepted in the overlay: it is
            // delivered once something listens for GameLobbyJoinRequested_t.
            ulong.TryParse(Environment.GetEnvironmentVariable("GR_STEAM_INVITE"), out _invite);
            return true;
        }

        internal static void Stop()
        {
            if (_sock != null) _sock.Close();
            _sock = null;
        }

        // ---- receiving

        internal static void Pump()
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (_sock.Available > 0)
            {
                int n;
                try { n = _sock.ReceiveFrom(_rx, ref from); }
                catch (SocketException) { break; }
                Handle(((IPEndPoint)from).Port, new BinaryReader(new MemoryStream(_rx, 0, n)), n);
            }

            foreach (var id in new List<ulong>(_joinDeadline.Keys))
                if (DateTime.UtcNow > _joinDeadline[id])
                {
                    CallResult<LobbyEnter_t>.Post(_joining[id], Entered(id, false), false);
                    _joining.Remove(id);
                    _joinDeadline.Remove(id);
                }

            if (_invite != 0 && Callback<GameLobbyJoinRequested_t>.Registered)
            {
                Callback<GameLobbyJoinRequested_t>.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(_invite) });
                _invite = 0;
            }
        }

        static void Handle(int port, BinaryReader r, int length)
        {
            byte kind = r.ReadByte();
            ulong from = r.ReadUInt64();
            Ports[from] = port;
            Lobby l;
            switch (kind)
            {
                case Join:
                {
                    ulong id = r.ReadUInt64();
                    Names[from] = r.ReadString();
                    var w = Begin(Joined);
                    w.Write(id);
                    if (!Lobbies.TryGetValue(id, out l) || l.Owner != Me.m_SteamID) { w.Write(false); Send(from, w); break; }
                    if (!l.Members.Contains(from)) l.Members.Add(from);
                    w.Write(true);
                    WriteState(w, l);
                    Send(from, w);
                    SendState(id, l, from);
                    ChatUpdate(id, from, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
                    break;
                }
                case Joined:
                {
                    ulong id = r.ReadUInt64();
                    bool ok = r.ReadBoolean();
                    if (!_joining.TryGetValue(id, out var call)) break;
                    _joining.Remove(id);
                    _joinDeadline.Remove(id);
                    if (ok) Lobbies[id] = ReadState(r);
                    CallResult<LobbyEnter_t>.Post(call, Entered(id, ok), false);
                    break;
                }
                case State:
                {
                    ulong id = r.ReadUInt64();
                    // Only a lobby this copy is in and does not own is mirrored.
                    if (!Lobbies.TryGetValue(id, out var old) || old.Owner == Me.m_SteamID) break;
                    l = ReadState(r);
                    foreach (var m in l.Members)
                        if (!old.Members.Contains(m)) ChatUpdate(id, m, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
                    foreach (var m in old.Members)
                        if (!l.Members.Contains(m)) ChatUpdate(id, m, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
                    Lobbies[id] = l;
                    break;
                }
                case Leave:
                {
                    ulong id = r.ReadUInt64();
                    if (!Lobbies.TryGetValue(id, out l) || !l.Members.Remove(from)) break;
                    if (l.Owner == Me.m_SteamID) SendState(id, l, 0);
                    ChatUpdate(id, from, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
                    break;
                }
                case Data:
                {
                    byte[] data = r.ReadBytes(length - 9);
                    if (_sessions.Contains(from)) { _in.Enqueue(new KeyValuePair<ulong, byte[]>(from, data)); break; }
                    if (!_held.TryGetValue(from, out var held))
                    {
                        _held[from] = held = new List<byte[]>();
                        Callback<P2PSessionRequest_t>.Post(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(from) });
                    }
                    held.Add(data);
                    break;
                }
            }
        }

        static LobbyEnter_t Entered(ulong id, bool ok) => new LobbyEnter_t
        {
            m_ulSteamIDLobby = id,
            m_EChatRoomEnterResponse = (uint)(ok ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess : EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist)
        };

        static void ChatUpdate(ulong lobby, ulong user, EChatMemberStateChange change)
        {
            Callback<LobbyChatUpdate_t>.Post(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = lobby,
                m_ulSteamIDUserChanged = user,
                m_ulSteamIDMakingChange = user,
                m_rgfChatMemberStateChange = (uint)change
            });
        }

        // ---- sending

        static BinaryWriter Begin(byte kind)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(kind);
            w.Write(Me.m_SteamID);
            return w;
        }

        static bool Send(ulong to, BinaryWriter w) => Ports.TryGetValue(to, out int port) && SendToPort(port, w);

        static bool SendToPort(int port, BinaryWriter w)
        {
            var ms = (MemoryStream)w.BaseStream;
            try { _sock.SendTo(ms.GetBuffer(), (int)ms.Length, SocketFlags.None, new IPEndPoint(IPAddress.Loopback, port)); return true; }
            catch (SocketException) { return false; }
        }

        static void WriteState(BinaryWriter w, Lobby l)
        {
            w.Write(l.Owner);
            w.Write(l.Members.Count);
            foreach (var m in l.Members)
            {
                w.Write(m);
                w.Write(Ports[m]);
                w.Write(Names.TryGetValue(m, out var n) ? n : "");
            }
            w.Write(l.Data.Count);
            foreach (var kv in l.Data) { w.Write(kv.Key); w.Write(kv.Value); }
        }

        static Lobby ReadState(BinaryReader r)
        {
            var l = new Lobby { Owner = r.ReadUInt64() };
            for (int i = r.ReadInt32(); i > 0; i--)
            {
                ulong m = r.ReadUInt64();
                l.Members.Add(m);
                Ports[m] = r.ReadInt32();
                Names[m] = r.ReadString();
            }
            for (int i = r.ReadInt32(); i > 0; i--) l.Data[r.ReadString()] = r.ReadString();
            return l;
        }

        /// <summary>The owner sends the lobby's state to every member but itself and skip.</summary>
        static void SendState(ulong id, Lobby l, ulong skip)
        {
            foreach (var m in l.Members)
            {
                if (m == Me.m_SteamID || m == skip) continue;
                var w = Begin(State);
                w.Write(id);
                WriteState(w, l);
                Send(m, w);
            }
        }

        // ---- the calls behind SteamMatchmaking and SteamNetworking

        static SteamAPICall_t NewCall() => new SteamAPICall_t(++_lastCall);

        internal static SteamAPICall_t CreateLobby()
        {
            var call = NewCall();
            if (!Running)
            {
                CallResult<LobbyCreated_t>.Post(call, new LobbyCreated_t { m_eResult = EResult.k_EResultFail }, false);
                return call;
            }
            ulong id = LobbyBase | ((ulong)(++_seq) << 16) | (uint)Port;
            var l = new Lobby { Owner = Me.m_SteamID };
            l.Members.Add(Me.m_SteamID);
            Lobbies[id] = l;
            CallResult<LobbyCreated_t>.Post(call, new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id }, false);
            return call;
        }

        internal static SteamAPICall_t JoinLobby(ulong id)
        {
            var call = NewCall();
            // Only the creator's copy answers a join, at the port held in the id's low bits, so a
            // lobby whose creator has quit can't be joined; Steam's servers hold lobbies
            // themselves.
            if (!Running || (id & 0xFFFF000000000000UL) != LobbyBase)
            {
                CallResult<LobbyEnter_t>.Post(call, Entered(id, false), false);
                return call;
            }
            _joining[id] = call;
            _joinDeadline[id] = DateTime.UtcNow.AddSeconds(JoinTimeoutSeconds);
            var w = Begin(Join);
            w.Write(id);
            w.Write(Name);
            SendToPort((int)(id & 0xFFFF), w);
            return call;
        }

        /// <summary>
        /// Ownership never passes on here. When the owner leaves, members drop it from their copy
        /// and the lobby gets no further updates, whereas Steam hands ownership to a remaining
        /// member.
        /// </summary>
        internal static void LeaveLobby(ulong id)
        {
            if (!Lobbies.TryGetValue(id, out var l)) return;
            Lobbies.Remove(id);
            foreach (var m in l.Members)
            {
                // The owner tells every member; a member tells the owner.
                if (m == Me.m_SteamID || (l.Owner != Me.m_SteamID && m != l.Owner)) continue;
                var w = Begin(Leave);
                w.Write(id);
                Send(m, w);
            }
        }

        internal static bool SetLobbyData(ulong id, string key, string value)
        {
            // As with Steam, only the owner may set data, but no LobbyDataUpdate_t callback is
            // posted; members see new values only in their next GetLobbyData.
            if (!Lobbies.TryGetValue(id, out var l) || l.Owner != Me.m_SteamID) return false;
            l.Data[key] = value;
            SendState(id, l, 0);
            return true;
        }

        internal static bool SendPacket(ulong to, byte[] data, uint length)
        {
            if (!Running) return false;
            // Sending to a user opens the session with them, as accepting would.
            _sessions.Add(to);
            // Every packet goes out as a single loopback datagram with no resend or ordering, even
            // when a reliable send was asked for. A packet too big for one datagram fails here,
            // where Steam splits reliable sends.
            var w = Begin(Data);
            w.Write(data, 0, (int)length);
            return Send(to, w);
        }

        internal static bool Available(out uint size)
        {
            size = _in.Count > 0 ? (uint)_in.Peek().Value.Length : 0;
            return _in.Count > 0;
        }

        internal static bool Read(byte[] dest, uint cap, out uint size, out CSteamID from)
        {
            size = 0;
            from = default(CSteamID);
            if (_in.Count == 0) return false;
            var p = _in.Dequeue();
            size = (uint)Math.Min(p.Value.Length, cap);
            Buffer.BlockCopy(p.Value, 0, dest, 0, (int)size);
            from = new CSteamID(p.Key);
            return true;
        }

        internal static bool Accept(ulong user)
        {
            _sessions.Add(user);
            if (_held.TryGetValue(user, out var held))
            {
                foreach (var d in held) _in.Enqueue(new KeyValuePair<ulong, byte[]>(user, d));
                _held.Remove(user);
            }
            return true;
        }

        internal static bool Close(ulong user)
        {
            _sessions.Remove(user);
            _held.Remove(user);
            return true;
        }
    }
}
