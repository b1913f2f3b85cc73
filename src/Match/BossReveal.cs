using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Dungeonator;
using Gungeon;
using Brave.BulletScript;

namespace GungeonRounds.Match
{
    // The bosses of the boss stage are ordinary enemies, and their intros do not always play out
    // on every PC: whatever they left behind (asleep, invisible, invulnerable, a black screen or a
    // locked player) is put right here.
    public static class BossReveal
    {
        private const float RevealAfterS = 2.5f;
        public static int Woken;
        private static int _blackChecks;

        /// <summary>
        /// Holds the instance ids of GenericIntroDoers whose EndSequence has run. These are never
        /// revealed or force-ended again.
        /// </summary>
        static readonly HashSet<int> _ended = new HashSet<int>();
        [HarmonyPatch(typeof(GenericIntroDoer), "EndSequence")]
        static class Ended
        {
            static void Postfix(GenericIntroDoer __instance)
            {
                if (__instance != null) _ended.Add(__instance.GetInstanceID());
            }
        }

        public static void Reset()
        {
            // Clearing _next lets the first tick of a new round run at once. The public counters
            // Woken, Revealed and ScreensRestored, and _blackChecks, are not cleared here.
            _ended.Clear(); _checked.Clear(); _seenAwake.Clear(); _woken.Clear(); _shielded.Clear();
            _next = 0;
        }
        static readonly HashSet<int> _checked = new HashSet<int>();

        static readonly AccessTools.FieldRef<BossCardUIController, bool> CardPlayingRef = AccessTools.FieldRefAccess<BossCardUIController, bool>("m_isPlaying");
        static readonly AccessTools.FieldRef<BossCardUIController, Pixelator_Simple> CardPixRef = AccessTools.FieldRefAccess<BossCardUIController, Pixelator_Simple>("m_pix");
        static readonly System.Reflection.MethodInfo CardVisibility = AccessTools.Method(typeof(BossCardUIController), "ToggleCoreVisiblity");

        static readonly AccessTools.FieldRef<GenericIntroDoer, bool> RunningRef = AccessTools.FieldRefAccess<GenericIntroDoer, bool>("m_isRunning");

        public static void Tick()
        {
            // Nothing runs before 2.5 s of the boss phase, or while Gungeon reports a boss intro
            // in progress.
            if (!MatchState.Active || MatchState.Phase != Phase.Boss || GameManager.IsBossIntro || MatchState.PhaseTimer < RevealAfterS) return;
            // Checks run once per second of unscaled time, so they keep their pace whatever
            // Time.timeScale is. The "checks" counted by _blackChecks and _shielded are these
            // one-second ticks.
            if (Time.unscaledTime < _next) return; _next = Time.unscaledTime + 1f;
            WakeDormant();
            RestoreScreen();
            ReleaseControls();

            // Intros are scanned, and bosses shown, only during the first minute of the phase.
            // Waking, screen and control repairs keep running after it.
            if (MatchState.PhaseTimer > 60f) return;

            foreach (var d in UnityEngine.Object.FindObjectsOfType<GenericIntroDoer>())
            {
                if (d == null) continue; int id = d.GetInstanceID(); if (_ended.Contains(id) || _checked.Contains(id)) continue;
                if (BossDeaths.IsLaterPhase(d.GetComponent<AIActor>())) continue;   // asleep on purpose
                bool running = false;
                // If the private field cannot be read, the intro is treated as not running.
                try { running = RunningRef(d); } catch { }
                // A running intro is trusted only until 8 s into the phase. After that it is
                // revealed even while still running.
                if (running && MatchState.PhaseTimer < 8f) continue;                // playing properly
                _checked.Add(id); Reveal(d);
            }
            // a still boss nobody can see, and nothing announced: whatever the cause, it has to be
            // hittable, and a frozen screen would be the worst of them.
            foreach (var b in BossStage.Bosses)
            {
                // The boss's instance id is negated so it can share _checked with the intro-doer
                // ids and still be told apart. Add returns false for an id already present, so
                // each boss is shown at most once.
                if (!b || !b.aiActor || b.IsDead || MatchState.PhaseTimer > 12f || !_checked.Add(-b.GetInstanceID())) continue;
                var a = b.aiActor; if (a.sprite == null || a.sprite.renderer == null || a.sprite.renderer.enabled) continue;
                try { a.ToggleRenderers(true); a.sprite.renderer.enabled = true; } catch { } Revealed++;
                Plugin.Log.LogWarning("[boss reveal] " + (a.ActorName ?? a.name) + " was still invisible: shown");
            }
        }

