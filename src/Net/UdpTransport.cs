/*
 * Moves datagrams between one host and its joined clients over a single non-blocking IPv4 UDP
 * socket. Each packet starts with a one-byte type and a two-byte little-endian sequence number.
 * Host or Join opens the socket and starts a background thread that sends keepalives every second.
 * The caller then calls Poll repeatedly; Poll drains the socket, reports packets and join/leave
 * events, and runs retransmits and timeouts. Reliable sends are kept until acknowledged, and the
 * receiver releases them strictly in sequence order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GungeonRounds.Net
{
    // A plain, portable UDP transport: a raw socket, a tiny reliability layer
    // (sequence + ACK + retransmit) for what must not be lost, and plain
    // fire-and-forget for everything else. IP:port identifies a player.
    public sealed class UdpTransport : ITransport
    {
        Socket _sock;
        /// <summary>
        /// Both maps hold the same Peer objects. AddPeer and Remove change them together under
        /// _lock, which the keepalive thread also takes.
        /// </summary>
        readonly Dictionary<string, Peer> _byEp = new Dictionary<string, Peer>();
        readonly Dictionary<int, Peer> _byId = new Dictionary<int, Peer>();
        /// <summary>
        /// Host-side ids start at 1 and are never reused; a client registers the host as id 0.
        /// </summary>
        int _nextPeer = 1;
        /// <summary>
        /// Sized to the largest UDP datagram. It is reused for every read in Poll, which copies
        /// each datagram out.
        /// </summary>
        readonly byte[] _buf = new byte[65536];
        readonly object _lock = new object(); // keepalive thread vs main thread

        const byte T_UNREL = 0, T_REL = 1, T_ACK = 2, T_HELLO = 3, T_KEEP = 4, T_BYE = 5;
        static readonly byte[] KeepPkt = { T_KEEP, 0, 0 };
        Thread _keeper;
        volatile bool _closing;

        // Simulated network conditions for testing; all zero means off.
        public static int SimLatencyMs;
        public static int SimJitterMs;
        public static int SimLossPct;
        static bool Sim => SimLatencyMs > 0 || SimJitterMs > 0 || SimLossPct > 0;
        readonly List<Delayed> _delayed = new List<Delayed>();
        readonly Random _simRnd = new Random();

        /// <summary>
        /// Client only: set once the host answers, so joined reports id 0 just once and
        /// Housekeeping stops resending HELLO.
        /// </summary>
        bool _helloSeen;

        /// <summary>
        /// SendSeq is the next outgoing reliable sequence and RecvNext the next incoming one to
        /// release. Unacked and SentAt hold sent packets and their last send time until the ACK
        /// arrives. Buffered holds reliable payloads that arrived ahead of RecvNext.
        /// </summary>
        sealed class Peer
        {
            public IPEndPoint Ep;
            public int Id;
            public ushort SendSeq;
            public ushort RecvNext;
            public float LastHeard;
            public float LastSent;
            public readonly Dictionary<ushort, byte[]> Unacked = new Dictionary<ushort, byte[]>();
            public readonly Dictionary<ushort, float> SentAt = new Dictionary<ushort, float>();
            public readonly Dictionary<ushort, byte[]> Buffered = new Dictionary<ushort, byte[]>();
        }

        struct Delayed
        {
            public float At;
            public IPEndPoint Ep;
            public byte[] Data;
        }

        void StartKeeper()
        {
            // Round-start bursts (the deal, the bank reveal) outrun the receive buffer.
            try { _sock.ReceiveBufferSize = 1 << 20; } catch { }
            _closing = false;
            _keeper = new Thread(() =>
            {
                while (!_closing)
                {
                    // The thread sleeps before each send, so it sees _closing only after it wakes.
                    Thread.Sleep(1000);
                    try
                    {
                        // The lock keeps AddPeer, Remove and Close from changing the map or
                        // closing the socket mid-loop.
                        lock (_lock)
                            if (_sock != null)
                                foreach (var p in _byId.Values)
                                    _sock.SendTo(KeepPkt, p.Ep);
                    }
                    catch { /* socket closed under us */ }
                }
            }) { IsBackground = true, Name = "GR_UdpKeepalive" };
            _keeper.Start();
        }

        public bool IsHost { get; private set; }
        public bool Ready { get; private set; }
        public string Address { get; private set; }
        public string Error { get; private set; }

        public void Host(int port)
        {
            IsHost = true;
            // Any failure lands in Error and leaves Ready false with no keepalive thread.
            try
            {
                _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _sock.Bind(new IPEndPoint(IPAddress.Any, port));
                _sock.Blocking = false;
                Address = LocalIp() + ":" + port;
                Ready = true;
                StartKeeper();
            }
            catch (Exception e) { Error = "Couldn't open port " + port + ": " + e.Message; }
        }

        public void Join(string address)
        {
            IsHost = false;
            try
            {
                // Accepts "ip" or "ip:port", with port 27555 when the port is omitted.
                // IPAddress.Parse takes only a literal address, so a host name throws into Error.
                var parts = address.Split(':');
                var ip = IPAddress.Parse(parts[0]);
                int port = parts.Length > 1 ? int.Parse(parts[1]) : 27555;
                _sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _sock.Bind(new IPEndPoint(IPAddress.Any, 0)); // any free port to talk from
                _sock.Blocking = false;
                // The host is registered as peer 0 up front because a client's Receive drops
                // datagrams from unknown endpoints.
                var host = AddPeer(new IPEndPoint(ip, port), 0);
                Raw(host, new byte[] { T_HELLO, 0, 0 });
                Address = address;
                Ready = true;
                StartKeeper();
            }
            catch (Exception e) { Error = "Couldn't reach " + address + ": " + e.Message; }
        }

        // The address people type to find you on a LAN.
        static string LocalIp()
        {
            try
            {
                foreach (var a in Dns.GetHostAddresses(Dns.GetHostName()))
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                        return a.ToString();
            }
            catch { /* name lookup blocked or no network - fall through */ }
            return "127.0.0.1";
        }

        Peer AddPeer(IPEndPoint ep, int id)
        {
            var p = new Peer { Ep = ep, Id = id, LastHeard = UnityEngine.Time.realtimeSinceStartup };
            lock (_lock)
            {
                _byEp[ep.ToString()] = p;
                _byId[id] = p;
            }
            return p;
        }

        void Raw(Peer p, byte[] data)
        {
            // Send errors are swallowed, and LastSent moves only on success, so a failing peer
            // stays due for a keepalive.
            try { _sock.SendTo(data, p.Ep); p.LastSent = UnityEngine.Time.realtimeSinceStartup; }
            catch { }
        }

        public void Send(int peer, byte[] data, bool reliable)
        {
            if (!Ready) return;
            // A negative id broadcasts to every peer; an unknown id is dropped silently.
            if (peer < 0)
            {
                foreach (var p in new List<Peer>(_byId.Values)) SendTo(p, data, reliable);
                return;
            }
            if (_byId.TryGetValue(peer, out var one)) SendTo(one, data, reliable);
        }

        void SendTo(Peer p, byte[] data, bool reliable)
        {
            var pkt = new byte[data.Length + 3];
            pkt[0] = reliable ? T_REL : T_UNREL;
            // Only reliable packets use up a sequence number. It wraps from 65535 to 0, and the
            // signed comparison in Receive handles the wrap.
            ushort seq = reliable ? p.SendSeq++ : (ushort)0;
            pkt[1] = (byte)(seq & 0xFF); pkt[2] = (byte)(seq >> 8);
            Buffer.BlockCopy(data, 0, pkt, 3, data.Length);
            if (reliable)
            {
                p.Unacked[seq] = pkt;
                p.SentAt[seq] = UnityEngine.Time.realtimeSinceStartup;
            }
            Raw(p, pkt);
        }

        public void Poll(List<Packet> into, List<int> joined, List<int> left)
        {
            if (_sock == null) return;
            float now = UnityEngine.Time.realtimeSinceStartup;
            EndPoint any = new IPEndPoint(IPAddress.Any, 0);
            // At most 4000 datagrams per call; anything left waits in the socket for the next
            // Poll.
            for (int guard = 0; guard < 4000; guard++)   // drain this frame's lot, bounded
            {
                int len;
                try
                {
                    if (_sock.Available <= 0) break;
                    len = _sock.ReceiveFrom(_buf, ref any);
                }
                catch (SocketException) { break; }       // ICMP port-unreachable and friends
                if (len < 3) continue;
                var ep = (IPEndPoint)any;

                // Jitter fakery is a test instrument, not product behaviour - off by default.
                var data = new byte[len];
                // The copy is needed because the next ReceiveFrom overwrites _buf while this
                // datagram may still be waiting in _delayed.
                Buffer.BlockCopy(_buf, 0, data, 0, len);
                if (Sim)
                {
                    if (_simRnd.Next(100) < SimLossPct) continue;
                    // Delay is latency plus a random share of jitter, in milliseconds: latency 100
                    // and jitter 50 give 0.10 to 0.15 s.
                    _delayed.Add(new Delayed { At = now + (SimLatencyMs + (float)_simRnd.NextDouble() * SimJitterMs) / 1000f, Ep = new IPEndPoint(ep.Address, ep.Port), Data = data });
                }
                else Receive(new IPEndPoint(ep.Address, ep.Port), data, now, into, joined, left);
            }
            if (_delayed.Count > 0)
            {
                // Sorting by due time makes the due entries a prefix, which is delivered and then
                // removed in one go.
                _delayed.Sort((a, b) => a.At.CompareTo(b.At));
                int k = 0;
                while (k < _delayed.Count && _delayed[k].At <= now)
                {
                    Receive(_delayed[k].Ep, _delayed[k].Data, now, into, joined, left);
                    k++;
                }
                if (k > 0) _delayed.RemoveRange(0, k);
            }

            // Runs even when nothing arrived, so retransmits, keepalives and timeouts keep going.
            Housekeeping(now, left);
        }

        // One datagram of real (or fake, in tests) delivery.
        void Receive(IPEndPoint ep, byte[] pktData, float now, List<Packet> into, List<int> joined, List<int> left)
        {
            int len = pktData.Length;
            if (!_byEp.TryGetValue(ep.ToString(), out var p))
            {
                if (!IsHost || pktData[0] != T_HELLO) return; // stray datagram; clients learn only from the host
                p = AddPeer(new IPEndPoint(ep.Address, ep.Port), _nextPeer++);
                joined.Add(p.Id);
            }
            // Any datagram, ACKs and keepalives included, resets the silence timeout.
            p.LastHeard = now;
            byte type = pktData[0];
            ushort seq = (ushort)(pktData[1] | pktData[2] << 8);
            switch (type)
            {
                case T_HELLO:
                    if (IsHost) Raw(p, KeepPkt); // hello back so the joiner knows the host answered
                    // Only the first answer from the host counts as joined; later ones are ignored.
                    if (!IsHost && p.Id == 0 && !_helloSeen) { _helloSeen = true; joined.Add(0); }
                    return;
                case T_KEEP:
                    // A keepalive from the host also completes the handshake, which covers the
                    // host's KeepPkt reply to HELLO.
                    if (!IsHost && !_helloSeen) { _helloSeen = true; joined.Add(0); }
                    return;
                case T_BYE:
                    left.Add(p.Id); Remove(p); return;
                case T_ACK:
                    // Clearing both maps stops Housekeeping resending this sequence; a duplicate
                    // ACK removes nothing.
                    p.Unacked.Remove(seq);
                    p.SentAt.Remove(seq);
                    return;
            }
            var payload = new byte[len - 3];
            Buffer.BlockCopy(pktData, 3, payload, 0, len - 3);
            if (type == T_UNREL)
                into.Add(new Packet { Peer = p.Id, Data = payload });
            else
            {
                // Every reliable packet is acknowledged, old and duplicate ones included, so the
                // sender stops resending even if an earlier ACK was lost.
                Raw(p, new byte[] { T_ACK, pktData[1], pktData[2] });
                // Reliability's whole job is to surface these in send order even when the
                // datagrams arrive shuffled. Stashing old ones forever would grow a dictionary and
                // let a duplicate carry stale authority into this side's match state.
                if ((short)(seq - p.RecvNext) >= 0)
                {
                    // Reached only when the signed 16-bit difference seq - RecvNext is not
                    // negative. With RecvNext 65535 and seq 2 the difference is 3, so the packet
                    // is kept. With RecvNext 10 and seq 5 it is -5, so the packet is dropped. A
                    // repeat of a still-buffered sequence just overwrites it.
                    p.Buffered[seq] = payload;
                    // Releases the unbroken run that starts at RecvNext; a gap stops it until the
                    // missing packet arrives.
                    while (p.Buffered.TryGetValue(p.RecvNext, out var pl))
                    {
                        p.Buffered.Remove(p.RecvNext);
                        into.Add(new Packet { Peer = p.Id, Data = pl });
                        p.RecvNext++;
                    }
                }
            }
        }

        void Housekeeping(float now, List<int> left)
        {
            // Iterates over a copy because Remove can drop peers during the loop.
            var all = new List<Peer>(_byId.Values);
            // Each unacknowledged packet is resent every 0.15 s until its ACK arrives or the peer
            // is dropped. The SentAt copy lets the loop update timestamps while iterating.
            foreach (var p in all)
            {
                // Retransmit whatever has sat unacknowledged long enough.
                foreach (var kv in new List<KeyValuePair<ushort, float>>(p.SentAt))
                    if (now - kv.Value > 0.15f) { p.SentAt[kv.Key] = now; Raw(p, p.Unacked[kv.Key]); }

                if (now - p.LastSent > 1f) Raw(p, KeepPkt);
                if (!IsHost && !_helloSeen && now - p.LastSent > 0.5f) Raw(p, new byte[] { T_HELLO, 0, 0 });
                // Twelve seconds of silence is reported through left, the same way a BYE is.
                if (now - p.LastHeard > 12f) { left.Add(p.Id); Remove(p); }
            }
        }

        void Remove(Peer p)
        {
            lock (_lock) { _byEp.Remove(p.Ep.ToString()); _byId.Remove(p.Id); }
        }

        public void Close()
        {
            _closing = true;
            // BYE lets each peer report the departure at once instead of waiting out the timeout.
            foreach (var p in new List<Peer>(_byId.Values)) Raw(p, new byte[] { T_BYE, 0, 0 });
            lock (_lock)
            {
                // The socket is closed under _lock so the keepalive thread is never mid-send on
                // it. Setting it to null also turns Poll into a no-op.
                try { if (_sock != null) _sock.Close(); } catch { }
                _sock = null;
                Ready = false;
            }
        }
    }
}
