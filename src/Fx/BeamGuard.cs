using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx
{
    // A tiled beam can report a negative mesh size; clamp it to an empty mesh
    // and reset a negative beam distance on the same instance.
    public static class BeamGuard
    {
        public static int Fixed;

        private static readonly HarmonyLib.AccessTools.FieldRef<BasicBeamController, float> DistanceRef =
            HarmonyLib.AccessTools.FieldRefAccess<BasicBeamController, float>("m_currentBeamDistance");

        [HarmonyPatch(typeof(BasicBeamController), "GetTiledSpriteGeomDesc")]
        private static class GeomDesc
        {
            private static void Postfix(BasicBeamController __instance, ref int numVertices, ref int numIndices)
            {
                if (numVertices >= 0 && numIndices >= 0) return;
                numVertices = 0;
                numIndices = 0;
                // Post-increment logs on the 1st, 201st, 401st fix, and the message shows the
                // updated total, e.g. 1, then 201.
                if (Fixed++ % 200 == 0)
                    Plugin.Log.LogWarning("[beam] negative beam mesh size on "
                        + (__instance ? __instance.name : "?") + ": clamped (" + Fixed + " so far)");
                // The field ref writes straight into the beam's private distance field.
                try { if (__instance && DistanceRef.Invoke(__instance) < 0f) DistanceRef.Invoke(__instance) = 0f; }
                catch { }
            }
        }
    }
}