        // an owner's boss that never finished its intro stays asleep where it sits: a statue, unable to
        // move, its gun already counting down.  The intro is only something it should play once.
        static void WakeDormant()
        {
            foreach (var b in BossStage.Bosses)
            {
                if (!b || !b.aiActor || b.IsDead) continue;
                var a = b.aiActor; int id = a.GetInstanceID();
                StuckInvulnerable(b, a);
                bool hidden = a.sprite && a.sprite.renderer && !a.sprite.renderer.enabled;
                bool noBrain = a.State == AIActor.ActorState.Inactive || a.State == AIActor.ActorState.Awakening;
                bool noBody = a.specRigidbody && !a.specRigidbody.CollideWithOthers;
                // Any one of the four signs counts as asleep. Once a boss has passed this check
                // awake, it is never woken again, so a later deliberate sleep is respected.
                if (!noBrain && !a.IsGone && !noBody && !hidden) { _seenAwake.Add(id); continue; }
                // asleep for four seconds of boss, every one of its weapons already counting down:
                // an enemy the owner would have to stumble past by luck.  Its own intro never made
                // it awake on this PC, and there is no reason to expect it to now.
                if (_seenAwake.Contains(id) || _woken.Contains(id) || MatchState.PhaseTimer < 4f) continue;
                // _woken makes each boss's wake a one-time event, even if it falls asleep again.
                _woken.Add(id); Woken++;
                Plugin.Log.LogWarning(string.Format("[boss reveal] {0} still asleep 4 s into the fight (state {1}, gone {2}, colliding {3}, hidden {4}): woke it",
                    a.ActorName ?? a.name, a.State, a.IsGone, !noBody, hidden));
                Wake(a);
            }
        }

        // A boss that missed its cue keeps whatever shield the cue had put on; three checks in a row
        // and it is made hittable.  Only worth checking once its intro has played out, or a boss that
        // has not woken yet looks exactly the same thing.
        static readonly Dictionary<int, int> _shielded = new Dictionary<int, int>();
        static void StuckInvulnerable(HealthHaver h, AIActor a)
        {
            // Only bosses carrying a LichDeathController are checked.
            if (a.GetComponent<LichDeathController>() == null || MatchState.PhaseTimer < 6f) return;
            int id = a.GetInstanceID();
            // Any tick that finds the boss hittable resets the count. Three shielded ticks in a
            // row after 6 s, about three seconds of unbroken shield, are needed before it is
            // forced.
            if (!(h.PreventAllDamage || !h.IsVulnerable)) { _shielded[id] = 0; return; }
            int n; _shielded.TryGetValue(id, out n); _shielded[id] = ++n;
            if (n < 3) return;
            h.IsVulnerable = true; h.PreventAllDamage = false; _shielded[id] = 0;
            Plugin.Log.LogWarning("[boss reveal] the Lich was stuck invulnerable: made it hittable");
        }

