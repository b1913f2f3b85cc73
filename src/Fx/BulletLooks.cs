using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Read a bullet's REAL sprite.
    ///
    /// The sprite's frame is decoded into pixels, a picture, a main color and a footprint.
    /// It is read once per collection and frame and the result is shared by every bullet that
    /// carries that frame.
    /// </summary>
    public static class BulletLooks
    {
        public sealed class Look
        {
            /// <summary>The frame as a sprite.</summary>
            public Sprite Picture;

            /// <summary>The frame's decoded pixels, ARGB, row by row.</summary>
            public uint[] Px;

            public int W, H;

            /// <summary>The sprite's most common OPAQUE (alpha ≥160) color that is not too dark
            /// (luminance ≥0.18), with four bits per channel. White when no pixel qualifies.</summary>
            public Color Main = Color.white;

            /// <summary>Half the sprite's larger extent, clamped to 0.08..1.5.</summary>
            public float Radius = 0.2f;

            /// <summary>The collection and frame it came from.</summary>
            public string Key = "none";
        }

        private static readonly Dictionary<long, Look> _cache = new Dictionary<long, Look>();

        public static Look Of(Projectile p)
        {
            // Falls back to a sprite on a child, including inactive children.
            var sprite = p != null ? (p.sprite ?? p.GetComponentInChildren<tk2dBaseSprite>(true)) : null;
            if (sprite == null || sprite.Collection == null
                || sprite.spriteId < 0 || sprite.spriteId >= sprite.Collection.spriteDefinitions.Length)
            {
                // Unreadable sprites get a fresh default look (white, radius 0.2, key "none") that
                // is not cached.
                return new Look();
            }

            // Decoded once PER FRAME, keyed by the collection and the frame.
            var key = ((long)sprite.Collection.GetInstanceID() << 20) ^ sprite.spriteId;
            // The shift clears the low 20 bits, so a frame id below 2^20 never collides with
            // another collection's key. For example, instance 3 and frame 5 give (3 << 20) ^ 5 =
            // 3145733.
            if (_cache.TryGetValue(key, out var look))
            {
                return look;
            }
            look = Read(sprite.Collection.spriteDefinitions[sprite.spriteId],
                sprite.Collection.name + "#" + sprite.spriteId);
            // The look is cached even when reading failed and left defaults, so a bad frame is
            // never decoded again.
            _cache[key] = look;
            return look;
        }

        /// <summary>A gun's bullets, by the gun: the look of its default module's first
        /// projectile, or of its last charge projectile when it has no plain ones. Held per gun.
        /// Null for a gun whose bullets it can't read.</summary>
        private static readonly Dictionary<int, Look> _byGun = new Dictionary<int, Look>();

        public static Look OfGun(int gunId)
        {
            if (_byGun.TryGetValue(gunId, out var hit))
            {
                return hit;
            }
            hit = null;
            try
            {
                var g = PickupObjectDatabase.GetById(gunId) as Gun;
                Projectile proj = null;
                if (g != null && g.DefaultModule != null)
                {
                    var m = g.DefaultModule;
                    if (m.projectiles != null && m.projectiles.Count > 0)
                    {
                        proj = m.projectiles[0];
                    }
                    else if (m.chargeProjectiles != null && m.chargeProjectiles.Count > 0)
                    {
                        // Only the last charge projectile is used.
                        proj = m.chargeProjectiles[m.chargeProjectiles.Count - 1].Projectile;
                    }
                }
                if (proj != null)
                {
                    hit = Of(proj);
                }
            }
            catch (System.Exception e)
            {
                // After a failure the gun's look stays null.
                Plugin.Log.LogWarning($"[bullets] escort look {gunId}: {e.Message}");
            }
            // A null result is cached too, so a gun that failed to read is not tried again.
            _byGun[gunId] = hit;
            return hit;
        }

        /// <summary>Read a gun's projectiles into BulletLooks' cache NOW, so the first firing
        /// does not pay for the decode.</summary>
        public static void Prewarm(Gun g)
        {
            try
            {
                if (g == null || g.DefaultModule == null)
                {
                    return;
                }
                var m = g.DefaultModule;
                if (m.projectiles != null && m.projectiles.Count > 0 && m.projectiles[0] != null)
                {
                    Of(m.projectiles[0]);
                }
                if (m.chargeProjectiles != null)
                {
                    foreach (var cp in m.chargeProjectiles)
                    {
                        if (cp != null && cp.Projectile != null)
                        {
                            Of(cp.Projectile);
                        }
                    }
                }
            }
            catch
            {
                // A gun whose module doesn't read is a gun whose escort falls back — not a realize failure.
            }
        }

        private static Look Read(tk2dSpriteDefinition def, string key)
        {
            var look = new Look { Key = key };
            try
            {
                var px = GunStyles.ReadSprite(def, 48, out var w, out var h,
                    out var bx0, out var by0, out var bx1, out var by1);
                // With no pixels, the look keeps its defaults and gets no picture.
                if (px == null) return look;
                look.Px = px;
                look.W = w;
                look.H = h;
                // Half the larger bounds extent. For example, extents 0.5 and 0.3 give 0.25. Tiny
                // or huge sprites are held to 0.08..1.5.
                look.Radius = Mathf.Clamp(
                    Mathf.Max(bx1 - bx0, by1 - by0) * 0.5f, 0.08f, 1.5f);
                // The most common opaque color, skipping the dark outline and shadow pixels.
                var hist = new Dictionary<uint, int>();
                int best = 0;
                uint bestCol = 0;
                foreach (var p in px)
                {
                    if ((p >> 24) < 160) continue;
                    // Alpha and the low four bits of each channel are dropped so that near shades
                    // count as one color. For example, 0xFF3A7C2E becomes 0x307020.
                    var c = p & 0xF0F0F0u;
                    var lum = ((c >> 16 & 0xFF) * 0.3f + (c >> 8 & 0xFF) * 0.59f + (c & 0xFF) * 0.11f) / 255f;
                    if (lum < 0.18f) continue;
                    hist.TryGetValue(c, out var n);
                    n = hist[c] = n + 1;
                    // The comparison is strict, so on a tie the color that reached the count first
                    // wins.
                    if (n > best)
                    {
                        best = n;
                        bestCol = c;
                    }
                }
                if (best > 0)
                {
                    look.Main = new Color((bestCol >> 16 & 0xFF) / 255f, (bestCol >> 8 & 0xFF) / 255f,
                        (bestCol & 0xFF) / 255f, 1f);
                }

                var tex = PixelArt.NewTex(w, h);
                var colors = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        // Rows are flipped into the texture's bottom-up order.
                        uint p = px[y * w + x];
                        // Source row 0 lands on texture row h-1.
                        colors[((h - 1 - y) * w) + x] = new Color32(
                            (byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
                    }
                }
                tex.SetPixels32(colors);
                tex.Apply(false);
                look.Picture = PixelArt.FromTex("bl_" + key, tex, new Vector2(0.5f, 0.5f), 20f);
            }
            catch (System.Exception e)
            {
                // Fields set before the throw stay, and the partial look is returned and cached.
                Plugin.Log.LogWarning($"[bullets] look {key}: {e.Message}");
            }
            return look;
        }
    }
}
