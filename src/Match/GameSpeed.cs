using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>Slow motion for combat: while a combat phase runs and the game is not
    /// paused, time runs at 85% through Brave's time scale multiplier.</summary>
    public static class GameSpeed
    {
        private static GameObject _source;
        private static bool _applied;
        private static bool? _savedSmoothCam;
        // The physics step at the first tick, used as the base for scaling.
        private static float _baseFixed = -1f;

        /// <summary>
        /// This is 0.85 while the multiplier is applied, otherwise exactly 1.
        /// </summary>
        public static float Current => _applied ? Mathf.Clamp(0.85f, 0.3f, 1f) : 1f;

        public static void Tick()
        {
            bool want = MatchState.Active && MatchState.InCombatPhase
                        && !(GameManager.HasInstance && GameManager.Instance.IsPaused);
            if (_source == null)
            {
                // Created once and kept across scene loads, so the same source key both sets and
                // clears the multiplier.
                _source = new GameObject("GR_GameSpeed");
                Object.DontDestroyOnLoad(_source);
            }
            if (want)
            {
                // The multiplier is set again every tick while wanted. The smooth camera switches
                // only on the change.
                BraveTime.SetTimeScaleMultiplier(Mathf.Clamp(0.85f, 0.3f, 1f), _source);
                if (!_applied) Smooth(true);
                _applied = true;
            }
            else if (_applied)
            {
                // Cleared once, on the first tick the condition fails, such as on pausing.
                BraveTime.ClearMultiplier(_source);
                Smooth(false);
                _applied = false;
            }

            // Keep the physics step at the base step scaled by the current time scale.
            if (_baseFixed < 0f) _baseFixed = Time.fixedDeltaTime;
            // Unity counts fixedDeltaTime in scaled time, so scaling it keeps physics steps per
            // real second at base: 0.02 at 0.85 gives 0.017. At time scale 0 the clamp holds the
            // step at 5% of base.
            float wantStep = _baseFixed * Mathf.Clamp(Time.timeScale, 0.05f, 1f);
            // Writes only on a real change.
            if (Mathf.Abs(Time.fixedDeltaTime - wantStep) > 0.0001f)
                Time.fixedDeltaTime = wantStep;
        }

        private static void Smooth(bool on)
        {
            // Smooth camera is switched on while slow motion runs; the player's own
            // choice comes back afterwards.
            try
            {
                var options = GameManager.Options;
                if (options == null) return;
                if (on)
                {
                    // Saved only on the first switch-on, so the forced value never replaces the
                    // player's setting.
                    if (!_savedSmoothCam.HasValue) _savedSmoothCam = options.SuperSmoothCamera;
                    options.SuperSmoothCamera = true;
                }
                else if (_savedSmoothCam.HasValue)
                {
                    options.SuperSmoothCamera = _savedSmoothCam.Value;
                    // Cleared so the next slow motion saves the setting afresh.
                    _savedSmoothCam = null;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[speed] smooth camera: " + e.Message);
            }
        }

        /// <summary>Converts a scaled delta back to real time: divides by the current speed
        /// (exactly 1.0 when slow motion is not live).</summary>
        public static float RealDelta(float dt) => dt / Current;
    }
}
