using Dungeonator;
using GungeonRounds.Match;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>Blank-like effects erase bullets through SilencerInstance.DestroyBulletsInRange.<br></br>
    /// While a match is active and no ceasefire is on, that erase is skipped and the bullets stay.</summary>
    public static class NoGunBlanks
    {
        /// <summary>
        /// Count of skipped erases.
        /// </summary>
        public static int Blocked;

        [HarmonyPatch(typeof(SilencerInstance), nameof(SilencerInstance.DestroyBulletsInRange))]
        private static class NoErase
        {
            private static bool Prefix()
            {
                // Outside a match or during a ceasefire, blanks erase bullets as usual.
                if (!MatchState.Active || Ceasefire.On) return true;
                // Logs the first skip and every 50th; the count shown already includes this one.
                if ((Blocked++) % 50 == 0) Plugin.Log.LogInfo($"[no gun blanks] a blank-like effect tried to erase bullets: kept ({Blocked} so far)");
                // Returning false skips DestroyBulletsInRange.
                return false;
            }
        }

    }
}
