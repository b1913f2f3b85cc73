/*
 * Gives your own fighters a speed boost and trailing dust while no other fighter is near. Tick
 * runs the whole cycle: every 0.2 seconds it checks each fighter owned on this client with
 * Eligible, then Start or Stop adds or removes a movement-speed modifier on the player. Every 0.12
 * seconds it puts dust behind each moving sprinter. The _on map is the shared state read by
 * IsSprinting, DrawTag and StopAll.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// Sprint during a round: when no other fighter is near, your own fighters run faster, with dust
    /// kicking up behind them. If you were hit in the last few seconds, the room must also be clear
    /// of live enemies. Never during a boss stage, the last room or a duel warning.
    /// </summary>
    public static class Sprint
    {
        /// <summary>
        /// Keeps the exact modifier instance added to each player, so Stop and the re-add check can
        /// find that same object in ownerlessStatModifiers.
        /// </summary>
        static readonly Dictionary<Fighter, StatModifier> _on = new Dictionary<Fighter, StatModifier>();
        /// <summary>
        /// Both times start at zero, so the first active Tick runs the check and the dust at once.
        /// </summary>
        static float _checkAt, _dustAt;

        public static bool IsSprinting(Fighter f) { return f != null && _on.ContainsKey(f); }

        public static void Tick()
        {
            if (!MatchState.Active)
            {
                // Outside a match every boost is taken off, so no extra speed carries over.
                if (_on.Count > 0) StopAll();
                return;
            }
            float now = Time.time;
            if (now >= _checkAt)
            {
                // The modifier stays in place between checks, so a change of eligibility can take
                // up to 0.2 seconds to show.
                _checkAt = now + 0.2f;
                foreach (var f in MatchState.Fighters)
                {
                    if (!f.IsMine) continue;
                    bool want = Eligible(f);
                    bool have = _on.ContainsKey(f);
                    if (want && !have) Start(f);
                    else if (!want && have) Stop(f);
                    // if the modifier went missing from the player's list, put it back
                    else if (have && f.HasBody && !f.Pc.ownerlessStatModifiers.Contains(_on[f]))
                    {
                        f.Pc.ownerlessStatModifiers.Add(_on[f]);
                        // The added or removed modifier only takes effect once stats are
                        // recalculated.
                        f.Pc.stats.RecalculateStats(f.Pc, false, false);
                    }
                }
            }
            if (_on.Count > 0 && now >= _dustAt)
            {
                _dustAt = now + 0.12f;
                foreach (var f in _on.Keys)
                {
                    // Below 2 units per second (squared speed 4) a sprinter kicks up no dust.
                    if (!f.HasBody || f.Pc.specRigidbody == null || f.Pc.specRigidbody.Velocity.sqrMagnitude < 4f) continue;
                    Vector2 dir = f.Pc.specRigidbody.Velocity.normalized;
                    // Dust starts 0.4 behind the direction of travel and 0.35 below center, and is
                    // thrown backwards along -dir.
                    Fx.Particles.Burst(f.Center - dir * 0.4f + new Vector2(0f, -0.35f), new Color(0.85f, 0.78f, 0.62f, 0.8f),
                                            2, 1.5f, 0.35f, 0.09f, Fx.Particles.Shape.Block, -dir, 50f, 0f, 3f, true, -1.5f);
                }
            }
        }

        static bool Eligible(Fighter f)
        {
            if (!f.CanFight || !f.HasBody) return false;
            if (MatchState.Phase != Phase.Round || MatchState.IsBossStage || MatchState.InLastRoom || MatchState.DuelWarning) return false;
            Vector2 mine = f.Center;
            const float R = 13f;
            foreach (var o in MatchState.Fighters)
            {
                if (ReferenceEquals(o, f) || !o.CanFight || !o.HasBody) continue;
                Vector2 d = o.Center - mine;
                // Any other fighter able to fight within 13 units (squared distance under 169)
                // blocks sprint.
                if (d.sqrMagnitude < R * R) return false;
            }
            // If last hit at 10.0, then at 14.0 only 4 seconds have passed and the room check
            // below decides; at 15.0 sprint is allowed straight away.
            if (Time.time - f.LastDamagedAt >= 5f) return true;
            Dungeonator.RoomHandler room = null;
            // If the room lookup throws, room stays null and sprint is denied.
            try { room = f.Pc.CurrentRoom; } catch { }
            if (room == null) return false;
            var act = room.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All);
            if (act != null)
                foreach (var e in act)
                    if (e && e.healthHaver && e.healthHaver.IsAlive && !e.IsGone) return false;
            return true;
        }

        static void Start(Fighter f)
        {
            // Multiplies movement speed by 1.6, so a speed of 5 becomes 8.
            var m = StatModifier.Create(PlayerStats.StatType.MovementSpeed, StatModifier.ModifyMethod.MULTIPLICATIVE, 1.6f);
            _on[f] = m;
            f.Pc.ownerlessStatModifiers.Add(m);
            f.Pc.stats.RecalculateStats(f.Pc, false, false);
        }

        static void Stop(Fighter f)
        {
            StatModifier m;
            if (!_on.TryGetValue(f, out m)) return;
            // The entry is dropped even when there is no body, and then the player's list is left
            // untouched.
            _on.Remove(f);
            if (f.HasBody)
            {
                f.Pc.ownerlessStatModifiers.Remove(m);
                f.Pc.stats.RecalculateStats(f.Pc, false, false);
            }
        }

        public static void StopAll()
        {
            // The keys are copied first because Stop removes entries from _on during the loop.
            foreach (var f in new List<Fighter>(_on.Keys)) Stop(f);
            _on.Clear();
        }

        public static void DrawTag(float s)
        {
            var f = MatchState.Local;
            // Only the local fighter gets a tag, drawn just below its center.
            if (f == null || !IsSprinting(f) || !f.HasBody) return;
            Vector2 g;
            if (!Gfx.WorldToGui(f.Center + new Vector2(0f, -1.1f), out g)) return;
            West.Text(g.x, g.y, "SPRINT", West.Small, new Color(0.95f, 0.88f, 0.65f, 0.8f), TextAnchor.UpperCenter);
        }
    }
}
