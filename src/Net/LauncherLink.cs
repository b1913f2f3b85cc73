using System;
using System.IO;
using Steamworks;
using GungeonRounds.Match;
using GungeonRounds.UI;

namespace GungeonRounds.Net
{
    /// <summary>
    /// Two small things the launcher needs the game to do: a log file and a
    /// pending join or host request.
    /// </summary>
    public static class LauncherLink
    {
        /// <summary>
        /// What to do once the game is up: a lobby, SteamID or address to
        /// join. Set by join.properties or a command line argument,
        /// so launching with it lands in a room instead of on the menu.
        /// </summary>
        public static string PendingJoin;

        /// <summary>
        /// The second copy logs to its own file so that two instances on one machine don't
        /// overwrite each other.
        /// </summary>
        public static string LogPath => Path.Combine(Path.Combine(Plugin.LocalDir, "logs"), Plugin.SecondCopy ? "latest.2.log" : "latest.log");
        public static string JoinPath => Path.Combine(Plugin.LocalDir, "join.properties");

        public static void StartLog()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Overwrites the previous session's log.
                File.WriteAllText(LogPath, Plugin.Name + " " + Plugin.Version + " started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[launcher] log: " + e.Message); }
        }

        public static void WriteHostAddress(string address)
        {
            if (string.IsNullOrEmpty(address)) return;
            // Appended to the log that StartLog began.
            try { File.AppendAllText(LogPath, "Hosting at " + address + "\n"); }
            catch (Exception e) { Plugin.Log.LogWarning("[launcher] write address: " + e.Message); }
            Plugin.Log.LogInfo("[launcher] Hosting at " + address);
        }

        public static void CheckJoinRequest()
        {
            try
            {
                if (File.Exists(JoinPath))
                    foreach (string raw in File.ReadAllLines(JoinPath))
                    {
                        string line = raw.Trim();
                        // The prefix match is case-sensitive, and the last non-empty join= line
                        // wins.
                        if (line.StartsWith("join="))
                        {
                            string v = line.Substring(5).Trim();
                            if (v.Length > 0) PendingJoin = v;
                        }
                    }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[launcher] join file: " + e.Message); }

            // A second copy ignores the file but still takes a join from its command line.
            if (Plugin.SecondCopy) PendingJoin = null;

            string[] args = Environment.GetCommandLineArgs();
            // Stops one short so each flag has a value after it. A flag here overrides the file.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "+connect_lobby" || args[i] == "-gr-join") PendingJoin = args[i + 1];

            if (PendingJoin != null) Plugin.Log.LogInfo("[launcher] join requested: " + PendingJoin);
        }

        /// <summary>
        /// Read once at type initialisation; a second copy never hosts on its own.
        /// </summary>
        public static bool AutoHost = Environment.GetEnvironmentVariable("GUNGEONROUNDS_HOST") == "1" && !Plugin.SecondCopy;

        private static Callback<GameLobbyJoinRequested_t> _inviteCb;

        /// <summary>
        /// Called repeatedly. It registers the invite callback once Steam is up and keeps it in a
        /// field so it stays registered.
        /// </summary>
        public static void Pump()
        {
            // Accepting a Steam invite while the game is already running leaves
            // any match in progress and joins the inviter's lobby.
            if (_inviteCb == null && SteamTransport.SteamOk)
                _inviteCb = Callback<GameLobbyJoinRequested_t>.Create(r =>
                {
                    Plugin.Log.LogInfo("[launcher] Steam invite accepted: " + r.m_steamIDLobby.m_SteamID);
                    if (MatchState.Active) MatchDirector.Instance.BackToLobby("joining a Steam invite");
                    NetSession.Instance.JoinSteam(r.m_steamIDLobby.m_SteamID);
                });

            if (PendingJoin == null)
            {
                if (AutoHost && SteamTransport.SteamOk && !NetSession.IsOnline && !NetSession.IsConnecting
                    && !MatchState.Active && LobbyScreen.OnTitleScreen)
                {
                    // Cleared first so the lobby is opened only once.
                    AutoHost = false;
                    Plugin.Log.LogInfo("[launcher] opening a lobby for friends (GUNGEONROUNDS_HOST)");
                    NetSession.Instance.HostSteam();
                }
                return;
            }
            // A pending join cancels any automatic hosting.
            AutoHost = false;

            ulong sid;
            // All-digit values are SteamIDs and stay pending until Steam is up. Values with a
            // colon go to UDP as "host:port", and anything else is dropped.
            if (ulong.TryParse(PendingJoin, out sid))
            {
                if (SteamTransport.SteamOk) { PendingJoin = null; NetSession.Instance.JoinSteam(sid); }
                // otherwise hold the request until Steam is initialised
            }
            else if (PendingJoin.Contains(":"))
            {
                string addr = PendingJoin; PendingJoin = null;
                NetSession.Instance.JoinUdp(addr);
            }
            else PendingJoin = null;
        }
    }
}
