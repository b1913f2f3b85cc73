using UnityEngine;

namespace GungeonRounds.Net
{
    // Guest <-> host clock + jitter: one connection's reply gaps give that link's offset and
    // jitter estimate, and its own jitter sets the delays scheduled from the other side's clock.
    public sealed class ClockSync
    {
        // Minimum gap over a few seconds: a host frame or a slow packet only lifts it, so the floor
        // is the offset and the gaps above it are the jitter.
        float _cur = float.PositiveInfinity, _prev = float.PositiveInfinity;
        float _bucketAt = -1f;
        float _jitter = 0.02f;
        /// <summary>
        /// Infinite until the first Sample; check Ready before relying on Theirs.
        /// </summary>
        float Offset { get { return Mathf.Min(_cur, _prev); } }
        public float Jitter { get { return _jitter; } }
        bool _any;
        public bool Ready { get { return _any; } }

        public void Sample(float theirT, float now)
        {
            // now - theirT is the clock offset plus transit delay, so the smallest value seen is
            // the best estimate of the offset.
            float earliest = now - theirT;
            // Buckets last 2s. With the previous bucket kept, an old minimum drops out after 2 to
            // 4s.
            if (!_any || now - _bucketAt > 2f)           // start a fresh sub-bucket so the window can trim drift
            {
                if (_any) _prev = _cur;                  // keep the previous window's minimum too, not just the current one
                else _prev = earliest;
                _cur = earliest;
                _bucketAt = now;
                _any = true;
            }
            else if (earliest < _cur) _cur = earliest;
            float age = earliest - Offset;
            if (age < 0f) age = 0f;
            // Jitter rises quickly (25% a step) and decays slowly (3%), so one ragged burst is
            // remembered for a while.
            _jitter = age > _jitter ? Mathf.Lerp(_jitter, age, 0.25f) : Mathf.Lerp(_jitter, age, 0.03f);
        }

        // Their timeline in my clock: my time minus the measured offset.
        public float Theirs(float now)
        {
            return now - Offset;
        }

        // A delay about `baseDelay`, pushed back by this link's own jitter (how ragged its reply
        // stream is) and clamped to [min, max]. Lag is never subtracted.
        public float Delay(float baseDelay, float min, float max)
        {
            // For example, a base of 0.1 with jitter 0.02 gives 0.14 before clamping.
            return Mathf.Clamp(baseDelay + 2f * _jitter, min, max);
        }
    }
}
