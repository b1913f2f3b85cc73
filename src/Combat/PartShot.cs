/*
 * Rides on a bullet whose build has certain parts and drives those parts frame by frame from the
 * distance the bullet has travelled. Init reads which parts are present and, for cluster, hooks
 * the projectile's destruction. Update tries airburst first, then prism, and either one ends the
 * bullet and sets _done so nothing else runs afterwards. Smart and rebound can both act in one
 * frame: smart stalls the bullet for 0.15 seconds and then aims it, and rebound turns it back once
 * near another fighter. Cluster acts only at destruction and does nothing during a Ceasefire
 * sweep.
 */
using System;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Shop;

namespace GungeonRounds.Combat
{
    // Extra tricks for a bullet already loaded with build parts:
    //   smart: pauses briefly, then flies at the nearest enemy in range
    //   airburst / prism_split: splits into several shots partway out
    //   rebound: turns back once after passing another player
    //   cluster: a shot that flew nearly its full range bursts into blasts
    public sealed class PartShot : MonoBehaviour
    {
        Fighter _f; Projectile _p; BulletTag _t;
        bool _air, _smart, _rebound, _prism, _cluster;
        /// <summary>
        /// _done stops all per-frame work after a split; _darted and _rebounded make smart and
        /// rebound one-shot.
        /// </summary>
        bool _done, _darted, _rebounded;
        /// <summary>
        /// Speed at Init, kept because the smart pause overwrites baseData.speed; the dart then
        /// flies at 1.4 times this, so 20 becomes 28.
        /// </summary>
        float _speed;
        /// <summary>
        /// -1 means the smart pause has not begun; a positive value is the time it ends.
        /// </summary>
        float _pauseUntil = -1f;

        // Called by ShootPatch with the caster's build for this bullet.
        public void Init(Fighter f, Projectile p, BulletTag t, GunBuild b)
        {
            _f = f; _p = p; _t = t;
            _air = b.Has("airburst"); _smart = b.Has("smart");
            _rebound = b.Has("rebound"); _prism = b.Has("prism_split");
            _cluster = b.Has("cluster");
            // Every flag is reset here too, so calling Init again restarts each trick.
            _done = false; _pauseUntil = -1f; _darted = _rebounded = false;
            _speed = p.baseData.speed;
            // Only cluster listens for destruction; OnDie clears _cluster on its first run, so it
            // acts at most once.
            if (_cluster) p.OnDestruction += OnDie;
        }

        /// <summary>
        /// Falls back to the transform when the projectile or its rigidbody is gone.
        /// </summary>
        Vector2 Pos { get {
            return _p != null && _p.specRigidbody
                ? _p.specRigidbody.UnitCenter : (Vector2)transform.position; } }

