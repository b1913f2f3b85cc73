/*
 * Unsticks boss intros during a match's boss stage. Tick must be called regularly; it times the
 * intro in real time and escalates in three steps. First it sets the skip flag on running intro
 * doers, then after 3 more seconds it ends their sequences, and from 6 s after the first skip it
 * clears the intro flag, input overrides and UI by hand. HostFighting lets a follower that heard
 * the host has started fighting escalate after 4 s instead of 20. Reset clears all timing state.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>
    /// Ends a boss intro that runs too long, or that a follower is still watching while the host
    /// already fights: first a skip, then ending the sequence, then clearing the intro flag by hand.
    /// </summary>
    public static class BossIntroWatchdog
    {
        /// <summary>
        /// Counters for how often the first skip and the forced end were used.
        /// </summary>
        public static int Skips, Forced;
        /// <summary>
        /// Real-time stamps; -1 means not yet set.
        /// </summary>
        static float _introSince = -1f, _hostBossAt = -1f, _skippedAt = -1f;
        static bool _forced;
        /// <summary>
        /// Private intro-doer members reached through reflection: the running flag, the skip delay
        /// and EndSequence.
        /// </summary>
        static readonly AccessTools.FieldRef<GenericIntroDoer, bool> RunningRef =
            AccessTools.FieldRefAccess<GenericIntroDoer, bool>("m_isRunning");
        static readonly FieldInfo SkipDelayField = AccessTools.Field(typeof(GenericIntroDoer), "m_singleFrameSkipDelay");
        static readonly MethodInfo EndSequenceMethod = AccessTools.Method(typeof(GenericIntroDoer), "EndSequence");

        public static void Reset()
        {
            _introSince = _hostBossAt = _skippedAt = -1f;
            _forced = false;
        }

        /// <summary>Followers: the host announced the boss fight.</summary>
        public static void HostFighting()
        {
            // Only the first announcement is kept, and it is cleared only by Reset, not when an
            // intro ends.
            if (_hostBossAt < 0f) _hostBossAt = Time.realtimeSinceStartup;
        }

        public static void Tick()
        {
            if (!MatchState.Active || !MatchState.IsBossStage) return;
            // Real time keeps the watchdog counting even when game time is paused or slowed.
            float t = Time.realtimeSinceStartup;
            // No intro running: the intro and skip timers restart so the next intro gets a fresh
            // sequence of steps.
            if (!GameManager.IsBossIntro) { _introSince = -1f; _skippedAt = -1f; return; }
            if (_introSince < 0f) _introSince = t;
            bool stuck = t - _introSince > 20f;
            // Example: a follower whose host began fighting 5 s ago and whose own intro has run 5
            // s is longBehind; both waits must pass 4 s.
            bool longBehind = !Net.NetSession.IsAuthority && _hostBossAt > 0f && t - _hostBossAt > 4f
                              && t - _introSince > 4f;
            if (!stuck && !longBehind) return;

            if (_skippedAt < 0f)
            {
                _skippedAt = t;
                Skips++;
                Plugin.Log.LogWarning($"[boss intro] still running after {t - _introSince:0.0} s " +
                                      $"({(longBehind ? "the host is already fighting" : "too long")}): skipping it");
                Skip(end: false);
                return;
            }
            // Escalates once, 3 s after the skip, if the intro flag is still set.
            if (t - _skippedAt > 3f && !_forced)
            {
                _forced = true;
                Forced++;
                Plugin.Log.LogWarning("[boss intro] skipping didn't end it: ending it outright");
                Skip(end: true);
                return;
            }
            // From 6 s after the first skip this runs on every Tick until the intro flag reads
            // false.
            if (_forced && t - _skippedAt > 6f)
            {
                GameManager.IsBossIntro = false;
                foreach (var p in GameManager.Instance.AllPlayers)
                    if (p) p.ClearInputOverride("BossIntro");
                try
                {
                    GameUIRoot.Instance.ToggleLowerPanels(true, false, string.Empty);
                    GameUIRoot.Instance.ShowCoreUI(string.Empty);
                }
                catch { }
                Plugin.Log.LogWarning("[boss intro] cleared the intro flag by hand");
            }
        }

        static void Skip(bool end)
        {
            foreach (var d in Object.FindObjectsOfType<GenericIntroDoer>())
            {
                // Doers not running an intro are left alone.
                if (d == null || !RunningRef(d)) continue;
                try
                {
                    // If the skip field cannot be found, even the first step calls EndSequence.
                    if (!end && SkipDelayField != null) SkipDelayField.SetValue(d, Tribool.Ready);
                    else if (EndSequenceMethod != null) EndSequenceMethod.Invoke(d, new object[] { false });
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[boss intro] {e.Message}"); }
            }
        }
    }
}
