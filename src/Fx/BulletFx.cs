/*
 * Turns each fired projectile into a tagged round that carries its fighter's build: damage
 * multipliers, crits, stuns, singularities, explosions, phasing and extra echo rounds. OnShot is
 * the entry point, and on the first non-echo shot of a frame it runs ShotLevel to set that
 * volley's boosts and possibly start a Spray. Extra rounds from Spray, Nova and Split are queued
 * as Spawn records in a list with a moving head, and PumpSpawns makes them while TakeBudget
 * allows, leaving the rest for later frames. Echo makes a round and passes it back through OnShot
 * with _echo set; Plain makes a tagged round without that pass. CopyLook caches borrowed looks per
 * gun, MakeExplosive attaches blasts, and a Harmony postfix records the material left after a tint
 * shader change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// What happens to a fighter's bullets when they are fired: build effects, mirrored and sprayed extra rounds,
    /// explosions, and the queue that spawns the extra rounds a few at a time each frame.
    /// </summary>
    public static class BulletFx
    {
        /// <summary>
        /// Caches the source projectile for each gun id that CopyLook has looked up. A null entry
        /// is stored as well, so a gun with no round, or one whose copy threw, is not looked up
        /// again.
        /// </summary>
        static readonly Dictionary<int, Projectile> _looks = new Dictionary<int, Projectile>();

        static readonly Color Gold = new Color(1f, 0.85f, 0.2f);
        /// <summary>
        /// Extra angle offsets added to the first round of a volley when MirrorN is 3 or more.
        /// </summary>
        static readonly float[] Diagonals = { 45f, -45f, 135f, -135f };
        static readonly List<Spawn> _spawns = new List<Spawn>();
        /// <summary>
        /// Kind codes stored in Spawn.Kind and dispatched by Make.
        /// </summary>
        const byte SpraySpawn = 1, ShardSpawn = 2, RingSpawn = 3;
        /// <summary>
        /// _spawnHead indexes the next Spawn to make, and entries before it are already spent.
        /// TakeBudget resets _budget and _takenThisFrame on each new frame. _spawnErrors limits
        /// spawn warnings to the first three.
        /// </summary>
        static int _spawnHead, _budget, _takenThisFrame, _spawnErrors;

        /// <summary>True while an echoed round is being passed through OnShot.</summary>
        static bool _echo;
        public static bool InEcho => _echo;
        /// <summary>Spawns queued and not yet made.</summary>
        public static int Waiting => _spawns.Count - _spawnHead;
        /// <summary>How many more rounds may be queued before the ceiling of 8000 is reached.</summary>
        static int Room => Mathf.Max(0, 8000 - Waiting);

        /// <summary>
        /// Handles both real shots and echoes. Echo calls back in with _echo set, so a single
        /// method serves both and branches on the local echo flag.
        /// </summary>
        public static void OnShot(Fighter f, Projectile p)
        {
            Hang.At = "BulletFx.OnShot";
            // A BulletTag marks a round that has already been handled. This is why Echo strips a
            // copied tag before calling back in.
            if (f == null || p == null || p.GetComponent<BulletTag>() != null) return;
            // Under Ceasefire, or when ExplosiveCap refuses, the round is destroyed in the air and
            // any exception from that is swallowed.
            if (Ceasefire.On || !ExplosiveCap.Allow(f, p))
            {
                try { p.DieInAir(true, false, false, true); } catch { }
                return;
            }
            GunBuild b = GunBuild.For(f);
            // Read before any multiplier is applied. Mirror and spray copies are based on this
            // stock value, so they pick up only the multipliers their own pass through OnShot
            // gives them.
            float stockDamage = p.baseData.damage;
            var tag = p.gameObject.AddComponent<BulletTag>();
            tag.Init(f, b, p, false);
            NoLight(p);
            f.BulletCounter++;
            // Captured once into a local, because Echo sets _echo and then clears it in a finally.
            bool echo = _echo;
            // The first non-echo round in a frame starts a new volley. ShotFrameCount resets and
            // ShotLevel runs once. Later rounds in the same frame, such as five pellets, count 2
            // to 5 and share that volley's ShotBoost and ShotLastExplode.
            if (!echo && f.LastShotFrame != Time.frameCount)
            {
                f.LastShotFrame = Time.frameCount;
                f.ShotFrameCount = 0;
                ShotLevel(f, p, b, stockDamage);
            }
            if (!echo) f.ShotFrameCount++;
            // The build multiplier applies to echoes too, unlike ShotBoost on the next line.
            if (!Mathf.Approximately(b.DamageMult, 1f))
                p.baseData.damage *= b.DamageMult;
            if (!echo && !Mathf.Approximately(f.ShotBoost, 1f)) { p.baseData.damage *= f.ShotBoost; tag.Boosted = true; }
            Relics.OnShot(f, p);
            try { Relics2.OnShot(f, p); } catch (Exception e) { Relics2.Oops(e); }
            // Damage is multiplied by 1 plus the relic value times the stacks. For example, a
            // value of 0.08 with 5 stacks gives ×1.4.
            if (f.BeastStacks > 0 && f.HasRelic("beast_mode")) p.baseData.damage *= 1f + Relics.Value("beast_mode", 0.08f) * f.BeastStacks;

            // Both tests use BulletCounter, which echoes advance as well. With CritEvery 4, the
            // 4th, 8th and 12th counted rounds crit, whether they are real or echoed.
            // ShotLastExplode makes every real round of a last-shot volley explosive.
            bool crit = b.CritEvery > 0 && f.BulletCounter % b.CritEvery == 0;
            bool boom = (b.ExplodeEvery > 0 && f.BulletCounter % b.ExplodeEvery == 0) || (!echo && f.ShotLastExplode);
            // Only the first round of a non-echo volley gets the escort.
            if (b.ProjFrom > 0 && !echo && f.ShotFrameCount == 1) tag.Escort = BulletLooks.OfGun(b.ProjFrom);

            if (crit)
            {
                tag.Crit = true;
                p.baseData.damage *= b.CritMult;
                p.RuntimeUpdateScale(1.35f);
                tag.TrailColor = Gold;
            }
            if (b.StunEvery > 0 && f.BulletCounter % b.StunEvery == 0)
            {
                tag.Stun = true;
                tag.TrailColor = new Color(1f, 0.97f, 0.6f);
            }
            // A singularity takes precedence over a plain explosion, but MakeSingularity still
            // makes the round explode, with the big blast.
            if (b.SingularityEvery > 0 && f.BulletCounter % b.SingularityEvery == 0)
                MakeSingularity(f, p, tag);
            else if (boom)
                MakeExplosive(f, p);

            if (b.Phase)
            {
                tag.Unblockable = true;
                // Reuses an existing pierce modifier if the round has one, so Phase adds exactly
                // one penetration.
                var pm = p.GetComponent<PierceProjModifier>() ?? p.gameObject.AddComponent<PierceProjModifier>();
                pm.penetration += 1;
            }
            try { Cards2.OnShot(f, p, tag); } catch (Exception e) { Relics2.Oops(e); }
            if (!p) return; // the card above may already have spent it
            // Echoes never mirror, which stops Echo from recursing through OnShot. Only the first
            // six rounds of a volley mirror.
            if (echo || !b.Mirror || f.ShotFrameCount > 6) return;
            if (!f.HasBody) return;

            // Uses the flight direction when the round is moving, and falls back to the
            // transform's rotation otherwise.
            float angle = p.specRigidbody && p.specRigidbody.Velocity.sqrMagnitude > 0.01f
                ? p.specRigidbody.Velocity.ToAngle() : p.transform.eulerAngles.z;
            // Mirror rounds start at the fighter's centre, not at the muzzle.
            Vector2 origin = f.Pc.specRigidbody.UnitCenter;
            // For example, stock damage 10 with MirrorMult 0.5 gives 5. Echo's pass then applies
            // DamageMult but not ShotBoost.
            float small = stockDamage * b.MirrorMult;
            // With MirrorN 3, the first round of a volley spawns 7 echoes: one backward, two to
            // the sides and four diagonals. The second round spawns 3, and rounds 3 to 6 spawn
            // only the backward one.
            Echo(f, p, origin, angle + 180f, small);
            if (b.MirrorN >= 2 && f.ShotFrameCount <= 2)
            {
                Echo(f, p, origin, angle + 90f, small);
                Echo(f, p, origin, angle - 90f, small);
            }
            if (b.MirrorN >= 3 && f.ShotFrameCount == 1)
                foreach (float d in Diagonals) Echo(f, p, origin, angle + d, small);
        }

        /// <summary>Everything the gun is carrying when a round leaves it.</summary>
        static void ShotLevel(Fighter f, Projectile p, GunBuild b, float stockDamage)
        {
            // Resets the per-volley state that OnShot then applies to every real round fired in
            // this frame.
            f.ShotBoost = 1f;
            f.ShotLastExplode = false;
            f.LastShotAt = Time.time;

            var g = f.HasBody ? f.Pc.CurrentGun : null;
            if (g != null && !b.NoReload)
            {
                // For example, with cap 6, FirstShot applies when 5 rounds are left, and LastShot
                // applies at 0, which also makes the volley explode. Both are skipped for
                // one-round clips and for NoReload builds.
                int cap = g.ClipCapacity, left = g.ClipShotsRemaining;
                if (cap > 1 && b.FirstShot > 0f && left == cap - 1) f.ShotBoost *= 1f + b.FirstShot;
                if (cap > 1 && b.LastShot > 0f && left <= 0) { f.ShotBoost *= 1f + b.LastShot; f.ShotLastExplode = true; }
            }
            // Boosts multiply together; FirstShot 0.5 and ReloadBoost 0.2 give ShotBoost 1.8. Each
            // boosted volley spends one HotSwapLeft.
            if (b.ReloadBoost > 0f && f.HotSwapLeft > 0) { f.ShotBoost *= 1f + b.ReloadBoost; f.HotSwapLeft--; }
            // SpinUp rises 0.08 per volley and is capped at 1, so 13 volleys from zero fill it.
            if (b.Spinup > 0f) f.SpinUp = Mathf.Min(1f, f.SpinUp + 0.08f);
            // Health is spent only by the local fighter during a live round and outside the duel
            // countdown, and it never drops below 1.
            if (b.HpPerShot > 0f && f.IsMine && f.CanFight && MatchState.InRound && !MatchState.DuelCountdown)
                f.Hp = Mathf.Max(1f, f.Hp - b.HpPerShot);
            if (b.Burst > 0) PartFx.QueueBurst(f, p, b.Burst, stockDamage);
            RelicFx.OnShot(f, p, stockDamage);

            if (g != null && b.TotalExtra > 0)
            {
                var gs = Power.Gun(g.PickupObjectId);
                if (gs != null && !gs.IsBeam)
                {
                    // The spray size and the volley size passed to Spray both come from
                    // PowerCurve. Beam guns never spray.
                    int spray = PowerCurve.SprayExtras(gs.Bullets, b.TotalExtra);
                    if (spray > 0) Spray(f, p, spray, gs.Bullets + PowerCurve.ModuleExtras(gs.Bullets, b.TotalExtra), stockDamage);
                }
            }
        }

        /// <summary>
        /// One spawn's share of this frame's budget: a count per frame, and a time limit once a few have been taken.
        /// </summary>
        public static bool TakeBudget()
        {
            // The first call in a new frame restores a count of 200 and restarts the stopwatch.
            if (_budgetFrame != Time.frameCount)
            {
                _budgetFrame = Time.frameCount;
                _budget = Mathf.Max(1, 200);
                _takenThisFrame = 0;
                _budgetClock.Reset();
                _budgetClock.Start();
            }
            // A hard cap of 200 per frame, on top of the time limit below. For example, if the
            // first 8 spawns took 6 ms, the 9th is refused.
            if (_budget <= 0) return false;
            // Past a small number of bullets there is a time budget as well, and a frame that is
            // already spent stops taking bullets — which moves them to the NEXT frame instead.
            if (_takenThisFrame >= 8 && _budgetClock.Elapsed.TotalMilliseconds > 5) return false;
            _budget--;
            _takenThisFrame++;
            return true;
        }

        /// <summary>Queues one. Nothing is spawned here.</summary>
        static void Enqueue(Spawn s)
        {
            // Drops the spawn silently at 8000 waiting or under Ceasefire. Callers already trim
            // their count to Room, so this is a second ceiling.
            if (Waiting >= 8000 || Ceasefire.On) return;
            _spawns.Add(s);
        }

        /// <summary>
        /// Spawns what is queued, as far as this frame's budget allows; the rest waits for a later frame.
        /// </summary>
        public static void PumpSpawns()
        {
            Hang.At = "BulletFx.PumpSpawns";
            while (_spawnHead < _spawns.Count && TakeBudget())
            {
                // The head advances before Make runs, so a spawn that throws is skipped rather
                // than retried forever.
                var s = _spawns[_spawnHead++];
                long t0 = Prof.On ? Prof.S : 0;
                try { Make(s); }
                catch (Exception e) { if (_spawnErrors++ < 3) Plugin.Log.LogWarning("[bullets] spawn: " + e.Message); }
                // Timing is recorded only when profiling was on at the start of this spawn.
                if (t0 != 0) Prof.Ms("Bullets.Spawn", t0);
            }
            // Once everything is made, the list is emptied. If a backlog remains but more than
            // 2048 spent entries sit ahead of the head, they are cut off in one RemoveRange.
            // Waiting is unchanged by either step.
            if (_spawnHead >= _spawns.Count) { _spawns.Clear(); _spawnHead = 0; }
            else if (_spawnHead > 2048)
            {
                _spawns.RemoveRange(0, _spawnHead);
                _spawnHead = 0;
            }
        }

        /// <summary>
        /// Discards everything queued without making any of it.
        /// </summary>
        public static void ClearSpawns() { _spawns.Clear(); _spawnHead = 0; }

        static void Make(Spawn s)
        {
            var f = s.F;
            // This is checked again at make time because a queued spawn may wait several frames,
            // and the fighter may have lost its body or gun, or the round may have ended.
            if (f == null || !f.HasBody || f.Pc.CurrentGun == null || !MatchState.InRound) return;
            switch (s.Kind)
            {
                case SpraySpawn: Echo(f, null, s.From, s.Angle, s.Dmg, s.Speed, s.Range, s.Force); break;
                // Shards are plain rounds with range 6 and scale 0.6. Ring rounds keep the
                // prefab's range and scale.
                case ShardSpawn: Plain(f, s.From, s.Angle, s.Dmg, 6f, 0.6f); break;
                case RingSpawn: Plain(f, s.From, s.Angle, s.Dmg); break;
            }
        }

        /// <summary>
        /// Returns the fractional part, counted upward from the floor; for example, Frac(2.3) is
        /// 0.3 and Frac(-0.25) is 0.75.
        /// </summary>
        static float Frac(float v) { return v - Mathf.Floor(v); }

        /// <summary>
        /// A fan of `n` more of the same round, spread around `like`'s flight with slightly varied speeds.
        /// The fan widens with `volleyBullets`, how many the volley that earned this is holding.
        /// </summary>
        public static void Spray(Fighter f, Projectile like, int n, int volleyBullets, float stockDamage)
        {
            Hang.At = "BulletFx.Spray";
            if (f == null || like == null || n <= 0) return;
            // The requested count is kept before trimming to Room, so the fan's width depends on
            // what was asked, not on what fits.
            int asked = n;
            n = Mathf.Min(n, Room);

            Vector2 origin = like.specRigidbody ? like.specRigidbody.UnitCenter : (Vector2)like.transform.position;
            float baseAngle = like.specRigidbody && like.specRigidbody.Velocity.sqrMagnitude > 0.01f
                ? like.specRigidbody.Velocity.ToAngle() : like.transform.eulerAngles.z;
            // For example, 3 extras in a 4-bullet volley give 4.5 × 7 = 31.5°. The spread is
            // clamped to between 18° and 150°.
            float spread = Mathf.Clamp(4.5f * (asked + volleyBullets), 18f, 150f);
            float speed0 = like.baseData.speed, range0 = like.baseData.range, force0 = like.baseData.force;

            for (int i = 0; i < n; i++)
            {
                // Successive offsets land spread out: i=0 gives 0.5 (dead centre), i=1 gives about
                // 0.118, and i=2 gives about 0.736. Each offset is then scaled by (u − 0.5) ×
                // spread.
                float u = Frac(0.5f + i * 0.618034f);
                // The speed factor lies between 0.84 and 1.16; for i=0 it is 0.84 + 0.32 × 0.3 =
                // 0.936.
                float v = 0.84f + 0.32f * Frac(i * 0.754878f + 0.3f);
                Enqueue(new Spawn
                {
                    F = f, Kind = SpraySpawn, From = origin,
                    Angle = baseAngle + (u - 0.5f) * spread, Dmg = stockDamage,
                    Speed = speed0 * v, Range = range0, Force = force0,
                });
            }
            // Pumps right away so some of the fan can appear this frame if budget is left.
            PumpSpawns();
        }

        /// <summary>
        /// One more round of the gun the fighter is holding, owned by them, which then goes through OnShot as an echo.
        /// A beam gun's round is replaced by the plain round; with no prefab at all, `like` itself is copied.
        /// </summary>
        public static Projectile Echo(Fighter f, Projectile like, Vector2 from, float angle, float stockDamage,
            float speed = -1, float range = -1, float force = -1, float scale = 1, Projectile prefabOverride = null)
        {
            if (f == null || !f.HasBody || f.Pc.CurrentGun == null) return null;
            // The prefab is chosen in order: the override, then the gun's shot prefab, then a copy
            // of like. A beam prefab is replaced by PlainRound unless an override was given.
            var prefab = prefabOverride ?? ShotPrefab(f.Pc.CurrentGun);
            bool reuse = false;
            if (prefab == null && like != null) { prefab = like; reuse = true; }
            if (prefabOverride == null && prefab != null && prefab.GetComponent<BeamController>() != null)
            {
                prefab = PlainRound(f);
                reuse = false;
            }
            if (prefab == null) return null;

            var go = SpawnManager.SpawnProjectile(prefab.gameObject, from, Quaternion.Euler(0, 0, angle));
            var p = go ? go.GetComponent<Projectile>() : null;
            if (p == null) return null;
            if (reuse)
            {
                var old = p.GetComponent<BulletTag>();
                // DestroyImmediate is used, not Destroy, because Destroy is deferred to the end of
                // the frame. OnShot would then still see the copied tag and return early.
                if (old != null) UnityEngine.Object.DestroyImmediate(old);
            }

            p.Owner = f.Pc;
            p.Shooter = f.Pc.specRigidbody;
            // Damage is always set to the given stock value. Speed, range and force come from
            // like, if given, and then from the explicit arguments.
            p.baseData.damage = stockDamage;
            if (like != null)
            {
                p.baseData.speed = like.baseData.speed;
                p.baseData.range = like.baseData.range;
                p.baseData.force = like.baseData.force;
            }
            // For speed and range, -1 means keep the current value. Force accepts 0 as a real
            // value, so its test is >= 0.
            if (speed > 0) p.baseData.speed = speed;
            if (range > 0) p.baseData.range = range;
            if (force >= 0) p.baseData.force = force;
            // Applies the changed base speed to the moving round.
            p.UpdateSpeed();
            p.collidesWithPlayer = true;

            // The player's bullet-scale stat is multiplied by the caller's scale, and scaling is
            // skipped when the result is about 1.
            float s = f.Pc.stats.GetStatValue(PlayerStats.StatType.PlayerBulletScale) * scale;
            if (!Mathf.Approximately(s, 1f)) p.RuntimeUpdateScale(s);

            // The flag is cleared in the finally even if OnShot throws. Otherwise every later real
            // shot would be treated as an echo.
            _echo = true;
            try { OnShot(f, p); return p; }
            finally { _echo = false; }
        }

        /// <summary>The same tint path the pistol uses on every bullet it makes.</summary>
        public static void Tint(Projectile p, Color c, int priority)
        {
            if (p == null) return;
            p.AdjustPlayerProjectileTint(c, priority, 0f);
        }

        // ---------------------------------------------------------------- rarities

        static void MakeSingularity(Fighter f, Projectile p, BulletTag tag)
        {
            // Worked example: 10 damage becomes 20, and with SingularityPower 1.5 it becomes 30.
            // Speed drops to 35%, range to 75% and scale to 2.2, then the big explosion is
            // attached.
            tag.Singularity = true;
            p.baseData.speed *= 0.35f;
            // Applies the reduced base speed to the moving round.
            p.UpdateSpeed();
            p.baseData.damage *= 2f;
            p.baseData.range *= 0.75f;
            p.RuntimeUpdateScale(2.2f);
            tag.TrailColor = new Color(0.55f, 0.25f, 1f);
            p.baseData.damage *= f != null ? GunBuild.For(f).SingularityPower : 1f;
            PartFx.AddSingularity(f, p);
            MakeExplosive(f, p, big: true);
        }

        /// <summary>Switches off the lights on a bullet, so hundreds of bullets do not mean hundreds of dynamic lights.</summary>
        public static void NoLight(Projectile p)
        {
            // Includes inactive children. The shared static list is filled and then cleared, so no
            // list is allocated per bullet.
            p.GetComponentsInChildren(true, _lights);
            for (int i = 0; i < _lights.Count; i++)
                if (_lights[i] && _lights[i].enabled) _lights[i].enabled = false;
            _lights.Clear();
        }

        static readonly List<Light> _lights = new List<Light>();

        /// <summary>
        /// Each gun id is warned about at most once and logged at most once.
        /// </summary>
        static readonly HashSet<int> _lookWarned = new HashSet<int>();
        static readonly HashSet<int> _lookLogged = new HashSet<int>();

        /// <summary>Makes a bullet look like the round of gun `gunId`: its sprite, material, animation, hit effects and rotation.</summary>
        public static void CopyLook(Projectile p, int gunId)
        {
            if (!_looks.TryGetValue(gunId, out var src))
            {
                var gun = PickupObjectDatabase.GetById(gunId) as Gun;
                src = null;
                if (gun != null && gun.DefaultModule != null)
                {
                    // The source is the gun's first projectile, or else its last charge
                    // projectile.
                    if (gun.DefaultModule.projectiles != null && gun.DefaultModule.projectiles.Count > 0)
                        src = gun.DefaultModule.projectiles[0];
                    else if (gun.DefaultModule.chargeProjectiles != null && gun.DefaultModule.chargeProjectiles.Count > 0)
                        src = gun.DefaultModule.chargeProjectiles[gun.DefaultModule.chargeProjectiles.Count - 1].Projectile;
                }
                // The result is cached even when null, so a gun with nothing to borrow costs one
                // lookup.
                _looks[gunId] = src;
            }
            if (src == null) return;
            var s = src.GetComponentInChildren<tk2dBaseSprite>(true);
            var d = p.sprite ?? p.GetComponentInChildren<tk2dBaseSprite>(true);
            if (s == null || d == null || s.Collection == null)
            {
                // The warning names which side lacked a sprite.
                if (_lookWarned.Add(gunId)) Plugin.Log.LogWarning($"[bullets] no sprite to borrow from gun {gunId} ({(s == null ? "source" : "bullet")})");
                return;
            }
            try
            {
                // The material mode is copied before SetSprite, so the rebuilt sprite uses the
                // source's mode.
                d.OverrideMaterialMode = s.OverrideMaterialMode;
                d.SetSprite(s.Collection, s.spriteId);

                // A source that overrides its material hands that material over; otherwise the sprite rebuilds its own.
                var sr = s.GetComponent<Renderer>();
                if (s.OverrideMaterialMode != 0 && sr != null && sr.sharedMaterial != null)
                    d.GetComponent<Renderer>().sharedMaterial = sr.sharedMaterial;
                else
                    d.ForceUpdateMaterial();

                // An animated source carries its default clip over; otherwise an animation left on the bullet is stopped.
                var sa = s.GetComponent<tk2dSpriteAnimator>();
                var da = d.GetComponent<tk2dSpriteAnimator>();
                if (sa != null && sa.Library != null && sa.DefaultClip != null)
                {
                    if (da == null) da = d.gameObject.AddComponent<tk2dSpriteAnimator>();
                    da.Library = sa.Library;
                    da.DefaultClipId = sa.DefaultClipId;
                    da.Play(sa.DefaultClip);
                }
                else if (da != null) da.Stop();
                if (src.hitEffects != null) p.hitEffects = src.hitEffects;
                p.shouldRotate = src.shouldRotate;
                if (_lookLogged.Add(gunId))
                    Plugin.Log.LogInfo($"[bullets] bullets now look like gun {gunId}'s: {s.Collection.name}#{s.spriteId} anim {(sa != null && sa.DefaultClip != null ? sa.DefaultClip.name : "-")} mat {(d.GetComponent<Renderer>().sharedMaterial ? d.GetComponent<Renderer>().sharedMaterial.shader.name : "-")}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[bullets] look from {gunId}: {e.Message}"); _looks[gunId] = null; }
        }

        internal static void MakeExplosive(Fighter f, Projectile p, bool big = false)
        {
            // A round gets at most one explosive modifier, so a second call leaves the first
            // blast's settings as they are.
            if (p.GetComponent<ExplosiveModifier>() != null) return;
            var em = p.gameObject.AddComponent<ExplosiveModifier>();
            em.doExplosion = true;
            em.explosionData = new ExplosionData();
            var shared = GameManager.Instance.Dungeon.sharedSettingsPrefab;
            em.explosionData.CopyFrom(big ? shared.DefaultExplosionData : shared.DefaultSmallExplosionData);
            // The blast never damages players through the game's own path and ignores the
            // shooter's body. For fighters that are not the local one, its game damage is zeroed
            // too.
            em.explosionData.damageToPlayer = 0f;
            em.explosionData.ignoreList = new List<SpeculativeRigidbody> { f.Pc.specRigidbody };
            if (!f.IsMine) em.explosionData.damage = 0f;
            var tag = p.GetComponent<BulletTag>();
            if (tag != null) tag.Explosive = true;

            // The blast's damage and radius grow with the build's explode power; the radius never drops below the stock one.
            float ep = GunBuild.For(f).ExplodePower;
            // Worked example with ExplodePower 2.25: damage is ×2.25, and a stock small radius of
            // 2.5 becomes 2.5 × 1.5 = 3.75. A stock radius of 5 gives min(5,3) × 1.5 = 4.5, so the
            // radius stays at 5.
            if (ep > 1.001f) em.explosionData.damage *= ep;
            float radius = Mathf.Min(em.explosionData.damageRadius, big ? 4f : 3f) * Mathf.Sqrt(ep);
            em.explosionData.damageRadius = Mathf.Max(em.explosionData.damageRadius, radius);
            // The slot is captured, not the fighter, and the handler resolves the fighter by slot
            // when the blast happens.
            int slot = f.Slot;
            // The blast damage is at least 8 before ExplodePower and is fixed at the moment the
            // modifier is attached.
            float dmg = Mathf.Max(8f, p.ModifiedDamage) * ep;
            p.OnDestruction += pr =>
            {
                // Nothing is recorded if the round is gone, or during Ceasefire.Sweeping or
                // Knot.Swallowing.
                if (!pr || Ceasefire.Sweeping || Knot.Swallowing) return;
                var em2 = pr.GetComponent<ExplosiveModifier>();
                // The modifier is looked up again at destruction, so turning doExplosion off later
                // cancels the record.
                if (em2 == null || !em2.doExplosion) return;
                Vector2 c = pr.specRigidbody ? pr.specRigidbody.UnitCenter : (Vector2)pr.transform.position;
                // Every client records the blast, but PvpHits is applied only when the attacker in
                // that slot is the local fighter.
                FighterHealth.RecordBlast(c, slot, dmg, radius);
                var at = MatchState.BySlot(slot);
                if (at != null && at.IsMine) PvpHits.Blast(at, c, radius, dmg);
            };
        }

        /// <summary>The round this gun's default module fires: its first projectile, or else its last charge projectile.</summary>
        public static Projectile ShotPrefab(Gun g)
        {
            var mod = g != null ? g.DefaultModule : null;
            if (mod == null) return null;
            // Null entries are skipped. Charge projectiles are scanned from the last backward, and
            // the first non-null one is returned.
            if (mod.projectiles != null && mod.projectiles.Count > 0 && mod.projectiles[0] != null) return mod.projectiles[0];
            if (mod.chargeProjectiles != null)
                for (int i = mod.chargeProjectiles.Count - 1; i >= 0; i--)
                    if (mod.chargeProjectiles[i] != null && mod.chargeProjectiles[i].Projectile != null)
                        return mod.chargeProjectiles[i].Projectile;
            return null;
        }

        /// <summary>The round it flies as when what it is holding has no bullet of its own or fires a beam: gun 89's.</summary>
        public static Projectile PlainRound(Fighter f)
        {
            var g = f != null && f.HasBody ? f.Pc.CurrentGun : null;
            var mod = g != null ? g.DefaultModule : null;
            var prefab = mod != null && mod.projectiles != null && mod.projectiles.Count > 0 ? mod.projectiles[0] : null;
            // Falls back to gun 89's first projectile when the held gun has no first projectile,
            // when that projectile is a beam, or when the module's shoot style is Beam. The result
            // may still be null.
            if (prefab == null || prefab.GetComponent<BeamController>() != null || (mod != null && mod.shootStyle == ProjectileModule.ShootStyle.Beam))
            {
                var grip = PickupObjectDatabase.GetById(89) as Gun;
                prefab = grip != null && grip.DefaultModule != null && grip.DefaultModule.projectiles != null && grip.DefaultModule.projectiles.Count > 0
                    ? grip.DefaultModule.projectiles[0] : null;
            }
            return prefab;
        }

        /// <summary>A ring of `n` plain rounds around the fighter, owned by them.</summary>
        public static void Nova(Fighter f, int n)
        {
            Hang.At = "BulletFx.Nova";
            if (f == null || !f.HasBody || n <= 0 || f.Pc.CurrentGun == null) return;
            n = Mathf.Min(n, Room);
            var origin = f.Pc.specRigidbody.UnitCenter;
            // A random start keeps successive rings from lining up.
            float start = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < n; i++)
                Enqueue(new Spawn { F = f, Kind = RingSpawn, From = origin, Angle = start + 360f * Frac(i * 0.618034f), Dmg = 6f });
            PumpSpawns();
        }

        /// <summary>A pellet of the round that hit breaks into `n`, flying apart the way it was travelling.</summary>
        public static void Split(Fighter f, Projectile src, Vector2 pos, Vector2 dir, int n, float dmg)
        {
            Hang.At = "BulletFx.Split";
            if (f == null || !f.HasBody || n <= 0 || f.Pc.CurrentGun == null) return;
            int asked = n;
            n = Mathf.Min(n, Room);
            // The base is reversed here and 180° is added back per shard below, so the net
            // direction follows dir. A near-zero dir picks a random direction.
            float baseAngle = dir.sqrMagnitude > 0.01f ? dir.ToAngle() + 180f : UnityEngine.Random.Range(0f, 360f);
            // The spread is 110° for up to 6 shards and widens 6° per extra shard. For example, 10
            // shards give 134°, and 38 or more are capped at 300°.
            float spread = Mathf.Min(300f, 110f + 6f * Mathf.Max(0, asked - 6));
            for (int i = 0; i < n; i++)
            {
                // A single shard flies straight along dir. Every shard gets ±6° of random jitter.
                float a = baseAngle + (asked == 1 ? 0f : (Frac(0.5f + i * 0.618034f) - 0.5f) * spread) + 180f + UnityEngine.Random.Range(-6f, 6f);
                // Each shard starts 0.35 units out along its own angle, so shards do not begin
                // stacked on one point.
                Enqueue(new Spawn { F = f, Kind = ShardSpawn, From = pos + BraveMathCollege.DegreesToVector(a, 0.35f), Angle = a, Dmg = dmg });
            }
            PumpSpawns();
        }

        /// <summary>One plain round, owned by the fighter and tagged as theirs.</summary>
        static void Plain(Fighter f, Vector2 at, float angle, float dmg, float range = -1, float scale = 1)
        {
            // Plain is tagged here but is not passed through OnShot, so crits, boosts, explosions
            // and mirrors are not applied to it.
            var prefab = PlainRound(f);
            if (prefab == null) return;

            var go = SpawnManager.SpawnProjectile(prefab.gameObject, at, Quaternion.Euler(0, 0, angle));
            var p = go ? go.GetComponent<Projectile>() : null;
            if (p == null) return;
            p.Owner = f.Pc;
            p.Shooter = f.Pc.specRigidbody;
            p.baseData.damage = dmg;
            if (range > 0) p.baseData.range = range;
            p.collidesWithPlayer = true;
            if (!Mathf.Approximately(scale, 1f)) p.RuntimeUpdateScale(scale);
            p.gameObject.AddComponent<BulletTag>().Init(f, GunBuild.For(f), p, true);
            NoLight(p);
        }

        /// <summary>
        /// Speed, Range and Force are read only for SpraySpawn. The other kinds ignore them.
        /// </summary>
        struct Spawn
        {
            public Fighter F;
            public byte Kind;
            public Vector2 From;
            public float Angle, Dmg;
            public float Speed, Range, Force;
        }
        /// <summary>
        /// Starts at -1 so the first TakeBudget call always begins a fresh frame.
        /// </summary>
        static int _budgetFrame = -1;
        static readonly Stopwatch _budgetClock = new Stopwatch();

        /// <summary>
        /// After a tint shader change, remembers the material the bullet's sprite now renders with.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "ChangeTintColorShader")]
        static class TintMatPatch
        {
            /// <summary>
            /// Adds OwnedMaterial once per projectile and overwrites its M each time the tint
            /// shader changes. Exceptions are swallowed so the patched call always completes.
            /// </summary>
            static void Postfix(Projectile __instance)
            {
                try
                {
                    if (__instance == null || __instance.sprite == null) return;
                    var r = __instance.sprite.renderer;
                    if (r != null && r.sharedMaterial != null)
                    {
                        var keep = __instance.GetComponent<OwnedMaterial>();
                        if (keep == null) keep = __instance.gameObject.AddComponent<OwnedMaterial>();
                        keep.M = r.sharedMaterial;
                    }
                }
                catch { }
            }
        }
    }
}
