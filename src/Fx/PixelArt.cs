/*
 * Builds textures and sprites from text rows with a char-to-color palette, or from per-texel
 * formulas (soft dots, squares, vignette, sunburst, discs, rings, countdown pies). Results are
 * kept in two string-keyed dictionaries, plus a long-keyed one for dots, for the life of the
 * process. Every lookup also checks the stored Unity object still exists, so a destroyed entry is
 * rebuilt rather than returned. A sprite built through Sprite reuses the texture stored under the
 * same key, and every renderer made by Renderer shares the one lazily created material.
 */
using System.Collections.Generic;
using UnityEngine;

/// Cached pixel-art Sprites + a matching material. Rows run top->bottom.
/// pal maps chars to Colors; '.' is left transparent by omitting it.
namespace GungeonRounds.Fx {
public static class PixelArt {
    /// <summary>
    /// Default pixels per world unit for every sprite made here; callers divide a sprite's pixel
    /// width by it to get its world size.
    /// </summary>
    public const float Ppu = 20f;
    static readonly Dictionary<string, Sprite> _sprites = new();
    static readonly Dictionary<string, Texture2D> _textures = new();
    static Material _mat;

    /// <summary>
    /// Counts dictionary entries, including ones whose objects were destroyed; the dot index is not
    /// included.
    /// </summary>
    public static int CacheCount => _textures.Count + _sprites.Count;

    public static Material Mat {get{
        // Built on first use and again if destroyed; the fallback shader is tried only when the
        // first lookup returns null.
        if (_mat == null) _mat = new Material(Shader.Find("tk2d/BlendVertexColor") ?? Shader.Find("Sprites/Default"));
        return _mat;
    }}

    /// <summary>
    /// The zeroed Color32 array makes every texel transparent black, so untouched texels stay
    /// invisible. This does not call Apply; the caller must call it after drawing.
    /// </summary>
    public static Texture2D NewTex(int w, int h) {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        var clear = new Color32[w * h];
        t.SetPixels32(clear);
        return t;
    }

    public static Texture2D Tex(string key, string[] rows, Dictionary<char, Color> pal) {
        // The `&& cached` test uses Unity's destroyed-object check, so a texture freed elsewhere
        // counts as a miss. A hit ignores rows and pal entirely.
        if (_textures.TryGetValue(key, out var cached) && cached) return cached;
        int h = rows.Length, w = 0;
        // Width is the longest row. Shorter rows leave their trailing texels clear: rows {"##",
        // "#"} give a 2x2 texture with one empty texel.
        foreach (var r in rows) w = Mathf.Max(w, r.Length);
        var t = NewTex(w, h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (pal.TryGetValue(rows[y][x], out var c)) t.SetPixel(x, h - 1 - y, c);
        // SetPixel only edits the CPU copy; without Apply the GPU texture stays blank.
        t.Apply();
        _textures[key] = t;
        return t;
    }

    /// <summary>
    /// Sprite and texture share the key, so the same key with different rows returns the first art
    /// built.
    /// </summary>
    public static Sprite Sprite(string key, string[] rows, Dictionary<char, Color> pal, Vector2 pivot, float ppu = Ppu) {
        if (_sprites.TryGetValue(key, out var cached) && cached) return cached;
        var t = Tex(key, rows, pal);
        // The pivot is normalized to the whole texture, so (.5, .5) is the center.
        var s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu);
        _sprites[key] = s;
        return s;
    }

    /// A sprite that's already cached, or null. Lets hot paths avoid building a string pal
    /// on every call just to look up something that was cached on the first hit.
    public static Sprite Cached(string key) =>
        _sprites.TryGetValue(key, out var s) && s ? s : null;

