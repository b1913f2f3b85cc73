using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Shop;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// The Orbital effect: every 4th shot is echoed as a satellite that sits in
    /// a ring around the bearer — 2 + (OrbitN - 1) slots, at most four.
    ///
    /// A ring satellite that is released leaves a slot; the next 4th shot
    /// refills it. A <b>fling</b> is an echo fired at once along a given angle
    /// and leaves the ring untouched.
    /// </summary>
    public static class Orbit
    {
        /// <summary>
        /// Always four slots whatever the current maximum, so a change in OrbitN needs no new
        /// array.
        /// </summary>
        private static readonly Dictionary<Fighter, BulletTag[]> _rings =
            new Dictionary<Fighter, BulletTag[]>();
        private static readonly Dictionary<Fighter, int> _shots =
            new Dictionary<Fighter, int>();

        /// <summary>True while an echo is being made here: the shot hook checks
        /// it, so an echo doesn't queue its own satellites — a recursion nothing
        /// limits. Fling sets it too.</summary>
        private static bool _spawning;

        /// <summary>
        /// OrbitN of 0 or 1 gives 2 slots, 2 gives 3, and 3 or more gives 4.
        /// </summary>
        public static int MaxFor(GunBuild b) { return Mathf.Clamp(2 + Mathf.Max(0, b.OrbitN - 1), 1, 4); }

        /// <summary>Fired from the shot hook with the projectile just made. Every
        /// fourth round also sets one satellite down, if there is a free slot.</summary>
        public static void OnShot(Fighter f, GunBuild b, Projectile p)
        {
            // Echoes and shots during a ceasefire return before counting, so they never advance
            // the fourth-shot count.
            if (_spawning || f == null || !f.HasBody || p == null || Combat.Ceasefire.On) return;

            _shots.TryGetValue(f, out int n);
            _shots[f] = ++n;
            // Only shots 4, 8, 12 and so on go further.
            if (n % 4 != 0) return;

            int max = MaxFor(b);
            if (!_rings.TryGetValue(f, out BulletTag[] ring) || ring.Length != 4)
            {
                ring = new BulletTag[4];
                _rings[f] = ring;
            }

            int slot = -1;
            // Only the first max slots are used. A slot is free if empty or if its tag has stopped
            // being a satellite.
            for (int i = 0; i < max; i++)
                if (ring[i] == null || !ring[i].Satellite) { slot = i; break; }
            if (slot < 0) return;

            Vector2 from = f.Pc.specRigidbody.UnitCenter;
            _spawning = true;
            try
            {
                // The satellite deals 60% of the shot's damage, so 10 becomes 6.
                Projectile sat = BulletFx.Echo(f, p, from, 0f, p.baseData.damage * 0.6f, -1f, -1f, -1f, 1f, null);
                BulletTag tag = sat != null ? sat.GetComponent<BulletTag>() : null;
                // If no echo or tag comes back, the slot stays free and the next fourth shot
                // retries.
                if (tag != null) { tag.MakeSatellite(slot, max); ring[slot] = tag; }
            }
            finally { _spawning = false; }
        }

        /// <summary>
        /// An echo fired at once along <paramref name="angle"/> — <b>not</b>
        /// made into a ring satellite, and limited to the bearer's gun range.
        /// </summary>
        public static void Fling(Fighter f, Projectile like, Vector2 from, float angle, float damage)
        {
            if (f == null || !f.HasBody || like == null || Combat.Ceasefire.On) return;
            _spawning = true;
            try
            {
                float rg = GunRanges.Reach(f);
                // An infinite reach is passed as -1 rather than as a number.
                BulletFx.Echo(f, like, from, angle, damage,
                    -1f, GunRanges.IsInfinite(rg) ? -1f : rg, -1f, 1f, null);
            }
            finally { _spawning = false; }
        }

        /// <summary>
        /// Frees a ring satellite's slot, so the next 4th shot may put another out.
        /// </summary>
        public static void Release(Fighter f, BulletTag tag)
        {
            // Matches by reference and clears every matching slot. Without a ring nothing happens.
            if (f != null && _rings.TryGetValue(f, out BulletTag[] ring))
                for (int i = 0; i < ring.Length; i++)
                    if (ring[i] == tag) ring[i] = null;
        }

        /// <summary>
        /// Also restarts every fighter's shot count at zero.
        /// </summary>
        public static void Clear() { _rings.Clear(); _shots.Clear(); }
    }
}
