using System;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Match;

namespace GungeonRounds.Arena
{
    // During a match every room on the floor is kept active and visible, and the minimap
    // shows the whole floor.
    public static class Visibility
    {
        /// <summary>
        /// Zero at first, so the first combat tick reveals at once, then once per real second.
        /// </summary>
        private static float _next;

        public static void Tick()
        {
            if (!MatchState.Active || !MatchState.InCombatPhase) return;
            if (Time.realtimeSinceStartup < _next) return;
            _next = Time.realtimeSinceStartup + 1f;
            RevealAll();
        }

        public static void RevealAll()
        {
            if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return;
            var p = GameManager.Instance.PrimaryPlayer;
            int n = 0;
            foreach (var r in GameManager.Instance.Dungeon.data.rooms)
            {
                if (r == null) continue;
                try
                {
                    // Forced active on every pass, even rooms already shown.
                    r.ForcedActiveState = true;
                    r.SetRoomActive(true);
                    // Only rooms not yet CURRENT get OnBecameVisible and are counted, so once all
                    // are shown a pass does no visibility work.
                    if (r.OverrideVisibility != RoomHandler.VisibilityStatus.CURRENT)
                    {
                        r.OverrideVisibility = RoomHandler.VisibilityStatus.CURRENT;
                        r.OnBecameVisible(p);
                        n++;
                    }
                }
                catch (Exception e)
                {
                    // Only the first few failures are logged.
                    if (_revealErrors++ < 5) Plugin.Log.LogWarning($"[visibility] {e.Message}");
                }
            }
            // The minimap reveal and the log run only when some room changed. A failed minimap
            // reveal is ignored.
            if (n > 0) { try { RevealMinimap(); } catch { } Plugin.Log.LogInfo($"[visibility] revealed {n} rooms"); }
        }

        // Minimap's own reveal of every room, let through the reveal patch below.
        public static void RevealMinimap()
        {
            if (!Minimap.HasInstance) return;
            // The finally clears the flag even if the reveal throws, so blocking resumes.
            _allowReveal = true;
            try { Minimap.Instance.RevealAllRooms(false); }
            finally { _allowReveal = false; }
        }

        /// <summary>
        /// Counts failures for the whole session and is never reset.
        /// </summary>
        private static int _revealErrors;
        private static bool _allowReveal;
        private static int _blockedReveals, _builds, _heldBuilds;
        private static float _lastBuild, _nextReport;

        // During a match rooms never become invisible again.
        [HarmonyPatch(typeof(RoomHandler), "OnBecameInvisible")]
        private static class RoomsNeverHide
        {
            /// <summary>
            /// Returning false skips the original during a match. Outside a match it runs as usual.
            /// </summary>
            private static bool Prefix() => !MatchState.Active;
        }

        // During a match any other single-room reveal only marks the room as revealed on the map.
        [HarmonyPatch(typeof(Minimap), "RevealMinimapRoom")]
        private static class MinimapRevealPatch
        {
            private static bool Prefix(RoomHandler revealedRoom)
            {
                if (!MatchState.Active || _allowReveal) return true;
                _blockedReveals++;
                // Only the map flag is set, and the original is skipped.
                if (revealedRoom != null) revealedRoom.RevealedOnMap = true;
                return false;
            }
        }

        // During a match the minimap tilemap is rebuilt at most once a second; a rebuild held
        // back stays pending for a later frame.
        [HarmonyPatch(typeof(Minimap), "LateUpdate")]
        private static class MinimapBuildPatch
        {
            /// <summary>
            /// The field is private, so it is reached by name.
            /// </summary>
            static readonly AccessTools.FieldRef<Minimap, bool> Dirty = AccessTools.FieldRefAccess<Minimap, bool>("m_shouldBuildTilemap");

            private static void Prefix(Minimap __instance, out bool __state)
            {
                __state = false;
                if (!MatchState.Active) return;
                ReportMinimap();
                // The report runs every frame during a match, before this check.
                if (!Dirty(__instance)) return;
                if (Time.realtimeSinceStartup - _lastBuild < 1f)
                {
                    // Clearing the flag makes the original skip the rebuild, and __state tells
                    // Postfix to set it back. For example, a request 0.4 s after the last build is
                    // held each frame until the second has passed.
                    Dirty(__instance) = false; __state = true; _heldBuilds++;
                    return;
                }
                _lastBuild = Time.realtimeSinceStartup; _builds++;
            }

            private static void Postfix(Minimap __instance, bool __state)
            {
                if (__state) Dirty(__instance) = true;
            }
        }

        private static void ReportMinimap()
        {
            // Reports come every 10 s and only while profiling is on. The counters reset after
            // each report.
            if (!Prof.On || Time.realtimeSinceStartup < _nextReport) return;
            _nextReport = Time.realtimeSinceStartup + 10f;
            if (_blockedReveals + _builds + _heldBuilds > 0)
                Plugin.Log.LogInfo($"[minimap] room reveals skipped {_blockedReveals}, remeshes {_builds}, held back {_heldBuilds}");
            _builds = _heldBuilds = _blockedReveals = 0;
        }
    }
}
