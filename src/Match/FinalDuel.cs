using System.Collections.Generic;
using UnityEngine;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.UI;

namespace GungeonRounds.Match
{
    /// <summary>The final showdown: every fighter is gathered in the final room, frozen
    /// until the duel starts, then released. If two or more are still standing when the
    /// duel time runs out, overtime is announced.</summary>
    public static class FinalDuel
    {
        private static bool _entered;
        private static bool _duel;
        private static bool _overtime;
        private static float _nextWatch, _drawWatch = -99f;
        private static int _lastWarn = -1;

        public static void Reset()
        {
            _entered = false;
            _duel = false;
            _overtime = false;
            _lastWarn = -1;
            Showdown.End();
        }

        public static void Tick(float clock)
        {
            if (MatchState.DuelWarning)
            {
                // Warning ticks: one a second, and one every half second over the
                // last three seconds.
                float left = MatchState.LastRoomAt - clock;
                // Offsetting the half-second marks by 100 keeps them apart from the whole-second
                // marks. At 2.4 s left the mark is 100 + 5 = 105, and at 2.6 s it is 106.
                int mark = left > 3f ? Mathf.CeilToInt(left) : 100 + Mathf.CeilToInt(left * 2f);
                // A tick sounds only when the mark changes. Reset puts _lastWarn back to -1 so the
                // next warning starts with a tick.
                if (mark != _lastWarn)
                {
                    _lastWarn = mark;
                    Sfx.DuelWarningTick();
                }
            }
            // Entry happens once, on the first tick at or after LastRoomAt. Nothing below runs
            // before it.
            if (!_entered && clock >= MatchState.LastRoomAt) Enter();
            if (!_entered) return;

            Showdown.Tick();

            if (!_duel)
            {
                // The freeze is reapplied every tick until the draw, so fighters stay held through
                // the whole wait.
                FighterManager.SetFrozen(true);
                if (clock >= MatchState.DuelAt)
                {
                    // This latches, so the release runs once per Reset. The grace below goes only
                    // to fighters this side owns.
                    _duel = true;
                    // One second of grace after the draw.
                    foreach (var f in MatchState.Fighters)
                        if (f.IsMine)
                            f.InvulnUntil = Time.time + 1.0f;
                    Ceasefire.End("draw!");
                    FighterManager.SetFrozen(false);
                    _drawWatch = Time.realtimeSinceStartup;
                    Showdown.Draw();
                    Sfx.DuelStart();
                    Plugin.Log.LogInfo($"[duel] draw! {MatchState.LivingCount} standing");
                }
            }

            // Draw watch: for a few seconds after release, log the local player's input
            // state twice a second. Devtool only.
            if (Plugin.DevTools.Value && _duel && Time.realtimeSinceStartup - _drawWatch < 4f
                && Time.realtimeSinceStartup >= _nextWatch && MatchState.Local != null
                && MatchState.Local.HasBody)
            {
                // Throttles the log to one line per half second of real time.
                _nextWatch = Time.realtimeSinceStartup + 0.5f;
                var lpc = MatchState.Local.Pc;
                Plugin.Log.LogInfo($"[duel] +{Time.realtimeSinceStartup - _drawWatch:0.0}s " +
                    $"input={lpc.CurrentInputState} overridden={lpc.IsInputOverridden} " +
                    $"accepting={lpc.AcceptingAnyInput} vel={lpc.specRigidbody.Velocity.magnitude:0.0} " +
                    $"frozen={MatchState.Local.Frozen}");
            }

            // Checked every tick from DuelEndAt on, so overtime is announced on the first tick
            // with two or more standing, and only once per Reset.
            if (!_overtime && clock >= MatchState.DuelEndAt && MatchState.LivingCount >= 2)
            {
                _overtime = true;
                Sfx.Overtime();
                Hud.Banner("OVERTIME", new Color(1f, 0.8f, 0.3f), 2.5f,
                    "The ring keeps closing - last one standing wins");
            }
        }