    /// Build + cache a sprite from any texture (procedural circles/rings/pies).
    public static Sprite FromTex(string key, Texture2D t, Vector2 pivot, float ppu = Ppu) {
        // On a cache hit the passed texture is ignored.
        if (_sprites.TryGetValue(key, out var cached) && cached) return cached;
        var s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), pivot, ppu);
        _sprites[key] = s;
        return s;
    }

    /// Builder for palettes: Pal('#', Color.white, 'o', "#445")
    public static Dictionary<char, Color> Pal(params object[] kv) {
        var d = new Dictionary<char, Color>();
        // Pairs are (char, Color) or (char, hex string). A trailing unpaired item is skipped, a
        // repeated char keeps its last color, and any other types throw on the cast.
        for (int i = 0; i + 1 < kv.Length; i += 2)
            d[(char)kv[i]] = kv[i + 1] is Color c ? c : Hex((string)kv[i + 1]);
        return d;
    }
    /// <summary>
    /// Unparseable strings become magenta, so bad palette entries show up plainly.
    /// </summary>
    public static Color Hex(string hex) =>
        ColorUtility.TryParseHtmlString(hex, out var c) ? c : Color.magenta;

    // ---- generic textures ------------------------------------------------
    static readonly Dictionary<long, Sprite> _dots = new();
    /// Soft white round dot, cached per (size, hardness). Tinted by the caller.
    public static Sprite Dot(int size, float hardness = 0.6f) {
        // Packs size into the high 32 bits and hardness to four decimals into the low bits: size
        // 16, hardness 0.6 gives (16 << 32) | 6000. This avoids building a string on every call.
        var key = ((long)size << 32) | (uint)Mathf.RoundToInt(hardness * 10000);
        // A miss or a destroyed sprite falls through to DotSlow, which still checks the
        // string-keyed cache first.
        return _dots.TryGetValue(key, out var s) && s ? s : _dots[key] = DotSlow(size, hardness);
    }
    static Sprite DotSlow(int size, float hardness) {
        var key = "dot" + size + "_" + hardness;
        if (_sprites.TryGetValue(key, out var cached) && cached) return cached;
        var t = NewTex(size, size);
        float c = size / 2f;
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
            float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(c, c)) / c;
            // d is the distance from the texel center to the texture center, where 1 is the
            // inscribed circle's edge. Alpha is 1 inside hardness and falls linearly to 0 at the
            // edge: with hardness 0.6, d 0.8 gives 0.5. With hardness 1 the ramp branch is never
            // reached, so nothing divides by zero.
            float a = d >= 1 ? 0 : d < hardness ? 1 : 1 - (d - hardness) / (1 - hardness);
            t.SetPixel(x, y, new Color(1, 1, 1, a));
        }
        t.Apply();
        return FromTex(key, t, new Vector2(.5f, .5f));
    }

    /// Plain filled square at the cells' own scale (one sprite pixel per texel). Cached forever.
    /// Cheaper than Dot for hundreds of particles: no per-pixel distance math.
    public static Sprite Block(int size) {
        // Cached by size only; the pivot is always the center.
        var key = "block" + size;
        if (_sprites.TryGetValue(key, out var cached) && cached) return cached;
        var t = NewTex(size, size);
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) t.SetPixel(x, y, Color.white);
        t.Apply();
        return FromTex(key, t, new Vector2(.5f, .5f));
    }

    public static Texture2D Vignette() {
        if (_textures.TryGetValue("vignette", out var cached) && cached) return cached;
        // Built by hand rather than with NewTex so it can use bilinear filtering when stretched
        // over the screen. Every texel is written, so no clear is needed.
        var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++) {
            float u = (x + .5f) / 128 * 2 - 1, v = (y + .5f) / 128 * 2 - 1;
            // soft edges; strongest at corners
            float d = Mathf.Sqrt(u * u * .8f + v * v * .8f);
            // u and v span -1..1. Alpha is 0 in the middle, about 0.33 at an edge midpoint (d
            // 0.894), and 1 at a corner (d 1.265 clamps), after squaring.
            float a = Mathf.Clamp01((d - .55f) / .6f);
            t.SetPixel(x, y, new Color(1, 1, 1, a * a));
        }
        t.Apply();
        _textures["vignette"] = t;
        return t;
    }

    public static Texture2D Rays() {
        if (_textures.TryGetValue("rays", out var cached) && cached) return cached;
        var t = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
            float u = x + .5f - 128, v = y + .5f - 128;
            float d = Mathf.Sqrt(u * u + v * v) / 128;
            float ang = Mathf.Atan2(v, u);
            // |cos(6θ)| peaks where θ is a multiple of π/6, which gives 12 spokes; the 6th power
            // narrows them.
            float beams = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 6f)), 6f);   // hard sunburst spokes
            // Texels at or beyond radius 128 are clear. The core term adds up to 0.7 near the
            // center and ends at d 0.35; the total is clamped to 1.
            float rad = d >= 1 ? 0 : beams * (1 - d) * .9f + Mathf.Clamp01(.35f - d) * 2f; // bright core
            t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(rad)));
        }
        t.Apply();
        _textures["rays"] = t;
        return t;
    }

    /// <summary>
    /// Opaque out to d ≈ 0.917, then fades to 0 at d = 1, about a 2-texel soft rim at radius 24.
    /// </summary>
    public static Texture2D Disc() => RoundTex("disc", (d, a) => (1 - d) * 12f);

    /// <summary>
    /// Positive only while |d - 0.86| &lt; 1/14, a band of roughly 3.4 texels peaking at d 0.86.
    /// </summary>
    public static Texture2D Ring() => RoundTex("ring", (d, a) => 1 - Mathf.Abs(d - .86f) * 14f);

    /// Countdown wedge filling clockwise from 12, cached per 1/48 step.
    public static Texture2D Pie(float frac) {
        // Rounds to 1/48 steps and clamps, so at most 49 textures exist and out-of-range fractions
        // are safe: 0.5 gives step 24.
        int step = Mathf.Clamp(Mathf.RoundToInt(frac * 48f), 0, 48);
        float ang = step / 48f;
        // Texel centers are never exactly on the vertical axis, so every a is above 0. Step 0 is
        // therefore fully clear and step 48 is a full disc of radius about 0.82.
        return RoundTex("pie" + step, (d, a) => a > ang ? 0 : (.82f - d) * 12f);
    }

    static Texture2D RoundTex(string key, System.Func<float, float, float> alpha) {
        if (_textures.TryGetValue(key, out var cached) && cached) return cached;
        // Every round texture is 48x48 and cached under its key.
        int n = 48;
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
        t.hideFlags = HideFlags.HideAndDontSave;
        for (int y = 0; y < n; y++) for (int x = 0; x < n; x++) {
            float u = x + .5f - n / 2f, v = y + .5f - n / 2f;
            float d = Mathf.Sqrt(u * u + v * v) / (n / 2f);
            // Atan2(u, v) measures from straight up toward +u, which is clockwise. Repeat maps the
            // result to [0, 1), so a texel directly right of center gives 0.25.
            float a = Mathf.Repeat(Mathf.Atan2(u, v) / (2 * Mathf.PI), 1f);
            t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(alpha(d, a))));
        }
        t.Apply();
        _textures[key] = t;
        return t;
    }

    /// Small SpriteRenderer child at a local offset under a parent.
    public static SpriteRenderer Renderer(Transform parent, string name, Sprite sp, Vector3 local) {
        // Creates a new object on every call; the caller owns it and must destroy it.
        var go = new GameObject(name);
        go.transform.parent = parent;
        go.transform.localPosition = local;
        var r = go.AddComponent<SpriteRenderer>();
        r.sharedMaterial = Mat;
        r.sprite = sp;
        return r;
    }
}
}
