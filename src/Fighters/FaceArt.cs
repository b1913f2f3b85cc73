using System.Collections.Generic;
using GungeonRounds.Fx;
using UnityEngine;

namespace GungeonRounds.Fighters
{
    /// <summary>The face composer: lays <see cref="FaceParts"/>' rows onto a clear 32x32 canvas in
    /// order (eyes, mouth, whiskers, hat), each part moved by the design's offset and clipped to
    /// the canvas. 'h'/'H'/'L' take the hat colour (plain, shade, light) and 'm'/'M' the whisker
    /// colour (plain, shade); every other key is a fixed ink.</summary>
    public static class FaceArt
    {
        private const int W = FaceParts.W, H = FaceParts.H;

        /// <summary>
        /// Which part drew each pixel of the last Paint: the part index plus 1, 0 for none. Rows are
        /// bottom-up, as in the texture, so GUI row gy is row (31 − gy).
        /// </summary>
        public static readonly byte[] Owner = new byte[W * H];

        private static readonly Color[] _px = new Color[W * H];
        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        private static readonly Dictionary<char, Color> Inks = PixelArt.Pal(
            'k', "#1c1418", 'w', "#f4f0e8", 's', "#a8dcff", 'R', "#7a1c24", 't', "#e8707c",
            'y', "#f2d23c", 'o', "#e8862a", 'r', "#c8323a", 'g', "#e2b43c", 'G', "#9c7420",
            'n', "#8c949e", 'N', "#50545e", 'b', "#2e2420", 'c', "#8a5a2e", 'C', "#5a3818",
            'a', "#b4aea6", 'A', "#e6e2dc", 'e', "#ff6a1a", 'O', "#b8301a");

        /// <summary>A clear 32x32 canvas with point filtering.</summary>
        public static Texture2D NewTex() { return PixelArt.NewTex(W, H); }

        /// <summary>Clears the canvas and draws the design on it; the hat is left off with noHat.</summary>
        public static void Paint(Texture2D t, FaceDesign d, bool noHat)
        {
            System.Array.Clear(_px, 0, _px.Length);
            System.Array.Clear(Owner, 0, Owner.Length);
            Color hat = PixelArt.Hex(FaceParts.HatColorHex[d.HatColor]);
            Color hair = PixelArt.Hex(FaceParts.HairColorHex[d.HairColor]);
            Layer(FaceParts.Eyes[d.Eyes], 0, d, hat, hair);
            Layer(FaceParts.Mouths[d.Mouth], 1, d, hat, hair);
            Layer(FaceParts.Hair[d.Hair], 2, d, hat, hair);
            if (!noHat) Layer(FaceParts.Hats[d.Hat], 3, d, hat, hair);
            t.SetPixels(_px);
            t.Apply();
        }

        /// <summary>The design's texture, made once per design and hat state.</summary>
        public static Texture2D Texture(FaceDesign d, bool noHat)
        {
            string key = d.Encode() + (noHat ? "/nohat" : "");
            // The Unity bool check repaints a cached texture that has been destroyed.
            if (_textures.TryGetValue(key, out var cached) && cached) return cached;
            var t = NewTex();
            Paint(t, d, noHat);
            _textures[key] = t;
            return t;
        }

        /// <summary>
        /// The pivot sits 12 px up from the bottom, on the body's centre, the same place
        /// <see cref="Faces.DrawPortrait(Rect, Color, FaceDesign, Texture2D)"/> puts the face.
        /// </summary>
        public static Sprite Sprite(FaceDesign d, bool noHat, float ppu)
        {
            string key = d.Encode() + (noHat ? "/nohat" : "") + "@" + ppu;
            if (_sprites.TryGetValue(key, out var cached) && cached) return cached;
            var s = UnityEngine.Sprite.Create(Texture(d, noHat), new Rect(0, 0, W, H), new Vector2(0.5f, 12f / H), ppu);
            _sprites[key] = s;
            return s;
        }

        /// <summary>One part's rows, top-down from their anchor plus the part's offset. Pixels off
        /// the canvas are dropped.</summary>
        private static void Layer(FaceParts.Part[] parts, int part, FaceDesign d, Color hat, Color hair)
        {
            d.GetOffset(part, out int ox, out int oy);
            foreach (var p in parts)
                for (int r = 0; r < p.Rows.Length; r++)
                {
                    int y = H - 1 - (p.Y + oy + r);
                    if (y < 0 || y >= H) continue;
                    string row = p.Rows[r];
                    for (int c = 0; c < row.Length; c++)
                    {
                        int x = p.X + ox + c;
                        if (x < 0 || x >= W || row[c] == '.') continue;
                        _px[y * W + x] = Ink(row[c], hat, hair);
                        Owner[y * W + x] = (byte)(part + 1);
                    }
                }
        }

        /// <summary>A key missing from the inks shows as magenta.</summary>
        private static Color Ink(char k, Color hat, Color hair)
        {
            switch (k)
            {
                case 'h': return hat;
                case 'H': return Color.Lerp(hat, Color.black, 0.35f);
                case 'L': return Color.Lerp(hat, Color.white, 0.35f);
                case 'm': return hair;
                case 'M': return Color.Lerp(hair, Color.black, 0.35f);
                default: return Inks.TryGetValue(k, out var c) ? c : Color.magenta;
            }
        }
    }
}
