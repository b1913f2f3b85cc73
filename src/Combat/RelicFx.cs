/*
 * Applies the gameplay effects of relics that fighters hold: body scaling, per-frame auras, extra
 * shots, and reactions to kills, deaths, dodge rolls and incoming hits. Tick is the per-frame
 * entry point; it walks every fighter and hands each relic to its own aura step, such as Storm,
 * Blades or Deflect. The other public methods are called from outside when an event happens. Hits
 * on other fighters are issued from the owning client (IsMine), and hits on AI enemies from the
 * network authority. A shared cooldown table, keyed by fighter slot, effect kind and target,
 * limits how often a touching effect can hit the same target.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat
{
    // Per-relic gameplay effects.
    public static class RelicFx
    {
        /// <summary>
        /// Maps a packed key from K to the Time.time at which that key may fire again. Mantis
        /// Blades, Spiked Shell and Blade Halo all share this table.
        /// </summary>
        private static readonly Dictionary<long, float> _cool = new Dictionary<long, float>();
        /// <summary>
        /// Reflection handle for the beam's private bone list, looked up on the first DeflectBeam
        /// call and reused afterwards.
        /// </summary>
        private static FieldInfo _bones;
        /// <summary>
        /// Gun id that OtherGun falls back to when the fighter owns no gun other than the held one.
        /// </summary>
        private const int StartGunId = 89;

        /// <summary>
        /// Returns true and arms the cooldown when the key is not cooling down; otherwise returns
        /// false and leaves the stored time unchanged. Example with cd 0.5 at time 10: it stores
        /// 10.5, a call at 10.3 returns false, and a call at 10.6 returns true and stores 11.1.
        /// Once the table holds more than 2000 entries it is cleared, which drops every pending
        /// cooldown at once.
        /// </summary>
        private static bool Ready(long key, float cd)
        {
            float t;
            if (_cool.TryGetValue(key, out t) && Time.time < t) return false;
            _cool[key] = Time.time + cd;
            if (_cool.Count > 2000) _cool.Clear();
            return true;
        }

        /// <summary>
        /// Packs a into bits 40 and up, kind into bits 32 to 39 and target into the low 32 bits.
        /// The uint cast stops a negative instance id from sign-extending over the upper fields.
        /// Example: K(2, 3, 5) = (2&lt;&lt;40)|(3&lt;&lt;32)|5. Kinds in use are 1 Mantis Blades, 2
        /// Spiked Shell and 3 Blade Halo.
        /// </summary>
        private static long K(int a, int kind, int target)
        {
            return ((long)a << 40) | ((long)kind << 32) | (uint)target;
        }

        // ---- body-size relics (Giant's Belt/Mini Me/Beast Mode/Magic Grower), everyone ---
        public static float BodyScale(Fighter f)
        {
            // The factors multiply. Example: Giant's Belt at 1.2 with 3 Beast Mode stacks gives
            // 1.2 * 1.18 = 1.416, which is then multiplied by Relics2.BodyScale.
            float s = 1f;
            if (f.HasRelic("giants_belt")) s *= Relics.Value2("giants_belt", 1.2f);
            if (f.HasRelic("mini_me")) s *= Relics.Value("mini_me", 0.72f);
            if (f.HasRelic("beast_mode")) s *= 1f + 0.06f * f.BeastStacks;
            return s * Relics2.BodyScale(f);
        }

        // ---- per-frame auras --------------------------------------------------------
        private static float _nextAura, _nextHist;

        public static void Tick(float dt)
        {
            // Nothing runs outside a round or during the duel countdown.
            if (!MatchState.InRound || MatchState.DuelCountdown) return;
            float now = Time.time;
            // The aura flag comes up at most every 0.25 s and gates Winter's Breath. The history
            // flag comes up every 0.1 s and gates Chrono Watch sampling. Every other effect is
            // checked on every frame.
            bool aura = now >= _nextAura;
            if (aura) _nextAura = now + 0.25f;
            bool hist = now >= _nextHist;
            if (hist) _nextHist = now + 0.1f;

            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.HasBody || !f.CanFight || f.Relics.Count == 0) continue;
                Vector2 c = f.Center;

                // Mantis Blades: damages enemies touched while dodge-rolling
                if (f.HasRelic("mantis_blades") && f.Pc.IsDodgeRolling && NetSession.IsAuthority)
                {
                    // Enemies closer than about 1.05 units (squared distance 1.1) take a hit, at
                    // most once per 0.5 s per enemy.
                    foreach (AIActor e in StaticReferenceManager.AllEnemies)
                    {
                        if (!e || !e.healthHaver || !e.healthHaver.IsAlive) continue;
                        Vector2 d = e.CenterPosition - c;
                        if (d.sqrMagnitude >= 1.1f) continue;
                        if (!Ready(K(f.Slot, 1, e.GetInstanceID()), 0.5f)) continue;
                        PvpHits.DamageEnemy(e, f, Relics.Value("mantis_blades", 15f));
                        Particles.Burst(e.CenterPosition, new Color(0.5f, 1f, 0.6f), 8, 5f, 0.25f,
                            0.10f, Particles.Shape.Spark);
                    }
                }

                // Winter's Breath
                if (aura && f.HasRelic("winters_breath"))
                {
                    float rad = Relics.Value2("winters_breath", 2.5f);
                    // The status strength is a quarter of the relic value. With the default 25
                    // that is 6.25, resent every 0.25 s while a target stays in range.
                    float slow = Relics.Value("winters_breath", 25f) * 0.25f;
                    // Fighters are slowed only from the owner's client and never on a boss stage.
                    // Enemies are chilled only on the authority.
                    if (f.IsMine && !MatchState.IsBossStage)
                        foreach (Fighter o in MatchState.Fighters)
                            if (o != f && o.CanFight && (PvpHits.BodyCenter(o) - c).sqrMagnitude < rad * rad)
                                PvpHits.SendStatus(f, o, 0f, slow, 0f, 0f);
                    if (NetSession.IsAuthority)
                        foreach (AIActor e in StaticReferenceManager.AllEnemies)
                        {
                            if (!e || !e.healthHaver || !e.healthHaver.IsAlive) continue;
                            if ((e.CenterPosition - c).sqrMagnitude < rad * rad)
                                Status.ChillEnemy(e, slow);
                        }
                }

                // Spiked Shell
                if (f.HasRelic("spiked_shell"))
                {
                    // Spiked Shell runs on every frame rather than on the aura tick; the 0.6 s
                    // cooldown per target is what limits repeat hits.
                    float dmg = Relics.Value("spiked_shell", 10f);
                    if (f.IsMine && !MatchState.IsBossStage)
                        foreach (Fighter o in MatchState.Fighters)
                        {
                            if (o == f || !o.CanFight) continue;
                            // Contact means the two body circles overlap, with 0.1 units of slack.
                            float rr = PvpHits.BodyRadius(f) + PvpHits.BodyRadius(o) + 0.1f;
                            if ((PvpHits.BodyCenter(o) - PvpHits.BodyCenter(f)).sqrMagnitude >= rr * rr)
                                continue;
                            if (!Ready(K(f.Slot, 2, o.Slot), 0.6f)) continue;
                            // Knockback points from the wearer's center to the target, with
                            // magnitude 8.
                            PvpHits.Direct(f, o, dmg, (PvpHits.BodyCenter(o) - c).normalized * 8f,
                                false, HitKind.Relic);
                        }
                    if (NetSession.IsAuthority)
                        foreach (AIActor e in StaticReferenceManager.AllEnemies)
                        {
                            if (!e || !e.healthHaver || !e.healthHaver.IsAlive) continue;
                            Vector2 d = e.CenterPosition - c;
                            // The enemy contact radius is about 0.95 units (squared distance 0.9).
                            if (d.sqrMagnitude >= 0.9f) continue;
                            if (!Ready(K(f.Slot, 2, e.GetInstanceID()), 0.6f)) continue;
                            PvpHits.DamageEnemy(e, f, dmg);
                            if (e.knockbackDoer)
                                e.knockbackDoer.ApplyKnockback(
                                    (e.CenterPosition - c).normalized, 12f);
                        }
                }

                // Star of Storms
                if (f.HasRelic("storm_cloud") && now >= f.StormAt) Storm(f, c);

                // Blade Halo
                if (f.HasRelic("blade_halo")) Blades(f, c);

                // Deflector Field
                if (f.HasRelic("deflector_field")) Deflect(f, c, dt);

                // Owner-side relics
                if (f.IsMine && f.HasRelic("aegis_bubble") && f.ShieldUntil <= 0f &&
                    now - f.ShieldEndedAt >= Relics.Value("aegis_bubble", 12f))
                {
                    // A shield end time 9999 s away keeps the bubble up until something else ends
                    // it. The check above treats ShieldUntil <= 0 as no shield, and the next
                    // bubble waits out the relic value in seconds after ShieldEndedAt.
                    f.ShieldUntil = now + 9999f;
                    Sfx.ShieldUp(f.Pc.gameObject);
                    Aura.Flare(f);
                }
                if (hist && f.IsMine && f.HasRelic("chrono_watch"))
                {
                    // Each sample stores position in x and y and current Hp in z.
                    f.ChronoHist.Add(new Vector3(c.x, c.y, f.Hp));
                    // Samples arrive 10 times a second, so keep is seconds times 10, plus 1. The
                    // default 3 gives 31 samples, and the oldest one lies about 3 s back.
                    int keep = Mathf.RoundToInt(Relics.Value2("chrono_watch", 3f) * 10f) + 1;
                    while (f.ChronoHist.Count > keep) f.ChronoHist.RemoveAt(0);
                }
            }
        }

        private static void Storm(Fighter f, Vector2 c)
        {
            // The next strike is scheduled before any target is found, so a strike that finds
            // nothing in range still waits out a full interval.
            f.StormAt = Time.time + Relics.Value2("storm_cloud", 2f);
            Vector2 from = c + new Vector2(0f, 1.5f);
            // Fighters can't be picked on a boss stage. If both a fighter and an enemy lie within
            // 4.5 units, the closer one wins and a closer enemy drops the fighter.
            Fighter fh = MatchState.IsBossStage ? null
                : PvpHits.NearestFighter(c, 4.5f, f, null);
            AIActor ae = PvpHits.NearestEnemy(c, 4.5f, null);
            if (fh != null && ae != null &&
                (ae.CenterPosition - c).sqrMagnitude < (PvpHits.BodyCenter(fh) - c).sqrMagnitude)
                fh = null;
            if (fh == null && ae == null) return;
            Vector2 to = fh != null ? PvpHits.BodyCenter(fh) : ae.CenterPosition;
            Particles.Lightning(from, to, new Color(0.75f, 0.85f, 1f));
            Sfx.ChainZap(f.Pc.gameObject);
            // Enemies take 1.6 times this value. The default 10 deals 16.
            float dmg = Relics.Value("storm_cloud", 10f);
            if (fh != null && f.IsMine)
            {
                // Only the owner's client hits a fighter, adding a status with 30 in its third
                // strength slot.
                PvpHits.Direct(f, fh, dmg, Vector2.zero, false, HitKind.Relic);
                PvpHits.SendStatus(f, fh, 0f, 0f, 30f, 0f);
            }
            else if (fh == null && ae != null && NetSession.IsAuthority)
            {
                // On the authority the enemy takes damage and a shock. When the owner's client is
                // not the authority, the last branch deals only the damage, without the shock.
                PvpHits.DamageEnemy(ae, f, dmg * 1.6f);
                Status.ShockEnemy(ae, f, 30f);
            }
            else if (ae != null && f.IsMine)
                PvpHits.DamageEnemy(ae, f, dmg * 1.6f);
        }

        /// <summary>
        /// Blades turn at 240 degrees per second and sit 120 degrees apart. Each slot adds a
        /// 40-degree offset. Example: slot 1, blade 2 at time 0 sits at 280 degrees, at the relic's
        /// radius (default 1.15).
        /// </summary>
        public static Vector2 BladePos(Fighter f, int i)
        {
            float r = Relics.Value2("blade_halo", 1.15f);
            float a = Time.time * 240f + i * 120f + f.Slot * 40f;
            return f.Center + BraveMathCollege.DegreesToVector(a, r);
        }

        private static void Blades(Fighter f, Vector2 c)
        {
            // Fighters are hit within about 0.55 units (squared distance 0.3) and enemies within
            // 0.6 units. Enemies take 1.6 times the damage, and each blade shares the same
            // cooldown key per target.
            float dmg = Relics.Value("blade_halo", 6f);
            for (int i = 0; i < 3; i++)
            {
                Vector2 p = BladePos(f, i);
                if (f.IsMine && !MatchState.IsBossStage)
                    foreach (Fighter o in MatchState.Fighters)
                        if (o != f && o.CanFight &&
                            (PvpHits.BodyCenter(o) - p).sqrMagnitude < 0.3f &&
                            Ready(K(f.Slot, 3, o.Slot), 0.5f))
                            PvpHits.Direct(f, o, dmg, (PvpHits.BodyCenter(o) - c).normalized * 4f,
                                false, HitKind.Relic);
                if (NetSession.IsAuthority)
                    foreach (AIActor e in StaticReferenceManager.AllEnemies)
                    {
                        if (!e || !e.healthHaver || !e.healthHaver.IsAlive) continue;
                        if ((e.CenterPosition - p).sqrMagnitude >= 0.6f * 0.6f) continue;
                        if (!Ready(K(f.Slot, 3, e.GetInstanceID()), 0.5f)) continue;
                        PvpHits.DamageEnemy(e, f, dmg * 1.6f);
                        Particles.Burst(p, Color.white, 4, 3f, 0.2f, 0.07f, Particles.Shape.Spark);
                    }
            }
        }

        /// <summary>
        /// True when any fighter other than except holds Deflector Field. Callers can use it to
        /// skip beam bending when no field could apply.
        /// </summary>
        public static bool AnyDeflector(Fighter except)
        {
            foreach (Fighter o in MatchState.Fighters)
                if (o != except && o.HasRelic("deflector_field")) return true;
            return false;
        }

        // Bend the bones of a beam that heads into another fighter's Deflector field.
        public static void DeflectBeam(Fighter owner, BasicBeamController bb, float dt)
        {
            // Only beams built from bones can be bent.
            if (bb == null || !bb.UsesBones) return;
            LinkedList<BasicBeamController.BeamBone> bones = null;
            try
            {
                // The field is looked up once. Any exception is swallowed, which leaves bones null
                // so the method returns.
                if (_bones == null)
                    _bones = AccessTools.Field(typeof(BasicBeamController), "m_bones");
                bones = _bones?.GetValue(bb) as LinkedList<BasicBeamController.BeamBone>;
            }
            catch { }
            if (bones == null || bones.Count < 2) return;
            // Beams use 1.25 times the bullet radius and 1.6 times the bullet turn rate. The turn
            // is in degrees per second scaled by dt. Example: 150 * 1.6 * 0.016 = 3.84 degrees per
            // frame.
            float rad = Relics.Value2("deflector_field", 2.2f) * 1.25f;
            float turn = Relics.Value("deflector_field", 150f) * 1.6f * dt;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f == owner || !f.HasBody || f.Dead || !f.HasRelic("deflector_field")) continue;
                Vector2 c = f.Center;
                foreach (BasicBeamController.BeamBone b in bones)
                {
                    Vector2 d = b.Position - c;
                    // Bones outside the field are skipped. So are bones almost at its center,
                    // where the direction to the center is close to zero length.
                    if (d.sqrMagnitude > rad * rad || d.sqrMagnitude < 0.01f) continue;
                    if (b.Velocity.sqrMagnitude < 0.01f) continue;
                    // Only bones moving toward the center are bent. Each is turned by at most turn
                    // degrees toward the direction pointing away from the center, and its velocity
                    // keeps its speed.
                    if (Vector2.Dot(b.Velocity, -d) <= 0f) continue;
                    float want = Mathf.MoveTowardsAngle(b.Velocity.ToAngle(), d.ToAngle(), turn);
                    b.Velocity = BraveMathCollege.DegreesToVector(want, b.Velocity.magnitude);
                    b.RotationAngle = want;
                }
            }
        }

        // Turn other shooters' bullets that head into a Deflector's field outward
        private static void Deflect(Fighter f, Vector2 c, float dt)
        {
            // Bullets turn by the relic value in degrees per second. Example: 150 * 0.02 s = 3
            // degrees this frame.
            float rad = Relics.Value2("deflector_field", 2.2f);
            float turn = Relics.Value("deflector_field", 150f) * dt;
            var all = StaticReferenceManager.AllProjectiles;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                Projectile p = all[i];
                // The wearer's own projectiles, bullet-script projectiles and projectiles tagged
                // Unblockable are left alone.
                if (!p || !p.specRigidbody || p.Owner == f.Pc || p.IsBulletScript) continue;
                var bt = p.GetComponent<BulletTag>();
                if (bt != null && bt.Unblockable) continue;
                Vector2 d = p.specRigidbody.UnitCenter - c;
                if (d.sqrMagnitude > rad * rad || d.sqrMagnitude < 0.01f) continue;
                Vector2 v = p.specRigidbody.Velocity;
                if (v.sqrMagnitude < 0.01f || Vector2.Dot(v, -d) <= 0f) continue;
                float want = Mathf.MoveTowardsAngle(v.ToAngle(), d.ToAngle(), turn);
                // The new direction is a unit vector. Any exception from redirecting is ignored.
                try { p.SendInDirection(BraveMathCollege.DegreesToVector(want, 1f), false, true); }
                catch { }
            }
        }

        // ---- shot relics ------------------------------------------------------------
        public static void OnShot(Fighter f, Projectile p, float stockDamage)
        {
            if (!f.HasBody) return;
            // Aim comes from the held gun's angle, else from the projectile's velocity, else 0.
            float angle = f.Pc.CurrentGun != null ? f.Pc.CurrentGun.CurrentAngle
                : (p.specRigidbody ? p.specRigidbody.Velocity.ToAngle() : 0f);
            // side is +1 when the fighter faces left.
            float side = f.FacingLeft ? 1f : -1f;

            if (f.HasRelic("phantom_twin"))
            {
                f.TwinCounter++;
                // An echo fires every Nth shot. N is the rounded relic value, at least 1; the
                // default 3 fires on shots 3, 6, 9 and so on.
                if (f.TwinCounter % Mathf.Max(1, Mathf.RoundToInt(Relics.Value2("phantom_twin", 3f))) == 0)
                {
                    Vector2 spawn = f.Center + new Vector2(side * 0.7f, 0.45f);
                    Projectile echo = BulletFx.Echo(f, p, spawn, angle,
                        stockDamage * Relics.Value("phantom_twin", 0.6f));
                    if (echo) BulletFx.Tint(echo, new Color(0.75f, 0.95f, 1f), 6);
                }
            }

            if (f.HasRelic("third_arm"))
            {
                f.ArmCounter++;
                if (f.ArmCounter % Mathf.Max(1, Mathf.RoundToInt(Relics.Value2("third_arm", 2f))) == 0)
                {
                    // The extra shot copies the first projectile of another gun the fighter owns.
                    // It is skipped when no such gun or projectile is found.
                    int gid = OtherGun(f);
                    Gun g = gid >= 0 ? PickupObjectDatabase.GetById(gid) as Gun : null;
                    Projectile proto = g != null && g.DefaultModule != null &&
                        g.DefaultModule.projectiles != null && g.DefaultModule.projectiles.Count > 0
                        ? g.DefaultModule.projectiles[0] : null;
                    if (proto != null)
                    {
                        Vector2 spawn = f.Center + new Vector2(-side * 0.55f, -0.1f);
                        // Damage is the prototype's base damage times the player's Damage stat
                        // times the relic value (default 0.6).
                        float dmg = proto.baseData.damage * f.Pc.stats.GetStatValue(PlayerStats.StatType.Damage)
                            * Relics.Value("third_arm", 0.6f);
                        BulletFx.Echo(f, null, spawn,
                            angle + UnityEngine.Random.Range(-4f, 4f), dmg,
                            proto.baseData.speed, proto.baseData.range, proto.baseData.force, prefabOverride: proto);
                    }
                }
            }
        }

        // another gun the fighter owns besides the held one, else the starter gun
        public static int OtherGun(Fighter f)
        {
            // Scans from the end of the list and returns the first id that differs from the held
            // gun. Example: Guns [89, 12] with 12 held returns 89. If every entry matches, it
            // returns StartGunId, or -1 when that gun is the one held.
            int cur = f.HasBody && f.Pc.CurrentGun != null ? f.Pc.CurrentGun.PickupObjectId : -1;
            for (int i = f.Guns.Count - 1; i >= 0; i--)
                if (f.Guns[i] != cur) return f.Guns[i];
            return cur == StartGunId ? -1 : StartGunId;
        }

        // ---- kill, death and roll relics --------------------------------------------
        public static void OnKill(Fighter k)
        {
            if (k == null || !k.HasRelic("beast_mode")) return;
            // Stacks stop at the rounded relic value. The default 5 caps the growth from BodyScale
            // at 30%.
            int max = Mathf.RoundToInt(Relics.Value2("beast_mode", 5f));
            if (k.BeastStacks >= max) return;
            k.BeastStacks++;
            Cosmetics.Refresh(k);
            if (k.HasBody)
                Particles.Burst(k.Center, new Color(0.8f, 0.5f, 0.25f), 12, 4f, 0.5f,
                    0.12f, Particles.Shape.Slash);
        }

        public static void OnDeath(Fighter f)
        {
            // Death clears Beast Mode stacks and the rewind history, so a rewind can't return to a
            // position from before the death.
            if (f.BeastStacks > 0)
            {
                f.BeastStacks = 0;
                Cosmetics.Refresh(f);
            }
            f.ChronoHist.Clear();
        }

        public static void OnRollStart(Fighter f)
        {
            // A rewind needs the cooldown to have passed and at least 5 samples, about half a
            // second of history.
            if (!f.HasRelic("chrono_watch") || Time.time < f.ChronoReadyAt ||
                f.ChronoHist.Count < 5) return;
            Vector3 s = f.ChronoHist[0];
            // The cooldown is armed before the crumble check, so a rewind rejected there still
            // uses up the cooldown.
            f.ChronoReadyAt = Time.time + Relics.Value("chrono_watch", 12f);
            Vector2 from = new Vector2(s.x, s.y);
            IntVector2 tile = from.ToIntVector2(VectorConversions.Round);
            // The rewind is cancelled if the destination tile crumbles within 0.5 s.
            if (Crumble.Running && Crumble.TimeUntilFall(tile, MatchState.Clock) <= 0.5f)
                return;
            PartFx.BlinkFx(f, f.Center);
            Respawn.Place(f, from);
            // Hp returns to the recorded value capped at MaxHp, and is never lowered. Example: Hp
            // 30, recorded 80, MaxHp 70 gives 70.
            f.Hp = Mathf.Max(f.Hp, Mathf.Min(f.MaxHp, s.z));
            f.ChronoHist.Clear();
            // second burst at the destination so the blink reads
            PartFx.BlinkFx(f, from);
            Hud.WorldText(from + new Vector2(0f, 1.4f), "REWIND", new Color(1f, 0.85f, 0.45f), 1.1f, 22);
            Sync.SendFx(f.Slot, Buffs.Fx.Blink);
        }

        // ---- reactive relics --------------------------------------------------------
        // Refraction Shell: you were shot by someone - answer with bullets
        public static void Refract(Fighter f, int attacker)
        {
            if (!f.HasBody) return;
            Fighter fo = MatchState.BySlot(attacker);
            // Bullets aim at the attacker. If the attacker can't be found or is the fighter
            // itself, the aim is random.
            float a0 = (fo != null && fo != f)
                ? (PvpHits.BodyCenter(fo) - f.Center).ToAngle()
                : UnityEngine.Random.Range(0f, 360f);
            // n bullets fan out 14 degrees apart, centered on the aim. For n = 3 the offsets are
            // -14, 0 and +14 degrees.
            int n = Mathf.Max(1, Mathf.RoundToInt(Relics.Value2("prism_skin", 3f)));
            for (int i = 0; i < n; i++)
            {
                // Bullet stats here are fixed numbers, not taken from the fighter's gun.
                Projectile p = BulletFx.Echo(f, null, f.Center, a0 + (i - (n - 1) / 2f) * 14f,
                    6f, 18f, 12f, 4f, 0.8f);
                if (p) BulletFx.Tint(p, new Color(1f, 0.7f, 1f), 8);
            }
            Particles.Burst(f.Center, new Color(1f, 0.75f, 1f), 14, 5f, 0.35f,
                0.10f, Particles.Shape.Spark);
            Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "REFRACTED!", new Color(1f, 0.75f, 1f), 0.9f, 20);
            Sfx.ShieldBlock(f.Pc.gameObject);
        }

        // King's Ransom: boss damage dealt pays out coins to the dealer
        public static void Ransom(Fighter a, float bossDamage)
        {
            // Coins are paid only on the authority.
            if (a == null || !a.HasRelic("kings_ransom") || !NetSession.IsAuthority) return;
            if (bossDamage <= 0f)
            {
                Wallet.Earn(a, Mathf.RoundToInt(Relics.Value("kings_ransom", 1f)),
                    Wallet.Reason.Pickup);
                return;
            }
            // Boss damage builds up, and each full per of it pays one coin while the remainder
            // carries over. Example: per 25, total 10 plus 60 = 70, which pays 2 and leaves 20.
            a.RansomBossAcc += bossDamage;
            float per = Mathf.Max(1f, Relics.Value2("kings_ransom", 25f));
            if (a.RansomBossAcc >= per)
            {
                float pay = Mathf.Floor(a.RansomBossAcc / per);
                a.RansomBossAcc -= pay * per;
                // The payout is capped at 100000 before the int cast.
                Wallet.Earn(a, (int)Mathf.Min(pay, 100000f), Wallet.Reason.Pickup);
            }
        }

        // extra drain while health is below the relic's threshold
        public static float ExtraVamp(Fighter a)
        {
            // Returns the relic value only while Hp/MaxHp is below its threshold. Example: MaxHp
            // 100, Hp 40 with the default threshold 0.5 returns 0.20. A MaxHp of zero or less
            // returns 0.
            if (!a.HasRelic("blood_moon") || a.MaxHp <= 0f) return 0f;
            float frac = a.Hp / a.MaxHp;
            if (frac >= Relics.Value2("blood_moon", 0.5f)) return 0f;
            return Relics.Value("blood_moon", 0.20f);
        }
    }
}
