/*
 * Plays the mod's sound effects and music through the Wwise engine's AkSoundEngine.PostEvent, with
 * one public method per named event. Every cue goes through Play, which picks the object the event
 * is posted on: the caller's object, else the primary player, else the game manager's object. When
 * no object is given and there is no GameManager, nothing plays. Music changes only the first
 * fallback, so music lands on the game manager's object before the player. The quake rumble is the
 * only shared state: QuakeLoop and QuakeStop flip _quake and own _quakeSrc. Tick must run every
 * frame to keep that source on the player and to rebuild it after a level load, and CutAll stops
 * the rumble before a level change.
 */
using UnityEngine;

namespace GungeonRounds
{
    /// <summary>
    /// The mod's sound cues. Each one posts its own event to the game's sound engine, from the
    /// object that makes the sound, or from the local player when none is given (the game
    /// manager's object before there is a player). Music cues play from the game manager's object,
    /// where the floor music lives.
    /// </summary>
    public static class Sfx
    {
        /// <summary>The quake loop's source. Tick keeps it on the player while the loop runs.</summary>
        private static GameObject _quakeSrc;
        /// <summary>
        /// True from QuakeLoop until QuakeStop. Tick rebuilds a lost source only while this is set,
        /// and QuakeStop posts its stop event only once per run of the loop.
        /// </summary>
        private static bool _quake;

        /// <summary>
        /// Null when no GameManager exists yet. Music's fallback then becomes null, and Play goes
        /// on to try Player.
        /// </summary>
        private static GameObject Gm => GameManager.HasInstance ? GameManager.Instance.gameObject : null;

        private static GameObject Player
        {
            get
            {
                // Without a GameManager there is neither a player nor a fallback object, so Play
                // drops the cue.
                if (!GameManager.HasInstance) return null;
                var p = GameManager.Instance.PrimaryPlayer;
                // Unity's bool conversion treats a destroyed player like a missing one, so both
                // fall back to the game manager's object.
                return p ? p.gameObject : GameManager.Instance.gameObject;
            }
        }

        /// <summary>
        /// A failure is swallowed, so a sound can never abort the code that plays it.
        /// </summary>
        private static void Play(string evt, GameObject src)
        {
            // GameObject's == is Unity's overloaded operator, so a destroyed source counts as null
            // here too and the cue moves to the player.
            if (src == null) src = Player;
            if (src == null) return;
            // AkSoundEngine resolves the event by its name string. The object only decides which
            // game object the sound is attached to.
            try { AkSoundEngine.PostEvent(evt, src); }
            catch { }
        }

        /// <summary>
        /// ?? does not use Unity's overloaded null check. So a destroyed but non-null src is passed
        /// on as it is, and Play's == check then sends it to Player rather than to Gm.
        /// </summary>
        private static void Music(string evt, GameObject src) { Play(evt, src ?? Gm); }

        // ---- menus and shop ----
        public static void UiMove(GameObject src = null) { Play("Play_UI_Move", src); }
        public static void UiBack(GameObject src = null) { Play("Play_UI_Back", src); }
        public static void ShopOpen(GameObject src = null) { Play("Play_UI_ShopOpen", src); }
        public static void Buy(GameObject src = null) { Play("Play_UI_Buy", src); }
        public static void BuyFail(GameObject src = null) { Play("Play_UI_BuyFail", src); }
        public static void Reroll(GameObject src = null) { Play("Play_UI_Reroll", src); }
        public static void Ready(GameObject src = null) { Play("Play_UI_Ready", src); }
        public static void TabPut(GameObject src = null) { Play("Play_UI_TabPut", src); }
        public static void Payout(GameObject src = null) { Play("Play_UI_Payout", src); }
        public static void LeverPull(GameObject src = null) { Play("Play_UI_LeverPull", src); }
        public static void SlotSpin(GameObject src = null) { Play("Play_UI_SlotSpin", src); }
        public static void SlotStop(GameObject src = null) { Play("Play_UI_SlotStop", src); }
        public static void Jackpot(GameObject src = null) { Play("Play_UI_Jackpot", src); }
        public static void Synergy(GameObject src = null) { Play("Play_UI_Synergy", src); }
        public static void RelicGet(GameObject src = null) { Play("Play_UI_RelicGet", src); }
        public static void KeysRefill(GameObject src = null) { Play("Play_UI_KeysRefill", src); }
        public static void MoneySmall(GameObject src = null) { Play("Play_UI_MoneySmall", src); }
        public static void MoneyLarge(GameObject src = null) { Play("Play_UI_MoneyLarge", src); }
        public static void MoneyLost(GameObject src = null) { Play("Play_UI_MoneyLost", src); }
        public static void BountyClaimed(GameObject src = null) { Play("Play_UI_BountyClaimed", src); }
        public static void HitConfirm(GameObject src = null) { Play("Play_UI_HitConfirm", src); }
        public static void CritHit(GameObject src = null) { Play("Play_UI_CritHit", src); }
        public static void KillConfirm(GameObject src = null) { Play("Play_UI_KillConfirm", src); }

