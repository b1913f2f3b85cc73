using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Combat
{
    // Charge shots: empty charge levels are given a neighbouring bullet, and
    // the charge times are shortened (once per module). Each fighter's charge
    // speed follows their rate of fire.
    public static class ChargeTuning
    {
        /// <summary>
        /// A module is tuned only once, so repeated Apply calls do not shrink its times by 0.7
        /// again and again. The set is never cleared.
        /// </summary>
        static readonly HashSet<ProjectileModule> _done = new HashSet<ProjectileModule>();

        public static void Apply(Gun g)
        {
            if (g == null) return;
            var mods = new List<ProjectileModule>();
            if (g.Volley != null && g.Volley.projectiles != null) mods.AddRange(g.Volley.projectiles);
            if (g.singleModule != null) mods.Add(g.singleModule);
            foreach (var mod in mods)
            {
                if (mod == null || mod.shootStyle != ProjectileModule.ShootStyle.Charged
                    || mod.chargeProjectiles == null || mod.chargeProjectiles.Count == 0) continue;
                // HashSet.Add returns false for a module already tuned.
                if (!_done.Add(mod)) continue;                  // once per module
                // Fill empty charge levels with the previous level's bullet,
                // then any still empty with the first bullet found.
                Projectile tmpl = null; int filled = 0;
                foreach (var cp in mod.chargeProjectiles)
                {
                    // This fills forward only. For example, [empty, A, empty, B] becomes [empty,
                    // A, A, B], and the next pass fills the leading gap with A.
                    if (cp != null && cp.Projectile == null && tmpl != null)
                    { cp.Projectile = tmpl; filled++; }
                    else if (cp != null && cp.Projectile != null) tmpl = cp.Projectile;
                }
                Projectile keep = null;
                foreach (var cp in mod.chargeProjectiles)
                    if (cp != null && cp.Projectile != null) { keep = cp.Projectile; break; }
                if (keep != null)
                    foreach (var cp in mod.chargeProjectiles)
                        if (cp != null && cp.Projectile == null) { cp.Projectile = keep; filled++; }
                if (filled > 0) Plugin.Log.LogInfo($"[charge] {g.EncounterNameOrDisplayName}: {filled} empty charge level(s) now fire a shot");

                // Shorten the climb - cumulative, keep the levels ordered
                float prev = 0f;
                for (int i = 0; i < mod.chargeProjectiles.Count; i++)
                {
                    var cp = mod.chargeProjectiles[i]; if (cp == null) continue;
                    // Each level keeps 70% of its time, capped at 1.4 s, and the first level is
                    // capped at 0.15 s. Taking the max with the previous level keeps the times
                    // non-decreasing. For example, 0, 1, 3 becomes 0, 0.7, 1.4, and 0.5, 0.4
                    // becomes 0.35, 0.35.
                    float t = Mathf.Min(cp.ChargeTime * 0.7f, 1.4f);
                    if (i == 0) t = Mathf.Min(t, 0.15f);
                    t = Mathf.Max(t, prev);
                    cp.ChargeTime = t; prev = t;
                }
                // The full charge gets 70% of its time, capped at 2.4 s, but never less than the
                // last level. A zero or negative value is left as is.
                if (mod.maxChargeTime > 0f) mod.maxChargeTime = Mathf.Max(prev, Mathf.Min(mod.maxChargeTime * 0.7f, 2.4f));
            }
        }

        static float _next;

        // Four times a second, each fighter's charge speed is set to follow
        // their rate of fire through an ownerless stat modifier.
        static readonly Dictionary<Fighter, StatModifier> _mods = new Dictionary<Fighter, StatModifier>();
        public static void Tick()
        {
            if (!MatchState.Active || Time.time < _next) return;
            // The tick uses scaled time, so it stops while the game's time scale is zero.
            _next = Time.time + 0.25f;
            foreach (var f in MatchState.Fighters)
            {
                if (!f.HasBody) continue;
                var pc = f.Pc;
                StatModifier mine;
                _mods.TryGetValue(f, out mine);
                // The player's rate of fire stat, clamped, drives the charge boost.
                float m = 1f;
                // If the stat lookup throws, the rate of fire counts as 1.
                try { m = pc.stats.GetStatValue(PlayerStats.StatType.RateOfFire); } catch { }
                // For example, a rate of fire of 4 gives 3, and 0.3 gives 0.5.
                float charge = Mathf.Clamp(m, 0.5f, 3f);
                // A modifier that has been dropped from the player's list counts as absent, so a
                // new one is added.
                bool have = mine != null && pc.ownerlessStatModifiers.Contains(mine);
                // Changes under 0.02 are skipped to avoid recalculating stats on every tick.
                if (have && Mathf.Abs(mine.amount - charge) < 0.02f) continue;
                // The old modifier is removed before the new one is added, so the multipliers
                // never stack.
                if (have) pc.ownerlessStatModifiers.Remove(mine);
                mine = StatModifier.Create(PlayerStats.StatType.ChargeAmountMultiplier,
                                           StatModifier.ModifyMethod.MULTIPLICATIVE, charge);
                pc.ownerlessStatModifiers.Add(mine);
                _mods[f] = mine;
                try { pc.stats.RecalculateStats(pc, false, false); }
                catch { }
            }
        }
    }
}
