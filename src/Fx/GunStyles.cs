using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using GungeonRounds.Shop;

namespace GungeonRounds.Fx
{
    /// <summary>Reads a gun's own sprite to learn what a gun looks like: its
    /// silhouette and its main colour. Results are cached per pickup id.</summary>
    public static class GunStyles
    {
        /// <summary>A gun's measured look. MinX/MaxX/MinY/MaxY are its sprite
        /// bounds in sprite units.</summary>
        public sealed class Look
        {
            public float MinX, MinY, MaxX, MaxY;
            public bool HasPixels;
            public PartForge.Style St = PartForge.Style.Plain;
        }

        /// <summary>
        /// Never cleared here. A failed read is cached as well, so it isn't retried.
        /// </summary>
        private static readonly Dictionary<int, Look> _cache = new Dictionary<int, Look>();

        /// <summary>A sprite's own pixels, downscaled to a small ARGB grid, and
        /// its object-space bounds. Alpha is kept in the top byte, so transparent
        /// texels stay distinguishable from black ones.</summary>
        public static uint[] ReadSprite(tk2dSpriteDefinition def, int maxSize, out int W, out int H,
            out float minx, out float miny, out float maxx, out float maxy)
        {
            W = H = 0; minx = miny = maxx = maxy = 0;
            Texture2D tex = def != null && def.material != null ? def.material.mainTexture as Texture2D : null;
            // On a missing definition, a missing texture or fewer than four UVs, this returns null
            // with every out value zero.
            if (def == null || tex == null || def.uvs == null || def.uvs.Length < 4) return null;

            Vector3[] P = { def.position0, def.position1, def.position2, def.position3 };
            minx = Mathf.Min(Mathf.Min(P[0].x, P[1].x), Mathf.Min(P[2].x, P[3].x));
            maxx = Mathf.Max(Mathf.Max(P[0].x, P[1].x), Mathf.Max(P[2].x, P[3].x));
            miny = Mathf.Min(Mathf.Min(P[0].y, P[1].y), Mathf.Min(P[2].y, P[3].y));
            maxy = Mathf.Max(Mathf.Max(P[0].y, P[1].y), Mathf.Max(P[2].y, P[3].y));

            // Sixteen grid cells per sprite unit, so a sprite 1.5 units wide gives 24 columns. The
            // clamp keeps at least one cell and at most maxSize per side.
            W = Mathf.Clamp(Mathf.RoundToInt((maxx - minx) * 16f), 1, maxSize);
            H = Mathf.Clamp(Mathf.RoundToInt((maxy - miny) * 16f), 1, maxSize);

            // Which UV each corner of the frame wears — they differ on flipped
            // and rotated sprites, and a quad with another's wouldn't sample
            // the right texels.
            Func<float, float, Vector2> corner = (cx, cy) => {
                // Picks the vertex nearest the given bound corner by Manhattan distance, and
                // returns that vertex's UV.
                int best = 0; float bd = float.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    float d = Mathf.Abs(P[k].x - cx) + Mathf.Abs(P[k].y - cy);
                    if (d < bd) { bd = d; best = k; }
                }
                return def.uvs[best];
            };
            Vector2 BL_ = corner(minx, miny), BR_ = corner(maxx, miny), TL_ = corner(minx, maxy);

            // Only the texel box spanning all UVs is read. For example, u from 0.25 to 0.5 on a
            // 256-wide sheet gives rx 64 and rw 64.
            float u0r = float.MaxValue, v0r = float.MaxValue, u1r = float.MinValue, v1r = float.MinValue;
            foreach (Vector2 u in def.uvs)
            {
                u0r = Mathf.Min(u0r, u.x); u1r = Mathf.Max(u1r, u.x);
                v0r = Mathf.Min(v0r, u.y); v1r = Mathf.Max(v1r, u.y);
            }
            int TW = tex.width, TH = tex.height;
            int rx = Mathf.Clamp(Mathf.FloorToInt(u0r * TW), 0, TW - 1);
            int ry = Mathf.Clamp(Mathf.FloorToInt(v0r * TH), 0, TH - 1);
            // Width and height are at least 1 and never run past the texture's edge.
            int rw = Mathf.Clamp(Mathf.CeilToInt(u1r * TW) - rx, 1, TW - rx);
            int rh = Mathf.Clamp(Mathf.CeilToInt(v1r * TH) - ry, 1, TH - ry);
            Color32[] tp = ReadRegion(tex, rx, ry, rw, rh);

