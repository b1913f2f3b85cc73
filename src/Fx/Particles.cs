/*
 * Draws short-lived pixel particles through one hidden component that static calls create on
 * demand and keep across scene loads. Burst, One and Pic add simulated particles to a capped list,
 * while Frame adds draw-once particles to a second list. Each LateUpdate ages and moves the
 * simulated particles and removes expired ones. It then pairs every remaining particle, simulated
 * ones first, with a pooled SpriteRenderer by index and hides the unused renderers. Shape sprites
 * are built on first use and cached in a static array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Pixel particle engine: pooled sprite renderers with cached shape sprites.
    /// </summary>
    public sealed class Particles : MonoBehaviour
    {
        /// <summary>
        /// Eleven values, matching the size of the sprite cache.
        /// </summary>
        public enum Shape : byte { Dot, Block, Spark, Ember, Note, Star, Puff, Custom, Ring, Slash, TextFragment }

        private struct P
        {
            public Vector2 Pos, Vel;
            public float Age, Life, Size, Gravity, Drag, Spin, Angle, Z;
            public Color Col;
            public bool Fade, Shrink;
            public Shape Shape;
            public Sprite Spr;
            public bool Flip;
        }

        private static Particles _inst;
        /// <summary>
        /// One slot per Shape value, indexed by the enum's number; being static, the cache outlives
        /// any single instance.
        /// </summary>
        private static readonly Sprite[] _shapeSprites = new Sprite[11];
        /// <summary>
        /// Simulated particles, kept until Age reaches Life.
        /// </summary>
        private readonly List<P> _live = new List<P>();
        /// <summary>
        /// Draw-once particles, emptied at the end of each LateUpdateInner.
        /// </summary>
        private readonly List<P> _frame = new List<P>();
        /// <summary>
        /// Grows to the largest particle count seen and never shrinks; renderers beyond the current
        /// count are disabled.
        /// </summary>
        private readonly List<SpriteRenderer> _pool = new List<SpriteRenderer>();
        /// <summary>
        /// Ring position used for overwriting when _live is full.
        /// </summary>
        private int _evict;
        private const int Max = 1200;
        /// <summary>
        /// True once live and frame particles together exceed 720, well below the 1200 cap.
        /// </summary>
        public static bool Busy => _inst != null && (_inst._live.Count + _inst._frame.Count) > 720;

        private static Particles Inst
        {
            get
            {
                // Unity's null check also catches a destroyed instance, so a new object is created
                // after destruction.
                if (_inst == null)
                {
                    GameObject go = new GameObject("GR_Particles");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _inst = go.AddComponent<Particles>();
                }
                return _inst;
            }
        }

        /// <summary>Long-lived particle; when the list is full, slots are overwritten in turn.</summary>
        private void Add(P p)
        {
            // When the list is full, _evict advances before writing, so from 0 the first overwrite
            // lands on slot 1. Removals swap entries around, so the slot replaced is not strictly
            // the oldest.
            if (_live.Count < Max) { _live.Add(p); }
            else { _evict = (_evict + 1) % _live.Count; _live[_evict] = p; }
        }

        /// <summary>One-frame particle: drawn on the next LateUpdate, then the list is cleared.
        /// With a sprite it renders as shape Custom, tinted by col.</summary>
        public static void Frame(Vector2 pos, Color col, float size, Shape shape = Shape.Dot, Sprite spr = null, float angle = 0f, float zOffset = -1.6f, bool flip = false)
        {
            Particles i = Inst;
            // Once 400 are queued for this frame, further calls are dropped.
            if (i._frame.Count < 400)
            {
                i._frame.Add(new P
                {
                    Pos = pos, Life = 1f, Size = size, Col = col,
                    Shape = spr != null ? Shape.Custom : shape,
                    Spr = spr, Z = zOffset, Angle = angle, Flip = flip,
                });
            }
        }

        public static void Clear()
        {
            // Does nothing when no instance exists, rather than creating one.
            if (_inst != null) { _inst._live.Clear(); _inst._frame.Clear(); }
        }

        public static void Burst(Vector2 pos, Color col, int count, float speed, float life, float size, Shape shape = Shape.Block,
            Vector2 dir = default, float spread = 360f, float gravity = 0f, float drag = 2f, bool shrink = true, float zOffset = -1.5f)
        {
            Particles i = Inst;
            // A zero dir gives a base angle of 0, along +x; with the default spread of 360 the
            // direction is uniform anyway.
            float baseA = dir.sqrMagnitude > 0.0001f ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg : 0f;
            for (int n = 0; n < count; n++)
            {
                // Each angle lies within half the spread on either side of the base: a spread of
                // 60 gives ±30 degrees.
                float a = (baseA + UnityEngine.Random.Range(-spread / 2f, spread / 2f)) * Mathf.Deg2Rad;
                // Speed, life and size vary per particle; speed ranges from 45% to 110% of the
                // given value.
                float s = speed * UnityEngine.Random.Range(0.45f, 1.1f);
                i.Add(new P
                {
                    Pos = pos,
                    Vel = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s,
                    Life = life * UnityEngine.Random.Range(0.7f, 1.2f),
                    Size = size * UnityEngine.Random.Range(0.7f, 1.2f),
                    Gravity = gravity, Drag = drag,
                    Spin = UnityEngine.Random.Range(-400f, 400f),
                    Angle = UnityEngine.Random.Range(0f, 360f),
                    Col = col, Fade = true, Shrink = shrink, Shape = shape, Z = zOffset,
                });
            }
        }

        /// <summary>One particle with explicit velocity (no random spread).</summary>
        public static void One(Vector2 pos, Vector2 vel, Color col, float life, float size,
            Shape shape = Shape.Dot, float gravity = 0f, float drag = 0f, float zOffset = -1.5f)
        {
            // Spin stays zero, so the random starting angle holds for the particle's whole life.
            Inst.Add(new P
            {
                Pos = pos, Vel = vel, Life = life, Size = size, Gravity = gravity, Drag = drag,
                Col = col, Fade = true, Shrink = true, Shape = shape, Z = zOffset,
                Angle = UnityEngine.Random.Range(0f, 360f),
            });
        }

        /// <summary>One long-lived sprite particle that neither fades nor shrinks.</summary>
        public static void Pic(Vector2 pos, Sprite spr, Color col, float life, float size, float angle,
            float zOffset = -1.6f)
        {
            // Null sprites are ignored; with zero velocity the picture stays in place until its
            // life runs out.
            if (spr == null) { return; }
            Inst.Add(new P
            {
                Pos = pos, Life = life, Size = size, Col = col,
                Fade = false, Shrink = false, Shape = Shape.Custom,
                Spr = spr, Z = zOffset, Angle = angle,
            });
        }

        /// <summary>Flickering line of spark particles between two world points.</summary>
        public static void Lightning(Vector2 a, Vector2 b, Color col)
        {
            // Gives about five points per world unit, clamped to 4..40 steps: a distance of 3
            // gives 15 steps and 16 points.
            int steps = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(a, b) * 5f), 4, 40);
            Vector2 perp = new Vector2(-(b - a).y, (b - a).x).normalized;
            for (int k = 0; k <= steps; k++)
            {
                float t = (float)k / steps;
                // Endpoints are not jittered, so the line meets a and b exactly; inner points
                // shift up to 0.25 along the perpendicular.
                float jitter = (k == 0 || k == steps) ? 0f : Random.Range(-0.25f, 0.25f);
                One(Vector2.Lerp(a, b, t) + perp * jitter, Vector2.zero, col, 0.16f, 0.13f, Shape.Block);
                // About one point in four also throws a white spark in a random direction.
                if (Random.value < 0.25f)
                {
                    One(Vector2.Lerp(a, b, t) + perp * jitter, Random.insideUnitCircle * 2f, Color.white, 0.2f, 0.08f, Shape.Spark);
                }
            }
        }

        private Sprite SpriteFor(Shape s)
        {
            int i = (int)s;
            // Indices beyond the cache are rebuilt on every call instead of being stored.
            if (i < _shapeSprites.Length && _shapeSprites[i] != null) { return _shapeSprites[i]; }
            Sprite spr = MakeSprite(s);
            if (i < _shapeSprites.Length) { _shapeSprites[i] = spr; }
            return spr;
        }

        private static Sprite MakeSprite(Shape s)
        {
            switch (s)
            {
            case Shape.Dot: return PixelArt.Dot(8, 0.35f);
            case Shape.Ember: return PixelArt.Dot(6, 0.7f);
            case Shape.Spark: return PixelArt.Block(2);
            case Shape.Note:
                return PixelArt.Sprite("p_note",
                    new[] { "..##", "..#.", "..#.", "###.", "###." },
                    PixelArt.Pal('#', Color.white), new Vector2(0.5f, 0.5f), 20f);
            case Shape.Star:
                return PixelArt.Sprite("p_star",
                    new[] { "..#..", "..#..", "#####", "..#..", "..#.." },
                    PixelArt.Pal('#', Color.white), new Vector2(0.5f, 0.5f), 20f);
            case Shape.Puff: return PixelArt.Dot(10, 0.2f);
            case Shape.Ring:
                return PixelArt.Sprite("p_ring",
                    new[] { ".###.", "#...#", "#...#", "#...#", ".###." },
                    PixelArt.Pal('#', Color.white), new Vector2(0.5f, 0.5f), 20f);
            case Shape.Slash:
                return PixelArt.Sprite("p_slash",
                    new[] { "....#", "...#.", "..#..", ".#...", "#...." },
                    PixelArt.Pal('#', Color.white), new Vector2(0.5f, 0.5f), 20f);
            case Shape.TextFragment:
                return PixelArt.Sprite("p_text",
                    new[] { "#.##", "#..#", "##.#" },
                    PixelArt.Pal('#', Color.white), new Vector2(0.5f, 0.5f), 20f);
            // Block, and Custom without a sprite, get the four-pixel block.
            default: return PixelArt.Block(4);
            }
        }

        private void LateUpdate()
        {
            // Times the update with Prof under the label "Particles.Late".
            long pt = Prof.T;
            LateUpdateInner();
            Prof.Add("Particles.Late", pt);
        }

        private void LateUpdateInner()
        {
            float dt = Time.deltaTime;
            int total = _live.Count + _frame.Count;
            // The pool grows before expired particles are removed, so it covers the count at the
            // start of the frame.
            while (_pool.Count < total)
            {
                SpriteRenderer sr = new GameObject("p") { transform = { parent = transform } }.AddComponent<SpriteRenderer>();
                sr.sharedMaterial = PixelArt.Mat;
                _pool.Add(sr);
            }
            // Walking backwards lets an expired entry be replaced by the last one, which was
            // already updated this pass, and removed in constant time; the order of _live is not
            // kept.
            for (int n = _live.Count - 1; n >= 0; n--)
            {
                P p = _live[n];
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    int last = _live.Count - 1;
                    _live[n] = _live[last];
                    _live.RemoveAt(last);
                    continue;
                }
                p.Vel += Vector2.down * p.Gravity * dt;
                // Drag scales velocity by 1 - Drag * dt each frame, floored at zero: Drag=2 at
                // dt=0.016 keeps 96.8%.
                p.Vel *= Mathf.Max(0f, 1f - p.Drag * dt);
                p.Pos += p.Vel * dt;
                p.Angle += p.Spin * dt;
                _live[n] = p;
            }
            // Removals can leave _evict past the end, so it is reset to keep the next overwrite in
            // range.
            if (_evict >= _live.Count) { _evict = 0; }
            int liveCount = _live.Count;
            total = liveCount + _frame.Count;
            for (int i = 0; i < _pool.Count; i++)
            {
                SpriteRenderer sr = _pool[i];
                if (i >= total)
                {
                    if (sr.enabled) { sr.enabled = false; }
                    continue;
                }
                // Renderer i shows live particle i, or frame particle i - liveCount once the live
                // ones are used up.
                P p = i < liveCount ? _live[i] : _frame[i - liveCount];
                // Frame particles use t=0, so they draw at full alpha and full size.
                float t = i < liveCount ? p.Age / p.Life : 0f;
                sr.enabled = true;
                sr.sprite = p.Spr != null ? p.Spr : SpriteFor(p.Shape);
                Color c = p.Col;
                // Alpha falls as 1 - t², keeping 75% at half life.
                if (p.Fade) { c.a *= 1f - t * t; }
                sr.color = c;
                sr.flipX = p.Flip;
                // Shrinking ends at 30% of the starting size.
                float curSize = p.Size * (p.Shrink ? 1f - t * 0.7f : 1f);
                float tw = sr.sprite.rect.width / PixelArt.Ppu;
                // Size is a width in world units: the sprite's world width is its pixel width
                // divided by PixelArt.Ppu, and scale is size over that width, with the divisor
                // held at 0.01 or more.
                float scale = curSize / Mathf.Max(0.01f, tw);
                sr.transform.localScale = new Vector3(scale, scale, 1f);
                // z is y plus Z, so particles lower on screen get smaller z values.
                sr.transform.position = new Vector3(p.Pos.x, p.Pos.y, p.Pos.y + p.Z);
                // Dots and notes are always drawn upright; other shapes use their angle.
                sr.transform.rotation = Quaternion.Euler(0f, 0f,
                    p.Shape == Shape.Dot || p.Shape == Shape.Note ? 0f : p.Angle);
            }
            // Clearing here makes each Frame call draw exactly once.
            _frame.Clear();
        }
    }
}
