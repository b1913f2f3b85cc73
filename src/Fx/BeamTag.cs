/*
 * Attached to a fighter's beam, this component layers the build's card effects onto that beam and
 * deals their damage on its own clock. Init stamps colours, particle shape and stat changes onto
 * the projectile. Each LateUpdate then does the following in order: it resolves once whether this
 * is the fighter's primary beam, detects the start and stop of firing to trigger Ignite and
 * Release, and rebuilds a polyline of the beam. It then draws the card visuals along that polyline
 * and strikes rivals lying on it every 0.1 s. Enemy hits arrive through OnEnemyTick, and pending
 * enemy damage is coalesced in Queue and sent by Flush. The static All list and the per-fighter
 * primary map are shared by every tag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>Attaches to a fighter's beam instance and layers the build's card effects onto it.
    /// Damage is computed on our own clock (Dps x tick).</summary>
    public sealed partial class BeamTag : MonoBehaviour
    {
        /// <summary>
        /// Each tag joins this list in Init and leaves it in OnDestroy.
        /// </summary>
        public static readonly List<BeamTag> All = new List<BeamTag>();

        public GungeonRounds.Fighters.Fighter F;
        public BeamController Beam;
        public Projectile P;
        public bool Primary;
        public bool Mirrored, Reflected;
        /// <summary>
        /// _resolved makes Resolve one-shot, and _wasFiring is last frame's firing state, used to
        /// find start and stop edges. _released keeps a stop edge and OnDestroy from both running
        /// Release, and _beadBack records that the current bead has turned at the tip.
        /// </summary>
        bool _resolved, _wasFiring, _released, _beadBack;
        float _enemyClock, _pvpClock, _sparkle, _haloClock, _pulseClock, _beadClock, _vortexClock;
        float _firing, _igniteUntil, _ventUntil;
        int _ticks, _pvpTicks;
        /// <summary>
        /// -1 means no bead is in flight; otherwise it holds seconds into the current out-and-back
        /// trip.
        /// </summary>
        float _beadT = -1f;
        float _flushAt;
        float _heatSweep;
        /// <summary>
        /// Up to four card colours, rarest card first, filled by Init.
        /// </summary>
        Color[] _cols;
        public float WaveClock;
        /// <summary>
        /// The direction ApplyWave last wrote and the angle offset it added, so the next call can
        /// take that offset back out.
        /// </summary>
        Vector2 _waveOut;
        float _waveTh;
        /// <summary>
        /// Damage per enemy waiting for Flush; a missing key reads as zero in Queue.
        /// </summary>
        readonly Dictionary<AIActor, float> _queued = new Dictionary<AIActor, float>();
        /// <summary>
        /// _pulseAt holds scheduled start times; _pulses holds start times of pulses still
        /// animating.
        /// </summary>
        readonly List<float> _pulseAt = new List<float>();
        readonly List<float> _pulses = new List<float>();
        /// <summary>
        /// Targets already struck on the current bead leg.
        /// </summary>
        readonly HashSet<object> _beadHit = new HashSet<object>();
        /// <summary>
        /// The projectile's range before Reach stretched it; -1 until first captured.
        /// </summary>
        float _range0 = -1f;
        Color _main = Color.white;
        Particles.Shape _shape = Particles.Shape.Spark;

        public const float TickS = 0.1f;
        public const int BeamEvery = 2;
        public const float HpCostEveryS = 0.25f;
        public const float IgnitionS = 0.5f, VentRestS = 1.5f, VentS = 1.5f, ReleaseFullS = 1f;
        public const float PulseEveryS = 0.6f, PulseShare = 0.3f;
        public const float BeadEveryS = 1f, BeadLegS = 0.25f, BeadShare = 0.35f;
        public const float HaloRadius = 1.5f, HaloShare = 0.5f;
        public const int HaloMaxMotes = 8;
        public const float VortexPerN = 0.3f, VortexLifeS = 1.4f;
        public const float FocusRate = 0.6f, ReachTimeS = 2f, ReachPerAccel = 0.8f, WaveSpeed = 5f, SpinPerS = 0.6f;
        /// <summary>
        /// Maps each fighter to its one primary, non-clone beam. Only that beam drives the halo,
        /// vortex, spin-up, HP cost and LastShotAt, so clones do not stack those effects.
        /// </summary>
        static readonly Dictionary<Fighter, BeamTag> _primary = new Dictionary<Fighter, BeamTag>();
        /// <summary>
        /// OnEnemyTick can be called for several enemies in one frame, and this makes deltaTime
        /// count only once per frame.
        /// </summary>
        int _clockFrame = -1;

        /// <summary>
        /// No orbit gives zero motes; otherwise the count is 2 plus OrbitN-1, capped at 8. OrbitN 4
        /// gives 5 motes, and OrbitN 10 gives 11, capped to 8.
        /// </summary>
        public static int HaloMotes(GungeonRounds.Shop.GunBuild b)
        { GungeonRounds.Shop.GunBuild B = b; return B == null || B.Orbit <= 0 ? 0 : Mathf.Min(HaloMaxMotes, 2 + Mathf.Max(0, B.OrbitN - 1)); }

        /// <summary>
        /// One scratch list shared by all tags; a result from Enemies() is only valid until the
        /// next call.
        /// </summary>
        static readonly List<AIActor> _enemyBuf = new List<AIActor>();

        /// <summary>
        /// Projectile damage times the fighter's rate of fire, or 0 with no projectile or body. For
        /// example, 10 damage at 1.5 rate gives 15, so one 0.1 s tick is worth 1.5 before
        /// multipliers.
        /// </summary>
        public float Dps => P != null && F != null && F.HasBody ? P.baseData.damage * F.Pc.stats.GetStatValue(PlayerStats.StatType.RateOfFire) : 0f;

        /// <summary>
        /// Rivals can be hit only during the round phase, outside boss stages and outside a duel
        /// countdown.
        /// </summary>
        static bool RivalsOpen => !MatchState.IsBossStage && MatchState.Phase == Phase.Round && !MatchState.DuelCountdown;

        /// <summary>
        /// _path holds the beam's points. _cum holds the running length at each point, with _cum[0]
        /// = 0 and the last entry equal to the total length; Path rebuilds both on each firing
        /// frame.
        /// </summary>
        readonly List<Vector2> _path = new List<Vector2>(12); readonly List<float> _cum = new List<float>(12);

        static readonly Color Gold = new Color(1f, 0.85f, 0.3f), Steam = new Color(0.9f, 0.92f, 1f, 0.7f);
        float _hpClock;
        /// <summary>
        /// T is seconds of unbroken focus, Last is the time of the last hit, and Pos is where the
        /// target was then.
        /// </summary>
        struct Heat { public float T, Last; public Vector2 Pos; }
        readonly Dictionary<object, Heat> _heat = new Dictionary<object, Heat>();

        /// <summary>
        /// ClampUntil and ClampLen set a timed range cap that ApplyClamp enforces; ClampLen at 0 or
        /// below disables the cap.
        /// </summary>
        public float ClampUntil;
        public float ClampLen = -1f;
        /// <summary>
        /// Holds the uncapped range while a clamp is in force; -1 otherwise.
        /// </summary>
        float _rangeFree = -1f;

        /// <summary>
        /// Reports the uncapped range even while a clamp is shortening the beam.
        /// </summary>
        public float FreeReach => _rangeFree >= 0f ? _rangeFree : (P != null ? P.baseData.range : 0f);
        public bool Firing => Beam is BasicBeamController bb && bb.State == BasicBeamController.BeamState.Firing && P != null;
        public float Width => Beam is BasicBeamController bb ? HalfWidth(bb) : 0.3f;

        /// <summary>
        /// Counts only a roll's invulnerable frames, so the rest of a roll can still be hit.
        /// </summary>
        static bool Rolling(Fighter v) => v.HasBody && v.Pc.IsDodgeRolling
            && v.Pc.spriteAnimator != null && v.Pc.spriteAnimator.QueryInvulnerabilityFrame();

        /// <summary>
        /// Status amounts are summed, so burn 0.6 plus chill 0.5 (total 1.1) counts even though
        /// neither one alone does.
        /// </summary>
        static bool HasStatus(Fighter v) => Status.ShownBurn(v) + Status.ShownChill(v) + Status.ShownShock(v) + Status.ShownToxin(v) > 1f;
        /// <summary>
        /// Half-width scales with projectile scale, floored at half scale: scale 2 gives 0.6, and
        /// scale 0.2 gives 0.15.
        /// </summary>
        static float HalfWidth(BasicBeamController bb) => 0.3f * Mathf.Max(0.5f, bb.ProjectileScale);

        /// <summary>
        /// Reflection handle to the controller's private bone list, looked up once and reused by
        /// every tag.
        /// </summary>
        static FieldInfo _bonesField;
        /// <summary>
        /// Init writes straight into the projectile's base data. Reflected beams skip the damage
        /// multiplier and the bounce folding, so a reflected copy is not multiplied a second time.
        /// </summary>
        public void Init(Fighter f, BeamController beam, bool reflected = false)
        {
            // The Contains check keeps a repeated Init from registering the tag twice.
            if (!All.Contains(this)) All.Add(this);
            F = f; Beam = beam; P = beam != null ? beam.projectile : null; Reflected = reflected;
            var b = GunBuild.For(f);
            var cols = new List<Color>();
            var genes = new List<CardsRow>();
            foreach (var kv in f.Cards) { var card = CardEffects.Card(kv.Key); if (card != null) genes.Add(card); }
            // Cards are ordered by descending rarity rank, so the four colours below come from the
            // rarest cards.
            genes.Sort((x, y) => GunBuild.RarityRank(y.Rarity).CompareTo(GunBuild.RarityRank(x.Rarity)));
            for (int i = 0; i < genes.Count && i < 4; i++)
            { uint rgb = PartForge.SC(GunAttachments.GeneOf(genes[i])); cols.Add(new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f)); }
            _cols = cols.ToArray();
            // The main colour is the bullet's own colour washed 30% toward white, then tinted
            // toward the top card's colour when there is one.
            _main = P != null ? Color.Lerp(BulletLooks.Of(P).Main, Color.white, 0.3f) : Color.white;
            if (_cols.Length > 0) _main = Color.Lerp(_main, _cols[0], BeadShare);
            Gun g = f.HasBody ? f.Pc.CurrentGun : null;
            // The gun's theme picks the sparkle shape. With no gun the Frontier theme is used,
            // which gives puffs.
            _shape = (g != null ? GunStyles.For(g).St.Theme : PartForge.Theme.Frontier) switch
            {
                PartForge.Theme.Music => Particles.Shape.Note,
                PartForge.Theme.Fire => Particles.Shape.Ember,
                PartForge.Theme.Arcane or PartForge.Theme.Royal => Particles.Shape.Star,
                PartForge.Theme.Frontier or PartForge.Theme.Heavy or PartForge.Theme.Void => Particles.Shape.Puff,
                PartForge.Theme.Bone or PartForge.Theme.Toy => Particles.Shape.Block,
                PartForge.Theme.Organic => Particles.Shape.Dot,
                _ => Particles.Shape.Spark,
            };
            // Skipped when the multiplier is 1 within float tolerance.
            if (P != null && !reflected && !Mathf.Approximately(b.DamageMult, 1f)) P.baseData.damage *= b.DamageMult;
            if (beam is BasicBeamController bb)
            {
                float guide = b.Homing + b.Guidance;
                // Guidance only ever raises homing. A guide of 1 gives a radius of at least 5 and
                // a turn rate of at least 360.
                if (guide > 0f) { bb.homingRadius = Mathf.Max(bb.homingRadius, 3f + 2f * guide); bb.homingAngularVelocity = Mathf.Max(bb.homingAngularVelocity, 180f + 180f * guide); }
                float reach = GunRanges.Reach(F);
                // Range is capped to the build's reach unless that reach counts as infinite.
                if (P != null && !GunRanges.IsInfinite(reach)) P.baseData.range = Mathf.Min(P.baseData.range, reach);
                bb.IgnoreTilesDistance = -1f;
                // With a deflector relic and no phase, a beam using another bone type that has no
                // telegraph is switched to projectile bones.
                if (!b.Phase && RelicFx.AnyDeflector(F) && bb.boneType != BasicBeamController.BeamBoneType.Projectile && !bb.usesTelegraph && P != null)
                {
                    // Gives the projectile a positive speed before the bone-type switch if it had
                    // none.
                    if (P.baseData.speed <= 0f) P.baseData.speed = 60f;
                    bb.boneType = BasicBeamController.BeamBoneType.Projectile;
                }
                // Past three bounces the extra reflections fold into damage: +15% per extra bounce.
                if (!reflected && bb.reflections > 3 && P != null) { P.baseData.damage *= 1f + 0.15f * (bb.reflections - 3); bb.reflections = 3; }
            }
        }

        /// <summary>
        /// Runs once, on the first LateUpdate, and needs the gun's runtime module data to find
        /// which module owns this beam. Reflected beams and beams with no fighter end up
        /// non-primary with no extra multiplier.
        /// </summary>
        void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            if (Reflected || F == null) return;
            ProjectileModule mod = null;
            var g = F.HasBody ? F.Pc.CurrentGun : null;
            // Any exception leaves mod null, and the beam is then treated as neither a mirror nor
            // a clone.
            try { if (g != null && g.RuntimeModuleData != null) foreach (var kv in g.RuntimeModuleData) if (kv.Value != null && kv.Value.beam == Beam) { mod = kv.Key; break; } } catch { }
            Mirrored = CardEffects.IsMirrorClone(mod);
            bool clone = Mirrored || CardEffects.IsBeamClone(mod);
            var b = GunBuild.For(F);
            if (P != null)
            {
                PowerCurve.BeamExtras(b.TotalExtra, out float beam);
                float mult = beam * (Mirrored ? b.MirrorMult : 1f);
                // The beam extra, times MirrorMult for mirror clones, is applied only when it
                // exceeds 1.001, so values of about 1 leave damage untouched.
                if (mult > 1.001f) P.baseData.damage *= mult;
            }
            // The first non-clone beam claims primary. A later one takes over only when the stored
            // entry is gone or its beam is null.
            if (!clone) { if (!_primary.TryGetValue(F, out var cur) || cur == null || cur.Beam == null) { _primary[F] = this; Primary = true; } }
        }

        /// <summary>The multiplier the build applies when the beam lands. Execute is judged on the target's
        /// health at that moment rather than counted per confirmed kill.</summary>
        public float HitMult(float targetHpFrac, bool targetHasStatus, Vector2 targetPos, object target = null)
        {
            var B = GunBuild.For(F);
            float m = 1f;
            // The HP fraction must lie strictly between 0 and 0.3.
            if (B.Execute > 0f && targetHpFrac > 0f && targetHpFrac < 0.3f) m *= 1f + B.Execute;
            if (B.PointBlank > 0f && Beam != null)
            {
                float d = Vector2.Distance(Beam.Origin, targetPos);
                if (d <= 4f) m *= 1f + B.PointBlank; else if (d >= 8f) m *= Mathf.Max(0.3f, 1f - B.PointBlank * 0.5f);
            }
            if (B.StatusBonus > 0f && targetHasStatus) m *= 1f + B.StatusBonus;
            float now = Time.time;
            // The ignition and vent windows are set by Ignite when firing starts.
            if (now < _igniteUntil) m *= 1f + B.FirstShot;
            if (now < _ventUntil) m *= 1f + B.ReloadBoost;
            // Only the rival loop in LateUpdateInner passes a target. HitEnemy and HitRival do
            // not, so they never ramp focus.
            if (B.Grow > 0f && target != null) m *= Focus(target, targetPos, B, now);
            return m;
        }

        /// <summary>How far the beam has stayed on this one foe - a ramp that undoes itself as the beam
        /// wanders.</summary>
        float Focus(object target, Vector2 pos, GunBuild B, float now)
        {
            if (!_heat.TryGetValue(target, out var h)) h.Last = -99f;
            if (now - h.Last > 0.3f) h.T = 0f; else h.T += Mathf.Min(TickS, now - h.Last);
            h.Last = now; h.Pos = pos; _heat[target] = h;
            return Mathf.Min(B.GrowMax, 1f + B.Grow * FocusRate * h.T);
        }

        public void OnEnemyTick(AIActor e, bool mine)
        {
            if (e == null || F == null) return;
            // One clock is shared by all enemies. The first call past 0.1 s resets it, so only
            // that enemy gets the tick; the others in that frame return below.
            if (_clockFrame != Time.frameCount) { _clockFrame = Time.frameCount; _enemyClock += Time.deltaTime; }
            if (_enemyClock < TickS) return;
            _enemyClock = 0f;
            _ticks++;
            var B = GunBuild.For(F);
            Vector2 pos = e.CenterPosition;
            bool boss = e.healthHaver != null && (e.healthHaver.IsBoss || e.healthHaver.IsSubboss);
            // Non-bosses take 1.6x.
            float dmg = Dps * TickS * (boss ? 1f : 1.6f);
            if (B.CritEvery > 0 && _ticks % B.CritEvery == 0)
            {
                Particles.Burst(pos, new Color(1f, 0.85f, 0.25f), 5, 4f, 0.25f, TickS, Particles.Shape.Star, zOffset: 2f);
                // Only the excess over a normal tick is added: CritMult 2 adds one more tick's
                // worth.
                if (mine) PvpHits.DamageEnemy(e, F, dmg * (B.CritMult - 1f), true);
            }
            // Procs come every ExplodeEvery*2 ticks, so ExplodeEvery 3 fires every 6th tick (0.6
            // s). The damage is at least 8, and ExplodePower 4 doubles the radius to 5.
            if (B.ExplodeEvery > 0 && _ticks % (B.ExplodeEvery * 2) == 0)
            {
                float boom = Mathf.Max(8f, Dps * 0.4f) * B.ExplodePower;
                Blast(pos, mine, boom, 2.5f * Mathf.Sqrt(B.ExplodePower));
            }
            // Stuns apply only on the authority, only for the owner, and never to bosses.
            if (B.StunEvery > 0 && _ticks % (B.StunEvery * 2) == 0 && mine && NetSession.IsAuthority && e.behaviorSpeculator && !boss)
            {
                try { e.behaviorSpeculator.Stun(0.6f * B.StunPower, true); } catch { }
            }
            if (mine)
            {
                // Split procs every 5th tick and Chain every 3rd.
                if (B.Split > 0 && _ticks % 5 == 0 && Beam != null) BulletFx.Split(F, null, pos, Beam.Direction, B.Split, dmg * 2f * 0.4f);
                if (B.Chain > 0 && _ticks % 3 == 0) PvpHits.Chain(F, pos, null, e, dmg * 3f * B.ChainMult, B.Chain);
                PartFx.OnOwnHit(F, B, dmg, true);
            }
        }

        /// <summary>Beam ticks are queued and coalesced per enemy so a crowd of hostiles doesn't turn into a
        /// crowd of packets.</summary>
        public void Queue(AIActor e, float dmg)
        { _queued.TryGetValue(e, out float d); _queued[e] = d + dmg; }

        /// <summary>A small blast of our own.</summary>
        void Blast(Vector2 at, bool mine, float dmg, float radius = 2.5f)
        {
            try
            {
                FighterHealth.RecordBlast(at, F.Slot, dmg, radius);
                ExplosionData ex = new ExplosionData();
                ex.CopyFrom(GameManager.Instance.Dungeon.sharedSettingsPrefab.DefaultSmallExplosionData);
                ex.damageToPlayer = 0f; ex.damage = 0f; ex.preventPlayerForce = true;
                ex.ignoreList = new List<SpeculativeRigidbody>();
                if (F.HasBody) ex.ignoreList.Add(F.Pc.specRigidbody);
                Exploder.Explode(at, ex, Vector2.zero, null);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[beams] blast: " + ex.Message); }
            if (!mine) return;
            // Iterates a copy, so the enemy list can change while damage is dealt.
            foreach (var other in new List<AIActor>(StaticReferenceManager.AllEnemies))
            {
                if (other == null || other.healthHaver == null || !other.healthHaver.IsAlive || other.IsHarmlessEnemy) continue;
                float d = Vector2.Distance(other.CenterPosition, at);
                if (d > radius) continue;
                PvpHits.DamageEnemy(other, F, dmg * Mathf.Lerp(1f, 0.5f, d / radius), false);
            }
            PvpHits.Blast(F, at, radius, dmg);
        }

        /// <summary>
        /// Sends pending hits, runs Release for a beam destroyed mid-fire, and removes the primary
        /// entry only if this tag owns it.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            Flush();
            if (_wasFiring && !_released) Release(GunBuild.For(F));
            if (F != null && _primary.TryGetValue(F, out var me) && me == this) _primary.Remove(F);
        }

        /// <summary>
        /// Only enemies with a wave id are sent; the rest are dropped when the queue clears.
        /// </summary>
        void Flush()
        {
            if (_queued.Count == 0 || F == null) return;
            foreach (var kv in _queued)
                if (kv.Key != null && Arena.Waves.Ids.TryGetValue(kv.Key, out int i)) Sync.SendEnemyHit(i, F.Slot, kv.Value);
            _queued.Clear();
        }

        /// <summary>
        /// Called on the firing start edge. It restarts the firing timer that Release and Reach
        /// read.
        /// </summary>
        void Ignite(GunBuild B)
        {
            _firing = 0f;
            if (Reflected || F == null || Beam == null) return;
            float now = Time.time;
            if (B.FirstShot > 0f)
            {
                _igniteUntil = now + IgnitionS;
                Particles.Burst(Beam.Origin, Gold, 14, 6f, BeadShare, 0.12f, Particles.Shape.Star, Beam.Direction, 70f, zOffset: 2f);
            }
            // The pause since our last beam ended is the whole point - the vent only lands on the first
            // beam after a rest.
            if (B.ReloadBoost > 0f && now - F.LastBeamEndAt >= VentRestS)
            {
                _ventUntil = now + VentS;
                Particles.Burst(Beam.Origin, Steam, 10, 2.5f, 0.6f, 0.2f, Particles.Shape.Puff, Vector2.up, 120f, -1f);
                if (F.IsLocalHuman) Hud.WorldText(F.Center + new Vector2(0f, 1.2f), "VENTED!", new Color(1f, 0.7f, 0.3f), 0.8f, 18);
            }
        }

        /// <summary>
        /// Runs once per tag. It always records the end time that the next Ignite's vent check
        /// reads, but a blast needs LastShot, at least 0.25 s of firing, a live round and a path.
        /// </summary>
        void Release(GunBuild B)
        {
            if (_released) return;
            _released = true;
            if (Reflected || F == null) return;
            F.LastBeamEndAt = Time.time;
            if (B.LastShot <= 0f || _firing < 0.25f || !MatchState.InRound || _path.Count < 2) return;
            // The blast ramps with hold time: after 0.5 s full is 0.5, and the radius factor is
            // 0.8.
            float full = Mathf.Min(1f, _firing / ReleaseFullS);
            // Released where the beam ended, not where the muzzle is.
            var end = _path[_path.Count - 1];
            // For example, Dps 20, LastShot 1, full 1 and ExplodePower 1 give max(8, 20) = 20.
            float boom = Mathf.Max(8f, Dps * 0.5f * (1f + B.LastShot) * full) * B.ExplodePower;
            Blast(end, F.IsMine, boom, 2.5f * Mathf.Sqrt(B.ExplodePower) * (0.6f + 0.4f * full));
            Particles.Burst(end, Gold, 16, 6f, 0.4f, 0.12f, Particles.Shape.Star, zOffset: 2f);
        }

        /// <summary>
        /// ApplyClamp runs after the inner update, so its cap sits on top of any range written this
        /// frame, for example by Reach.
        /// </summary>
        void LateUpdate()
        {
            Hang.At = "BeamTag.Late";
            long t = Prof.T;
            LateUpdateInner();
            ApplyClamp();
            Prof.Add("BeamTag.Late", t);
        }

        /// <summary>
        /// While the clamp lasts, the larger of the saved range and the current range is kept, and
        /// the live range is capped. For example, range 12 with ClampLen 5 gives 5 until
        /// ClampUntil, and after that 12 is restored and the marker reset.
        /// </summary>
        void ApplyClamp()
        {
            if (P == null) return;
            if (Time.time < ClampUntil && ClampLen > 0f)
            { _rangeFree = Mathf.Max(_rangeFree, P.baseData.range); P.baseData.range = Mathf.Min(_rangeFree, ClampLen); }
            else if (_rangeFree >= 0f) { P.baseData.range = _rangeFree; _rangeFree = -1f; }
        }

        void LateUpdateInner()
        {
        if (Beam == null || F == null) return;
        Resolve();
        float now = Time.time, dt = Time.deltaTime;
        // Queued enemy hits are sent at most once per tick.
        if (_queued.Count > 0 && now >= _flushAt) { _flushAt = now + TickS; Flush(); }
        BasicBeamController bb = Beam as BasicBeamController;
        // Beams that are not basic controllers count as always firing.
        bool now_fire = bb == null || bb.State == BasicBeamController.BeamState.Firing;
        var B = GunBuild.For(F);
        if (now_fire && !_wasFiring) Ignite(B); else if (!now_fire && _wasFiring) Release(B);
        _wasFiring = now_fire;
        if (now_fire && bb != null && !B.Phase) RelicFx.DeflectBeam(F, bb, dt);
        // Nothing below runs unless the beam is firing with a visible length over 0.2.
        if (!now_fire || bb == null || bb.ApproximateDistance <= 0.2f) return;
        _firing += dt;
        WaveClock += dt;
        Path(bb);
        // A sparkle appears every 0.05 s at a random point on the path. Notes and puffs also drift
        // upward.
        if (_cols != null && _cols.Length > 0 && now >= _sparkle)
        {
            _sparkle = now + 0.05f;
            Particles.One(PointAt(UnityEngine.Random.value) + UnityEngine.Random.insideUnitCircle * TickS,
                UnityEngine.Random.insideUnitCircle * 0.5f + (_shape == Particles.Shape.Note || _shape == Particles.Shape.Puff ? Vector2.up * 0.6f : Vector2.zero),
                _cols[UnityEngine.Random.Range(0, _cols.Length)], 0.3f,
                _shape == Particles.Shape.Note ? 0.14f : 0.09f, _shape);
        }
        if (!Reflected)
        {
            Dress(B, now);
        }
        bool mine = F.IsMine;
        if (!Reflected)
        {
            if (now < _igniteUntil && UnityEngine.Random.value < ReachPerAccel) Particles.One(PointAt(UnityEngine.Random.value), UnityEngine.Random.insideUnitCircle * ReachPerAccel, Gold, 0.25f, TickS, Particles.Shape.Star);
            if (now < _ventUntil && UnityEngine.Random.value < 0.3f) Particles.One(Beam.Origin + UnityEngine.Random.insideUnitCircle * 0.2f, new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), 1f), Steam, 0.5f, 0.16f, Particles.Shape.Puff);
            if (B.Accel > 0f) Reach(B);
            if (Primary)
            {
                F.LastShotAt = now;
                if (B.Spinup > 0f) F.SpinUp = Mathf.Min(1f, F.SpinUp + dt * SpinPerS);
                if (B.Orbit > 0f) Halo(B, now, dt, mine);
                if (B.SingularityEvery > 0) Vortex(B, dt);
            }
        }
        if (B.Burst > 0 && !Reflected) Pulses(B, now, dt, mine);
        if (B.Boomerang && !Reflected) Bead(B, now, dt, mine);
        if (B.Grow > 0f) HeatFx(now);
        // Everything past here runs only on the side that owns the fighter.
        if (!mine) return;
        if (B.HpPerShot > 0f && Primary && F.CanFight && MatchState.InRound && !MatchState.DuelCountdown)
        {
            _hpClock += dt;
            // HP is charged every 0.25 s and never drops below 1: HpPerShot 2 costs 8 per second.
            if (_hpClock >= HpCostEveryS) { _hpClock = 0f; F.Hp = Mathf.Max(1f, F.Hp - B.HpPerShot); }
        }
        // Rivals are struck on a separate 0.1 s clock from enemies.
        if (!RivalsOpen) return;
        _pvpClock += dt;
        if (_pvpClock < TickS) return;
        _pvpClock = 0f; _pvpTicks++;
        float hw = HalfWidth(bb);
        foreach (var v in MatchState.Fighters)
        {
            if (v == F || !v.CanFight || Rolling(v)) continue;
            Vector2 vc = PvpHits.BodyCenter(v);
            // Within reach of the footprint rather than on its centreline.
            if (!OnPath(vc, PvpHits.BodyRadius(v) + hw)) continue;
            // Rivals take 3x, and passing v lets focus ramp on them.
            float loss = Dps * TickS * 3f * HitMult(v.MaxHp > 0f ? v.Hp / v.MaxHp : 1f, HasStatus(v), vc, v);
            if (B.CritEvery > 0 && _pvpTicks % B.CritEvery == 0) loss *= B.CritMult;
            bool procStun = B.StunEvery > 0 && _pvpTicks % (B.StunEvery * 2) == 0;
            // The boolean argument is false on every third tick and on stun ticks.
            PvpHits.Direct(F, v, loss, Beam.Direction.normalized * 2f,
                true, HitKind.Relic, _pvpTicks % 3 != 0 && !procStun, procStun);
            Cards2.BloodFeed(F, B);
            if (B.Chain > 0 && _pvpTicks % 3 == 0) PvpHits.Chain(F, vc, v, null, loss / 3f * 3f * B.ChainMult, B.Chain);
            if (B.ExplodeEvery > 0 && _pvpTicks % (B.ExplodeEvery * 2) == 0)
                Blast(vc, true, Mathf.Max(8f, Dps * 0.4f) * B.ExplodePower, 2.5f * Mathf.Sqrt(B.ExplodePower));
        }
        }

        /// <summary>
        /// Range grows linearly over ReachTimeS. With Accel 1, one second of firing gives x1.4 and
        /// two seconds give x1.8. The base range is captured on the first call.
        /// </summary>
        void Reach(GunBuild B)
        {
            if (!P) return;
            if (_range0 < 0f) _range0 = P.baseData.range;
            P.baseData.range = _range0 * (1f + ReachPerAccel * B.Accel * Mathf.Min(1f, _firing / ReachTimeS));
            // The tip sheds embers back along the beam as it pushes further.
            if (_path.Count >= 2 && UnityEngine.Random.value < 0.7f)
            {
                Vector2 tip = _path[_path.Count - 1];
                Vector2 back = (_path[_path.Count - 2] - tip).normalized;
                Particles.One(tip + UnityEngine.Random.insideUnitCircle * 0.12f, back * UnityEngine.Random.Range(1.5f, 3.5f) + UnityEngine.Random.insideUnitCircle * 0.6f,
                    UnityEngine.Random.value < 0.5f ? new Color(1f, 0.6f, 0.2f) : _main, 0.3f, 0.12f, Particles.Shape.Ember);
            }
        }

        /// <summary>A constellation orbiting the beamer that blocks shots and hits what it touches.</summary>
        void Halo(GunBuild B, float now, float dt, bool mine)
        {
            int n = HaloMotes(B);
            if (n <= 0 || !F.HasBody) return;
            float r = HaloRadius + 0.12f * (n - 2);
            float spin = now * 300f;
            Vector2 c = PvpHits.BodyCenter(F);
            _haloClock += dt;
            bool hit = _haloClock >= TickS;
            if (hit) _haloClock = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector2 m = c + BraveMathCollege.DegreesToVector(spin + 360f * i / n, r);
                Particles.Frame(m, Color.white, 0.2f, Particles.Shape.Star, null, spin * 2f);
                Particles.Frame(m, new Color(_main.r, _main.g, _main.b, 0.6f), 0.42f, Particles.Shape.Dot, null);
                // A thin trail so you can see where it's been - one dot now and then, dim, not a comet tail.
                if (UnityEngine.Random.value < 0.5f)
                    Particles.One(m, Vector2.zero, _main, 0.18f, 0.12f, Particles.Shape.Dot);
                // Each mote clears nearby shots. It passes no once-set, so one target touched by
                // several motes is hit by each of them.
                if (hit) { KillShots(m, 0.45f); if (mine) HitAt(m, 0.6f, Dps * TickS * HaloShare * B.OrbitFling, null); }
            }
        }

        /// <summary>A standing well where the beam ends, dropped on a fixed rhythm rather than every frame.</summary>
        void Vortex(GunBuild B, float dt)
        { _vortexClock += dt; float every = B.SingularityEvery * VortexPerN; if (_vortexClock >= every && _path.Count >= 2) { _vortexClock = 0f; PartFx.AddWell(F, _path[_path.Count - 1], VortexLifeS, 3.5f * Mathf.Sqrt(B.SingularityPower), Mathf.Max(10f, Dps * 0.8f) * B.SingularityPower); } }

        /// <summary>Periodic pulses running along the beam's footprint, each hitting what lies on it.</summary>
        void Pulses(GunBuild B, float now, float dt, bool mine)
        {
            _pulseClock += dt;
            // Subtracting the interval keeps the rhythm from drifting with the frame rate.
            if (_pulseClock >= PulseEveryS) { _pulseClock -= PulseEveryS; for (int i = 0; i < B.Burst; i++) _pulseAt.Add(now + 0.08f * i); }
            for (int i = _pulseAt.Count - 1; i >= 0; i--) if (now >= _pulseAt[i]) { _pulseAt.RemoveAt(i); _pulses.Add(now); if (mine) HitPath(Dps * PulseShare); }
            for (int i = _pulses.Count - 1; i >= 0; i--)
            {
                float k = (now - _pulses[i]) / 0.15f; if (k > 1f) { _pulses.RemoveAt(i); continue; }
                Vector2 at = PointAt(k);
                Particles.Frame(at, Color.white, BeadShare, Particles.Shape.Dot, null);
                Particles.Frame(at, new Color(_main.r, _main.g, _main.b, 0.7f), 0.6f, Particles.Shape.Dot, null);
                Particles.One(at, UnityEngine.Random.insideUnitCircle * 1.5f, _main, 0.2f, TickS, Particles.Shape.Spark);
            }
        }

        /// <summary>A single bead that slides out to the tip and back, once a second.</summary>
        void Bead(GunBuild B, float now, float dt, bool mine)
        {
            if (_beadT < 0f) { _beadClock += dt; if (_beadClock < BeadEveryS) return; _beadClock = 0f; _beadT = 0f; _beadBack = false; _beadHit.Clear(); }
            _beadT += dt;
            if (_beadT >= BeadLegS * 2f) { _beadT = -1f; return; }
            bool back = _beadT > BeadLegS;
            if (back && !_beadBack) { _beadBack = true; _beadHit.Clear(); }
            Vector2 at = PointAt(back ? 1f - (_beadT - BeadLegS) / BeadLegS : _beadT / BeadLegS);
            Particles.Frame(at, new Color(_main.r, _main.g, _main.b, 0.75f), 0.55f, Particles.Shape.Dot, null);
            Particles.Frame(at, Color.white, 0.3f, Particles.Shape.Star, null, now * 720f);
            Particles.One(at, Vector2.zero, back ? Gold : _main, 0.2f, 0.14f, Particles.Shape.Dot);
            if (mine) HitAt(at, ReachPerAccel, Dps * BeadShare * (back ? B.ReturnMult : 1f), _beadHit);
        }

        /// <summary>The things being held on are marked with a drifting ember; a hot one sheds more and hotter,
        /// so the beam visibly building pressure looks like what it's doing.</summary>
        void HeatFx(float now)
        {
            if (_heat.Count == 0) return;
            bool sweep = now >= _heatSweep;
            if (sweep) _heatSweep = now + 1f;
            List<object> gone = null;
            foreach (var kv in _heat)
            {
                Heat h = kv.Value;
                if (now - h.Last > 0.3f) { if (sweep) (gone ?? (gone = new List<object>())).Add(kv.Key); continue; }
                if (h.T < 0.3f || UnityEngine.Random.value > 0.25f + 0.15f * h.T) continue;
                Particles.One(h.Pos + UnityEngine.Random.insideUnitCircle * BeadShare, new Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), 1.4f),
                    Color.Lerp(new Color(1f, 0.75f, 0.3f), new Color(1f, 0.25f, 0.1f), Mathf.Min(1f, h.T / 3f)), 0.4f, TickS + 0.02f * Mathf.Min(4f, h.T), Particles.Shape.Ember);
            }
            if (gone == null) return;
            foreach (var key in gone) _heat.Remove(key);
        }

        /// <summary>A sinusoidal bend layered onto the beam. Applied with while we hold the write rather
        /// than subtracting last frame's offset afterwards - that pairing snapped to the undeformed
        /// direction every other frame and visibly deflated the beam.</summary>
        public void ApplyWave(BeamController beam, float amp)
        {
            float target = Mathf.Sin(WaveClock * WaveSpeed) * amp;
            Vector2 cur = beam.Direction;
            if (cur.sqrMagnitude < 0.0001f) return;
            float held = cur == _waveOut ? _waveTh : 0f;
            Vector2 set = beam.Direction = BraveMathCollege.DegreesToVector(cur.ToAngle() + target - held, cur.magnitude);
            _waveOut = set; _waveTh = target;
        }

        /// <summary>
        /// Feeds the blood card, gives non-bosses 1.6x, and passes no target, so there is no focus
        /// ramp.
        /// </summary>
        void HitEnemy(AIActor e, float dmg)
        {
            if (F != null) Cards2.BloodFeed(F, GunBuild.For(F));
            bool boss = e.healthHaver.IsBoss || e.healthHaver.IsSubboss;
            float hp = e.healthHaver.GetMaxHealth() > 0f ? e.healthHaver.GetCurrentHealth() / e.healthHaver.GetMaxHealth() : 1f;
            PvpHits.DamageEnemy(e, F, dmg * (boss ? 1f : 1.6f) * HitMult(hp, Status.EnemyHasStatus(e), e.CenterPosition), false);
        }

        /// <summary>
        /// Rivals take 3x, and the push sends them away from the source point.
        /// </summary>
        void HitRival(Fighter v, float dmg, Vector2 push)
        {
            Vector2 c = PvpHits.BodyCenter(v);
            PvpHits.Direct(F, v, dmg * 3f * HitMult(v.MaxHp > 0f ? v.Hp / v.MaxHp : 1f, HasStatus(v), c), push, true, HitKind.Relic, true, false);
        }

        /// <summary>
        /// Returns the shared static buffer, so a caller must finish with it before calling again.
        /// </summary>
        static List<AIActor> Enemies()
        {
            _enemyBuf.Clear();
            _enemyBuf.AddRange(StaticReferenceManager.AllEnemies);
            return _enemyBuf;
        }

        /// <summary>Hits every live enemy and rival within a radius of a point, each at most once per set.</summary>
        void HitAt(Vector2 at, float radius, float dmg, HashSet<object> once)
        {
            foreach (var e in Enemies())
            {
                if (e == null || e.healthHaver == null || !e.healthHaver.IsAlive || e.IsHarmlessEnemy) continue;
                if ((e.CenterPosition - at).sqrMagnitude > radius * radius) continue;
                if (once == null || once.Add(e)) HitEnemy(e, dmg);
            }
            if (!RivalsOpen) return;
            foreach (var v in MatchState.Fighters)
            {
                if (v == F || !v.CanFight || Rolling(v)) continue;
                Vector2 c = PvpHits.BodyCenter(v);
                float r = radius + PvpHits.BodyRadius(v);
                if ((c - at).sqrMagnitude > r * r) continue;
                if (once == null || once.Add(v)) HitRival(v, dmg, (c - at).normalized * 3f);
            }
        }

        /// <summary>Hits every live enemy and rival lying on the beam's footprint.</summary>
        void HitPath(float dmg)
        {
            float hw = Beam is BasicBeamController bb ? HalfWidth(bb) : 0.3f;
            foreach (var e in Enemies())
                if (e != null && e.healthHaver != null && e.healthHaver.IsAlive && !e.IsHarmlessEnemy && OnPath(e.CenterPosition, hw + 0.5f)) HitEnemy(e, dmg);
            if (!RivalsOpen) return;
            foreach (var v in MatchState.Fighters)
                if (v != F && v.CanFight && !Rolling(v) && OnPath(PvpHits.BodyCenter(v), PvpHits.BodyRadius(v) + hw)) HitRival(v, dmg, Beam.Direction.normalized * 3f);
        }

        /// <summary>Removes other shots near a point, from either side.</summary>
        void KillShots(Vector2 at, float radius)
        {
            var all = StaticReferenceManager.AllProjectiles;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var p = all[i];
                if (p == null || p.specRigidbody == null) continue;
                if (F.HasBody && p.Owner == F.Pc) continue;
                if (p.GetComponent<BeamController>() != null) continue;
                if ((p.specRigidbody.UnitCenter - at).sqrMagnitude > radius * radius) continue;
                if (F.IsMine && p.Owner is AIActor) BossScore.OnBlocked(F);
                try { p.DieInAir(false, false, false, false); } catch { }
            }
        }

        /// <summary>The beam outline - also the line the hits below ride on, so the hit sweeps with the
        /// sprite rather than staying on the resting line.</summary>
        void Path(BasicBeamController bb)
        {
            _path.Clear();
            try
            {
                if (bb.UsesBones)
                {
                    if (_bonesField == null) _bonesField = AccessTools.Field(typeof(BasicBeamController), "m_bones");
                    if (_bonesField != null && _bonesField.GetValue(bb) is System.Collections.Generic.LinkedList<BasicBeamController.BeamBone> bones)
                        foreach (var bone in bones) _path.Add(bone.Position);
                }
            }
            catch { _path.Clear(); }
            if (_path.Count < 2)
            {
                _path.Clear();
                _path.Add(bb.Origin);
                _path.Add(bb.Origin + bb.Direction.normalized * bb.ApproximateDistance);
            }
            _cum.Clear();
            _cum.Add(0f);
            // For example, points (0,0), (3,4) and (3,10) give running lengths 0, 5 and 11.
            for (int i = 1; i < _path.Count; i++) _cum.Add(_cum[i - 1] + Vector2.Distance(_path[i - 1], _path[i]));
        }

        /// <summary>
        /// k is a clamped fraction of the total length. On the example path, k 0.5 is 5.5 along,
        /// which lands on the second segment at (3,4.5).
        /// </summary>
        Vector2 PointAt(float k)
        {
            if (_path.Count == 0) return Beam != null ? Beam.Origin : Vector2.zero;
            if (_path.Count == 1) return _path[0];
            float at = Mathf.Clamp01(k) * _cum[_cum.Count - 1];
            for (int i = 1; i < _path.Count; i++)
            {
                if (_cum[i] < at) continue;
                float seg = _cum[i] - _cum[i - 1];
                return Vector2.Lerp(_path[i - 1], _path[i], seg > 0.0001f ? (at - _cum[i - 1]) / seg : 0f);
            }
            return _path[_path.Count - 1];
        }

        /// <summary>
        /// Returns true when c lies within r of any segment; a path with fewer than two points
        /// never matches.
        /// </summary>
        bool OnPath(Vector2 c, float r)
        {
            for (int i = 0; i + 1 < _path.Count; i++)
                if (SegDist2(c, _path[i], _path[i + 1]) <= r * r) return true;
            return false;
        }

        /// <summary>
        /// Projects p onto the segment, clamping to its ends; a zero-length segment uses a. For
        /// example, a (0,0), b (4,0) and p (6,3) clamp to b, giving 4+9 = 13.
        /// </summary>
        static float SegDist2(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 > 0.0001f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2) : 0f;
            return (a + ab * t - p).sqrMagnitude;
        }
    }
}