            uint[] px = new uint[W * H];
            // Sample the UV quad at each cell's centre — so a rotated sprite's
            // pixels land where they sit on screen, not where they lie in the
            // sheet.
            for (int py = 0; py < H; py++)
                for (int q = 0; q < W; q++)
                {
                    // v is flipped so that grid row 0 is the sprite's top. With W = 4, cell 0
                    // samples at t = 0.125.
                    float t = (q + .5f) / W, v = 1f - (py + .5f) / H;
                    float uu = BL_.x + (BR_.x - BL_.x) * t + (TL_.x - BL_.x) * v;
                    float vv = BL_.y + (BR_.y - BL_.y) * t + (TL_.y - BL_.y) * v;
                    // Coordinates are relative to the region read, clamped so edge rounding can't
                    // index outside it.
                    int sx = Mathf.Clamp(Mathf.FloorToInt(uu * TW) - rx, 0, rw - 1);
                    int sy = Mathf.Clamp(Mathf.FloorToInt(vv * TH) - ry, 0, rh - 1);
                    Color32 c = tp[sy * rw + sx];
                    // Packed as ARGB, so alpha is the top byte.
                    px[py * W + q] = (uint)c.a << 24 | (uint)c.r << 16 | (uint)c.g << 8 | c.b;
                }
            return px;
        }

        public static Look For(Gun gun)
        {
            return gun == null ? new Look() : For(gun.PickupObjectId);
        }

        public static Look For(int pickupId)
        {
            if (_cache.TryGetValue(pickupId, out Look hit)) return hit;
            Look look = Read(pickupId);
            _cache[pickupId] = look;
            return look;
        }

        private static Look Read(int id)
        {
            Look look = new Look();
            Gun gun = null;
            // Lookup failures are swallowed. An id that isn't a gun gets an empty Look with
            // HasPixels false.
            try { gun = PickupObjectDatabase.GetById(id) as Gun; } catch { }
            if (gun == null) return look;

            // These stay empty strings if reading the names fails, so the fallback below still has
            // its inputs.
            string named = "", genre = "";
            try {
                named = gun.EncounterNameOrDisplayName + " | " + gun.gunName + " " + gun.name;
                genre = gun.gunClass.ToString();
            } catch { }

            try
            {
                tk2dBaseSprite bs = gun.GetComponent<tk2dBaseSprite>();
                // An out-of-range spriteId yields a null definition, and ReadSprite then returns
                // null.
                tk2dSpriteDefinition def = bs != null && bs.Collection != null
                    && bs.spriteId >= 0 && bs.spriteId < bs.Collection.spriteDefinitions.Length
                        ? bs.Collection.spriteDefinitions[bs.spriteId] : null;
                int W, H;
                float minx, miny, maxx, maxy;
                uint[] px = ReadSprite(def, 160, out W, out H, out minx, out miny, out maxx, out maxy);
                // Thrown so the catch below takes the name-only path.
                if (px == null) throw new Exception("no sprite");
                look.MinX = minx; look.MaxX = maxx; look.MinY = miny; look.MaxY = maxy;

                // With no barrel transform, the barrel is assumed at the right edge, halfway up.
                Vector3 bar = gun.barrelOffset != null ? gun.barrelOffset.localPosition
                    : new Vector3(maxx, (miny + maxy) / 2f, 0f);
                // Grid cells measured from the left and from the top, matching px row order. A
                // barrel 1 unit right of minx gives bcol 16.
                float bcol = (bar.x - minx) * 16f, brow = (maxy - bar.y) * 16f;

                look.St = PartForge.ReadGun(W, H, px, bcol, brow, named, genre, id);
                look.HasPixels = true;

                // Logged with the dev tools on, next to the dump.
                if (Plugin.DevTools.Value)
                    Plugin.Log.LogInfo(string.Format("[parts] {0} ({1}): {2}x{3} theme {4}{5}, barrel {6} px at col {7}, body #{8:x6}",
                        gun.EncounterNameOrDisplayName, id, W, H, look.St.Theme, look.St.Double ? " (double)" : "",
                        look.St.FrontH - 2, look.St.FrontX, look.St.Body & 0xffffff));

                // At most twelve images are dumped per session.
                if (Plugin.DevTools.Value && _dumped < 12) Dump(id, W, H, px);
            }
            catch (Exception e)
            {
                // The sprite can't be read — draw by theme alone, off the name.
                int W = 1, H = 1;
                // A single zero cell: ReadGun gets no pixel information, only the name and class.
                uint[] px = new uint[1];
                look.St = PartForge.ReadGun(W, H, px, 0, 0, named, genre, id);
                // FrontX -1 and a null TopAt mark the style as having no per-column data.
                look.St.FrontX = -1; look.St.TopAt = null; // no per-column data
                Plugin.Log.LogWarning(string.Format("[parts] couldn't read gun {0}'s sprite ({1}); theme {2} from its name",
                    id, e.Message, look.St.Theme));
            }
            return look;
        }

