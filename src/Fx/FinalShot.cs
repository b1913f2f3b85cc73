/*
 * Runs the round-ending kill effect: on a qualifying last death it slows time, pins the camera
 * between killer and victim, and shows a popup with a sound. Tick, called repeatedly, calls Stop
 * once a real-time deadline passes. Stop clears the deadline and, only if OnDeath took the camera,
 * hands it back.
 */
using System;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Fx
{
    // The round's final kill: slow motion and a camera zoom on the last death of a
    // no-respawn round phase, when exactly one fighter is left standing.
    public static class FinalShot
    {
        /// <summary>
        /// Real-time deadline for Stop; a negative value means no effect is pending, so Tick does
        /// nothing.
        /// </summary>
        private static float _until = -1f;

        private const float SlowScale = 0.2f;
        private const float SlowSeconds = 1.6f;
        /// <summary>
        /// Set only when the camera was actually overridden, so Stop never touches a camera it did
        /// not take.
        /// </summary>
        private static bool _camera;

        public static void OnDeath(Fighter victim, Fighter killer, bool final)
        {
            if (!final || victim == null || !MatchState.Active || MatchState.Phase != Phase.Round
                || !MatchState.NoRespawnPhase) return;

            int left = 0;
            foreach (Fighter f in MatchState.Fighters)
                if (!f.Dead && !f.Eliminated) left++;
            // Counts fighters neither dead nor eliminated; any count but one, such as two, skips
            // the effect.
            if (left != 1) return;

            Vector2 at = victim.DiedPos;
            // Focus lies 60% of the way from killer to death spot; with no killer, a self-kill or
            // no body, it is the death spot.
            Vector2 focus = killer != null && !ReferenceEquals(killer, victim) && killer.HasBody
                ? Vector2.Lerp(killer.Center, at, 0.6f) : at;

            SlowMo.Start(SlowScale, SlowSeconds);
            // Deadline is 1.6 + 0.2 = 1.8 real seconds from now.
            _until = Time.realtimeSinceStartup + SlowSeconds + SlowScale; // real time: the time scale itself moves

            try
            {
                var cam = GameManager.HasInstance ? GameManager.Instance.MainCameraController : null;
                if (cam != null)
                {
                    // Reuses the 1.6 value as the zoom scale; Stop restores it to 1.
                    cam.OverrideZoomScale = SlowSeconds;
                    cam.SetManualControl(true, true);
                    cam.OverridePosition = new Vector3(focus.x, focus.y, 0f);
                    _camera = true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[final shot] camera: " + e.Message);
            }
            Hud.WorldText(at + new Vector2(0f, 1.2f), "BANG!", West.Red, SlowSeconds, 26);
            Sfx.CritHit(null);
            Plugin.Log.LogInfo("[final shot] " + (killer != null ? killer.Name : "-")
                + " took down " + victim.Name + ": slow motion");
        }

        public static void Tick()
        {
            if (_until > 0 && Time.realtimeSinceStartup >= _until) Stop();
        }

        public static void Stop()
        {
            _until = -1f;
            if (!_camera) return;
            _camera = false;
            try
            {
                var cam = GameManager.HasInstance ? GameManager.Instance.MainCameraController : null;
                if (cam != null) { cam.OverrideZoomScale = 1f; cam.SetManualControl(false, true); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[final shot] camera reset: " + e.Message);
            }
        }
    }
}
