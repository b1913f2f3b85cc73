/*
 * Tags each fired projectile with the fighter who fired it, the gun build it came from and
 * per-shot flags, and then drives that projectile's extra behaviour. Init applies the build's
 * range limit and attaches callbacks to the projectile, adding Steer to ModifyVelocity, OnHitEnemy
 * to hits and OnDie to destruction. The same ModifyVelocity hook can also be added later through
 * HomeOn or MakeSatellite. Each frame, LateUpdateInner draws the trail and applies acceleration,
 * growth and status sparks, or runs the satellite orbit logic. OnDestroy undoes the shared live
 * count and the hooks. Static state (the live count and the per-fighter trail cache) is shared by
 * all tagged bullets.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Shop;
using GungeonRounds.Match;
using GungeonRounds.Data;
using GungeonRounds.Combat;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Розмітка пострілу: хто автор, з якої зброї, які її якості несе куля.
    /// </summary>
    public sealed class BulletTag : MonoBehaviour
    {
        /// <summary>
        /// Number of tag components currently counted as alive across all bullets; DressShare reads
        /// it to thin out effects.
        /// </summary>
        public static int Live;
        /// <summary>
        /// Guards the live count so each component adds to Live at most once and removes itself at
        /// most once, even if Init is called again.
        /// </summary>
        private bool _counted;

        public Fighter F;
        public GunBuild B;
        public bool Crit;
        public bool Shard;          // поділ - не дочірній, не множити вдруге
        public bool Unblockable;    // не збивається супутниками
        public bool Stun;
        public bool Singularity;    // чорна діра
        public bool Boosted;
        public bool Explosive;
        public bool Glue;
        public bool Bola;
        public bool Mark;
        public bool Bolt;
        public bool MiniBlast;
        public float XBurn, XChill, XShock, XToxin;

        /// <summary>
        /// Extra homing strength set through HomeOn; HomingNow takes the larger of this and the
        /// build's own Homing.
        /// </summary>
        private float _home;         // додатковий самонаведений імпульс
        private int _homeMode;       // 0 - усі цілі, 1 - лише цілі зі статусом, 2 - лише відстежені бійці
        public BulletLooks.Look Escort;   // портрет, що кружляє біля кулі
        /// <summary>
        /// Shared per-fighter trail settings taken from _kits; the same instance may be referenced
        /// by many bullets.
        /// </summary>
        private DressKit _kit;
        private int _trailI;
        public Vector2 Origin;

        private Projectile _p;
        private float _born;
        private float _baseDamage;
        private float _nextTrail;
        private float _nextGrow;
        private float _waveLast;
        private float _reach;

        /// <summary>
        /// While true, the bullet circles its owner instead of flying free, and LateUpdateInner
        /// hands control to SatelliteTick.
        /// </summary>
        public bool Satellite;
        private int _satSlot;
        private int _satMax;
        private float _satBorn;
        /// <summary>
        /// Counts enemy projectiles this satellite has destroyed; the second one pops it.
        /// </summary>
        private int _satBlocks;
        private float _nextBlockCheck;
        /// <summary>
        /// True once Steer has been added to the projectile's ModifyVelocity, so it is not added
        /// twice and OnDestroy knows to remove it.
        /// </summary>
        private bool _steer;
        private bool _returning;
        private bool _flung;
        private bool _fling;
        private bool _evoTried;
        private AIActor _seekE;
        private Fighter _seekF;
        private float _nextSeek;
        private BulletEvo.Rig _rig;
        private tk2dBaseSprite _spr;
        private static int _evoErrors;

        public Color TrailColor = Color.clear;   // колір сліду конкретної кулі: перекриває кольори карток
        private Color _own = Color.white;
        private float _radius = 0.2f;
        private float _scaleApplied = 1f;
        /// <summary>
        /// Base speed captured on the first LateUpdate (negative means not yet captured);
        /// acceleration multiplies from this value.
        /// </summary>
        private float _speed0 = -1f;
        /// <summary>
        /// Damage factor from growth already applied, so each growth step only multiplies in the
        /// difference.
        /// </summary>
        private float _growApplied = 1f;

        private const float SeekRadius = 7f;

        /// <summary>
        /// Per-fighter trail cache, rebuilt only when the fighter's build object or held gun
        /// changes, so card colours are not re-sorted for every shot.
        /// </summary>
        private static readonly Dictionary<Fighter, DressKit> _kits = new Dictionary<Fighter, DressKit>();
        /// <summary>
        /// Scratch list reused while building a kit; it is static, so building relies on running on
        /// one thread at a time.
        /// </summary>
        private static readonly List<CardsRow> _rank = new List<CardsRow>();

        private float HomingNow
        {
            // Build homing and HomeOn strength do not add up; the stronger one wins.
            get { return Mathf.Max(B != null ? B.Homing : 0f, _home); }
        }

        public void HomeOn(float strength, int mode = 0)
        {
            // Strength only ever rises, but the mode is replaced by whatever the latest call
            // passes.
            _home = Mathf.Max(_home, strength);
            _homeMode = mode;
            // If the projectile is not set yet (HomeOn called before Init), nothing is attached
            // here.
            if (!_steer && _p != null)
            {
                _steer = true;
                _p.ModifyVelocity = (Func<Vector2, Vector2>)
                    Delegate.Combine(_p.ModifyVelocity, new Func<Vector2, Vector2>(Steer));
            }
        }

        /// <summary>
        /// Частка декору: коли живих куль понад 150, ефекти рідшають пропорційно.
        /// </summary>
        public static float DressShare
        {
            // Example: with 300 live bullets the share is 150/300 = 0.5, so trail intervals double
            // and random spark chances halve.
            get { return Live <= 150 ? 1f : 150f / Live; }
        }

        public void Init(Fighter f, GunBuild b, Projectile p, bool shard)
        {
            // Shard marks a split fragment; several steps below are skipped for shards so
            // splitting and chaining do not repeat on fragments.
            F = f; B = b; _p = p; Shard = shard;
            _born = Time.time;
            // Damage is stored before any growth, fling or return multipliers; satellite fling and
            // split shards are computed from this base.
            _baseDamage = p.baseData.damage;
            if (!_counted) { _counted = true; Live++; }
            Origin = p.transform.position;
            Satellite = false;
            Unblockable = false; Glue = Bola = Mark = Bolt = MiniBlast = false;
            XBurn = XChill = XShock = XToxin = 0f;
            _home = 0f; _homeMode = 0;
            // Forces wall collision on; LateUpdateInner re-enables it every frame as well.
            if (p.specRigidbody) p.specRigidbody.CollideWithTileMap = true;
            _returning = false; _flung = false; _fling = false;
            _reach = 0f;

            Dress(f, b, p, shard);

            // Beams, black holes and shards keep their own range; only ordinary bullets are
            // clipped to the fighter's reach.
            if (!shard && p.GetComponent<BeamController>() == null && p.GetComponent<BlackHoleDoer>() == null)
            {
                _reach = GunRanges.Reach(f);
                // Range is only shortened, never extended: the smaller of the projectile's range
                // and the reach is kept.
                if (!GunRanges.IsInfinite(_reach))
                    p.baseData.range = Mathf.Min(p.baseData.range, _reach);
            }

            // Steer is only needed when some trajectory feature is active, so plain bullets keep
            // the default velocity path.
            if (!shard && (b.Guidance > 0f || b.Homing > 0f || b.Wave > 0f || b.Boomerang))
            {
                _steer = true;
                p.ModifyVelocity = (Func<Vector2, Vector2>)
                    Delegate.Combine(p.ModifyVelocity, new Func<Vector2, Vector2>(Steer));
            }
            if (!shard && b.Orbit > 0f) Orbit.OnShot(f, b, p);
            // Hit handling is attached only for fighters owned on this machine, so the hit side
            // effects run once instead of on every peer.
            if (f.IsMine)
                p.OnHitEnemy = (Action<Projectile, SpeculativeRigidbody, bool>)
                    Delegate.Combine(p.OnHitEnemy,
                        new Action<Projectile, SpeculativeRigidbody, bool>(OnHitEnemy));
            // Only original bullets of a splitting build burst into shards, so shards never split
            // again.
            if (!shard && b.Split > 0) p.OnDestruction += OnDie;
        }

        /// <summary>Свій колір кулі, кольори карток бійця у сліді, форма сліду за темою зброї.</summary>
        private void Dress(Fighter f, GunBuild b, Projectile p, bool shard)
        {
            var look = BulletLooks.Of(p);
            _radius = look.Radius;
            // The bullet's own colour is its look colour washed 25% toward white, then mixed
            // half-and-half with the build's trail colour if that colour is visible.
            _own = Color.Lerp(look.Main, Color.white, 0.25f);
            if (b.Trail.a > 0f) _own = Color.Lerp(_own, b.Trail, 0.5f);

            var gun = f.HasBody ? f.Pc.CurrentGun : null;
            // A gun id of -1 stands for "no body or no gun", so losing or swapping the gun forces
            // the kit to be rebuilt.
            int gid = gun != null ? gun.PickupObjectId : -1;
            DressKit kit;
            // Rebuilds when there is no cached kit, the build is a different object (reference
            // compare, not value), or the gun id changed.
            if (!_kits.TryGetValue(f, out kit) || !ReferenceEquals(kit.Build, b) || kit.GunId != gid)
            {
                kit = new DressKit { Build = b, GunId = gid };
                _rank.Clear();
                int n = 0;
                // Cards with no row from CardEffects are skipped entirely, but n still adds up the
                // counts of all cards that have a row.
                foreach (var kv in f.Cards)
                {
                    CardsRow row = CardEffects.Card(kv.Key);
                    if (row == null) continue;
                    _rank.Add(row); n += kv.Value;
                }
                // Sorts from highest rarity rank to lowest, so the first four colours come from
                // the rarest cards.
                _rank.Sort((x, y) => GunBuild.RarityRank(y.Rarity).CompareTo(GunBuild.RarityRank(x.Rarity)));
                kit.Cols = new Color[Mathf.Min(4, _rank.Count)];
                for (int i = 0; i < kit.Cols.Length; i++) kit.Cols[i] = Sig(_rank[i]);
                // Example: 8 cards with 3 distinct colours gives 2 motes; with 12 or more cards it
                // is 3, but never more than the number of colours.
                kit.Motes = Mathf.Min(kit.Cols.Length, n >= 12 ? 3 : n >= 7 ? 2 : n >= 3 ? 1 : 0);
                // Example: 5 cards gives 0.08 + 0.06 = 0.14; the size stops growing at 12 cards,
                // which gives 0.224.
                kit.TrailSize = 0.08f + 0.012f * Mathf.Min(n, 12);
                // With no gun the enum's default value is used, and the switch maps it like any
                // other theme.
                var theme = gun != null ? GunStyles.For(gun).St.Theme : default(PartForge.Theme);
                switch (theme)
                {
                    case PartForge.Theme.Music: kit.Shape = Particles.Shape.Note; break;
                    case PartForge.Theme.Fire: kit.Shape = Particles.Shape.Ember; break;
                    case PartForge.Theme.SciFi: kit.Shape = Particles.Shape.Spark; break;
                    case PartForge.Theme.Ice:
                    case PartForge.Theme.Junk: kit.Shape = Particles.Shape.Spark; break;
                    case PartForge.Theme.Arcane:
                    case PartForge.Theme.Royal: kit.Shape = Particles.Shape.Star; break;
                    case PartForge.Theme.Frontier:
                    case PartForge.Theme.Heavy: kit.Shape = Particles.Shape.Puff; break;
                    case PartForge.Theme.Bone:
                    case PartForge.Theme.Toy: kit.Shape = Particles.Shape.Block; break;
                    default: kit.Shape = Particles.Shape.Dot; break;
                }
                _kits[f] = kit;
            }
            _kit = kit;
        }

        private static Color Sig(CardsRow c)
        {
            // The value is read as packed 0xRRGGBB: bits 16–23 are red, bits 8–15 are green and
            // bits 0–7 are blue, each scaled into 0–1.
            uint col = PartForge.SC(GunAttachments.GeneOf(c));
            return new Color(((col >> 16) & 255u) / 255f, ((col >> 8) & 255u) / 255f, (col & 255u) / 255f, 1f);
        }

        private void DrawDress(Vector2 pos, float now)
        {
            if (_kit == null) return;
            // The image scale follows the square root of growth and the projectile's own scale
            // multiplier, floored at 0.5, so grown bullets get moderately larger effects.
            float imgScale = Mathf.Sqrt(_scaleApplied)
                           * (_p != null ? Mathf.Max(0.5f, _p.AdditionalScaleMultiplier) : 1f);
            Particles.Shape shape = Explosive ? Particles.Shape.Ember : _kit.Shape;
            float sh = DressShare;
            if (now >= _nextTrail)
            {
                // Notes and stars emit every 0.06 s and other shapes every 0.03 s, stretched by
                // DressShare; at share 0.5 that becomes 0.12 s or 0.06 s.
                _nextTrail = now + (shape == Particles.Shape.Note || shape == Particles.Shape.Star ? 0.06f : 0.03f) / sh;
                int slots = 1 + _kit.Cols.Length;
                // The colour cycles through slots: slot 0 is the bullet's own colour and slot k is
                // card colour k-1; with 3 card colours the order is own, c0, c1, c2, own, and so
                // on.
                int roll = (_trailI++) % slots;
                Color c = TrailColor.a > 0f ? TrailColor : (roll == 0 ? _own : _kit.Cols[roll - 1]);
                // A bullet with no card colours, no override colour and no explosive flag leaves
                // no trail particles, although the timer still advances.
                if (_kit.Cols.Length > 0 || TrailColor.a > 0f || Explosive)
                {
                    var puck = shape == Particles.Shape.Note || shape == Particles.Shape.Puff
                               ? Vector2.up * 0.5f : Vector2.zero;
                    float sz = _kit.TrailSize * (Shard ? 0.6f : 1f) * imgScale
                               * (shape == Particles.Shape.Note ? 1.3f : 1f);
                    Particles.One(pos + UnityEngine.Random.insideUnitCircle * 0.04f, puck, c,
                        shape == Particles.Shape.Puff ? 0.35f : 0.24f, sz, shape, 0f, 0f, 0.5f);
                }
            }

            // Портрет кружляє довкола кулі.
            float ringR = _radius * imgScale + 0.14f;
            if (Escort != null && Escort.Picture != null)
            {
                // The portrait circles at 5 radians per second on a slightly flattened ellipse
                // (the vertical radius is 0.8 of the horizontal), offset half a turn.
                float a = now * 5.0f + Mathf.PI;
                // Scales the portrait by its pixel width relative to 16, so wider pictures draw
                // proportionally larger.
                float sk = Escort.Picture.rect.width / 16f * 0.6f;
                Particles.Frame(pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a) * 0.8f) * (ringR + 0.12f),
                                Color.white, sk, Particles.Shape.Custom, Escort.Picture, 0f, -1.6f, false);
            }
            // ЧОРНА КУЛЯ: фіолетова спіраль до центру.
            if (Singularity && UnityEngine.Random.value < 0.6f * sh)
            {
                // Each particle spawns on a ring and gets velocity along the tangent plus an
                // inward pull, which gives the spiral.
                float a = now * 9f + UnityEngine.Random.value;
                Particles.One(pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (ringR + 0.2f),
                              new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * 1.5f - new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.8f,
                              new Color(0.55f, 0.25f, 1f), 0.25f, 0.07f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            }

            if (Crit || Boosted)
            {
                // Crit takes colour priority over Boosted when both are set.
                if (UnityEngine.Random.value < 0.25f * sh)
                {
                    Particles.One(pos + UnityEngine.Random.insideUnitCircle * ringR,
                                  UnityEngine.Random.insideUnitCircle * 0.4f,
                                  Crit ? new Color(1f, 0.9f, 0.4f) : new Color(1f, 0.7f, 0.3f),
                                  0.2f, 0.09f, Particles.Shape.Star, 0f, 0f, -1.5f);
                }
            }
        }

        private void OnDestroy()
        {
            // Live is clamped at zero so an unbalanced decrement cannot make it negative.
            if (_counted) { _counted = false; Live = Mathf.Max(0, Live - 1); }
            if (_rig != null) { BulletEvo.Release(_rig); _rig = null; }
            if (_p != null && _steer)
                _p.ModifyVelocity = (Func<Vector2, Vector2>)
                    Delegate.Remove(_p.ModifyVelocity, new Func<Vector2, Vector2>(Steer));
        }

        private void LateUpdate()
        {
            // Wraps the frame work in profiling under a fixed label.
            long t0 = Prof.T;
            LateUpdateInner();
            Prof.Add("BulletTag.Late", t0);
        }

        private void LateUpdateInner()
        {
            if (_p == null || _p.specRigidbody == null)
            {
                // Once the projectile or its body is gone, the evolution rig is released right
                // away instead of waiting for OnDestroy.
                if (_rig != null) { BulletEvo.Release(_rig); _rig = null; }
                return;
            }
            // Captured lazily on the first frame and floored at 0.1, so acceleration always has a
            // positive base.
            if (_speed0 < 0f) _speed0 = Mathf.Max(0.1f, _p.baseData.speed);

            float now = Time.time;
            var pos = _p.specRigidbody.UnitCenter;
            if (!_p.specRigidbody.CollideWithTileMap)
                _p.specRigidbody.CollideWithTileMap = true;

            // SatelliteTick returns true when it has popped or flung the bullet; the rest of the
            // frame is then skipped.
            if (Satellite && SatelliteTick(pos, now)) return;

            // The evolution rig is tried only once per bullet; a failure leaves it null for good.
            if (!_evoTried)
            {
                _evoTried = true;
                _spr = _p.sprite ?? _p.GetComponentInChildren<tk2dBaseSprite>();
                try { _rig = BulletEvo.Attach(this, _p); }
                catch (Exception e)
                {
                    _rig = null;
                    // Failure warnings are shared by all bullets and stop after three, so repeated
                    // failures do not flood the log.
                    if (_evoErrors++ < 3) Plugin.Log.LogWarning("[bullets] evo: " + e.Message);
                }
            }
            if (_rig != null) BulletEvo.Follow(_rig, _p, _spr, now);
            DrawDress(pos, now);

            if (B != null && B.Accel > 0f && !Shard)
            {
                // Example: Accel 0.5 after 2 s gives a multiplier of 2, capped at 3; speed is only
                // raised when it is more than 0.05 below the target, so it never slows a faster
                // bullet.
                float mul = Mathf.Min(3f, 1f + B.Accel * (now - _born));
                if (_p.baseData.speed < _speed0 * mul - 0.05f)
                {
                    _p.baseData.speed = _speed0 * mul;
                    _p.UpdateSpeed();
                }
            }
            // One-shot boost: speed and damage are multiplied by the build's fling factor, and the
            // base speed is reset so later acceleration starts from the new speed.
            if (_fling)
            {
                _fling = false;
                _p.baseData.speed *= B.OrbitFling;
                _p.baseData.damage *= B.OrbitFling;
                _p.UpdateSpeed();
                _speed0 = _p.baseData.speed;
            }
            // Growth is re-evaluated every 0.1 s.
            if (B != null && B.Grow > 0f && now >= _nextGrow)
            {
                _nextGrow = now + 0.1f;
                float mul = Mathf.Min(B.GrowMax, 1f + B.Grow * (now - _born));
                // Multiplies by the ratio to the previous factor, so the total equals mul; for
                // example, going from 1.2 to 1.5 multiplies damage by 1.25.
                _p.baseData.damage *= mul / _growApplied;
                _growApplied = mul;
                float sMul = Mathf.Sqrt(mul);
                // The visual scale follows the square root of the damage factor and is only
                // updated after it grows by more than 4%, which avoids rescaling every tick.
                if (sMul > _scaleApplied * 1.04f)
                {
                    _p.RuntimeUpdateScale(sMul / _scaleApplied);
                    _scaleApplied = sMul;
                }
            }
            if (B != null && B.HasStatus && UnityEngine.Random.value < 0.35f * DressShare)
            {
                // The colour comes from the first active status in the order burn, chill, shock;
                // anything else falls back to green, and burn sparks also rise.
                Color sc = B.Burn > 0f ? new Color(1f, 0.55f, 0.15f)
                         : B.Chill > 0f ? new Color(0.7f, 0.95f, 1f)
                         : B.Shock > 0f ? new Color(1f, 0.95f, 0.4f)
                         : new Color(0.5f, 1f, 0.3f);
                Particles.One(pos + UnityEngine.Random.insideUnitCircle * 0.12f,
                              UnityEngine.Random.insideUnitCircle * 0.6f
                                  + (B.Burn > 0f ? Vector2.up * 1.2f : Vector2.zero),
                              sc, 0.3f, 0.07f, Particles.Shape.Ember, 0f, 0f, -1.5f);
            }
        }

        private Vector2 Steer(Vector2 inVel)
        {
            // Leaves the velocity unchanged when there is nothing to steer or the bullet is almost
            // still, since its angle would be meaningless.
            if (_p == null || F == null || _p.specRigidbody == null || inVel.sqrMagnitude < 0.0001f)
                return inVel;
            var here = _p.specRigidbody.UnitCenter;
            float t = Time.time - _born;
            float dt = Mathf.Max(0.001f, _p.LocalDeltaTime);
            // Home is the owner's body centre, or the firing point when the owner has no body.
            Vector2 home = F.HasBody && F.Pc.specRigidbody ? F.Pc.specRigidbody.UnitCenter : Origin;

            if (Satellite)
            {
                // Slots are spaced evenly and rotate at 240 degrees per second; for example, with
                // 3 satellites slot 1 sits 120 degrees ahead of slot 0.
                float ang = Time.time * 240f + _satSlot * 360f / Mathf.Max(1, _satMax);
                Vector2 hold = home + BraveMathCollege.DegreesToVector(ang, 1.7f);
                // Velocity is set to cover the gap to the orbit point in one frame, capped at 60
                // so a far-off satellite does not jump.
                Vector2 pull = (hold - here) / dt;
                return pull.magnitude > 60f ? pull.normalized * 60f : pull;
            }
            if (B.Boomerang && !Shard && _reach > 0f)
            {
                // The bullet turns back at 92% of reach, and its range is extended by a full reach
                // plus 6 so the return trip does not expire it.
                if (!_returning && _p.GetElapsedDistance() >= _reach * 0.92f)
                {
                    _returning = true;
                    _p.baseData.range = _p.GetElapsedDistance() + _reach + 6f;
                    if (B.ReturnMult > 1.001f) _p.baseData.damage *= B.ReturnMult;
                }
                if (_returning)
                {
                    // It is removed on reaching the owner, within about 0.71 units.
                    if ((home - here).sqrMagnitude < 0.5f)
                    {
                        try { _p.DieInAir(false, false, false, false); } catch { }
                        return inVel;
                    }
                    float curB = inVel.ToAngle();
                    float toB = (home - here).ToAngle();
                    // It turns toward home at up to 620 degrees per second, keeping its speed.
                    float nextB = Mathf.MoveTowardsAngle(curB, toB, 620f * dt);
                    if (_p.shouldRotate) _p.transform.rotation = Quaternion.Euler(0f, 0f, nextB);
                    return BraveMathCollege.DegreesToVector(nextB, inVel.magnitude);
                }
            }
            if (B.Wave > 0f)
            {
                float off = Mathf.Sin(t * 9f) * B.Wave;
                // Only the change in offset since the last call is applied, so the heading swings
                // around the fired direction instead of drifting; amplitude is Wave degrees at 9
                // rad/s.
                inVel = BraveMathCollege.DegreesToVector(inVel.ToAngle() + (off - _waveLast), inVel.magnitude);
                _waveLast = off;
                if (B.Guidance <= 0f && HomingNow <= 0f) return inVel;
            }
            if (B.Guidance <= 0f && HomingNow <= 0f) return inVel;

            // Ціль кешується на кілька кроків, щоб не сканувати всіх бійців і ворогів щокадру.
            Vector2 seekPos;
            float want, turn;
            if (B.Guidance > 0f)
            {
                seekPos = AimPoint(F);
                // Guidance follows the owner's aim point, turning 360 × Guidance degrees per
                // second, and stops turning within about 0.77 units of it.
                want = 360f * B.Guidance;
                if ((seekPos - here).sqrMagnitude < 0.6f)
                    return inVel;
            }
            else
            {
                float now2 = Time.time;
                // The cached target stays valid while the enemy is alive or the fighter can still
                // fight.
                bool alive = (_seekE != null && _seekE && _seekE.healthHaver && _seekE.healthHaver.IsAlive)
                          || (_seekF != null && _seekF.CanFight);
                if (now2 >= _nextSeek || !alive)
                {
                    // Rescans about every 0.12–0.19 s; the instance-id term staggers bullets so
                    // they do not all rescan on the same frame.
                    _nextSeek = now2 + 0.12f + (GetInstanceID() & 7) * 0.01f;
                    _seekE = null; _seekF = null;
                    float r = SeekRadius * SeekRadius;
                    // Fighters are never homing targets during a boss stage.
                    if (!MatchState.IsBossStage)
                    foreach (var o in MatchState.Fighters)
                    {
                        if (o == F || !o.CanFight) continue;
                        if (_homeMode == 0
                            || (_homeMode == 1 && Status.ShownBurn(o) > 1f)
                            || (_homeMode == 2 && Cards2.Tracked(F, o)))
                        {
                            float d2 = (PvpHits.BodyCenter(o) - here).sqrMagnitude;
                            if (d2 < r) { r = d2; _seekF = o; }
                        }
                    }
                    foreach (var enemy in StaticReferenceManager.AllEnemies)
                    {
                        if (!enemy || !enemy.healthHaver || !enemy.healthHaver.IsAlive) continue;
                        if (enemy.IsHarmlessEnemy) continue;
                        if (_homeMode == 2) continue;
                        if (_homeMode == 0 || Status.EnemyHasStatus(enemy))
                        {
                            if (Relics2.IsAlly(enemy)) continue;
                            float d2 = (enemy.CenterPosition - here).sqrMagnitude;
                            // An enemy closer than the best fighter replaces it, since r keeps
                            // shrinking across both loops.
                            if (d2 < r) { r = d2; _seekE = enemy; _seekF = null; }
                        }
                    }
                }
                if (_seekE != null && _seekE)
                    seekPos = _seekE.CenterPosition;
                else if (_seekF != null)
                    seekPos = PvpHits.BodyCenter(_seekF);
                else
                    return inVel;
                float sd = (seekPos - here).magnitude;
                // A target that drifted beyond 8.4 units is dropped and a rescan forced on the
                // next call.
                if (sd > SeekRadius * 1.2f)
                { _nextSeek = 0f; return inVel; }
                // Turning is strongest up close: 200 × homing degrees per second at distance 0,
                // falling to 30% (60 × homing) at 7 units or more.
                want = 200f * HomingNow * (1f - Mathf.Min(1f, sd / SeekRadius) * 0.7f);
            }
            float cur = inVel.ToAngle();
            float toT = (seekPos - here).ToAngle();
            turn = Mathf.MoveTowardsAngle(cur, toT, want * _p.LocalDeltaTime);
            if (_p.shouldRotate) _p.transform.rotation = Quaternion.Euler(0f, 0f, turn);
            return BraveMathCollege.DegreesToVector(turn, inVel.magnitude);
        }

        public static Vector2 AimPoint(Fighter f)
        {
            // Priority: the local player's raw aim, then a local bot's command, then the networked
            // target if it is non-zero, else a point 5 units along the networked aim angle.
            if (f.IsLocalHuman && f.HasBody)
                return f.Pc.unadjustedAimPoint;
            if (f.Kind == FighterKind.Bot && f.IsMine)
                return f.Cmd.Aim;
            if (f.NetTarget != Vector2.zero)
                return f.NetTarget;
            return f.Center + BraveMathCollege.DegreesToVector(f.NetAim, 5f);
        }

        /// <summary>Множник шкоди кулі по цілі.</summary>
        public float HitMult(float targetHpFrac, bool targetHasStatus)
        {
            // The bonuses below multiply together; a bullet with no build deals plain damage.
            if (B == null) return 1f;
            float m = 1f;
            // Execute applies only below 30% health, and not at exactly zero.
            if (B.Execute > 0f && targetHpFrac > 0f && targetHpFrac < 0.3f) m *= 1f + B.Execute;
            // Впритул: ближче 4 - бонус, далі 8 - штраф
            if (B.PointBlank > 0f && _p != null && _p.specRigidbody)
            {
                float d = Vector2.Distance(Origin, _p.specRigidbody.UnitCenter);
                // Example with PointBlank 0.5: up to 4 units gives ×1.5, 8 or more gives ×0.75
                // (never below ×0.3), and in between gives ×1.
                if (d <= 4f) m *= 1f + B.PointBlank;
                else if (d >= 8f) m *= Mathf.Max(0.3f, 1f - B.PointBlank * 0.5f);
            }
            // Снайпер: на дальній дистанції +60%
            if (B.Has("sniper") && _p != null && _p.specRigidbody
                && Vector2.Distance(Origin, _p.specRigidbody.UnitCenter) >= 10f)
                m *= 1.6f;
            // Бонус по цілях зі статусом
            if (B.StatusBonus > 0f && targetHasStatus) m *= 1f + B.StatusBonus;
            // Реліквія hunters_visor: бонус на дальній дистанції
            if (F != null && F.HasRelic("hunters_visor") && _p != null
                && _p.specRigidbody && Vector2.Distance(Origin, _p.specRigidbody.UnitCenter)
                >= Relics.Value2("hunters_visor", 8f))
                m *= Relics.Value("hunters_visor", 1.25f);
            return m;
        }

        private void OnHitEnemy(Projectile p, SpeculativeRigidbody body, bool killed)
        {
            Hang.At = "BulletTag.OnHitEnemy";
            // Only hits on AI actors are handled here; other bodies and untagged state exit early.
            if (F == null || B == null || body == null) return;
            AIActor e = body.aiActor;
            if (e == null) return;
            if (Crit) Sfx.CritHit(null);
            if (B.HasStatus) Status.MarkEnemy(e);
            // Shards do not chain, so chained hits do not multiply.
            if (B.Chain > 0 && !Shard)
                PvpHits.Chain(F, e.CenterPosition, null, e, p.ModifiedDamage * B.ChainMult, B.Chain);
            // Both listeners get the hit's modified damage scaled by 1.6.
            PartFx.OnOwnHit(F, B, p.ModifiedDamage * 1.6f, true);
            // Card hit errors are passed to Relics2.Oops so one faulty card does not break hit
            // handling.
            try { Cards2.OnHitEnemy(F, e, p, this, p.ModifiedDamage * 1.6f); }
            catch (Exception e2) { Relics2.Oops(e2); }
        }

        public void MakeSatellite(int slot, int max)
        {
            Satellite = true;
            _satSlot = slot;
            _satMax = max;
            _satBorn = Time.time;
            _satBlocks = 0;
            _reach = 0f;
            // Range and speed are raised so the orbiting bullet does not expire or crawl; it
            // pierces nearly everything so hits do not destroy it.
            _p.baseData.range = 100000f;
            _p.baseData.speed = Mathf.Max(_p.baseData.speed, 12f);
            _p.UpdateSpeed();
            _p.pierceMinorBreakables = true;
            var pm = _p.GetComponent<PierceProjModifier>() ?? _p.gameObject.AddComponent<PierceProjModifier>();
            pm.penetration = 99;
            pm.penetratesBreakables = true;
            // Steer must be attached because the orbit itself is produced in Steer.
            if (!_steer)
            {
                _steer = true;
                _p.ModifyVelocity = (Func<Vector2, Vector2>)
                    Delegate.Combine(_p.ModifyVelocity, new Func<Vector2, Vector2>(Steer));
            }
        }

        private bool SatelliteTick(Vector2 at, float time)
        {
            // The satellite is dropped as soon as the owner loses its body, dies, or a ceasefire
            // is on.
            if (F == null || !F.HasBody || F.Dead || Ceasefire.On) { Pop(false); return true; }
            if (time >= _nextBlockCheck)
            {
                // Blocking checks run every 0.05 s within 0.6 units (0.36 squared).
                _nextBlockCheck = time + 0.05f;
                float r2 = 0.36f;
                var all = StaticReferenceManager.AllProjectiles;
                for (int i = all.Count - 1; i >= 0; i--)   // з кінця: список може змінитись від удару
                {
                    // Destroying a projectile can shrink the list mid-loop, so stale indices are
                    // skipped.
                    if (i >= all.Count) continue;
                    var other = all[i];
                    if (other == null || other == _p || other.specRigidbody == null) continue;
                    // The owner's own projectiles, beams, same-fighter tagged bullets and
                    // unblockable bullets are never blocked.
                    if (other.Owner == F.Pc) continue;
                    if (other.GetComponent<BeamController>() != null) continue;
                    var tag = other.GetComponent<BulletTag>();
                    if (tag != null && tag.F == F) continue;
                    if (tag != null && tag.Unblockable) continue;
                    if ((other.specRigidbody.UnitCenter - at).sqrMagnitude > r2) continue;
                    try { other.DieInAir(false, false, false, true); } catch { }
                    _satBlocks++;
                    // The second block pops the satellite with a spark burst.
                    if (_satBlocks >= 2) { Pop(true); return true; }
                }
            }
            // After 4 s in orbit the bullet is thrown outward from the owner with the base damage
            // scaled by the fling factor, and this copy is popped.
            if (time - _satBorn >= 4f)
            {
                var home = F.Pc.specRigidbody.UnitCenter;
                float outward = (at - home).ToAngle();
                Orbit.Fling(F, _p, at, outward, _baseDamage * B.OrbitFling);
                Pop(false);
                return true;
            }
            return false;
        }

        private void Pop(bool spark)
        {
            // Frees the orbit slot before killing the projectile so the owner's orbit bookkeeping
            // is released.
            Orbit.Release(F, this);
            Satellite = false;
            if (spark && _p && _p.specRigidbody)
                Particles.Burst(_p.specRigidbody.UnitCenter, new Color(0.9f, 0.95f, 1f),
                                6, 2f, 0.25f, 0.08f, Particles.Shape.Spark, Vector2.zero, 360f, 0f, 2f,
                                true, -1.5f);
            try { _p.DieInAir(true, false, false, true); } catch { }
        }

        /// <summary>
        /// Осколки: при загибелі кулі з поділом розлітаються уламки з частиною базової шкоди.
        /// </summary>
        private void OnDie(Projectile p)
        {
            // No shards during a ceasefire.
            if (Ceasefire.On) return;
            if (p == null || F == null || B == null || B.Split <= 0) return;
            Vector2 at = p.specRigidbody ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
            Vector2 vel = p.specRigidbody ? p.specRigidbody.Velocity : Vector2.zero;
            // Each shard carries 40% of the parent's base damage, taken before growth or other
            // multipliers.
            BulletFx.Split(F, p, at, vel, B.Split, _baseDamage * 0.4f);
        }

        /// <summary>
        /// Cached trail settings for one fighter, keyed by build object and gun id.
        /// </summary>
        private sealed class DressKit
        {
            public GunBuild Build;
            public int GunId;
            public Color[] Cols;
            public int Motes;
            public Particles.Shape Shape;
            public float TrailSize = 0.11f;
        }
    }
}
