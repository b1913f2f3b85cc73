/*
 * Carries this match's network traffic and makes each PC's copies of fighters and enemies follow
 * what their owners send, with the host deciding outcomes. The Send helpers check whether a
 * session is running and whether this PC is host or client, then build one message each. Mob and
 * fighter hits are summed per frame and sent by FlushHits at the start of Tick. Tick also streams
 * this PC's fighters at 20 Hz and, on the host, enemy positions, the enemy roster, stray enemies
 * and batched enemy shots caught by the Harmony postfixes at the end. Handle dispatches incoming
 * messages, checking ownership with FromOwner and relaying through the host. On a client, enemy
 * states fill per-id tracks that TickPuppetEnemies plays back against a clock synced to the host,
 * while roster and staleness checks kill puppets the host no longer lists; ClearEnemyState empties
 * that shared state.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Reflection; using HarmonyLib; using BepInEx;
using UnityEngine; using Dungeonator;
using GungeonRounds.Combat; using GungeonRounds.Fighters; using GungeonRounds.Match;
using GungeonRounds.Shop; using GungeonRounds.Data; using GungeonRounds.Arena; using GungeonRounds.UI;

namespace GungeonRounds.Net
{
    /// <summary>Everything the match sends and how the other players' copies render. Host-authoritative.</summary>
    public static class Sync
    {
        /// <summary>
        /// Shorthand for the session singleton; every message this class sends goes through it.
        /// </summary>
        private static NetSession S { get { return NetSession.Instance; } }
        /// <summary>
        /// True while a network session runs; the Send helpers return early when it is false, so
        /// game code can call them unconditionally offline.
        /// </summary>
        private static bool On { get { return NetSession.IsOnline; } }

        /// <summary>
        /// Bytes per entry in an enemy state batch as SendEnemyStates writes it: a 4-byte id, a
        /// 2-byte sheet row and two 4-byte floats, 14 in all. OnEnemyStates passes it to
        /// PacketReader.Count with the entry count.
        /// </summary>
        private const int EnemyEntryBytes = 4 /*id*/ + 2 /*row*/ + 4 + 4 /*pos*/;
        /// <summary>
        /// Host: unscaled seconds since the last enemy state batch, reset to zero each time it
        /// reaches 0.1 s.
        /// </summary>
        private static float _enemyStateTimer;
        /// <summary>
        /// Host: seconds since the boss damage board was last sent, advanced by Tick's dt and reset
        /// after each send.
        /// </summary>
        private static float _bossBoardTimer;
        /// <summary>
        /// Client: local realtime at which each enemy id was last listed by a state batch or
        /// roster. TickPuppetEnemies drops an id whose time is more than 3 s older than the last
        /// state batch.
        /// </summary>
        private static readonly Dictionary<int, float> _enemySeen = new Dictionary<int, float>();
        /// <summary>
        /// Client: per enemy id, the last two host positions with their host times, used to
        /// interpolate the puppet.
        /// </summary>
        private static readonly Dictionary<int, EnemyTrack> _tracks = new Dictionary<int, EnemyTrack>();
        /// <summary>
        /// Client: enemy guid per id from spawn and roster messages, used when a track has no valid
        /// sheet row to spawn from.
        /// </summary>
        private static readonly Dictionary<int, string> _guidById = new Dictionary<int, string>();
        /// <summary>
        /// Client: ids the host reported dead. States, rosters and spawns for these ids are then
        /// ignored until ClearEnemyState, so a late packet cannot bring the mob back.
        /// </summary>
        private static readonly HashSet<int> _deadIds = new HashSet<int>();
        /// <summary>
        /// Maps host time to local time; each enemy state batch gives it one sample.
        /// </summary>
        private static readonly ClockSync _hostClock = new ClockSync();
        /// <summary>
        /// Host-time playback position for enemy interpolation, advanced once per client tick
        /// against _hostClock.
        /// </summary>
        private static readonly PlayClock _enemyPlay = new PlayClock();
        /// <summary>
        /// Scratch list of ids to drop, filled while iterating Waves.Live and emptied afterwards,
        /// since the dictionary cannot change during its own loop.
        /// </summary>
        private static readonly List<int> _stale = new List<int>();
        /// <summary>
        /// Actors already made into puppets by MakePuppetEnemy, checked before calling it again.
        /// </summary>
        private static readonly HashSet<AIActor> _puppets = new HashSet<AIActor>();
        /// <summary>
        /// Client: ids in the latest host roster, rebuilt on each roster message.
        /// </summary>
        private static readonly HashSet<int> _roster = new HashSet<int>();
        /// <summary>
        /// Scratch list of unlisted, quiet mob ids found by OnEnemyRoster.
        /// </summary>
        private static readonly List<int> _ghosts = new List<int>();
        /// <summary>
        /// Client: spawns chosen during the _tracks loop, each an id paired with the sheet row and
        /// guid to spawn from, carried out after the loop.
        /// </summary>
        private static readonly List<KeyValuePair<int, KeyValuePair<EnemiesRow, string>>> _spawnList = new List<KeyValuePair<int, KeyValuePair<EnemiesRow, string>>>();
        /// <summary>
        /// Host scratch list of ids whose actor is destroyed, has no health component or is
        /// falling.
        /// </summary>
        private static readonly List<int> _gone = new List<int>();
        /// <summary>
        /// Host: ids already announced dead or gone, so each is sent once; emptied wholesale past
        /// 4000 entries.
        /// </summary>
        private static readonly HashSet<int> _announced = new HashSet<int>();
        // ---- damage this PC dealt, sent to the host as one event per mob per flush ----
        private static readonly Dictionary<long, EnemyHits> _enemyHits = new Dictionary<long, EnemyHits>();

        /// <summary>
        /// Damage one attacker dealt one mob during a frame; Crit is set if any summed hit was
        /// critical.
        /// </summary>
        private sealed class EnemyHits { public float Dmg; public bool Crit; }
        /// <summary>
        /// Client view of one enemy: two host samples (T0, P0) and (T1, P1) that playback
        /// interpolates between or extrapolates past.
        /// </summary>
        private sealed class EnemyTrack
        {
            /// <summary>
            /// Set when a roster entry created the track; the next state batch then resets both
            /// samples instead of interpolating from the roster position.
            /// </summary>
            public bool FromRoster;
            public float T0, T1;
            public Vector2 P0, P1;
            /// <summary>
            /// Index into Sheets.Enemies from the latest state; -1 when the host had no row for the
            /// mob.
            /// </summary>
            public short Row = -1;
            /// <summary>
            /// Local realtimes, with -1 meaning the condition does not currently hold. SpawnTriedAt
            /// starts at -99 so the first spawn attempt is not held back by the one-second retry
            /// gap.
            /// </summary>
            public float SpawnTriedAt = -99f, HiddenSince = -1f, FarSince = -1f, AwakeningSince = -1f;
        }
        /// <summary>
        /// Number of shots written into _shots since the last FlushShots.
        /// </summary>
        private static int _shotCount;
        /// <summary>
        /// Set only around the kill calls this class makes on enemies and cleared in a finally
        /// block, so it is true only while such a call runs.
        /// </summary>
        public static bool AllowLocalEnemyDamage;
        /// <summary>
        /// Next realtimes for WatchPuppets on a client, and for the gone-enemy sweep with stray
        /// adoption and for the enemy roster on the host.
        /// </summary>
        private static float _watchAt, _adoptAt, _rosterAt;
        /// <summary>
        /// Client: local time the last enemy state batch arrived. Staleness is measured against
        /// this rather than now, so if batches stop arriving, no puppet grows stale.
        /// </summary>
        private static float _lastEnemyStatesAt;
        /// <summary>
        /// Limits the WatchPuppets warning log to three lines.
        /// </summary>
        private static int _watchErrors;
        /// <summary>
        /// Limits the unhide info log to five lines.
        /// </summary>
        private static int _unhideLogs;
        /// <summary>
        /// Stock bullet prefab, loaded once and kept for mobs whose own bullet bank yields none.
        /// </summary>
        private static GameObject _fallbackBullet;

        /// <summary>
        /// Host only: sends the lobby's humans as an inactive roster together with the match
        /// settings; clients rebuild S.Humans from it in OnRoster.
        /// </summary>
        public static void SendLobbyRoster()
        {
            if (!NetSession.IsHost) return;
            // A one-byte count, then per human: peer, name, face, look, ready and colour, in the
            // order OnRoster's lobby branch reads them. A null name or look goes out as an empty
            // string.
            var mem = new MemoryStream(); var b = new BinaryWriter(mem); b.Write((byte)S.Humans.Count);
            foreach (var h in S.Humans) { b.Write(h.Peer); b.Write(h.Name ?? ""); b.Write(h.Face); b.Write(h.Look ?? ""); b.Write(h.Ready); b.Write((sbyte)h.Color); }
            S.Send(new MsgRoster { Fighters = mem.ToArray(), Settings = MatchState.Settings.ToBytes(), Active = false });
        }
        /// <summary>
        /// Host only: sends the match's fighters as an active roster. A client receiving it starts
        /// the match if none is active, then adds, updates or removes fighters to match the list.
        /// </summary>
        public static void SendRoster()
        {
            if (!NetSession.IsHost) return;
            var mem = new MemoryStream(); var b = new BinaryWriter(mem); int n = MatchState.Fighters.Count;
            b.Write((byte)n);
            foreach (var f in MatchState.Fighters)
            {
                b.Write((byte)f.Slot);
                b.Write(f.Name ?? "");
                // Kind travels as 2 for a bot and 0 otherwise; the receiver treats an owner equal
                // to its own peer as local and other non-bots as remote.
                b.Write((byte)(f.Kind == FighterKind.Bot ? 2 : 0));
                b.Write(f.OwnerPeer); b.Write(f.Face);
                b.Write(f.Look ?? "");
                b.Write(f.Money); b.Write(f.RoundWins);
                // Colour as a signed byte, read back with ReadSByte, so negative indices survive.
                b.Write((sbyte)f.ColorIndex);
            }
            S.Send(new MsgRoster { Fighters = mem.ToArray(), Settings = MatchState.Settings.ToBytes(), Active = true });
        }

        /// <summary>
        /// Like the other one-line senders below, this does nothing offline; it checks the role
        /// only where a host or client test is written in.
        /// </summary>
        public static void SendStartStage(int stage, string chamber, int seed, bool boss, int rooms) { if (On) S.Send(new MsgStartStage { Stage = stage, Chamber = chamber, Seed = seed, Boss = boss, Rooms = rooms }); }
        public static void SendStageReady(int stage, int hash) { if (On && !NetSession.IsHost) S.Send(new MsgStageReady { Stage = stage, Hash = hash }); }
        public static void SendRoundGo(int stage) { if (On) S.Send(new MsgRoundGo { Stage = stage, ServerTime = Time.realtimeSinceStartup }); }
        public static void SendClock(float clock, int fallen) { if (On) S.Send(new MsgCrumble { Clock = clock, Fallen = fallen }); }
        /// <summary>
        /// A winner of -1 travels as 255 and receivers map 255 back to -1; killers, attackers and
        /// the boss top slot use the same rule. Scores packs every fighter's slot, wins, kills and
        /// money.
        /// </summary>
        public static void SendRoundEnd(int winner, int goldMask) { if (On) S.Send(new MsgRoundEnd { GoldMask = (byte)goldMask, Winner = (byte)(winner < 0 ? 255 : winner), Scores = Scores() }); }
        /// <summary>
        /// The shop window is sent as a fixed 25 seconds.
        /// </summary>
        public static void SendShopOpen(int stage) { if (On) S.Send(new MsgShopOpen { Stage = stage, Until = 25f }); }
        /// <summary>
        /// Carries the host's whole boss damage board from BossStage.PackDamage.
        /// </summary>
        public static void SendBossResult(bool cleared, int top) { if (On) S.Send(new MsgBossResult { Cleared = cleared, Top = (byte)(top < 0 ? 255 : top), Damage = BossStage.PackDamage() }); }
        public static void SendBossDamage(int slot, float dmg)
        {
            // Client only; the host keeps its own tally directly.
            if (!On || NetSession.IsHost) return;
            // One entry in PackDamage's form: a count byte, then the slot and its damage.
            var mem = new MemoryStream(); var b = new BinaryWriter(mem);
            // Example: slot 2 dealing 37.5 writes 01, 02 and the four bytes of 37.5f. That is six
            // bytes, which the host reads in the MsgBossDamage case and passes to
            // BossStage.AddDamage.
            b.Write((byte)1); b.Write((byte)slot); b.Write(dmg);
            S.Send(new MsgBossDamage { Damage = mem.ToArray() });
        }
        /// <summary>
        /// A client sends its own fighter's boss score; the host accepts it only from that slot's
        /// owner.
        /// </summary>
        public static void SendBossScore(Fighter f) { if (On && !NetSession.IsHost && f != null) S.Send(new MsgBossScore { Slot = (byte)f.Slot, Data = BossScore.PackOwner(f) }); }
        public static void SendMatchEnd(int winner, string awards) { if (On) S.Send(new MsgMatchEnd { Winner = (byte)(winner < 0 ? 255 : winner), Scores = Scores(), Awards = awards ?? "" }); }

        /// <summary>
        /// Host only: the new money total with the change and its reason. Clients take the total as
        /// given and pass the delta and reason to Wallet.OnChanged.
        /// </summary>
        public static void SendMoney(int slot, int total, int delta, Wallet.Reason why)
        { if (On && NetSession.IsHost) S.Send(new MsgMoney { Slot = (byte)slot, Total = total, Delta = delta, Reason = (byte)why }); }

        public static void SendHit(int victim, int attacker, float dmg, HitKind kind)
        { if (On) S.Send(new MsgHit { Victim = (byte)victim, Attacker = (byte)(attacker < 0 ? 255 : attacker), Dmg = dmg, Kind = (byte)kind }); }
        /// <summary>
        /// Final marks a last death; receivers that already show the fighter as dead only set
        /// Eliminated.
        /// </summary>
        public static void SendDeath(int victim, int killer, bool fall, bool final)
        { if (On) S.Send(new MsgDeath { Victim = (byte)victim, Killer = (byte)(killer < 0 ? 255 : killer), Fall = fall, Out = final }); }
        /// <summary>
        /// A respawn whose position is NaN, infinite or 1e8 or more is not sent.
        /// </summary>
        public static void SendRespawn(int slot, Vector2 pos) { if (On && Ok(pos.x) && Ok(pos.y)) S.Send(new MsgRespawn { Slot = (byte)slot, Pos = pos }); }

        /// <summary>
        /// Host only: pushes one fighter's shop offer, ready flag, money and owned items. The
        /// client compares relics before and after to fire gain effects.
        /// </summary>
        public static void SendShopState(Fighter f)
        {
            if (!On || !NetSession.IsHost || f == null) return;
            // A slot with no stored offer packs a null offer.
            var offer = ShopLogic.Offers.TryGetValue(f.Slot, out var o) ? o : null;
            S.Send(new MsgShopState { Slot = (byte)f.Slot, Offer = ShopLogic.PackOffer(offer, f.ShopReady), Money = f.Money, Owned = ShopLogic.PackOwned(f) });
        }
        /// <summary>
        /// Any PC may send this, but only the host acts on it, applying it to every remote fighter
        /// the sending peer owns.
        /// </summary>
        public static void SendShopAction(ShopAct act, int index) { if (On) S.Send(new MsgShopAction { Kind = (byte)act, Index = index }); }

        public static void SendEnemySpawn(int id, string guid, Vector2 pos)
        { if (On && NetSession.IsHost) S.Send(new MsgEnemySpawn { Id = id, Guid = guid, Pos = pos }); }
        public static void SendEnemyDead(int id, int killer, int money)
        { if (On && NetSession.IsHost) S.Send(new MsgEnemyDead { Id = id, Killer = (byte)(killer < 0 ? 255 : killer), Money = money }); }
        public static void SendEnemyHit(int id, int attacker, float dmg, bool crit = false)
        {
            // Client only: hits on mobs are not sent at once but summed per mob id and attacker
            // until FlushHits.
            if (!On || NetSession.IsHost) return;
            // The key puts the id above the low 8 bits and the attacker's low 8 bits below.
            // Example: id 300 and attacker 2 give 300<<8|2 = 76802, which FlushHits splits back
            // with >>8 and &255.
            long k = (long)id << 8 | (attacker & 255);
            if (!_enemyHits.TryGetValue(k, out var h)) _enemyHits[k] = h = new EnemyHits();
            h.Dmg += dmg; h.Crit |= crit;
        }

        /// <summary>
        /// Fighter-versus-fighter hits summed per victim, attacker and flag bits 2 and 4 until
        /// FlushHits.
        /// </summary>
        private static readonly Dictionary<long, PvpHitSum> _pvpHits = new Dictionary<long, PvpHitSum>();
        private sealed class PvpHitSum { public int Victim, Attacker; public byte Flags; public float Dmg, Burn, Chill, Shock, Toxin; public Vector2 Push; }

        public static void SendPvpHit(int victim, int attacker, float dmg, Vector2 push, float burn, float chill, float shock, float toxin, byte flags)
        {
            if (!On) return;
            // Example: victim 3, attacker 1, flags 7 give 3<<16 | 1<<8 | 6 = 196870. Bit 1 is left
            // out of the key, so hits differing only there merge and their flags are OR-ed
            // together.
            long k = (long)(victim & 255) << 16 | (attacker & 255) << 8 | (flags & 6);
            if (!_pvpHits.TryGetValue(k, out var s)) { s = new PvpHitSum { Victim = victim, Attacker = attacker }; _pvpHits[k] = s; }
            // Damage and status amounts add up, but the push keeps only the strongest single push.
            s.Dmg += dmg; s.Burn += burn; s.Chill += chill; s.Shock += shock; s.Toxin += toxin; s.Flags |= flags;
            if (push.sqrMagnitude > s.Push.sqrMagnitude) s.Push = push;
        }

        /// <summary>One message per victim per attack per frame (and per subtype), called once before the
        /// network packet group closes so the whole frame travels together.</summary>
        public static void FlushHits()
        {
            Hang.At = "Sync.FlushHits";
            // Mob hits are cleared even offline or on the host, so entries queued when they cannot
            // be sent do not pile up.
            if (_enemyHits.Count > 0)
            {
                if (On && !NetSession.IsHost)
                    foreach (var kv in _enemyHits)
                        S.Send(new MsgEnemyHit { Id = (int)(kv.Key >> 8), Attacker = (byte)(kv.Key & 255), Dmg = kv.Value.Dmg, Crit = kv.Value.Crit });
                _enemyHits.Clear();
            }
            // A client sends each summed pvp hit to the host, and the host sends each one to the
            // victim's owner.
            if (_pvpHits.Count == 0) return;
            if (On) foreach (var s in _pvpHits.Values)
            {
                var m = new MsgPvpHit { Victim = (byte)s.Victim, Attacker = (byte)s.Attacker, Dmg = s.Dmg, Push = s.Push, Burn = s.Burn, Chill = s.Chill, Shock = s.Shock, Toxin = s.Toxin, Flags = s.Flags };
                if (!NetSession.IsHost) S.Send(m);
                else // toward the victim's owner
                {
                    // The host routes each summed hit only to the peer owning the victim; a
                    // negative peer is skipped.
                    var to = S.PeerOf(MatchState.BySlot(s.Victim));
                    if (to >= 0) { PvpGuard.Note(s.Attacker, s.Victim); S.Send(m, to); }
                }
            }
            // Cleared whether or not anything was sent.
            _pvpHits.Clear();
        }
        /// <summary>
        /// Sends a fighter's displayed status amounts and flags; receivers pass them to
        /// Status.OnRemote after the ownership check.
        /// </summary>
        public static void SendStatus(Fighter f)
        {
            if (!On || f == null) return;
            S.Send(new MsgStatus { Slot = (byte)f.Slot,
                Burn = f.ViewBurn, Chill = f.ViewChill, Shock = f.ViewShock, Toxin = f.ViewToxin,
                Flags = f.ViewFlags });
        }
        public static void SendAim(Fighter f, Vector2 target)
        {
            // An aim target with a NaN, infinite or huge coordinate is dropped.
            if (!On || f == null || !Ok(target.x) || !Ok(target.y)) return;
            S.Send(new MsgAim { Slot = (byte)f.Slot, Target = target });
        }

        // ---- money on the ground ----
        public static void SendMoneyDrop(int id, Vector2 pos, int value)
        { if (On && NetSession.IsHost) S.Send(new MsgMoneyDrop { Id = id, Pos = pos, Value = value }); }

        // a PC asks the host to let it have a coin
        public static void SendMoneyGrab(int coinId, int slot)
        { if (On && !NetSession.IsHost) S.Send(new MsgMoneyGrab { Id = coinId, Slot = (byte)slot }); }

        /// <summary>
        /// Host confirms which slot got the coin and for how much; clients pass it to
        /// MoneyDrops.Taken.
        /// </summary>
        public static void SendMoneyTaken(int coinId, int slot, int value)
        { if (On && NetSession.IsHost) S.Send(new MsgMoneyTaken { Id = coinId, Slot = (byte)slot, Value = value }); }

        // ---- chests ----
        public static void SendChestTry(int id, int slot)
        { if (On && !NetSession.IsHost) S.Send(new MsgChestTry { Id = id, Slot = (byte)slot }); }

        /// <summary>
        /// Host announces the opened chest, who opened it and the relic it gave.
        /// </summary>
        public static void SendChestOpen(int id, int slot, string relic)
        { if (On && NetSession.IsHost) S.Send(new MsgChestOpen { Id = id, Slot = (byte)slot, Relic = relic }); }

        /// <summary>The floor hashes the other players reported; one that differs from the host's
        /// layout is warned about.</summary>
        private static readonly Dictionary<int, int> _floorHashes = new Dictionary<int, int>();

        /// <summary>
        /// Host: compares each reported floor hash with the host's layout, but only once that
        /// layout belongs to the current stage. Until then reports wait in _floorHashes. After a
        /// comparison they are cleared, so each is checked once.
        /// </summary>
        public static void CheckFloors()
        {
            if (!NetSession.IsHost || _floorHashes.Count == 0
                || ArenaBuilder.LayoutStage != MatchState.Stage) return;
            foreach (var kv in _floorHashes)
                if (kv.Value != ArenaBuilder.LayoutHash)
                {
                    Plugin.Log.LogWarning("[net] peer " + kv.Key + " built a different floor (" + kv.Value + " vs " + ArenaBuilder.LayoutHash + ")");
                    // One toast per peer whose hash differs.
                    Hud.Toast("Warning: a player's floor layout differs from the host's");
                }
            _floorHashes.Clear();
        }

        /// <summary>
        /// Relic and knot messages are built by their callers and sent as they are.
        /// </summary>
        public static void SendRelic(MsgRelic m) { if (On) S.Send(m); }

        public static void SendKnot(MsgKnot m) { if (On) S.Send(m); }

        // ---- the match's end ----
        /// <summary>A fighter's answer crossing to the room. With a decision the answer has also been checked.</summary>
        public static void SendVote(int slot, Victory.Choice choice, bool decided)
        { if (On) S.Send(new MsgVote { Slot = (byte)slot, Choice = (byte)choice, Decided = decided }); }

        /// <summary>A recorded line said out loud.</summary>
        public static void SendTaunt(int slot, int kind, int line)
        { if (On) S.Send(new MsgTaunt { Slot = (byte)slot, Kind = (byte)kind, Line = (byte)line }); }

        /// <summary>
        /// A buff effect by kind for a slot; the host checks the owner, relays it and applies it
        /// with Buffs.ApplyFx.
        /// </summary>
        public static void SendFx(int slot, Buffs.Fx kind)
        { if (On) S.Send(new MsgFx { Slot = (byte)slot, Kind = (byte)kind }); }

        /// <summary>
        /// Host only: a fighter's extra shop seconds, stored by clients in ShopExtraS.
        /// </summary>
        public static void SendShopTime(Fighter f)
        { if (On && NetSession.IsHost && f != null) S.Send(new MsgShopTime { Slot = (byte)f.Slot, Extra = f.ShopExtraS }); }

        // ---------- building ----------
        private static byte[] Scores()
        {
            // A count byte, then 13 bytes per fighter: slot byte, then wins, kills and money as
            // Int32, in the order ApplyScores reads them.
            var mem = new MemoryStream(); var b = new BinaryWriter(mem);
            b.Write((byte)MatchState.Fighters.Count);
            foreach (var f in MatchState.Fighters) { b.Write((byte)f.Slot); b.Write(f.RoundWins); b.Write(f.TotalKills); b.Write(f.Money); }
            return mem.ToArray();
        }
        private static void ApplyScores(byte[] b)
        {
            var r = new PacketReader(b); 
            // 13 is the entry size written by Scores.
            int n = r.Count(r.ReadByte(), 13, 32, "scores");
            for (int i = 0; i < n; i++)
            {
                // An unknown slot still has its three ints read, so the reader stays aligned for
                // the next entry.
                var f = MatchState.BySlot(r.ReadByte());
                int w = r.ReadInt32(), k = r.ReadInt32(), m = r.ReadInt32();
                if (f != null) { f.RoundWins = w; f.TotalKills = k; f.Money = m; }
            }
        }

        // ---------- ticking from the manager ----------
        /// <summary>Flushes the grouped hits, then sends this PC's fighters and, on the host, the enemies.</summary>
        public static void Tick(float dt) { FlushHits(); if (!On || !MatchState.Active) return;
            // Tick calls FlushHits before checking online and active, so queued hits are cleared
            // even when nothing else runs. Timings here use realtimeSinceStartup, which keeps
            // running under changed timeScale.
            float now = Time.realtimeSinceStartup;
            // 1 / max(1, 20) = 0.05 s, so each local fighter's state goes out at most 20 times a
            // second.
            float netInterval = 1f / Mathf.Max(1f, 20f);
            foreach (var f in MatchState.Fighters)
            {
                // Only fighters this PC owns and that have a body are streamed.
                if (!f.IsMine || !f.HasBody) continue;
                var pc = f.Pc;
                if (!pc.specRigidbody || MatchState.Phase == Phase.Loading) continue;
                bool rolling = pc.IsDodgeRolling;
                // The start of a roll sends one MsgRoll with the current direction at once,
                // outside the 20 Hz limit; WasRolling detects the edge.
                if (rolling && !f.WasRolling)
                    S.Send(new MsgRoll { Slot = (byte)f.Slot, Dir = pc.specRigidbody.Velocity.normalized });
                f.WasRolling = rolling;
                if (now < f.NextStateAt) continue;
                f.NextStateAt = now + netInterval;
                // Flag bits: 1 firing, 2 rolling, 4 dead, 8 eliminated. The state handler reads
                // bit 1 and DriveRemote reads bit 2.
                byte flags = 0;
                if (pc.CurrentGun != null) { if (pc.IsFiring || pc.CurrentGun.IsFiring) flags |= 1; }
                if (rolling) flags |= 2;
                if (f.Dead) flags |= 4; if (f.Eliminated) flags |= 8;
                float aim = pc.CurrentGun != null ? pc.CurrentGun.CurrentAngle : 0f;
                Vector2 pos = pc.specRigidbody.UnitCenter, vel = pc.specRigidbody.Velocity;
                // A bad position skips this fighter's state for the tick. Bad velocity becomes
                // zero, bad aim falls back to the last received aim then 0, and bad health to
                // MaxHp or 100. Each is logged through BadField.
                if (!Ok(pos.x) || !Ok(pos.y)) { BadField(f, "position"); continue; }
                if (!Ok(vel.x) || !Ok(vel.y)) { BadField(f, "velocity"); vel = Vector2.zero; }
                if (!Ok(aim)) { BadField(f, "aim"); aim = f.NetAim; if (!Ok(aim)) aim = 0f; }
                float hp = f.Hp;
                if (!Ok(hp)) { BadField(f, "health"); hp = Ok(f.MaxHp) ? f.MaxHp : 100f; }
                // Gun travels as its pickup id, or -1 with no gun; receivers switch the puppet's
                // gun when the id differs.
                S.Send(new MsgFighterState { Slot = (byte)f.Slot, T = now, Pos = pos, Vel = vel, Aim = aim,
                    Flags = flags, Gun = (short)(pc.CurrentGun != null ? pc.CurrentGun.PickupObjectId : -1), Hp = hp });
            }
            // ---- enemy positions, host to everyone ----
            if (NetSession.IsHost)
            {
                // Unscaled time keeps the 10 Hz rate, 1 / max(1, 10) = 0.1 s, steady under slow
                // motion.
                _enemyStateTimer += Time.unscaledDeltaTime;
                if (_enemyStateTimer >= 1f / Mathf.Max(1f, 10f))
                { _enemyStateTimer = 0f; SendEnemyStates(); }
                // During a round or boss fight, every 0.25 s the host announces vanished or dead
                // mobs and then gives ids to stray ones.
                if ((MatchState.Phase == Phase.Round || MatchState.Phase == Phase.Boss) && Time.realtimeSinceStartup >= _adoptAt)
                { _adoptAt = Time.realtimeSinceStartup + 0.25f; SweepGoneEnemies(); AdoptStrayEnemies(); }
                // The full live roster goes out every 1.5 s, letting clients spot ghosts.
                if ((MatchState.Phase == Phase.Round || MatchState.Phase == Phase.Boss) && Time.realtimeSinceStartup >= _rosterAt)
                { _rosterAt = Time.realtimeSinceStartup + 1.5f; SendEnemyRoster(); }
                // Shots noted by the Projectile patches since the last tick are turned into batch
                // entries first, so the FlushShots below sends them in the same tick.
                FlushPendingShots();
                // ---- enemy bullets, batched ----
                if (_shotCount > 0) FlushShots();
                // ---- boss health, all bars, for everyone ----
                if (MatchState.Phase == Phase.Boss)
                {
                    // This timer uses the game dt passed in, so it slows with timeScale unlike the
                    // enemy state timer.
                    _bossBoardTimer += dt;
                    if (_bossBoardTimer > 0.25f) { _bossBoardTimer = 0f; S.Send(new MsgBossDamage { Damage = BossStage.PackDamage() }); }
                }
            }
            else
            {
                // Client: steers, spawns and drops puppet mobs, and in a boss fight registers the
                // local boss copies.
                TickPuppetEnemies(dt);
                if (MatchState.Phase == Phase.Boss) AdoptLocalBoss();
            }
            // Host: keeps every live boss registered under its fixed id, so states and shots
            // include it.
            if (MatchState.Phase == Phase.Boss && NetSession.IsHost) AdoptHostBoss();
        }

        /// <summary>A finite number of sane size.</summary>
        private static bool Ok(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) < 1e8f; }

        /// <summary>Logged at most every ten seconds.</summary>
        private static float _badFieldLogAt;
        /// <summary>
        /// At most one warning per ten seconds across all fighters and fields; bad values in that
        /// window are still replaced, only not logged.
        /// </summary>
        private static void BadField(Fighter f, string what)
        { if (Time.realtimeSinceStartup < _badFieldLogAt) return; _badFieldLogAt = Time.realtimeSinceStartup + 10f; Plugin.Log.LogWarning("[sync] " + f.Name + "'s " + what + " was not a number: sent a safe value instead"); }

        // ---- enemies ----
        static void SendEnemyStates() { float now = Time.realtimeSinceStartup;
            // Each batch begins with a 2-byte count placeholder and the host time, and Flush
            // patches in the real count. With a 6-byte header and 14-byte entries, a batch is cut
            // after 72 entries (1014 bytes), and the next batch repeats the same host time.
            var mem = new MemoryStream(); var b = new BinaryWriter(mem); b.Write((short)0); b.Write(now); int n = 0;
            foreach (var kv in Waves.Live)
            {
                var a = kv.Value;
                // Destroyed or dead actors are skipped.
                if (!a || !a.healthHaver || !a.healthHaver.IsAlive) continue;
                Vector2 p = a.specRigidbody ? a.specRigidbody.UnitCenter : a.CenterPosition;
                if (!Ok(p.x) || !Ok(p.y)) continue; // one corrupted mob refuses itself, not the batch
                Waves.Rows.TryGetValue(a, out var row);
                // Row travels as the index in Sheets.Enemies; -1 when the mob has no row, or when
                // the row is not in the sheet and IndexOf returns -1.
                b.Write(kv.Key); b.Write(row != null ? (short)Array.IndexOf(Sheets.Enemies, row) : (short)-1);
                b.Write(p.x); b.Write(p.y); n++;
                if (mem.Length > 1000) { Flush(mem, b, n); mem = new MemoryStream(); b = new BinaryWriter(mem); b.Write((short)0); b.Write(now); n = 0; }
            }
            // Nothing is sent when no mob qualified for the last batch.
            if (n > 0) Flush(mem, b, n);
        }
        /// <summary>The live, non-boss mobs the host holds, with their kind and position. A PC drops
        /// any quiet mob of its own that is not on this list.</summary>
        static void SendEnemyRoster() {
            // Same header as the state batches: a count placeholder, then the host time.
            var mem = new MemoryStream(); var b = new BinaryWriter(mem); b.Write((short)0); b.Write(Time.realtimeSinceStartup); int n = 0;
            foreach (var kv in Waves.Live)
            {
                // Only positive ids are listed; the client's ghost check skips the same ids.
                if (kv.Key <= 0) continue;
                var a = kv.Value;
                // Bosses are left out, and clients do not drop bosses for being unlisted.
                if (!a || !a.healthHaver || !a.healthHaver.IsAlive || a.healthHaver.IsBoss) continue;
                Vector2 p = a.specRigidbody ? a.specRigidbody.UnitCenter : a.CenterPosition;
                if (!Ok(p.x) || !Ok(p.y)) continue;
                // Guid cut to 64 characters, the limit the client reads with Str(64).
                string g = a.EnemyGuid ?? ""; if (g.Length > 64) g = g.Substring(0, 64);
                b.Write(kv.Key); b.Write(g); b.Write(p.x); b.Write(p.y); n++;
                // Unlike state batches the roster is a single message, so listing stops once it
                // passes 7600 bytes. Mobs left off are then kept on clients only while states for
                // them keep arriving.
                if (mem.Length > 7600) break;
            }
            NetStats.HostEnemies = n;
            // the real count
            var bytes = mem.ToArray(); bytes[0] = (byte)(n & 255); bytes[1] = (byte)(n >> 8);
            S.Send(new MsgEnemyRoster { List = bytes });
        }

        static void OnEnemyRoster(byte[] bytes)
        {
            // Client: rebuilds _roster, records guids, creates tracks for unknown ids and
            // refreshes their seen time. It then kills local mobs missing from the list that have
            // been quiet for a second.
            var r = new PacketReader(bytes);
            int n = r.Count(r.ReadInt16(), 13, 512, "enemy roster"); float hostTime = r.ReadSingle();
            float local = Time.realtimeSinceStartup;
            _roster.Clear();
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32(); string g = r.Str(64); Vector2 p = r.Vec2();
                // Ids the host has reported dead are ignored even if listed.
                if (_deadIds.Contains(id)) continue;
                _roster.Add(id);
                if (!string.IsNullOrEmpty(g)) _guidById[id] = g;
                // A new track holds the roster position twice, 0.1 s apart, so its velocity is
                // zero. FromRoster makes the first state batch reset it.
                if (!_tracks.TryGetValue(id, out _)) { _tracks[id] = new EnemyTrack { T0 = hostTime - 0.1f, P0 = p, T1 = hostTime, P1 = p, FromRoster = true }; NetStats.RosterNew++; }
                // The seen time only moves forward.
                if (!_enemySeen.TryGetValue(id, out float s) || s < local) _enemySeen[id] = local;
            }
            // Live mobs the host did not list and that have gone quiet are dropped.
            _ghosts.Clear();
            foreach (var kv in Waves.Live)
            {
                if (kv.Key <= 0 || _roster.Contains(kv.Key)) continue;
                var a = kv.Value;
                if (a && a.healthHaver && a.healthHaver.IsBoss) continue; // bosses are not on the list
                // A mob that received a state within the last second is kept even if missing from
                // the list, for example when the roster was cut at 7600 bytes.
                if (local - Seen(kv.Key) < 1f) continue; // still streaming: not a ghost
                _ghosts.Add(kv.Key);
            }
            foreach (var id in _ghosts)
            {
                if (Waves.Live.TryGetValue(id, out var a) && a && a.healthHaver && a.healthHaver.IsAlive)
                {
                    // The kill runs with AllowLocalEnemyDamage raised. The id is removed from
                    // Waves.Live, seen and tracks even if the damage throws or the actor is
                    // already gone.
                    AllowLocalEnemyDamage = true;
                    try { a.healthHaver.ApplyDamage(1e7f, Vector2.zero, "gr", CoreDamageTypes.None, DamageCategory.Unstoppable, true); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[sync] drop ghost enemy: " + ex.Message); }
                    finally { AllowLocalEnemyDamage = false; }
                }
                // Ghost ids are not added to _deadIds, so a later roster or state for the same id
                // creates a new track and a respawn.
                Waves.Live.Remove(id); _enemySeen.Remove(id); _tracks.Remove(id); NetStats.RosterGhosts++;
            }
            NetStats.HostEnemies = n;
        }

        /// <summary>
        /// Patches the real entry count into the two placeholder bytes of the copied array,
        /// little-endian as the client's ReadInt16 expects, and sends the batch.
        /// </summary>
        static void Flush(MemoryStream ms, BinaryWriter w, int n) {
            var bytes = ms.ToArray(); bytes[0] = (byte)(n & 255); bytes[1] = (byte)(n >> 8);
            S.Send(new MsgEnemyState { States = bytes }); }

        /// <summary>Writes one enemy shot into the current batch.</summary>
        public static void QueueShot(int enemyId, Projectile p)
        {
            // Uses the body centre when there is a rigidbody, else the transform position.
            Vector2 pos = p.specRigidbody ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
            // Direction times current speed, or base speed when the current speed is not positive.
            // Example: direction (3, 4) normalises to (0.6, 0.8), and at speed 10 gives (6, 8).
            Vector2 vel = p.Direction.normalized * (p.Speed > 0 ? p.Speed : p.baseData.speed);
            // Drops the clone suffix so the client can match the name against bullet bank object
            // names.
            string name = p.name.Replace("(Clone)", "").Trim();
            if (!Ok(pos.x) || !Ok(pos.y) || !Ok(vel.x) || !Ok(vel.y)) return; // refuse this shot, not the frame
            // Trimmed to 60 characters; the client reads up to 64.
            if (name.Length > 60) name = name.Substring(0, 60);
            // Entry layout: id, name, position, velocity, at least 21 bytes, which is the size
            // OnEnemyShots checks.
            _shotW.Write(enemyId); _shotW.Write(name);
            _shotW.Write(pos.x); _shotW.Write(pos.y); _shotW.Write(vel.x); _shotW.Write(vel.y);
            _shotCount++;
            NetStats.EnemyShotsSent++;
            // A batch over 1000 bytes is sent early instead of waiting for the next tick.
            if (_shots.Length > 1000) FlushShots();
        }

        /// <summary>
        /// Sends the shot batch with a 2-byte count in front, then empties the buffer. SetLength(0)
        /// also moves the stream position back to 0, and a fresh writer is put on it.
        /// </summary>
        static void FlushShots()
        {
            var body = _shots.ToArray();
            var mem = new MemoryStream(); var b = new BinaryWriter(mem);
            b.Write((short)_shotCount); b.Write(body);
            S.Send(new MsgEnemyFire { Shots = mem.ToArray() });
            _shots.SetLength(0); _shotCount = 0; _shotW = new BinaryWriter(_shots);
        }

        /// <summary>
        /// Shot batch buffer and its writer, shared by QueueShot and FlushShots.
        /// </summary>
        private static readonly MemoryStream _shots = new MemoryStream();
        private static BinaryWriter _shotW = new BinaryWriter(_shots);

        /// <summary>
        /// Only the host forwards a received message's raw bytes to the others, with the message's
        /// reliability and the sender's peer id.
        /// </summary>
        static void Relay(int peer, INetMsg m, byte[] raw) { if (NetSession.IsHost) S.Relay(peer, raw, m.Reliable); }

        /// <summary>
        /// On the host, a slot counts as coming from its owner only when it is a remote fighter
        /// owned by the sending peer. On a client, any fighter that is not this PC's own passes. A
        /// missing slot fails either way, so handlers can use BySlot's result after this check
        /// without a null test.
        /// </summary>
        static bool FromOwner(int peer, int slot)
        {
            var f = MatchState.BySlot(slot);
            if (f == null) return false;
            if (!NetSession.IsHost) return !f.IsMine;
            return f.Kind == FighterKind.Remote && f.OwnerPeer == peer;
        }

        // ---------- receiving ----------
        public static void Handle(int peer, INetMsg m, byte[] raw)
        {
            // Dispatch by message code. Each case checks whether this PC is host or client, and
            // for fighter messages whether the sender owns the slot. The host relays accepted
            // fighter messages before applying them, so other clients get them too.
            switch (m.Code)
            {
                case MsgRoster.CODE: OnRoster((MsgRoster)m); break;

                case MsgStartStage.CODE:
                {
                    var s = (MsgStartStage)m;
                    // A client builds the stage from the host's stage, chamber, seed, boss flag
                    // and room count; only while a match is active.
                    if (!NetSession.IsHost && MatchState.Active) MatchDirector.Instance.BeginStage(s.Stage, s.Chamber, s.Seed, s.Boss, s.Rooms);
                    break;
                }
                case MsgStageReady.CODE:
                {
                    var s = (MsgStageReady)m; if (!NetSession.IsHost) break;
                    // The host marks every fighter owned by that peer as loaded.
                    foreach (var f in MatchState.Fighters) if (f.Kind == FighterKind.Remote && f.OwnerPeer == peer) f.LoadedStage = true;
                    // The reported hash is stored, then compared once the host's layout is for
                    // this stage.
                    _floorHashes[peer] = s.Hash; CheckFloors();
                    break;
                }
                case MsgRoundGo.CODE:
                    if (!NetSession.IsHost && MatchState.Active) MatchDirector.Instance.BeginCountdown();
                    break;

                case MsgCrumble.CODE:
                {
                    var c = (MsgCrumble)m;
                    // Clients correct the clock only inside a round.
                    if (NetSession.IsHost || !MatchState.InRound) break;
                    // Example: local 30.0, host 31.0 and S.Ping 0.2 give target 31.1. That gap is
                    // 1.1, not over 2, so the clock moves halfway to 30.55. Gaps of 0.25 or less
                    // are ignored.
                    if (Mathf.Abs(MatchState.Clock - c.Clock) > 0.25f)
                    {
                        // close the gap halfway, unless it is a big jump
                        float target = c.Clock + S.Ping * 0.5f;
                        MatchState.Clock = Mathf.Abs(MatchState.Clock - target) > 2f ? target : Mathf.Lerp(MatchState.Clock, target, 0.5f);
                    }
                    break;
                }
                case MsgRoundEnd.CODE:
                {
                    var e = (MsgRoundEnd)m; if (NetSession.IsHost) break;
                    // The round result is applied before the scores are overwritten.
                    MatchDirector.Instance.ApplyRoundEnd(e.Winner == 255 ? -1 : e.Winner, e.GoldMask);
                    ApplyScores(e.Scores);
                    break;
                }
                case MsgShopOpen.CODE: if (!NetSession.IsHost) MatchDirector.Instance.ApplyShopOpen(); break;

                // host authoritative shop
                case MsgShopAction.CODE:
                {
                    // The host applies the action to every remote fighter the sending peer owns.
                    if (!NetSession.IsHost) break;
                    var a = (MsgShopAction)m;
                    foreach (var f in MatchState.Fighters)
                        if (f.Kind == FighterKind.Remote && f.OwnerPeer == peer)
                            ShopLogic.Apply(f, (ShopAct)a.Kind, a.Index);
                    break;
                }
                case MsgShopState.CODE:
                {
                    if (NetSession.IsHost) break;
                    var a = (MsgShopState)m; var f = MatchState.BySlot(a.Slot); if (f == null) break;
                    // Relics before the update, so newly gained ones can be found afterwards.
                    var before = new List<string>(f.Relics);
                    ShopLogic.UnpackOffer(a.Slot, a.Offer, f); ShopLogic.UnpackOwned(f, a.Owned);
                    // Each newly present relic runs OnGained; the sound and banner play only for
                    // this PC's human.
                    foreach (var r in f.Relics) if (!before.Contains(r))
                        { Relics.OnGained(f, r); if (f.IsLocalHuman) { Sfx.RelicGet(); Hud.RelicBanner(r); } }
                    f.Money = a.Money;
                    // The gun loadout is reapplied only when the fighter has a body.
                    if (f.HasBody) GunShop.ApplyLoadout(f);
                    break;
                }
                case MsgMoney.CODE:
                {
                    if (NetSession.IsHost) break;
                    var mm = (MsgMoney)m; var f = MatchState.BySlot(mm.Slot); if (f == null) break;
                    // The host's total replaces local money; the delta and reason only drive the
                    // feedback.
                    f.Money = mm.Total;
                    Wallet.OnChanged(f, mm.Delta, (Wallet.Reason)mm.Reason);
                    break;
                }

                // boss bars
                case MsgBossResult.CODE:
                {
                    if (NetSession.IsHost) break;
                    var r = (MsgBossResult)m; BossStage.UnpackDamage(r.Damage);
                    // On a clear, every still-living local boss copy gets a huge unstoppable hit
                    // with the local-damage flag raised, before the result is applied.
                    if (r.Cleared)
                        foreach (var h in BossStage.Bosses)
                            if (h && h.IsAlive)
                            {
                                AllowLocalEnemyDamage = true;
                                try { h.ApplyDamage(1e7f, Vector2.zero, "gr", CoreDamageTypes.None, DamageCategory.Unstoppable, true); }
                                finally { AllowLocalEnemyDamage = false; }
                            }
                    MatchDirector.Instance.ApplyBossResult(r.Cleared, r.Top == 255 ? -1 : r.Top);
                    break;
                }
                case MsgBossDamage.CODE:
                {
                    var b = (MsgBossDamage)m;
                    // On the host this is a client's forwarded entry added to the tally; on
                    // clients it is the host's whole board.
                    if (NetSession.IsHost)
                    {
                        // A client's forwarded hits go into the host's tally.
                        var r = new PacketReader(b.Damage);
                        // Each entry is a slot byte and a float, 5 bytes.
                        int n = r.Count(r.ReadByte(), 5, 32, "boss damage");
                        for (int i = 0; i < n; i++) { int slot = r.ReadByte(); BossStage.AddDamage(slot, r.ReadSingle()); }
                        break;
                    }
                    BossStage.UnpackDamage(b.Damage);
                    // Each board received on a client reports to the intro watchdog that the host
                    // is fighting.
                    BossIntroWatchdog.HostFighting();
                    break;
                }
                case MsgBossScore.CODE:
                {
                    if (!NetSession.IsHost) break;              // a PC's own score only
                    var m2 = (MsgBossScore)m;
                    if (!FromOwner(peer, m2.Slot)) break;        // and only the sender's
                    BossScore.UnpackOwner(MatchState.BySlot(m2.Slot), m2.Data);
                    break;
                }

                case MsgMatchEnd.CODE:
                {
                    if (NetSession.IsHost) break;
                    var e = (MsgMatchEnd)m;
                    // Scores and awards are applied before the match end screen opens.
                    ApplyScores(e.Scores); Awards.Apply(e.Awards);
                    MatchDirector.Instance.ApplyMatchEnd(e.Winner == 255 ? -1 : e.Winner);
                    break;
                }
                // ---- money on the ground ----
                case MsgMoneyDrop.CODE:
                { if (NetSession.IsHost) break; var d = (MsgMoneyDrop)m; MoneyDrops.Spawn(d.Id, d.Pos, d.Value); break; }
                // Host: a coin grab is honoured only for a remote fighter the sender owns that is
                // within 3 units of the coin.
                case MsgMoneyGrab.CODE:
                { if (!NetSession.IsHost) break; var g = (MsgMoneyGrab)m; var f = MatchState.BySlot(g.Slot);
                  if (f == null || f.Kind != FighterKind.Remote || f.OwnerPeer != peer) break;
                  if (!MoneyDrops.Near(g.Id, f, 3f)) break; MoneyDrops.HostTake(g.Id, f); break; }
                case MsgMoneyTaken.CODE:
                { if (NetSession.IsHost) break; var t = (MsgMoneyTaken)m; MoneyDrops.Taken(t.Id, t.Slot); break; }

                // ---- chests ----
                case MsgChestTry.CODE:
                { if (!NetSession.IsHost) break; var c = (MsgChestTry)m; var f = MatchState.BySlot(c.Slot);
                  // A chest claim gets the same checks as a coin grab: a remote fighter of the
                  // sender, within 3 units.
                  if (f == null || f.Kind != FighterKind.Remote || f.OwnerPeer != peer) break;
                  if (!Chests.Near(c.Id, f, 3f)) break; Chests.HostClaim(c.Id, f); break; }
                case MsgChestOpen.CODE:
                { if (NetSession.IsHost) break; var o = (MsgChestOpen)m; Chests.Open(o.Id, o.Slot, o.Relic); break; }

                // ---- relic choices ----
                case MsgRelic.CODE:
                {
                    var r = (MsgRelic)m;
                    // A client applies every relic message; the host applies only those from the
                    // slot's owner, relaying them first.
                    if (!NetSession.IsHost || FromOwner(peer, r.Slot)) { if (NetSession.IsHost) Relay(peer, m, raw); Relics2.OnMsg(r); }
                    break;
                }

                // ---- the loss arrangement ----
                case MsgKnot.CODE:
                {
                    var k = (MsgKnot)m;
                    if (NetSession.IsHost)
                    {
                        // The host accepts only kinds 1 and 3 from other players and drops the
                        // rest; a client applies every kind with the flag set to true.
                        if (k.Kind != 1 && k.Kind != 3) break;
                        if (!FromOwner(peer, k.Slot)) break; // never another player's offer or counter
                        Knot.OnMsg(k, false);
                    }
                    else Knot.OnMsg(k, true);
                    break;
                }

                // ---- every Victory screen on the line ----
                case MsgVote.CODE:
                {
                    var v = (MsgVote)m;
                    if (v.Choice > 3) break; // a number off the radio is refused, not stretched
                    if (v.Decided)
                    {
                        // the same answer for every player, so handled once rather than once each
                        if (NetSession.IsHost) break;
                        // Only clients apply a decision; the host returns before OnDecided.
                        Victory.OnDecided((Victory.Choice)v.Choice);
                    }
                    else
                    {
                        if (!FromOwner(peer, v.Slot)) break; // never another player's answer
                        Relay(peer, m, raw);
                        Victory.OnVote(v.Slot, (Victory.Choice)v.Choice);
                    }
                    break;
                }
                case MsgTaunt.CODE:
                {
                    var t = (MsgTaunt)m;
                    // Taunts pass the ownership check, are relayed, then played for that slot.
                    if (!FromOwner(peer, t.Slot)) break;
                    Relay(peer, m, raw);
                    Taunts.Do(MatchState.BySlot(t.Slot), t.Kind, t.Line);
                    break;
                }
                case MsgFx.CODE:
                {
                    var x = (MsgFx)m;
                    if (!FromOwner(peer, x.Slot)) break;
                    Relay(peer, m, raw);
                    Buffs.ApplyFx(MatchState.BySlot(x.Slot), (Buffs.Fx)x.Kind);
                    break;
                }

                case MsgShopTime.CODE:
                {
                    // Only clients take the extra shop time; the host sets it itself.
                    if (NetSession.IsHost) break;
                    var s = (MsgShopTime)m; var f = MatchState.BySlot(s.Slot);
                    if (f == null) break;
                    f.ShopExtraS = s.Extra;
                    break;
                }
                case MsgFighterState.CODE:
                {
                    var s = (MsgFighterState)m;
                    // FromOwner has already rejected a missing slot, so f below is not null.
                    if (!FromOwner(peer, s.Slot)) break;
                    Relay(peer, m, raw);
                    var f = MatchState.BySlot(s.Slot);
                    float local = Time.realtimeSinceStartup;
                    // The time between arrivals is recorded once a first state has come in.
                    if (f.NetTime > 0) NetStats.Gap(local - f.NetTime);
                    // Latest values are kept for aim and fallbacks. NetBuf gets the host-stamped
                    // sample with its local arrival time for DriveRemote's delayed playback.
                    f.NetPos = s.Pos; f.NetVel = s.Vel; f.NetAim = s.Aim; f.NetTime = local;
                    f.NetBuf.Add(s.T, s.Pos, s.Vel, local, s.Flags);
                    f.NetFiring = (s.Flags & 1) != 0;
                    // Health is taken as the owner reports it.
                    f.NetGun = s.Gun; f.Hp = s.Hp;
                    if (f.NetFiring && NetSession.IsHost) PvpGuard.Fired(f);
                    // The puppet's gun is switched when it holds one, the state names one (-1
                    // means none) and the ids differ.
                    if (f.HasBody && f.Pc.CurrentGun != null && s.Gun >= 0 && f.Pc.CurrentGun.PickupObjectId != s.Gun)
                        SwitchPuppetGun(f, s.Gun);
                    break;
                }
                case MsgRoll.CODE:
                {
                    var p = (MsgRoll)m; if (!FromOwner(peer, p.Slot)) break;
                    Relay(peer, m, raw);
                    var f = MatchState.BySlot(p.Slot);
                    f.NetRollDir = p.Dir; // the roll itself rides in the next state (flag 2)
                    Relics.OnRoll(f);
                    break;
                }
                case MsgFire.CODE:
                {
                    // MsgFire carries single taps from burst or semi-automatic guns. It is
                    // replayed as one Attack and CeaseAttack only when the state flag is not
                    // already driving continuous fire.
                    var p = (MsgFire)m; if (!FromOwner(peer, p.Slot)) break;
                    Relay(peer, m, raw);
                    var f = MatchState.BySlot(p.Slot);
                    if (NetSession.IsHost) PvpGuard.Fired(f);
                    if (f.HasBody && f.Pc.CurrentGun != null && !f.NetFiring)
                    {
                        var gun = f.Pc.CurrentGun;
                        gun.Attack();
                        gun.CeaseAttack(true); // a tap is one shot
                    }
                    break;
                }
                case MsgHit.CODE:
                {
                    // Hit messages come from the victim's owner. A StatusDamage kind skips the
                    // health change and feedback but still records the attacker and calls
                    // OnHitApplied.
                    var h = (MsgHit)m; if (!FromOwner(peer, h.Victim)) break;
                    Relay(peer, m, raw);
                    var f = MatchState.BySlot(h.Victim);
                    int ha = h.Attacker == 255 ? -1 : h.Attacker;
                    if (h.Kind != (byte)HitKind.StatusDamage)
                    {
                        // Health floors at 0; for example 12 health and 20 damage leave 0.
                        f.Hp = Mathf.Max(0, f.Hp - h.Dmg);
                        FighterHealth.Feedback(f, h.Dmg, (HitKind)h.Kind, ha);
                    }
                    if (ha >= 0) { f.LastAttacker = ha; f.LastAttackTime = Time.time; }
                    FighterHealth.OnHitApplied(h.Victim, ha, h.Dmg);
                    break;
                }
                case MsgDeath.CODE:
                {
                    var dth = (MsgDeath)m; if (!FromOwner(peer, dth.Victim)) break;
                    Relay(peer, m, raw);
                    var f = MatchState.BySlot(dth.Victim);
                    // A final death for a fighter already dead only marks it eliminated, without
                    // running ApplyDeath again.
                    if (f.Dead && dth.Out) { f.Eliminated = true; break; }
                    Respawn.ApplyDeath(f, dth.Killer == 255 ? -1 : dth.Killer, dth.Fall, dth.Out);
                    break;
                }
                case MsgRespawn.CODE:
                {
                    var r = (MsgRespawn)m; if (!FromOwner(peer, r.Slot)) break;
                    Relay(peer, m, raw);
                    // The respawn is placed at the owner's position after the ownership check and
                    // relay.
                    Respawn.DoRespawn(MatchState.BySlot(r.Slot), r.Pos);
                    break;
                }

                // ---- enemies ----
                case MsgEnemySpawn.CODE:
                {
                    if (NetSession.IsHost) break;
                    var e = (MsgEnemySpawn)m;
                    // The guid is stored before the dead and duplicate checks, so a later late
                    // spawn from the track can still use it.
                    if (string.IsNullOrEmpty(e.Guid)) break;
                    _guidById[e.Id] = e.Guid;
                    // With no dungeon loaded nothing spawns here; TickPuppetEnemies can spawn it
                    // later once states for the id arrive.
                    if (_deadIds.Contains(e.Id) || HasPuppet(e.Id) || !GameManager.Instance.Dungeon) break;
                    SpawnPuppet(e.Id, Waves.RowByGuid(e.Guid), e.Guid, e.Pos);
                    break;
                }
                case MsgEnemyState.CODE:
                    if (NetSession.IsHost) break;
                    OnEnemyStates(((MsgEnemyState)m).States);
                    break;
                case MsgEnemyRoster.CODE:
                    // Rosters are used only inside a round.
                    if (NetSession.IsHost || !MatchState.InRound) break;
                    OnEnemyRoster(((MsgEnemyRoster)m).List);
                    break;
                case MsgEnemyFire.CODE:
                    if (NetSession.IsHost) break;
                    OnEnemyShots(((MsgEnemyFire)m).Shots);
                    break;
                case MsgEnemyHit.CODE:
                {
                    if (!NetSession.IsHost) break;
                    var h = (MsgEnemyHit)m;
                    // An unknown id or a destroyed actor drops the hit.
                    if (!Waves.Live.TryGetValue(h.Id, out var a) || !a || !a.healthHaver) break;
                    var f = MatchState.BySlot(h.Attacker);
                    // The attacker must be a remote fighter owned by the sender.
                    if (f == null || f.Kind != FighterKind.Remote || f.OwnerPeer != peer) break;
                    // capped by the host before it lands
                    float dmg = PvpGuard.CapEnemyHit(f, h.Dmg);
                    if (dmg <= 0) break;
                    ApplyRelayedEnemyHit(a, f, dmg);
                    break;
                }

                // ---- fighter vs fighter ----
                case MsgPvpHit.CODE:
                {
                    var h = (MsgPvpHit)m;
                    if (NetSession.IsHost)
                    {
                        // Refused hits are logged and dropped. An accepted hit is applied here if
                        // the victim is the host's own; otherwise it is forwarded to the victim's
                        // owner, but never back to the sender and never when that owner has no
                        // peer.
                        if (!PvpGuard.Check(peer, h, out string refused)) { PvpGuard.LogRejected(peer, h, refused); break; }
                        var a = MatchState.BySlot(h.Victim);
                        if (a.IsMine) PvpHits.ApplyIncoming(a, h.Attacker, h.Dmg, h.Push, h.Burn, h.Chill, h.Shock, h.Toxin, h.Flags);
                        else
                        {
                            int to = S.PeerOf(a); if (to < 0 || to == peer) break;
                            S.Send(h, to);
                        }
                    }
                    else
                    {
                        // A client takes a pvp hit only when the attacker is not its own and the
                        // victim is.
                        if (!FromOwner(peer, h.Attacker)) break;
                        var a = MatchState.BySlot(h.Victim);
                        if (a == null || !a.IsMine) break; // not mine: the host will put it where it belongs
                        PvpHits.ApplyIncoming(a, h.Attacker, h.Dmg, h.Push, h.Burn, h.Chill, h.Shock, h.Toxin, h.Flags);
                    }
                    break;
                }
                case MsgStatus.CODE:
                {
                    var s = (MsgStatus)m; if (!FromOwner(peer, s.Slot)) break;
                    Relay(peer, m, raw);
                    Status.OnRemote(MatchState.BySlot(s.Slot), s.Burn, s.Chill, s.Shock, s.Toxin, s.Flags);
                    break;
                }
                case MsgAim.CODE:
                {
                    var s = (MsgAim)m; if (!FromOwner(peer, s.Slot)) break;
                    Relay(peer, m, raw);
                    // Stores the owner's aim target on the fighter.
                    MatchState.BySlot(s.Slot).NetTarget = s.Target;
                    break;
                }
                case MsgEnemyDead.CODE:
                {
                    var d = (MsgEnemyDead)m;
                    if (!NetSession.IsHost)
                    {
                        // The id is marked dead first, so any later state or roster for it is
                        // ignored, and its track and seen time are dropped.
                        _deadIds.Add(d.Id); _tracks.Remove(d.Id); _enemySeen.Remove(d.Id);
                        Waves.Live.TryGetValue(d.Id, out var dead);
                        // With a killer, relics get the kill at the local copy's centre, or at
                        // zero without one, and the mob counts toward the killer outside boss
                        // stages. A killer of 255 gives no credit.
                        if (d.Killer != 255) { Relics.OnKill(MatchState.BySlot(d.Killer), dead ? dead.CenterPosition : Vector2.zero, null, dead); if (!MatchState.IsBossStage) Waves.CountMob(MatchState.BySlot(d.Killer)); }
                        // A still-living local copy is killed with the flag raised; the id is
                        // removed from Waves.Live either way.
                        if (Waves.Live.TryGetValue(d.Id, out dead) && dead && dead.healthHaver && dead.healthHaver.IsAlive)
                        {
                            AllowLocalEnemyDamage = true;
                            try { dead.healthHaver.ApplyDamage(1e7f, Vector2.zero, "gr", CoreDamageTypes.None, DamageCategory.Unstoppable, true); }
                            finally { AllowLocalEnemyDamage = false; }
                        }
                        Waves.Live.Remove(d.Id);
                    }
                    break;
                }
            }
        }

        // ---------- applying remote state ----------
        static void OnRoster(MsgRoster r)
        {
            // Client only. A lobby roster (Active false) rebuilds the human list and settles
            // colours. A match roster starts the match if none is active, then adds or updates
            // fighters by slot and removes those not listed.
            if (NetSession.IsHost) return;
            // The host started a new match while this PC was still sitting in the last one's
            // end screen. Reset everything first, then accept the new roster.
            if (r.Active && MatchState.Active && MatchState.Phase == Phase.MatchEnd)
            {
                // The soft reset is wrapped so an exception is logged and the new roster is still
                // accepted.
                Plugin.Log.LogInfo("[match] rematch: the host started a new match; " + MatchDirector.GungeonState());
                try { MatchDirector.Instance.SoftReset(); } catch (Exception ex) { Plugin.Log.LogWarning("[match] rematch reset: " + ex); }
            }
            // Settings are replaced by every roster, lobby or match.
            MatchState.Settings = MatchSettings.FromBytes(r.Settings);
            // The fighter count is read once, and the same reader continues with whichever layout
            // follows.
            var b = new PacketReader(r.Fighters); int n = b.Count(b.ReadByte(), 11, 16, "roster");
            if (!r.Active)
            {
                // Shown in the lobby.
                S.Humans.Clear();
                for (int i = 0; i < n; i++)
                {
                    // Field order mirrors SendLobbyRoster.
                    var h = new NetSession.Human { Peer = b.ReadInt32(), Name = b.ReadString(), Face = b.ReadInt32(), Look = b.ReadString(), Ready = b.ReadBoolean(), Color = b.ReadSByte() };
                    h.IsLocal = h.Peer == S.LocalPeer;
                    if (h.IsLocal) h.Look = FaceBook.CurrentLook; // ours, even before the host has heard it
                    S.Humans.Add(h);
                }
                // Colours: if another player holds ours, take the host's pick; otherwise ask for ours again.
                var mine = S.Humans.Find(x => x.IsLocal);
                // Nothing is done when the host already granted the colour this PC wants.
                if (mine != null && mine.Color != Plugin.PlayerColor.Value)
                {
                    int want = Plugin.PlayerColor.Value;
                    bool wantTaken = false;
                    // The result is indexed with the same positions as S.Humans.
                    var got = S.ResolvedColors();
                    // A human other than us holding the wanted colour sets wantTaken. Then the
                    // host's pick is saved to the setting; otherwise our wanted colour is
                    // re-asserted and pushed again.
                    for (int k = 0; k < S.Humans.Count; k++) if (!S.Humans[k].IsLocal && got[k] == want) wantTaken = true;
                    if (wantTaken) Plugin.PlayerColor.Value = mine.Color; // resolve to what the host granted us
                    else { mine.Color = want; S.RequestLookPush(); }
                }
                return;
            }
            // With no active match, state is reset and the phase set to loading before fighters
            // are read.
            bool start = !MatchState.Active;
            if (start) { MatchState.Reset(); MatchState.Active = true; MatchState.Phase = Phase.Loading; }
            var keep = new List<Fighter>();
            for (int i = 0; i < n; i++)
            {
                int slot = b.ReadByte(); string name = b.ReadString(); byte kind = b.ReadByte();
                int owner = b.ReadInt32(), face = b.ReadInt32(); string look = b.ReadString(); int money = b.ReadInt32(), wins = b.ReadInt32();
                int colour = b.ReadSByte();
                var f = MatchState.BySlot(slot);
                // Kind 2 is a bot. Otherwise the fighter is local when its owner is this peer and
                // remote when not.
                var newKind = kind == 2 ? FighterKind.Bot : owner == S.LocalPeer ? FighterKind.Local : FighterKind.Remote;
                // An unknown slot gets a new fighter.
                if (f == null) f = FighterManager.Add(slot, name, newKind, owner, face, look);
                // The look is compared before the fields are overwritten, so a change can be
                // detected; a new colour goes through SetColor before the fields are set.
                bool lookChanged = f.Face != face || f.Look != look || f.ColorIndex != colour;
                if (f.ColorIndex != colour) FighterManager.SetColor(f, colour);
                f.Name = name; f.Kind = newKind; f.OwnerPeer = owner; f.Face = face; f.Look = look;
                f.Money = money; f.RoundWins = wins;
                if (lookChanged) Faces.ApplyLook(f);
                keep.Add(f);
            }
            // Fighters absent from this roster are removed.
            MatchState.Fighters.RemoveAll(x => !keep.Contains(x));
            if (start)
            {
                Plugin.Log.LogInfo("[net] match roster: " + MatchState.Fighters.Count + " fighters, I am peer " + S.LocalPeer);
                // Carried-over results are applied only when this roster started the match.
                Victory.ApplyCarry();
            }
        }

        static void SwitchPuppetGun(Fighter f, int pickupId)
        {
            // Finds the gun by pickup id in the puppet's inventory, adding it from the database
            // when missing; an id that is not a gun leaves things unchanged.
            var inv = f.Pc.inventory;
            Gun target = null;
            foreach (var g in inv.AllGuns) if (g.PickupObjectId == pickupId) { target = g; break; }
            if (target == null)
            {
                var prefab = PickupObjectDatabase.GetById(pickupId) as Gun;
                if (prefab == null) return;
                target = inv.AddGunToInventory(prefab, true);
            }
            if (target != null && f.Pc.CurrentGun != target)
                inv.ChangeGun(inv.AllGuns.IndexOf(target) - inv.AllGuns.IndexOf(f.Pc.CurrentGun), false, false);
            GunShop.MakeInfinite(target);
        }

        /// <summary>Runs every frame for a remote fighter: replays the last known state through the PC.</summary>
        public static void DriveRemote(Fighter f, float dt)
        {
            // ---- a ghost follows the stream directly ----
            if (f.IsGhost)
            {
                // A ghost gets no commands. Its body is warped toward the stream's sample from 80
                // ms back, covering 12 × dt of the distance per frame (about a fifth at 60 fps).
                // Moves under 0.02 units are skipped.
                f.Cmd.Move = Vector2.zero; f.Cmd.Fire = false;
                if (f.HasBody && f.NetBuf.Sample(Time.realtimeSinceStartup, 0.08f,
                    Mathf.Max(0.05f, Time.timeScale), out Vector2 gp, out _) && NanGuard.Ok(gp))
                {
                    Vector2 here = f.Center;
                    if ((gp - here).sqrMagnitude > 4e-4f)
                        Respawn.Warp(f, Vector2.Lerp(here, gp, Mathf.Clamp01(dt * 12)));
                }
                return;
            }
            // Without a body, or when dead or eliminated, the commands are cleared and nothing
            // else runs.
            if (!f.HasBody || f.Dead || f.Eliminated) { f.Cmd.Move = Vector2.zero; f.Cmd.Fire = false; return; }
            Vector2 me = f.Center;
            // Playback runs 80 ms behind the stream; timeScale is floored at 0.05 for sampling.
            float delay = 0.08f;
            float ts = Mathf.Max(0.05f, Time.timeScale);
            // With no sample the fighter holds its place with zero velocity.
            if (!f.NetBuf.Sample(Time.realtimeSinceStartup, delay, ts, out Vector2 tp, out Vector2 tv))
            { tp = me; tv = Vector2.zero; }
            Vector2 gap = tp - me;
            bool rolling = (f.NetBuf.Flags & 2) != 0;
            // A roll plays once per roll, latched by NetRollPlayed until the flag clears.
            // Direction comes from the sampled velocity, else the MsgRoll direction, else the gap;
            // a near-zero result plays no roll.
            if (rolling && !f.Pc.IsDodgeRolling && !f.NetRollPlayed)
            {
                var dir = tv.sqrMagnitude > 0.01f ? tv.normalized
                        : f.NetRollDir.sqrMagnitude > 0.01f ? f.NetRollDir.normalized
                        : gap.normalized;
                if (dir.sqrMagnitude > 0.01f) { f.Cmd.Roll = true; f.Cmd.RollDir = dir; f.NetRollPlayed = true; }
            }
            if (!rolling) f.NetRollPlayed = false; // ready for the next roll
            bool shaping = rolling || f.Pc.IsDodgeRolling;
            // Snap distance is 4 units, or 8 while a roll is shown locally or in the stream.
            float step = 4f * (shaping ? 2f : 1f);
            // Snaps happen only after at least one state has arrived.
            if (gap.magnitude > step && f.NetTime > 0) { Respawn.Warp(f, tp); gap = Vector2.zero; NetStats.Snaps++; }
            // Walk toward the target, arrive with its velocity.
            float speed = Mathf.Max(1f, f.Pc.stats.MovementSpeed);
            // Example: speed 7, tv (3, 0), gap (0.5, 0) give want (6, 0), and Move is 0.857, which
            // leaves no correction. With want (14, 0), Move clamps to 1 and the leftover (7, 0) is
            // imparted, capped at 10.5.
            Vector2 want = tv + gap * 6f;
            f.Cmd.Move = Vector2.ClampMagnitude(want / speed, 1f);
            // While a local roll plays, the correction is the gap times 4 instead of the input's
            // shortfall.
            Vector2 corr = f.Pc.IsDodgeRolling ? gap * 4f : want - f.Cmd.Move * speed;
            // Corrections under 0.05 units per second are skipped, and so are all corrections
            // while the game is paused.
            if (corr.sqrMagnitude > 0.0025f && Time.deltaTime > 0)
                f.Pc.ImpartedVelocity += Vector2.ClampMagnitude(corr, speed * 1.5f);
            // The aim point lies 4 units from the body along the received angle in degrees.
            float ang = f.NetAim * Mathf.Deg2Rad;
            f.Cmd.Aim = me + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 4f;
            f.Cmd.Fire = f.NetFiring;
            NetStats.Delay(f.NetBuf.LastDelay);
        }

        // ---------- remote enemy puppets ----------
        public static void MakePuppetEnemy(AIActor a)
        {
            // Turns a local actor into a host-driven copy: AI and shooter off, no currency or item
            // drops, no spawn-on-death children, pit tiles pathable and enemy collisions ignored.
            // Non-boss actors are also marked engaged.
            if (a == null) return;
            _puppets.Add(a);
            // Their brains and guns off: the host's copy moves and shoots.
            if (a.behaviorSpeculator) a.behaviorSpeculator.enabled = false;
            if (a.aiShooter) a.aiShooter.enabled = false;
            a.CanDropCurrency = false;
            a.CanDropItems = false;
            foreach (var sod in a.GetComponentsInChildren<SpawnEnemyOnDeath>(true))
            {
                // A chance of -1 and zero generations mean a puppet's death spawns nothing on this
                // PC.
                sod.chanceToSpawn = -1f; sod.guaranteedSpawnGenerations = 0f;
            }
            a.PathableTiles |= Dungeonator.CellTypes.PIT;
            // Failure to set the collision override is ignored.
            try { if (a.specRigidbody) a.specRigidbody.AddCollisionLayerIgnoreOverride(CollisionMask.LayerToMask(CollisionLayer.EnemyHitBox, CollisionLayer.EnemyCollider)); } catch { }
            // Bosses and already-engaged actors stop here.
            if (a.HasBeenEngaged || !a.healthHaver || a.healthHaver.IsBoss) return;
            try { a.HasBeenEngaged = true; } catch { }
        }

        /// <summary>
        /// True only for a live local actor under the id; a dead one there counts as missing, so it
        /// can be respawned.
        /// </summary>
        static bool HasPuppet(int id)
        { return Waves.Live.TryGetValue(id, out var a) && a && a.healthHaver && a.healthHaver.IsAlive; }

        /// <summary>
        /// Returns the existing actor if it is alive. A dead one under the id is unregistered from
        /// Waves.Ids, then a new one is spawned at the rounded tile of pos under the same id.
        /// Failures are counted and return null.
        /// </summary>
        static AIActor SpawnPuppet(int id, EnemiesRow row, string guid, Vector2 pos)
        {
            try
            {
                if (Waves.Live.TryGetValue(id, out var old) && old)
                {
                    if (old.healthHaver && old.healthHaver.IsAlive) return old; // already here
                    Waves.Ids.Remove(old);
                }
                var spawned = Waves.SpawnLocal(row, pos.ToIntVector2(VectorConversions.Round), id, guid);
                if (spawned == null) NetStats.EnemySpawnFails++;
                return spawned;
            }
            catch (Exception e) { NetStats.EnemySpawnFails++; Plugin.Log.LogWarning("[sync] enemy puppet " + id + ": " + e.Message); return null; }
        }

        static void OnEnemyStates(byte[] bytes)
        {
            var r = new PacketReader(bytes);
            // Entries are 14 bytes each, up to 512 per batch.
            int n = r.Count(r.ReadInt16(), EnemyEntryBytes, 512, "enemy states"); float hostTime = r.ReadSingle();
            float local = Time.realtimeSinceStartup;
            // Each batch gives the host clock one sample.
            _hostClock.Sample(hostTime, local);
            _lastEnemyStatesAt = local;
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32(); short row = r.ReadInt16(); Vector2 p = r.Vec2();
                if (_deadIds.Contains(id)) continue;
                // A new id gets both samples at p, 0.1 s apart. A newer host time shifts P1 into
                // P0; for example T1 50.2 and hostTime 50.3 give T0 50.2 and T1 50.3. An older
                // time is ignored unless the track came from a roster or lags T1 by more than 1 s,
                // which resets it.
                if (!_tracks.TryGetValue(id, out var t)) { t = new EnemyTrack { T0 = hostTime - 0.1f, P0 = p, T1 = hostTime, P1 = p }; _tracks[id] = t; }
                else if (hostTime > t.T1) { t.T0 = t.T1; t.P0 = t.P1; t.T1 = hostTime; t.P1 = p; t.FromRoster = false; }
                else if (t.FromRoster || t.T1 - hostTime > 1f)
                { t.T0 = hostTime - 0.1f; t.P0 = p; t.T1 = hostTime; t.P1 = p; t.FromRoster = false; NetStats.TrackResets++; }
                // The row is overwritten by every state, so it follows the host's latest view.
                t.Row = row;
                _enemySeen[id] = local;
                NetStats.EnemiesListed++;
            }
        }

        /// <summary>A PC's mobs: drops the ones the host stopped streaming, spawns the missing ones
        /// a few at a time and steers every one toward the host's position.</summary>
        static void TickPuppetEnemies(float dt)
        {
            // Pass one finds stale ids, pass two spawns missing puppets, and pass three steers
            // every listed mob.
            _stale.Clear();
            float now = Time.realtimeSinceStartup;
            foreach (var kv in Waves.Live)
            {
                if (kv.Key <= 0) continue;
                // An id never seen is stamped now, giving a fresh local spawn a grace period.
                // Otherwise it goes stale when more than 3 s older than the last batch.
                if (!_enemySeen.TryGetValue(kv.Key, out float seen)) _enemySeen[kv.Key] = now;
                else if (_lastEnemyStatesAt - seen > 3f) _stale.Add(kv.Key);
            }
            if (_stale.Count > 0) NetStats.StaleEnemies += _stale.Count;
            // Stale mobs are killed with the flag raised and forgotten, but not added to _deadIds.
            foreach (var id in _stale)
            {
                if (Waves.Live.TryGetValue(id, out var a) && a && a.healthHaver && a.healthHaver.IsAlive)
                {
                    AllowLocalEnemyDamage = true;
                    try { a.healthHaver.ApplyDamage(1e7f, Vector2.zero, "gr", CoreDamageTypes.None, DamageCategory.Unstoppable, true); }
                    catch (Exception ex) { Plugin.Log.LogWarning("[sync] drop stale enemy: " + ex.Message); }
                    finally { AllowLocalEnemyDamage = false; }
                }
                Waves.Live.Remove(id); _enemySeen.Remove(id); _tracks.Remove(id);
            }
            // Late spawns happen only in a round with a dungeon loaded.
            if (MatchState.InRound && GameManager.Instance.Dungeon)
            {
                int started = 0;
                foreach (var kv in _tracks)
                {
                    // At most three spawn attempts per tick.
                    if (started >= 3) break;
                    var t = kv.Value;
                    // A track is skipped if tried within the last second, missing from batches for
                    // over 0.5 s before the latest one, or already alive locally.
                    if (now - t.SpawnTriedAt < 1f || _lastEnemyStatesAt - Seen(kv.Key) > 0.5f || HasPuppet(kv.Key)) continue;
                    _guidById.TryGetValue(kv.Key, out var guid);
                    // The sheet row is used when its index is in range, else null; a track needs a
                    // row or a guid to spawn.
                    var row = t.Row >= 0 && t.Row < Sheets.Enemies.Length ? Sheets.Enemies[t.Row] : null;
                    if (row == null && guid == null) continue;
                    t.SpawnTriedAt = now;
                    bool again = Waves.Live.ContainsKey(kv.Key);
                    _spawnList.Add(new KeyValuePair<int, KeyValuePair<EnemiesRow, string>>(kv.Key, new KeyValuePair<EnemiesRow, string>(row, guid)));
                    if (again) NetStats.EnemyRespawned++; else NetStats.EnemyLateSpawns++;
                    started++;
                }
                // Each chosen puppet spawns at its track's newest host position.
                foreach (var s in _spawnList) SpawnPuppet(s.Key, s.Value.Key, s.Value.Value, _tracks[s.Key].P1);
                _spawnList.Clear();
            }
            float ts = Mathf.Max(0.05f, Time.timeScale);
            // The host time being shown; a NaN value makes every mob aim for its newest position.
            float play = _enemyPlay.Advance(_hostClock, now, 0.12f, 0.08f, 0.35f);
            foreach (var kv in Waves.Live)
            {
                var a = kv.Value;
                if (!a || !a.specRigidbody) { NetStats.SteerNoBody++; continue; }
                if (!_tracks.TryGetValue(kv.Key, out var t)) { NetStats.SteerNoTrack++; continue; }
                // Span is floored at 0.02 s. Example: P0 (10, 5), P1 (10.5, 5) over 0.1 s give vel
                // (5, 0). A jump over 4 units or a span over 0.6 s gives zero velocity.
                float span = Mathf.Max(0.02f, t.T1 - t.T0);
                Vector2 vel = (t.P1 - t.P0) / span;
                if ((t.P1 - t.P0).sqrMagnitude > 16f || span > 0.6f) vel = Vector2.zero;
                // Past T1 the target extrapolates for at most 0.15 s, between T0 and T1 it
                // interpolates, and before T0 it holds P0. Example: with play = T1 + 0.05 the
                // target above is (10.75, 5).
                Vector2 target = float.IsNaN(play) ? t.P1
                    : play >= t.T1 ? t.P1 + vel * Mathf.Min(play - t.T1, 0.15f)
                    : play > t.T0 ? Vector2.Lerp(t.P0, t.P1, (play - t.T0) / span)
                    : t.P0;
                Vector2 gap = target - a.specRigidbody.UnitCenter;
                // A NaN gap or velocity holds the mob still for this frame.
                if (!NanGuard.Ok(gap) || !NanGuard.Ok(vel))
                { a.BehaviorOverridesVelocity = true; a.BehaviorVelocity = Vector2.zero; NetStats.SteerBad++; continue; }
                float dist = gap.magnitude;
                NetStats.SteerFrames++; NetStats.SteerErrSum += dist; NetStats.SteerVelSum += vel.magnitude;
                // FarSince marks when the mob first got more than 2 units from its target.
                if (dist > 2f) { if (t.FarSince < 0f) t.FarSince = now; }
                else t.FarSince = -1f;
                bool stuck = t.FarSince >= 0f && now - t.FarSince > 0.5f;
                a.BehaviorOverridesVelocity = true;
                // Over 5 units, or over 2 units for 0.5 s, the mob is moved straight onto the
                // target, its body reinitialised and its velocities zeroed.
                if (dist > 5f || stuck)
                {
                    a.transform.position += (Vector3)gap;
                    a.specRigidbody.Reinitialize();
                    a.BehaviorVelocity = Vector2.zero; a.specRigidbody.Velocity = Vector2.zero;
                    t.FarSince = -1f;
                    if (stuck) NetStats.EnemyUnstuck++; else NetStats.EnemySnaps++;
                    if (a.sprite) a.sprite.UpdateZDepth();
                }
                else
                {
                    // Gain is 10 beyond 1.5 units, else 6; for example vel (5, 0) and gap (0.2, 0)
                    // give want (6.2, 0). When slower than 0.2 units per second and within 0.15
                    // units it stands still.
                    Vector2 want = vel + gap * (dist > 1.5f ? 10f : 6f);
                    if (vel.sqrMagnitude < 0.04f && dist < 0.15f) want = Vector2.zero;
                    float localScale = Mathf.Max(0.05f, a.LocalTimeScale);
                    // Divided by the global time scale and the actor's own time scale, each
                    // floored at 0.05.
                    a.BehaviorVelocity = want / ts / localScale;
                    if (want.sqrMagnitude > 0.04f) NetStats.EnemyWalkFrames++;
                    a.specRigidbody.Velocity = want / ts;
                }
            }
            // Puppets are checked four times a second.
            if (now >= _watchAt) { _watchAt = now + 0.25f; WatchPuppets(now); }
        }

        /// <summary>
        /// An unknown id returns -99, so it reads as long quiet.
        /// </summary>
        static float Seen(int id) { return _enemySeen.TryGetValue(id, out float s) ? s : -99f; }

        /// <summary>Keeps every puppet awake, brainless and visible.</summary>
        static void WatchPuppets(float now)
        {
            // Counts live non-boss mobs, and those whose renderer is off, for NetStats.
            int hidden = 0, live = 0;
            foreach (var kv in Waves.Live)
            {
                var a = kv.Value;
                if (!a || !a.healthHaver || !a.healthHaver.IsAlive || a.healthHaver.IsBoss) continue;
                live++;
                if (!_puppets.Contains(a)) MakePuppetEnemy(a);
                _tracks.TryGetValue(kv.Key, out var t);
                try
                {
                    if (!a.HasBeenEngaged) { a.HasBeenEngaged = true; NetStats.EnemyWoken++; }
                    if (a.behaviorSpeculator && a.behaviorSpeculator.enabled) { a.behaviorSpeculator.enabled = false; NetStats.EnemyBrainOff++; }
                    if (a.aiShooter && a.aiShooter.enabled) a.aiShooter.enabled = false;
                    // Waking means inactive, awakening, or held invisible until awake.
                    bool waking = a.State == AIActor.ActorState.Inactive || a.State == AIActor.ActorState.Awakening || a.invisibleUntilAwaken;
                    if (t != null)
                    {
                        if (waking) { if (t.AwakeningSince < 0f) t.AwakeningSince = now; }
                        else t.AwakeningSince = -1f;
                        // A mob still waking after 1.2 s is forced into the normal state with
                        // renderers, movement and collision on.
                        if (waking && now - t.AwakeningSince > 1.2f)
                        {
                            a.invisibleUntilAwaken = false;
                            a.State = AIActor.ActorState.Normal;
                            if (a.aiShooter) { a.aiShooter.ToggleGunAndHandRenderers(true, "Awaken"); a.aiShooter.ToggleGunAndHandRenderers(true, "Reinforce"); }
                            if (a.knockbackDoer) a.knockbackDoer.SetImmobile(false, "awaken");
                            if (a.specRigidbody) a.specRigidbody.CollideWithOthers = true;
                            a.IsGone = false;
                            a.ToggleRenderers(true);
                            t.AwakeningSince = -1f;
                            NetStats.EnemyAwakened++;
                        }
                    }
                    if (a.sprite)
                    {
                        Color c = a.sprite.color;
                        // A sprite faded below half alpha outside waking is restored to full.
                        if (c.a < 0.5f && !waking) { c.a = 1f; a.sprite.color = c; NetStats.EnemyFaded++; }
                        a.sprite.UpdateZDepth();
                    }
                    if (a.IsGone && !waking)
                    {
                        a.IsGone = false;
                        if (a.specRigidbody) a.specRigidbody.CollideWithOthers = true;
                        NetStats.EnemyFaded++;
                    }
                }
                catch (Exception ex) { if (_watchErrors++ < 3) Plugin.Log.LogWarning("[sync] watch enemy: " + ex.Message); }
                // A visible renderer clears the hidden timer. A hidden tracked mob is shown only
                // after 0.4 s, with the first sighting just starting the timer; an untracked
                // hidden mob is only counted.
                if (a.sprite && a.sprite.renderer && a.sprite.renderer.enabled) { if (t != null) t.HiddenSince = -1f; continue; }
                hidden++;
                if (t == null) continue;
                if (t.HiddenSince < 0f) { t.HiddenSince = now; continue; }
                if (now - t.HiddenSince < 0.4f) continue;
                try
                {
                    a.ToggleRenderers(true);
                    if (a.aiShooter) { a.aiShooter.ToggleGunAndHandRenderers(true, "Awaken"); a.aiShooter.ToggleGunAndHandRenderers(true, "Reinforce"); }
                    if (a.specRigidbody) a.specRigidbody.CollideWithOthers = true;
                    a.IsGone = false;
                    NetStats.EnemyUnhidden++;
                    if (_unhideLogs++ < 5) Plugin.Log.LogInfo("[netenemies] showed hidden enemy " + kv.Key + " " + a.name + " (state " + a.State + ", awake-gate " + a.invisibleUntilAwaken + ")");
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[sync] show enemy: " + ex.Message); }
                t.HiddenSince = -1f;
            }
            NetStats.Puppets(live, hidden);
        }

        /// <summary>
        /// True once the host has announced the id dead or gone.
        /// </summary>
        public static bool Announced(int id) { return _announced.Contains(id); }

        /// <summary>Host: tells everyone about mobs that died or vanished, once each.</summary>
        static void SweepGoneEnemies()
        {
            _gone.Clear();
            foreach (var kv in Waves.Live)
            {
                if (kv.Key <= 0) continue;
                var a = kv.Value;
                // Destroyed, health-less or falling mobs are removed now and announced with no
                // killer. Dead but present ones are announced with their last hitter and stay in
                // Waves.Live.
                if (!a || !a.healthHaver || a.IsFalling) _gone.Add(kv.Key);
                else if (!a.healthHaver.IsAlive && _announced.Add(kv.Key))
                { SendEnemyDead(kv.Key, FighterHealth.LastHitter(a.healthHaver), 0); NetStats.EnemiesGoneSent++; }
            }
            foreach (var id in _gone)
            {
                Waves.Live.TryGetValue(id, out var a);
                Waves.Live.Remove(id);
                if (a) Waves.Ids.Remove(a);
                if (_announced.Add(id)) { SendEnemyDead(id, -1, 0); NetStats.EnemiesGoneSent++; }
            }
            // Past 4000 ids the set empties, after which ids still dead in Waves.Live are
            // announced again on the next sweep.
            if (_announced.Count > 4000) _announced.Clear();
        }

        /// <summary>Host: gives an id to every hostile mob the waves did not spawn themselves.</summary>
        static void AdoptStrayEnemies()
        {
            // Skips actors that already have an id, companions, harmless enemies, dead ones,
            // bosses, sub-bosses, and those without a guid, room or body.
            List<AIActor> strays = null;
            foreach (var a in StaticReferenceManager.AllEnemies)
            {
                if (!a || Waves.Ids.ContainsKey(a) || a.CompanionOwner != null || a.IsHarmlessEnemy
                    || !a.healthHaver || !a.healthHaver.IsAlive || a.healthHaver.IsBoss || a.healthHaver.IsSubboss
                    || string.IsNullOrEmpty(a.EnemyGuid) || a.ParentRoom == null || !a.specRigidbody) continue;
                if (strays == null) strays = new List<AIActor>();
                strays.Add(a);
            }
            if (strays == null) return;
            // Each stray gets a new id from Waves.Adopt and is announced as a spawn at its centre.
            foreach (var a in strays) { SendEnemySpawn(Waves.Adopt(a), a.EnemyGuid, a.specRigidbody.UnitCenter); NetStats.EnemiesAdopted++; }
        }

        public static void ClearEnemyState()
        {
            // Empties client enemy tracking, the playback clock, the announced set and PvpGuard's
            // state; Waves' own dictionaries are left as they are.
            _tracks.Clear(); _guidById.Clear(); _deadIds.Clear(); _enemySeen.Clear(); _puppets.Clear();
            _enemyPlay.Reset(); _announced.Clear();
            PvpGuard.Clear();
        }

        static void OnEnemyShots(byte[] bytes)
        {
            var r = new PacketReader(bytes);
            // Entries are at least 21 bytes, up to 256 per batch.
            int n = r.Count(r.ReadInt16(), 21, 256, "enemy shots");
            for (int i = 0; i < n; i++)
            {
                int id = r.ReadInt32(); string name = r.Str(64); Vector2 pos = r.Vec2(), vel = r.Vec2();
                // Speeds over 200 units per second are dropped.
                if (vel.sqrMagnitude > 40000f) continue;
                // Shots from mobs unknown on this PC are counted and skipped.
                if (!Waves.Live.TryGetValue(id, out var a) || !a) { NetStats.ShotsUnknown++; continue; }
                SpawnEnemyBullet(a, name, pos, vel);
                NetStats.EnemyShotsShown++;
            }
        }

        /// <summary>The named bullet from the mob's own bank, else its first, else a stock one.</summary>
        static void SpawnEnemyBullet(AIActor a, string name, Vector2 pos, Vector2 vel)
        {
            // Looks for the named bullet in the mob's own bank first, then takes the bank's first
            // bullet.
            GameObject prefab = null;
            var bank = a.bulletBank;
            if (bank != null && bank.Bullets != null)
            {
                foreach (var e in bank.Bullets)
                    if (e != null && e.BulletObject != null && e.BulletObject.name == name) { prefab = e.BulletObject; break; }
                if (prefab == null)
                    foreach (var e in bank.Bullets)
                        if (e != null && e.BulletObject != null) { prefab = e.BulletObject; break; }
            }
            if (prefab == null)
            {
                if (_fallbackBullet == null)
                {
                    // The stock mob is loaded once by its fixed guid, and its first bullet is
                    // kept.
                    var stock = EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5");
                    if (stock && stock.bulletBank && stock.bulletBank.Bullets.Count > 0) _fallbackBullet = stock.bulletBank.Bullets[0].BulletObject;
                }
                prefab = _fallbackBullet;
            }
            if (prefab == null) return;
            // Spawned facing the velocity's angle.
            var go = SpawnManager.SpawnProjectile(prefab, pos, Quaternion.Euler(0f, 0f, vel.ToAngle()), true);
            var p = go ? go.GetComponent<Projectile>() : null;
            if (p == null) return;
            // Owned by the puppet and given the velocity's magnitude as its speed.
            p.Owner = a; p.Shooter = a.specRigidbody;
            p.baseData.speed = vel.magnitude; p.UpdateSpeed();
            p.SendInDirection(vel.normalized, true, true);
        }

        static void ApplyRelayedEnemyHit(AIActor a, Fighter attacker, float dmg)
        {
            // ForcedAttacker holds the attacker's slot only for the duration of the damage call,
            // and is reset in finally.
            FighterHealth.ForcedAttacker = attacker.Slot;
            try { a.healthHaver.ApplyDamage(dmg, Vector2.zero, attacker.Name, CoreDamageTypes.None, DamageCategory.Normal, false); }
            finally { FighterHealth.ForcedAttacker = -1; }
        }

        // ---------- the host's boss, seen by every other player ----------
        /// <summary>A PC's copy of a boss: adopt its body under our fixed id, and show it if it is
        /// still hidden three seconds after its intro.</summary>
        private static void AdoptLocalBoss()
        {
            // Registers each boss under BossStage.NetId(i) in both Waves maps, and makes it a
            // puppet once it is engaged.
            BossStage.FindBoss();
            for (int i = 0; i < BossStage.Bosses.Count; i++)
            {
                var h = BossStage.Bosses[i];
                if (h == null || !h || !h.aiActor) continue;
                int id = BossStage.NetId(i);
                if (!Waves.Ids.ContainsKey(h.aiActor)) { Waves.Live[id] = h.aiActor; Waves.Ids[h.aiActor] = id; }
                if (!_puppets.Contains(h.aiActor) && h.aiActor.HasBeenEngaged) MakePuppetEnemy(h.aiActor);
                var sprite = h.aiActor.sprite;
                // Hidden means alive, past the intro, in the boss phase and with its renderer off.
                bool hidden = h.IsAlive && !GameManager.IsBossIntro && MatchState.Phase == Phase.Boss
                    && sprite && sprite.renderer && !sprite.renderer.enabled;
                // A missing entry reads as 0. The first hidden check records the time, and after 3
                // s the boss is shown and made a puppet.
                _bossHiddenSince.TryGetValue(h, out float since);
                if (!hidden) _bossHiddenSince.Remove(h);
                else if (since <= 0f) _bossHiddenSince[h] = Time.realtimeSinceStartup;
                else if (Time.realtimeSinceStartup - since >= 3f)
                {
                    h.aiActor.ToggleRenderers(true);
                    if (h.aiActor.aiShooter) h.aiActor.aiShooter.ToggleGunAndHandRenderers(true, "genericIntro");
                    if (!_puppets.Contains(h.aiActor)) MakePuppetEnemy(h.aiActor);
                    _bossHiddenSince.Remove(h);
                    Plugin.Log.LogWarning("[boss] " + h.aiActor.GetActorName() + " was still hidden on this PC after its intro: showing it");
                }
            }
        }

        /// <summary>
        /// When each boss was first seen hidden on this PC.
        /// </summary>
        private static readonly Dictionary<HealthHaver, float> _bossHiddenSince = new Dictionary<HealthHaver, float>();

        /// <summary>Host side, cheap: make sure every live boss is known to both this PC and Sync's enemy flow.</summary>
        private static void AdoptHostBoss()
        {
            // Host: registers each boss under its fixed id in both Waves maps if missing.
            for (int i = 0; i < BossStage.Bosses.Count; i++)
            {
                var h = BossStage.Bosses[i];
                if (h == null || !h || !h.aiActor) continue;
                int id = BossStage.NetId(i);
                if (!Waves.Ids.ContainsKey(h.aiActor)) { Waves.Live[id] = h.aiActor; Waves.Ids[h.aiActor] = id; }
            }
        }

        /// <summary>Host only. The shot is queued and its enemy id read once the frame's owner
        /// assignments are done.</summary>
        private static void NoteEnemyShot(Projectile p)
        {
            // Host only, projectiles owned by an AIActor. Each projectile instance is queued once
            // even when both Start and SetOwnerSafe fire for it, and its enemy id is read later in
            // FlushPendingShots.
            if (On && NetSession.IsHost && MatchState.Active && p != null && p.Owner is AIActor && _pendingIds.Add(p.GetInstanceID()))
                _pendingShots.Add(p);
        }

        /// <summary>
        /// Shots noted since the last flush, and their instance ids for the duplicate check.
        /// </summary>
        static readonly List<Projectile> _pendingShots = new List<Projectile>();
        static readonly HashSet<int> _pendingIds = new HashSet<int>();

        /// <summary>
        /// Projectiles destroyed or inactive by then are skipped, as are owners without an id. An
        /// exception on one shot is swallowed, and both lists are cleared.
        /// </summary>
        static void FlushPendingShots()
        {
            if (_pendingShots.Count == 0) return;
            foreach (var p in _pendingShots)
            {
                if (!p || !p.isActiveAndEnabled) continue;
                var owner = p.Owner as AIActor;
                if (owner == null || !Waves.Ids.TryGetValue(owner, out int enemyId)) continue;
                try { QueueShot(enemyId, p); } catch { }
            }
            _pendingShots.Clear(); _pendingIds.Clear();
        }

        // Start: every enemy gun fires by instantiating its projectile.
        [HarmonyPatch(typeof(Projectile), "Start")]
        private static class CaptureEnemyShots
        {
            /// <summary>
            /// Forwards every started projectile to NoteEnemyShot.
            /// </summary>
            static void Postfix(Projectile __instance) { Sync.NoteEnemyShot(__instance); }
        }

        // SetOwnerSafe is the late path, for shots owned after their Start.
        [HarmonyPatch(typeof(Projectile), "SetOwnerSafe")]
        private static class CaptureEnemyShotsOwner
        {
            /// <summary>
            /// Forwards projectiles whose owner is set after Start.
            /// </summary>
            static void Postfix(Projectile __instance) { Sync.NoteEnemyShot(__instance); }
        }

        [HarmonyPatch(typeof(PlayerController), "DoPostProcessProjectile")]
        private static class CaptureFighterShots
        {
            /// <summary>
            /// Last frame a MsgFire went out per controller.
            /// </summary>
            private static readonly Dictionary<PlayerController, int> _lastFrame = new Dictionary<PlayerController, int>();
            static void Postfix(PlayerController __instance)
            {
                Hang.At = "Sync.CaptureFighterShots";
                if (!On || !MatchState.Active) return;
                var f = MatchState.ByPc(__instance);
                if (f == null || !f.IsMine) return;
                // one shot per player per frame
                _lastFrame.TryGetValue(__instance, out int lf);
                // One MsgFire per player per frame even when a frame makes several projectiles.
                if (lf == Time.frameCount) return;
                _lastFrame[__instance] = Time.frameCount;
                var gun = __instance.CurrentGun; if (gun == null || gun.DefaultModule == null) return;
                var style = gun.DefaultModule.shootStyle;
                // Only burst and semi-automatic guns send taps; other guns show fire through the
                // state's firing flag.
                if (style == ProjectileModule.ShootStyle.Burst || style == ProjectileModule.ShootStyle.SemiAutomatic)
                {
                    float aim = gun.CurrentAngle;
                    if (!Ok(aim)) aim = f.NetAim;
                    if (!Ok(aim)) aim = 0f;
                    Vector2 pos = __instance.specRigidbody.UnitCenter;
                    if (!Ok(pos.x) || !Ok(pos.y)) return;
                    // The frame count goes out as the seed.
                    S.Send(new MsgFire { Slot = (byte)f.Slot, Gun = (short)gun.PickupObjectId, Pos = pos, Angle = aim, Seed = Time.frameCount });
                }
            }
        }
    }
}
