/*
 * Leaves breadcrumbs for the hang watch by patching a fixed set of game methods with Harmony: each
 * prefix writes a label into Hang.At before the method runs, and each postfix records that it
 * returned. The busier per-frame methods pair the prefix and postfix through Harmony's __state,
 * which carries a value from Prof.S to Prof.Ms when profiling was on at the prefix. The other
 * methods are not timed; their postfix only rewrites Hang.At with a "done" label. The patch on
 * Gun.ShootSingleProjectile also counts calls per frame and stops runaway firing loops.
 */
using HarmonyLib;
using System;

namespace GungeonRounds
{
    /// <summary>
    /// What the game was in when the hang watch caught it.  A Prefix writes where it is, a Postfix writes
    /// what just finished (and its time, when profiling is on), and a string write per call is the whole cost.
    /// </summary>
    internal static class GameCrumbs
    {
        [HarmonyPatch(typeof(PhysicsEngine), "LateUpdate")]
        static class Physics
        {
            /// <summary>
            /// __state is 0 when profiling is off, and the postfix decides from that captured value
            /// rather than asking Prof.On again, so a call whose prefix ran with profiling off is
            /// never timed.
            /// </summary>
            static void Prefix(out long __state) { Hang.At = "G.Physics"; __state = Prof.On ? Prof.S : 0; }
            /// <summary>
            /// This writes Done, not At, so At still names this method after it returns. A stall
            /// between methods then reads "in: G.Physics - last finished job: G.Physics".
            /// </summary>
            static void Postfix(long __state) { Hang.Done = "G.Physics"; if (__state != 0) Prof.Ms("G.Physics", __state); }
        }
        [HarmonyPatch(typeof(Projectile), "Update")]
        static class Bullets
        {
            static void Prefix(out long __state) { Hang.At = "G.Projectile"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Projectile"; if (__state != 0) Prof.Ms("G.Projectile", __state); }
        }
        [HarmonyPatch(typeof(BasicBeamController), "Update")]
        static class Beams
        {
            static void Prefix(out long __state) { Hang.At = "G.Beam"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Beam"; if (__state != 0) Prof.Ms("G.Beam", __state); }
        }
        [HarmonyPatch(typeof(Gun), "Update")]
        static class Guns
        {
            static void Prefix(out long __state) { Hang.At = "G.Gun"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Gun"; if (__state != 0) Prof.Ms("G.Gun", __state); }
        }
        [HarmonyPatch(typeof(PlayerController), "Update")]
        static class Players
        {
            static void Prefix(out long __state) { Hang.At = "G.Player"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Player"; if (__state != 0) Prof.Ms("G.Player", __state); }
        }
        [HarmonyPatch(typeof(PlayerController), "LateUpdate")]
        static class PlayersLate
        {
            static void Prefix(out long __state) { Hang.At = "G.PlayerLate"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.PlayerLate"; if (__state != 0) Prof.Ms("G.PlayerLate", __state); }
        }
        [HarmonyPatch(typeof(GunInventory), "FrameUpdate")]
        static class Inventory
        {
            /// <summary>
            /// The untimed crumbs leave Hang.Done alone and move At to a "done" label instead. A
            /// stall report therefore tells whether the stall came during the method or after it
            /// returned, while Done keeps the last timed method.
            /// </summary>
            static void Prefix() { Hang.At = "G.Inventory"; }
            static void Postfix() { Hang.At = "G.Inventory done"; }
        }
        [HarmonyPatch(typeof(PlayerController), "HandlePlayerInput")]
        static class Input
        {
            static void Prefix() { Hang.At = "G.HandlePlayerInput"; }
            static void Postfix() { Hang.At = "G.HandlePlayerInput done"; }
        }
        [HarmonyPatch(typeof(Gun), "Attack")]
        static class GunAttack
        {
            static void Prefix() { Hang.At = "G.Gun.Attack"; }
            static void Postfix() { Hang.At = "G.Gun.Attack done"; }
        }
        [HarmonyPatch(typeof(Gun), "ShootSingleProjectile")]
        static class GunShoot
        {
            // Counts the shots of one frame and STOPS a loop that goes on far past anything a real gun can
            // do - a volley is a handful of modules, not hundreds - so the game only loses a shot if its
            // state is already broken.
            static int _frame, _count, _logged;
            static void Prefix(Gun __instance)
            {
                Hang.At = "G.Gun.ShootSingleProjectile";
                int fr = UnityEngine.Time.frameCount;
                // Time.frameCount changes once per frame, so the count starts over at the first
                // shot of each new frame. The fields are static, so all guns share one count.
                if (fr != _frame) { _frame = fr; _count = 0; }
                // Example: 600 calls in one frame pass. The 601st and every later call in that
                // same frame throw until frameCount moves on.
                if (++_count > 600)
                {
                    // _logged is never reset, so only the first three stopped calls of the whole
                    // session are logged; later ones still throw, but silently.
                    if (_logged++ < 3)
                    {
                        string who = __instance != null && __instance.CurrentOwner != null ? __instance.CurrentOwner.name : "?";
                        // -1 marks a gun that is null or has no Volley, which keeps it apart from
                        // a volley of zero modules.
                        int vm = __instance != null && __instance.Volley != null ? __instance.Volley.projectiles.Count : -1;
                        Plugin.Log.LogWarning("[hang] broke a firing loop: " + (__instance != null ? __instance.name : "?")
                            + " (" + who + ") fired 600+ modules in one frame (volley " + vm + " modules)");
                    }
                    // Throwing from the prefix keeps the original method from running and passes
                    // the exception up to whatever code called ShootSingleProjectile.
                    throw new InvalidOperationException("GR: firing loop stopped");
                }
            }
            /// <summary>
            /// This postfix is not reached when the prefix throws, so At keeps the
            /// ShootSingleProjectile label for a stopped call.
            /// </summary>
            static void Postfix() { Hang.At = "G.Gun.ShootSingleProjectile done"; }
        }
        [HarmonyPatch(typeof(Gun), "ContinueAttack")]
        static class GunContinue
        {
            static void Prefix() { Hang.At = "G.Gun.ContinueAttack"; }
            static void Postfix() { Hang.At = "G.Gun.ContinueAttack done"; }
        }
        [HarmonyPatch(typeof(PlayerController), "HandleContinueDodgeRoll")]
        static class Dodge
        {
            static void Prefix() { Hang.At = "G.DodgeRoll"; }
            static void Postfix() { Hang.At = "G.DodgeRoll done"; }
        }
        [HarmonyPatch(typeof(PlayerController), "HandleRoomProcessing")]
        static class Rooms
        {
            static void Prefix() { Hang.At = "G.RoomProcessing"; }
            static void Postfix() { Hang.At = "G.RoomProcessing done"; }
        }
        [HarmonyPatch(typeof(Dungeonator.RoomHandler), "PlayerEnter")]
        static class RoomEnter
        {
            static void Prefix() { Hang.At = "G.RoomEnter"; }
            static void Postfix() { Hang.At = "G.RoomEnter done"; }
        }
        [HarmonyPatch(typeof(GameActor), "HandlePitChecks")]
        static class Pits
        {
            static void Prefix() { Hang.At = "G.PitChecks"; }
            static void Postfix() { Hang.At = "G.PitChecks done"; }
        }
        [HarmonyPatch(typeof(PlayerStats), "RecalculateStatsInternal")]
        static class Stats
        {
            static void Prefix() { Hang.At = "G.RecalculateStats"; }
            static void Postfix() { Hang.At = "G.RecalculateStats done"; }
        }
        [HarmonyPatch(typeof(GameActor), "Update")]
        static class Actor
        {
            static void Prefix() { Hang.At = "G.GameActor"; }
            static void Postfix() { Hang.At = "G.GameActor done"; }
        }
        [HarmonyPatch(typeof(AIActor), "Update")]
        static class Enemies
        {
            static void Prefix(out long __state) { Hang.At = "G.Enemy"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Enemy"; if (__state != 0) Prof.Ms("G.Enemy", __state); }
        }
        [HarmonyPatch(typeof(GameManager), "Update")]
        static class Game
        {
            static void Prefix(out long __state) { Hang.At = "G.GameManager"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.GameManager"; if (__state != 0) Prof.Ms("G.GameManager", __state); }
        }
        [HarmonyPatch(typeof(DeadlyDeadlyGoopManager), "LateUpdate")]
        static class Goop
        {
            static void Prefix(out long __state) { Hang.At = "G.Goop"; __state = Prof.On ? Prof.S : 0; }
            static void Postfix(long __state) { Hang.Done = "G.Goop"; if (__state != 0) Prof.Ms("G.Goop", __state); }
        }
        [HarmonyPatch(typeof(SpawnManager), "Update")]
        static class Spawns
        {
            static void Prefix(out long __state) { Hang.At = "G.SpawnManager"; __state = Prof.On ? Prof.S : 0; }
            /// <summary>
            /// Like the other timed crumbs, a SpawnManager.Update that never returns leaves At at
            /// G.SpawnManager for the hang watch to report.
            /// </summary>
            static void Postfix(long __state) { Hang.Done = "G.SpawnManager"; if (__state != 0) Prof.Ms("G.SpawnManager", __state); }
        }
    }
}
