// Stand-in for the Steam API's interfaces the mod calls (Steamworks): friends, matchmaking and P2P networking.
namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName() => Loopback.Name;

        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            Loopback.Names.TryGetValue(steamIDFriend.m_SteamID, out var name) ? name : "";

        /// <summary>There is no overlay here; invites come in through GR_STEAM_INVITE.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
    }

    public static class SteamMatchmaking
    {
        /// <summary>
        /// The lobby type and member cap are ignored, so any number of users can join; Steam
        /// enforces cMaxMembers and the type's visibility.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) => Loopback.CreateLobby();

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => Loopback.JoinLobby(steamIDLobby.m_SteamID);

        public static void LeaveLobby(CSteamID steamIDLobby) => Loopback.LeaveLobby(steamIDLobby.m_SteamID);

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
            Loopback.SetLobbyData(steamIDLobby.m_SteamID, pchKey, pchValue);

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            Loopback.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) && l.Data.TryGetValue(pchKey, out var v) ? v : "";

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
            new CSteamID(Loopback.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) ? l.Owner : 0);

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
            Loopback.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) ? l.Members.Count : 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
            new CSteamID(Loopback.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var l) && iMember >= 0 && iMember < l.Members.Count ? l.Members[iMember] : 0);
    }

    public static class SteamNetworking
    {
        public static bool AllowP2PPacketRelay(bool bAllow) => true;

        /// <summary>
        /// The send type and channel are ignored here and in the reads below, so all channels share
        /// one queue; Steam keeps channels apart.
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel) =>
            Loopback.SendPacket(steamIDRemote.m_SteamID, pubData, cubData);

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel) => Loopback.Available(out pcubMsgSize);

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel) =>
            Loopback.Read(pubDest, cubDest, out pcubMsgSize, out psteamIDRemote);

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) => Loopback.Accept(steamIDRemote.m_SteamID);

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) => Loopback.Close(steamIDRemote.m_SteamID);
    }
}
