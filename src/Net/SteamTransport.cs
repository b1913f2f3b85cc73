/*
 * Puts Steam lobbies and Steam P2P packets behind small integer peer numbers for the rest of the
 * network code. Host or Join starts an asynchronous lobby call, and its callback sets Address and
 * Ready; a client also maps the lobby owner to peer 0 and queues that join. Two dictionaries keep
 * Steam IDs and peer numbers in step. A host hands out new numbers from _nextPeer when an unknown
 * lobby member's first packet arrives in Poll. Lobby departures are queued by a callback, so
 * callers learn of joins and leaves only by polling, and Send does nothing until Ready.
 */
using System;
using System.Collections.Generic;
using Steamworks;

namespace GungeonRounds.Net
{
    /// <summary>
    /// Steam P2P lobby transport. The host creates a friends-only lobby; the lobby ID is the
    /// share code the client pastes. Packets are sent unreliable unless the caller asks for
    /// reliable delivery.
    /// </summary>
    public sealed class SteamTransport : ITransport
    {
        public bool IsHost { get; private set; }
        public bool Ready { get; private set; }
        public string Address { get; private set; } // lobby id string
        public string Error { get; private set; }

        public static bool SteamOk { get { return SteamManager.Initialized; } }

        /// <summary>
        /// Two-way map between Steam IDs and peer numbers. Entries are added and removed as a pair
        /// in OnEntered, Poll and OnChatUpdate, and both maps are emptied in Close. On a client,
        /// peer 0 is the host; peers a host assigns start at 1.
        /// </summary>
        readonly Dictionary<ulong, int> _peerBySteam = new Dictionary<ulong, int>();
        readonly Dictionary<int, CSteamID> _steamByPeer = new Dictionary<int, CSteamID>();
        int _nextPeer = 1;
        /// <summary>
        /// Joins and leaves raised inside callbacks wait here until the next Poll moves them into
        /// the caller's lists.
        /// </summary>
        readonly List<int> _pendingJoin = new List<int>();
        readonly List<int> _pendingLeft = new List<int>();
        /// <summary>
        /// One 1 MiB receive buffer is reused for every read, so each packet is copied into its own
        /// array before it is handed on.
        /// </summary>
        readonly byte[] _buf = new byte[1 << 20];
        /// <summary>
        /// Counts packets dropped for exceeding PacketReader.MaxPacket; only the first five are
        /// logged.
        /// </summary>
        public int DroppedOversize;
        CallResult<LobbyCreated_t> _created;
        CallResult<LobbyEnter_t> _entered;
        Callback<P2PSessionRequest_t> _sessionReq;
        Callback<LobbyChatUpdate_t> _chatUpdate;
        public CSteamID Lobby;
        CSteamID _hostId;
        const EP2PSend Unreliable = EP2PSend.k_EP2PSendUnreliable;

        /// <summary>
        /// Registers the session-request and lobby-member callbacks once per instance, whichever of
        /// Host or Join runs first, and allows P2P traffic to be relayed.
        /// </summary>
        void Hooks()
        {
            if (_sessionReq == null)
            {
                _sessionReq = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
                _chatUpdate = Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
                SteamNetworking.AllowP2PPacketRelay(true);
            }
        }

