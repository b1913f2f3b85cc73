using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds
{
    /// <summary>
    /// A fighter whose numbers turn NOT-A-NUMBER takes the engine down with it.  So, run every frame: any
    /// fighter's velocity, knockback, aim or gun angle that is not a number is put back to something sane,
    /// and a fighter whose position went bad is respawned at its last good spot.  Raycasts and guns aimed
    /// at a bad number are refused outright, and so are shots from fighters that are already dead or out.
    /// </summary>
    public static class NanGuard
    {
        public static int Fixed;
        /// <summary>Raycasts that were refused outright - a bad number IN, not a number to patch.</summary>
        public static int RaysRefused;
        /// <summary>Shots refused because the gun was aimed at a bad number.</summary>
        public static int ShotsRefused;
        /// <summary>Shots refused because the fighter firing is dead or eliminated.</summary>
        public static int GhostShots;

        // A number is bad if it is NaN, Infinity, or nothing a real fight produces.
        public static bool Ok(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && v > -1e6f && v < 1e6f; }
        /// <summary>
        /// The bounds are exclusive: 1e6 itself counts as bad.
        /// </summary>
        public static bool Ok(Vector2 v) { return Ok(v.x) && Ok(v.y); }
        public static bool Ok(Vector3 v) { return Ok(v.x) && Ok(v.y) && Ok(v.z); }

        static void Note(string who, string what)
        {
            Fixed++;
            string key = who + "|" + what;
            // Count is checked first, so the set never grows past 40. Add is false for a key
            // already seen, so each fighter and field is logged once.
            if (_logged.Count < 40 && _logged.Add(key))
                Plugin.Log.LogWarning("[nan guard] " + who + ": " + what + " was not a number - reset (phase " + MatchState.Phase
                    + ", time scale " + UnityEngine.Time.timeScale.ToString("0.##") + ")");
        }

        /// <summary>Once every frame, before the game reads anything it moves a person by.</summary>
        public static void Tick()
        {
            // ONE fighter's bad state must never stop the others being checked.
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.HasBody) continue;
                try { Check(f); } catch { }
            }
        }

        static readonly Dictionary<Fighter, Vector2> _lastGood = new Dictionary<Fighter, Vector2>();
        // Each fighter and field is logged once, and no more than 40 lines in all.
        static readonly HashSet<string> _logged = new HashSet<string>();
        static readonly AccessTools.FieldRef<KnockbackDoer, List<ActiveKnockbackData>> KnockRef =
            AccessTools.FieldRefAccess<KnockbackDoer, List<ActiveKnockbackData>>("m_activeKnockbacks");

        static readonly AccessTools.FieldRef<PlayerController, float> GunAngleRef =
            AccessTools.FieldRefAccess<PlayerController, float>("m_currentGunAngle");

        static void Check(Fighter f)
        {
            PlayerController pc = f.Pc;
            SpeculativeRigidbody b = pc.specRigidbody;
            if (b == null) return;
            if (!Ok(b.Velocity)) { b.Velocity = Vector2.zero; Note(f.Name, "velocity"); }
            if (!Ok(pc.ImpartedVelocity)) { pc.ImpartedVelocity = Vector2.zero; Note(f.Name, "pushed velocity"); }
            if (!Ok(pc.knockbackComponent)) { pc.knockbackComponent = Vector2.zero; Note(f.Name, "knockback"); }
            if (!Ok(pc.immutableKnockbackComponent)) { pc.immutableKnockbackComponent = Vector2.zero; Note(f.Name, "knockback"); }
            if (pc.knockbackDoer)
            {
                var ks = KnockRef(pc.knockbackDoer);
                if (ks != null)
                    for (int i = ks.Count - 1; i >= 0; i--)
                        if (ks[i] == null || !Ok(ks[i].knockback) || !Ok(ks[i].initialKnockback))
                        { ks.RemoveAt(i); Note(f.Name, "knockback"); }
            }
            // The forced aim point, the player's gun angle and the gun's own angle: a bad one is reset.
            if (!Ok(pc.forceAimPoint ?? Vector2.zero)) { pc.forceAimPoint = null; Note(f.Name, "aim"); }
            if (!Ok(GunAngleRef(pc))) { GunAngleRef(pc) = 0f; Note(f.Name, "gun angle"); }
            if (pc.CurrentGun != null && !Ok(pc.CurrentGun.CurrentAngle))
            { pc.CurrentGun.HandleAimRotation((Vector3)(b.UnitCenter + Vector2.right), false, 1f); Note(f.Name, "gun angle"); }
            Vector2 at = b.UnitCenter;
            // A spot is stored only when both the body centre and the transform are good, so
            // _lastGood never holds a bad position.
            if (Ok(at) && Ok((Vector2)pc.transform.position))
            {
                _lastGood[f] = at;
                return;
            }
            Vector2 to;
            // The island's centre is used when the fighter has had no good position since the last
            // Clear.
            if (!_lastGood.TryGetValue(f, out to)) to = Arena.ArenaBuilder.IslandCenter.ToCenterVector2();
            // RESPAWN, not just a teleport, at the last good spot (or the island's centre).
            Combat.Respawn.Warp(f, to);
            Note(f.Name, "position");
        }

        /// <summary>
        /// Forgets every stored spot, so the next bad position goes to the island's centre.
        /// </summary>
        public static void Clear()
        {
            _lastGood.Clear();
        }

        /// <summary>
        /// Whether a gun may fire: not for a fighter that is dead or eliminated (a ghost shot), and not
        /// with an angle, barrel or owner position that is not a number.
        /// </summary>
        static bool GunOk(Gun g)
        {
            // A null gun is let through; there are no numbers to check.
            if (g == null) return true;
            try
            {
                PlayerController pc = g.CurrentOwner as PlayerController;
                // Ghost shots are refused only while a match is active.
                if (pc != null && MatchState.Active)
                {
                    Fighter f = MatchState.ByPc(pc);
                    // Only this branch raises GhostShots; the callers compare it before and after
                    // to tell a ghost from a bad number.
                    if (f != null && (f.Dead || f.Eliminated)) { GhostShots++; return false; }
                }
                if (!Ok(g.CurrentAngle)) return false;
                if (g.barrelOffset != null && !Ok(g.barrelOffset.position)) return false;
                GameActor owner = g.CurrentOwner;
                if (owner != null && owner.specRigidbody != null && !Ok(owner.specRigidbody.UnitCenter)) return false;
            }
            catch { }
            return true;
        }

        [HarmonyPatch(typeof(PlayerController), "GetDodgeRollSpeed")]
        static class RollSpeed
        {
            static void Postfix(ref float __result)
            {
                // A bad roll speed becomes 0, so the roll stays in place for that frame.
                if (!Ok(__result)) __result = 0f;
            }
        }

        /// <summary>
        /// Refuses a ray aimed at nothing real: a bad direction or distance, or an origin far outside any
        /// arena.  The refused ray answers "no hit".
        /// </summary>
        [HarmonyPatch(typeof(PhysicsEngine), nameof(PhysicsEngine.RaycastWithIgnores), new[] {
            typeof(Position), typeof(Vector2), typeof(float), typeof(RaycastResult),
            typeof(bool), typeof(bool), typeof(int), typeof(CollisionLayer?), typeof(bool),
            typeof(Func<SpeculativeRigidbody, bool>), typeof(System.Collections.Generic.ICollection<SpeculativeRigidbody>) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out,
                    ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
                    ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal })]
        static class Ray
        {
            static bool Prefix(Position origin, Vector2 direction, float dist, out RaycastResult result, ref bool __result)
            {
                // The out parameter must be set on every path; when the original runs it sets the
                // result itself.
                result = null;
                IntVector2 pv = origin.m_position;
                // Example: dist 2000 passes and 2000.5 is refused; the whole-number position must
                // lie within ±2,000,000 on each axis.
                bool ok = Ok(direction) && Ok(dist) && dist <= 2000f && Ok(origin.m_remainder)
                          && pv.x >= -2000000 && pv.x <= 2000000 && pv.y >= -2000000 && pv.y <= 2000000;
                if (ok) return true;
                RaysRefused++;
                if (RaysRefused <= 3)
                    Plugin.Log.LogWarning("[nan guard] refused a raycast toward a bad number (dir " + direction + ", dist "
                        + dist + ") during " + Hang.At);
                // false means no hit, and returning false skips the real raycast.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Gun), nameof(Gun.Attack))]
        static class Attack
        {
            // Runs before other patches: a gun that fails GunOk doesn't fire, and a ghost's attack is ceased.
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Gun __instance, ref Gun.AttackResult __result)
            {
                int before = GhostShots;
                if (GunOk(__instance)) return true;
                // A ghost's attack is also ceased, so it doesn't continue into the next frames. It
                // is not counted in ShotsRefused.
                if (GhostShots != before) { __instance.CeaseAttack(false, null); __result = Gun.AttackResult.Empty; return false; }
                ShotsRefused++;
                if (ShotsRefused <= 3)
                    Plugin.Log.LogWarning("[nan guard] a gun aimed at a bad number didn't fire: " + __instance.name);
                __result = Gun.AttackResult.Empty;
                return false;
            }
        }

        [HarmonyPatch(typeof(Gun), nameof(Gun.ContinueAttack))]
        static class Continue
        {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Gun __instance, ref bool __result)
            {
                int before = GhostShots;
                if (GunOk(__instance)) return true;
                if (GhostShots == before) ShotsRefused++;   // a ghost shot is not counted as refused
                __result = false;
                return false;
            }
        }
    }
}