        void Update()
        {
            if (_p == null || _f == null || _done || !MatchState.Active) return;
            float dist = _p.GetElapsedDistance();
            Vector2 pos = Pos;
            // A near-zero direction falls back to pointing right, so the split and rebound maths
            // always have a unit vector.
            Vector2 dir = _p.Direction.sqrMagnitude > 0.001f
                ? _p.Direction.normalized : Vector2.right;

            // Airburst: splits into three shots a little way out
            if (_air && dist >= 6f)
            {
                _done = true;
                // Split gets the reverse of the flight direction, a count of 3 and half the
                // bullet's damage, 5 for a 10 damage bullet.
                BulletFx.Split(_f, _p, pos, -dir, 3, _p.baseData.damage * 0.5f);
                Kill();
                return;
            }
            // Prism: three coloured shards from one shot
            if (_prism && dist >= 4f)
            {
                _done = true;
                float baseA = dir.ToAngle();
                float dmg = _p.baseData.damage * 0.5f;
                Color[] col = { new Color(1f, 0.3f, 0.2f), new Color(0.4f, 0.7f, 1f), new Color(1f, 0.95f, 0.3f) };
                // Shards fan out at -12, 0 and +12 degrees, so a bullet heading at 90 degrees
                // sends them at 78, 90 and 102; each gets half damage and 20 burn, chill or shock
                // to match its colour.
                for (int i = 0; i < 3; i++)
                {
                    Projectile e = BulletFx.Echo(_f, _p, pos, baseA + (i - 1) * 12f, dmg);
                    if (e == null) continue;
                    BulletFx.Tint(e, col[i], 10);
                    var t = e.GetComponent<BulletTag>();
                    if (t != null)
                    {
                        if (i == 0) t.XBurn += 20;
                        else if (i == 1) t.XChill += 20;
                        else t.XShock += 20;
                    }
                }
                Kill();
                return;
            }
            // Smart: pause, find the nearest enemy, fly at them
            if (_smart && !_darted)
            {
                // Once 3 units out, the speed drops to 0.01, holding the bullet nearly still for
                // 0.15 seconds.
                if (_pauseUntil < 0f && dist >= 3f)
                {
                    _pauseUntil = Time.time + 0.15f;
                    _p.baseData.speed = 0.01f;
                    _p.UpdateSpeed();
                }
                else if (_pauseUntil > 0f && Time.time >= _pauseUntil)
                {
                    _darted = true;
                    _p.baseData.speed = _speed * 1.4f;
                    _p.UpdateSpeed();
                    // Searches a 12 unit radius; with nothing in range the bullet keeps its old
                    // heading at the faster speed.
                    Vector2? tgt = Target(pos, 12f);
                    if (tgt.HasValue) _p.SendInDirection(tgt.Value - pos, false, true);
                }
            }
            // Rebound: one bounce off another player sends it back around
            if (_rebound && !_rebounded && !MatchState.IsBossStage)
            {
                foreach (var o in MatchState.Fighters)
                {
                    if ((object)o == (object)_f || !o.CanFight) continue;
                    Vector2 to = PvpHits.BodyCenter(o) - pos;
                    // Fires within 1 unit of another fighter once their centre lies behind the
                    // bullet (negative dot product with the flight direction), then sends it back
                    // at them.
                    if (to.sqrMagnitude < 1f && Vector2.Dot(to, dir) < 0f)
                    {
                        _rebounded = true;
                        _p.SendInDirection(to, false, true);
                        return;
                    }
                }
            }
        }

        Vector2? Target(Vector2 from, float r)
        {
            // bd starts at r squared, so only targets closer than r qualify; fighters are skipped
            // on boss stages, and enemies that are dead, harmless or allied are skipped always.
            Vector2? best = null; float bd = r * r;
            if (!MatchState.IsBossStage)
            {
                foreach (var o in MatchState.Fighters)
                {
                    if ((object)o == (object)_f || !o.CanFight) continue;
                    float d = (PvpHits.BodyCenter(o) - from).sqrMagnitude;
                    if (d < bd) { bd = d; best = PvpHits.BodyCenter(o); }
                }
            }
            foreach (var e in StaticReferenceManager.AllEnemies)
            {
                if (!e || !e.healthHaver || !e.healthHaver.IsAlive || e.IsHarmlessEnemy
                    || Relics2.IsAlly(e)) continue;
                float d = (e.CenterPosition - from).sqrMagnitude;
                if (d < bd) { bd = d; best = e.CenterPosition; }
            }
            return best;
        }

        void Kill()
        {
            // Quiet comes first so the forced death does not also set off the bullet's own
            // explosion.
            try { Ceasefire.Quiet(_p); _p.DieInAir(true, false, false, true); }
            catch { }
        }

        // A shot that flew nearly its full range bursts into four blasts
        void OnDie(Projectile pr)
        {
            // Skips during a Ceasefire sweep so clearing the floor spawns no blasts.
            if (!_cluster || pr == null || Ceasefire.Sweeping || _f == null) return;
            _cluster = false;
            // _cluster is already cleared, so a short death also uses up the chance; with range 20
            // the bullet must have flown 18.
            if (pr.GetElapsedDistance() < pr.baseData.range * 0.9f) return;
            Vector2 c = Pos;
            for (int i = 0; i < 4; i++)
            {
                // Four points 0.9 units out at 45, 135, 225 and 315 degrees, each getting a
                // particle burst and a Hurt call credited to the shooter.
                Vector2 to = c + BraveMathCollege.DegreesToVector(
                    45f + 90f * i, 0.9f);
                Particles.Burst(to, new Color(1f, 0.6f, 0.2f), 8, 4f, 0.30f, 0.10f);
                Relics2.Hurt(_f, to, 1f, 10f, 4f, 0, 0, 0);
            }
            Sfx.KillBlast(null);
        }

        /// <summary>
        /// Clearing the reference makes Update return early and Pos use the transform.
        /// </summary>
        void OnDestroy() { _p = null; }
    }
}
