using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;

namespace GungeonRounds.Combat
{
    // Gun-part system runtime: burst echoes, singularity (a shot that becomes a travelling gravity well),
    // black hole wells, spinup (the longer, the faster), auto-shield and riot front, sentry shots,
    // kill-cascade, hot swap, rush-on-hit, leech, blink-drive, blank reflect.
    public static class PartFx
    {
        private static float _nextSpinUpdate;

        // --- burst: N extra shots after the original, fanned and staggered ---
        private struct Pending { public Fighter F; public float At, Dmg, Speed, Range, Force, Fan; }
        private static readonly List<Pending> _burst = new List<Pending>();

        /// <summary>
        /// This is resolved once through reflection. It is null if the method is missing, which the
        /// ?.Invoke in Blink tolerates.
        /// </summary>
        private static readonly MethodInfo ClearRoll = AccessTools.Method(typeof(PlayerController), "ClearDodgeRollState", null, null);

        public static void QueueBurst(Fighter f, Projectile like, int n, float stockDamage)
        {
            Hang.At = "PartFx.QueueBurst";
            // Despite the existing note, rows is the number of time rows. Shot i goes to row i %
            // rows and column i / rows, so every shot still spawns. Example n=8: rows 0 and 1 each
            // get two shots and rows 2–5 get one.
            int rows = Mathf.Min(n, 6); // rows of ≤6, each row later in time — total hitbox-shot count stays n
            for (int i = 0; i < n; i++)
            {
                int row = i % rows, col = i / rows;
                // Shots in this row. For n=8, row 0 gives (8+5-0)/6 = 2 and row 2 gives 11/6 = 1.
                int cols = (n + rows - 1 - row) / rows;
                // A row is centred on the aim with 6° spacing, narrowed once cols > 10 so the row
                // stays within about 60°. For two columns the offsets are -3° and +3°.
                float fan = cols <= 1 ? 0f : (col - (cols - 1) / 2f) * Mathf.Min(6f, 60f / cols); // wide-angle cap
                // Row r fires 0.07·(r+1)s after the trigger, so six rows span 0.07s to 0.42s.
                _burst.Add(new Pending { F = f, At = Time.time + 0.07f * (row + 1),
                    Dmg = stockDamage, Speed = like.baseData.speed, Range = like.baseData.range,
                    Force = like.baseData.force, Fan = fan });
            }
        }

        // --- singularity ---
        private struct Sing { public Fighter F; public Projectile P; public float Reach; }
        private static readonly List<Sing> _sings = new List<Sing>();
        public static void AddSingularity(Fighter f, Projectile p)
        {
            // Reach grows with the square root of the power: power 4 gives 7u. A null owner uses
            // power 1 (3.5u), and the tick loop drops that entry anyway.
            _sings.Add(new Sing { F = f, P = p, Reach = 3.5f * Mathf.Sqrt(f != null ? GunBuild.For(f).SingularityPower : 1f) });
        }

