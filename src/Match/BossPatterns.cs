/*
 * Adds boss bullet patterns on top of the boss's own attacks and relaunches stalled fighter
 * bullets. Begin reads the boss threat and primes the countdowns, Tick advances them each frame on
 * the host once the boss is engaged, and End drops running spirals. Countdowns shrink faster with
 * higher threat and in the last health third. Ring volleys start at any health, aimed fans from
 * two thirds down, and two-armed spirals in the last third. Unstick tracks player-owned tagged
 * projectiles that sit still and sends them on again; Watch only logs counts of such bullets when
 * dev tools are on.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>
    /// Extra boss bullet patterns scaled by the boss threat and the boss's health phase (host only),
    /// and a relaunch for fighter bullets left standing still.
    /// </summary>
    public static class BossPatterns
    {
        /// <summary>
        /// Countdowns in seconds for the next ring, fan and spiral, plus the next real time Watch
        /// may run.
        /// </summary>
        static float _ring, _fan, _spiral, _watch;
        /// <summary>
        /// _ringN alternates ring offsets; _relaunched counts relaunches for log throttling.
        /// </summary>
        static int _ringN, _relaunched;
        static float _threat = 1f;
        /// <summary>
        /// Cached plain bullet used when a boss has no usable projectile of its own.
        /// </summary>
        static GameObject _fallback;
        static readonly List<Spiral> _spirals = new List<Spiral>();
        /// <summary>
        /// How long each stalled fighter projectile has been standing still.
        /// </summary>
        static readonly Dictionary<Projectile, float> _stillFor = new Dictionary<Projectile, float>();
        /// <summary>
        /// Scratch list for pruning destroyed keys, since a dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        static readonly List<Projectile> _drop = new List<Projectile>();

        struct Spiral { public AIActor Boss; public float Until, Next, Angle; }

        public static void Begin()
        {
            _spirals.Clear();
            _threat = Combat.Power.BossThreat();
            // The first volleys come sooner than the repeat intervals set after each shot (6, 3.6
            // and 7.5 s).
            _ring = 4.8f; _fan = 5.3999996f; _spiral = 7.5f; _ringN = 0;
            Plugin.Log.LogInfo($"[boss] patterns: threat x{_threat:0.00}");
        }

        public static void End() { _spirals.Clear(); }

        public static void Tick(float dt)
        {
            // Runs before the host check, so diagnostics also work on followers.
            Watch();
            if (!Net.NetSession.IsAuthority || GameManager.IsBossIntro || !BossStage.Started
                || (GameManager.HasInstance && GameManager.Instance.IsPaused)) return;
            var boss = BossStage.Boss;
            if (boss == null || !boss.IsAlive || boss.aiActor == null || !boss.aiActor.HasBeenEngaged
                || boss.aiActor.State != AIActor.ActorState.Normal) return;

            float frac = boss.GetCurrentHealthPercentage();
            // Example: 50% health is phase 2, 20% is phase 3; exactly 0.66 already counts as phase
            // 2.
            int phase = frac > 0.66f ? 1 : (frac > 0.33f ? 2 : 3);
            // Example: threat 1.2 in phase 3 gives mul 1.62, so the 6 s ring interval passes in
            // about 3.7 s.
            float mul = _threat * (phase == 3 ? 1.35f : 1f);
            var actor = boss.aiActor;

            // a ring that shifts its offset every other volley
            _ring -= dt * mul;
            if (_ring <= 0f)
            {
                _ring = 6f;
                // Example: 4 fighters in phase 2 give 14 + 8 + 4 = 26 bullets; the fighter term
                // stops growing at 8 fighters.
                int n = 14 + 2 * Mathf.Min(8, MatchState.Fighters.Count) + (phase - 1) * 4;
                Telegraph(actor);
                // Odd volleys rotate by half the bullet spacing, so they fill the gaps left by the
                // previous ring.
                float start = (_ringN++ % 2) * (180f / n);
                // Ring bullets travel at 7.5, or 8.25 in phase 3.
                for (int i = 0; i < n; i++) Fire(actor, actor.CenterPosition, start + 360f * i / n, 7.5f * (phase == 3 ? 1.1f : 1f));
            }
            // from phase 2 on: a fan aimed at each fighter
            if (phase >= 2)
            {
                _fan -= dt * mul;
                if (_fan <= 0f)
                {
                    _fan = 3.6f;
                    foreach (var f in MatchState.Fighters)
                    {
                        if (!f.CanFight || !f.HasBody) continue;
                        float baseAng = Vector2Extensions.ToAngle(f.Center - actor.CenterPosition);
                        int k = phase == 3 ? 7 : 5;
                        // Bullets are spread 9 degrees apart around the aim: offsets -18 to 18 for
                        // 5 bullets, -27 to 27 for 7.
                        for (int i = 0; i < k; i++) Fire(actor, actor.CenterPosition, baseAng + (i - (k - 1) / 2f) * 9f, 9.375f);
                    }
                }
            }
            // phase 3 only: a two-armed spiral
            if (phase == 3)
            {
                _spiral -= dt * mul;
                if (_spiral <= 0f)
                {
                    _spiral = 7.5f;
                    Telegraph(actor);
                    // Spiral timing uses Time.time, not the threat-scaled countdowns, so threat
                    // changes only how often spirals start. Each spiral fires from 0.40 s after
                    // starting until 1.8 s.
                    _spirals.Add(new Spiral { Boss = actor, Until = Time.time + 1.8f, Next = Time.time + 0.40f, Angle = Random.Range(0f, 360f) });
                }
            }
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _spirals.Count - 1; i >= 0; i--)
            {
                var s = _spirals[i];
                if (s.Boss == null || Time.time > s.Until) { _spirals.RemoveAt(i); continue; }
                if (Time.time < s.Next) continue;
                // At most one pair per frame, at least 0.075 s apart, each pair turned 13 degrees
                // from the last.
                s.Next = Time.time + 0.075f;
                s.Angle += 13f;
                Fire(s.Boss, s.Boss.CenterPosition, s.Angle, 6.75f);
                Fire(s.Boss, s.Boss.CenterPosition, s.Angle + 180f, 6.75f);
                // The struct was copied out of the list, so the updated copy must be written back
                // or the spiral would never advance.
                _spirals[i] = s;
            }
        }

        static void Telegraph(AIActor a)
        {
            Sfx.EnemySpawnWarn(a.gameObject);
            Fx.Particles.Burst(a.CenterPosition, new Color(1f, 0.35f, 0.25f), 16, 5f, 0.35f, 0.14f, Fx.Particles.Shape.Ring);
        }

        static GameObject Prefab(AIActor a)
        {
            // the boss's own first projectile that is not a beam, else a plain bullet's
            var bank = a.bulletBank;
            // Beam projectiles are passed over because these patterns need ordinary bullets.
            if (bank != null && bank.Bullets != null)
                foreach (var e in bank.Bullets)
                    if (e != null && e.BulletObject != null && e.BulletObject.GetComponent<Projectile>() != null
                        && e.BulletObject.GetComponent<BasicBeamController>() == null)
                        return e.BulletObject;
            // The fallback is cached once found; a failed load is tried again on the next call.
            if (_fallback == null)
            {
                var bullet = EnemyDatabase.GetOrLoadByGuid("01972dee89fc4404a5c408d50007dad5");
                if (bullet && bullet.bulletBank && bullet.bulletBank.Bullets.Count > 0)
                    _fallback = bullet.bulletBank.Bullets[0].BulletObject;
            }
            return _fallback;
        }

        static void Fire(AIActor a, Vector2 from, float angle, float speed)
        {
            var prefab = Prefab(a);
            if (prefab == null) return;
            try
            {
                var dir = BraveMathCollege.DegreesToVector(angle, 1f);
                // Spawned 0.8 units out along the firing direction, rotated to match it.
                var go = SpawnManager.SpawnProjectile(prefab, from + dir * 0.8f, Quaternion.Euler(0f, 0f, angle), true);
                var p = go ? go.GetComponent<Projectile>() : null;
                if (p == null) return;
                p.Owner = a;
                p.Shooter = a.specRigidbody;
                p.baseData.speed = speed;
                p.baseData.range = 60f;
                // Speed and range are set on the spawned copy before it is sent off.
                p.UpdateSpeed();
                p.SendInDirection(dir, true, true);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[boss] pattern bullet: {e.Message}"); }
        }

        /// <summary>A fighter projectile that stands still for 0.2 s while it should move is sent
        /// again along its direction.</summary>
        public static void Unstick(float dt)
        {
            if (GameManager.IsBossIntro || Time.timeScale < 0.01f
                || (GameManager.HasInstance && GameManager.Instance.IsPaused)) return;
            ReadOnlyCollection<Projectile> all = StaticReferenceManager.AllProjectiles;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                // Only player-owned, tagged bullets with normal motion qualify; scripted, manually
                // driven or custom-moved ones are skipped.
                if (!p || !p.specRigidbody || !(p.Owner is PlayerController) || p.ManualControl || p.IsBulletScript
                    || p.OverrideMotionModule != null || p.GetComponent<Fx.BulletTag>() == null) continue;
                // A bullet that moves faster than 0.2 units per second (squared 0.04), or is not
                // meant to move at all, stops being tracked.
                if (p.Speed < 1f || p.specRigidbody.Velocity.sqrMagnitude > 0.04f) { if (_stillFor.Count > 0) _stillFor.Remove(p); continue; }
                // Beams are checked after the motion test, so they never enter the stall map.
                if (p.GetComponent<BeamController>() != null) continue;             // beams are left alone
                _stillFor.TryGetValue(p, out float t);
                t += dt;
                // Stall time builds over consecutive frames; a bullet must stay still a full 0.2 s
                // before it is sent again.
                if (t < 0.2f) { _stillFor[p] = t; continue; }
                _stillFor.Remove(p);
                // A near-zero direction falls back to the bullet's z rotation.
                var dir = p.Direction.sqrMagnitude > 0.01f ? p.Direction
                                                           : BraveMathCollege.DegreesToVector(p.transform.eulerAngles.z, 1f);
                try { p.SendInDirection(dir, false, true); } catch { }
                // Logs the 1st, 21st, 41st relaunch and so on, showing the count after the
                // increment.
                if (_relaunched++ % 20 == 0)
                    Plugin.Log.LogWarning($"[bullets] relaunched a hanging fighter bullet ({p.name}, speed {p.Speed:0.0}); {_relaunched} so far");
            }
            // Once more than 64 entries build up, keys for destroyed projectiles are pruned.
            if (_stillFor.Count > 64)
            {
                _drop.Clear();
                foreach (var kv in _stillFor) if (!kv.Key) _drop.Add(kv.Key);
                foreach (var d in _drop) _stillFor.Remove(d);
            }
        }

        static void Watch()
        {
            // Runs at most every 2 s of real time, and only with dev tools on.
            if (!Plugin.DevTools.Value || Time.realtimeSinceStartup < _watch) return;
            _watch = Time.realtimeSinceStartup + 2f;
            if (GameManager.IsBossIntro || (GameManager.HasInstance && GameManager.Instance.IsPaused)) return;
            int hanging = 0, total = 0;
            ReadOnlyCollection<Projectile> all = StaticReferenceManager.AllProjectiles;
            foreach (var p in all)
            {
                if (!p || !(p.Owner is PlayerController) || !p.specRigidbody) continue;
                // Hanging means slower than 0.2 units per second while meant to move at 1 or more;
                // every other counted projectile goes into total.
                if (p.specRigidbody.Velocity.sqrMagnitude < 0.04f && p.Speed >= 1f) hanging++;
                else total++;
            }
            if (hanging >= 3)
            {
                Plugin.Log.LogWarning($"[boss] {hanging} fighter bullets standing still ({total} moving)");
                MatchDirector.LogTime();
                // After a warning the next check is pushed back to 10 s.
                _watch = Time.realtimeSinceStartup + 10f;
            }
        }
    }
}
