/*
 * Harmony prefixes that, while a match is active, keep Gungeon's boss endings out of play; outside
 * a match each prefix returns true and the game runs as usual. The Door Lord's intro is skipped.
 * The Lich's death handler is replaced by the LichDies coroutine, which plays the death animation
 * and completes the death without the game's follow-up. The Megalich and Infinilich death handlers
 * and the credits sequence are skipped. The end-of-run book is kept closed for deaths and wins.
 * Returning false from a Harmony prefix skips the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>Keeps Gungeon's boss endings, credits and end-of-run book out of a match.</summary>
    public static class BossDeaths
    {
        /// <summary>True for the Megalich, the Infinilich and the Door Lord.</summary>
        public static bool IsLaterPhase(AIActor a)
        {
            // Identified by the death or intro component on the actor rather than by name; a null
            // actor gives false.
            return a != null && (a.GetComponent<MegalichDeathController>() != null
                                 || a.GetComponent<InfinilichDeathController>() != null
                                 || a.GetComponent<BossDoorMimicIntroDoer>() != null);
        }

        /// <summary>Lets the Lich's death animation play out (6 s at most) while its shadow fades, then
        /// hides it and completes its death.</summary>
        static System.Collections.IEnumerator LichDies(LichDeathController c)
        {
            var actor = c.aiActor;
            var h = c.healthHaver;
            // The shadow sprite is looked up once so its alpha can follow the animation.
            tk2dBaseSprite shadow = (actor && actor.ShadowObject) ? actor.ShadowObject.GetComponent<tk2dBaseSprite>() : null;
            float waited = 0f;
            // Waits while the death clip plays, stopping early if the controller or animator is
            // destroyed, or once 6 s of BraveTime delta have been summed.
            while (c && c.aiAnimator && c.aiAnimator.IsPlaying("death") && waited < 6f)
            {
                // Alpha is one minus clip progress: halfway through the clip the shadow is at 0.5.
                if (shadow != null) shadow.color = shadow.color.WithAlpha(1 - c.aiAnimator.CurrentClipProgress);
                waited += BraveTime.DeltaTime;
                yield return null;
            }
            // The controller may be gone after the wait, in which case nothing is left to finish.
            if (!c) yield break;
            try
            {
                if (c.renderer) c.renderer.enabled = false;
                if (shadow != null) shadow.color = shadow.color.WithAlpha(0f);
                if (actor) actor.StealthDeath = true;
                if (h)
                {
                    // Cleared before completing the death so the health component is not flagged
                    // to persist through it.
                    h.persistsOnDeath = false;
                    h.DeathAnimationComplete(null, null);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[boss] Lich death: {e.Message}");
                // If finishing the death throws, the Lich's object is destroyed outright instead.
                if (c) Object.Destroy(c.gameObject);
            }
        }

        [HarmonyPatch(typeof(GenericIntroDoer), "TriggerSequence")]
        static class NoDoorLord
        {
            /// <summary>Skips the Door Lord's intro sequence in a match.</summary>
            static bool Prefix(GenericIntroDoer __instance)
            {
                // Only an intro doer that also carries the Door Lord component is blocked; other
                // boss intros run normally.
                if (MatchState.Active && __instance != null && __instance.GetComponent<BossDoorMimicIntroDoer>() != null)
                {
                    Plugin.Log.LogWarning("[boss] the Door Lord tried to start its intro: skipped in a match");
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(LichDeathController), "OnBossDeath")]
        static class LichDeath
        {
            static bool Prefix(LichDeathController __instance)
            {
                if (!MatchState.Active || __instance == null) return true;
                // The death clip is started here because the original handler is skipped; a
                // failure still lets the coroutine run its completion steps.
                try { __instance.aiAnimator.PlayUntilCancelled("death", true); } catch { }
                // Run on the GameManager instance rather than on the Lich so the coroutine does
                // not depend on the controller's own object staying enabled.
                GameManager.Instance.StartCoroutine(LichDies(__instance));
                Plugin.Log.LogInfo("[boss] the Lich fell: no hell drag or Megalich in a match");
                return false;
            }
        }

        [HarmonyPatch(typeof(MegalichDeathController), "OnBossDeath")]
        static class MegalichDeath
        {
            static bool Prefix()
            {
                if (!MatchState.Active) return true;
                Plugin.Log.LogWarning("[boss] the Megalich died mid-match: Gungeon's ending skipped");
                return false;
            }
        }

        [HarmonyPatch(typeof(InfinilichDeathController), "OnBossDeath")]
        static class InfinilichDeath
        {
            static bool Prefix()
            {
                if (!MatchState.Active) return true;
                Plugin.Log.LogWarning("[boss] the Infinilich died mid-match: Gungeon's ending skipped");
                return false;
            }
        }

        [HarmonyPatch(typeof(TimeTubeCreditsController), "HandleTimeTubeCredits")]
        static class NoCredits
        {
            static bool Prefix(ref System.Collections.IEnumerator __result)
            {
                if (!MatchState.Active) return true;
                Plugin.Log.LogWarning("[boss] Gungeon tried to roll its credits mid-match: skipped");
                // The original returns a coroutine, so the caller gets an empty one that ends at
                // once instead of the credits.
                __result = Nothing();
                return false;
            }
        }

        static System.Collections.IEnumerator Nothing()
        {
            yield break;
        }

        [HarmonyPatch(typeof(AmmonomiconController), "OpenAmmonomicon")]
        static class NoEndOfRunBook
        {
            /// <summary>Death or win: no end-of-run book in a match. Any other call still gets its book.</summary>
            static bool Prefix(bool isDeath, bool isVictory)
            {
                // Both flags false means some other opening, which is left alone.
                if (MatchState.Active && (isDeath || isVictory))
                {
                    Plugin.Log.LogWarning("[boss] Gungeon tried to open its end-of-run book mid-match: kept closed");
                    return false;
                }
                return true;
            }
        }
    }
}
