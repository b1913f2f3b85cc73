/*
 * Clears combat leftovers and, while a ceasefire flag is raised, keeps clearing them. Begin raises
 * the flag, removes live projectiles, pending bullet spawns, part effects, queued explosions and
 * goop cells, and makes each fighter with a body cease attacking. Tick repeats the projectile,
 * spawn and explosion clearing every 0.2 unscaled seconds until End lowers the flag. Wipe does the
 * same one-off clearing without touching the flag. A Harmony prefix on Exploder.Explode blocks
 * every explosion while the flag is up and, during a match, drops new ones once the manager's
 * queue holds 16.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Fx;
using GungeonRounds.Match;

namespace GungeonRounds.Combat
{
    // Makes a round start from a clean slate: no projectile on the floor,
    // no explosion waiting in the queue and no puddles left from the last fight.
    public static class Ceasefire
    {
        /// <summary>
        /// Unscaled time at which Tick may sweep again; Begin resets it to 0 so the first Tick
        /// afterwards sweeps at once.
        /// </summary>
        static float _nextSweep;

        public static bool On { get; private set; }

        public static void Begin(string why)
        {
            _why = why;
            // Remembers whether a ceasefire was already on, so a repeated Begin logs only when it
            // actually removed something.
            bool was = On; On = true;
            _nextSweep = 0f;
            int bullets = Sweep();
            BulletFx.ClearSpawns();
            PartFx.Clear();
            Relics2.Clear();
            int boom = ClearExplosions();
            int spots = ClearGoop();
            foreach (var f in MatchState.Fighters)
                if (f.HasBody) try
                {
                    // Each gun is told to cease attacking so fire from the last fight does not
                    // carry on; an exception from one fighter is swallowed so the rest are still
                    // stopped.
                    if (f.Pc.CurrentGun) f.Pc.CurrentGun.CeaseAttack(false);
                }
                catch { }
            if (!was || bullets > 0 || spots > 0 || boom > 0)
                Plugin.Log.LogInfo($"[ceasefire] {why}: removed {bullets} bullets, {boom} queued explosions and {spots} puddle cells");
        }

        // Clears the field once more without starting a ceasefire.
        public static void Wipe(string why)
        {
            int n = Sweep();
            BulletFx.ClearSpawns();
            PartFx.Clear();
            int boom = ClearExplosions();
            int spots = ClearGoop();
            if (n > 0 || spots > 0 || boom > 0)
                Plugin.Log.LogInfo($"[wipe] {why}: removed {n} bullets, {boom} queued explosions and {spots} puddle cells");
        }

        // Stops every pending explosion, removes the explosion processors and
        // empties the explosion queue.
        public static int ClearExplosions()
        {
            int n = 0;
            try
            {
                // Every Exploder found has its coroutines stopped and is counted, but only objects
                // named as temporary processors are destroyed; the null check skips objects Unity
                // reports as destroyed.
                foreach (var ex in Resources.FindObjectsOfTypeAll<Exploder>())
                {
                    if (!ex) continue;
                    ex.StopAllCoroutines();
                    if (ex.gameObject.name.StartsWith("temp_explosion_processor"))
                        UnityEngine.Object.Destroy(ex.gameObject);
                    n++;
                }
                var mgr = ExplosionManager.Instance;
                if (mgr)
                {
                    // The manager's private queue and timer are reached through the field refs
                    // below; emptying the queue and zeroing the timer discards explosions still
                    // waiting their turn.
                    QueueRef(mgr)?.Clear();
                    QueueTimerRef(mgr) = 0f;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[ceasefire] clearing explosions: {e.Message}"); }
            return n;
        }

        public static void End(string why)
        {
            if (On) Plugin.Log.LogInfo($"[ceasefire] lifted: {why}");
            On = false;
        }

        // During the ceasefire the floor is swept a few times a second.
        public static void Tick()
        {
            // Unscaled time keeps the sweep at five times a second even when game time is slowed
            // or paused.
            if (!On || Time.unscaledTime < _nextSweep) return;
            _nextSweep = Time.unscaledTime + 0.2f;
            Sweep();
            BulletFx.ClearSpawns();
            ClearExplosions();
        }

        // True while Sweep is running, so OnDie spawns stay away.
        public static bool Sweeping { get; private set; }

        // Takes every projectile currently afloat out of play and returns how
        // many were removed.
        public static int Sweep()
        {
            int n = 0;
            // Iterates a copy so projectiles leaving the game's list during the loop cannot
            // disturb the enumeration.
            var list = new List<Projectile>(StaticReferenceManager.AllProjectiles);
            // Raised before any projectile dies and lowered in finally, so destruction handlers
            // such as PartShot.OnDie can tell a sweep from a real hit even if a removal throws.
            Sweeping = true;
            try
            {
                foreach (var p in list)
                {
                    if (!p) continue;
                    Quiet(p);
                    // Only a successful DieInAir is counted; if it throws, the object is destroyed
                    // outright and not counted.
                    try { p.DieInAir(true, false, false, true); n++; }
                    catch
                    {
                        try { UnityEngine.Object.Destroy(p.gameObject); }
                        catch { }
                    }
                }
            }
            finally { Sweeping = false; }
            return n;
        }

        // A dying bullet with an ExplosiveModifier would detonate, so silence
        // that before it goes.
        public static void Quiet(Projectile p)
        {
            var em = p.GetComponent<ExplosiveModifier>();
            // Clearing both flags on the bullet's own modifier stops its blast and distortion
            // wave; bullets without one are left untouched.
            if (em != null) { em.doExplosion = false; em.doDistortionWave = false; }
        }

        // Every registered goop is cleared cell by cell through the game's own
        // removal routine.
        static FieldInfo _goopedField;
        static MethodInfo _removeGoop;
        /// <summary>
        /// Harmony field refs that read and write ExplosionManager's private m_queue and m_timer
        /// directly, built once when the class is first used.
        /// </summary>
        static readonly AccessTools.FieldRef<ExplosionManager,
            Queue<Exploder>> QueueRef =
                AccessTools.FieldRefAccess<ExplosionManager,
                Queue<Exploder>>("m_queue");
        static readonly AccessTools.FieldRef<ExplosionManager,
            float> QueueTimerRef =
                AccessTools.FieldRefAccess<ExplosionManager, float>("m_timer");

        public static int ClearGoop()
        {
            int n = 0;
            try
            {
                // The reflected field and method are looked up lazily; if either is missing the
                // method returns 0, and the lookup is retried only while the field is still null.
                if (_goopedField == null)
                {
                    _goopedField = AccessTools.Field(
                        typeof(DeadlyDeadlyGoopManager), "m_goopedPositions");
                    _removeGoop = AccessTools.Method(
                        typeof(DeadlyDeadlyGoopManager), "RemoveGoopedPosition",
                        new Type[] { typeof(List<IntVector2>) });
                }
                if (_goopedField == null || _removeGoop == null) return 0;
                // One argument array is reused for every Invoke.
                var args = new object[1];
                foreach (var g in new List<DeadlyDeadlyGoopManager>(StaticReferenceManager.AllGoops))
                {
                    if (!g) continue;
                    var cells = _goopedField.GetValue(g) as HashSet<IntVector2>;
                    if (cells == null || cells.Count == 0) continue;
                    // The cells are copied into a new list, which matches the removal method's
                    // List parameter and leaves the count readable afterwards; a goop with 40
                    // cells adds 40 to the total.
                    var copy = new List<IntVector2>(cells);
                    args[0] = copy;
                    _removeGoop.Invoke(g, args);
                    n += copy.Count;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[ceasefire] clearing puddles: {e.Message}"); }
            return n;
        }

        static string _why = "";

        // No explosions at all during a ceasefire; during a match, explosions
        // beyond the queue cap are dropped without exploding.
        [HarmonyPatch(typeof(Exploder), nameof(Exploder.Explode))]
        static class NoExplosions
        {
            /// <summary>
            /// Throttles the log line to once per 10 unscaled seconds, while Dropped still counts
            /// every refused explosion.
            /// </summary>
            static float _nextLog;
            public static int Dropped;
            static bool Prefix()
            {
                // Returning false from a Harmony prefix skips the original Explode, so nothing
                // explodes while the ceasefire is on.
                if (Ceasefire.On) return false;
                if (MatchState.Active)
                    try
                    {
                        // With 16 or more queued the new explosion is refused; an error reading
                        // the queue falls through and lets it explode.
                        if (ExplosionManager.Instance.QueueCount >= 16)
                        {
                            Dropped++;
                            if (Time.unscaledTime >= _nextLog)
                            {
                                _nextLog = Time.unscaledTime + 10f;
                                Plugin.Log.LogInfo($"[explosions] {16}+ explosions waiting: extras dropped ({Dropped} so far)");
                            }
                            return false;
                        }
                    }
                    catch { }
                return true;
            }
        }
    }
}
