using System.Collections.Generic;
using GungeonRounds.Fighters;
using UnityEngine;

namespace GungeonRounds.Fx
{
    // Limits each fighter to four explosive shots in any one second; further explosive
    // shots inside that second are removed. Shots without an explosive modifier are never
    // affected.
    public static class ExplosiveCap
    {
        /// <summary>
        /// Times of allowed explosive shots per fighter.
        /// </summary>
        private static readonly Dictionary<Fighter, Queue<float>> _recent
            = new Dictionary<Fighter, Queue<float>>();
        public static int Removed;
        private static float _nextLog;

        public static void Clear() { _recent.Clear(); }

        // Returns false when this shot explodes too much.
        public static bool Allow(Fighter f, Projectile p)
        {
            if (f == null || p == null || p.GetComponent<ExplosiveModifier>() == null) return true;
            Queue<float> q;
            if (!_recent.TryGetValue(f, out q)) { q = new Queue<float>(); _recent[f] = q; }
            // Game time, so under slow motion the one-second window spans more real time.
            float now = Time.time;
            while (q.Count > 0 && now - q.Peek() > 1f) q.Dequeue();
            // Removed shots are not queued, so they never extend the window.
            if (q.Count >= 4)
            {
                Removed++;
                // At most one log per 10 real seconds.
                if (Time.unscaledTime >= _nextLog)
                {
                    _nextLog = Time.unscaledTime + 10f;
                    Plugin.Log.LogInfo("[rockets] " + f.Name + " is over " + 4
                        + " explosive shots a second: extras removed (" + Removed + " so far)");
                }
                return false;
            }
            q.Enqueue(now);
            return true;
        }
    }
}