        // ---- the match's calls ----
        public static void CountdownTick(GameObject src = null) { Play("Play_MATCH_CountdownTick", src); }
        public static void RoundStart(GameObject src = null) { Play("Play_MATCH_RoundStart", src); }
        public static void RoundWin(GameObject src = null) { Play("Play_MATCH_RoundWin", src); }
        public static void MatchOver(GameObject src = null) { Play("Play_MATCH_MatchOver", src); }
        public static void BossClear(GameObject src = null) { Play("Play_MATCH_BossClear", src); }
        public static void Eliminated(GameObject src = null) { Play("Play_MATCH_Eliminated", src); }
        public static void Overtime(GameObject src = null) { Play("Play_MATCH_Overtime", src); }
        public static void LastRoom(GameObject src = null) { Play("Play_MATCH_LastRoom", src); }
        public static void DuelWarningTick(GameObject src = null) { Play("Play_MATCH_DuelWarningTick", src); }
        public static void DuelStart(GameObject src = null) { Play("Play_MATCH_DuelStart", src); }
        public static void ShowdownWhistle(GameObject src = null) { Play("Play_MATCH_ShowdownWhistle", src); }
        public static void ShowdownBell(GameObject src = null) { Play("Play_MATCH_ShowdownBell", src); }
        public static void DrawShot(GameObject src = null) { Play("Play_MATCH_DrawShot", src); }

        // ---- music ----
        public static void ShowdownMusic(GameObject src = null) { Music("Play_MUS_Showdown", src); }
        public static void DuelMusic(GameObject src = null) { Music("Play_MUS_Duel", src); }
        /// <summary>Ends the showdown's own music and sting.</summary>
        public static void StopStage(GameObject src = null) { Music("Stop_MUS_Showdown", src); }
        /// <summary>
        /// Goes through Music like the play cues, so by default the stop is posted on the same game
        /// manager's object the music was started on.
        /// </summary>
        public static void MusicStop(GameObject src = null) { Music("Stop_MUS_All", src); }

        // ---- fighters ----
        public static void Hurt(GameObject src = null) { Play("Play_CHR_Hurt", src); }
        public static void HeavyHurt(GameObject src = null) { Play("Play_CHR_HeavyHurt", src); }
        public static void Death(GameObject src = null) { Play("Play_CHR_Death", src); }
        public static void Respawn(GameObject src = null) { Play("Play_CHR_Respawn", src); }
        public static void Fall(GameObject src = null) { Play("Play_CHR_Fall", src); }
        public static void WingFlap(GameObject src = null) { Play("Play_CHR_WingFlap", src); }
        public static void QuickReload(GameObject src = null) { Play("Play_CHR_QuickReload", src); }
        public static void GhostPhase(GameObject src = null) { Play("Play_CHR_GhostPhase", src); }
        public static void SecondWind(GameObject src = null) { Play("Play_CHR_SecondWind", src); }
        public static void Ascend(GameObject src = null) { Play("Play_CHR_Ascend", src); }
        public static void BlankDash(GameObject src = null) { Play("Play_CHR_BlankDash", src); }
        public static void Blink(GameObject src = null) { Play("Play_CHR_Blink", src); }
        public static void JetStart(GameObject src = null) { Play("Play_CHR_JetStart", src); }
        public static void ShieldUp(GameObject src = null) { Play("Play_CHR_ShieldUp", src); }
        public static void ShieldBlock(GameObject src = null) { Play("Play_CHR_ShieldBlock", src); }
        public static void ShieldEnd(GameObject src = null) { Play("Play_CHR_ShieldEnd", src); }

