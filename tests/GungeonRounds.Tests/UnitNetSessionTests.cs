using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GungeonRounds.Combat;
using GungeonRounds.Match;
using GungeonRounds.Net;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>A transport that keeps what is sent, for driving NetSession without a network.</summary>
    sealed class UnitFakeTransport : ITransport
    {
        public readonly List<KeyValuePair<int, byte[]>> Sent = new List<KeyValuePair<int, byte[]>>();
        public readonly List<bool> SentReliable = new List<bool>();
        public UnitFakeTransport(bool host) { IsHost = host; }
        public bool IsHost { get; }
        public bool Ready => true;
        public string Address => "fake";
        public string Error => "";
        public void Send(int peer, byte[] data, bool reliable) { Sent.Add(new KeyValuePair<int, byte[]>(peer, data)); SentReliable.Add(reliable); }
        public void Poll(List<Packet> into, List<int> joined, List<int> left) { }
        public void Close() { }
    }

    // The autotest trigger, a client's boss damage reaching the host, and the
    // session's per-frame bundles.
    [Collection("Game")]
    public class UnitNetSessionTests
    {
        static readonly BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        static void Use(ITransport t) => typeof(NetSession).GetField("_t", Any).SetValue(NetSession.Instance, t);

        static INetMsg Decode(byte[] d, int off, int len)
        {
            var m = MsgFactory.Create(d[off]);
            m.Read(new PacketReader(d, off + 1, len - 1));
            return m;
        }

        /// <summary>The messages in one sent packet: a bare message, or each entry of a bundle.</summary>
        static List<INetMsg> Read(byte[] d)
        {
            if (d[0] != NetSession.BundleCode) return new List<INetMsg> { Decode(d, 0, d.Length) };
            var all = new List<INetMsg>();
            for (int pos = 1; pos < d.Length; pos += 2 + (d[pos] | d[pos + 1] << 8))
                all.Add(Decode(d, pos + 2, d[pos] | d[pos + 1] << 8));
            return all;
        }

        [Fact]
        public void UnitAutoTestDoesNotRunWithoutItsTrigger()
        {
            Game.ToTitle();
            File.Delete(Path.Combine(Plugin.DataDir, AutoTest.Slug + ".json"));
            int mark = Game.Log.Mark;
            AutoTest.Init();
            Assert.False(AutoTest.Active);
            Assert.False(Game.Log.Has("[test] scenario run", mark));
        }

        [Fact]
        public void UnitClientBossDamageReachesTheHostTally()
        {
            Game.ToTitle();
            var client = new UnitFakeTransport(host: false);
            Use(client);
            try
            {
                BossStage.Damage.Clear();
                BossStage.AddDamage(2, 12.5f);            // a client's own hit, forwarded to the host
                NetSession.Instance.Flush();
                Assert.Single(client.Sent);
                Assert.Equal(0, client.Sent[0].Key);
                byte[] wire = client.Sent[0].Value;

                Use(new UnitFakeTransport(host: true));
                BossStage.Damage.Clear();
                BossStage.AddDamage(2, 1f);               // the host's own share for that slot
                Sync.Handle(1, Decode(wire, 0, wire.Length), wire);
                Assert.Equal(13.5f, BossStage.Damage[2]);
            }
            finally { Use(null); NetSession.Instance.Leave(); BossStage.Damage.Clear(); }
        }

        [Fact]
        public void UnitBundlesCarryAFramesMessagesAndAreReadBack()
        {
            Game.ToTitle();
            var host = new UnitFakeTransport(host: true);
            Use(host);
            var s = NetSession.Instance;
            s.Humans.Add(new NetSession.Human { Peer = 1, Name = "far" });
            try
            {
                s.Send(new MsgPing { T = 1f }, 1);
                s.Send(new MsgChestTry { Id = 7, Slot = 1 }, 1);
                s.Send(new MsgPing { T = 2f }, 1);
                s.Flush();
                // The reliable queue goes first; a lone message goes out bare, two go as one bundle.
                Assert.Equal(new[] { true, false }, host.SentReliable.ToArray());
                Assert.Equal(MsgChestTry.CODE, host.Sent[0].Value[0]);
                byte[] bundle = host.Sent[1].Value;
                Assert.Equal(NetSession.BundleCode, bundle[0]);

                // Read back as if peer 1 had sent it: each ping is answered, and the answers bundle too.
                host.Sent.Clear(); host.SentReliable.Clear();
                var unbundle = typeof(NetSession).GetMethod("Unbundle", Any);
                unbundle.Invoke(s, new object[] { 1, bundle });
                s.Flush();
                Assert.Single(host.Sent);
                byte[] answer = host.Sent[0].Value;
                Assert.Equal(NetSession.BundleCode, answer[0]);
                Assert.Equal(new[] { 1f, 2f }, Read(answer).Select(m => ((MsgPong)m).T).ToArray());

                // A bundle whose entry runs past its end is dropped as bad, and nothing is answered.
                host.Sent.Clear();
                int bad = NetStats.BadPackets;
                var cut = new byte[bundle.Length - 1];
                System.Array.Copy(bundle, cut, cut.Length);
                cut[1] = 200;
                unbundle.Invoke(s, new object[] { 1, cut });
                s.Flush();
                Assert.Equal(bad + 1, NetStats.BadPackets);
                Assert.Empty(host.Sent);
            }
            finally { Use(null); NetSession.Instance.Leave(); }
        }

        /// <summary>An owned fighter that dies burning tells its peers that the burn is gone.</summary>
        [Fact]
        public void UnitOwnedFighterThatDiesBurningSendsItsStatusCleared()
        {
            UnitSolo.Round();
            var host = new UnitFakeTransport(host: true);
            Use(host);
            var s = NetSession.Instance;
            s.Humans.Add(new NetSession.Human { Peer = 1, Name = "far" });
            var me = UnitSolo.Me;
            try
            {
                me.Burn = 50f;
                Status.Tick(0f);
                me.Dead = true;
                Status.Tick(0f);
                s.Flush();
                var statuses = host.Sent.SelectMany(kv => Read(kv.Value)).OfType<MsgStatus>();
                Assert.Equal(0, statuses.Last(m => m.Slot == me.Slot).Burn);
            }
            finally { me.Dead = false; Use(null); s.Leave(); Game.ToTitle(); }
        }
    }
}