        /// <summary>Reads a region of a texture. A readable texture is read on
        /// the CPU; otherwise the texture is blitted into a render texture and
        /// read back with ReadPixels, which works whether or not the texture is
        /// readable.</summary>
        public static Color32[] ReadRegion(Texture2D tex, int x0, int y0, int w, int h)
        {
            // CPU first: a readable texture answers it directly; an unreadable
            // one throws and falls through to the GPU path below.
            try 
            {
                Color[] pixels = tex.GetPixels(x0, y0, w, h);
                Color32[] pixels32 = new Color32[pixels.Length];
                for (int i = 0; i < pixels.Length; i++)
                    pixels32[i] = pixels[i];
                return pixels32;
            } 
            catch(Exception){}

            // Full texture size, so the region's coordinates stay valid on the copy.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            // Saved so the finally block can put back whatever was active.
            RenderTexture prior = RenderTexture.active;
            Texture2D c = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                c = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, so the assignment above must
                // come first.
                c.ReadPixels(new Rect(x0, y0, w, h), 0, 0, false);
                c.Apply(false);
                return c.GetPixels32();
            }
            finally
            {
                RenderTexture.active = prior;
                RenderTexture.ReleaseTemporary(rt);
                // The pixel array has already been taken, so the scratch texture can go.
                if (c != null) UnityEngine.Object.Destroy(c);
            }
        }

        private static int _dumped;
        private static void Dump(int id, int w, int h, uint[] px)
        {
            try
            {
                // Counted before writing, so failed dumps also use up the limit.
                _dumped++;
                // Upside down, because texture rows run the other way.
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                Color32[] c = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        uint p = px[y * w + x];
                        c[(h - 1 - y) * w + x] = new Color32((byte)(p >> 16), (byte)(p >> 8), (byte)p, (byte)(p >> 24));
                    }
                t.SetPixels32(c);
                t.Apply();
                string dir = Path.Combine(Plugin.DataDir, "gun_styles");
                Directory.CreateDirectory(dir);
                // Named by pickup id, so a repeat dump overwrites the earlier file.
                File.WriteAllBytes(Path.Combine(dir, id + ".png"), t.EncodeToPNG());
                UnityEngine.Object.Destroy(t);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[parts] dump: " + e.Message); }
        }
    }
}
