/*
 * Runs the mod's online session as a Unity component. It owns one transport and the lobby roster,
 * in which peer 0 is the host, and it routes every outgoing message through per-peer queues that
 * are packed into bundles and handed to the transport once per frame in LateUpdate. Each Update
 * polls the transport, sends a hello once a client reaches peer 0, unpacks bundles, decodes each
 * message through MsgFactory and PacketReader, handles the lobby messages itself, passes the rest
 * to Sync, and only then processes departures. A client sends only to the host, while the host
 * fans messages out to every remote human or relays a client's packet to the others. NetStats
 * keeps network counters and writes a summary to the log every 10 seconds while an online match
 * runs, clearing them at other times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Net
{
    /// <summary>
    /// The network session of the mod: one transport (Steam or UDP), the lobby roster,
    /// per-frame bundling of outgoing messages and the ping.
    /// </summary>
    public sealed class NetSession : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static properties read through it, so they report offline until the
        /// component has woken.
        /// </summary>
        public static NetSession Instance;

        /// <summary>
        /// Null means offline. Leave, a goodbye from the host and a lost host all set it back to
        /// null.
        /// </summary>
        private ITransport _t;
        /// <summary>
        /// Right after ResetHumans this holds only the local player, as Peer 0. The host adds one
        /// entry per accepted hello and removes it in PeerLeft.
        /// </summary>
        public readonly List<Human> Humans = new List<Human>();
        /// <summary>
        /// Stays 0 until a client receives Welcome, which sets it to the id the host assigned.
        /// </summary>
        public int LocalPeer;
        public float Ping;
        public string Status = "";

        public static bool IsOnline { get { return Instance != null && Instance._t != null && Instance._t.Ready; } }
        public static bool IsHost   { get { return IsOnline && Instance._t.IsHost; } }
        /// <summary>
        /// True offline as well, so single-player runs take the same code paths as the host.
        /// </summary>
        public static bool IsAuthority { get { return !IsOnline || Instance._t.IsHost; } }
        /// <summary>
        /// A transport exists but is not ready and has reported no error, so a failed attempt is
        /// not counted as connecting.
        /// </summary>
        public static bool IsConnecting { get { return Instance != null && Instance._t != null && !Instance._t.Ready && string.IsNullOrEmpty(Instance._t.Error); } }
        public ITransport Transport { get { return _t; } }
        public string Address { get { return _t == null ? "" : _t.Address; } }
        public string Error { get { return _t == null ? "" : _t.Error; } }

        private float _pingTimer;
        private readonly List<Packet> _in = new List<Packet>();
        /// <summary>
        /// Reused across frames; UpdateInner clears them before each poll refills them.
        /// </summary>
        private readonly List<int> _joined = new List<int>(), _left = new List<int>();

        /// <summary>
        /// Resetting here puts the local player in the roster before any session exists.
        /// </summary>
        private void Awake() { Instance = this; ResetHumans(); }

        private void Start()
        {
            LauncherLink.StartLog();
            LauncherLink.CheckJoinRequest();
        }

        public void ResetHumans()
        {
            Humans.Clear();
            // The local entry is always marked ready.
            Humans.Add(new Human { Peer = 0, Name = LocalName(), Face = LocalFace(), Look = FaceBook.CurrentLook, IsLocal = true, Ready = true, Color = Plugin.PlayerColor.Value });
            LocalPeer = 0;
        }

        public static string LocalName()
        {
            // The configured name wins, then the Steam persona name, then a fixed fallback; any
            // exception from Steam is swallowed.
            if (!string.IsNullOrEmpty(Plugin.PlayerName.Value)) return Plugin.PlayerName.Value;
            try { if (SteamTransport.SteamOk) return Steamworks.SteamFriends.GetPersonaName(); } catch { }
            return "Gungeoneer";
        }

        public static int LocalFace()
        {
            // Gives a number from 0 to 996 that stays the same for the same name within a run.
            return Mathf.Abs(LocalName().GetHashCode()) % 997;
        }

        public void LocalLookChanged()
        {
            var me = Humans.Find(h => h.IsLocal);
            if (me != null) me.Look = FaceBook.CurrentLook;
            // Each call moves the deadline, so a burst of changes within 0.35 s goes out as one
            // push from UpdateInner.
            if (IsOnline && !Match.MatchState.Active) _lookDueAt = Time.unscaledTime + 0.35f;
        }

        private float _lookDueAt = -1f;
        /// <summary>
        /// The host rebroadcasts the whole lobby roster, while a client sends its look and colour
        /// to the host, which checks them in the Look case of Handle.
        /// </summary>
        private void PushLook()
        {
            _lookDueAt = -1f;
            // A deadline that comes due during a match or after going offline is dropped, because
            // it was already cleared above.
            if (!IsOnline || Match.MatchState.Active) return;
            if (_t.IsHost) Sync.SendLobbyRoster();
            else Send(new MsgLook { Look = FaceBook.CurrentLook, Color = Plugin.PlayerColor.Value }, -1);
        }

        /// <summary>
        /// Compares against resolved colours, not the colours other players asked for.
        /// </summary>
        public bool ColorTakenByOther(int c)
        {
            if (!IsOnline) return false;
            var resolved = ResolvedColors();
            for (int i = 0; i < Humans.Count; i++) if (!Humans[i].IsLocal && resolved[i] == c) return true;
            return false;
        }

        /// <summary>
        /// The request list is built in Humans order, and callers index the result by the same
        /// position as Humans.
        /// </summary>
        public int[] ResolvedColors()
        {
            var asked = new System.Collections.Generic.List<int>();
            foreach (var h in Humans) asked.Add(h.Color);
            return FighterManager.ResolveColors(asked);
        }

        public void LocalColorChanged(int c)
        {
            if (c >= 0 && ColorTakenByOther(c)) return;   // the lobby shows the resolved colour, MsgLook confirms it
            Plugin.PlayerColor.Value = c;
            var me = Humans.Find(h => h.IsLocal);
            if (me != null) me.Color = c;
            // Uses a 0.1 s delay, shorter than the 0.35 s used for look changes.
            RequestLookPush();
        }

        /// <summary>
        /// Replaces any pending deadline rather than keeping the earlier one.
        /// </summary>
        public void RequestLookPush() { if (IsOnline && !Match.MatchState.Active) _lookDueAt = Time.unscaledTime + 0.1f; }

        /// <summary>
        /// A copy, so callers can keep it while the roster changes.
        /// </summary>
        public List<Human> Roster() { return new List<Human>(Humans); }

        // ---- hosting and joining

        public void HostSteam()
        {
            // Every host or join call starts with Leave, so an earlier session says goodbye and
            // closes first.
            Leave();
            if (!SteamTransport.SteamOk) { Status = "Steam isn't running, so online play is off. Start Steam and try again."; return; }
            var t = new SteamTransport();
            // Passes 8, the same number the hello handler uses as the roster cap.
            t.Host(8);
            _t = t;
            Status = "Creating a Steam lobby...";
            ResetHumans();
        }

        public void JoinSteam(ulong lobby)
        {
            Leave();
            if (!SteamTransport.SteamOk) { Status = "Steam isn't running, so you can't join. Start Steam and try again."; return; }
            var t = new SteamTransport();
            t.Join(lobby);
            _t = t;
            Status = "Joining...";
            ResetHumans();
        }

        public void HostUdp(int port)
        {
            Leave();
            var t = new UdpTransport();
            t.Host(port);
            _t = t;
            // A UDP host reports Ready or Error right away; a Steam lobby becomes ready later, and
            // UpdateInner notices it then.
            Status = t.Ready ? "Hosting on " + t.Address : t.Error;
            ResetHumans();
            if (t.Ready) LauncherLink.WriteHostAddress(t.Address);
        }

        public void JoinUdp(string address)
        {
            Leave();
            var t = new UdpTransport();
            t.Join(address);
            _t = t;
            // Nothing is sent yet; the hello goes out once a poll reports that peer 0 joined.
            Status = "Connecting to " + address + "...";
            ResetHumans();
        }

        public void Leave()
        {
            if (_t != null)
            {
                Plugin.Log.LogInfo("[net] leaving the online game");
                // The goodbye is queued and flushed while the transport is still open, and any
                // failure is ignored so leaving always completes.
                try { Send(new MsgBye { Reason = "left" }, -1); Flush(); } catch { }
                _t.Close();
            }
            _t = null;
            // Drops queued data so it cannot go out through the next session's transport.
            _out.Clear();
            ResetHumans();
            Status = "";
        }

        public void InviteFriends()
        {
            var st = _t as SteamTransport;
            if (st != null) st.InviteOverlay();
        }

        // ---- sending -----------------------------------------------------------

        public static byte[] Encode(INetMsg m)
        {
            // Produces the code byte followed by the body; Dispatch reads that first byte as the
            // code and hands the rest to m.Read.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(m.Code);
            m.Write(w);
            return ms.ToArray();
        }

        // -1 means everyone. Clients can only talk to the host on peer 0.
        public void Send(INetMsg m, int peer = -1)
        {
            if (!IsOnline) return;
            var data = Encode(m);
            // A client always queues for peer 0, whatever peer was asked for.
            if (!_t.IsHost) { Enqueue(0, data, m.Reliable); return; }
            if (peer >= 0) { Enqueue(peer, data, m.Reliable); return; }
            foreach (var h in Humans) if (!h.IsLocal) Enqueue(h.Peer, data, m.Reliable);
        }

        /// <summary>
        /// Routes bytes that are already encoded by the same rules as Send.
        /// </summary>
        public void SendRaw(byte[] data, bool reliable, int peer = -1)
        {
            if (!IsOnline) return;
            if (!_t.IsHost) { Enqueue(0, data, reliable); return; }
            if (peer >= 0) { Enqueue(peer, data, reliable); return; }
            foreach (var h in Humans) if (!h.IsLocal) Enqueue(h.Peer, data, reliable);
        }

        /// <summary>Host only: pass a packet a client sent to everyone else.</summary>
        public void Relay(int fromPeer, byte[] raw, bool reliable)
        {
            if (!IsHost) return;
            // The same bytes go to every remote human except the sender.
            foreach (var h in Humans) if (!h.IsLocal && h.Peer != fromPeer) Enqueue(h.Peer, raw, reliable);
        }

        public int PeerOf(Fighter f)
        {
            // Returns -1 for null and for any fighter that is not Remote.
            return f == null || f.Kind != FighterKind.Remote ? -1 : f.OwnerPeer;
        }

        // Everything that goes out in a frame is packed and sent together, or the
        // transport's fixed per-packet cost eats the frame budget.
        private sealed class OutQueue
        {
            /// <summary>
            /// U holds unreliable traffic and R reliable. A non-empty buffer starts with
            /// BundleCode, followed by entries made of a two-byte little-endian length and the
            /// message bytes.
            /// </summary>
            public readonly MemoryStream U = new MemoryStream(), R = new MemoryStream();
            public int UCount, RCount;
        }
        private readonly Dictionary<int, OutQueue> _out = new Dictionary<int, OutQueue>();
        /// <summary>
        /// The receiver tells a bundle from a single message by the first byte alone.
        /// </summary>
        public const byte BundleCode = 176;     // outside every MsgCode
        /// <summary>
        /// Both caps are below PacketReader.MaxPacket (32768), so no bundle exceeds what the
        /// receiver accepts.
        /// </summary>
        private const int BundleMaxUnreliable = 1100, BundleMaxReliable = 16384;

        private void Enqueue(int peer, byte[] data, bool reliable)
        {
            // Empty messages are dropped; Unbundle would reject a zero-length entry.
            if (data == null || data.Length == 0) return;
            OutQueue q;
            if (!_out.TryGetValue(peer, out q)) _out[peer] = q = new OutQueue();

            int cap = reliable ? BundleMaxReliable : BundleMaxUnreliable;
            // The 3 bytes are the bundle code and the length. An oversized message first flushes
            // the earlier queued messages of its kind and then goes alone, so order is kept. For
            // example, a 1200-byte unreliable message gives 1203 > 1100 and is sent by itself.
            // This also keeps every bundled entry under 65536, the most two length bytes can hold.
            if (data.Length + 3 > cap) { FlushQueue(peer, q, reliable); SendNow(peer, data, reliable); return; }

            var ms = reliable ? q.R : q.U;
            // For example, with 1000 unreliable bytes queued, a 120-byte message gives 1000 + 120
            // + 2 = 1122 > 1100, so the queue flushes first and a new bundle starts at 1 + 2 + 120
            // = 123 bytes.
            if (ms.Length + data.Length + 2 > cap) FlushQueue(peer, q, reliable);
            if (ms.Length == 0) ms.WriteByte(BundleCode);
            // Low byte first, then high byte; Unbundle reads them back in this order.
            ms.WriteByte((byte)(data.Length & 0xff));
            ms.WriteByte((byte)(data.Length >> 8));
            ms.Write(data, 0, data.Length);
            if (reliable) q.RCount++; else q.UCount++;
        }

        /// <summary>
        /// Sends one kind of queue for a peer and then empties it, even when nothing was sent.
        /// </summary>
        private void FlushQueue(int peer, OutQueue q, bool reliable)
        {
            var ms = reliable ? q.R : q.U;
            int count = reliable ? q.RCount : q.UCount;
            if (count > 0 && ms.Length > 0)
            {
                var all = ms.ToArray();
                // Dropping the 3-byte header leaves a message that starts with its own code byte,
                // which Dispatch takes directly.
                if (count == 1)
                {
                    // One message: send the message itself, not a pointless bundle.
                    var one = new byte[all.Length - 3];
                    Buffer.BlockCopy(all, 3, one, 0, one.Length);
                    all = one;
                }
                SendNow(peer, all, reliable);
            }
            ms.SetLength(0);
            if (reliable) q.RCount = 0; else q.UCount = 0;
        }

        private void SendNow(int peer, byte[] data, bool reliable)
        {
            if (_t == null) return;
            // Counted after bundling, so these are transport packets, not messages.
            NetStats.PacketsOut++; NetStats.BytesOut += data.Length;
            if (reliable) NetStats.ReliableOut++;
            _t.Send(peer, data, reliable);
        }

        /// <summary>
        /// Sends each peer's reliable queue before its unreliable one.
        /// </summary>
        public void Flush()
        {
            if (_t == null || _out.Count == 0) return;
            foreach (var kv in _out)
            {
                FlushQueue(kv.Key, kv.Value, true);
                FlushQueue(kv.Key, kv.Value, false);
            }
        }

        // Once per rendered frame, after everything in the frame has asked to send.
        private void LateUpdate()
        {
            // An exception here is logged and the next frame flushes again.
            try { Flush(); } catch (Exception e) { Plugin.Log.LogWarning("[net] flush: " + e.Message); }
        }

        private void Update()
        {
            long t = Prof.T;
            UpdateInner();
            Prof.Add("Net.Update", t);
        }

        private void UpdateInner()
        {
            // Keep running while unfocused when online, in a second copy or under the auto test.
            bool bg = _t != null || Plugin.SecondCopy || AutoTest.Active;
            // Only assigned when the value changes.
            if (Application.runInBackground != bg) Application.runInBackground = bg;
            if (_t == null) return;
            // Each frame copies any transport error into the status the UI shows.
            if (!string.IsNullOrEmpty(_t.Error)) Status = _t.Error;

            _in.Clear(); _joined.Clear(); _left.Clear();
            // A failed poll is logged, and the frame goes on with whatever was collected.
            try { _t.Poll(_in, _joined, _left); }
            catch (Exception e) { Plugin.Log.LogWarning("[net] poll: " + e.Message); }

            // The "Creating" status set by HostSteam serves as a one-time flag; once replaced
            // here, this block does not run again.
            if (_t.IsHost && _t.Ready && Status.StartsWith("Creating"))
            {
                Status = "Hosting. Invite friends through Steam.";
                LauncherLink.WriteHostAddress(_t.Address);
            }

            foreach (var p in _joined)
            {
                // On a client, only peer 0 joining means the link to the host is up.
                if (!_t.IsHost && p == 0)
                {
                    Status = "Connected. Saying hello...";
                    Send(new MsgHello { Name = LocalName(), Face = LocalFace(), Look = FaceBook.CurrentLook, Version = Plugin.Version });
                }
            }

            // Messages are handled before departures from the same poll, so a peer's last messages
            // still arrive before it is removed. A goodbye that took this copy offline ends the
            // poll's departures too, since the local player is peer 0 as well.
            foreach (var p in _in)
            {
                if (p.Data == null || p.Data.Length == 0) continue;
                NetStats.PacketsIn++; NetStats.BytesIn += p.Data.Length;
                // Anything bigger than the packet cap is dropped.
                if (p.Data.Length > PacketReader.MaxPacket) { BadPacket(p.Peer, "a packet of " + p.Data.Length + " bytes"); continue; }
                if (p.Data[0] == BundleCode) Unbundle(p.Peer, p.Data);
                else Dispatch(p.Peer, p.Data, 0, p.Data.Length);
            }
            foreach (var p in _left) if (_t != null) PeerLeft(p);

            // Sync ticks every frame while a transport exists, after this frame's messages and
            // departures.
            Sync.Tick(Time.deltaTime);
            NetStats.Tick();
            // A positive value means a push is pending; -1 means none.
            if (_lookDueAt > 0 && Time.unscaledTime >= _lookDueAt) PushLook();

            _pingTimer += Time.unscaledDeltaTime;
            // Every 2 s of unscaled time. A client's ping goes to the host and the host's goes to
            // every client; the sender's own clock value is echoed back in the pong.
            if (_pingTimer > 2f && IsOnline)
            {
                _pingTimer = 0;
                Send(new MsgPing { T = Time.realtimeSinceStartup });
            }
        }

        /// <summary>
        /// Starts after the code byte. For example, the bytes 176, 3, 0, a, b, c, 2, 0, d, e hold
        /// entries of 3 and 2 bytes. A bad entry stops the loop, but the entries before it have
        /// already been dispatched.
        /// </summary>
        private void Unbundle(int peer, byte[] d)
        {
            int pos = 1;
            while (pos < d.Length)
            {
                if (pos + 2 > d.Length) { BadPacket(peer, "a bundle cut short"); return; }
                int len = d[pos] | (d[pos + 1] << 8);
                pos += 2;
                // A zero length, or one that runs past the end of the packet, rejects the rest of
                // the bundle.
                if (len <= 0 || len > d.Length - pos) { BadPacket(peer, "a bundle entry of " + len + " bytes with " + (d.Length - pos) + " left"); return; }
                Dispatch(peer, d, pos, len);              // read in place
                pos += len;
            }
        }

        private void Dispatch(int peer, byte[] d, int off, int len)
        {
            // MsgFactory returns null for a code it does not know.
            var m = MsgFactory.Create(d[off]);
            if (m == null) { BadPacket(peer, "unknown message " + d[off]); return; }
            try
            {
                // The reader covers only the body, after the code byte.
                m.Read(new PacketReader(d, off + 1, len - 1));
                // Handlers get the raw bytes of this message alone, so a bundle entry is copied out.
                var raw = d;
                // A message that fills the whole packet passes the received array itself.
                if (off != 0 || len != d.Length) { raw = new byte[len]; Buffer.BlockCopy(d, off, raw, 0, len); }
                Handle(peer, m, raw);
            }
            catch (BadPacketException e) { BadPacket(peer, "message " + d[off] + ": " + e.Message); }
            catch (Exception e) { Plugin.Log.LogWarning("[net] message " + d[off] + " from " + peer + ": " + e); }
        }

        // At most five bad packets are logged every 30 seconds.
        private int _badLogged; private float _badLogReset;
        /// <summary>
        /// NetStats.BadPackets counts every drop; only the log is limited, and its counter restarts
        /// once the 30-second window has passed.
        /// </summary>
        private void BadPacket(int peer, string why)
        {
            NetStats.BadPackets++;
            if (Time.realtimeSinceStartup > _badLogReset) { _badLogReset = Time.realtimeSinceStartup + 30; _badLogged = 0; }
            if (_badLogged++ < 5) Plugin.Log.LogWarning("[net] dropped a bad packet from peer " + peer + ": " + why);
        }

        private void Handle(int peer, INetMsg m, byte[] raw)
        {
            switch (m.Code)
            {
                case MsgCode.Hello:
                    // Only the host accepts hellos; a client ignores them.
                    if (_t.IsHost)
                    {
                        var h = (MsgHello)m;
                        if (Match.MatchState.Active)
                        {
                            Send(new MsgBye { Reason = "A match is already running. Wait for it to end and join again." }, peer);
                            break;
                        }
                        // The count includes the host's own entry, so at most seven clients fit.
                        if (Humans.Count >= 8) { Send(new MsgBye { Reason = "That game is full." }, peer); break; }
                        // A version mismatch is only logged; the join still goes ahead.
                        if (h.Version != Plugin.Version) Plugin.Log.LogWarning("[net] " + h.Name + " runs " + h.Version);
                        // A repeated hello from the same peer replaces its entry instead of adding
                        // another.
                        Humans.RemoveAll(x => x.Peer == peer);
                        // A new entry starts not ready and with Color -1, the field defaults.
                        Humans.Add(new Human { Peer = peer, Name = string.IsNullOrEmpty(h.Name) ? "Player" : h.Name, Face = h.Face, Look = h.Look ?? "" });
                        // Tells the client its peer id and the current match settings.
                        Send(new MsgWelcome { Peer = peer, Settings = Match.MatchState.Settings.ToBytes() }, peer);
                        Sync.SendLobbyRoster();
                        Hud.Toast(h.Name + " joined");
                    }
                    break;

                case MsgCode.Welcome:
                    if (!_t.IsHost)
                    {
                        var w = (MsgWelcome)m;
                        LocalPeer = w.Peer;
                        Match.MatchState.Settings = Match.MatchSettings.FromBytes(w.Settings);
                        Status = "In the lobby. Waiting for the host to start.";
                    }
                    break;

                case MsgCode.Ping:
                    // The host answers the sender; a client's -1 reaches the host.
                    Send(new MsgPong { T = ((MsgPing)m).T }, _t.IsHost ? peer : -1);
                    break;
                case MsgCode.Pong:
                {
                    var rtt = Time.realtimeSinceStartup - ((MsgPong)m).T;
                    // A round trip outside 0 to 10 s is ignored. Ping is kept in seconds, and
                    // NetStats logs it multiplied by 1000.
                    if (rtt >= 0 && rtt < 10) Ping = rtt;
                    break;
                }

                case MsgCode.Bye:
                {
                    var b = (MsgBye)m;
                    Plugin.Log.LogInfo("[net] peer " + peer + " said goodbye: " + b.Reason);
                    // To the host a goodbye is a departure; to a client it ends the session.
                    if (_t.IsHost) PeerLeft(peer);
                    else
                    {
                        Status = "Disconnected: " + b.Reason;
                        Hud.Toast(Status);
                        // Nulling _t before Close makes IsOnline false at once, so the departure
                        // loop and the rest of this frame skip the closed transport.
                        var t = _t; _t = null; t.Close();
                        ResetHumans();
                        if (Match.MatchState.Active) Match.MatchDirector.Instance.BackToLobby("disconnected (" + b.Reason + ")");
                    }
                    break;
                }

                case MsgCode.Look:
                    if (_t.IsHost && !Match.MatchState.Active)
                    {
                        var l = (MsgLook)m;
                        var look = l.Look ?? "";
                        // A look longer than 64 characters is dropped with no roster update.
                        if (look.Length > 64) break;
                        var c = l.Color;
                        // An invalid colour becomes -1. A valid colour that another human already
                        // resolves to becomes -2, which keeps the old colour while the look still
                        // updates. For example, if peer 3 asks for colour 2 and the host resolves
                        // to 2, then c is -2, the look is stored and peer 3 keeps its colour.
                        if (FighterManager.ValidColor(c))
                        {
                            var resolved = ResolvedColors();
                            for (int i = 0; i < Humans.Count; i++)
                                if (Humans[i].Peer != peer && resolved[i] == c) { c = -2; break; }
                        }
                        else c = -1;
                        foreach (var h in Humans) if (h.Peer == peer) { h.Look = look; if (c != -2) h.Color = c; }
                        // The roster goes out even after a refusal, so the client sees the colour
                        // it actually has.
                        Sync.SendLobbyRoster();
                    }
                    break;

                case MsgCode.Ready:
                    if (_t.IsHost)
                    {
                        foreach (var h in Humans) if (h.Peer == peer) h.Ready = ((MsgReady)m).Ready;
                        Sync.SendLobbyRoster();
                    }
                    break;

                default:
                    // Every other code goes to Sync together with its raw bytes.
                    Sync.Handle(peer, m, raw);
                    break;
            }
        }

        private void PeerLeft(int peer)
        {
            Plugin.Log.LogInfo("[net] peer " + peer + " left" + (Match.MatchState.Active ? " during the match (phase " + Match.MatchState.Phase + ")" : ""));
            // On a client, losing peer 0 means losing the host.
            if (_t != null && !_t.IsHost && peer == 0)
            {
                // The host went away.
                Status = "The host left the game.";
                Hud.Toast(Status);
                var t = _t; _t = null; t.Close();
                ResetHumans();
                if (Match.MatchState.Active) Match.MatchDirector.Instance.BackToLobby("the host left");
                return;
            }

            var who = Humans.Find(x => x.Peer == peer);
            Humans.RemoveAll(x => x.Peer == peer);
            if (who != null) Hud.Toast(who.Name + " left");

            // A player who drops mid-round becomes a bot, so the match can finish.
            foreach (var f in Match.MatchState.Fighters)
                if (f.Kind == FighterKind.Remote && f.OwnerPeer == peer)
                { f.Kind = FighterKind.Bot; f.OwnerPeer = 0; f.Name += " (AI)"; f.Brain = new BotBrain(f, FighterManager.BotProfile()); }

            // Only the host resends rosters: the lobby roster always, and the match roster only
            // while a match runs.
            if (IsHost)
            {
                Sync.SendLobbyRoster();
                if (Match.MatchState.Active) Sync.SendRoster();
            }
        }

        public sealed class Human
        {
            public int Peer;
            public string Name;
            public int Face;
            public bool IsLocal;
            public bool Ready;
            public string Look = "";
            /// <summary>
            /// -1 means no colour chosen.
            /// </summary>
            public int Color = -1;
        }

        /// <summary>
        /// Quitting goes through Leave, so peers get a goodbye.
        /// </summary>
        private void OnApplicationQuit() { Leave(); }
    }

    /// <summary>
    /// Running network counters, logged and cleared every 10 seconds during a match.
    /// </summary>
    public static class NetStats
    {
        // Traffic, this player only: what came off the wire and what went out through
        // the transport.
        public static int PacketsIn, PacketsOut, ReliableOut;
        /// <summary>
        /// Totals for one 10-second window: the summary divides counts by 10 to get a rate and
        /// bytes by 10240 to get KB/s, so 51200 bytes in a window shows as 5.0 KB/s.
        /// </summary>
        public static int BytesIn, BytesOut;

        // Gaps between fighter updates and how far behind they are played.
        private static float _gapSum, _worstGap; private static int _gapSamples;
        private static float _delaySum, _delayMax; private static int _delaySamples;

        public static int Snaps, StaleEnemies, BadPackets;

        // Enemy counters.
        public static int EnemiesListed, EnemySnaps;
        public static int EnemyLateSpawns, EnemyRespawned, EnemySpawnFails, EnemyUnhidden;
        public static int EnemyWoken, EnemyBrainOff, EnemyAwakened, EnemyFaded, EnemyUnstuck;
        public static int ShotsUnknown;
        public static int EnemiesAdopted;
        public static int RosterNew, RosterGhosts;
        public static int HostEnemies;
        // Enemy bullets sent by the host and shown by a client.
        public static int EnemyShotsSent, EnemyShotsShown;
        // Client: steering of enemy puppets.
        public static int EnemyWalkFrames;
        public static int SteerFrames, SteerNoBody, SteerNoTrack, TrackResets, SteerBad;
        public static float SteerErrSum, SteerVelSum;
        public static int EnemiesGoneSent;

        /// <summary>
        /// Ignores zero, negative and anything over 30 s, so a long stall does not swamp the
        /// average.
        /// </summary>
        public static void Gap(float s) { if (s > 0 && s <= 30) { if (s > _worstGap) _worstGap = s; _gapSum += s; _gapSamples++; } }
        /// <summary>
        /// Takes every value, with no range check.
        /// </summary>
        public static void Delay(float s) { _delaySum += s; _delaySamples++; if (s > _delayMax) _delayMax = s; }

        /// <summary>
        /// Holds the latest values only; Clear does not reset them.
        /// </summary>
        public static void Puppets(int live, int hidden) { _puppetsLive = live; _puppetsHidden = hidden; }
        private static int _puppetsLive, _puppetsHidden;

        private static float _next;
        /// <summary>
        /// NetSession calls this each frame while a transport exists. Offline or outside a match it
        /// keeps pushing the deadline 10 s ahead and clears, so the first summary comes 10 s into
        /// an online match.
        /// </summary>
        public static void Tick()
        {
            if (!NetSession.IsOnline || !Match.MatchState.Active) { _next = Time.realtimeSinceStartup + 10f; Clear(); return; }
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 10f;

            var n = NetSession.Instance;
            // Both averages fall back to 0 when there are no samples.
            float gap = _gapSamples > 0 ? _gapSum / _gapSamples : 0;
            float delay = _delaySamples > 0 ? _delaySum / _delaySamples : 0;
            // One summary line every 10 seconds.
            Plugin.Log.LogInfo(string.Format(
                "[netstats] {0} ping {1:0} ms; in {2:0}/s {3:0.0} KB/s; out {4:0}/s ({5:0} reliable) {6:0.0} KB/s; ",
                NetSession.IsHost ? "host" : "client", n.Ping * 1000,
                PacketsIn / 10f, BytesIn / 10240f, PacketsOut / 10f, ReliableOut / 10f, BytesOut / 10240f) +
                string.Format("fighter updates every {0:0} ms (worst {1:0}), played {2:0} ms behind (most {3:0}); " +
                "snaps {4}; stale enemies dropped {5}; bad packets {6}; ", gap * 1000, _worstGap * 1000, delay * 1000, _delayMax * 1000, Snaps, StaleEnemies, BadPackets) +
                string.Format("hits refused {0}, capped {1}; fps {2:0}; phase {3}",
                PvpGuard.Rejected, PvpGuard.Capped, 1f / Mathf.Max(0.001f, Time.smoothDeltaTime), Match.MatchState.Phase));

            // The client-side enemy line is logged only during the round and boss phases.
            if (!NetSession.IsHost && (Match.MatchState.Phase == Match.Phase.Round || Match.MatchState.Phase == Match.Phase.Boss))
                Plugin.Log.LogInfo(string.Format(
                    "[netenemies] listed {0:0}/s; puppets {1} ({2} hidden); put up from the list {3}, again after vanishing {4}, failed {5}; " +
                        "woken {6}; shown {7}; snapped {8}, unstuck {9}; brain off again {10}, made awake {11}, made solid {12}; " +
                        "walking {13} of {14} steered puppet-frames (avg off {15:0.00} tiles, host speed {16:0.00}; no body {17}, no track {18}, tracks restarted {19}, bad numbers {20}); " +
                        "enemy bullets shown {21}; host has {22}, roster added {23}, ghosts removed {24}; shots for unknown enemies {25}",
                    EnemiesListed / 10f, _puppetsLive, _puppetsHidden, EnemyLateSpawns, EnemyRespawned, EnemySpawnFails,
                    EnemyWoken, EnemyUnhidden, EnemySnaps, EnemyUnstuck, EnemyBrainOff, EnemyAwakened, EnemyFaded,
                    EnemyWalkFrames, SteerFrames, SteerFrames > 0 ? SteerErrSum / SteerFrames : 0, SteerFrames > 0 ? SteerVelSum / SteerFrames : 0,
                    SteerNoBody, SteerNoTrack, TrackResets, SteerBad, EnemyShotsShown, HostEnemies, RosterNew, RosterGhosts, ShotsUnknown));

            // The host logs its own enemy line during the same phases.
            if (NetSession.IsHost && (Match.MatchState.Phase == Match.Phase.Round || Match.MatchState.Phase == Match.Phase.Boss))
                Plugin.Log.LogInfo(string.Format(
                    "[netenemies] host: {0} enemies alive; enemy bullets sent {1}; deaths sent as they happen {2}; {3} that Gungeon spawned itself sent to everyone; bad numbers fixed {4}, raycasts refused {5}",
                    HostEnemies, EnemyShotsSent, EnemiesGoneSent, EnemiesAdopted, NanGuard.Fixed, NanGuard.RaysRefused));

            // Clearing after each log makes every line cover one window.
            Clear();
        }

        /// <summary>
        /// Also resets the PvpGuard counters shown in the summary, but not the puppet counts.
        /// </summary>
        private static void Clear()
        {
            Snaps = StaleEnemies = BadPackets = 0; EnemySnaps = EnemiesListed = 0;
            EnemyLateSpawns = EnemyRespawned = EnemySpawnFails = EnemyUnhidden = 0;
            EnemyWoken = EnemyBrainOff = EnemyAwakened = EnemyFaded = EnemyUnstuck = 0;
            ShotsUnknown = EnemiesAdopted = RosterNew = RosterGhosts = 0;
            EnemyWalkFrames = EnemyShotsSent = EnemyShotsShown = EnemiesGoneSent = 0;
            SteerFrames = SteerNoBody = SteerNoTrack = TrackResets = SteerBad = 0; SteerErrSum = SteerVelSum = 0;
            PacketsIn = PacketsOut = ReliableOut = BytesIn = BytesOut = 0;
            PvpGuard.Rejected = PvpGuard.Capped = 0;
            _worstGap = 0; _gapSum = 0; _gapSamples = 0; _delaySum = 0; _delaySamples = 0; _delayMax = 0;
        }
    }
}
