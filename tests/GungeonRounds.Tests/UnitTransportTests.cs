/*
 * Runs both transports with a host and a client in one process. Side gathers what each Poll
 * reports: packets, joined peers and departed peers. Pump polls the given ends one frame at a time
 * until a condition holds or frames run out. Peer numbers are local to each end: the host sees the
 * client as 1 and the client sees the host as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GungeonRounds.Net;
using Steamworks;
using Xunit;

namespace GungeonRounds.Tests
{
    // The two transports carry packets between a host and a client on this machine.
    [Collection("Game")]
    public class UnitTransportTests
    {
        sealed class Side
        {
            public readonly List<Packet> In = new List<Packet>();
            public readonly List<int> Joined = new List<int>(), Left = new List<int>();
            public void Poll(ITransport t) => t.Poll(In, Joined, Left);
        }

        /// <summary>
        /// Binding to port 0 makes the OS pick a free UDP port. The socket is closed before the
        /// port is returned for the host to use.
        /// </summary>
        static int FreePort()
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        /// <summary>Polls both ends a frame at a time (the transports keep time by the engine's clock) until done.</summary>
        static bool Pump(Func<bool> done, int frames, params Action[] polls)
        {
            // The condition is checked before each round of polling, so Pump returns at once when
            // it already holds.
            for (int i = 0; i < frames && !done(); i++)
            {
                foreach (var p in polls) p();
                Game.Frames(1);
                // The short sleep gives datagrams on the loopback socket time to arrive between
                // frames.
                System.Threading.Thread.Sleep(1);
            }
            return done();
        }

        [Fact]
        public void UnitUdpJoinsDeliversReliablyThroughLossAndLeaves()
        {
            Game.ToTitle();
            var host = new UdpTransport();
            var client = new UdpTransport();
            Side h = new Side(), c = new Side();
            try
            {
                int port = FreePort();
                host.Host(port);
                Assert.True(host.Ready, host.Error);
                client.Join("127.0.0.1:" + port);
                Assert.True(client.Ready, client.Error);
                Assert.True(Pump(() => h.Joined.Count > 0 && c.Joined.Count > 0, 300, () => h.Poll(host), () => c.Poll(client)), "no join");
                Assert.Equal(new[] { 1 }, h.Joined.ToArray());
                Assert.Equal(new[] { 0 }, c.Joined.ToArray());

                // Simulated 30 percent loss forces resends. All 40 packets in each direction must
                // still arrive once, in order.
                UdpTransport.SimLossPct = 30;
                for (int i = 0; i < 40; i++) client.Send(0, new[] { (byte)i, (byte)(i * 3) }, true);
                for (int i = 0; i < 40; i++) host.Send(1, new[] { (byte)(100 + i) }, true);
                Assert.True(Pump(() => h.In.Count >= 40 && c.In.Count >= 40, 3000, () => h.Poll(host), () => c.Poll(client)),
                    "delivered " + h.In.Count + " to the host, " + c.In.Count + " to the client");
                // Every reliable packet arrives once, in the order sent, from the right peer.
                Assert.Equal(Enumerable.Range(0, 40).Select(i => (byte)i), h.In.Select(p => p.Data[0]));
                // The second byte was written as i*3 and truncated to a byte. Matching it shows
                // the payload arrived intact along with its first byte.
                Assert.All(h.In, p => { Assert.Equal(1, p.Peer); Assert.Equal((byte)(p.Data[0] * 3), p.Data[1]); });
                Assert.Equal(Enumerable.Range(100, 40).Select(i => (byte)i), c.In.Select(p => p.Data[0]));
                Assert.All(c.In, p => Assert.Equal(0, p.Peer));

                // Loss is turned off so the client's departure is seen without delay.
                UdpTransport.SimLossPct = 0;
                client.Close();
                Assert.True(Pump(() => h.Left.Count > 0, 300, () => h.Poll(host)), "the host never saw the client leave");
                Assert.Equal(new[] { 1 }, h.Left.ToArray());
            }
            finally
            {
                // SimLossPct is static. Resetting it here stops a failed assert from leaving loss
                // switched on for later tests.
                UdpTransport.SimLossPct = 0;
                client.Close();
                host.Close();
            }
        }

        [Fact]
        public void UnitSteamLobbyHostAndJoinerExchangePackets()
        {
            Game.ToTitle();
            Assert.True(SteamManager.Initialized);
            // One process has one SteamID, so host and joiner here are the same Steam user.
            var host = new SteamTransport();
            var client = new SteamTransport();
            Side h = new Side(), c = new Side();
            try
            {
                host.Host(8);
                Assert.True(Pump(() => host.Ready || !string.IsNullOrEmpty(host.Error), 300), "no lobby");
                Assert.True(host.Ready, host.Error);

                // The host's address is a lobby ID in numeric form, which the joiner parses to
                // enter the lobby.
                client.Join(ulong.Parse(host.Address));
                Assert.True(Pump(() => client.Ready || !string.IsNullOrEmpty(client.Error), 300), "no lobby entered");
                Assert.True(client.Ready, client.Error);
                // A single poll once the joiner is ready must already report the host, peer 0, as
                // joined.
                c.Poll(client);
                Assert.Equal(new[] { 0 }, c.Joined.ToArray());

                client.Send(0, new byte[] { 1, 2, 3 }, true);
                Assert.True(Pump(() => h.In.Count > 0, 120, () => h.Poll(host)), "the host got nothing");
                Assert.Equal(new[] { 1 }, h.Joined.ToArray());
                Assert.Equal(1, h.In[0].Peer);
                Assert.Equal(new byte[] { 1, 2, 3 }, h.In[0].Data);

                // An unreliable send from host to joiner, to check that direction and that mode as
                // well.
                host.Send(1, new byte[] { 9, 8 }, false);
                Assert.True(Pump(() => c.In.Count > 0, 120, () => c.Poll(client)), "the joiner got nothing");
                Assert.Equal(0, c.In[0].Peer);
                Assert.Equal(new byte[] { 9, 8 }, c.In[0].Data);
            }
            finally
            {
                client.Close();
                host.Close();
            }
        }
    }
}
