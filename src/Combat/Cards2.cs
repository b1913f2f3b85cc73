/*
 * Applies the effects of string-named cards found in a fighter's GunBuild. It scales the damage of
 * each outgoing and incoming hit, reshapes or adds projectiles when a shot is fired, runs procs
 * after hits and kills, and adds roll and blank passives. All state is static and shared across
 * fighters: a cooldown table, per-shooter mark, hex and tracker tables, weakspot and fusion
 * counters, short laser lines, sticky grenades and a queue of delayed actions. Tick must run every
 * frame, because it runs the queued actions, draws and damages the lines, and detonates the
 * stickies. Clear empties most of this state.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// Second card set: damage, shot, hit, kill, roll and blank effects, plus their per-frame upkeep.
    /// </summary>
    public static class Cards2
    {
        /// <summary>
        /// Cooldown table written by Ready: packed key → Time.time at which that cooldown ends.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> _cool = new Dictionary<long, float>();
        /// <summary>
        /// Keyed by PKey(shooter, target); holds the expiry of a mark that gives this shooter 1.15x
        /// damage against that target.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> _marks = new Dictionary<long, float>();
        /// <summary>
        /// Keyed by PKey like _marks; x holds the stack count and y the time the stacks expire.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, Vector2> _hex = new Dictionary<long, Vector2>(); // stacks, expiry
        /// <summary>pair → expiry: defender currently marked by this shooter's shot.</summary>
        private static readonly System.Collections.Generic.Dictionary<long, float> _tracked = new Dictionary<long, float>();
        /// <summary>
        /// Leaves _cool and _reloading untouched; a cooldown entry stops blocking once its time
        /// passes, and _reloading is overwritten every Tick.
        /// </summary>
        public static void Clear() { _marks.Clear(); _hex.Clear(); _tracked.Clear(); _lines.Clear(); _sticky.Clear(); _later.Clear(); _fusion.Clear(); _weakTarget.Clear(); _weakCount.Clear(); }

        /// <summary>
        /// Queues an action for Tick, which runs it on the first frame at or after Time.time +
        /// delay; the action may run after its fighter has died, so each caller re-checks HasBody
        /// and CanFight inside it.
        /// </summary>
        private static void Do(float delay, Action a)
        {
            _later.Add(new Later { At = Time.time + delay, Do = a });
        }
        /// <summary>
        /// Check-and-arm cooldown: returns false while the key is still cooling and does not extend
        /// it; otherwise arms it for cd seconds and returns true.
        /// </summary>
        public static bool Ready(int slot, int kind, int target, float cd)
        {
            // Packs slot above bit 40, kind in bits 32–39 and target in the low 32 bits; slot 2,
            // kind 21, target 0 gives 2<<40 | 21<<32.
            long k = ((long)slot << 40) | ((long)kind << 32) | (uint)target;
            float at;
            if (_cool.TryGetValue(k, out at) && Time.time < at) return false;
            _cool[k] = Time.time + cd;
            // Size cap: once there are more than 4000 keys the whole table is dropped, so every
            // cooldown becomes ready again at once.
            if (_cool.Count > 4000) _cool.Clear();
            return true;
        }

        /// <summary>Stable key for whatever a shot hit.</summary>
        private static long TKey(Fighter v, AIActor e)
        {
            // Fighters map to 1000000 + slot and enemies to their instance ID; 0 means no target,
            // and OutMult skips all per-target effects for it.
            if (v != null) return 1000000L + v.Slot;
            return e != null ? e.GetInstanceID() : 0; // enemies: stable within a scene
        }
        /// <summary>Per-shooter target key: clients must count each shooter's streak
        /// independently, or one shooter's shot resets another's combo.</summary>
        private static long PKey(Fighter a, long target) { return ((long)a.Slot << 48) ^ target; }
        /// <summary>
        /// True while a's tracker mark on v is unexpired; OutMult sets it for 4s when a tracker
        /// shot hits a fighter.
        /// </summary>
        public static bool Tracked(Fighter a, Fighter v) { float t; return a != null && v != null && _tracked.TryGetValue(PKey(a, TKey(v, null)), out t) && Time.time < t; }
        /// <summary>The unique round-leader, or null on a tie.</summary>
        private static Fighter Leader()
        {
            // best stays null and score stays 0 until someone has a win, so a round with no wins
            // yet returns null.
            Fighter best = null;
            int score = 0;
            bool tie = false;
            // A higher score clears an earlier tie. Wins 1,1,3 give the 3; wins 2,2 give null;
            // wins 3,1,1 give the 3, since the 1s never equal score.
            foreach (var f in MatchState.Fighters)
            {
                if (f.RoundWins > score) { score = f.RoundWins; best = f; tie = false; }
                else if (f.RoundWins == score && score > 0) tie = true;
            }
            return tie ? null : best;
        }

        // ---------------------------------------------------------------- damage-side

        /// <summary>Multiplies outgoing damage of one shot on the shooter's machine.</summary>
        public static float OutMult(Fighter a, Fighter v, AIActor e, BulletTag tag)
        {
            // Each matching card multiplies m, so bonuses compound: steady with zen at full health
            // gives 1.15 × 1.25 = 1.4375.
            var b = GunBuild.For(a);
            if (b.FxN.Count == 0) return 1f;
            float m = 1f;
            float now = Time.time;
            var s = Relics2.S(a);
            // Needs StillSince to be at least 0.5s in the past.
            if (b.Has("steady") && now - s.StillSince >= 0.5f) m *= 1.15f;
            // Scales with missing health: at 25 of 100 hp, 1 − 0.25 = 0.75, so the factor is 1 +
            // 0.3 × 0.75 = 1.225; at full health it is 1.
            if (b.Has("bloodied") && a.MaxHp > 0f) m *= 1f + 0.3f * Mathf.Clamp01(1f - a.Hp / a.MaxHp);
            // Within 0.5 of max counts as full, so fractional health can still qualify.
            if (b.Has("zen") && a.Hp >= a.MaxHp - 0.5f) m *= 1.25f;
            if (v != null && b.Has("bounty_scope") && (v.HasBounty || v == Leader())) m *= 1.25f; // hunt the bounty; the leader counts as one
            if (e != null && b.Has("hunter")) m *= 1.25f;
            // Everything in this block needs a real target; a shot that hit nothing (key 0) skips
            // marks, hex, weakspot and tracker.
            var tk = TKey(v, e);
            if (tk != 0)
            {
                var mk = PKey(a, tk);
                float mt;
                if (_marks.TryGetValue(mk, out mt) && now < mt) m *= 1.15f;
                if (b.Has("hex"))
                {
                    Vector2 h;
                    _hex.TryGetValue(mk, out h);
                    // Stacks are read before the increment, so the first hit gets ×1.00 and the
                    // third hit in a chain ×1.08. The count caps at 10 (×1.40 at most). The 3s
                    // expiry restarts on each hit, and a lapse resets the count to 0.
                    int st = now < h.y ? (int)h.x : 0;
                    m *= 1f + 0.04f * st;
                    _hex[mk] = new Vector2(Mathf.Min(10, st + 1), now + 3f);
                }
                if (b.Has("weakspot"))
                {
                    long last;
                    // One counter per shooter, not per target: hitting a different target restarts
                    // the count, so only every third consecutive hit on the same target crits.
                    if (!_weakTarget.TryGetValue(a, out last) || last != tk) { _weakTarget[a] = tk; _weakCount[a] = 0; }
                    int shots; int cur = _weakCount.TryGetValue(a, out shots) ? shots : 0;
                    int n = cur + 1;
                    _weakCount[a] = n;
                    // Crit factor is the build's CritMult but never below 1.5.
                    if (n % 3 == 0) { m *= Mathf.Max(1.5f, b.CritMult); Sfx.CritHit(); }
                }
                // Marks are per shooter pair, so one shooter's marks never boost another shooter's
                // damage.
                if (tag != null && tag.Mark) _marks[mk] = now + 3f;
                // Tracker marks only fighters; v is null for enemies.
                if (v != null && b.Has("tracker")) _tracked[mk] = now + 4f;
            }
            return m;
        }

        /// <summary>Multiplies incoming damage for the defender. direct = hitbox / explosion.</summary>
        public static float IncomingCut(Fighter f, float dmg, Fighter a, HitKind kind, bool direct)
        {
            // Cuts multiply: tank plus blast_charm against an explosion gives 0.9 × 0.7 = 0.63.
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0) return 1f;
            float m = 1f;
            var s = Relics2.S(f);
            if (b.Has("tank")) m *= 0.9f;
            if (kind == HitKind.Explosion && b.Has("blast_charm")) m *= 0.7f;
            // Halves one direct hit, then waits 8s; DreamReady is per fighter, so the cooldown
            // starts on the hit it halved.
            if (direct && b.Has("dreamcatcher") && Time.time >= s.DreamReady)
            {
                s.DreamReady = Time.time + 8f;
                m *= 0.5f;
                if (f.HasBody) Particles.Burst(f.Center, new Color(0.8f, 0.65f, 1f), 10, 3f, 0.4f, 0.1f, Particles.Shape.Puff, default(Vector2), 360f);
            }
            // Bulwark needs the defender to have stood still for 1s and the attacker to lie within
            // acos(0.3) ≈ 72.5° of the defender's aim.
            if (direct && b.Has("bulwark") && a != null && a.HasBody && Time.time - s.StillSince >= 1f && f.HasBody)
            {
                var aim = Relics2.Aim(f);
                var to = PvpHits.BodyCenter(a) - f.Center;
                if (Vector2.Dot(aim, to.normalized) > 0.3f) m *= 0.6f;
            }
            return m;
        }

        /// <summary>After a fighter takes a hit (authority side): countdowns and procs.</summary>
        public static void AfterHit(Fighter f, float dmg, int attacker, HitKind kind, bool direct)
        {
            // Runs after damage has landed. Rage stacks cap at 15, and Stats turns each stack into
            // +0.03 fire rate, so +0.45 at most.
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0) return;
            var s = Relics2.S(f);
            if (b.Has("rage") && direct) s.RageStacks = Mathf.Min(15, s.RageStacks + 1);
            // Fires at most once per 2s. The pulse plays locally and Ev.Shock is sent so other
            // machines replay it in OnMsg, then Relics2.Hurt hits the area around the fighter.
            if (b.Has("shock_stock") && direct && Time.time >= s.ShockStockReady && f.HasBody)
            {
                s.ShockStockReady = Time.time + 2f;
                ShockPulse(f.Center);
                Relics2.SendFromCards(Relics2.Ev.Shock, f, 0, 0, f.Center, Vector2.zero, 0f);
                Relics2.Hurt(f, f.Center, 2f, 0f, 6f, 0f, 0f, 40f, 0f, null, null);
            }
            // attacker is a slot and may resolve to null, which skips voodoo.
            var a = MatchState.BySlot(attacker);
            // no echo for relic kinds or debuff ticks: a retort must never feed a cascade
            if (b.Has("voodoo") && a != null && a != f && kind != HitKind.Relic && kind != HitKind.Fall && !IsDot(kind))
            {
                // Returns 20% of the landed hit, flagged Relic so the return can never echo back.
                PvpHits.Direct(f, a, dmg * 0.2f, Vector2.zero, false, HitKind.Relic);
                if (a.HasBody) Particles.Burst(PvpHits.BodyCenter(a), new Color(0.65f, 0.4f, 0.25f), 5, 2f, 0.3f, 0.08f, Particles.Shape.Block, default(Vector2), 360f);
            }
        }
        /// <summary>
        /// Burn and Toxin are the damage-over-time kinds.
        /// </summary>
        private static bool IsDot(HitKind k) { return k == HitKind.Burn || k == HitKind.Toxin; }
        public static float MaxHpMult(Fighter f)
        {
            // +3% max health per round kill, capped at 10 kills: 4 kills give 1.12 and 10 or more
            // give 1.30.
            return GunBuild.For(f).Has("vital") ? 1f + 0.03f * Mathf.Min(10, Relics2.S(f).RoundKills) : 1f;
        }
        /// <summary>
        /// Adds to speed and rof passed by ref, so callers pass in base values. Between 0.35s and
        /// 0.5s after a shot, neither shoot_speed nor sprinter applies.
        /// </summary>
        public static void Stats(Fighter f, RelicState s, ref float speed, ref float rof)
        {
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0) return;
            float since = Time.time - f.LastShotAt;
            if (b.Has("shoot_speed") && since < 0.35f) speed += 0.10f;
            if (b.Has("sprinter") && since > 0.5f) speed += 0.15f;
            if (b.Has("rage")) rof += 0.03f * s.RageStacks;
        }

        // ---------------------------------------------------------------- shot-side

        public static void OnShot(Fighter f, Projectile p, BulletTag tag)
        {
            // Returns early when the build has no cards, when the projectile or tag is missing,
            // while BulletFx.InEcho is set, or when the tag is a shard.
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0 || p == null || tag == null || BulletFx.InEcho || tag.Shard) return;
            // NEVER: a beam runs continuously, so any per-shot effect (echo, strafing, shock
            // stock...) spews a second beam that stays drawn after the real one stops.
            if (p.GetComponent<BeamController>() != null) return;
            var s = Relics2.S(f);
            float now = Time.time;
            // One counter serves every "every Nth shot" card, so their cycles line up: shot 12
            // triggers the 3rd-, 4th- and 6th-shot cards together. Shots that fusion swallows
            // still count.
            int n = ++s.ShotN;
            // Uses the velocity direction when the body moves noticeably, otherwise the
            // transform's z rotation.
            float ang = p.specRigidbody && p.specRigidbody.Velocity.sqrMagnitude > 0.01f ? p.specRigidbody.Velocity.ToAngle() : p.transform.eulerAngles.z;
            Vector2 from = ((Component)p).transform.position;
            // For example, projectile damage 15 with DamageMult 1.5 gives dmg 10.
            float dmg = p.baseData.damage / Mathf.Max(0.01f, b.DamageMult); // pre-multiplier damage, so echoes don't compound

            // Fusion: two of every three shots are destroyed in flight and their pre-multiplier
            // damage banked; the third receives the bank. With base 10 and DamageMult 1.5: shots 1
            // and 2 bank 20, shot 3 becomes 15 + 20 × 1.5 = 45, and dmg becomes 30.
            if (b.Has("fusion"))
            {
                float carried;
                _fusion.TryGetValue(f, out carried);
                // The return skips every later card for a swallowed shot, and any exception from
                // DieInAir is ignored.
                if (n % 3 != 0) { _fusion[f] = carried + dmg; Ceasefire.Quiet(p); try { p.DieInAir(true, false, false, true); } catch { } return; }
                _fusion[f] = 0f;
                p.baseData.damage += carried * b.DamageMult; // third shot: make up for the two.
                dmg = p.baseData.damage / Mathf.Max(0.01f, b.DamageMult);
                p.RuntimeUpdateScale(1.8f);
                BulletFx.Tint(p, new Color(1f, 0.5f, 1f), 9);
            }
            // RailReady holds the previous shot's time and is updated on every shot, so a railgun
            // shot needs a 0.6s gap before it; continuous faster fire never rails.
            bool ready = now - s.RailReady >= 0.6f;
            s.RailReady = now;
            if (b.Has("railgun") && ready) { Rail(p, 3f, new Color(0.6f, 0.95f, 1f)); Particles.Burst(from, new Color(0.6f, 0.95f, 1f), 10, 6f, 0.25f, 0.08f, Particles.Shape.Spark, BraveMathCollege.DegreesToVector(ang, 1f), 20f); }
            // The sunbeam fires 10 echoes spaced 0.1s apart (0 to 0.9s). Each uses the gun's angle
            // at that moment and 80% of dmg, is railed at ×1, and gets +12 burn. The next sunbeam
            // waits 10s.
            if (b.Has("solar") && now >= s.SolarReady)
            {
                // Ready is set before the delayed beams fire.
                s.SolarReady = now + 10f;
                Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "SUNBEAM!", new Color(1f, 0.9f, 0.3f), 0.8f, 22);
                for (int i = 0; i < 10; i++)
                    Do(0.1f * i, delegate ()
                    {
                        if (f.HasBody && f.CanFight && f.Pc.CurrentGun != null) { var e = BulletFx.Echo(f, null, f.Center, f.Pc.CurrentGun.CurrentAngle, dmg * 0.8f, 40f, -1f, -1f); if (e != null) { Rail(e, 1f, new Color(1f, 0.9f, 0.3f)); var t = e.GetComponent<BulletTag>(); if (t != null) t.XBurn += 12f; } }
                    });
            }
            // Rail triples speed and this halves it, so a harpoon ends at 1.5× speed, 2× damage
            // and 99 extra pierce.
            if (b.Has("harpoon") && n % 5 == 0) { Rail(p, 2f, new Color(0.65f, 0.75f, 0.85f)); p.baseData.speed /= 2f; p.UpdateSpeed(); }
            // Every 4th shot: half speed, 2.4× size and explosive.
            if (b.Has("cannon") && n % 4 == 0) { p.baseData.speed *= 0.5f; p.UpdateSpeed(); p.RuntimeUpdateScale(2.4f); BulletFx.Tint(p, new Color(0.25f, 0.25f, 0.3f), 9); BulletFx.MakeExplosive(f, p, true); }
            // Every 5th shot slows to 0.6×; OnDestruction leaves a fire zone where it ends, except
            // while Ceasefire.Sweeping.
            if (b.Has("magma_lob") && n % 5 == 0)
            {
                p.baseData.speed *= 0.6f; p.UpdateSpeed();
                p.RuntimeUpdateScale(1.8f); BulletFx.Tint(p, new Color(1f, 0.35f, 0.05f), 9);
                // a fiery zone where the lob lands
                p.OnDestruction += delegate (Projectile pr)
                {
                    if (!pr || Ceasefire.Sweeping) return;
                    var pos = (pr.specRigidbody ? pr.specRigidbody.UnitCenter : (Vector2)pr.transform.position);
                    Zones.Add(f, Zones.Kind.Fire, pos, 1.5f, 3.5f, false, false);
                    Particles.Burst(pos, new Color(1f, 0.45f, 0.08f), 14, 5f, 0.4f, 0.12f, Particles.Shape.Ember, default(Vector2), 360f);
                };
            }
            // Triggers on the last round of the clip (1 or fewer remaining), and never when the
            // build has NoReload.
            if (b.Has("grenade_mag") && f.HasBody && f.Pc.CurrentGun != null && !b.NoReload && f.Pc.CurrentGun.ClipShotsRemaining <= 1)
            { p.RuntimeUpdateScale(1.4f); p.baseData.speed *= 0.75f; p.UpdateSpeed(); BulletFx.Tint(p, new Color(0.45f, 0.55f, 0.3f), 9); BulletFx.MakeExplosive(f, p, false); }
            // Every 6th shot: reuses or adds a pierce modifier, adds one penetration, and puts 25
            // chill on the tag.
            if (b.Has("ice_shard") && n % 6 == 0) { var py = p.GetComponent<PierceProjModifier>() ?? p.gameObject.AddComponent<PierceProjModifier>(); py.penetration += 1; tag.XChill += 25f; BulletFx.Tint(p, new Color(0.7f, 0.95f, 1f), 8); }
            if (b.Has("thunder_bolt") && n % 4 == 0) { tag.Bolt = true; BulletFx.Tint(p, new Color(1f, 0.95f, 0.4f), 8); }
            if (b.Has("marker") && n % 5 == 0) { tag.Mark = true; BulletFx.Tint(p, new Color(1f, 0.3f, 0.3f), 7); }
            if (b.Has("wasp") && n % 3 == 0) { tag.HomeOn(2f, 0); tag.XToxin += 15f; BulletFx.Tint(p, new Color(1f, 0.85f, 0.1f), 8); }
            // Bola comes from a cooldown, not a shot count: the first shot after each 8s window.
            if (b.Has("bola") && now >= s.BolaReady) { s.BolaReady = now + 8f; tag.Bola = true; BulletFx.Tint(p, new Color(0.8f, 0.65f, 0.4f), 9); }
            if (b.Has("glue")) { tag.Glue = true; }
            if (b.Has("heat_seek")) tag.HomeOn(3f, 1);
            if (b.Has("tracker")) tag.HomeOn(0.8f, 2);
            // Needs an existing BounceProjModifier; without one these cards do nothing for this
            // projectile.
            if (b.Has("bounce_seek") || b.Has("mercury"))
            {
                var by = p.GetComponent<BounceProjModifier>();
                if (by != null)
                {
                    bool seek = b.Has("bounce_seek"), merc = b.Has("mercury");
                    // splits is captured per projectile, so mercury splits at most twice per
                    // bullet. Each split throws 3 shards back along −Direction at 40% of the
                    // bullet's current damage.
                    int splits = 0;
                    by.OnBounce += delegate
                    {
                        if (!p) return;
                        if (seek) tag.HomeOn(2.5f, 0);
                        if (merc && splits++ < 2)
                        {
                            var at = p.specRigidbody ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
                            BulletFx.Split(f, p, at, -p.Direction, 3, p.baseData.damage * 0.4f);
                        }
                    };
                }
            }
            // Reuses the PartShot component if one exists and calls Init for any of these five
            // cards.
            if (b.Has("airburst") || b.Has("smart") || b.Has("rebound") || b.Has("prism_split") || b.Has("cluster"))
                (p.gameObject.GetComponent<PartShot>() ?? p.gameObject.AddComponent<PartShot>()).Init(f, p, tag, b);
            // Twin: a parallel echo offset 0.35 units to the left of the aim, at full
            // pre-multiplier damage.
            if (b.Has("twin") && f.HasBody) { var perp = BraveMathCollege.DegreesToVector(ang + 90f, 0.35f); BulletFx.Echo(f, p, from + perp, ang, dmg, -1f, -1f, -1f, 1f); }
            if (b.Has("flamer"))
            {
                // Flamer: an extra short flame within ±10° of the aim at 30% damage, with +12
                // burn.
                var fp = BulletFx.Echo(f, null, from, ang + UnityEngine.Random.Range(-10f, 10f), dmg * 0.3f, 9f, 3.2f, 0f, 1.2f);
                if (fp != null) { BulletFx.Tint(fp, new Color(1f, 0.45f, 0.1f), 9); var ft = fp.GetComponent<BulletTag>(); if (ft != null) ft.XBurn += 12f; }
            }
            // Captures the shot's position and angle now, so the echo 0.3s later repeats the
            // original line at half damage even if the shooter has moved.
            if (b.Has("echo_shot"))
            {
                float a0 = ang;
                Do(0.3f, delegate ()
                {
                    if (f.HasBody && f.CanFight) { var e = BulletFx.Echo(f, null, from, a0, dmg * 0.5f); if (e != null) BulletFx.Tint(e, new Color(0.75f, 0.65f, 1f), 7); }
                });
            }
            // Fanning applies only when the gun's default module is semi-automatic: two extra
            // echoes at 0.07s and 0.14s follow the current aim ±4°.
            if (b.Has("fanning") && f.HasBody && f.Pc.CurrentGun != null && f.Pc.CurrentGun.DefaultModule != null && f.Pc.CurrentGun.DefaultModule.shootStyle == ProjectileModule.ShootStyle.SemiAutomatic)
            {
                for (int i = 1; i <= 2; i++)
                    Do(0.07f * i, delegate ()
                    {
                        if (f.HasBody && f.CanFight && f.Pc.CurrentGun != null) BulletFx.Echo(f, null, f.Center, f.Pc.CurrentGun.CurrentAngle + UnityEngine.Random.Range(-4f, 4f), dmg);
                    });
            }
            // The line runs from the muzzle to a clear point at most 6 units out and lasts 0.3s;
            // past 60 lines the oldest is dropped. Tick draws and damages it.
            if (b.Has("laser_line"))
            {
                Vector2 dir = BraveMathCollege.DegreesToVector(ang, 1f);
                Vector2 end = Relics2.ClearLine(from, dir, 6f);
                _lines.Add(new Line { Owner = f, A = from, B = end, Until = now + 0.3f });
                if (_lines.Count > 60) _lines.RemoveAt(0);
            }
            // Every 6th shot.
            if (b.Has("shockwave") && n % 6 == 0) Shockwave(f, from, ang);
            // Only on the owner's machine, and at most once per 0.1s through Ready kind 20.
            if (b.Has("recoil") && f.IsMine && f.HasBody && f.Pc.knockbackDoer && Ready(f.Slot, 20, 0, 0.1f))
                f.Pc.knockbackDoer.ApplyKnockback(-BraveMathCollege.DegreesToVector(ang, 1f), 3f);
        }

        /// <summary>
        /// Reuses or adds a pierce modifier, adds 99 penetration, scales damage by dmgMult and
        /// triples speed; UpdateSpeed applies the new baseData.speed.
        /// </summary>
        private static void Rail(Projectile p, float dmgMult, Color col)
        {
            var py = p.GetComponent<PierceProjModifier>() ?? p.gameObject.AddComponent<PierceProjModifier>();
            py.penetration += 99;
            p.baseData.damage *= dmgMult;
            p.baseData.speed *= 3f;
            p.UpdateSpeed();
            p.RuntimeUpdateScale(1.4f);
            BulletFx.Tint(p, col, 10);
        }

        /// <summary>
        /// Particles play on every machine, but only the owner's machine calls Hurt. The four
        /// circles at r = 1..4 have radii 1.5, 1.8, 2.1 and 2.4, and one HashSet is passed to all
        /// four calls.
        /// </summary>
        private static void Shockwave(Fighter f, Vector2 from, float ang)
        {
            // Nine puffs fanned around the aim; the owner then deals damage along the aim line.
            for (int i = -4; i <= 4; i++)
            {
                var o = BraveMathCollege.DegreesToVector(ang + i * 11f, 1f);
                Particles.One(from, o * 9f, new Color(0.8f, 0.8f, 1f, 0.8f), 0.4f, 0.16f, Particles.Shape.Puff);
            }
            if (!f.IsMine) return;
            var dir = BraveMathCollege.DegreesToVector(ang, 1f);
            var hit = new HashSet<int>();
            for (float r = 1f; r <= 4f; r += 1f)
                Relics2.Hurt(f, from + dir * r, 1.2f + r * 0.3f, 25f, 14f, 0f, 0f, 0f, 0f, null, hit);
        }

        // ---------------------------------------------------------------- hit/kill-side

        private static void ShockPulse(Vector2 at)
        {
            // Visuals and sound only; used for the local shock_stock proc and for the Ev.Shock
            // message in OnMsg.
            Particles.Burst(at, new Color(0.6f, 0.8f, 1f), 18, 6f, 0.3f, 0.1f, Particles.Shape.Block, default(Vector2), 360f);
            for (int i = 0; i < 3; i++) Particles.Lightning(at, at + UnityEngine.Random.insideUnitCircle * 2f, new Color(0.7f, 0.85f, 1f));
            Sfx.ShockDischarge();
        }

        /// <summary>Hit on a fighter (client's shot; authority owns the status + stat logic too).</summary>
        public static void OnHitFighter(Fighter a, Fighter v, Projectile p, BulletTag tag, float dmg)
        {
            // Sends a status only when the tag carries some element, then runs the shared own-hit
            // procs at the victim's body center.
            if (a == null || v == null || tag == null) return;
            if ((tag.XBurn + tag.XChill + tag.XShock + tag.XToxin) > 0f) PvpHits.SendStatus(a, v, tag.XBurn, tag.XChill, tag.XShock, tag.XToxin);
            AfterOwnHit(a, PvpHits.BodyCenter(v), v, null, tag, dmg);
        }
        /// <summary>Heals 2 hp per hit, at most 8 per second, on the shooter's own machine.</summary>
        public static void BloodFeed(Fighter a, GunBuild b)
        {
            // Only the shooter's machine heals, and only a living fighter with positive max
            // health.
            if (a == null || b == null || !b.Has("blood_feed") || a.MaxHp <= 0f || !a.IsMine || a.Dead) return;
            var st = Relics2.S(a);
            // Each 1s window refills the budget to 8 and each hit spends 2, so at most 4 heals per
            // window. HealMult scales the healing, not the budget.
            if (Time.time >= st.BloodNext) { st.BloodNext = Time.time + 1f; st.BloodBudget = 8f; }
            if (st.BloodBudget >= 2f) { st.BloodBudget -= 2f; a.Hp = Mathf.Min(a.MaxHp, a.Hp + 2f * Status.HealMult(a)); }
        }
        /// <summary>Hit on an enemy (damage scaled down by 1.6).</summary>
        public static void OnHitEnemy(Fighter a, AIActor e, Projectile p, BulletTag tag, float dmg)
        {
            // Runs only on the shooter's machine, and chill and shock are applied only by the
            // authority. Damage is divided by 1.6 before crediting and procs: 16 becomes 10.
            if (a == null || e == null || tag == null || !a.IsMine) return;
            BloodFeed(a, GunBuild.For(a));
            if (NetSession.IsAuthority)
            {
                if (tag.XChill > 0f) Status.ChillEnemy(e, tag.XChill);
                if (tag.XShock > 0f) Status.ShockEnemy(e, a, tag.XShock);
            }
            Relics2.OnDealt(a, dmg / 1.6f);
            AfterOwnHit(a, ((GameActor)e).CenterPosition, null, e, tag, dmg / 1.6f);
        }

        /// <summary>
        /// Bolt and MiniBlast come from the bullet's tag, so they run before the empty-build check.
        /// Bolt chains half the damage with 3 passed as the chain count.
        /// </summary>
        private static void AfterOwnHit(Fighter a, Vector2 at, Fighter v, AIActor e, BulletTag tag, float dmg)
        {
            var b = GunBuild.For(a);
            if (tag.Bolt)
            {
                PvpHits.Chain(a, at, v, e, dmg * 0.5f, 3);
                Particles.Burst(at, new Color(1f, 0.95f, 0.4f), 8, 5f, 0.25f, 0.08f, Particles.Shape.Block, default(Vector2), 360f);
            }
            if (tag.MiniBlast)
            {
                Particles.Burst(at, new Color(1f, 0.55f, 0.2f), 14, 5f, 0.35f, 0.12f, Particles.Shape.Ember, default(Vector2), 360f);
                Relics2.Hurt(a, at, 1.3f, 8f, 6f, 0f, 0f, 0f, 0f, v, null);
            }
            if (b.FxN.Count == 0) return;
            // Shards are excluded. Ready kind 21 limits thunderclap to one blast per 0.08s per
            // shooter, at 40% of the hit's damage.
            if (b.Has("thunderclap") && !tag.Shard && Ready(a.Slot, 21, 0, 0.08f))
            {
                Particles.Burst(at, new Color(0.85f, 0.85f, 1f), 10, 5f, 0.25f, 0.1f, Particles.Shape.Spark, default(Vector2), 360f);
                Relics2.Hurt(a, at, 1.5f, dmg * 0.4f, 4f, 0f, 0f, 0f, 0f, v, null);
            }
            // Ready kind 22: at most one fire patch per 0.25s per shooter.
            if (b.Has("magma") && !tag.Shard && Ready(a.Slot, 22, 0, 0.25f))
            {
                Zones.Add(a, Zones.Kind.Fire, at, 1.0f, 2.5f, false, true);
            }
            BloodFeed(a, b);
            // Same pattern as BloodFeed: a 1s window with a budget of 4, 1 hp per hit, so at most
            // 4 hp per second before HealMult.
            if (b.Has("nanite") && a.MaxHp > 0f)
            {
                var s = Relics2.S(a);
                if (Time.time >= s.NextHeal) { s.NextHeal = Time.time + 1f; s.HealBudget = 4f; }
                if (s.HealBudget >= 1f) { s.HealBudget -= 1f; a.Hp = Mathf.Min(a.MaxHp, a.Hp + 1f * Status.HealMult(a)); }
            }
        }

        /// <summary>
        /// Runs for the killer. Shatter throws 5 shards for 3 damage in one random direction.
        /// </summary>
        public static void OnKill(Fighter k, Vector2 at, Fighter victim, AIActor enemy)
        {
            var b = GunBuild.For(k);
            if (b.FxN.Count == 0) return;
            if (b.Has("shatter"))
                BulletFx.Split(k, null, at, UnityEngine.Random.insideUnitCircle.normalized, 5, 3f);
            // A fighter counts as burning when its shown burn is above 1; an enemy counts when
            // EnemyHasStatus reports a status.
            bool burning = (victim != null && Status.ShownBurn(victim) > 1f) || (enemy != null && Status.EnemyHasStatus(enemy));
            if (b.Has("ember_heart") && burning)
            {
                Zones.Add(k, Zones.Kind.Fire, at, 2f, 3f, false, false);
                Particles.Burst(at, new Color(1f, 0.4f, 0.05f), 26, 7f, 0.5f, 0.14f, Particles.Shape.Ember, Vector2.up, 360f, -2f, 2f);
                Relics2.Hurt(k, at, 2.5f, 0f, 0f, 25f, 0f, 0f, 0f, null, null);
            }
            // Only enemy kills add to RoundKills: a fighter victim adds 0, and a kill with neither
            // victim nor enemy changes nothing.
            if (victim != null || enemy != null) Relics2.S(k).RoundKills += (victim == null ? 1 : 0);
            // Card effects are applied again so that MaxHpMult sees the new kill count.
            if (b.Has("vital")) CardEffects.Apply(k); // scales with round kills
            // Owner only: reloads at once when the clip is not full and adds a quarter blank
            // charge, capped at BlankDash.MaxCharges.
            if (b.Has("chain_core") && k.IsMine && k.HasBody)
            {
                var g = k.Pc.CurrentGun;
                if (g != null && g.ClipShotsRemaining < g.ClipCapacity) g.ForceImmediateReload(false); // free
                k.BlankCharges = Mathf.Min(BlankDash.MaxCharges(k), k.BlankCharges + 0.25f);
            }
        }

        // ---------------------------------------------------------------- movement/blank passives

        public static void OnRollStart(Fighter f)
        {
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0 || !f.HasBody) return;
            // Twitch gives a FireRate buff with values 0.9 and 1.1.
            if (b.Has("twitch")) Buffs.Add(f, BuffKind.FireRate, 0.9f, 1.1f);
            // Six echoes at offsets (i − 2.5) × 9°, which is −22.5 to +22.5 in 9° steps. Each does
            // 60% of the gun's prefab damage, or 3 when there is no prefab.
            if (b.Has("roll_shotgun") && f.Pc.CurrentGun != null)
            {
                var g = f.Pc.CurrentGun;
                Projectile proto = BulletFx.ShotPrefab(g);
                float dmg = (proto != null ? proto.baseData.damage : 5f) * 0.6f;
                float baseAng = g.CurrentAngle;
                for (int i = 0; i < 6; i++) BulletFx.Echo(f, null, f.Center, baseAng + (i - 2.5f) * 9f, dmg, -1f, 6f, -1f);
            }
        }

        /// <summary>
        /// Bounce stock: the direction runs from the roll start to the current position, and a
        /// zero-length roll is ignored.
        /// </summary>
        public static void OnRollEnd(Fighter f)
        {
            var b = GunBuild.For(f);
            if (!b.Has("bounce_stock") || !f.IsMine || !f.HasBody) return;
            var s = Relics2.S(f);
            var dir = f.Center - s.RollFrom;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            float travel = Vector2.Distance(Relics2.ClearLine(f.Center, dir, 0.8f), f.Center);
            // Less than 0.4 units of clear space within a 0.8 probe counts as a wall; the fighter
            // then rolls back the other way with a Speed buff, at most once per 0.5s (kind 23).
            if (travel < 0.4f && Ready(f.Slot, 23, 0, 0.5f)) // wall hit
            {
                Particles.Burst(f.Center + dir * 0.4f, new Color(1f, 0.6f, 0.8f), 10, 4f, 0.3f, 0.1f, Particles.Shape.Block, default(Vector2), 360f);
                Buffs.Add(f, BuffKind.Speed, 1.6f, 0.8f);
                f.Pc.ForceStartDodgeRoll(-dir);
            }
        }

        public static void OnBlank(Fighter f)
        {
            var b = GunBuild.For(f);
            if (b.FxN.Count == 0 || !f.HasBody) return;
            var s = Relics2.S(f);
            // Taser is armed on every machine, since this runs before the IsMine check; only the
            // owner's Tick zaps. The hit set resets each blank.
            if (b.Has("taser")) { s.TaserUntil = Time.time + 1.3f; s.TaserHit.Clear(); }
            // Flare, sticky and grapple run only on the owner's machine and are broadcast with
            // SendFromCards so other machines replay them in OnMsg.
            if (!f.IsMine) return;
            var o = f.Center;
            var dir = Relics2.Aim(f);
            if (b.Has("flare"))
            {
                var end = Relics2.ClearLine(o, dir, 6f);
                FlareFx(o, end);
                Relics2.SendFromCards(Relics2.Ev.Flare, f, 0, 0, o, end, 0f);
                // Flare: an ember line to a clear point up to 6 units away and a fire zone where
                // it ends.
                Zones.Add(f, Zones.Kind.Fire, end, 1.5f, 4f, false, true);
            }
            if (b.Has("sticky_grenade"))
            {
                var at = Relics2.ClearLine(o, dir, 6f);
                var sg = new Sticky { Owner = f, Pos = at, At = Time.time + 1.25f };
                // The sticky attaches to the candidate within 0.8 of the aim segment that lies
                // least far along the aim. Fighters count only outside boss stages, and best
                // starts at 99 as a bound.
                float best = 99f; int oe;
                if (!MatchState.IsBossStage)
                    foreach (var x in MatchState.Fighters)
                        if (x != f && x.CanFight)
                        {
                            float p = SegDist(PvpHits.BodyCenter(x), o, at);
                            float q = Vector2.Dot(PvpHits.BodyCenter(x) - o, dir);
                            if (p < 0.8f && q < best) { best = q; sg.OnF = x; sg.OnE = null; }
                        }
                foreach (var e in StaticReferenceManager.AllEnemies)
                    if (e && e.healthHaver && e.healthHaver.IsAlive && !Relics2.IsAlly(e))
                    {
                        float p = SegDist(e.CenterPosition, o, at);
                        float q = Vector2.Dot(e.CenterPosition - o, dir);
                        if (p < 0.8f && q < best) { best = q; sg.OnE = e; sg.OnF = null; }
                    }
                _sticky.Add(sg);
                // Sends slot 255 when no fighter is stuck and wave ID −1 when no enemy is; OnMsg
                // resolves both back.
                Relics2.SendFromCards(Relics2.Ev.Sticky, f, (byte)(sg.OnF != null ? sg.OnF.Slot : 255), (sg.OnE != null && Arena.Waves.Ids.TryGetValue(sg.OnE, out oe) ? oe : -1), at, o, 1.25f);
            }
            if (b.Has("grapple"))
            {
                var to = Relics2.ClearLine(o, dir, 8f);
                Relics2.SendFromCards(Relics2.Ev.Grapple, f, 0, 0, o, to, 0f);
                RopeFx(o, to);
                // Grapple: six steps 0.03s apart place the fighter at 1/6, 2/6 … 6/6 of the way to
                // the end point, each checking the fighter can still fight.
                for (int i = 1; i <= 6; i++)
                {
                    float k = i / 6f;
                    Do(0.03f * i, delegate () { if (f.HasBody && f.CanFight) Respawn.Place(f, Vector2.Lerp(o, to, k)); });
                }
            }
        }

        /// <summary>
        /// Distance from p to segment ab: t clamps the projection into [0,1]. For a=(0,0), b=(4,0),
        /// p=(6,1), t=1 and the result is √5 ≈ 2.24; a zero-length segment measures to a.
        /// </summary>
        private static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a; float t = ab.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
            return Vector2.Distance(p, a + ab * t);
        }

        /// <summary>
        /// Replays another machine's blank and shock events locally. The sticky's fuse m.F counts
        /// from when the message arrives.
        /// </summary>
        public static void OnMsg(MsgRelic m, Fighter f)
        {
            switch ((Relics2.Ev)m.Kind)
            {
                case Relics2.Ev.Flare: FlareFx(m.P1, m.P2); break;
                case Relics2.Ev.Grapple: RopeFx(m.P1, m.P2); break;
                case Relics2.Ev.Shock: ShockPulse(m.P1); break;
                case Relics2.Ev.Sticky:
                    if (f != null)
                    {
                        var sg = new Sticky { Owner = f, Pos = m.P1, At = Time.time + m.F, OnF = MatchState.BySlot(m.A) };
                        AIActor e;
                        // The enemy is found through the wave ID table; an ID of −1 or an unknown
                        // ID leaves the sticky unattached.
                        if (m.B >= 0 && Arena.Waves.Live.TryGetValue(m.B, out e)) sg.OnE = e;
                        _sticky.Add(sg);
                    }
                    break;
            }
        }

        private static void FlareFx(Vector2 a, Vector2 b)
        {
            for (int i = 0; i <= 8; i++)
                Particles.One(Vector2.Lerp(a, b, i / 8f), Vector2.zero, new Color(1f, 0.45f, 0.2f), 0.35f + i * 0.02f, 0.12f, Particles.Shape.Ember, 0f, 0f);
            Particles.Burst(b, new Color(1f, 0.5f, 0.15f), 20, 6f, 0.5f, 0.14f, Particles.Shape.Ember, default(Vector2), 360f);
        }
        private static void RopeFx(Vector2 a, Vector2 b)
        {
            for (int i = 0; i <= 12; i++)
                Particles.One(Vector2.Lerp(a, b, i / 12f), Vector2.zero, new Color(0.75f, 0.7f, 0.6f), 0.25f, 0.06f, Particles.Shape.Block, 0f, 0f);
        }

        // ---------------------------------------------------------------- per-frame upkeep

        private static readonly System.Collections.Generic.Dictionary<Fighter, long> _weakTarget = new Dictionary<Fighter, long>();
        /// <summary>
        /// Consecutive-hit count for weakspot; it restarts when _weakTarget changes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Fighter, int> _weakCount = new Dictionary<Fighter, int>();
        /// <summary>
        /// Pre-multiplier damage banked by shots that fusion swallows.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Fighter, float> _fusion = new Dictionary<Fighter, float>();
        private static readonly System.Collections.Generic.List<Line> _lines = new List<Line>();
        private static readonly System.Collections.Generic.List<Sticky> _sticky = new List<Sticky>();
        private static readonly System.Collections.Generic.List<Later> _later = new List<Later>();
        /// <summary>
        /// Each fighter's reloading flag from the previous Tick, used to catch the frame a reload
        /// ends.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Fighter, bool> _reloading = new Dictionary<Fighter, bool>();
        /// <summary>
        /// Time of the next laser-line damage pass.
        /// </summary>
        private static float _nextLineHit;

        /// <summary>
        /// A short laser segment from A to B, owned by Owner, removed at Until.
        /// </summary>
        private sealed class Line { public Fighter Owner; public Vector2 A, B; public float Until; }
        /// <summary>
        /// A pending grenade at Pos, optionally following a fighter or an enemy, that detonates at
        /// At.
        /// </summary>
        private sealed class Sticky { public Fighter Owner; public Vector2 Pos; public Fighter OnF; public AIActor OnE; public float At; }
        /// <summary>
        /// A queued action from Do, run at At.
        /// </summary>
        private sealed class Later { public float At; public Action Do; }

        /// <summary>
        /// Per frame: runs due delayed actions, then updates and detonates lines and stickies, then
        /// runs each fighter's passives.
        /// </summary>
        public static void Tick(float dt)
        {
            float now = Time.time;
            // The queue is walked backwards and each item is removed before it runs; actions added
            // during this walk wait for a later frame. An exception is logged and the walk
            // continues.
            for (int i = _later.Count - 1; i >= 0; i--)
                if (now >= _later[i].At) { var l = _later[i]; _later.RemoveAt(i); try { l.Do(); } catch (Exception e) { Plugin.Log.LogWarning("[cards2] " + e.Message); } }
            // Damage from lines and the combat-only passives need a live round, with no duel
            // countdown and no ceasefire.
            bool combat = MatchState.InRound && !MatchState.DuelCountdown && !Ceasefire.On;
            bool lineTick = now >= _nextLineHit; // damage every 0.1s, drawn every frame
            if (lineTick) _nextLineHit = now + 0.1f;
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                var ln = _lines[i];
                if (now >= ln.Until || ln.Owner == null) { _lines.RemoveAt(i); continue; }
                // Fades alpha from 1 at spawn to 0 at Until.
                float k = Mathf.Clamp01((ln.Until - now) / 0.3f);
                // About one particle every 0.35 units, with at least 2 steps: a 6-unit line gives
                // ceil(17.1) = 18 steps, so 19 particles.
                int st = Mathf.Max(2, Mathf.CeilToInt(Vector2.Distance(ln.A, ln.B) / 0.35f));
                for (int j = 0; j <= st; j++)
                    Particles.Frame(Vector2.Lerp(ln.A, ln.B, j / (float)st), new Color(1f, 0.15f, 0.3f, 0.7f * k), 0.08f, Particles.Shape.Block);
                // Drawn on every machine, but only the owner's machine deals damage, every 0.1s.
                if (lineTick && combat && ln.Owner.IsMine) LineHit(ln);
            }
            for (int i = _sticky.Count - 1; i >= 0; i--)
            {
                var s = _sticky[i];
                // Follows its fighter or enemy while that one is alive; otherwise it stays at the
                // last position.
                if (s.OnF != null && s.OnF.HasBody && s.OnF.CanFight) s.Pos = PvpHits.BodyCenter(s.OnF);
                else if (s.OnE != null && s.OnE) s.Pos = s.OnE.CenterPosition;
                if (now >= s.At)
                {
                    _sticky.RemoveAt(i);
                    Particles.Burst(s.Pos, new Color(1f, 0.6f, 0.2f), 24, 7f, 0.4f, 0.14f, Particles.Shape.Ember, default(Vector2), 360f);
                    Sfx.KillBlast();
                    // On detonation Hurt is called with the owner and the final position, and the
                    // sticky is removed first.
                    Relics2.Hurt(s.Owner, s.Pos, 1.8f, 40f, 10f, 0f, 0f, 0f, 0f, null, null);
                }
                else Particles.Frame(s.Pos, Color.white, Art3.Grenade.rect.width / 20f, Particles.Shape.Custom, Art3.Grenade);
            }
            foreach (var f in MatchState.Fighters)
            {
                if (!f.HasBody || !f.CanFight) continue;
                var b = GunBuild.For(f);
                if (b.FxN.Count == 0) continue;
                var s = Relics2.S(f);
                // Shown outside boss stages.
                if (f.IsLocalHuman && b.Has("tracker") && !MatchState.IsBossStage) // only the local player sees his marks
                    foreach (var g in MatchState.Fighters)
                        if (g != f && g.CanFight && Tracked(f, g))
                            Particles.Frame(PvpHits.BodyCenter(g) + new Vector2(0f, 1.1f), new Color(0.4f, 1f, 0.55f, 0.85f), 0.18f, Particles.Shape.Star, null, now * 90f, -6f);
                // Runs even outside combat, so a reload that ends between rounds still grants
                // overdrive.
                bool now_rel = f.Pc.CurrentGun != null && f.Pc.CurrentGun.IsReloading;
                bool was_rel;
                _reloading.TryGetValue(f, out was_rel);
                _reloading[f] = now_rel;
                if (was_rel && !now_rel && b.Has("overdrive"))
                {
                    Buffs.Add(f, BuffKind.FireRate, 0.9f, 2.2f);
                    Particles.Burst(f.Center, new Color(1f, 0.65f, 0.2f), 8, 3f, 0.3f, 0.08f, Particles.Shape.Block, default(Vector2), 360f);
                }
                if (!combat) continue;
                // A homing rocket every 3s along the aim; MiniBlast makes AfterOwnHit add a small
                // blast where it hits.
                if (b.Has("rocket_pod") && now >= s.RocketNext)
                {
                    s.RocketNext = now + 3f;
                    var rk = BulletFx.Echo(f, null, f.Center + new Vector2(0f, 0.5f), Relics2.Aim(f).ToAngle(), 5f, 12f, 14f, 2f, 1.2f);
                    if (rk != null) { BulletFx.Tint(rk, new Color(1f, 0.4f, 0.2f), 9); var t = rk.GetComponent<BulletTag>(); if (t != null) { t.HomeOn(3f, 0); t.MiniBlast = true; } }
                }
                // Reactor: while the fighter has shot in the last 0.25s it loses 2 hp per second,
                // never going below 1.
                if (b.Has("reactor") && f.IsMine && now - f.LastShotAt < 0.25f && f.Hp > 1f) f.Hp = Mathf.Max(1f, f.Hp - 2f * dt);
                // Taser: each target is zapped at most once per blank, since TaserHit.Add fails on
                // repeats. The reach is sqrt(1.2) ≈ 1.1 units, and fighters are stored as −1 −
                // slot.
                if (now < s.TaserUntil && f.IsMine)
                {
                    var o = f.Center;
                    if (!MatchState.IsBossStage)
                        foreach (var h in MatchState.Fighters)
                        {
                            if (h == f || !h.CanFight) continue;
                            var dv = PvpHits.BodyCenter(h) - o;
                            if (dv.sqrMagnitude < 1.2f && s.TaserHit.Add(-1 - h.Slot))
                            {
                                PvpHits.SendStatus(f, h, 0f, 0f, 45f, 0f);
                                Particles.Lightning(o, PvpHits.BodyCenter(h), new Color(1f, 1f, 0.5f));
                            }
                        }
                    foreach (var e in StaticReferenceManager.AllEnemies)
                        if (e && e.healthHaver && e.healthHaver.IsAlive && !Relics2.IsAlly(e))
                        {
                            var dv = e.CenterPosition - o;
                            if (dv.sqrMagnitude < 1.2f && s.TaserHit.Add(e.GetInstanceID()))
                            {
                                PvpHits.DamageEnemy(e, f, 10f, false);
                                if (NetSession.IsAuthority) Status.ShockEnemy(e, f, 45f);
                                Particles.Lightning(o, e.CenterPosition, new Color(1f, 1f, 0.5f));
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Each target is affected at most once per 0.3s per owner through Ready kind 24, however
        /// many lines cross it. Fighters get 8 burn as a status; enemies take 3 damage directly.
        /// </summary>
        private static void LineHit(Line l)
        {
            var f = l.Owner;
            if (!MatchState.IsBossStage) foreach (var x in MatchState.Fighters)
                if (x != f && x.CanFight && SegDist(PvpHits.BodyCenter(x), l.A, l.B) < PvpHits.BodyRadius(x) + 0.15f && Ready(f.Slot, 24, x.Slot, 0.3f))
                    PvpHits.SendStatus(f, x, 8f, 0f, 0f, 0f);
            foreach (var e in StaticReferenceManager.AllEnemies)
                if (e && e.healthHaver && e.healthHaver.IsAlive && !Relics2.IsAlly(e) && SegDist(e.CenterPosition, l.A, l.B) < 0.6f && Ready(f.Slot, 24, e.GetInstanceID(), 0.3f))
                    PvpHits.DamageEnemy(e, f, 3f, false);
        }
    }
}
