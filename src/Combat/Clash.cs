/*
 * Resolves collisions between opposing players' projectiles during a live round, once per call to
 * Tick. Tick snapshots eligible bullets into a per-frame list bucketed on a one-unit grid and live
 * beams into a ray list. It then runs bullet-versus-bullet, beam-versus-beam, beam-into-Knot and
 * bullet-versus-beam passes in that order, so every beam's stopping point is known before bullets
 * are tested against it. The passes edit struct copies and write them back by index, and a bullet
 * marked Gone is skipped by later passes. HoldRays publishes beam clamps to each BeamTag with a
 * short expiry, and they are cleared whenever the round gate closes.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using UnityEngine;
using Particles = GungeonRounds.Fx.Particles;

namespace GungeonRounds.Combat
{
    // Head-on collisions between opposing players' bullets and beams.
    public static class Clash
    {
        /// <summary>
        /// Per-frame snapshot of one eligible bullet: W is its Weight, Boom records whether its
        /// ExplosiveModifier was set to explode, and Gone marks it as killed this frame so later
        /// passes skip it.
        /// </summary>
        struct B
        {
            public Projectile P;
            public BulletTag Tag;
            public Fighter F;
            public Vector2 Pos, Dir;
            public float W;
            public bool Boom, Gone;
        }

        /// <summary>
        /// Per-frame snapshot of one firing beam: A is the origin, Dir is a unit vector, Len is the
        /// measured reach and Half is the lateral allowance taken from the tag's Width. Hold is the
        /// distance the beam must stop at this frame, with -1 meaning no stop.
        /// </summary>
        struct Ray
        {
            public BeamTag T;
            public Fighter F;
            public Vector2 A, B, Dir;
            public float Len, Half;
            public float Hold;
        }

        static readonly List<B> _b = new List<B>();
        static readonly List<Ray> _rays = new List<Ray>();

        /// <summary>
        /// Grid cell key to the indices in _b of the bullets inside that one-by-one cell, rebuilt
        /// every live Tick.
        /// </summary>
        static readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();
        static readonly List<Vector2> _players = new List<Vector2>();
        /// <summary>
        /// Cell lists are recycled through this stack so that rebuilding the grid does not allocate
        /// new lists each frame.
        /// </summary>
        static readonly Stack<List<int>> _pool = new Stack<List<int>>();
        // Pairs of fighters that recently made contact: a grazing overlap across several
        // frames is one encounter.
        static readonly Dictionary<long, float> _contactAt = new Dictionary<long, float>();
        /// <summary>
        /// Next time a beam may feed the Knot. It is shared by all beams, so each 0.1 s window gets
        /// one feed per beam.
        /// </summary>
        static float _nextBeamFeed;

        // Counters of how often collisions fire.
        public static int Clashes, BeamBurns;

        /// <summary>
        /// Collisions run only in an ordinary round that is active, not a boss stage, not in a duel
        /// countdown and not under ceasefire.
        /// </summary>
        public static bool Live => MatchState.Active
                                   && MatchState.Phase == Phase.Round
                                   && !MatchState.IsBossStage
                                   && !MatchState.DuelCountdown
                                   && !Ceasefire.On;

        // What a bullet is worth when two meet: its damage, plus a burst it is holding.
        public static float Weight(Projectile p, BulletTag tag)
        {
            // Negative damage counts as zero weight.
            var w = p.baseData != null ? Mathf.Max(0f, p.baseData.damage) : 0f;
            var ex = p.GetComponent<ExplosiveModifier>();
            if (ex != null && ex.doExplosion)
            {
                // Tagged explosive rounds take their blast from the gun build.
                if (tag != null && tag.Explosive && tag.F != null)
                    w += Mathf.Max(8f, w) * GunBuild.For(tag.F).ExplodePower;
                else if (ex.explosionData != null && ex.explosionData.doDamage)
                    w += Mathf.Max(0f, ex.explosionData.damage);
            }
            // Example: a tagged explosive bullet with damage 5 and ExplodePower 0.5 weighs 5 +
            // max(8, 5) * 0.5 = 9.
            return w;
        }

        // Run only while a round is live; releasing the beams when the gate calls time
        // is what hands a clamped stroke back to the driver the instant the round ends.
        public static void Tick()
        {
            if (!Live)
            {
                // Clearing ClampUntil lets every beam run at full length again once the round is
                // no longer live.
                ReleaseRays();
                return;
            }

            var all = StaticReferenceManager.AllProjectiles;
            _players.Clear();
            foreach (var f in MatchState.Fighters)
                if (f.HasBody && !f.Dead) _players.Add(f.Center);

            CollectRays();
            // Nothing can collide with fewer than two projectiles and no beams.
            if (all.Count < 2 && _rays.Count == 0) return;

            // Bullets and beam crossings within 3 units of a living player are exempt from
            // clashing.
            const float clear2 = 3f * 3f;
            _b.Clear();
            // Each cell list goes back to the pool emptied, so a list popped later holds no stale
            // indices.
            foreach (var c in _cells.Values) { c.Clear(); _pool.Push(c); }
            _cells.Clear();

            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                // Only player-owned projectiles that still deal damage take part.
                if (!p || !(p.Owner is PlayerController) || p.baseData == null || p.baseData.damage <= 0f)
                    continue;
                var tag = p.GetComponent<BulletTag>();
                // Bullets without a fighter tag, satellites, unblockable shots, beam projectiles
                // and black holes are never clashed.
                if (tag == null || tag.F == null || tag.Satellite || tag.Unblockable
                    || p.GetComponent<BeamController>() != null || p.GetComponent<BlackHoleDoer>() != null)
                    continue;

                var pos = p.specRigidbody != null ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position;
                // Bullets still close to any player are left alone.
                if (NearPlayer(pos, clear2)) continue;
                var dir = p.Direction;
                if (dir.sqrMagnitude < 0.0001f) continue;

                var ex = p.GetComponent<ExplosiveModifier>();
                int idx = _b.Count;
                _b.Add(new B { P = p, Tag = tag, F = tag.F, Pos = pos, Dir = dir.normalized,
                               W = Weight(p, tag), Boom = ex != null && ex.doExplosion });
                // The key uses the floored position, so a bullet at (2.7, -0.3) lands in cell (2,
                // -1).
                long key = Key(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
                if (!_cells.TryGetValue(key, out var list))
                {
                    list = _pool.Count > 0 ? _pool.Pop() : new List<int>();
                    _cells[key] = list;
                }
                list.Add(idx);
            }

            // All bullet pairs are settled before any beam pass runs, so beams only see bullets
            // that survived.
            if (_b.Count >= 2) BulletsVsBullets();

            if (_rays.Count > 0)
            {
                BeamsVsBeams(clear2);
                BeamsIntoKnot();
                if (_b.Count > 0) BulletsVsBeams(clear2);
                HoldRays();
            }
        }

        static bool NearPlayer(Vector2 pos, float clear2)
        {
            for (int k = 0; k < _players.Count; k++)
                if ((_players[k] - pos).sqrMagnitude < clear2) return true;
            return false;
        }

        // ---- bullets --------------------------------------------------

        static void BulletsVsBullets()
        {
            // The contact distance of 0.55 is under one cell, so the 3x3 block of neighbouring
            // cells holds every possible partner.
            const float reach2 = 0.55f * 0.55f;
            for (int i = 0; i < _b.Count; i++)
            {
                if (_b[i].Gone) continue;
                int cx = Mathf.FloorToInt(_b[i].Pos.x), cy = Mathf.FloorToInt(_b[i].Pos.y);
                for (int ox = -1; ox <= 1 && !_b[i].Gone; ox++)
                for (int oy = -1; oy <= 1 && !_b[i].Gone; oy++)
                {
                    if (!_cells.TryGetValue(Key(cx + ox, cy + oy), out var list)) continue;
                    for (int q = 0; q < list.Count; q++)
                    {
                        int j = list[q];
                        // Requiring j > i tests each pair once, and bullets from the same fighter
                        // never clash.
                        if (j <= i || _b[j].Gone || _b[j].F == _b[i].F) continue;
                        if ((_b[j].Pos - _b[i].Pos).sqrMagnitude > reach2) continue;
                        // Roughly head-on.
                        if (Vector2.Dot(_b[i].Dir, _b[j].Dir) > -0.707f) continue;
                        Resolve(i, j);
                        // Once bullet i is gone, the cell scan stops, and the loop conditions
                        // above end the neighbour scan as well.
                        if (_b[i].Gone) break;
                    }
                }
            }
        }

        /// <summary>
        /// Casting y to uint keeps it in the low 32 bits without sign extension, so negative
        /// coordinates such as (-1, -1) still give distinct keys.
        /// </summary>
        static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

        // Order-independent key for a pair of fighters.
        static long PairKey(Fighter a, Fighter b) =>
            a.Slot < b.Slot ? ((long)a.Slot << 8) | (uint)b.Slot : ((long)b.Slot << 8) | (uint)a.Slot;

        static void Resolve(int i, int j)
        {
            // The elements are struct copies, so the results are written back to _b below.
            var a = _b[i]; var b = _b[j];
            var at = (a.Pos + b.Pos) * 0.5f;

            // The heavier bullet loses the lighter one's weight and survives, and equal weights
            // destroy both. Example: weights 10 and 4 leave the first bullet at 6 and remove the
            // second.
            if (a.W > b.W) { Spend(ref a, b.W); Kill(ref b); }
            else if (b.W > a.W) { Spend(ref b, a.W); Kill(ref a); }
            else { Kill(ref a); Kill(ref b); }

            _b[i] = a; _b[j] = b;
            Clashes++;
            Particles.Burst(at, Color.Lerp(a.F.Color, b.F.Color, 0.5f) * 0.5f + new Color(0.5f, 0.45f, 0.3f, 0.5f), 5, 4f, 0.22f, 0.1f);
            // The Knot is told about the crossing at the midpoint of the two bullets.
            Knot.OnClash(a.F, b.F, at);
        }

        // The surviving bullet carries on weakened by what it cancelled; too little
        // left and it goes too.
        static void Spend(ref B s, float lost)
        {
            float after = s.W - lost;
            // The ratio scales the real damage down by the same fraction as the weight. Example:
            // 10 minus 4 gives a ratio of 0.6. A near-zero weight gives 0.
            float ratio = s.W > 0.001f ? Mathf.Clamp01(after / s.W) : 0f;
            s.W = after;
            s.P.baseData.damage *= ratio;
            if (s.Boom)
            {
                var ex = s.P.GetComponent<ExplosiveModifier>();
                if (ex != null && ex.explosionData != null) ex.explosionData.damage *= ratio;
            }
            // A survivor left with under 0.5 weight is destroyed as well.
            if (s.W < 0.5f) Kill(ref s);
        }

        static void Kill(ref B b)
        {
            // Kill runs at most once per bullet, even when several passes hit it in one frame.
            if (b.Gone) return;
            b.Gone = true;
            // Any exception from DieInAir is ignored, and the bullet still counts as gone.
            try { b.P.DieInAir(!b.Boom, false, false, true); }
            catch { }
        }

        // ---- beams ----------------------------------------------------

        static void CollectRays()
        {
            _rays.Clear();
            var refs = BeamTag.All;
            // The list is walked backwards so that removing null entries does not skip the next
            // element.
            for (int i = refs.Count - 1; i >= 0; i--)
            {
                var t = refs[i];
                if (t == null) { refs.RemoveAt(i); continue; }
                if (t.F == null || !t.F.HasBody || !t.F.CanFight || t.Beam == null || !t.Firing) continue;
                var dir = t.Beam.Direction;
                if (dir.sqrMagnitude < 0.0001f) continue;
                dir.Normalize();
                var bc = t.Beam as BasicBeamController;
                // Beams that are not BasicBeamControllers get length 0 and are dropped by the
                // check below.
                float len = bc != null ? bc.ApproximateDistance : 0f;
                if (len < 0.5f) continue;
                // While clamped, a stroke is measured at no less than its free reach.
                if (Time.time < t.ClampUntil) len = Mathf.Max(len, t.FreeReach);
                var origin = t.Beam.Origin;
                // Hold starts at -1, and the beam passes below may lower it.
                _rays.Add(new Ray { T = t, F = t.F, A = origin, B = origin + dir * len,
                                    Dir = dir, Len = len, Half = t.Width, Hold = -1f });
            }
        }

        // A bullet heading into an opposing stroke burns up in it.
        static void BulletsVsBeams(float clear2)
        {
            bool knotUp = Knot.Active;
            var knotHub = knotUp ? Knot.Pos : Vector2.zero;
            const float knotClear2 = 1.3f * 1.3f;

            float now = Time.time;
            for (int i = 0; i < _rays.Count; i++)
            {
                var r = _rays[i];
                // A beam clamped this frame only burns bullets up to its stopping point.
                float reach = r.Hold >= 0f ? r.Hold : r.Len;
                for (int j = 0; j < _b.Count; j++)
                {
                    var b = _b[j];
                    if (b.Gone || b.F == r.F) continue;
                    if (Vector2.Dot(b.Dir, r.Dir) > -0.707f) continue;
                    // Bullets within 1.3 units of the Knot hub are left to the Knot.
                    if (knotUp && (b.Pos - knotHub).sqrMagnitude < knotClear2) continue;

                    // along is the distance from the origin along the beam. Because Dir is a unit
                    // vector, the cross product below is the bullet's sideways distance from the
                    // beam line.
                    float along = Vector2.Dot(b.Pos - r.A, r.Dir);
                    if (along < 0f || along > reach) continue;
                    if (Mathf.Abs(Cross(r.Dir, b.Pos - r.A)) > r.Half + 0.55f) continue;

                    Kill(ref b);
                    _b[j] = b;
                    BeamBurns++;
                    if (UnityEngine.Random.value < 0.5f)
                        Particles.Burst(b.Pos, new Color(1f, 0.85f, 0.45f), 3, 3f, 0.18f, 0.07f, Particles.Shape.Spark);
                    Contact(r.F, b.F, b.Pos, now);
                }
            }
        }

        // Opposing strokes that cross away from the players stop short at the crossing.
        static void BeamsVsBeams(float clear2)
        {
            float now = Time.time;
            for (int i = 0; i < _rays.Count; i++)
                for (int j = i + 1; j < _rays.Count; j++)
                {
                    var a = _rays[i]; var b = _rays[j];
                    if (a.F == b.F) continue;
                    if (Vector2.Dot(a.Dir, b.Dir) > -0.707f) continue;
                    if (!Meet(a, b, out float ta, out float tb, out var at)) continue;
                    // Crossings close to a player do not stop either beam.
                    if (NearPlayer(at, clear2)) continue;

                    // A beam crossed by several opponents stops at the nearest crossing.
                    a.Hold = a.Hold < 0f ? ta : Mathf.Min(a.Hold, ta);
                    b.Hold = b.Hold < 0f ? tb : Mathf.Min(b.Hold, tb);
                    _rays[i] = a; _rays[j] = b;

                    if (UnityEngine.Random.value < 0.6f)
                        Particles.Burst(at, Color.Lerp(a.F.Color, b.F.Color, 0.5f) * 0.5f + new Color(0.5f, 0.45f, 0.3f, 0.5f), 3, 5f, 0.2f, 0.1f);
                    // While the Knot is up, beam crossings are not reported as new contacts.
                    if (!Knot.Active) Contact(a.F, b.F, at, now);
                }
        }

        // Midpoint of the two beams' closest stretch. Parallel beams further apart than
        // the sum of their widths plus a margin are left alone.
        static bool Meet(Ray a, Ray b, out float ta, out float tb, out Vector2 at)
        {
            ta = tb = 0f; at = Vector2.zero;
            var aw = b.A - a.A;
            // For unit vectors den is the sine of the angle between them. At 0.05 or below the
            // beams are treated as parallel.
            float den = Cross(a.Dir, b.Dir);
            if (Mathf.Abs(den) > 0.05f)
            {
                // These are the intersection distances. Example: a from (0,0) along (1,0) and b
                // from (4,-2) along (-0.8,0.6) give ta = 1.33 and tb = 3.33, meeting at (1.33, 0).
                ta = Cross(aw, b.Dir) / den;
                tb = Cross(aw, a.Dir) / den;
            }
            else
            {
                // Nearly parallel: they meet halfway between their origins.
                if (Mathf.Abs(Cross(a.Dir, aw)) > a.Half + b.Half + 0.2f) return false;
                float along = Vector2.Dot(aw, a.Dir);
                // Example: a from (0,0) along (1,0) and b from (4,0.1) along (-1,0) give along = 4
                // and ta = tb = 2, so at = (2, 0.05).
                ta = along * 0.5f; tb = along * 0.5f;
            }
            // The meeting point must lie within both beams' lengths, in front of both origins.
            if (ta < 0f || tb < 0f || ta > a.Len || tb > b.Len) return false;
            at = (a.A + a.Dir * ta + b.A + b.Dir * tb) * 0.5f;
            return true;
        }

        // A stroke running into the Knot stops short of it and feeds it damage every
        // tenth of a second.
        static void BeamsIntoKnot()
        {
            if (!Knot.Active) return;
            var hub = Knot.Pos;
            // One timestamp gates feeding for every beam, so the Knot takes damage at most every
            // 0.1 s.
            bool feed = Time.time >= _nextBeamFeed;
            if (feed) _nextBeamFeed = Time.time + 0.1f;

            for (int i = 0; i < _rays.Count; i++)
            {
                var r = _rays[i];
                float along = Vector2.Dot(hub - r.A, r.Dir);
                // A beam counts if the hub lies ahead of it within its length plus 0.9, and no
                // more than 0.9 plus Half to the side.
                if (along < 0f || along > r.Len + 0.9f) continue;
                if (Mathf.Abs(Cross(r.Dir, hub - r.A)) > 0.9f + r.Half) continue;
                // The beam stops 0.45 short of the hub and never below 0.5. Example: a hub 5 units
                // along gives a cut of 4.55.
                float cut = Mathf.Max(0.5f, along - 0.45f);
                r.Hold = r.Hold < 0f ? cut : Mathf.Min(r.Hold, cut);
                _rays[i] = r;
                // Dps times 0.1 is the damage for one 0.1 s feed window.
                if (feed) Knot.FeedBeam(r.F, r.T.Dps * 0.1f);
            }
        }

        // A clamp lasts only a moment past the frame; contacts renew it each frame.
        static void HoldRays()
        {
            // Beams with no contact this frame are not refreshed, so their clamp lapses within
            // 0.12 s.
            float until = Time.time + 0.12f;
            for (int i = 0; i < _rays.Count; i++)
            {
                var r = _rays[i];
                if (r.Hold < 0f) continue;
                // The clamp length is never set below 0.5.
                r.T.ClampLen = Mathf.Max(0.5f, r.Hold);
                r.T.ClampUntil = until;
            }
        }

        static void ReleaseRays()
        {
            foreach (var t in BeamTag.All)
                if (t != null) t.ClampUntil = 0f;
        }

        // ---- shared ---------------------------------------------------

        // One encounter counts once: repeated contact between the same pair within a
        // short window is ignored.
        static void Contact(Fighter a, Fighter b, Vector2 at, float now)
        {
            if (a == null || b == null || a == b) return;
            long key = PairKey(a, b);
            // A pair touching again within 0.15 s of its last contact is ignored.
            if (_contactAt.TryGetValue(key, out float last) && now - last < 0.15f) return;
            _contactAt[key] = now;
            // Clashes counts both bullet resolutions and these deduplicated beam contacts.
            Clashes++;
            Knot.OnClash(a, b, at);
        }

        /// <summary>
        /// Gives the z component of the 2D cross product: positive when b lies counter-clockwise of
        /// a.
        /// </summary>
        static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    }
}
