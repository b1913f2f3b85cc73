using UnityEngine;

namespace GungeonRounds.Net
{
    /// <summary>
    /// A timestamped ring of source samples for one remote projectile, sampled against the
    /// shared <see cref="ClockSync"/> clock with the same delay the replicas use for players:
    /// no long dead reckoning, just bracketing actual received positions, with the newest
    /// sample's motion continued briefly and then held once the target runs ahead of the
    /// received stream. Shared by every replicated projectile family (crosshair ring, gun rounds).
    /// </summary>
    public sealed class SnapBuffer
    {
        private struct Snap { public float T; public Vector2 Pos; public Vector2 Vel; public byte Flags; }

        /// <summary>
        /// Kept sorted by ascending T. Add only appends newer times and drops from the front, and
        /// Sample's bracket search relies on that order.
        /// </summary>
        private readonly Snap[] _s = new Snap[24];
        private int _n;
        private readonly PlayClock _play = new PlayClock();

        public readonly ClockSync Clock = new ClockSync();

        /// <summary>The estimated host time minus what was sampled, at the last Sample call.</summary>
        public float LastDelay { get; private set; }
        public int Count { get { return _n; } }

        /// <summary>Source-defined flags from the newest sample at or before the render time.</summary>
        public byte Flags { get; private set; }

        /// <param name="t">Sender's clock at these numbers (their Time.time).</param>
        public void Add(float t, Vector2 pos, Vector2 vel, float now, byte flags = 0)
        {
            // The clock is fed before the stale check, so reordered packets still inform the
            // offset estimate.
            Clock.Sample(t, now);
            if (_n > 0)
            {
                float last = _s[_n - 1].T;
                if (t < last - 0.0001f) return; // a stale packet (reordered); the newer arc wins
                // A timestamp within 0.0001 s of the newest overwrites it, so no zero-span pair is
                // ever stored.
                if (t <= last + 0.0001f) { _s[_n - 1].Pos = pos; _s[_n - 1].Vel = vel; _s[_n - 1].Flags = flags; return; }
            }
            // When the ring is full, the oldest sample is shifted out to make room.
            if (_n == _s.Length) { System.Array.Copy(_s, 1, _s, 0, _n - 1); _n--; }
            _s[_n++] = new Snap { T = t, Pos = pos, Vel = vel, Flags = flags };
        }

        public void Clear() { _n = 0; _play.Reset(); }
        /// <summary>When the evidence resumes (a restart, the reveal catch-up), blend from where
        /// the body is rather than from a stale transit lead.</summary>
        public void Reset(Vector2 pos)
        {
            // With no samples there is no timestamp to anchor the reset to, so nothing changes.
            if (_n == 0) return;
            Snap last = _s[_n - 1];
            // Keeps the newest timestamp so Add still rejects older packets. Zero velocity makes
            // any continuation hold at pos, and Flags become 0.
            _s[0] = new Snap { T = last.T, Pos = pos, Vel = Vector2.zero };
            _n = 1;
        }

        /// <summary>Sample at "now" with a fixed delay behind the host clock. Continue the last
        /// sample briefly, then hold it (velocity zero), if sampling ran off the end. Method: cubic
        /// hermite, tangents from the two END samples' source velocities times the elapsed time
        /// (seconds -> config seconds), falling back to the chord across long gaps or large jumps.</summary>
        public bool Sample(float now, float baseDelay, float velScale, out Vector2 pos, out Vector2 vel)
        {
            vel = pos = Vector2.zero;
            if (_n == 0) return false;
            // Unlike avatars (which scale with ping for their 350 ms of edge blur), a sample
            // lead only stretches each bubble's cross-fade out of the direction hold — pure
            // display lag with no error to compensate — so it stays a fixed, small buffer.
            float target = _play.Advance(Clock, now, baseDelay, 0.06f, 0.3f);
            if (float.IsNaN(target))
            {
                // Their clock isn't usable: hold the newest sample.
                Snap k = _s[_n - 1];
                pos = k.Pos; vel = Vector2.zero; Flags = k.Flags;
                // Zero is reported while holding, since no delay was measured.
                LastDelay = 0f;
                return true;
            }
            LastDelay = Clock.Theirs(now) - target;
            // A target before the oldest sample returns that sample as is.
            if (target <= _s[0].T) { pos = _s[0].Pos; vel = _s[0].Vel; Flags = _s[0].Flags; return true; }
            Snap last = _s[_n - 1];
            if (target >= last.T)
            {
                // One ring's latest motion continues briefly, then the body holds still rather
                // than draining its short buffer into the old extrapolation stutter.
                float dt = Mathf.Min(target - last.T, 0.2f);
                pos = last.Pos + last.Vel * velScale * dt;
                vel = target - last.T > 0.2f ? Vector2.zero : last.Vel;
                Flags = last.Flags;
                return true;
            }
            // The walk runs newest to oldest. The first pair whose earlier sample is at or before
            // target brackets it.
            for (int i = _n - 1; i > 0; i--)
            {
                Snap a = _s[i - 1], b = _s[i];
                if (a.T > target) continue;
                float span = b.T - a.T;
                // A near-zero span takes the later sample outright instead of dividing by it.
                float u = span > 0.0001f ? Mathf.Clamp01((target - a.T) / span) : 1f;
                vel = Vector2.Lerp(a.Vel, b.Vel, u);
                // Flags switch from the earlier to the later sample at the midpoint.
                Flags = u < 0.5f ? a.Flags : b.Flags;
                // Gaps over 0.25 s or jumps over 3 units (squared length 9) use the straight chord
                // instead of velocity-shaped tangents.
                if (span > 0.25f || (b.Pos - a.Pos).sqrMagnitude > 9f) { pos = Vector2.Lerp(a.Pos, b.Pos, u); return true; }
                float u2 = u * u, u3 = u2 * u;
                // Hermite tangents are in u per unit, so each velocity is multiplied by the span
                // in seconds.
                Vector2 m0 = a.Vel * velScale * span, m1 = b.Vel * velScale * span;
                pos = (2f * u3 - 3f * u2 + 1f) * a.Pos + (u3 - 2f * u2 + u) * m0
                    + (-2f * u3 + 3f * u2) * b.Pos + (u3 - u2) * m1;
                return true;
            }
            pos = last.Pos;
            vel = last.Vel;
            Flags = last.Flags;
            return true;
        }
    }
}
