using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Each bullet in the air is a script instance ticking until it reaches
    /// something. Past a set number of player bullets, the ones over the
    /// line go.
    ///
    /// Bullets are dropped, not blown up: their in-air effects are
    /// suppressed when they are removed.
    /// </summary>
    public static class BulletCap
    {
        private static readonly Dictionary<PlayerController, int> _count = new Dictionary<PlayerController, int>();

        private static int _removed;
        private static float _nextLog;

        public static void Tick()
        {
            var all = StaticReferenceManager.AllProjectiles;
            // Under 250 projectiles in all, no player can pass 250 and players together cannot
            // pass 700, so nothing is counted.
            if (all.Count <= 250) return;

            // Counts are rebuilt from zero each tick; the dictionary is reused rather than
            // reallocated.
            _count.Clear();
            int mine = 0;

            List<Projectile> catchup = null;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (!p) continue;
                var who = p.Owner as PlayerController;
                if (!who) continue; // the game's own bullets are the game's

                int so_far; _count.TryGetValue(who, out so_far);
                so_far++; _count[who] = so_far;
                mine++;

                // Over the per-player cap, or over the cap for all players together.
                if (so_far <= 250 && mine <= 700) continue;

                if (catchup == null) catchup = new List<Projectile>();
                catchup.Add(p);
            }
            if (catchup == null) return;

            // Removal waits until the walk is done, so the list is not touched while it is
            // counted.
            _removed += catchup.Count;

            foreach (var p in catchup)
                try { p.DieInAir(true, false, false, true); } catch { }

            // Logs at most once per 10 unscaled seconds; the session total keeps counting between
            // logs.
            if (Time.unscaledTime >= _nextLog)
            {
                _nextLog = Time.unscaledTime + 10f;
                Plugin.Log.LogWarning(
                    $"[bullets] cap: removed {catchup.Count} bullets over the limit just now " +
                    $"({_removed} this session; {mine} player bullets in the air)");
            }
        }
    }
}
