using UnityEngine;

namespace GungeonRounds.Net
{
    /// <summary>
    /// The single source of "which instant of their clock are we displaying." It paces the
    /// observed clock at exactly 1:1 (their timeline, never ours), ticking with our Unity
    /// frames while healthy and re-anchoring from the sync estimate when those two diverge
    /// (hitch, long stall): the sync estimate is accepted a fraction per frame, capped at 10%
    /// of a frame's elapsed time, so our clock's rate is held and no correction bursts can ever
    /// read as time travel. Every consumer (avatar pose, self-replica, chest timing) samples
    /// from here, so they all share one timeline.
    /// </summary>
    public sealed class PlayClock
    {
        /// <summary>
        /// Any negative _lastNow means there is no previous frame, and the next Advance snaps
        /// straight to the estimate.
        /// </summary>
        private float _lastNow = -1f;
        private float _rt;

        public void Reset() { _lastNow = -1f; }

        /// <returns>
        /// A 1:1 estimate of the host's clock reading right now (them minus the playback
        /// lead), or NaN when the clock isn't usable yet (not synced, or the offset went
        /// non-finite) — callers fall back to their observation for that.
        /// </returns>
        public float Advance(ClockSync clock, float now, float baseDelay, float min, float max)
        {
            // Clearing _lastNow here makes the first usable frame after an outage snap, rather
            // than ticking across the gap as one long frame.
            if (!clock.Ready) { _lastNow = -1f; return float.NaN; }
            var want = clock.Theirs(now) - clock.Delay(baseDelay, min, max);
            if (float.IsNaN(want) || float.IsInfinity(want)) { _lastNow = -1f; return float.NaN; }
            // A jump this large in one frame is a clock regime change (restart, new round):
            // ticking there at ±10% would fast-forward or freeze our timeline for the seconds
            // it takes to close, which the display would show as the target skipping or
            // teleporting — so it snaps once instead.
            bool cold = _lastNow < 0f || float.IsNaN(_rt) || float.IsInfinity(_rt)
                        || Mathf.Abs(want - _rt) > 0.5f;
            if (cold) _rt = want;
            else
            {
                // Elapsed frame time, plus a correction toward the estimate of at most 10% of it.
                float dt = Mathf.Clamp(now - _lastNow, 0f, 0.25f);
                _rt += dt + Mathf.Clamp(want - _rt, -0.1f * dt, 0.1f * dt);
            }
            _lastNow = now;
            return _rt;
        }
    }
}
