using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>The floor's own music for the ROUND, the shop theme for the SHOP. During a round the floor music
    /// controller is kept on its active sides: off them (intro, calm, a stale shop state) it goes back right away,
    /// on them it moves to another side at a paced interval.</summary>
    public static class Music
    {
        /// <summary>
        /// The timers use realtimeSinceStartup, so pacing is unaffected by time scale.
        /// </summary>
        private static float _nextSwap;     // pace active-side switches
        private static float _nextCheck;
        private static bool _shop;

        private static DungeonFloorMusicController Mc
        {
            get { return GameManager.HasInstance ? GameManager.Instance.DungeonMusicController : null; }
        }

        private static void State(DungeonFloorMusicController.DungeonMusicState st)
        {
            DungeonFloorMusicController mc = Mc;
            if (mc == null) return;
            try
            {
                // SwitchToState is invoked through reflection. A failure is logged rather than
                // thrown, so the caller carries on.
                AccessTools.Method(typeof(DungeonFloorMusicController), "SwitchToState", null, null)
                    .Invoke(mc, new object[] { st });
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[music] state " + st + ": " + e.Message); }
        }

        /// <summary>
        /// `not` is a state to move away from. Null lets the controller pick any active side.
        /// </summary>
        private static void Active(DungeonFloorMusicController.DungeonMusicState? not)
        {
            DungeonFloorMusicController mc = Mc;
            if (mc == null) return;
            try { mc.SwitchToActiveMusic(not); }
            catch (System.Exception e) { Plugin.Log.LogWarning("[music] active: " + e.Message); }
        }

        public static void RoundStart()
        {
            DungeonFloorMusicController mc = Mc;
            if (mc == null) return;
            _shop = false;
            try
            {
                mc.UpdateCoreMusicEvent();
                // The shop flag is cleared first so that Tick does not reopen the shop music
                // during the round.
                if (mc.MusicOverridden) mc.EndVictoryMusic();    // override was active - cancel it
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[music] round start: " + e.Message); }
            Active(null);
            // The next side change is spaced 40 to 55 seconds out.
            _nextSwap = Time.realtimeSinceStartup + Random.Range(40f, 55f);
            Plugin.Log.LogInfo("[music] round: " + mc.CurrentState);
        }

        public static void ShopOpen()
        {
            DungeonFloorMusicController mc = Mc;
            if (mc == null) return;
            _shop = true;
            try
            {
                if (mc.MusicOverridden) mc.EndVictoryMusic();
                mc.UpdateCoreMusicEvent();
            }
            catch { }
            State(DungeonFloorMusicController.DungeonMusicState.SHOP);
        }

        public static void Tick()
        {
            if (!MatchState.Active) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextCheck) return;
            // The music is checked at most once a second.
            _nextCheck = now + 1f;
            DungeonFloorMusicController mc = Mc;
            // While an override plays, Tick leaves the music alone.
            if (mc == null || mc.MusicOverridden) return;
            if (MatchState.Phase == Phase.Shop)
            {
                // This reapplies the shop theme if something else replaced it during the shop.
                if (!_shop || mc.CurrentState != DungeonFloorMusicController.DungeonMusicState.SHOP) ShopOpen();
            }
            else if (MatchState.Phase == Phase.Round && !MatchState.InLastRoom)
            {
                // This is reached only before the last-room mark. After it, Tick no longer touches
                // the round music.
                DungeonFloorMusicController.DungeonMusicState st = mc.CurrentState;
                // Off the active sides (calm, intro or a stale shop state): back to active music right away.
                if (st == DungeonFloorMusicController.DungeonMusicState.CALM
                    || st == DungeonFloorMusicController.DungeonMusicState.FLOOR_INTRO
                    || st == DungeonFloorMusicController.DungeonMusicState.SHOP)
                {
                    Active(null);
                    _nextSwap = now + Random.Range(40f, 55f);
                    return;
                }
                // On an active side: move to another one once the pace timer elapsed.
                if (now >= _nextSwap)
                {
                    // Passing the current state asks for a different active side.
                    Active(st);
                    _nextSwap = now + Random.Range(40f, 55f);
                }
            }
        }

        public static void Restore()
        {
            DungeonFloorMusicController mc = Mc;
            if (mc == null) return;
            try { mc.EndVictoryMusic(); } catch (System.Exception e) { Plugin.Log.LogWarning("[music] restore: " + e.Message); }
            // The victory override is always ended, but active music resumes only during a match.
            if (MatchState.Active) Active(null);
        }
    }
}