        private static void Enter()
        {
            _entered = true;
            Waves.Running = false;
            Waves.Clear();
            // Iterates a copy so the loop is unaffected if erasing changes AllEnemies.
            foreach (AIActor a in new List<AIActor>(StaticReferenceManager.AllEnemies))
            {
                if (a == null) continue;
                // Drops are switched off before erasing so the cleared enemies leave no money or
                // items.
                a.CanDropCurrency = false;
                a.CanDropItems = false;
                // A failing erase is ignored so the remaining enemies are still cleared.
                try { a.EraseFromExistence(true); } catch { }
            }
            MoneyDrops.Clear();
            Chests.Clear();
            Status.ClearEnemies();
            Ceasefire.Begin("high noon");
            Sfx.LastRoom();

            // Every fighter is restaged on a spot around the final room's centre.
            List<Vector2> spots = Spots();
            int si = 0;
            foreach (Fighter f in MatchState.Fighters)
            {
                // Spots returns one entry per fighter in this same order, so fighter i takes spot
                // i and every machine must list fighters alike.
                Vector2 at = spots.Count > 0 ? spots[si++ % spots.Count] : Crumble.FinalCenter;
                // Eliminated fighters are brought back for the showdown.
                f.Eliminated = false;
                Status.Clear(f);
                f.ShieldUntil = 0f;
                f.GhostUntil = 0f;
                // Only owned fighters are moved here. SendRespawn tells the other side where each
                // one stands.
                if (f.IsMine)
                {
                    Respawn.DoRespawn(f, at);
                    // No spawn grace in the showdown.
                    f.InvulnUntil = 0f;
                    f.BlankCharges = BlankDash.MaxCharges(f);
                    // Fighters right of centre face left, so everyone starts facing the centre.
                    f.FacingLeft = at.x > Crumble.FinalCenter.x;
                    if (f.Kind == FighterKind.Bot)
                        f.Cmd.Aim = Crumble.FinalCenter;
                    Sync.SendRespawn(f.Slot, at);
                }
            }
            // Frozen after restaging. Tick keeps the freeze until DuelAt.
            FighterManager.SetFrozen(true);
            Showdown.Begin();
            Plugin.Log.LogInfo($"[duel] showdown: {MatchState.Fighters.Count} fighters at {Crumble.FinalCenter}");
        }

        /// <summary>One spot per fighter, evenly around the arena centre on a ring rotated by
        /// the match seed, each snapped to the nearest open cell of the final room.
        /// Deterministic, so host and guest agree.</summary>
        public static List<Vector2> Spots()
        {
            var spots = new List<Vector2>();
            Dungeon d = GameManager.Instance.Dungeon;
            // There is at least one spot, so the list is never empty and dividing by n is safe.
            int n = Mathf.Max(1, MatchState.Fighters.Count);
            // This is 55% of the radius, held to 2.5..5. A radius of 6 gives 3.3, and a radius of
            // 12 gives 5.
            float ring = Mathf.Clamp(Crumble.FinalRadius * 0.55f, 2.5f, 5f);
            // Maps any seed, negative included, into 0..359. A seed of -10 gives 350.
            float baseA = ((MatchState.Seed % 360) + 360) % 360;
            for (int i = 0; i < n; i++)
            {
                // Spots are 360/n degrees apart. With n = 4 and base 350 they fall at 350, 80, 170
                // and 260 degrees.
                float a = (baseA + 360f * i / n) * Mathf.Deg2Rad;
                Vector2 want = Crumble.FinalCenter + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * ring;
                // The nearest open cell inside the final room within four cells of the target;
                // falls back to the centre cell.
                IntVector2 best = Crumble.FinalCenterCell;
                float bestD = float.MaxValue;
                // A 9 by 9 window around the target cell.
                for (int dx = -4; dx <= 4; dx++)
                    for (int dy = -4; dy <= 4; dy++)
                    {
                        IntVector2 c = new IntVector2(Vector2Extensions.ToIntVector2(want).x + dx,
                            Vector2Extensions.ToIntVector2(want).y + dy);
                        if (!Crumble.InFinalRoom(c) || !Arena.ArenaBuilder.IsOpenFixed(c)) continue;
                        float dd = (c.ToCenterVector2() - want).sqrMagnitude;
                        // Strict less-than keeps the first of equally near cells, so the pick does
                        // not depend on anything but the scan order.
                        if (dd < bestD) { bestD = dd; best = c; }
                    }
                spots.Add(best.ToCenterVector2());
            }
            return spots;
        }
    }
}
