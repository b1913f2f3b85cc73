/*
 * Runs enemy waves on the host during a round and tracks every spawned enemy under an integer sync
 * id. Init resets state and seeds the generator. Tick, called with the match clock, queues batches
 * from the wave row covering that clock and spawns one queued enemy per call through PickEnemy,
 * PickFighter and FindSpawnCell. The spawn methods register actors in Live, Ids and Rows;
 * LiveCount prunes dead entries from them, and the ForceDeath patch removes killed ones. That
 * patch pays money at most once per actor, runs relic hooks and tells clients the enemy died.
 */
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Arena
{
    public static class Waves
    {
        /// <summary>
        /// Maps sync id to actor. Ids is its inverse, and Rows holds an entry only for actors
        /// spawned from a sheet row, so GUID spawns and adopted actors have none.
        /// </summary>
        public static readonly Dictionary<int, AIActor> Live = new Dictionary<int, AIActor>();
        public static readonly Dictionary<AIActor, int> Ids = new Dictionary<AIActor, int>();
        public static readonly Dictionary<AIActor, EnemiesRow> Rows = new Dictionary<AIActor, EnemiesRow>();
        /// <summary>
        /// Actors the death patch has already paid for, so a repeated ForceDeath on the same actor
        /// drops no second payment.
        /// </summary>
        private static readonly HashSet<AIActor> _paid = new HashSet<AIActor>();
        /// <summary>
        /// Ids start at 1 and only grow, so a valid id is always positive, which the boss-stage
        /// death branch checks.
        /// </summary>
        private static int _nextId = 1;
        private static float _nextSpawn;
        private static Rng _rng = new Rng(1);
        /// <summary>
        /// Enemies still to spawn from the current batch, one per Tick; _queuedTier is the tier cap
        /// they all use.
        /// </summary>
        private static int _queued;
        private static int _queuedTier;
        public static bool Running;

        public static void CountMob(Fighter f)
        {
            // A kill counts toward RoundMobs only in the Round phase and only before the clock
            // reaches LastRoomAt.
            if (f != null && MatchState.Phase == Phase.Round && MatchState.Clock < MatchState.LastRoomAt) f.RoundMobs++;
        }

        public static void Init(int seed)
        {
            Clear();
            // The wave generator is derived from the match seed, so spawns follow from the seed
            // rather than from earlier wave state.
            _rng = new Rng(seed ^ 0x3E3E);
            _nextSpawn = 2f;   // first wave: after the fight has started
            Running = true;
        }

        /// <summary>Removes every live mob and clears the enemy-side sync state.</summary>
        public static void Clear()
        {
            Running = false;
            _queued = 0;
            // The values are copied first because the maps are emptied before the actors are
            // erased; `if (a)` skips Unity objects that are already destroyed.
            var actors = new List<AIActor>(Live.Values);
            Live.Clear(); Ids.Clear(); Rows.Clear();
            foreach (var a in actors) if (a) a.EraseFromExistence(true);
            Sync.ClearEnemyState();
        }

        /// <summary>Preloads the prefab of every monster kind of the current chamber, so the
        /// first real spawn does not have to load it.</summary>
        public static void Prewarm()
        {
            string chamber = MatchState.Chamber.Id;
            int n = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var e in Sheets.Enemies)
            {
                // Only kinds listed for the current chamber are loaded; a load that throws is
                // ignored, so n counts only the kinds that loaded.
                if (System.Array.IndexOf(e.Chambers, chamber) < 0) continue;
                try { if (EnemyDatabase.GetOrLoadByGuid(e.Guid) != null) n++; }
                catch { }
            }
            Plugin.Log.LogInfo($"[waves] {n} enemy kinds loaded in {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Returns the first row whose [FromS, ToS) range contains the clock, and otherwise the
        /// last row. With rows 0–60 and 60–120, a clock of 60 gives the second row, and a clock of
        /// 150 also gives the last row.
        /// </summary>
        public static WavesRow WaveAt(float clock)
        {
            var rows = Sheets.Waves;
            for (int i = 0; i < rows.Length; i++)
                if (clock >= rows[i].FromS && clock < rows[i].ToS) return rows[i];
            return rows[rows.Length - 1];
        }

        /// <summary>
        /// Counts actors that are still alive. Destroyed or dead entries are removed from all three
        /// maps, and their ids are gathered first because Live cannot change while it is
        /// enumerated.
        /// </summary>
        public static int LiveCount()
        {
            int n = 0;
            var gone = new List<int>();
            foreach (var kv in Live)
            {
                if (kv.Value && kv.Value.healthHaver && kv.Value.healthHaver.IsAlive) n++;
                else gone.Add(kv.Key);
            }
            foreach (var id in gone)
            {
                var a = Live[id];
                Live.Remove(id);
                if (a) { Ids.Remove(a); Rows.Remove(a); }
            }
            return n;
        }

        public static void Tick(float clock)
        {
            // Only the authority spawns; clients learn of enemies through Sync.
            if (!Running || !NetSession.IsAuthority) return;
            if (clock >= MatchState.LastRoomAt - 10f) { _queued = 0; return; }  // round is over - end game takes over
            // The queue drains before the interval check, so a batch enters one enemy per Tick
            // even between wave intervals.
            if (_queued > 0) { _queued--; SpawnOne(_queuedTier); }   // staggered batch entries
            if (clock < _nextSpawn) return;
            var wave = WaveAt(clock);
            // The next check is scheduled from now, even when the cap below stops anything from
            // being queued.
            _nextSpawn = clock + wave.IntervalS;
            int need = 0;
            foreach (var f in MatchState.Fighters) if (f.CanFight) need++;
            if (need == 0) return;
            // Example: MaxAlivePerFighter 4 with three fighters able to fight gives a cap of 12.
            // With 9 live and 1 queued, at most 2 are added, whatever the batch roll.
            int cap = wave.MaxAlivePerFighter * need;
            int have = LiveCount() + _queued;
            if (have >= cap) return;
            _queued += Mathf.Min(_rng.Range(wave.BatchMin, wave.BatchMax + 1), cap - have);
            // The tier cap is the lower of the wave's and the depth's. A later batch overwrites it
            // for entries still queued.
            _queuedTier = Mathf.Min(wave.TierMax, MatchState.Depth.EnemyTierMax);
        }

        private static void SpawnOne(int tierMax)
        {
            // If any pick fails, this queued entry is dropped, not retried.
            var e = PickEnemy(tierMax);
            if (e == null) return;
            var target = PickFighter();
            if (target == null) return;
            if (!FindSpawnCell(target.Center, out var cell)) return;
            SpawnHost(e, cell);
        }

        /// <summary>
        /// Builds a pool of kinds for this chamber at tier t or lower and weights it by row Weight.
        /// For example, with tierMax 2, two kinds at tier 2 or lower and one at tier 3, the loop
        /// stops at t = 3 with three kinds. If fewer than three exist even at tier 6, the last pool
        /// is used.
        /// </summary>
        private static EnemiesRow PickEnemy(int tierMax)
        {
            string chamber = MatchState.Chamber.Id;
            var pool = new List<EnemiesRow>();
            var w = new List<float>();
            var all = Sheets.Enemies;
            // raise the tier cap until there are at least three kinds to pick from
            for (int t = tierMax; t <= 6; t++)
            {
                pool.Clear(); w.Clear();
                foreach (var e in all)
                {
                    if (e.Tier > t) continue;
                    if (System.Array.IndexOf(e.Chambers, chamber) < 0) continue;
                    pool.Add(e); w.Add(e.Weight);
                }
                if (pool.Count >= 3) break;
            }
            int i = _rng.Weighted(w);
            // A negative index from Weighted yields null, so SpawnOne skips the entry.
            return i >= 0 ? pool[i] : null;
        }

        /// <summary>
        /// Picks among fighters that can fight; returns null when there are none.
        /// </summary>
        private static Fighter PickFighter()
        {
            var alive = new List<Fighter>();
            foreach (var f in MatchState.Fighters) if (f.CanFight) alive.Add(f);
            return alive.Count == 0 ? null : _rng.Pick(alive);
        }

        /// <summary>
        /// Tries up to 40 random points 5 to 10 units from the fighter. A point is rejected if it
        /// is outside the bounds margin, is not room floor, is not open, falls within 6 seconds, or
        /// lies within 4 units of any fighter that can fight. Returns false if all 40 fail.
        /// </summary>
        private static bool FindSpawnCell(Vector2 near, out IntVector2 cell)
        {
            var dun = GameManager.Instance.Dungeon;
            for (int tries = 0; tries < 40; tries++)
            {
                float ang = _rng.Range(0f, 360f) * Mathf.Deg2Rad;
                float dist = _rng.Range(5f, 10f);
                var p = new IntVector2(Mathf.FloorToInt(near.x + Mathf.Cos(ang) * dist),
                                       Mathf.FloorToInt(near.y + Mathf.Sin(ang) * dist));
                if (!dun.data.CheckInBounds(p, 3)) continue;
                var cd = dun.data[p];
                if (cd == null || cd.type != Dungeonator.CellType.FLOOR || cd.parentRoom == null) continue;
                if (!ArenaBuilder.IsOpen(dun, p)) continue;
                if (Crumble.TimeUntilFall(p, MatchState.Clock) < 6f) continue;
                // not in a player's face
                bool close = false;
                foreach (var f in MatchState.Fighters)
                    if (f.CanFight && Vector2.Distance(f.Center, p.ToCenterVector2()) < 4f) { close = true; break; }
                if (close) continue;
                cell = p; return true;
            }
            cell = default; return false;
        }

        /// <summary>Host spawn: picks the id, spawns, syncs.</summary>
        public static AIActor SpawnHost(EnemiesRow row, IntVector2 cell)
        {
            // The id is taken before spawning, so a failed spawn still uses one up; clients are
            // told only of successful spawns.
            int id = _nextId++;
            var a = SpawnLocal(row, cell, id);
            if (a != null) Sync.SendEnemySpawn(id, row.Guid, cell.ToCenterVector2());
            return a;
        }

        /// <summary>Host spawn of an enemy by GUID - synced exactly like wave mobs.</summary>
        public static AIActor SpawnHostGuid(string guid, IntVector2 cell)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            int id = _nextId++;
            var a = SpawnLocal(null, cell, id, guid);
            if (a != null) Sync.SendEnemySpawn(id, guid, cell.ToCenterVector2());
            return a;
        }

        /// <summary>Host side: gives an enemy spawned elsewhere a sync id.</summary>
        public static int Adopt(AIActor a)
        {
            // Registers in Live and Ids only, with no Rows entry, so MoneyFor uses the
            // health-based amount for it.
            int id = _nextId++;
            Live[id] = a; Ids[a] = id;
            return id;
        }

        /// <summary>
        /// Used by the host with a fresh id and by clients with the host's id. On non-authority
        /// peers the actor becomes a puppet driven by Sync.
        /// </summary>
        public static AIActor SpawnLocal(EnemiesRow row, IntVector2 cell, int id, string guid = null)
        {
            string g = row != null ? row.Guid : guid;
            if (string.IsNullOrEmpty(g)) return null;
            var prefab = EnemyDatabase.GetOrLoadByGuid(g);
            if (prefab == null) { Plugin.Log.LogWarning("[waves] no enemy " + (row != null ? row.Id : g)); return null; }
            var dun = GameManager.Instance.Dungeon;
            // the exact cell may have no parentRoom - scan outward a few rings for a cell that has one
            var room = dun.data.CheckInBounds(cell) && dun.data[cell] != null ? dun.data[cell].parentRoom : null;
            // Checks squares of radius 1 to 4 around the cell; the first in-bounds cell with a
            // room replaces the spawn cell.
            for (int r = 1; room == null && r <= 4; r++)
                for (int dx = -r; room == null && dx <= r; dx++)
                    for (int dy = -r; room == null && dy <= r; dy++)
                    {
                        var p = new IntVector2(cell.x + dx, cell.y + dy);
                        if (!dun.data.CheckInBounds(p) || dun.data[p] == null || dun.data[p].parentRoom == null) continue;
                        room = dun.data[p].parentRoom; cell = p;
                    }
            if (room == null) return null;   // inside actual rock
            Sfx.EnemySpawnWarn(GameManager.Instance.PrimaryPlayer ? GameManager.Instance.PrimaryPlayer.gameObject : null);
            var a = AIActor.Spawn(prefab, cell, room, true, AIActor.AwakenAnimationType.Spawn, true);
            if (a == null) return null;
            a.CanDropCurrency = false;            // money is the mod's own drop
            a.CanDropItems = false;
            a.IgnoreForRoomClear = true;          // waves decide, not the room clear
            if (a.healthHaver && row != null)
            {
                // Health is scaled only for row spawns. Example: 30 max health × 1.5 gives 45, set
                // as both maximum and current, so the enemy starts at full health.
                float hp = a.healthHaver.GetMaxHealth() * MatchState.EnemyHpMult;
                a.healthHaver.SetHealthMaximum(hp, null);
                a.healthHaver.ForceSetCurrentHealth(hp);
            }
            Live[id] = a; Ids[a] = id;
            if (row != null) Rows[a] = row;
            if (!NetSession.IsAuthority) Sync.MakePuppetEnemy(a);
            Sfx.EnemySpawn(a.gameObject);
            return a;
        }

        public static EnemiesRow RowByGuid(string guid)
        {
            foreach (var e in Sheets.Enemies) if (e.Guid == guid) return e;
            return null;
        }

        /// <summary>
        /// A row gives its Money, at least 1. Otherwise the match multiplier (floored at 0.2) is
        /// divided back out of max health, the result is divided by 6, rounded, and clamped to
        /// 1–20. Example: 90 max health at ×1.5 gives 60 / 6 = 10. With no healthHaver, 10 / 6
        /// rounds to 2.
        /// </summary>
        public static int MoneyFor(AIActor a, EnemiesRow row)
        {
            if (row != null) return Mathf.Max(1, row.Money);
            return Mathf.Clamp(Mathf.RoundToInt((a.healthHaver ? a.healthHaver.GetMaxHealth() / Mathf.Max(0.2f, MatchState.EnemyHpMult) : 10f) / 6f), 1, 20);
        }

        // ---- death -> money drop ----------------------------------------------------
        [HarmonyPatch(typeof(AIActor), nameof(AIActor.ForceDeath))]
        private static class EnemyDiePatch
        {
            private static int _dieErrors;
            /// <summary>
            /// Exceptions are caught so the game's death handling goes on; only the first five are
            /// logged.
            /// </summary>
            private static void Postfix(AIActor __instance)
            {
                try { Paid(__instance); }
                catch (System.Exception e) { if (_dieErrors++ < 5) Plugin.Log.LogError("[waves] enemy death: " + e); }
            }
            private static void Paid(AIActor __instance)
            {
                if (!MatchState.Active || !NetSession.IsAuthority || __instance == null) return;
                if (MatchState.IsBossStage)   // boss stage: no money, only the death sync
                {
                    // On the boss stage the ids are dropped and the death is synced with money 0,
                    // unless Sync already announced it.
                    if (Ids.TryGetValue(__instance, out int sbid) && sbid > 0)
                    {
                        Live.Remove(sbid); Ids.Remove(__instance);
                        if (!Sync.Announced(sbid)) Sync.SendEnemyDead(sbid, Combat.FighterHealth.LastHitter(__instance.healthHaver), 0);
                    }
                    return;
                }
                // An ally is not a monster: no money, no relic procs.
                if (Combat.Relics2.IsAlly(__instance))
                {
                    // Allies are untracked and synced with killer -1 and no money.
                    if (Ids.TryGetValue(__instance, out int aid)) { Live.Remove(aid); Ids.Remove(__instance); Rows.Remove(__instance); if (!Sync.Announced(aid)) Sync.SendEnemyDead(aid, -1, 0); }
                    return;
                }
                // Kills outside a round, of harmless enemies or of companions pay nothing and stay
                // tracked.
                if (!MatchState.InRound || __instance.IsHarmlessEnemy || __instance.CompanionOwner != null) return;
                // kills between rounds grant nothing
                if (!_paid.Add(__instance)) return;   // already paid once
                // Past 4000 entries, destroyed actors are pruned from the set.
                if (_paid.Count > 4000) _paid.RemoveWhere(x => x == null);   // bounds the set
                bool hadId = Ids.TryGetValue(__instance, out int id);
                Rows.TryGetValue(__instance, out var row);
                // The killer slot and row are read before the maps are cleared, since MoneyFor
                // needs the row.
                int killer = Combat.FighterHealth.LastHitter(__instance.healthHaver);
                if (hadId) { Live.Remove(id); Ids.Remove(__instance); Rows.Remove(__instance); }
                int money = MoneyFor(__instance, row) + Combat.Relics2.MonsterMoneyBonus(__instance, MatchState.BySlot(killer));
                MoneyDrops.HostDrop(__instance.CenterPosition, money);
                // Relic hooks and the mob count run only when a fighter landed the last hit.
                if (killer >= 0)
                {
                    Combat.Relics.OnKill(MatchState.BySlot(killer), __instance.CenterPosition, null, __instance);
                    Combat.Relics2.OnMonsterDied(__instance, MatchState.BySlot(killer));
                    CountMob(MatchState.BySlot(killer));
                }
                // the clients learn of the death too
                if (hadId && !Net.Sync.Announced(id)) Net.Sync.SendEnemyDead(id, killer, money);
            }
        }
    }
}
