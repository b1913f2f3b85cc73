using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>The UDP link, Steam lobbies on the stand-in, and the launcher's files.</summary>
    [Collection("Game")]
    public class JobOnlineTests
    {
        static int FreePort()
        {
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        /// <summary>
        /// The session hosts on the UDP link; a joiner (the mod's own UdpTransport, saying
        /// hello as a second copy does) enters the roster and the match; when it leaves, its fighter
        /// becomes a bot.
        /// </summary>
        [Fact]
        public void OnlineUdp_JoinerPlaysAndLeavingTurnsItsFighterIntoABot()
        {
            Game.ToTitle();
            int port = FreePort();
            NetSession.Instance.HostUdp(port);
            Assert.True(NetSession.IsHost);
            var peer = new UdpTransport();
            var got = new List<Packet>(); var joined = new List<int>(); var left = new List<int>();
            peer.Join("127.0.0.1:" + port);
            bool Pump(System.Func<bool> done) => Game.Until(() => { peer.Poll(got, joined, left); return done(); }, 300);
            Assert.True(Pump(() => joined.Contains(0)), "the host never answered the joiner");
            peer.Send(0, NetSession.Encode(new MsgHello { Name = "Second", Look = "", Version = Plugin.Version }), true);
            Assert.True(Pump(() => NetSession.Instance.Humans.Count == 2 && got.Count > 0), "the hello never made the roster");

            Game.Click(Play.PlayX, Play.PlayY);                          // START MATCH, where PLAY VS AI sits offline
            Assert.True(MatchState.Active);
            var remote = MatchState.Fighters.Single(f => f.Kind == FighterKind.Remote);
            Assert.Equal("Second", remote.Name);
            peer.Close();
            Assert.True(Game.Until(() => remote.Kind == FighterKind.Bot, 300), "the leaver's fighter never became a bot");
            Assert.Equal("Second (AI)", remote.Name);
            Game.ToTitle();
        }

        /// <summary>HOST A POSSE opens a lobby on the Steam stand-in; its id is the session's address.</summary>
        [Fact]
        public void OnlineSteam_HostAPosse_OpensALobby()
        {
            Game.ToTitle();
            Game.Click(290, 425);                                        // HOST A POSSE
            Assert.True(Game.Until(() => NetSession.IsHost, 300), "no lobby: " + NetSession.Instance.Status);
            var steam = Assert.IsType<SteamTransport>(NetSession.Instance.Transport);
            Assert.Equal(steam.Lobby.m_SteamID.ToString(), NetSession.Instance.Address);
            Assert.Equal("Hosting. Invite friends through Steam.", NetSession.Instance.Status);
            Assert.Contains("Hosting at " + NetSession.Instance.Address, File.ReadAllText(LauncherLink.LogPath));
            Game.ToTitle();
        }

        /// <summary>latest.log is started, join.properties makes the session join, and the auto-host opens a lobby.</summary>
        [Fact]
        public void LauncherLink_LatestLogAndJoinProperties()
        {
            Game.ToTitle();
            Assert.StartsWith(Plugin.Name + " " + Plugin.Version + " started", File.ReadAllText(LauncherLink.LogPath));

            int port = FreePort();
            var host = new UdpTransport();
            host.Host(port);
            var joined = new List<int>();
            File.WriteAllText(LauncherLink.JoinPath, "# from the launcher\njoin=127.0.0.1:" + port + "\n");
            try
            {
                LauncherLink.CheckJoinRequest();                         // as the session's Start reads it
                Assert.True(Game.Until(() => { host.Poll(new List<Packet>(), joined, new List<int>()); return joined.Count > 0; }, 300), "the session never dialled the address");
                Assert.Equal("127.0.0.1:" + port, NetSession.Instance.Address);
            }
            finally { host.Close(); File.Delete(LauncherLink.JoinPath); }
            Game.ToTitle();

            int mark = Game.Log.Mark;
            LauncherLink.AutoHost = true;                                // what GUNGEONROUNDS_HOST=1 sets
            Game.Frames(2);
            Assert.False(LauncherLink.AutoHost);                         // the lobby is opened once
            Assert.True(Game.Log.Has("[launcher] opening a lobby for friends", mark));
            Game.ToTitle();
        }
    }
}
