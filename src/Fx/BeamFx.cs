/*
 * Tags each beam with the fighter who fired it. During each beam frame update, it points the
 * shared FighterHealth.CurrentProjectile at that beam's projectile, so damage dealt then can be
 * traced to the fighter. The prefix saves the previous value and the finalizer restores it.
 * Non-reflected beams that are firing also get the fighter's wave effect from their gun build.
 */
using System;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx
{
    public static class BeamFx
    {
        public static void OnBeam(Fighter f, BeamController beam, bool reflected = false)
        {
            // The counter rises before the null checks, so rejected calls are counted too.
            GungeonRounds.Net.GunAudit.BeamCount++;
            // A beam that already has a BeamTag was set up before, so a repeat call changes
            // nothing.
            if (f == null || beam == null || beam.GetComponent<BeamTag>() != null) return;
            beam.gameObject.AddComponent<BeamTag>().Init(f, beam, reflected);
        }

        [HarmonyPatch(typeof(BasicBeamController), "FrameUpdate")]
        private static class BeamDamageCtx
        {
            private static void Prefix(BasicBeamController __instance, out Projectile __state)
            {
                Hang.At = "BeamFx.FrameUpdate";
                // The prior value is kept in __state so the Finalizer can put it back.
                __state = FighterHealth.CurrentProjectile;
                try
                {
                    var player = __instance != null ? __instance.Owner as PlayerController : null;
                    var f = player != null ? Match.MatchState.ByPc(player) : null;
                    if (f == null || __instance.projectile == null) return;
                    FighterHealth.CurrentProjectile = __instance.projectile;
                    var tag = __instance.GetComponent<BeamTag>();
                    bool reflected = __instance.IsReflectedBeam;
                    if (tag == null)
                    {
                        OnBeam(f, __instance, reflected);
                        tag = __instance.GetComponent<BeamTag>();
                    }
                    else if (tag.F == null)
                    {
                        // A tag with no fighter is set up again as reflected, whatever
                        // IsReflectedBeam says.
                        tag.Init(f, __instance, true);
                    }
                    if (tag != null && !tag.Reflected && __instance.State == BasicBeamController.BeamState.Firing)
                    {
                        var gb = Shop.GunBuild.For(f);
                        // A Wave of zero or less adds no wave.
                        if (gb.Wave > 0f) tag.ApplyWave(__instance, gb.Wave);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Runs whether or not FrameUpdate threw, and returning __exception passes any
            /// exception on unchanged.
            /// </summary>
            private static Exception Finalizer(Exception __exception, Projectile __state)
            {
                FighterHealth.CurrentProjectile = __state;
                return __exception;
            }
        }
    }
}
