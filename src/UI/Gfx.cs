using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.UI;

/// <summary>
/// Theme primitives for all mod UI: rounded-panel / button textures, text styles and fills,
/// plus a pointer drawn while a mod screen is visible, using the game's own cursor sprite
/// when available.
/// </summary>
public static class Gfx
{
    private static Font? _font;
    private static bool _fontSearched;

    // Solid textures cached by packed colour, rounded textures by colour+radius+border.
    private static readonly Dictionary<int, Texture2D> _solid = new();
    private static readonly Dictionary<string, Texture2D> _rounded = new();

    public static int CacheCount => _solid.Count + _rounded.Count;

    /// <summary>
    /// 1080 lines gives 1.0, 2160 gives 2.0, and 720 is clamped from 0.67 up to 0.75.
    /// </summary>
    public static float Scale => Mathf.Max(0.75f, Screen.height / 1080f);

    /// <summary>The first loaded font whose name looks like a pixel font (04b / SilkScreen /
    /// "pixel"), or null; searched only once.</summary>
    public static Font? PixelFont
    {
        get
        {
            if (_fontSearched)
            {
                return _font;
            }

            // The flag is set before searching, so a null result is cached too. A font loaded
            // later is never found.
            _fontSearched = true;
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                string lower = f.name.ToLowerInvariant();
                if (lower.Contains("04b") || lower.Contains("silkscreen") || lower.Contains("pixel"))
                {
                    _font = f;
                    break;
                }
            }

            return _font;
        }
    }

    private static Texture2D White
    {
        get
        {
            if (!_white)
            {
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }

            return _white;
        }
    }

    private static Texture2D? _white;
    private static Texture2D? _cursor;

    public static Texture2D Solid(Color c)
    {
        // Each channel is truncated to one byte, so colours equal at 8 bits share a texture. For
        // example, (1, 0.5, 0, 1) gives 0xFF7F00FF.
        int key = ((int)(c.r * 255f) << 24) | ((int)(c.g * 255f) << 16) | ((int)(c.b * 255f) << 8) | (int)(c.a * 255f);
        // The Unity bool test also rejects a destroyed texture, which is then rebuilt.
        if (_solid.TryGetValue(key, out Texture2D t) && t)
        {
            return t;
        }

        t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c);
        t.Apply();
        _solid[key] = t;
        return t;
    }

    /// <summary>Rounded rectangle fill with a contrasting border ring; the outer edge is
    /// antialiased so the corners stay soft.</summary>
    public static Texture2D Rounded(Color fill, Color border, int radius = 10, int borderPx = 3)
    {
        // Any change in fill, border, radius or border width builds a new texture. Nothing in this
        // class removes entries; CacheCount reports how many exist.
        string key = fill.ToString() + border + radius + borderPx;
        if (_rounded.TryGetValue(key, out Texture2D t) && t)
        {
            return t;
        }

        // The texture is 2*radius+4 texels square, so radius 10 gives 24x24. Only the 4-texel
        // middle band is straight edge, and the 9-slice stretches that band.
        int s = (radius * 2) + 4;
        t = new Texture2D(s, s, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        t.filterMode = FilterMode.Bilinear;
        t.wrapMode = TextureWrapMode.Clamp;
        for (int y = 0; y < s; y++)
        {
            for (int x = 0; x < s; x++)
            {
                // The centre is clamped into the inner square [radius, s-radius], so dist measures
                // how far each texel lies outside that square. Texels inside it get 0.
                float cx = Mathf.Clamp(x + 0.5f, radius, s - radius);
                float cy = Mathf.Clamp(y + 0.5f, radius, s - radius);
                float dist = Mathf.Sqrt(((x + 0.5f - cx) * (x + 0.5f - cx)) + ((y + 0.5f - cy) * (y + 0.5f - cy)));
                if (dist > radius)
                {
                    t.SetPixel(x, y, new Color(0, 0, 0, 0));
                    continue;
                }

                // The border is the outermost borderPx band of distance. Everything further in is
                // fill.
                Color c = dist > radius - borderPx ? border : fill;
                // Alpha fades over one texel at the rim. dist = radius gives 0.5, and dist <=
                // radius-0.5 gives full alpha.
                float edge = Mathf.Clamp01(radius - dist + 0.5f);
                c.a *= edge;
                t.SetPixel(x, y, c);
            }
        }

        t.Apply();
        _rounded[key] = t;
        return t;
    }

    public static GUIStyle Label(int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft, bool bold = false, bool wrap = false)
    {
        // GUI.skin is only usable inside OnGUI, so call this there. A fresh style is made on every
        // call.
        return new GUIStyle(GUI.skin.label)
        {
            // Reference-resolution px (1080p-tuned), scaled to the actual screen here.
            fontSize = Mathf.RoundToInt(size * Scale),
            alignment = anchor,
            wordWrap = wrap,
            richText = true,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            normal = { textColor = color },
            padding = new RectOffset(0, 0, 0, 0),
        };
    }

    public static GUIStyle Box(Texture2D bg, int border = 12)
    {
        return new GUIStyle(GUI.skin.box)
        {
            border = new RectOffset(border, border, border, border),
            padding = new RectOffset(0, 0, 0, 0),
            normal = { background = bg },
        };
    }

    /// <summary>One theme button: rounded, lighter fill on hover, darker on press, bold
    /// centred text.</summary>
    public static GUIStyle Button(Color fill, Color border, int size, Color text)
    {
        GUIStyle s = new(GUI.skin.button)
        {
            fontSize = Mathf.RoundToInt(size * Scale),
            alignment = TextAnchor.MiddleCenter,
            fontStyle = FontStyle.Bold,
        };
        // A 12px slice is radius 10 plus 2. That keeps the curved corners out of the stretched
        // area. A larger radius would need a larger border.
        s.border = new RectOffset(12, 12, 12, 12);
        s.normal.background = Rounded(fill, border);
        // Hover mixes 18% white and press mixes 20% black. Each state is its own cached texture,
        // so one button uses three.
        s.hover.background = Rounded(Color.Lerp(fill, Color.white, 0.18f), border);
        s.active.background = Rounded(Color.Lerp(fill, Color.black, 0.2f), border);
        s.normal.textColor = text;
        s.hover.textColor = text;
        s.active.textColor = text;
        return s;
    }

    /// <summary>Label with a dark drop shadow offset by at least 1px.</summary>
    public static void Shadowed(Rect r, string text, GUIStyle st)
    {
        Color c = st.normal.textColor;
        // The caller's style is changed for the shadow pass and restored before the text pass.
        st.normal.textColor = new Color(0f, 0f, 0f, c.a * 0.85f);
        // The offset is 2px at 1080 lines and never below 1px.
        float o = Mathf.Max(1f, 2f * Scale);
        GUI.Label(new Rect(r.x + o, r.y + o, r.width, r.height), text, st);
        st.normal.textColor = c;
        GUI.Label(r, text, st);
    }

    public static void Fill(Rect r, Color c)
    {
        // This draws only on Repaint. It also draws when there is no current event.
        if (Event.current != null && Event.current.type != EventType.Repaint)
        {
            return;
        }

        // GUI.DrawTexture multiplies by GUI.color, so modulate (never overwrite) it.
        Color m = GUI.color;
        GUI.color = new Color(m.r * c.r, m.g * c.g, m.b * c.b, m.a * c.a);
        GUI.DrawTexture(r, White);
        GUI.color = m;
    }

    private static int _cursorFrame = -10;
    private static GameCursorController? _gcc;
    private static float _gccFindAt;

    /// <summary>Draws the pointer while a mod screen is up: hides the OS arrow through a cursor
    /// override, then draws the game's selected cursor sprite, or a built-in black-outlined,
    /// white-filled arrow if no cursor controller is found.</summary>
    public static void DrawCursor()
    {
        if (Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }

        // CursorTick compares against this frame, so DrawCursor must run every repaint while a
        // screen is open. Otherwise the override is dropped after 2 frames.
        _cursorFrame = Time.frameCount;
        // The override hides the OS arrow, so a pointer must be drawn below.
        if (!GameCursorController.CursorOverride.HasOverride("gr_screen"))
        {
            GameCursorController.CursorOverride.SetOverride("gr_screen", true);
        }

        // When no controller exists, the scene search runs at most once a second. A destroyed
        // controller compares equal to null and is searched for again.
        if (_gcc == null && Time.unscaledTime > _gccFindAt)
        {
            _gccFindAt = Time.unscaledTime + 1f;
            _gcc = Object.FindObjectOfType<GameCursorController>();
        }

        Vector2 pos = Event.current.mousePosition;
        Texture2D? gameTex = null;
        if (_gcc != null)
        {
            gameTex = _gcc.normalCursor;
            // The cursor the player picked in the options, when its index is valid.
            int ci = GameManager.HasInstance && GameManager.Options != null ? GameManager.Options.CurrentCursorIndex : -1;
            if (_gcc.cursors != null && ci >= 0 && ci < _gcc.cursors.Length && _gcc.cursors[ci] != null)
            {
                gameTex = _gcc.cursors[ci];
            }
        }

        if (gameTex != null)
        {
            // Scaled by the Pixelator tile scale (3 if there is none), centred on the mouse.
            float ps = Pixelator.Instance != null ? Pixelator.Instance.ScaleTileScale : 3f;
            Vector2 sz = new Vector2(gameTex.width, gameTex.height) * ps;
            GUI.DrawTexture(new Rect(pos.x + 0.5f - (sz.x / 2f), pos.y + 0.5f - (sz.y / 2f), sz.x, sz.y), gameTex);
            return;
        }

        if (_cursor == null)
        {
            // 12x19 pointer (arrow tip at the top-left); legend: 1 black rim, 2 white fill.
            string[] rows =
            {
                "1...........",
                "11..........",
                "121.........",
                "1221........",
                "12221.......",
                "122221......",
                "1222221.....",
                "12222221....",
                "122222221...",
                "1222222221..",
                "12222222221.",
                "122222111111",
                "1221221.....",
                "121.1221....",
                "11..1221....",
                "1....1221...",
                ".....1221...",
                "......1221..",
                "......111...",
            };
            _cursor = new Texture2D(12, 19, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int y = 0; y < 19; y++)
            {
                for (int x = 0; x < 12; x++)
                {
                    char ch = rows[y][x];
                    // Texture rows start at the bottom, but rows[] is written top-down, so rows[0]
                    // lands at y 18.
                    _cursor.SetPixel(x, 18 - y, ch == '1' ? Color.black : ch == '2' ? Color.white : new Color(0, 0, 0, 0));
                }
            }

            _cursor.Apply();
        }

        float s = 2f * Scale;
        // The arrow tip sits on the mouse position. At Scale 1 it is drawn 24x38.
        GUI.DrawTexture(new Rect(pos.x, pos.y, 12f * s, 19f * s), _cursor);
    }

    /// <summary>Releases the OS-arrow hide once <see cref="DrawCursor"/> has not been called
    /// for more than 2 frames.</summary>
    public static void CursorTick()
    {
        // A margin of 2 frames tolerates one frame without a repaint before the OS arrow comes
        // back.
        if (Time.frameCount - _cursorFrame > 2 && GameCursorController.CursorOverride.HasOverride("gr_screen"))
        {
            GameCursorController.CursorOverride.RemoveOverride("gr_screen");
        }
    }

    /// <summary>Parse an HTML colour string such as #RRGGBB (falls back to white on error).</summary>
    public static Color Hex(string hex)
    {
        return ColorUtility.TryParseHtmlString(hex, out Color c) ? c : Color.white;
    }

    /// <summary>World position (game units) -> IMGUI's top-left screen coordinates, or false
    /// if it's outside the camera view (with a 10% margin).</summary>
    public static bool WorldToGui(Vector2 world, out Vector2 gui)
    {
        gui = Vector2.zero;
        if (!GameManager.HasInstance || GameManager.Instance.MainCameraController == null)
        {
            return false;
        }

        Camera cam = GameManager.Instance.MainCameraController.Camera;
        if (cam == null)
        {
            return false;
        }

        // A negative z means the point is behind the camera. The 10% margin still accepts points
        // just off screen.
        Vector3 vp = cam.WorldToViewportPoint(new Vector3(world.x, world.y, world.y));
        if (vp.z < 0f || vp.x < -0.1f || vp.x > 1.1f || vp.y < -0.1f || vp.y > 1.1f)
        {
            return false;
        }

        Rect cr = BraveCameraUtility.GetRect();
        // cr is the camera's normalized viewport, and y is flipped for IMGUI's top-left origin.
        // With a full rect, vp (0.5, 0.25) on 1920x1080 gives (960, 810).
        gui.x = (cr.x + (vp.x * cr.width)) * Screen.width;
        gui.y = Screen.height - ((cr.y + (vp.y * cr.height)) * Screen.height);
        return true;
    }

    /// <summary>Draws a gun pickup's current sprite centred in <paramref name="r"/> at a whole
    /// GUI-pixel scale that fits it.</summary>
    public static bool DrawGunIcon(Rect r, int pickupId) => DrawGunIcon(r, pickupId, out _, 0f);

    /// <summary>Draws a gun pickup's current sprite centred in <paramref name="r"/>, at
    /// <paramref name="scale"/> GUI pixels per texel, or at the largest whole scale that fits
    /// when <paramref name="scale"/> is not positive. Returns false if the sprite can't be
    /// resolved.</summary>
    public static bool DrawGunIcon(Rect r, int pickupId, out Rect drawn, float scale)
    {
        // On failure, drawn stays equal to r.
        drawn = r;
        Gun? gun = PickupObjectDatabase.GetById(pickupId) as Gun;
        if (gun == null)
        {
            return false;
        }

        tk2dBaseSprite spr = gun.GetComponent<tk2dBaseSprite>();
        if (spr == null || spr.Collection == null)
        {
            return false;
        }

        tk2dSpriteCollectionData col = spr.Collection;
        tk2dSpriteDefinition[] defs = col != null ? col.spriteDefinitions : null!;
        int id = spr.spriteId;
        if (defs == null || id < 0 || id >= defs.Length)
        {
            return false;
        }

        tk2dSpriteDefinition def = defs[id];
        if (def == null || def.material == null || def.material.mainTexture == null || def.uvs == null || def.uvs.Length < 4)
        {
            return false;
        }

        // Bounding box of the sprite's UVs in the atlas, scaled to fit `r`.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (Vector2 uv in def.uvs)
        {
            minX = Mathf.Min(minX, uv.x);
            maxX = Mathf.Max(maxX, uv.x);
            minY = Mathf.Min(minY, uv.y);
            maxY = Mathf.Max(maxY, uv.y);
        }

        Texture tex = def.material.mainTexture;
        // Texel size comes from the UV span times the atlas size. A span of 0.05 on a 512 atlas is
        // 25.6 texels.
        float w = (maxX - minX) * tex.width, h = (maxY - minY) * tex.height;
        if (def.flipped == tk2dSpriteDefinition.FlipMode.Tk2d)
        {
            float tmp = w;
            w = h;
            h = tmp;
        }

        // Max(1) keeps a zero-size sprite from dividing by zero. The floored scale is at least 1,
        // so a large sprite can overflow r. For example, r 64x32 and sprite 20x12 give min(3.2,
        // 2.67), floored to 2, so 40x24 is drawn.
        float s = Mathf.Min(r.width / Mathf.Max(1f, w), r.height / Mathf.Max(1f, h));
        s = scale > 0f ? scale : Mathf.Max(1f, Mathf.Floor(s));
        Rect dst = drawn = new Rect(r.center.x - (w * s / 2f), r.center.y - (h * s / 2f), w * s, h * s);
        if (def.flipped == tk2dSpriteDefinition.FlipMode.Tk2d)
        {
            Matrix4x4 prev = GUI.matrix;
            // The rotation changes GUI.matrix, and it is restored right after the draw.
            GUIUtility.RotateAroundPivot(-90f, dst.center);
            // Flipped sprites are stored rotated in the atlas: draw the swapped rect rotated back.
            GUI.DrawTextureWithTexCoords(
                new Rect(dst.center.x - (dst.height / 2f), dst.center.y - (dst.width / 2f), dst.height, dst.width),
                tex,
                new Rect(minX, minY, maxX - minX, maxY - minY));
            GUI.matrix = prev;
        }
        else
        {
            GUI.DrawTextureWithTexCoords(dst, tex, new Rect(minX, minY, maxX - minX, maxY - minY));
        }

        return true;
    }
}
