using GungeonRounds.Fighters;
using GungeonRounds.Match;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx {
// Screenshake is optional and every source is bounded here.
// One shared energy budget: each shake SPENDS from it and the budget decays back, so a repeated
// trigger (barrage, barrel pile-up, stacked hit shakes) can no longer stack into nausea.
// Everything is scaled by the user's percentage setting (Plugin.ScreenShake).
public static class ShakeLimiter {
    /// <summary>
    /// Converts the percent setting to 0..1. Values above 100 cannot amplify shakes.
    /// </summary>
    public static float UserMult => Mathf.Clamp01(Plugin.ScreenShake.Value / 100f);

    // Shared shake budget. Energy is spent per shake and decays, so rapid repeats drain it
    // instead of stacking.
    const float Cap = 0.42f;
    const float DecayPerS = 1.4f;          // full capacity returns in ~0.3s
    static float _energy, _at;
    public static int Dropped, Trimmed;    // diagnostics: shakes killed / trimmed by the budget

    /// Accounts one shake. Returns the bounded magnitude (0 => skip the shake entirely).
    public static float Allow(float mag) {
        // Real time keeps the decay running while slow-mo changes the time scale.
        float now = Time.realtimeSinceStartup;
        // Linear decay since the last call, floored at 0.
        _energy = Mathf.Max(0f, _energy - (now - _at) * DecayPerS);
        _at = now;
        float want = mag * UserMult;
        // The budget scales with the setting. At 0% left is 0, so every shake is dropped.
        float left = Cap * UserMult - _energy;
        if (want <= 0.005f || left <= 0.02f) { Dropped++; return 0f; }
        // Example at 100%: energy 0.3 leaves 0.12, so a want of 0.2 is trimmed to 0.12.
        if (want > left) { Trimmed++; want = left; }
        _energy += want;
        return want;
    }

    // Shakes are only bounded while a match is running
    static bool Active => MatchState.Active;

    [HarmonyPatch(typeof(CameraController), "DoScreenShake",
        new System.Type[] { typeof(ScreenShakeSettings), typeof(Vector2?), typeof(bool) })]
    static class Settings {
        // Round-only, shared-budget, always bounded
        static bool Prefix(ref ScreenShakeSettings shakesettings) {
            // Outside a match the original runs untouched.
            if (!Active || shakesettings == null) return true;
            float mag = Allow(shakesettings.magnitude);
            if (mag <= 0f) return false;   // skip when muted or the shared budget is spent
            // Replaces the settings object rather than mutating the caller's. Copies vibrationType
            // and caps time at 0.3 and falloff at 0.35.
            shakesettings = new ScreenShakeSettings(mag, shakesettings.speed, Mathf.Min(shakesettings.time, 0.3f), Mathf.Min(shakesettings.falloff, 0.35f), shakesettings.direction) {
                vibrationType = shakesettings.vibrationType
            };
            return true;
        }
    }

    [HarmonyPatch(typeof(CameraController), "DoScreenShake",
        new System.Type[] { typeof(float), typeof(float), typeof(float), typeof(float), typeof(Vector2?) })]
    static class Plain {
        static bool Prefix(ref float magnitude, ref float time, ref float falloffTime) {
            if (!Active) return true;
            magnitude = Allow(magnitude); time = Mathf.Min(time, 0.3f); falloffTime = Mathf.Min(falloffTime, 0.35f);
            // Returning false skips the original shake.
            return magnitude > 0f;
        }
    }

    // Only the local player's gun shakes, at half strength; other players' gun shakes are skipped
    [HarmonyPatch(typeof(CameraController), "DoGunScreenShake")]
    static class Gun {
        static bool Prefix(ref ScreenShakeSettings shakesettings, PlayerController playerOwner) {
            if (!Active || shakesettings == null) return true;
            var me = MatchState.Local;
            // Also drops the shake when there is no local player.
            if (playerOwner == null || me == null || playerOwner != me.Pc) return false;
            float mag = Allow(shakesettings.magnitude * 0.5f);   // gun shake shares + feeds the budget
            if (mag <= 0f) return false;
            // Gun shakes get tighter caps: 0.15 for both time and falloff.
            shakesettings = new ScreenShakeSettings(mag, shakesettings.speed, Mathf.Min(shakesettings.time, 0.15f), Mathf.Min(shakesettings.falloff, 0.15f), shakesettings.direction) {
                vibrationType = shakesettings.vibrationType
            };
            return true;
        }
    }

    // Continuous shakes (boss phase, barrels): capped and scaled by the user setting
    [HarmonyPatch(typeof(CameraController), "DoContinuousScreenShake")]
    static class Continuous {
        /// <summary>
        /// Never skips the shake and never spends the budget. Magnitude is capped at 0.12, then
        /// scaled by the setting.
        /// </summary>
        static void Prefix(ref ScreenShakeSettings shakesettings) {
            if (!Active || shakesettings == null) return;
            shakesettings = new ScreenShakeSettings(
                Mathf.Min(shakesettings.magnitude, 0.12f) * UserMult, shakesettings.speed,
                shakesettings.time, shakesettings.falloff, shakesettings.direction
            ) { vibrationType = shakesettings.vibrationType };
        }
    }
}
}
