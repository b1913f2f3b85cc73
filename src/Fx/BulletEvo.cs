using System;
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Shop;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Running cards appear on the bullets. The look is forged per
    /// (bullet look, gun, build, flags) and kept. Each bullet gets three
    /// drawn copies: a skin, a frame, and a front layer for whatever the
    /// cards want said on top of it.
    ///
    /// Each layer has two frames that take turns, which makes the bullet
    /// shimmer.
    /// </summary>
    public static class BulletEvo
    {
        /// <summary>Two frames is the whole cost: one is not a shimmer.</summary>
        internal sealed class Art
        {
            public UnityEngine.Sprite[] Skin = new UnityEngine.Sprite[2];
            public UnityEngine.Sprite[] Frame = new UnityEngine.Sprite[2];
            public UnityEngine.Sprite[] Front = new UnityEngine.Sprite[2];
            public int Stage;
        }

        /// <summary>
        /// The gun and the build are in it because the forged look depends
        /// on both.
        /// </summary>
        private struct Key : IEquatable<Key>
        {
            public int Serial, Gun, Flags;
            public BulletLooks.Look Look;
            public bool Equals(Key o) { return Serial == o.Serial && Gun == o.Gun && Flags == o.Flags && Look == o.Look; }
            public override bool Equals(object o) { return o is Key && Equals((Key)o); }
            /// <summary>
            /// Constant multipliers spread the three ints before the look's hash is folded in.
            /// </summary>
            public override int GetHashCode() { return (((Serial * 397 ^ Gun) * 397 ^ Flags) * 397) ^ (Look != null ? Look.GetHashCode() : 0); }
        }

        private static readonly Dictionary<Key, Art> _art = new Dictionary<Key, Art>();
        /// <summary>
        /// Textures are tracked apart from the sprites so Clear can destroy both.
        /// </summary>
        private static readonly List<Texture2D> _textures = new List<Texture2D>();

        // ===== the copies =====
        // A bullet in the air gets three drawn copies of itself, pooled and
        // stepped with it.

        private static GameObject _poolRoot;
        private static readonly Stack<Rig> _pool = new Stack<Rig>();
        /// <summary>
        /// Rigs currently handed out; capped by MaxActive.
        /// </summary>
        private static int _active;

        /// <summary>Hard ceiling on cached looks.</summary>
        public const int MaxArt = 800;

        /// <summary>Ceiling on bullets wearing their copies at once.</summary>
        public const int MaxActive = 320;


        /// <summary>Three drawn copies of a running bullet.</summary>
        public sealed class Rig
        {
            public GameObject Root;
            public SpriteRenderer Skin, Frame, Front;

            internal Art A;
            internal bool InUse;
            internal int Shown = -1;
        }

        /// <summary>
        /// The armed build's look on this bullet, or nothing. Nothing is
        /// always a safe answer: the bullet then keeps the game's look.
        /// </summary>
        public static Rig Attach(BulletTag tag, Projectile p)
        {
            // Shard bullets never get copies.
            if (tag == null || p == null || tag.F == null || tag.B == null || tag.Shard) return null;

            var look = BulletLooks.Of(p);
            if (look == null || look.Px == null) return null; // nothing to draw over

            var f = tag.F;
            var b = tag.B;
            // With no body the key's gun is -1 and Forge uses the default theme.
            var gun = f.HasBody ? f.Pc.CurrentGun : null;

            // Pierce and bounce change the look, so they are part of the key.
            bool pierce = PowerCurve.Pierce(f) > 0;
            bool bounce = PowerCurve.Bounces(f) > 0;

            var key = new Key
            {
                Serial = b.Serial,
                Gun    = gun ? gun.PickupObjectId : -1,
                Look   = look,
                Flags  = (tag.Crit ? 1 : 0) | (tag.Explosive ? 2 : 0) | (tag.Stun ? 4 : 0) | (tag.Singularity ? 8 : 0)
                       | (tag.Boosted ? 16 : 0) | (pierce ? 32 : 0) | (bounce ? 64 : 0),
            };

            Art a;
            if (!_art.TryGetValue(key, out a))
            {
                // The cache never evicts: once it is full, answering nothing
                // is the whole throttle.
                if (_art.Count >= MaxArt) return null;
                // The count suffix keeps names apart when two keys share a hash, e.g. "12345_7".
                a = Forge(f, b, gun, look, tag, pierce, bounce, key.GetHashCode() + "_" + _art.Count);
                // A look that forged nothing is cached too, so it is not forged again for every
                // bullet.
                _art[key] = a;
            }

            if (a == null) return null;
            // Only frame 0 decides: a layer drawn only in frame 1 counts as nothing.
            bool any = a.Skin[0] != null || a.Frame[0] != null || a.Front[0] != null;
            if (!any || _active >= MaxActive) return null; // every copy failed, or the ceiling is full: the bullet keeps the engine's draws

            Rig r = _pool.Count > 0 ? _pool.Pop() : null;
            // A pooled rig whose root was destroyed is dropped and replaced.
            if (r == null || r.Root == null) r = NewRig();

            r.A = a;
            r.Shown = -1;
            r.InUse = true;
            _active++;

            // Null sprites and Shown = -1 make the first Follow assign every layer.
            r.Skin.sprite = null;
            r.Frame.sprite = null;
            r.Front.sprite = null;
            r.Root.SetActive(true);
            // Place skips disabled renderers, so a layer needs frame 0 to show at all.
            r.Skin.enabled  = a.Skin[0]  != null;
            r.Frame.enabled = a.Frame[0] != null;
            r.Front.enabled = a.Front[0] != null;
            return r;
        }

        public static void Release(Rig rig)
        {
            if (rig == null || !rig.InUse) return;
            rig.InUse = false;
            rig.A = null;
            // Clamped so the count never goes below zero.
            _active = Mathf.Max(0, _active - 1);
            // A rig whose root is gone is not pooled again.
            if (rig.Root == null) return;
            rig.Root.SetActive(false);
            _pool.Push(rig);
        }


        private static Rig NewRig()
        {
            if (_poolRoot == null)
            {
                _poolRoot = new GameObject("GR_BulletEvoPool");
                // The pool survives scene loads, so pooled rigs stay usable across them.
                UnityEngine.Object.DontDestroyOnLoad(_poolRoot);
            }
            var r = new Rig{ Root = new GameObject("GR_BulletEvo") };
            r.Root.transform.parent = _poolRoot.transform;
            r.Skin  = Renderer(r.Root, "skin");
            r.Frame = Renderer(r.Root, "frame");
            r.Front = Renderer(r.Root, "front");
            return r;
        }

        private static SpriteRenderer Renderer(GameObject root, string name)
        {
            var go = new GameObject(name);
            go.transform.parent = root.transform;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sharedMaterial = PixelArt.Mat;
            return sr;
        }

        /// <summary>
        /// Places the drawn copies on the bullet for this frame. Must run
        /// after the engine's own sprite update for the frame (the caller
        /// arranges that) so the bullet to follow is the one about to be drawn.
        /// </summary>
        public static void Follow(Rig rig, Projectile p, tk2dBaseSprite spr, float now)
        {
            if (rig == null || !rig.InUse || rig.Root == null || rig.A == null || p == null) return;

            // The game's own spin set the sprite's angle this frame: follow it.
            var c    = spr ? spr.WorldCenter : (p.specRigidbody ? p.specRigidbody.UnitCenter : (Vector2)p.transform.position);
            float z  = spr ? spr.transform.position.z : p.transform.position.z;
            float ang = spr ? spr.transform.eulerAngles.z : p.transform.eulerAngles.z;
            var vel  = p.specRigidbody ? p.specRigidbody.Velocity : Vector2.zero;
            // Below speed 0.1 (squared 0.01) the heading falls back to the sprite's angle.
            float heading = vel.sqrMagnitude > 0.01f ? vel.ToAngle() : ang;
            // Absolute value so a flipped sprite does not mirror the copies; floored at 0.05 so
            // they never vanish.
            float sc = spr ? Mathf.Max(0.05f, Mathf.Abs(spr.scale.x)) : 1f;

            // Frame flips every 0.1 s: now = 1.23 gives 12, so frame 0.
            int fr = (int)(now * 10f) & 1;
            // Sprites are only reassigned when the frame changes.
            bool swap = fr != rig.Shown;
            rig.Shown = fr;

            // Skin turns with the sprite's spin; frame and front face the direction of travel.
            // Depths: front -0.02, skin +0.02, frame +0.03.
            Place(rig.Skin,  rig.A.Skin,  fr, swap, c, z + 0.02f, ang, sc);
            Place(rig.Frame, rig.A.Frame, fr, swap, c, z + 0.03f, heading, sc);
            Place(rig.Front, rig.A.Front, fr, swap, c, z - 0.02f, heading, sc);
        }

        private static void Place(SpriteRenderer r, Sprite[] s, int fr, bool swap, Vector2 c, float z, float turn, float sc)
        {
            if (r == null || !r.enabled) return;
            if (swap || r.sprite == null) r.sprite = s[fr] != null ? s[fr] : s[0];
            // One frame may be empty; the other still shows its drawing,
            // which beats a gap in the shimmer.
            var t = r.transform;
            t.position = new Vector3(c.x, c.y, z);
            t.rotation = Quaternion.Euler(0f, 0f, turn);
            t.localScale = new Vector3(sc, sc, 1f);
        }

        /// <summary>
        /// Forge one build's look: two frames of each of the three layers,
        /// against what the bullet already carries.
        /// </summary>
        private static Art Forge(Fighter f, GunBuild b, Gun gun, BulletLooks.Look look,
            BulletTag tag, bool pierce, bool bounce, string key)
        {
            Hang.At = "BulletEvo.Forge";
            var a = new Art();
            try
            {
                var th = gun != null ? GunStyles.For(gun).St.Theme : default(PartForge.Theme);
                // Both frames share seed and theme; only Frame differs between them.
                for (int fr = 0; fr < 2; fr++)
                {
                    var spec = new PartForge.BulletSpec
                    {
                        Px = look.Px, W = look.W, H = look.H, Theme = th, Main = 0,
                        Seed = gun != null ? gun.PickupObjectId : 0,
                        Frame = fr, Tier = PowerCurve.Tier,
                    };

                    // The bullet was built with the cards that were armed, and the cards
                    // an evolved bullet draws are those same cards. The gene for each
                    // card is looked up once.
                    foreach (var kv in f.Cards)
                    {
                        var row = CardEffects.Card(kv.Key);
                        if (row == null) continue;
                        var g = GunAttachments.GeneOf(row);
                        // The gene list holds at most 400 entries across all cards; a card held
                        // three times adds three.
                        for (int i = 0; i < kv.Value && spec.Genes.Count < 400; i++)
                        {
                            spec.Genes.Add(g);
                            spec.GeneSlots.Add(row.Part);
                        }
                    }
                    spec.Burn = b.Burn;
                    spec.Chill = b.Chill;
                    spec.Shock = b.Shock;
                    spec.Toxin = b.Toxin;
                    spec.Pierce = pierce;
                    spec.Bounce = bounce;
                    spec.Homing = b.Homing > 0f || b.Guidance > 0f;
                    spec.Split = b.Split > 0;
                    spec.Chain = b.Chain > 0;
                    spec.Explosive = tag.Explosive;
                    spec.Crit = tag.Crit;
                    spec.Stun = tag.Stun;
                    spec.Singularity = tag.Singularity;
                    spec.Boosted = tag.Boosted;
                    spec.Shard = tag.Shard;
                    spec.Ascended = b.Ascensions.Count > 0;

                    var art = PartForge.BuildBullet(spec);
                    // Stage keeps the value from the last frame forged.
                    a.Stage = art.Stage;
                    a.Skin[fr]  = ToSprite(art.Skin);
                    a.Frame[fr] = ToSprite(art.Frame);
                    a.Front[fr] = ToSprite(art.Front);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[bullets] evolve " + key + ": " + e.Message);
            }
            return a;
        }

        /// <summary>
        /// One built result as a sprite. Null when there is nothing to draw:
        /// a result with no pixels is "absent", not a transparent rectangle.
        /// </summary>
        private static Sprite ToSprite(PartForge.Forged f)
        {
            if (f == null || f.Px == null || f.W <= 0 || f.H <= 0) return null;

            var tex = PixelArt.NewTex(f.W, f.H);
            var cols = new Color32[f.W * f.H];
            for (int y = 0; y < f.H; y++)
                for (int x = 0; x < f.W; x++)
                {
                    uint c = f.Px[y * f.W + x];
                    // y = 0 lands on the last row: with H = 4, row 3.
                    int i = (f.H - 1 - y) * f.W + x; // rows are stored bottom-up
                    // Pixels are packed as ARGB: 0xFF102030 gives r 0x10, g 0x20, b 0x30, a 0xFF.
                    cols[i] = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24));
                }
            tex.SetPixels32(cols);
            // No mipmaps are rebuilt.
            tex.Apply(false);
            _textures.Add(tex);

            // Pivot mapped off the art's anchor (rows stored bottom-up,
            // pivots measured from the bottom).
            return Sprite.Create(tex, new Rect(0, 0, f.W, f.H),
                new Vector2(f.AX / f.W, 1f - f.AY / f.H), 16f);
        }

        /// <summary>The cache is long-lived: release its sprites and textures on reload.</summary>
        public static void Clear()
        {
            // Rigs and the active count are left as they are; only cached art is released.
            foreach (var a in _art.Values)
            {
                if (a == null) continue;
                foreach (var set in new[] { a.Skin, a.Frame, a.Front })
                    foreach (var s in set)
                        if (s != null) UnityEngine.Object.Destroy(s);
            }
            foreach (var t in _textures)
                if (t != null) UnityEngine.Object.Destroy(t);
            _art.Clear();
            _textures.Clear();
        }
    }
}
