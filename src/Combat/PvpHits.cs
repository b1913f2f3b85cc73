using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat
{
    public static class PvpHits
    {
        /// <summary>
        /// Keys built by Key(). Because both the scanner and native collisions end in Register,
        /// this set makes a projectile that overlaps a victim over several frames, or is reported
        /// by both paths, count once.
        /// </summary>
        static readonly HashSet<long> _hit = new HashSet<long>();
        /// <summary>
        /// Starts at 0, so the first Tick clears the set and schedules the next clear.
        /// </summary>
        static float _clearAt;
        // Nesting depth of relic damage applied to enemies; capped at 4 so on-hit handlers can't recurse without bound.
        public static int ProcDepth;

        /// <summary>
        /// Scans every projectile owned by a fighter whose IsMine is true against each rival's body
        /// circle. Detection therefore happens only on the attacker's own peer, and Deliver later
        /// forwards the result to whoever owns the victim.
        /// </summary>
        public static void Tick()
        {
            // Bounded dedup memory: cleared every eight seconds so the hash set can't grow without bound over a session.
            if (Time.time > _clearAt) { _hit.Clear(); _clearAt = Time.time + 8f; }
            // The clear runs above this gate, so the set is still emptied between rounds and
            // during countdowns.
            if (!MatchState.Active || MatchState.Phase != Phase.Round || MatchState.DuelCountdown) return;
            ReadOnlyCollection<Projectile> projs = StaticReferenceManager.AllProjectiles;
            // Iterating from the end keeps the remaining indices valid if a hit removes the
            // destroyed projectile from the list.
            for (int i = projs.Count - 1; i >= 0; i--)
            {
                Projectile p = projs[i];
                if (p == null || p.specRigidbody == null || p.Owner == null) continue;
                Fighter attacker = MatchState.ByPc(p.Owner as PlayerController);
                if (attacker == null || !attacker.IsMine) continue;
                Vector2 pos = p.specRigidbody.UnitCenter;
                // The projectile radius is half its smaller collider side, at least 0.08. A 0.5 by
                // 0.25 collider gives 0.125.
                float pr = Mathf.Max(0.08f, Mathf.Min(p.specRigidbody.UnitDimensions.x, p.specRigidbody.UnitDimensions.y) * 0.5f);
                foreach (Fighter v in MatchState.Fighters)
                {
                    if (v == attacker || !v.CanFight) continue;
                    // Circle overlap is tested on squared distances. With a body radius of 0.55
                    // and pr of 0.125, rr is 0.675 and the limit is about 0.456.
                    float rr = BodyRadius(v) + pr;
                    if ((BodyCenter(v) - pos).sqrMagnitude > rr * rr) continue;
                    // Register returns true only when the projectile was destroyed. A duplicate, a
                    // dodged hit or a pierce returns false, so the same projectile keeps testing
                    // the remaining fighters.
                    if (Register(p, attacker, v)) break;
                }
            }
        }

        // A projectile collision reported by the game itself; registered exactly like a scanned hit.
        public static void OnGungeonCollision(Projectile p, Fighter a, Fighter v)
        {
            // Goes through the same dedup key as the scanner, so a hit reported by both paths is
            // counted once.
            if (MatchState.Phase != Phase.Round || MatchState.DuelCountdown) return;
            Register(p, a, v);
        }

        // One hit per projectile per victim: the instance id shifted up, the victim's slot in the low byte.
        static long Key(Projectile p, Fighter v) => ((long)p.GetInstanceID() << 8) | (uint)(v.Slot & 0xFF);

        /// <summary>One confirmed PvP projectile→fighter hit; the scanner and native collisions both end here.</summary>
        static bool Register(Projectile p, Fighter a, Fighter v)
        {
            long key = Key(p, v);
            if (_hit.Contains(key)) return false;
            // A dodge roll protects only on the animation's invulnerable frames, not for the whole
            // roll.
            if (v.Pc.IsDodgeRolling && v.Pc.spriteAnimator != null && v.Pc.spriteAnimator.QueryInvulnerabilityFrame())
                return false;
            // These rejections happen before _hit.Add, so an evaded projectile is not remembered
            // and can still land once the ghost or invulnerability window ends.
            if (Status.ShownGhost(v)) return false;
            if (Time.time < v.InvulnUntil) return false;
            _hit.Add(key);
            BulletTag tag = p.GetComponent<BulletTag>();
            // A tagged bullet scales by the victim's HP fraction and whether it already carries status stacks;
            // an untagged bullet flows unscaled.
            float dmg = p.ModifiedDamage * 3f
                      * (tag != null ? tag.HitMult(v.MaxHp > 0f ? Status.ShownHpFrac(v) : 1f,
                           Status.ShownBurn(v) + Status.ShownChill(v) + Status.ShownShock(v) + Status.ShownToxin(v) > 1f) : 1f);
            // The cap is taken before the kingslayer and OutMult multipliers, so the final damage
            // can pass 80. ModifiedDamage 30 gives 90, is capped to 80, then becomes 112 with a
            // 1.4 kingslayer factor.
            dmg = Mathf.Min(dmg, 80f); // single-hit damage cap
            // Applies only when the victim carries a bounty and the attacker holds kingslayer. The
            // factor comes from Relics.Value, with 1.4 passed alongside the name.
            if (v.HasBounty && a.HasRelic("kingslayer")) dmg *= Relics.Value("kingslayer", 1.4f);
            dmg *= Relics2.OutMult(a, v, null, tag);
            // Uses the projectile's travel direction if its squared speed is above 0.01 (speed
            // 0.1). Otherwise the direction runs from the projectile toward the victim's body
            // center.
            Vector2 dir = p.specRigidbody.Velocity.sqrMagnitude > 0.01f
                ? p.specRigidbody.Velocity.normalized
                : (BodyCenter(v) - p.specRigidbody.UnitCenter).normalized;
            // The knockback strength is the projectile's force held within 7 to 14, whatever the
            // projectile's base force.
            float push = Mathf.Clamp(p.baseData.force, 7f, 14f);
            bool crit = tag != null && tag.Crit;
            // Bits 16 (glue) and 32 (bola) ride in the same flag byte as Deliver's bits.
            // ApplyIncoming turns them into slows on the victim's peer.
            byte flags = (byte)((tag != null && tag.Glue ? 16 : 0) | (tag != null && tag.Bola ? 32 : 0));
            // applyStatus is true, so the attacker's gun build adds status stacks to every bullet
            // hit.
            Deliver(a, v, dmg, dir * push, true, crit, HitKind.PlayerBullet, stun: tag != null && tag.Stun, extraFlags: flags);
            // On-hit gun part effects.
            PartFx.OnOwnHit(a, GunBuild.For(a), dmg, false);
            // The relic and card handlers are wrapped so an exception in them cannot stop the
            // impact effect, the chain or the projectile's removal below.
            try { Relics2.OnHitRival(a, v, dmg); Cards2.OnHitFighter(a, v, p, tag, dmg); }
            catch (Exception e) { Relics2.Oops(e); }
            // Plays the projectile's impact visuals, facing back against the hit direction. Any
            // failure here is ignored.
            try { if (p.hitEffects != null) p.hitEffects.HandleEnemyImpact(p.specRigidbody.UnitCenter, 0f, null, -dir, p.specRigidbody.Velocity, false, false); }
            catch { }
            // Chain builds arc the hit onward to nearby targets.
            GunBuild ch = GunBuild.For(a);
            // Bullets tagged Shard never start a chain. Chain damage is a third of the hit times
            // ChainMult: dmg 60 with ChainMult 1 gives a base of 20, which Chain halves to 10 per
            // jump.
            if (ch.Chain > 0 && (tag == null || !tag.Shard))
                Chain(a, BodyCenter(v), v, null, dmg / 3f * ch.ChainMult, ch.Chain);
            // A piercing projectile spends one penetration and flies on.
            PierceProjModifier pierce = p.GetComponent<PierceProjModifier>();
            // Returning false keeps the projectile alive and lets Tick test the next fighter. Once
            // penetration reaches 0, the next hit destroys it.
            if (pierce != null && pierce.penetration > 0) { pierce.penetration--; return false; }
            // Tries the normal in-air death first and falls back to forced destruction. Errors in
            // both are ignored, and true is returned either way.
            try { p.DieInAir(false, false, true, false); } catch { try { p.ForceDestruction(); } catch { } }
            return true;
        }

        /// <summary>Status stacks only, no base damage, onto a rival.</summary>
        public static void SendStatus(Fighter a, Fighter v, float burn, float chill, float shock, float toxin)
        {
            // Passes the same gates as Direct except the invulnerability time. The zero damage
            // sent below makes ApplyIncoming take its status-only branch, and flag 2 marks the hit
            // as non-bullet.
            if (a == null || v == null || a == v || !v.CanFight || MatchState.IsBossStage || MatchState.Phase != Phase.Round || MatchState.DuelCountdown) return;
            if (Status.ShownGhost(v)) return;
            if (v.IsMine) Status.Add(v, a.Slot, burn, chill, shock, toxin);
            else GungeonRounds.Net.Sync.SendPvpHit(v.Slot, a.Slot, 0f, Vector2.zero, burn, chill, shock, toxin, 2);
        }

        /// <summary>Direct fighter damage from a relic or hazard source (chain jumps, blasts, thorns). Passes
        /// the same round, ghost and invulnerability gates as a bullet.</summary>
        public static void Direct(Fighter a, Fighter v, float dmg, Vector2 push, bool applyStatus,
            HitKind kind = HitKind.Relic, bool quiet = false, bool stun = false)
        {
            Hang.At = "PvpHits.Direct";
            // Relic and hazard damage never reaches fighters on boss stages or outside a live
            // round.
            if (a == null || v == null || a == v || !v.CanFight || MatchState.IsBossStage || MatchState.Phase != Phase.Round || MatchState.DuelCountdown) return;
            if (Status.ShownGhost(v)) return;
            if (Time.time < v.InvulnUntil) return;
            // Direct never produces a crit, so quiet hits from it show a marker only when they are
            // predicted lethal.
            Deliver(a, v, dmg, push, applyStatus, false, kind, stun: stun, quiet: quiet);
        }

        static void Deliver(Fighter a, Fighter v, float dmg, Vector2 push, bool applyStatus, bool crit, HitKind kind,
            bool stun = false, bool quiet = false, byte extraFlags = 0)
        {
            // dmg/3 undoes the ×3 that Register and Blast apply, so stacks scale with the unscaled
            // damage. A 60-damage hit asks for stacks worth 20.
            float burn = 0f, chill = 0f, shock = 0f, tox = 0f;
            if (applyStatus) GunBuild.For(a).StacksFor(dmg / 3f, out burn, out chill, out shock, out tox);
            // Bit layout: 1 crit, 2 any non-bullet kind, 4 explosion, 8 stun, with 16 and 32
            // coming in through extraFlags. The byte goes with the hit to the victim's peer.
            byte flags = (byte)((crit ? 1 : 0) | ((kind != HitKind.PlayerBullet ? 2 : 0))
                | (kind == HitKind.Explosion ? 4 : 0) | (stun ? 8 : 0) | extraFlags);
            // The kill marker is a prediction from the victim's Hp as seen here.
            // FighterHealth.Apply on the owning peer decides the real outcome.
            if (a.IsLocalHuman && (!quiet || crit || v.Hp - dmg <= 0f)) Hud.HitMarker(crit, v.Hp - dmg <= 0f);
            if (a.IsLocalHuman && (!quiet || crit)) { if (crit) Sfx.CritHit(null); else Sfx.HitConfirm(null); }
            // Damage is only ever applied on the peer where the victim's IsMine is true. Every
            // other peer forwards the hit through Sync.
            if (v.IsMine) ApplyIncoming(v, a.Slot, dmg, push, burn, chill, shock, tox, flags);
            else Sync.SendPvpHit(v.Slot, a.Slot, dmg, push, burn, chill, shock, tox, flags);
        }

        /// <summary>Runs where v lives. dmg==0 carries status stacks only.</summary>
        public static void ApplyIncoming(Fighter v, int attacker, float dmg, Vector2 push,
            float burn, float chill, float shock, float toxin, byte flags)
        {
            // A hit that reaches a peer that does not own the victim, or a victim that can no
            // longer fight, is dropped.
            if (v == null || !v.IsMine || !v.CanFight) return;
            // A zero or negative dmg carries status stacks only. Push and flags are ignored, and
            // no thorns or knockback follow.
            if (dmg <= 0f) { if (burn + chill + shock + toxin > 0f) Status.Add(v, attacker, burn, chill, shock, toxin); return; }
            if (v.HasRelic("giants_belt")) push *= 0.3f;
            // The explosion bit is checked before the relic bit because Explosion hits carry both:
            // a Blast hit is sent with 2|4 and decodes as Explosion.
            HitKind kind = (flags & 4) != 0 ? HitKind.Explosion : (flags & 2) != 0 ? HitKind.Relic : HitKind.PlayerBullet;
            // Thorns, slows, exposure, knockback and status all follow only when health reports
            // the damage as applied.
            if (FighterHealth.Apply(v, dmg, attacker, kind) == HitResult.Applied)
            {
                Fighter att = MatchState.BySlot(attacker);
                // Thorns reflect bullet hits back at the attacker.
                if (kind == HitKind.PlayerBullet && att != null && att != v)
                { float th = GunBuild.For(v).Thorns; if (th > 0f) Direct(v, att, th, Vector2.zero, false); }
                // The glue bit adds a light Relics2 slow. The bola bit below adds a stronger one
                // and floats a label above the victim.
                if ((flags & 16) != 0) Relics2.AddSlow(v, 0.15f, 1f, 3);
                if ((flags & 32) != 0)
                {
                    Relics2.AddSlow(v, 0.4f, 2f, 1);
                    Hud.WorldText(v.Center + new Vector2(0f, 1.3f), "BOLA'D", new Color(0.85f, 0.7f, 0.45f), 0.8f, 20);
                }
                if ((flags & 8) != 0 && v.CanFight)
                {
                    // A stun exposes the victim: window and multiplier grow with the square root of the
                    // attacker's stun power. Extends, never shortens.
                    Fighter attB = MatchState.BySlot(attacker);
                    // Stun power is capped at 2.5, and a missing attacker counts as 1. A power of
                    // 1 exposes for 1.5s at ×1.25. A power of 2.5 (root about 1.58) exposes for
                    // about 2.37s at about ×1.40.
                    float pow = Mathf.Min(2.5f, attB != null ? GunBuild.For(attB).StunPower : 1f);
                    // True when no exposure is active. In that case the multiplier is rebuilt from
                    // 1, so an expired larger multiplier is not carried over; during an active
                    // exposure the larger value wins.
                    bool was = Time.time >= v.ExposedUntil;
                    v.ExposedUntil = Mathf.Max(v.ExposedUntil, Time.time + 1.5f * Mathf.Sqrt(pow));
                    v.ExposedMult = Mathf.Max(was ? 1f : v.ExposedMult, 1f + 0.25f * Mathf.Sqrt(pow));
                    // The label and ring burst play only when a fresh exposure starts, not when an
                    // active one is extended.
                    if (was)
                    {
                        Hud.WorldText(v.Center + new Vector2(0f, 1.3f), "EXPOSED", new Color(1f, 0.85f, 0.35f), 0.8f, 20);
                        if (v.HasBody) Particles.Burst(v.Center, new Color(1f, 0.85f, 0.35f), 10, 3.5f, 0.35f, 0.1f, Particles.Shape.Ring, Vector2.zero, 360f, 0f, 2f, true, -1.5f);
                    }
                }
                // Frozen fighters and tiny pushes (squared length 0.01 or less) get no knockback.
                if (v.HasBody && v.Pc.knockbackDoer != null && push.sqrMagnitude > 0.01f && !v.Frozen)
                {
                    // Push taken decays at 40/s and is capped, so stacked hits can't fling a fighter without bound.
                    float now = Time.time; v.PushTaken = Mathf.Max(0f, v.PushTaken - (now - v.PushAt) * 40f); v.PushAt = now;
                    // Each push is limited to 16 and to the room left under 26. A push of 14 with
                    // PushTaken at 20 is cut to 6.
                    float p = Mathf.Min(push.magnitude, 16f, Mathf.Max(0f, 26f - v.PushTaken));
                    if (p > 0.05f) { v.PushTaken += p; v.Pc.knockbackDoer.ApplyKnockback(push.normalized, p, false); }
                }
                // Stacks are added after the damage and only on an applied hit, unlike the
                // status-only branch above.
                if (burn + chill + shock + toxin > 0f) Status.Add(v, attacker, burn, chill, shock, toxin);
            }
        }

        // ---------------- damage dealt ----------------

        /// <summary>The one path for relic damage to an enemy: authority applies directly; a client asks.</summary>
        public static void DamageEnemy(AIActor e, Fighter attacker, float dmg, bool crit = false)
        {
            // The !e test catches destroyed Unity objects. Once ProcDepth reaches 4, any further
            // nested relic damage is dropped.
            if (e == null || !e || attacker == null || e.healthHaver == null || !e.healthHaver.IsAlive || ProcDepth >= 4) return;
            // Only the authority changes enemy health. A client sends the enemy's id from
            // Arena.Waves.Ids instead, and an enemy without an id there gets nothing.
            if (NetSession.IsAuthority)
            {
                // The attacker's slot is placed in ForcedAttacker for the ApplyDamage call and
                // restored in finally, together with ProcDepth, so nested calls unwind to each
                // outer value even on an exception.
                int prev = FighterHealth.ForcedAttacker;
                FighterHealth.ForcedAttacker = attacker.Slot; ProcDepth++;
                try { e.healthHaver.ApplyDamage(dmg, Vector2.zero, attacker.Name); }
                finally { ProcDepth--; FighterHealth.ForcedAttacker = prev; }
            }
            else if (Arena.Waves.Ids.TryGetValue(e, out int id)) Sync.SendEnemyHit(id, attacker.Slot, dmg, crit);
        }

        public static AIActor NearestEnemy(Vector2 pos, float range, AIActor except = null)
        {
            // The best distance starts at the squared range, so nothing beyond range is chosen.
            // The strict less-than keeps the first of equal candidates, and the result is null
            // when none qualify.
            AIActor best = null; float bd = range * range;
            foreach (AIActor ai in StaticReferenceManager.AllEnemies)
            {
                if (ai == null || ai == except || ai.healthHaver == null || !ai.healthHaver.IsAlive || ai.IsHarmlessEnemy) continue;
                float d = (ai.CenterPosition - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = ai; }
            }
            return best;
        }

        /// <summary>The nearest live fighter within range, other than the named ones.</summary>
        public static Fighter NearestFighter(Vector2 pos, float range, Fighter except1, Fighter except2 = null)
        {
            // Distances are measured to body centers, and the same squared-range and tie rules as
            // NearestEnemy apply.
            Fighter best = null; float bd = range * range;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f == except1 || f == except2 || !f.CanFight) continue;
                float d = (BodyCenter(f) - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = f; }
            }
            return best;
        }

        /// <summary>Arcing bolts: each jump is a visible strike at the next nearest live fighter or enemy
        /// within 4.5 units that wasn't struck yet, at half the base damage. Up to n jumps.</summary>
        public static void Chain(Fighter a, Vector2 from, Fighter hitFighter, AIActor hitEnemy, float baseDmg, int n)
        {
            // cur moves to each struck target, so every jump is measured from the previous victim,
            // not from the origin.
            Vector2 cur = from;
            // The attacker is listed first, so a chain never strikes its own source. A fighter or
            // enemy is struck at most once per chain.
            var usedF = new List<Fighter> { a }; if (hitFighter != null) usedF.Add(hitFighter);
            var usedE = new List<AIActor>(); if (hitEnemy != null) usedE.Add(hitEnemy);
            // Every jump uses the same half-base damage; it does not fall off along the chain.
            float d = baseDmg * 0.5f;
            bool sounded = false;
            for (int i = 0; i < n; i++)
            {
                // Fighters are searched first, then enemies. An enemy strictly closer than the
                // best fighter replaces it, which is why bestF is cleared there.
                Fighter bestF = null; AIActor bestE = null; float bd = 20.25f; // 4.5 is the radius
                // Fighters are chain targets everywhere but on boss stages.
                if (!MatchState.IsBossStage)
                    foreach (Fighter f in MatchState.Fighters)
                    {
                        if (usedF.Contains(f) || !f.CanFight) continue;
                        float q = (BodyCenter(f) - cur).sqrMagnitude;
                        if (q < bd) { bd = q; bestF = f; }
                    }
                foreach (AIActor ai in StaticReferenceManager.AllEnemies)
                {
                    if (ai == null || usedE.Contains(ai) || ai.healthHaver == null || !ai.healthHaver.IsAlive || ai.IsHarmlessEnemy) continue;
                    float q = (ai.CenterPosition - cur).sqrMagnitude;
                    if (q < bd) { bd = q; bestE = ai; bestF = null; }
                }
                // The chain ends early when nothing unstruck lies within 4.5 of the current point.
                if (bestF == null && bestE == null) break;
                Vector2 fp = bestF != null ? BodyCenter(bestF) : bestE.CenterPosition;
                Particles.Lightning(cur, fp, new Color(0.65f, 0.92f, 1f));
                if (!sounded) { Sfx.ChainZap(a.HasBody ? a.Pc.gameObject : null); sounded = true; }
                // Fighters take d×3 through Direct, with its gates, and enemies take d×1.6. A base
                // of 20 gives 30 per fighter and 16 per enemy. A fighter rejected by Direct's
                // gates still counts as struck.
                if (bestF != null) { usedF.Add(bestF); Direct(a, bestF, d * 3f, (fp - cur).normalized * 4f, true); }
                else { usedE.Add(bestE); DamageEnemy(bestE, a, d * 1.6f, false); }
                cur = fp;
            }
        }

        /// <summary>Area blast on rival fighters: falloff ×1 at the center to ×0.5 at the edge.
        /// Not on boss stages.</summary>
        public static void Blast(Fighter a, Vector2 pos, float radius, float dmg)
        {
            // Runs only where the attacker's IsMine is true, so each rival is damaged once and not
            // by every peer.
            if (a == null || !a.IsMine || MatchState.IsBossStage) return;
            foreach (Fighter v in MatchState.Fighters)
            {
                if (v == a || !v.CanFight) continue;
                Vector2 c = BodyCenter(v);
                float dist = Vector2.Distance(c, pos);
                // The victim's body radius is added, so a fighter whose center sits just outside
                // the radius can still be caught.
                if (dist > radius + BodyRadius(v)) continue;
                // Radius 4 at distance 2 gives ×0.75. Distances past the radius clamp to ×0.5. The
                // 0.1 floor keeps a zero radius from dividing by zero.
                float f = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(dist / Mathf.Max(0.1f, radius)));
                // As with bullets, damage is ×3 and capped at 80. The push is 12 away from the
                // blast point.
                Direct(a, v, Mathf.Min(dmg * 3f * f, 80f), (c - pos).normalized * 12f, true, HitKind.Explosion);
            }
        }

        /// <summary>Hit radius of a fighter's body, scaled by body-size relics.</summary>
        public static float BodyRadius(Fighter v) => 0.55f * RelicFx.BodyScale(v) * (v.HasRelic("big_head") ? Relics.Value2("big_head", 1.35f) : 1f);
        // Collider-derived body center; falls back to the fighter's own center without a body.
        public static Vector2 BodyCenter(Fighter v)
        {
            // The 0.15 lift above the collider center matches the point the projectile scan aims
            // at.
            if (!v.HasBody || v.Pc.specRigidbody == null) return v.Center;
            return v.Pc.specRigidbody.UnitCenter + new Vector2(0f, 0.15f);
        }
    }

    /// <summary>
    /// Tracks each fighter's reload time. Pressing reload between 42% and 60% of the reload
    /// finishes it at once and grants a fire-rate buff. Tick has to run for Progress to advance,
    /// Attempt allows one try per reload, and the Gun.Reload patches below route presses and reset
    /// the try.
    /// </summary>
    public static class QuickReload
    {
        public static void Tick()
        {
            float dt = BraveTime.DeltaTime;
            foreach (Fighter f in MatchState.Fighters)
            {
                Gun g = f.HasBody ? f.Pc.CurrentGun : null;
                bool rel = g != null && g.IsReloading;
                // The timer restarts when a reload begins or the gun changes mid-reload. The first
                // reloading frame counts 0, and dt is added from the next frame on.
                if (rel) { if (!f.ReloadWas || f.ReloadGun != g) { f.ReloadElapsed = 0f; f.QuickReloadTried = false; } else f.ReloadElapsed += dt; }
                f.ReloadWas = rel; f.ReloadGun = g;
            }
        }

        public static float Progress(Fighter f, Gun g)
        {
            if (g == null || !g.IsReloading) return 0f;
            float total = g.AdjustedReloadTime;
            // Example: a 2s reload with 1s elapsed gives 0.5. A reload time of 0.01 or less counts
            // as already complete.
            return total > 0.01f ? Mathf.Clamp01(f.ReloadElapsed / total) : 1f;
        }

        /// <summary>
        /// For a 2s reload the window spans 0.84s to 1.2s.
        /// </summary>
        public static bool InWindow(float p) { return p >= 0.42f && p <= 0.6f; }

        public static void Attempt(Fighter f, Gun g, bool forceHit = false)
        {
            // QuickReloadTried allows one try per reload, so a miss locks out further attempts
            // until the next reload.
            if (f.QuickReloadTried || g == null || !g.IsReloading) return;
            f.QuickReloadTried = true; f.QuickReloadResultAt = Time.time;
            f.QuickReloadHit = forceHit || InWindow(Progress(f, g));
            if (!f.QuickReloadHit) { if (f.IsLocalHuman) Sfx.ChestNoKey(); return; }
            // On a hit the reload completes at once. A fire-rate buff is added, and the effect is
            // sent over Sync so other peers show it.
            g.ForceImmediateReload();
            Buffs.Add(f, BuffKind.FireRate, 0.4f, 2.5f);
            if (f.HasBody) Sfx.QuickReload(f.Pc.gameObject);
            Net.Sync.SendFx(f.Slot, Buffs.Fx.QuickReload);
        }

        public static void BotTick(Fighter f, float chance)
        {
            if (!f.HasBody || f.Pc.CurrentGun == null) return;
            Gun g = f.Pc.CurrentGun;
            if (!g.IsReloading || f.QuickReloadTried) return;
            // Bots wait until 51% of the reload, inside the window, then roll once. forceHit skips
            // the window check, so a frame that jumps past 60% still counts as a success.
            if (Progress(f, g) >= 0.51f)
            {
                if (UnityEngine.Random.value < chance) Attempt(f, g, true);
                else f.QuickReloadTried = true; // the window passes: no more rolls this reload (cost of the miss)
            }
        }

        /// <summary>The reload bar over a fighter's head. The local player's is larger and shows the quick-reload
        /// window; the marker flashes green on a hit and red on a miss for 0.6s.</summary>
        public static void DrawBar(Fighter f, Vector2 headGui, float s)
        {
            if (!f.HasBody || f.Pc.CurrentGun == null) return;
            Gun g = f.Pc.CurrentGun;
            // The flash keeps the bar visible for 0.6s after the result, even after the reload
            // ends, with the marker held at full.
            bool flash = Time.time - f.QuickReloadResultAt < 0.6f;
            if (g.IsReloading || flash)
            {
                bool human = f.IsLocalHuman;
                // The local player's bar is 84 by 10, others' are 56 by 6, and both are scaled by
                // s.
                float w = (human ? 84 : 56) * s, h = (human ? 10 : 6) * s; Rect r = new Rect(headGui.x - w / 2f, headGui.y, w, h);
                Gfx.Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), new Color(0, 0, 0, 0.85f));
                Gfx.Fill(r, new Color(0.18f, 0.18f, 0.22f, 0.95f));
                if (human)
                {
                    // These bounds must match InWindow, or the drawn window would disagree with
                    // the judged one.
                    const float lo = 0.42f, hi = 0.6f;
                    // The window turns gray once the try is used, whether it hit or missed.
                    Gfx.Fill(new Rect(r.x + r.width * lo, r.y, r.width * (hi - lo), r.height), f.QuickReloadTried ? new Color(0.45f, 0.45f, 0.5f) : new Color(1f, 0.82f, 0.25f));
                }
                float pr = g.IsReloading ? Progress(f, g) : 1f;
                Color mk = !flash ? Color.white : f.QuickReloadHit ? new Color(0.3f, 1f, 0.4f) : new Color(1f, 0.3f, 0.25f);
                Gfx.Fill(new Rect(r.x + r.width * pr - 1.5f * s, r.y - 3 * s, 3 * s, r.height + 6 * s), mk);
                if (human && flash && f.QuickReloadHit) UI.West.Text(headGui.x, r.y - 58 * s, "QUICK RELOAD!", UI.West.Small, new Color(0.4f, 1f, 0.5f), TextAnchor.UpperCenter, 1f);
            }
        }

        [HarmonyPatch(typeof(Gun), nameof(Gun.Reload))]
        static class ReloadPressed
        {
            // Fires on the gun's own reload bind (keyboard or controller — Gun.Reload is the native verb),
            // judged against the bar.
            static bool Prefix(Gun __instance)
            {
                Hang.At = "QuickReload";
                // Returning true lets the native Reload run unchanged.
                if (!MatchState.Active || !__instance.IsReloading) return true;
                Fighter f = MatchState.ByPc(__instance.CurrentOwner as PlayerController);
                if (f == null || !f.IsLocalHuman) return true;
                var act = BraveInput.GetInstanceForPlayer(0);
                // Only a reload press this very frame by the player-0 input counts. Reload calls
                // made without that press fall through to the native method.
                if (act == null || act.ActiveActions == null || !act.ActiveActions.ReloadAction.WasPressed) return true;
                QuickReload.Attempt(f, __instance);
                return false; // a press during a reload is a quick-reload attempt, not a fresh reload
            }
            static void Postfix(Gun __instance, bool __result)
            {
                // When the prefix skips the call, __result stays false, so only a Reload that
                // itself returns true clears the try and pushes the flash time far into the past.
                if (!MatchState.Active || !__result) return;
                Fighter f = MatchState.ByPc(__instance.CurrentOwner as PlayerController);
                if (f != null) { f.QuickReloadTried = false; f.QuickReloadResultAt = -99f; }
            }
        }

        // The game's own reload bar senses only the local input, so remote players' bars stayed empty — ours draws all.
        [HarmonyPatch(typeof(GameUIRoot), nameof(GameUIRoot.StartPlayerReloadBar))]
        static class OwnReloadBar
        {
            /// <summary>
            /// Returning false skips the native bar for the whole match, leaving DrawBar to draw
            /// every fighter's bar.
            /// </summary>
            static bool Prefix() { return !MatchState.Active; }
        }
    }
}
