/*
 * Picks which fighter a boss should chase. Leader() scans the fighters that can still fight and
 * returns the one whose boss-point total clearly beats the runner-up. The Retarget postfix runs
 * after each TargetPlayerBehavior update, on the authority only during the boss phase. It
 * remembers each boss's last target and acts only when that target changes to a player. It then
 * switches to the leader with 65% chance, counting the outcomes and logging them at most every 15
 * s.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>
    /// When one fighter clearly leads on boss points, boss aggro can favor them.
    /// </summary>
    public static class BossAggro
    {
        /// <summary>
        /// Running tallies of retargets that went to the leader versus those that kept the game's
        /// own choice; they only grow and appear in the throttled log.
        /// </summary>
        public static int LeaderPicks, NearestPicks;
        static float _logAt;

        /// <summary>A lead of 5 points over the runner-up is clear; inside it there is no leader.</summary>
        public static Fighters.Fighter Leader()
        {
            // best0 holds the top total and best1 the second; -1 means no fighter has filled that
            // slot yet.
            Fighters.Fighter best = null;
            int best0 = -1, best1 = -1;
            foreach (var f in MatchState.Fighters)
            {
                if (!f.CanFight) continue;
                int t = f.BossPts.Total;
                // A total equal to the current top drops to the else branch and fills best1, so a
                // tie gives a gap of 0 and no leader.
                if (t > best0) { best1 = best0; best0 = t; best = f; }
                else if (t > best1) best1 = t;
            }
            // A leader needs a positive total.
            if (best == null || best0 <= 0) return null;
            // Example: totals 30 and 27 differ by 3, so there is no leader; 30 and 20 differ by
            // 10, so the 30 leads. A lone fighter leaves best1 at -1 and leads with any positive
            // total.
            if (best1 >= 0 && best0 - best1 < 5f) return null;
            return best;
        }

        /// <summary>Boss target behaviors only: on a change of player target, 65% of the time the boss
        /// switches to the leader, unless the leader is falling.</summary>
        [HarmonyPatch(typeof(TargetPlayerBehavior), "Update")]
        static class Retarget
        {
            /// <summary>
            /// Reads the behavior's private actor field so the postfix can reach the boss that owns
            /// this targeting behavior.
            /// </summary>
            static readonly AccessTools.FieldRef<BehaviorBase, AIActor> ActorRef =
                AccessTools.FieldRefAccess<BehaviorBase, AIActor>("m_aiActor");
            /// <summary>
            /// Last target seen per behavior speculator, keyed by instance id, so a retarget fires
            /// once per change rather than every frame.
            /// </summary>
            static readonly Dictionary<int, GameActor> _last = new Dictionary<int, GameActor>();

            static void Postfix(TargetPlayerBehavior __instance)
            {
                if (!MatchState.Active || !MatchState.IsBossStage || MatchState.Phase != Phase.Boss
                    || !Net.NetSession.IsAuthority) return;
                try
                {
                    var boss = ActorRef(__instance);
                    if (boss == null || boss.healthHaver == null || !boss.healthHaver.IsBoss
                        || boss.behaviorSpeculator == null) return;
                    var bs = boss.behaviorSpeculator;
                    var t = bs.PlayerTarget;
                    int key = bs.GetInstanceID();
                    _last.TryGetValue(key, out var seen);
                    // The map is emptied once it holds more than 64 entries; the value already
                    // read into seen stays valid for this call.
                    if (_last.Count > 64) _last.Clear();
                    if (t == seen) return;                            // only on change
                    if (t == null || !(t is PlayerController))
                    {
                        // Non-player targets are recorded so a later switch back to a player still
                        // counts as a change.
                        _last[key] = t;                               // not one of ours
                        return;
                    }
                    var lead = Leader();
                    // The leader is skipped if they are already the target or are falling, and 35%
                    // of changes keep the nearest player on purpose.
                    if (lead != null && lead.HasBody && lead.Pc != t && !lead.Pc.IsFalling
                        && Random.value < 0.65f)
                    {
                        bs.PlayerTarget = lead.Pc;
                        if (boss.aiShooter != null) boss.aiShooter.AimAtPoint(lead.Pc.CenterPosition);
                        LeaderPicks++;
                    }
                    else NearestPicks++;
                    // The final target is stored, including one this code set, so the next update
                    // does not treat its own switch as a fresh change.
                    _last[key] = bs.PlayerTarget;
                    if (Time.time > _logAt)
                    {
                        _logAt = Time.time + 15f;
                        Plugin.Log.LogInfo($"[boss aggro] leader {(lead != null ? lead.Name : "none")}; picks so far: " +
                                           $"leader {LeaderPicks}, nearest {NearestPicks}");
                    }
                }
                catch { }
            }
        }
    }
}