        /// <summary>
        /// Only starts lobby creation: OnCreated receives the result later, and Ready stays false
        /// until it succeeds.
        /// </summary>
        public void Host(int maxMembers)
        {
            IsHost = true;
            Hooks();
            _created = CallResult<LobbyCreated_t>.Create(OnCreated);
            _created.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxMembers));
        }

        public void Join(ulong lobby)
        {
            IsHost = false;
            Hooks();
            _entered = CallResult<LobbyEnter_t>.Create(OnEntered);
            _entered.Set(SteamMatchmaking.JoinLobby(new CSteamID(lobby)));
        }

        /// <summary>
        /// A failure sets only Error and leaves Ready false. On success the lobby is stored, the
        /// version and host persona name are published as lobby data, and Address becomes the lobby
        /// ID in decimal, which is the code the client pastes.
        /// </summary>
        void OnCreated(LobbyCreated_t r, bool ioFail)
        {
            if (ioFail || r.m_eResult != EResult.k_EResultOK)
            {
                Error = "Steam couldn't create a lobby (" + r.m_eResult + ")"; return;
            }
            Lobby = new CSteamID(r.m_ulSteamIDLobby);
            SteamMatchmaking.SetLobbyData(Lobby, "gr_version", Plugin.Version);
            SteamMatchmaking.SetLobbyData(Lobby, "gr_name", SteamFriends.GetPersonaName());
            Address = r.m_ulSteamIDLobby.ToString();
            Ready = true;
            Plugin.Log.LogInfo("[net] steam lobby " + Address);
        }

        /// <summary>
        /// The lobby owner at enter time becomes peer 0. A version mismatch is only logged and does
        /// not stop the join. Queuing peer 0 lets the caller treat the host like any other joined
        /// peer.
        /// </summary>
        void OnEntered(LobbyEnter_t r, bool ioFail)
        {
            if (ioFail || r.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Error = "Couldn't join that game (it may have ended)"; return;
            }
            Lobby = new CSteamID(r.m_ulSteamIDLobby);
            _hostId = SteamMatchmaking.GetLobbyOwner(Lobby);
            string v = SteamMatchmaking.GetLobbyData(Lobby, "gr_version");
            if (!string.IsNullOrEmpty(v) && v != Plugin.Version)
                Plugin.Log.LogWarning("[net] host runs " + v + ", we run " + Plugin.Version);
            _steamByPeer[0] = _hostId;
            _peerBySteam[_hostId.m_SteamID] = 0;
            Address = r.m_ulSteamIDLobby.ToString();
            Ready = true;
            _pendingJoin.Add(0);
            Plugin.Log.LogInfo("[net] joined lobby " + Address + " host " + _hostId.m_SteamID);
        }

        /// <summary>
        /// A request from someone outside the lobby is not accepted, and nothing else is done with
        /// it.
        /// </summary>
        void OnSessionRequest(P2PSessionRequest_t r)
        {
            // Auto-accept only lobby members (friends-only lobby; Valve's own check).
            int n = SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++)
            {
                if (SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i) == r.m_steamIDRemote)
                { SteamNetworking.AcceptP2PSessionWithUser(r.m_steamIDRemote); return; }
            }
        }

        /// <summary>
        /// Ignores updates for other lobbies and any change that has none of the departure bits,
        /// such as a member entering. A user who never got a peer number produces only the log
        /// line.
        /// </summary>
        void OnChatUpdate(LobbyChatUpdate_t r)
        {
            if (r.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            uint mask = (uint)(EChatMemberStateChange.k_EChatMemberStateChangeDisconnected |
                               EChatMemberStateChange.k_EChatMemberStateChangeLeft |
                               EChatMemberStateChange.k_EChatMemberStateChangeKicked |
                               EChatMemberStateChange.k_EChatMemberStateChangeBanned);
            if ((r.m_rgfChatMemberStateChange & mask) == 0) return;
            Plugin.Log.LogInfo(string.Format("[net] steam: {0} left the lobby (state 0x{1:X})",
                r.m_ulSteamIDUserChanged, r.m_rgfChatMemberStateChange));
            int peer;
            if (_peerBySteam.TryGetValue(r.m_ulSteamIDUserChanged, out peer))
            { _pendingLeft.Add(peer); _peerBySteam.Remove(r.m_ulSteamIDUserChanged); _steamByPeer.Remove(peer); }
        }

        /// <summary>
        /// A negative peer broadcasts to every mapped peer on channel 0. A peer number with no
        /// mapping is dropped without notice.
        /// </summary>
        public void Send(int peer, byte[] data, bool reliable)
        {
            if (!Ready) return;
            if (peer < 0)
            {
                foreach (var kv in _steamByPeer)
                    SteamNetworking.SendP2PPacket(kv.Value, data, (uint)data.Length,
                        reliable ? EP2PSend.k_EP2PSendReliable : Unreliable, 0);
                return;
            }
            CSteamID id;
            if (_steamByPeer.TryGetValue(peer, out id))
                SteamNetworking.SendP2PPacket(id, data, (uint)data.Length,
                    reliable ? EP2PSend.k_EP2PSendReliable : Unreliable, 0);
        }

        /// <summary>
        /// Pending joins and leaves are delivered even before Ready. The read loop ends after 2000
        /// packets even if more are waiting.
        /// </summary>
        public void Poll(List<Packet> into, List<int> joined, List<int> left)
        {
            joined.AddRange(_pendingJoin); _pendingJoin.Clear();
            left.AddRange(_pendingLeft); _pendingLeft.Clear();
            if (!Ready) return;
            for (int guard = 0; guard++ < 2000 && SteamNetworking.IsP2PPacketAvailable(out uint size, 0);)
            {
                // A failed read ends the loop; empty packets are skipped without ending it.
                if (!SteamNetworking.ReadP2PPacket(_buf, (uint)_buf.Length, out uint read, out CSteamID from, 0)) break;
                if (read == 0) continue;
                if (read > PacketReader.MaxPacket)
                {
                    if (DroppedOversize++ < 5)
                        Plugin.Log.LogWarning(string.Format("[net] dropped a {0}-byte packet from {1}", read, from.m_SteamID));
                    continue;
                }
                int peer;
                if (!_peerBySteam.TryGetValue(from.m_SteamID, out peer))
                {
                    // Unknown sender: host admits members of its own lobby only; a client's
                    // only legitimate unknown is the first packet racing the lobby-enter CB.
                    if (!IsHost || !InLobby(from)) continue;
                    // Example: the first two lobby members whose packets arrive become peers 1 and
                    // 2, in the order their first packets are read.
                    peer = _nextPeer++;
                    _peerBySteam[from.m_SteamID] = peer;
                    _steamByPeer[peer] = from;
                    joined.Add(peer);
                }
                var data = new byte[read];
                Buffer.BlockCopy(_buf, 0, data, 0, (int)read);
                into.Add(new Packet { Peer = peer, Data = data });
            }
        }

        /// <summary>
        /// Linear scan of the current lobby members, checked again for each unknown sender.
        /// </summary>
        bool InLobby(CSteamID who)
        {
            int n = SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < n; i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i) == who) return true;
            return false;
        }

        /// <summary>
        /// Returns "Player" for any peer number that has no mapping.
        /// </summary>
        public string PeerName(int peer)
        {
            CSteamID id;
            return _steamByPeer.TryGetValue(peer, out id) ? SteamFriends.GetFriendPersonaName(id) : "Player";
        }
        public void InviteOverlay()
        {
            if (Ready) SteamFriends.ActivateGameOverlayInviteDialog(Lobby);
        }
        /// <summary>
        /// Closes every mapped session, leaves the lobby if one was ever set, and clears both maps.
        /// The pending lists, _nextPeer and IsHost are not reset.
        /// </summary>
        public void Close()
        {
            foreach (var kv in _steamByPeer) SteamNetworking.CloseP2PSessionWithUser(kv.Value);
            if (Lobby.m_SteamID != 0) SteamMatchmaking.LeaveLobby(Lobby);
            Ready = false;
            _steamByPeer.Clear();
            _peerBySteam.Clear();
        }
    }
}
