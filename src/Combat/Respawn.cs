/*
 * Handles a fighter's death, the wait before it comes back, and the choice of where it reappears.
 * Die is the local entry point. It decides whether the death is final, records it with ApplyDeath,
 * sets RespawnAt and broadcasts it through Sync. ApplyDeath updates the fighter's counters, the
 * killer's credit, the effects and, on the authority only, the money. Tick later picks up owned
 * fighters whose RespawnAt has passed and calls DoRespawn with a spot from FindSafeSpot.
 * FindSafeSpot tries RespawnPath.Pick first, then random sampling with loosening limits, then the
 * most stable open cell. A RespawnAt below zero means no respawn is pending.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;

namespace GungeonRounds.Combat
{
    public static class Respawn
    {
        /// <summary>
        /// Seeded from the tick count and used for FindSafeSpot's random cell draws.
        /// </summary>
        static readonly Rng _rng = new Rng(Environment.TickCount);

        /// <summary>
        /// Returns at once for a null, dead or eliminated fighter, so a second call for the same
        /// death changes nothing.
        /// </summary>
        public static void Die(Fighter f, int killer, bool fall)
        {
            if (f == null || f.Dead || f.Eliminated)
                return;
            // A death is final only in the Round phase while NoRespawnPhase is set.
            bool noRe = MatchState.Phase == Phase.Round && MatchState.NoRespawnPhase;
            ApplyDeath(f, killer, fall, noRe);
            if (!noRe)
                f.RespawnAt = Time.time + (MatchState.Phase == Phase.Boss ? 8.0f : 0.05f);
            Sync.SendDeath(f.Slot, killer, fall, noRe);
        }

        /// <summary>
        /// Ignores a fighter that is already dead with the same finality. A dead fighter whose
        /// finality differs goes through the whole method again.
        /// </summary>
        public static void ApplyDeath(Fighter f, int killer, bool fall, bool final)
        {
            if (f.Dead && f.Eliminated == final)
                return;
            f.Dead = true;
            f.Hp = 0;
            f.Deaths++;
            RelicFx.OnDeath(f);
            // Any exception from Relics2.OnDeath is handed to Relics2.Oops, so the rest of the
            // death is still applied.
            try { Relics2.OnDeath(f); } catch (Exception e) { Relics2.Oops(e); }
            f.DiedAt = MatchState.Clock;
            f.KilledBy = killer;
            // Without a body DiedPos keeps its previous value, and TombPos copies that value.
            if (f.HasBody) f.DiedPos = f.Center;
            // A tomb is left only on a boss stage, by a fighter with a body, that did not fall and
            // is not out.
            f.HasTomb = MatchState.IsBossStage && f.HasBody && !fall && !final;
            f.TombPos = f.DiedPos;
            f.ReviveProgress = 0;
            f.ReviverSlot = -1;
            if (final)
                f.Eliminated = true;

            if (f.HasBody)
            {
                // A fall skips the death sound and the purple poof.
                if (!fall)
                {
                    Sfx.Death(f.Pc.gameObject);
                    LootEngine.DoDefaultPurplePoof(f.Center);
                }
                HideBody(f);
                // Ghost fighters are set flying after their body is hidden.
                if (f.IsGhost)
                    BecomeGhost(f);
            }

            if (final) Sfx.Eliminated();

            Fighter k = MatchState.BySlot(killer);
            int ks = 0;
            if (MatchState.Phase == Phase.Round)
            {
                f.DeathsThisRound++;
                // ks takes the count before the increment: how often this killer had already
                // killed f this round, so the first kill gives 0. Wallet.LoseOnDeath uses it. The
                // bounds check guards odd slot numbers.
                if (k != null && k != f && killer >= 0 && killer < f.KilledByRound.Length)
                    ks = f.KilledByRound[killer]++;
            }
            // A self-kill or a missing killer gives no kill credit and no relic kill hook.
            if (k != null && k != f)
            {
                // RoundKills counts only kills made before the clock reaches LastRoomAt.
                if (MatchState.Phase == Phase.Round && MatchState.Clock < MatchState.LastRoomAt)
                    k.RoundKills++;
                k.KillsThisRound++;
                k.TotalKills++;
                Relics.OnKill(k, f.Center, f);
            }

            Bounty.OnDeath(f, k);
            Nemesis.OnDeath(f, k, fall);
            FinalShot.OnDeath(f, k, final);
            if (k != null && k != f)
                Taunts.BotAfterKill(k);
            if (MatchState.IsBossStage)
                BossScore.OnDeath(f);
            UI.Hud.Feed(f, k, fall, final);
            Plugin.Log.LogInfo($"[death] t={MatchState.Clock:0.0} {f.Name} by {(k != null ? k.Name : "-")}{(fall ? " (fell)" : "")}{(final ? " (out)" : "")}");
            // Only the authority moves money: the victim's loss and the killer's reward.
            if (NetSession.IsAuthority)
            {
                // No loss from 10 s before LastRoomAt onward. With LastRoomAt 120 a death at clock
                // 112 loses nothing, since 112 >= 110.
                int lose = MatchState.Phase == Phase.Round && MatchState.Clock >= MatchState.LastRoomAt - 10
                    ? 0 : Wallet.LoseOnDeath(f, ks);
                // Money is dropped only when the loss is positive and DropSpot finds a spot.
                // Otherwise no drop is spawned.
                if (lose > 0 && MoneyDrops.DropSpot(f, fall, out Vector2 at))
                    MoneyDrops.HostDrop(at, lose);
                // Killing another fighter pays nothing on a boss stage.
                if (k != null && k != f && !MatchState.IsBossStage)
                    Wallet.Earn(k, 0, Wallet.Reason.FighterKill);
            }
        }

        /// <summary>
        /// Runs only in a round and only for fighters owned by this machine (IsMine), whose pending
        /// RespawnAt has passed.
        /// </summary>
        public static void Tick()
        {
            if (!MatchState.InRound)
                return;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.IsMine || !f.Dead || f.Eliminated || f.RespawnAt < 0 || Time.time < f.RespawnAt)
                    continue;
                // Downed fighters wait for a revive instead of respawning.
                if (Revive.Downed(f)) continue;
                // If the no-respawn phase began during the wait, the fighter is eliminated at its
                // respawn time instead. A final death with killer -1 is broadcast.
                if (MatchState.Phase == Phase.Round && MatchState.NoRespawnPhase)
                {
                    f.Eliminated = true;
                    f.RespawnAt = -1;
                    Sync.SendDeath(f.Slot, -1, false, true);
                    continue;
                }
                // With no spot found, RespawnAt stays set and the next Tick tries again.
                if (!FindSafeSpot(f, out Vector2 pos))
                    continue;
                DoRespawn(f, pos);
                Sync.SendRespawn(f.Slot, pos);
            }
        }

        /// <summary>
        /// Clears the death state first and restores full health, then places and shows the body if
        /// there is one.
        /// </summary>
        public static void DoRespawn(Fighter f, Vector2 pos)
        {
            Revive.OnRespawn(f, pos);
            f.Dead = false;
            f.RespawnAt = -1;
            f.MaxHp = FighterHealth.MaxHpFor(f);
            f.Hp = f.MaxHp;
            f.RespawnedAt = Time.time;
            // The shield lasts 2 s plus 1 s for each death this round after the first, capped at 5
            // s. A third death gives 2 + 2 = 4 s; a fifth or later gives 5 s.
            f.InvulnUntil = Time.time + Mathf.Min(5.0f, 2.0f + 1.0f * Mathf.Max(0, f.DeathsThisRound - 1));
            f.LastAttacker = -1;
            // -99 puts the last attack far in the past.
            f.LastAttackTime = -99.0f;
            if (f.HasBody)
            {
                // Input locks and controls are released before the body is placed and shown again.
                FighterManager.ReleaseInputLocks(f, "a respawn");
                Status.UnlockControls(f);
                Place(f, pos);
                ShowBody(f);
                LootEngine.DoDefaultItemPoof(pos, false, true);
                Sfx.Respawn(f.Pc.gameObject);
            }
        }

        public static void SpawnShieldShot(Fighter f)
        {
            // Cut the respawn shield back to its first 2 s.
            if (f == null) return;
            float full = f.RespawnedAt + 2.0f;
            // Acts only while the shield still runs past its 2 s point and its total length is at
            // most 5.01 s, which is the range DoRespawn can set. Respawned at 10 with the shield
            // to 14: a call at 11 cuts it to 12; a call at 13 ends it at 13.
            if (f.InvulnUntil > full && (f.InvulnUntil - f.RespawnedAt) <= 5.01f)
                f.InvulnUntil = Mathf.Max(full, Time.time);
        }

        /// <summary>
        /// Does nothing if FindSafeSpot fails. For a living fighter FindSafeSpot skips the
        /// path-based pick, since that needs f.Dead.
        /// </summary>
        public static void MoveToSafety(Fighter f)
        {
            if (FindSafeSpot(f, out Vector2 pos))
                Place(f, pos);
        }

        /// <summary>
        /// A usable cell is an in-bounds, open floor cell with more than 2 s before it crumbles.
        /// The method first walks along dir in 0.5-tile steps up to 9 tiles and takes the first
        /// usable cell. If none is found, it takes the closest usable cell in a 13x13 square around
        /// the fighter. If that fails too, it falls back to MoveToSafety(f).
        /// </summary>
        public static void MoveToSafety(Fighter f, Vector2 dir)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            Vector2 from = f.Center;
            Func<IntVector2, bool> ok = c =>
                d.data.CheckInBounds(c) &&
                d.data[c] != null && d.data[c].type == CellType.FLOOR &&
                ArenaBuilder.IsOpen(d, c) &&
                Crumble.TimeUntilFall(c, MatchState.Clock) > 2.0f;
            // A near-zero direction is not normalised and goes straight to the square search.
            if (dir.sqrMagnitude > 0.01f)
            {
                dir.Normalize();
                for (float dd = 0.5f; dd <= 9.0f; dd += 0.5f)
                {
                    IntVector2 c = (from + dir * dd).ToIntVector2();
                    if (ok(c)) { Place(f, c.ToCenterVector2()); return; }
                }
            }
            IntVector2 origin = from.ToIntVector2(), bestCell = origin;
            float bd = float.MaxValue;
            for (int dx = -6; dx <= 6; dx++)
                for (int dy = -6; dy <= 6; dy++)
                {
                    IntVector2 c = new IntVector2(origin.x + dx, origin.y + dy);
                    float dist = dx * dx + dy * dy;
                    // Compares squared distances. On a tie the cell found first wins, scanning
                    // from dx = -6 upward.
                    if (dist < bd && ok(c)) { bd = dist; bestCell = c; }
                }
            if (bd < float.MaxValue)
            {
                Place(f, bestCell.ToCenterVector2());
                return;
            }
            MoveToSafety(f);
        }

        /// <summary>
        /// Warps the body, then snaps the networked position, velocity and buffer to the same
        /// point.
        /// </summary>
        public static void Place(Fighter f, Vector2 pos)
        {
            if (!f.HasBody) return;
            Warp(f, pos);
            f.NetPos = pos; // snap the remote renderer, no interpolation across the map
            f.NetVel = Vector2.zero;
            f.NetBuf.Reset(pos);
        }

        public static void Warp(Fighter f, Vector2 pos)
        {
            if (!f.HasBody) return;
            PlayerController pc = f.Pc;
            // pos is where the rigidbody's centre should end up, so the offset from the transform
            // to UnitCenter is subtracted first. If UnitCenter sits 0.5 above the transform, the
            // warp target is pos minus (0, 0.5).
            pc.WarpToPoint(pos - (pc.specRigidbody.UnitCenter - (Vector2)pc.transform.position),
                           false, false);
            pc.specRigidbody.Velocity = Vector2.zero;
        }

        /// <summary>
        /// Every toggle uses the reason "gr_dead", which ShowBody reverses with the same key.
        /// Collisions are turned off while the body is hidden.
        /// </summary>
        public static void HideBody(Fighter f)
        {
            PlayerController pc = f.Pc;
            if (!pc) return;
            pc.ToggleRenderer(false, "gr_dead");
            pc.ToggleGunRenderers(false, "gr_dead");
            pc.ToggleHandRenderers(false, "gr_dead");
            pc.SetIsStealthed(true, "gr_dead");
            pc.specRigidbody.CollideWithOthers = false;
            if (pc.CurrentGun) pc.CurrentGun.CeaseAttack(false);
            Faces.SetVisible(f, false);
        }

        /// <summary>
        /// A local human with full input is limited to NoMovement. Failures are only logged as
        /// warnings.
        /// </summary>
        public static void BecomeGhost(Fighter f)
        {
            PlayerController pc = f.Pc;
            if (!pc) return;
            try
            {
                pc.SetIsFlying(true, "gr_ghost", false);
                if (pc.CurrentGun) pc.CurrentGun.CeaseAttack(false);
                if (f.IsLocalHuman && pc.CurrentInputState == PlayerInputState.AllInput)
                    pc.CurrentInputState = PlayerInputState.NoMovement;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[ghost] " + e.Message); }
        }

        /// <summary>
        /// The ghost undo is wrapped in an empty catch, so the renderers, collisions and face are
        /// restored even if that step throws.
        /// </summary>
        public static void ShowBody(Fighter f)
        {
            PlayerController pc = f.Pc;
            if (!pc) return;
            try
            {
                pc.SetIsFlying(false, "gr_ghost", false);
                if (f.IsLocalHuman && pc.CurrentInputState == PlayerInputState.NoMovement)
                    pc.CurrentInputState = PlayerInputState.AllInput;
            }
            catch { }
            pc.ToggleRenderer(true, "gr_dead");
            pc.ToggleGunRenderers(true, "gr_dead");
            pc.ToggleHandRenderers(true, "gr_dead");
            pc.SetIsStealthed(false, "gr_dead");
            pc.specRigidbody.CollideWithOthers = true;
            Faces.SetVisible(f, true);
            Faces.ApplyLook(f);
        }

        // ================================================================
        // picking where the Gungeoneer reappears
        // ================================================================

        static List<IntVector2> ArenaBuilder_Cells()
        {
            // Uses the arena's floor cells when any exist. Otherwise it builds a new list from the
            // spawn points on each call.
            if (ArenaBuilder.FloorCells.Count > 0) return ArenaBuilder.FloorCells;
            var list = new List<IntVector2>();
            foreach (var v in ArenaBuilder.SpawnPoints) list.Add(v.ToIntVector2());
            return list;
        }

        /// <summary>
        /// True if any other fighter that can fight, or any living enemy, is within minDist in a
        /// straight line of p.
        /// </summary>
        static bool TooClose(Vector2 p, Fighter self, float minDist)
        {
            foreach (Fighter o in MatchState.Fighters)
            {
                if (o == self || !o.CanFight) continue;
                if (Vector2.Distance(o.Center, p) < minDist) return true;
            }
            foreach (AIActor a in StaticReferenceManager.AllEnemies)
            {
                if (!a || !a.healthHaver || !a.healthHaver.IsAlive) continue;
                if (Vector2.Distance(a.CenterPosition, p) < minDist) return true;
            }
            return false;
        }

        public static bool FindSafeSpot(Fighter f, out Vector2 pos)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            var cells = ArenaBuilder_Cells();
            // first a path-aware pick that scores cells by walking distance from the others.
            try
            {
                // The path-based pick runs only for a dead fighter. If it throws, the error is
                // logged and the method moves on to random sampling.
                if (f.Dead && RespawnPath.Pick(f, cells, out pos))
                {
                    Plugin.Log.LogInfo($"[respawn] {f.Name} at ({pos.x:0},{pos.y:0}): {RespawnPath.LastKillerPath:0} tiles' walk from the killer, nearest fighter {RespawnPath.LastNearestPath:0}");
                    return true;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[respawn] path pick failed: {e.Message}"); }
            // then 4 random attempts, halving both limits each time.
            float minDist = 5.0f;
            float minFall = 12.0f;
            // The limits for distance and crumble time go 5/12, 2.5/6, 1.25/3 and 0.625/1.5. Each
            // round draws up to 120 cells at random, and the same cell can be drawn twice.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                for (int t = 0; t < 120 && cells.Count > 0; t++)
                {
                    IntVector2 c = cells[_rng.Range(0, cells.Count)];
                    CellData cell = d.data[c];
                    if (cell == null || cell.type != CellType.FLOOR || !ArenaBuilder.IsOpen(d, c))
                        continue;
                    if (Crumble.TimeUntilFall(c, MatchState.Clock) < minFall)
                        continue;
                    Vector2 p = c.ToCenterVector2();
                    if (TooClose(p, f, minDist))
                        continue;
                    pos = p;
                    return true;
                }
                minDist *= 0.5f;
                minFall *= 0.5f;
            }
            // fallback: the most stable open cell
            IntVector2 best = IntVector2.Zero;
            // Only cells with more than 0.75 s before falling qualify. The strict comparison keeps
            // the first of equally stable cells.
            float bestT = 0.75f;
            bool any = false;
            foreach (IntVector2 c in cells)
            {
                CellData cell = d.data[c];
                if (cell == null || cell.type != CellType.FLOOR || !ArenaBuilder.IsOpen(d, c))
                    continue;
                float t = Crumble.TimeUntilFall(c, MatchState.Clock);
                if (t > bestT)
                {
                    bestT = t;
                    best = c;
                    any = true;
                }
            }
            if (any)
            {
                pos = best.ToCenterVector2();
                return true;
            }
            // On failure pos is the fighter's current centre and false is returned, so Tick tries
            // again later.
            pos = f.Center;
            return false;
        }
    }
}