        public static void Wake(AIActor a)
        {
            try
            {
                var go = a.gameObject;
                // without 'normal' the behaviour speculator never acts
                a.State = AIActor.ActorState.Normal;
                foreach (var b in go.GetComponentsInChildren<SpeculativeRigidbody>()) b.CollideWithOthers = true;
                foreach (var o in go.GetComponentsInChildren<AIActor>()) o.IsGone = false;
                if (a.knockbackDoer) a.knockbackDoer.SetImmobile(false, "awaken");
                if (a.healthHaver) a.healthHaver.IsVulnerable = true;
                if (a.behaviorSpeculator) a.behaviorSpeculator.enabled = true;
                if (a.aiAnimator) a.aiAnimator.enabled = true;
                if (a.spriteAnimator) a.spriteAnimator.enabled = true;
                if (a.renderer) a.renderer.enabled = true;
                a.ToggleRenderers(true);
                if (a.ShadowObject) { var ss = a.ShadowObject.GetComponent<tk2dBaseSprite>(); if (ss != null) ss.color = ss.color.WithAlpha(1f); }

                // and make sure its intro will never happen later, when it is already in its battle
                var g = go.GetComponent<GenericIntroDoer>(); var s = go.GetComponent<SpecificIntroDoer>();
                // EndIntro runs only when the generic doer's EndSequence has not already run for
                // this boss, so the intro is not ended a second time.
                if (s != null && (g == null || !_ended.Contains(g.GetInstanceID())))
                { try { s.EndIntro(); } catch { } }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[boss reveal] waking " + a.name + ": " + e.Message); }
        }

        // Gungeon locks a player while a boss plays its intro (SetInputOverride 'BossIntro'); only
        // their own intro would ever release it, and that never happens for the several copies
        // spawned here.
        static void ReleaseControls()
        {
            if (MatchState.PhaseTimer < 6f) return;
            bool released = false;
            foreach (var pc in GameManager.Instance.AllPlayers)
            {
                // Ghosts, players with no match entry and dead players are skipped.
                if (pc == null || pc.CurrentInputState == PlayerInputState.AllInput || pc.IsGhost) continue;
                var f = MatchState.ByPc(pc);
                if (f == null || f.Dead) continue;
                // a kill timeline's fall controller keeps its own override ("DraGunDeathController")
                // and must release here too
                pc.ClearInputOverride("BossIntro"); pc.ClearInputOverride("lich transition"); pc.ClearInputOverride("DraGunDeathController");
                // Released is set only when clearing these overrides leaves the player with full
                // input. An override under any other name keeps the player locked and is not
                // logged.
                released |= pc.CurrentInputState == PlayerInputState.AllInput;
            }
            if (SuperReaperController.PreventShooting) { SuperReaperController.PreventShooting = false; released = true; }
            if (released) Plugin.Log.LogWarning("[boss reveal] a gunslinger was still locked by Gungeon's boss intro: released");
        }

        public static int ScreensRestored;

        // The intro's black-and-letterbox screen can survive its own timeline: it is a full-screen
        // image and a manual control of the camera, and both are undone here.
        static void RestoreScreen()
        {
            bool did = false, seen = false;
            try
            {
                // the card's own full-screen black image
                foreach (var c in UnityEngine.Object.FindObjectsOfType<BossCardUIController>())
                {
                    if (!c) continue;
                    if (CardPlayingRef(c)) { c.BreakSequence(); did = true; }
                    var pix = CardPixRef(c); var mat = pix != null ? pix.RenderMaterial : null;
                    // An override colour with alpha above 0.5 counts as the screen still being
                    // blacked out.
                    if (mat == null || !mat.HasProperty("_OverrideColor") || mat.GetColor("_OverrideColor").a <= 0.5f) continue;
                    // The card's material is cleared only if it was already lit at the previous
                    // tick, a second earlier. A lit image seen for the first time is left for the
                    // card to finish on its own.
                    seen = true;
                    // left behind: a fallback finished the intro but not the card's own tidying-up
                    if (_blackChecks >= 1) { mat.SetColor("_OverrideColor", Color.clear); try { CardVisibility?.Invoke(c, new object[] { false }); } catch { } GameUIRoot.Instance.ToggleUICamera(true); GameUIRoot.Instance.ShowCoreUI(string.Empty); c.ToggleBoxing(false); did = true; }
                }
            }
            catch { }
            // lit through two checks: the card has had its own second to play out, so what is lit
            // now is the fallback's image
            _blackChecks = seen ? _blackChecks + 1 : 0;
            try
            {
                var cam = GameManager.Instance.MainCameraController;
                // The camera is left under manual control while Victory.On is set.
                if (cam && cam.ManualControl && !Victory.On)
                {
                    cam.SetManualControl(false, true);
                    cam.StartTrackingPlayer();
                    did = true;
                }
            }
            catch { }
            if (did)
            {
                ScreensRestored++;
                Plugin.Log.LogWarning("[boss reveal] the screen was still held by Gungeon's boss intro (black, letterboxed or camera locked): restored it");
            }
        }

        public static int Revealed;

        static readonly HashSet<int> _woken = new HashSet<int>();
        // an enemy that has been seen awake is left alone
        static readonly HashSet<int> _seenAwake = new HashSet<int>();
        static float _next;

        static void Reveal(GenericIntroDoer d)
        {
            var go = d.gameObject; string nm = go.name;
            try
            {
                var a = go.GetComponent<AIActor>();
                if (a && a.aiAnimator) a.aiAnimator.enabled = true;
                if (go.GetComponent<Renderer>()) go.GetComponent<Renderer>().enabled = true;
                var anim = go.GetComponent<tk2dSpriteAnimator>(); if (anim) anim.enabled = true;
                foreach (var b in go.GetComponentsInChildren<SpeculativeRigidbody>()) b.CollideWithOthers = true;
                foreach (var o in go.GetComponentsInChildren<AIActor>()) o.IsGone = false;
                var s = go.GetComponent<SpecificIntroDoer>();
                if (s != null) { try { s.EndIntro(); } catch (Exception e) { Plugin.Log.LogWarning("[boss reveal] " + nm + " intro end: " + e.Message); } }
                if (a)
                {
                    a.State = AIActor.ActorState.Normal;
                    if (a.healthHaver) a.healthHaver.IsVulnerable = true;
                    if (a.behaviorSpeculator) a.behaviorSpeculator.enabled = true;
                    // Renderers are forced on only for doers marked InvisibleBeforeIntroAnim. Wake
                    // turns them on unconditionally.
                    if (d.InvisibleBeforeIntroAnim) a.ToggleRenderers(true);
                    if (a.ShadowObject) { var ss = a.ShadowObject.GetComponent<tk2dBaseSprite>(); if (ss != null) ss.color = ss.color.WithAlpha(1f); }
                }
                Revealed++;
                Plugin.Log.LogWarning("[boss reveal] " + nm + "'s intro never finished on this PC: revealed it");
            }
            catch (Exception e) { Plugin.Log.LogWarning("[boss reveal] " + nm + ": " + e.Message); }
        }
    }
}