        // ---- hits, statuses and relics ----
        public static void KillBlast(GameObject src = null) { Play("Play_FX_KillBlast", src); }
        public static void ChainZap(GameObject src = null) { Play("Play_FX_ChainZap", src); }
        public static void ShockDischarge(GameObject src = null) { Play("Play_FX_ShockDischarge", src); }
        public static void BurnIgnite(GameObject src = null) { Play("Play_FX_BurnIgnite", src); }
        public static void ToxinHit(GameObject src = null) { Play("Play_FX_ToxinHit", src); }
        public static void Freeze(GameObject src = null) { Play("Play_FX_Freeze", src); }
        public static void BeeSting(GameObject src = null) { Play("Play_FX_BeeSting", src); }
        public static void StandPunch(GameObject src = null) { Play("Play_FX_StandPunch", src); }
        public static void PhoenixRise(GameObject src = null) { Play("Play_FX_PhoenixRise", src); }
        public static void GuonBlock(GameObject src = null) { Play("Play_FX_GuonBlock", src); }
        public static void RelicReveal(GameObject src = null) { Play("Play_FX_RelicReveal", src); }

        // ---- the arena ----
        public static void EnemySpawnWarn(GameObject src = null) { Play("Play_OBJ_EnemySpawnWarn", src); }
        public static void EnemySpawn(GameObject src = null) { Play("Play_OBJ_EnemySpawn", src); }
        public static void CoinDrop(GameObject src = null) { Play("Play_OBJ_CoinDrop", src); }
        public static void CoinPickup(GameObject src = null) { Play("Play_OBJ_CoinPickup", src); }
        public static void ChestSpawn(GameObject src = null) { Play("Play_OBJ_ChestSpawn", src); }
        public static void ChestOpen(GameObject src = null) { Play("Play_OBJ_ChestOpen", src); }
        public static void ChestNoKey(GameObject src = null) { Play("Play_OBJ_ChestNoKey", src); }
        public static void KeyUse(GameObject src = null) { Play("Play_OBJ_KeyUse", src); }
        public static void CrumbleWarn(GameObject src = null) { Play("Play_OBJ_CrumbleWarn", src); }
        public static void CrumbleFall(GameObject src = null) { Play("Play_OBJ_CrumbleFall", src); }

        /// <summary>The final duel's rumble, looping on its own source until QuakeStop.</summary>
        public static void QuakeLoop()
        {
            // Set before anything else, so that Tick keeps the loop alive even if the source is
            // lost before the event is posted.
            _quake = true;
            // A destroyed source also compares equal to null here, so after a level load this
            // makes a fresh object instead of reusing the dead one.
            if (_quakeSrc == null) _quakeSrc = new GameObject("GR_QuakeSfx");
            // The source moves onto the player before the event is posted, so the loop starts at
            // the player's position and not at the world origin.
            Follow();
            Play("Play_ENV_QuakeLoop", _quakeSrc);
        }

        public static void QuakeStop()
        {
            // Returns early when the loop is not running, so CutAll can call this at any time
            // without posting a stray stop event.
            if (!_quake) return;
            _quake = false;
            // When the source was already destroyed, no stop is posted; that object's sounds went
            // with it.
            if (_quakeSrc != null) Play("Stop_ENV_QuakeLoop", _quakeSrc);
        }

        /// <summary>Stops the mod's own loop, and whatever was posted on the player, before the next level.</summary>
        public static void CutAll()
        {
            // This must come first: clearing _quake keeps Tick from rebuilding the loop on a new
            // source after the next level loads.
            QuakeStop();
            // The null source sends this to the local player or the game manager's object, so it
            // reaches what cues posted without a source started, not sounds posted on other
            // objects.
            Play("Stop_SFX_All", null);
        }

        /// <summary>
        /// Every frame of a match: the quake loop's source follows the player, so the rumble
        /// never fades with distance. A level load destroys the source; the loop then starts
        /// again on a new one.
        /// </summary>
        public static void Tick()
        {
            // Costs only this check on frames without a rumble.
            if (!_quake) return;
            // A lost source while _quake is still set is rebuilt by QuakeLoop, which already moves
            // it to the player, so Follow is skipped this frame.
            if (_quakeSrc == null) { QuakeLoop(); return; }
            Follow();
        }

        private static void Follow()
        {
            // Before there is a player this is the game manager's object, so the rumble source
            // moves to that object instead.
            GameObject p = Player;
            // Without a GameManager, the source stays where it last was.
            if (p != null) _quakeSrc.transform.position = p.transform.position;
        }
    }
}