        // --- black hole: a well where the round landed — sucks people into it and erases the shots ---
        // --- near its centre, then collapses into a burst.                                        ---
        private struct Well { public Fighter F; public Vector2 At; public float Until, Reach, Dmg; }
        private static readonly List<Well> _wells = new List<Well>();
        public static void AddWell(Fighter f, Vector2 at, float life, float reach, float dmg)
        {
            // At most 32 wells in total and 4 per fighter. Extra requests are silently ignored.
            if (f == null || _wells.Count >= 32) return;
            int mine = 0;
            foreach (Well w in _wells) if (w.F == f) mine++;
            if (mine >= 4) return;
            _wells.Add(new Well { F = f, At = at, Until = Time.time + life, Reach = reach, Dmg = dmg });
            Particles.Burst(at, new Color(0.6f, 0.3f, 1f), 14, 4f, 0.4f, 0.1f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
        }

        public static void Clear()
        {
            _burst.Clear(); _sings.Clear(); _wells.Clear(); BulletFx.ClearSpawns();
        }

        public static void Tick(float dt)
        {
            float now = Time.time;
            bool round = MatchState.InRound && !MatchState.DuelCountdown;

            // burst echoes + spinup
            BulletFx.PumpSpawns();
            for (int i = 0; i < _burst.Count; i++)
            {
                Pending p = _burst[i];
                if (now < p.At) continue;
                // Over budget: keep it queued, spawn next frame.
                if (!BulletFx.TakeBudget()) break;
                // The entry is dequeued before the checks below. An echo whose fighter died, lost
                // its gun or left the round is dropped, not retried.
                _burst.RemoveAt(i);
                i--;
                Fighter f = p.F;
                if (!round || f == null || !f.CanFight || !f.HasBody || ((GameActor)f.Pc).CurrentGun == null) continue;
                Gun g = ((GameActor)f.Pc).CurrentGun;
                Vector2 origin = g.barrelOffset != null ? (Vector2)g.barrelOffset.position : ((BraveBehaviour)f.Pc).specRigidbody.UnitCenter;
                BulletFx.Echo(f, null, origin, g.CurrentAngle + p.Fan + Random.Range(-3f, 3f), p.Dmg, p.Speed, p.Range, p.Force, 1f, null);
            }

            // One shared timer means all fighters' spin modifiers refresh together at 10 Hz.
            bool spinStep = now >= _nextSpinUpdate; // refresh at 10 Hz
            if (spinStep) _nextSpinUpdate = now + 0.1f;
            List<Fighter> fl = MatchState.Fighters;
            for (int fi = 0; fi < fl.Count; fi++)
            {
                Fighter f = fl[fi];
                if (!f.HasBody) continue;
                GunBuild b = GunBuild.For(f);
                Gun g = ((GameActor)f.Pc).CurrentGun;

                // spinup: decay when not firing — the bonus is pushed as an ownerless rate-of-fire modifier
                if (b.Spinup > 0f || f.SpinUp > 0f)
                {
                    // After 0.35s without a shot, spin falls by 2 per second. A spin of 1 is gone
                    // in 0.5s.
                    if (now - f.LastShotAt > 0.35f) f.SpinUp = Mathf.Max(0f, f.SpinUp - dt * 2f);
                    // The bonus is pushed as 0 once the part is lost or the fighter can't fight.
                    // The f.SpinUp > 0 condition keeps this branch running until the modifier is
                    // removed.
                    if (spinStep) SetSpin(f, b.Spinup > 0f && f.CanFight ? f.SpinUp * b.Spinup : 0f);
                }

                // Spinup is handled above this check, so it keeps decaying and can be cleared
                // while no gun is held.
                if (g == null) continue;

                if (b.NoReload)
                {
                    // every clip stays full: the runtime shot counter and the reload flag are held at zero.
                    Dictionary<ProjectileModule, ModuleShootData> rd = g.RuntimeModuleData;
                    if (rd != null) foreach (KeyValuePair<ProjectileModule, ModuleShootData> kv in rd)
                        if (kv.Value != null) { kv.Value.numberShotsFired = 0; kv.Value.needsReload = false; }
                }
                bool reloading = g.IsReloading;
                if (f.WasReloading && !reloading && b.ReloadBoost > 0f) // the reload just finished: hot swap
                {
                    f.HotSwapLeft = 4;
                    if (f.IsLocalHuman) Hud.WorldText(f.Center + new Vector2(0f, 1.2f), "HOT SWAP!", new Color(1f, 0.7f, 0.3f), 0.8f, 18);
                }
                // This is stored on every tick, even outside a round, so the hot-swap edge cannot
                // fire on a stale flag when a round starts.
                f.WasReloading = reloading;

                if (!round || !f.CanFight) continue;

                // sentry: every SentryS seconds a shot from beside the fighter at the nearest target
                if (b.SentryS > 0f && now >= f.SentryAt)
                {
                    // The timer is rearmed before the shot, so a sentry that finds no target still
                    // waits a full SentryS.
                    f.SentryAt = now + b.SentryS;
                    Sentry(f, g);
                }

                // auto-shield: un-hit for the window, no shield running, and at least 1s since the last one ended.
                if (f.IsMine && b.AutoShieldS > 0f && f.ShieldUntil <= 0f
                    && now - f.LastDamagedAt >= b.AutoShieldS && now - f.ShieldEndedAt >= 1f)
                {
                    // A 9999s deadline means this code sets no practical expiry. ShieldUntil <= 0
                    // is what the check above reads as "no shield running".
                    f.ShieldUntil = now + 9999f;
                    Sfx.ShieldUp(((Component)f.Pc).gameObject);
                    Aura.Flare(f);
                }

                // riot front: block enemy rounds in an arc ahead while not firing and not broken
                if (b.FrontShield > 0f && !Firing(f) && now >= f.RiotShieldDownUntil) RiotShield(f, g, b.FrontShield);
            }

            Singularities(dt);
            Wells(dt);
        }

        private static bool Firing(Fighter f)
        {
            // A remote fighter that isn't ours has no local command, so the networked firing flag
            // is used instead.
            if (f.Kind == FighterKind.Remote && !f.IsMine) return f.NetFiring; // a remote has no Cmd
            if (f.Kind == FighterKind.Bot) return f.Cmd.Fire;
            return ((GameActor)f.Pc).CurrentGun != null && ((GameActor)f.Pc).CurrentGun.IsFiring;
        }

        // --- spinup modifiers (ownerless, so they die with the old stats on resurrection) ---
        private static readonly Dictionary<Fighter, List<StatModifier>> _spinMods = new Dictionary<Fighter, List<StatModifier>>();
        private static readonly Dictionary<Fighter, float> _spinShown = new Dictionary<Fighter, float>();
        private static void SetSpin(Fighter f, float bonus)
        {
            float shown;
            _spinShown.TryGetValue(f, out shown);
            // Changes under 0.02 are ignored to avoid recalculating stats every step. A fighter
            // not yet in the map reads as 0, so a zero bonus does nothing.
            if (Mathf.Abs(shown - bonus) < 0.02f) return;
            _spinShown[f] = bonus;
            List<StatModifier> old;
            if (_spinMods.TryGetValue(f, out old))
                foreach (StatModifier m in old) f.Pc.ownerlessStatModifiers.Remove(m);
            old = new List<StatModifier>();
            // For example, spin 0.8 × part 0.5 gives a bonus of 0.4, so rate of fire × 1.4.
            // Bonuses of 0.01 or less add nothing, which clears the spin.
            if (bonus > 0.01f) old.Add(StatModifier.Create(PlayerStats.StatType.RateOfFire, StatModifier.ModifyMethod.MULTIPLICATIVE, 1f + bonus));
            f.Pc.ownerlessStatModifiers.AddRange(old);
            _spinMods[f] = old;
            // The new modifier list only takes effect once the stats are recalculated.
            f.Pc.stats.RecalculateStats(f.Pc, false, false);
        }

        // --- sentry: a half-damage echo from beside the fighter at the nearest target within 9u ---
        private static void Sentry(Fighter f, Gun g)
        {
            Vector2 at = ((BraveBehaviour)f.Pc).specRigidbody.UnitCenter;
            Vector2 target = Vector2.zero;
            bool found = false;
            // Distances are compared squared, so 81 means a 9u search radius.
            float best = 9f * 9f;
            // players are targets only outside boss stages
            if (!MatchState.IsBossStage)
                foreach (Fighter o in MatchState.Fighters)
                {
                    if (o == f || !o.CanFight) continue;
                    Vector2 d = PvpHits.BodyCenter(o) - at;
                    // The firing angle is taken from the offset muzzle point o2 below.
                    if (d.sqrMagnitude < best) { best = d.sqrMagnitude; target = PvpHits.BodyCenter(o); found = true; }
                }
            foreach (AIActor e in StaticReferenceManager.AllEnemies)
            {
                if (!e || !e.healthHaver || !e.healthHaver.IsAlive || e.IsHarmlessEnemy) continue;
                Vector2 d = e.CenterPosition - at;
                float dd = d.sqrMagnitude;
                if (dd < best) { best = dd; target = e.CenterPosition; found = true; }
            }
            if (!found) return;
            // an echo of the gun's first projectile: half damage, at least 14u/s
            ProjectileModule mod = g.DefaultModule;
            Projectile like = mod != null && mod.projectiles != null && mod.projectiles.Count > 0 ? mod.projectiles[0] : null;
            if (like == null) return;
            // The sentry sits 0.45u on the side opposite the facing direction and 0.35u up.
            float side = f.FacingLeft ? 1f : -1f;
            Vector2 o2 = at + new Vector2(side * 0.45f, 0.35f);
            // For example, base 10 × damage stat 1.2 × 0.5 gives 6.
            float dmg = like.baseData.damage * f.Pc.stats.GetStatValue(PlayerStats.StatType.Damage) * 0.5f;
            BulletFx.Echo(f, null, o2, (target - o2).ToAngle(), dmg, Mathf.Max(14f, like.baseData.speed), 18f, like.baseData.force, 0.75f, null);
            Particles.Burst(o2, new Color(1f, 0.8f, 0.4f), 3, 2f, 0.15f, 0.07f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
        }

        // --- riot front: enemy rounds inside the arc ahead (gun angle ± arc/2, 1.6u) are eaten ---
        // After four blocked rounds, each within 2.5s of the last, the shield breaks for 3s.
        private static float _nextShieldFx;
        private static void RiotShield(Fighter f, Gun g, float arc)
        {
            Vector2 at = ((BraveBehaviour)f.Pc).specRigidbody.UnitCenter;
            float ang = g.CurrentAngle;
            ReadOnlyCollection<Projectile> pool = StaticReferenceManager.AllProjectiles;
            bool fx = Time.time >= _nextShieldFx; // FX throttled; the cull is not
            // Backwards on purpose: destroying a projectile removes it from this very
            // collection, and a forward walk then skips the one left in its slot.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                Projectile p = pool[i];
                if (!p || !p.specRigidbody || p.Owner == f.Pc) continue;
                // rounds tagged unblockable pass through
                BulletTag tag = ((Component)p).GetComponent<BulletTag>();
                if (tag != null && tag.Unblockable) continue;
                Vector2 off = p.specRigidbody.UnitCenter - at;
                // Only rounds in a ring between 0.2u and 1.6u from the centre are caught. Rounds
                // almost at the centre are left alone.
                if (off.sqrMagnitude > 1.6f * 1.6f || off.sqrMagnitude < 0.04f) continue;
                // An arc of 90 blocks rounds within ±45° of the gun angle.
                if (Mathf.Abs(Mathf.DeltaAngle(off.ToAngle(), ang)) > arc * 0.5f) continue;
                // a blocked enemy round counts toward the boss score
                if (f.IsMine && p.Owner is AIActor) BossScore.OnBlocked(f);
                try { p.DieInAir(false, false, false, false); } catch { }
                Particles.Burst(p.specRigidbody.UnitCenter, new Color(0.75f, 0.85f, 1f), 6, 3f, 0.25f, 0.08f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                Sfx.ShieldBlock(((Component)f.Pc).gameObject);
                if (Time.time - f.RiotShieldLastHit > 2.5f) f.RiotShieldHits = 0; // rounds far apart don't accumulate
                f.RiotShieldLastHit = Time.time;
                if (++f.RiotShieldHits >= 4)
                {
                    f.RiotShieldHits = 0;
                    f.RiotShieldDownUntil = Time.time + 3f;
                    Particles.Burst(at + BraveMathCollege.DegreesToVector(ang, 1.1f), new Color(0.75f, 0.85f, 1f), 14, 4f, 0.4f, 0.1f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                    Hud.WorldText(at + new Vector2(0f, 1.3f), "SHIELD BROKEN", new Color(0.75f, 0.85f, 1f), 0.9f, 18);
                    // The break also skips the idle shield sparkle for this tick. Later rounds in
                    // the arc go through while the shield is down.
                    return; // one cracking per tick
                }
            }
            if (!fx || !f.IsLocalHuman) return;
            // The idle sparkle shows only for the local human, at most about 8 times a second.
            _nextShieldFx = Time.time + 0.12f;
            float dir = Random.Range(-arc * 0.5f, arc * 0.5f);
            Particles.One(at + BraveMathCollege.DegreesToVector(ang + dir, 1.1f), Vector2.zero,
                new Color(0.7f, 0.85f, 1f, 0.7f), 0.25f, 0.06f, Particles.Shape.Spark, 0f, 0f, -1.5f);
        }

        // --- singularities: pull enemies + players toward it; erase other rounds that come within ~1u ---
        private static void Singularities(float dt)
        {
            for (int i = _sings.Count - 1; i >= 0; i--)
            {
                Sing s = _sings[i];
                // A singularity lives only as long as its projectile. Once that is destroyed, the
                // pull and erasing stop.
                if (!s.P || !s.P.specRigidbody || s.F == null) { _sings.RemoveAt(i); continue; }
                Vector2 c = s.P.specRigidbody.UnitCenter;
                if (Random.value < 0.8f)
                {
                    // dark motes spiralling inward
                    Vector2 off = Random.insideUnitCircle.normalized * Random.Range(1.2f, 2.6f);
                    Particles.One(c + off, -off * 1.6f + new Vector2(-off.y, off.x) * 1.2f,
                        new Color(0.5f, 0.25f, 0.95f, 0.8f), 0.55f, 0.07f, Particles.Shape.Dot, 0f, 0f, -1.5f);
                }
                if (NetSession.IsAuthority) // enemies are authority-only
                    foreach (AIActor e in StaticReferenceManager.AllEnemies)
                    {
                        if (!e || !e.healthHaver || !e.healthHaver.IsAlive || e.knockbackDoer == null) continue;
                        if (e.healthHaver.IsBoss) continue; // bosses are not pulled
                        Vector2 dd = c - e.CenterPosition;
                        float dist = dd.magnitude;
                        // The 0.3u dead zone avoids dividing by a near-zero distance and jitter at
                        // the centre. Force is scaled by dt, so the pull is per second rather than
                        // per frame.
                        if (dist < s.Reach && dist > 0.3f) e.knockbackDoer.ApplyKnockback(dd / dist, 55f * dt, false);
                    }
                // other fighters: each peer pulls only its own
                if (!MatchState.IsBossStage)
                    foreach (Fighter o in MatchState.Fighters)
                    {
                        // Only fighters this peer owns are pulled here, so each peer applies the
                        // pull once for its own fighters.
                        if (o == s.F || !o.IsMine || !o.CanFight || !o.HasBody || ((BraveBehaviour)o.Pc).knockbackDoer == null) continue;
                        Vector2 dd = c - o.Center;
                        float dist = dd.magnitude;
                        if (dist < s.Reach && dist > 0.3f) ((BraveBehaviour)o.Pc).knockbackDoer.ApplyKnockback(dd / dist, 40f * dt, false);
                    }
                // mid-air rounds near the centre are erased
                ReadOnlyCollection<Projectile> pool = StaticReferenceManager.AllProjectiles;
                for (int j = pool.Count - 1; j >= 0; j--)
                {
                    Projectile p = pool[j];
                    if (!p || p == s.P || !p.specRigidbody || p.Owner == s.F.Pc) continue;
                    // A squared distance of 1.1 means about 1.05u. Rounds from the singularity's
                    // owner are skipped above.
                    if ((p.specRigidbody.UnitCenter - c).sqrMagnitude < 1.1f)
                        try { p.DieInAir(false, false, false, false); } catch { }
                }
            }
        }

        // --- black hole wells: a held pull, motes spiralling inward, rounds erased near the centre — ---
        // --- then the collapse burst, damage falling off to 50% at the rim                            ---
        private static void Wells(float dt)
        {
            float now = Time.time;
            for (int i = _wells.Count - 1; i >= 0; i--)
            {
                Well w = _wells[i];
                // A well whose owner is gone, or that is still open when the round ends,
                // disappears without collapsing or dealing damage.
                if (w.F == null || !MatchState.InRound) { _wells.RemoveAt(i); continue; }
                if (now >= w.Until)
                {
                    _wells.RemoveAt(i);
                    Particles.Burst(w.At, new Color(0.55f, 0.25f, 1f), 26, 7f, 0.45f, 0.14f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                    Particles.Burst(w.At, Color.white, 8, 3f, 0.3f, 0.2f, Particles.Shape.Dot, default, 360f, 0f, 2f, true, -1.5f);
                    // Example: a reach of 5 gives 3.5. Reaches below about 2.86 are floored at 2.
                    float rimBlast = Mathf.Max(2f, w.Reach * 0.7f); // collapse radius ≈ 70% of the pull
                    // The blast is recorded on every peer, but enemy damage and the fighter blast
                    // come only from the owner's peer.
                    FighterHealth.RecordBlast(w.At, w.F.Slot, w.Dmg, rimBlast);
                    if (w.F.IsMine) // only the owner deals the collapse damage
                    {
                        // a copy: a kill may change the enemy list
                        List<AIActor> list = new List<AIActor>(StaticReferenceManager.AllEnemies);
                        for (int ei = 0; ei < list.Count; ei++)
                        {
                            AIActor e = list[ei];
                            if (!e || !e.healthHaver || !e.healthHaver.IsAlive || e.IsHarmlessEnemy) continue;
                            float dd = Vector2.Distance(e.CenterPosition, w.At);
                            // Damage falls linearly from 100% at the centre to 50% at the rim, and
                            // non-boss enemies take ×1.6. Example: dmg 20, rim 3.5, enemy at 1.75
                            // gives 20 × 0.75 × 1.6 = 24.
                            if (dd <= rimBlast) PvpHits.DamageEnemy(e, w.F, w.Dmg * Mathf.Lerp(1f, 0.5f, dd / rimBlast) * (e.healthHaver.IsBoss || e.healthHaver.IsSubboss ? 1f : 1.6f), false);
                        }
                        PvpHits.Blast(w.F, w.At, rimBlast, w.Dmg);
                    }
                    continue;
                }
                for (int j = 0; j < 2; j++)
                {
                    Vector2 off = Random.insideUnitCircle.normalized * Random.Range(0.6f, w.Reach);
                    Particles.One(w.At + off, -off * 1.8f + new Vector2(-off.y, off.x) * 1.4f,
                        new Color(0.5f, 0.25f, 0.95f, 0.85f), 0.5f, 0.07f, Particles.Shape.Dot, 0f, 0f, -1.5f);
                }
                // The dark core pulses between radius 0.37 and 0.53.
                Particles.Frame(w.At, new Color(0.12f, 0.02f, 0.2f, 0.9f), 0.45f + 0.08f * Mathf.Sin(now * 14f), Particles.Shape.Dot, null, 0f, -1.6f, false);
                if (NetSession.IsAuthority) // enemies are authority-only
                    foreach (AIActor e in StaticReferenceManager.AllEnemies)
                    {
                        if (!e || !e.healthHaver || !e.healthHaver.IsAlive || e.knockbackDoer == null) continue;
                        if (e.healthHaver.IsBoss) continue;
                        Vector2 dd = w.At - e.CenterPosition;
                        float dist = dd.magnitude;
                        if (dist < w.Reach && dist > 0.3f) e.knockbackDoer.ApplyKnockback(dd / dist, 55f * dt, false);
                    }
                if (!MatchState.IsBossStage)
                    foreach (Fighter o in MatchState.Fighters)
                    {
                        if (o == w.F || !o.IsMine || !o.CanFight || !o.HasBody || ((BraveBehaviour)o.Pc).knockbackDoer == null) continue;
                        Vector2 dd = w.At - o.Center;
                        float dist = dd.magnitude;
                        if (dist < w.Reach && dist > 0.3f) ((BraveBehaviour)o.Pc).knockbackDoer.ApplyKnockback(dd / dist, 40f * dt, false);
                    }
                ReadOnlyCollection<Projectile> pool = StaticReferenceManager.AllProjectiles;
                for (int j = pool.Count - 1; j >= 0; j--)
                {
                    Projectile p = pool[j];
                    if (!p || !p.specRigidbody) continue;
                    if (w.F.HasBody && p.Owner == w.F.Pc) continue; // body may be mid-respawn
                    if ((p.specRigidbody.UnitCenter - w.At).sqrMagnitude < 1.1f)
                        try { p.DieInAir(false, false, false, false); } catch { }
                }
            }
        }

        // --- own-shot hooks ---
        public static void OnOwnHit(Fighter a, GunBuild b, float dmg, bool vamp = true)
        {
            // lifesteal is skipped where vamp is false
            if (a == null || !a.IsMine || a.Dead) return;
            float leech = GungeonRounds.Shop.PowerCurve.Leech(a);
            // Example: 20 damage × leech 0.1 × heal mult 1 heals 2, capped at MaxHp.
            if (vamp && leech > 0f && dmg > 0f) a.Hp = Mathf.Min(a.MaxHp, a.Hp + dmg * leech * Status.HealMult(a));
            if (b.RushOnHit > 0f && Time.time >= a.NextRushAt) // 0.4s throttle
            {
                a.NextRushAt = Time.time + 0.4f;
                // Each hit inside the throttle window gives a speed buff of RushOnHit for 1.5s.
                Buffs.Add(a, BuffKind.Speed, b.RushOnHit, 1.5f);
            }
        }

        // --- kill cascade: when MY round kills, the body bursts (hp + a small blast) ---
        public static void OnKill(Fighter k, Vector2 pos)
        {
            if (k == null) return;
            GunBuild b = GunBuild.For(k);
            if (b.KillHeal > 0f && k.IsMine && !k.Dead)
                k.Hp = Mathf.Min(k.MaxHp, k.Hp + b.KillHeal * Status.HealMult(k));
            // A zero position is read as "no position", so a kill exactly at the origin gives no
            // blast.
            if (b.KillBlast <= 0f || pos == Vector2.zero || !MatchState.InRound) return;
            // one bright detonation, two clean layers
            Particles.Burst(pos, new Color(1f, 0.45f, 0.15f), 22, 7f, 0.45f, 0.15f, Particles.Shape.Ember, Vector2.zero, 360f, 0f, 3f, true, -1.5f);
            Particles.Burst(pos, new Color(1f, 0.9f, 0.5f), 10, 4f, 0.3f, 0.2f, Particles.Shape.Dot, default, 360f, 0f, 2f, true, -1.5f);
            Sfx.KillBlast(k.HasBody ? ((Component)k.Pc).gameObject : null);
            // The visuals and sound above play on every peer. Only the damage below is limited to
            // the owner.
            if (!k.IsMine) return; // each peer deals the damage only for its own fighter
            // Fighters in the 2.5u radius take a third of KillBlast, while enemies below take the
            // full amount.
            PvpHits.Blast(k, pos, 2.5f, b.KillBlast / 3f);
            // The enemy list is copied because a kill may change the live list.
            List<AIActor> list = new List<AIActor>(StaticReferenceManager.AllEnemies);
            for (int i = 0; i < list.Count; i++)
            {
                AIActor e = list[i];
                if (e && e.healthHaver && e.healthHaver.IsAlive && Vector2.Distance(e.CenterPosition, pos) < 2.5f)
                    PvpHits.DamageEnemy(e, k, b.KillBlast, false);
            }
        }

        // --- roll-time perks ---
        public static void OnRollStart(Fighter f, GunBuild b)
        {
            // Ghosting lasts 0.6s plus RollGhostS and never shortens a ghost window already
            // running.
            if (b.RollGhostS > 0f) f.GhostUntil = Mathf.Max(f.GhostUntil, Time.time + 0.6f + b.RollGhostS);
            if (b.RollTeleport > 0f) Blink(f, b.RollTeleport);
        }

        public static void Blink(Fighter f, float dist)
        {
            PlayerController pc = f.Pc;
            // The blink uses current velocity if the fighter is moving, otherwise the last
            // commanded direction. If both are zero, there is no blink.
            Vector2 dir = ((BraveBehaviour)pc).specRigidbody.Velocity.sqrMagnitude > 0.1f ? ((BraveBehaviour)pc).specRigidbody.Velocity.normalized : pc.NonZeroLastCommandedDirection.normalized;
            if (dir.sqrMagnitude < 0.01f) return;
            Dungeonator.Dungeon d = GameManager.Instance.Dungeon;
            Vector2 from = f.Center, dest = from;
            // The path is sampled from 0.5u out in 0.25u steps, so a distance of 3 gives 11
            // samples. A cell that is floor but not open is passed over, and dest stays on the
            // last open cell.
            for (float step = 0.5f; step <= dist + 0.01f; step += 0.25f)
            {
                IntVector2 c = (from + dir * step).ToIntVector2(VectorConversions.Round);
                if (!d.data.CheckInBounds(c) || d.data[c] == null || d.data[c].type != Dungeonator.CellType.FLOOR) break;
                // The walk also stops at a cell that crumbles within 0.5s, so the fighter never
                // lands on floor about to fall.
                if (Arena.Crumble.Running && Arena.Crumble.TimeUntilFall(c, MatchState.Clock) <= 0.5f) break;
                if (Arena.ArenaBuilder.IsOpen(d, c)) dest = from + dir * step;
            }
            // A move under about 0.71u is not worth a blink and is dropped.
            if ((dest - from).sqrMagnitude < 0.5f) return;
            BlinkFx(f, from);
            Respawn.Place(f, dest);
            try { ClearRoll?.Invoke(pc, null); } catch { } // end the running dodge-roll state
            BlinkFx(f, dest);
            Net.Sync.SendFx(f.Slot, Buffs.Fx.Blink);
        }

        public static void BlinkFx(Fighter f, Vector2 at)
        {
            Particles.Burst(at, new Color(0.75f, 0.6f, 1f), 16, 5f, 0.4f, 0.12f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
            Particles.Burst(at, Color.white, 6, 2f, 0.3f, 0.18f, Particles.Shape.Dot, default, 360f, 0f, 2f, true, -1.5f);
            if (f.HasBody) Sfx.Blink(((Component)f.Pc).gameObject);
        }

        // Blank reflect: every foreign round within the radius is reflected back by the fighter.
        public static void BlankReflect(Fighter f, float radius)
        {
            if (!f.HasBody || radius <= 0f) return;
            Vector2 o = ((BraveBehaviour)f.Pc).specRigidbody.UnitCenter;
            // The walk runs over a snapshot, so anything the reflection adds to or removes from
            // the live collection cannot disturb it.
            List<Projectile> list = new List<Projectile>(StaticReferenceManager.AllProjectiles);
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                Projectile p = list[i];
                if (!p || !p.specRigidbody || p.Owner == f.Pc) continue;
                if ((p.specRigidbody.UnitCenter - o).sqrMagnitude > radius * radius) continue;
                try { PassiveReflectItem.ReflectBullet(p, true, f.Pc, 12f, 1f, 1f, 0f); n++; } catch { }
            }
            // n counts only reflections that didn't throw, and each one enlarges the ring.
            if (n > 0) Particles.Burst(o, new Color(0.8f, 0.9f, 1f), 12 + n, 6f, 0.35f, 0.1f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
        }
    }
}
