// Stand-in for the engine's immediate-mode GUI: GUI, GUIStyle, GUIContent, GUIUtility, GUISkin, Event, drawing into a 1920x1080 screen buffer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum FocusType { Native, Keyboard, Passive }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public EventType rawType { get; internal set; }
        // Kept in screen space (top-left origin); read back in the current GUI space.
        internal Vector2 m_screenPos;
        public Vector2 mousePosition { get { return GUI.ToLocal(m_screenPos); } set { m_screenPos = GUI.ToScreen(value); } }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int clickCount { get; set; }
        public string commandName { get; set; } = "";
        public Event() { }
        public void Use() { type = EventType.Used; }
        public override string ToString() => "Event:" + type;
    }

    public class GUIContent
    {
        /// <summary>
        /// Each read builds a new empty content here. Unity's none is one shared static instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, scaledBackgrounds = scaledBackgrounds, textColor = textColor };
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
        public override string ToString() => "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
    }

    public class GUIStyle
    {
        /// <summary>
        /// Each read returns a new empty style. Unity returns the same cached empty style every
        /// time.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset overflow { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy(); margin = other.margin.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        /// <summary>
        /// This stub draws only the background of the hover, active or normal state and the content
        /// image scaled to fit. Unlike Unity, it renders no text and ignores the on and
        /// hasKeyboardFocus flags, so the on states and the focused state are never drawn.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUIStyleState st = isActive && active.background != null ? active : isHover && hover.background != null ? hover : normal;
            GUI.DrawBackground(position, st.background, border);
            if (content != null && content.image != null) GUI.DrawTexture(position, content.image, ScaleMode.ScaleToFit);
        }
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        /// <summary>
        /// The skin has only these four styles, each with white text, simple padding and no
        /// background texture, so on their own they draw nothing. Unity's skins carry many more
        /// styles, with textures and fonts.
        /// </summary>
        static GUIStyle S(string n, TextAnchor a, int pad) => new GUIStyle { name = n, alignment = a, padding = new RectOffset(pad, pad, pad / 2, pad / 2), normal = { textColor = Color.white } };
        public GUIStyle box { get; set; } = S("box", TextAnchor.UpperCenter, 4);
        public GUIStyle label { get; set; } = S("label", TextAnchor.UpperLeft, 2);
        public GUIStyle button { get; set; } = S("button", TextAnchor.MiddleCenter, 6);
        public GUIStyle textField { get; set; } = S("textfield", TextAnchor.UpperLeft, 3);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        internal static int s_nextId;
        public static int keyboardControl { get; set; }
        /// <summary>
        /// This is a plain string property here. Unity reads and writes the operating system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Each call returns the next value of a counter and ignores the focus type and rect. Unity
        /// gives a control the same id in every event of one frame.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++s_nextId;
        public static int GetControlID(FocusType focus, Rect position) => ++s_nextId;
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.GroupOffset;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.GroupOffset;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        // The screen buffer, top row first, drawn during Repaint.
        static Color32[] s_screen = new Color32[1920 * 1080];
        static GUISkin s_skin;
        static readonly List<Rect> s_groups = new List<Rect>();   // screen-space group rects (untransformed)

        public static GUISkin skin { get { if (s_skin == null) s_skin = ScriptableObject.CreateInstance<GUISkin>(); return s_skin; } set { s_skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // Reset before each behaviour's OnGUI.
        internal static void ResetState()
        {
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            depth = 0;
            matrix = Matrix4x4.identity;
            s_groups.Clear();
        }

        internal static Vector2 GroupOffset => s_groups.Count > 0 ? s_groups[s_groups.Count - 1].position : Vector2.zero;
        internal static Vector2 ToScreen(Vector2 p) => matrix.MultiplyPoint3x4(p + GroupOffset);
        static Matrix4x4 s_invOf = Matrix4x4.identity, s_inv = Matrix4x4.identity;
        internal static Vector2 ToLocal(Vector2 s)
        {
            Matrix4x4 m = matrix;
            if (m != s_invOf) { s_invOf = m; s_inv = m.inverse; }
            return (Vector2)s_inv.MultiplyPoint3x4(s) - GroupOffset;
        }
        static bool IsRepaint => Event.current == null || Event.current.type == EventType.Repaint;
        static bool Inside(Rect r)
        {
            Event e = Event.current;
            if (e == null) return false;
            Vector2 p = e.mousePosition;
            if (!r.Contains(p)) return false;
            if (s_groups.Count > 0) { Rect g = s_groups[s_groups.Count - 1]; if (!new Rect(0, 0, g.width, g.height).Contains(p)) return false; }
            return true;
        }

        public static void BeginGroup(Rect position) { Vector2 o = GroupOffset; s_groups.Add(new Rect(position.x + o.x, position.y + o.y, position.width, position.height)); }
        public static void EndGroup() { if (s_groups.Count > 0) s_groups.RemoveAt(s_groups.Count - 1); }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true, 0f);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null || !IsRepaint) return;
            Rect uv = new Rect(0, 0, 1, 1);
            float ta = imageAspect > 0 ? imageAspect : (float)image.width / image.height, ra = position.width / position.height;
            if (scaleMode == ScaleMode.ScaleToFit)
            {
                if (ra > ta) { float w = position.height * ta; position = new Rect(position.center.x - w / 2f, position.y, w, position.height); }
                else { float h = position.width / ta; position = new Rect(position.x, position.center.y - h / 2f, position.width, h); }
            }
            else if (scaleMode == ScaleMode.ScaleAndCrop)
            {
                if (ra > ta) { float h = ta / ra; uv = new Rect(0, (1 - h) / 2f, 1, h); }
                else { float w = ra / ta; uv = new Rect((1 - w) / 2f, 0, w, 1); }
            }
            Blit(position, image, uv, color, alphaBlend);
        }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null || !IsRepaint) return;
            Blit(position, image, texCoords, color, alphaBlend);
        }

        // A style background, nine-sliced by its border.
        internal static void DrawBackground(Rect r, Texture2D bg, RectOffset b)
        {
            if (bg == null || !IsRepaint) return;
            Color tint = color * backgroundColor;
            if (b == null || (b.left == 0 && b.right == 0 && b.top == 0 && b.bottom == 0) || r.width < b.horizontal || r.height < b.vertical)
            {
                Blit(r, bg, new Rect(0, 0, 1, 1), tint, true);
                return;
            }
            float tw = bg.width, th = bg.height;
            float[] xs = { r.x, r.x + b.left, r.xMax - b.right, r.xMax }, ys = { r.y, r.y + b.top, r.yMax - b.bottom, r.yMax };
            float[] us = { 0, b.left / tw, 1 - b.right / tw, 1 }, vs = { 1, 1 - b.top / th, b.bottom / th, 0 };
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++)
                {
                    if (xs[i + 1] <= xs[i] || ys[j + 1] <= ys[j]) continue;
                    Blit(Rect.MinMaxRect(xs[i], ys[j], xs[i + 1], ys[j + 1]), bg, Rect.MinMaxRect(us[i], vs[j + 1], us[i + 1], vs[j]), tint, true);
                }
        }

        // Draws are recorded during Repaint and copied into the screen buffer only when it is
        // read (ReadPixels, SaveScreen). A texture changed after a draw keeps its old pixels for
        // that draw (see Texture.Touch).
        struct Cmd
        {
            public Color32[] Px; public int W, H; public bool Repeat, Blend;
            public Rect R, Uv, Clip; public Vector2 Off; public Color Tint; public Matrix4x4 M;
        }
        static readonly List<Cmd> s_cmds = new List<Cmd>();
        static readonly List<Texture> s_marked = new List<Texture>();
        static bool s_needClear;

        static void Blit(Rect r, Texture tex, Rect uv, Color tint, bool alphaBlend)
        {
            if (tex.m_px == null || r.width == 0 || r.height == 0) return;
            Vector2 off = GroupOffset;
            Rect clip = s_groups.Count > 0 ? s_groups[s_groups.Count - 1] : new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
            Rect lr = Rect.MinMaxRect(Math.Max(r.xMin + off.x, clip.xMin), Math.Max(r.yMin + off.y, clip.yMin), Math.Min(r.xMax + off.x, clip.xMax), Math.Min(r.yMax + off.y, clip.yMax));
            if (lr.width <= 0 || lr.height <= 0) return;
            if (!tex.m_drawn) { tex.m_drawn = true; s_marked.Add(tex); }
            s_cmds.Add(new Cmd { Px = tex.m_px, W = tex.m_w, H = tex.m_h, Repeat = tex.wrapMode == TextureWrapMode.Repeat, Blend = alphaBlend, R = r, Uv = uv, Clip = lr, Off = off, Tint = tint, M = matrix });
        }

        // The screen buffer (top row first) with every recorded draw applied.
        internal static Color32[] Pixels { get { Flush(); return s_screen; } }

        internal static void Flush()
        {
            if (s_needClear)
            {
                var black = new Color32(0, 0, 0, 255);
                for (int i = 0; i < s_screen.Length; i++) s_screen[i] = black;
                s_needClear = false;
            }
            foreach (Cmd c in s_cmds) Raster(c);
            s_cmds.Clear();
            foreach (Texture t in s_marked) t.m_drawn = false;
            s_marked.Clear();
        }

        // Starts a new screen: cleared to black, nothing drawn.
        internal static void Clear()
        {
            s_cmds.Clear();
            foreach (Texture t in s_marked) t.m_drawn = false;
            s_marked.Clear();
            s_needClear = true;
        }

        // Nearest sampling, tint, alpha blend, through the matrix and group of the draw.
        static void Raster(Cmd k)
        {
            Color32[] src = k.Px, dst = s_screen;
            int tw = k.W, th = k.H, sw = Screen.width, sh = Screen.height;
            Rect r = k.R, uv = k.Uv, lr = k.Clip;
            Vector2 off = k.Off;
            // screen = A * (local + off) + t
            float a = k.M.m00, b = k.M.m01, c = k.M.m10, d = k.M.m11, tx = k.M.m03, ty = k.M.m13;
            float det = a * d - b * c;
            if (Math.Abs(det) < 1e-9f) return;
            float ia = d / det, ib = -b / det, ic = -c / det, id = a / det;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Vector2 p in new[] { lr.min, lr.max, new Vector2(lr.xMin, lr.yMax), new Vector2(lr.xMax, lr.yMin) })
            {
                float sx = a * p.x + b * p.y + tx, sy = c * p.x + d * p.y + ty;
                x0 = Math.Min(x0, sx); x1 = Math.Max(x1, sx); y0 = Math.Min(y0, sy); y1 = Math.Max(y1, sy);
            }
            int px0 = Math.Max(0, (int)Math.Floor(x0)), px1 = Math.Min(sw, (int)Math.Ceiling(x1));
            int py0 = Math.Max(0, (int)Math.Floor(y0)), py1 = Math.Min(sh, (int)Math.Ceiling(y1));
            if (px1 <= px0 || py1 <= py0) return;
            int tr = (int)(Mathf.Clamp01(k.Tint.r) * 256), tg = (int)(Mathf.Clamp01(k.Tint.g) * 256), tb = (int)(Mathf.Clamp01(k.Tint.b) * 256), ta = (int)(Mathf.Clamp01(k.Tint.a) * 256);
            bool axis = b == 0 && c == 0;
            // Without rotation each column and row maps to one texel column and row.
            int[] cols = null, rows = null;
            if (axis)
            {
                cols = new int[px1 - px0]; rows = new int[py1 - py0];
                for (int px = px0; px < px1; px++)
                {
                    float lx = ia * (px + 0.5f - tx);
                    cols[px - px0] = lx < lr.xMin || lx >= lr.xMax ? -1 : Texel(uv.x + (lx - off.x - r.x) / r.width * uv.width, tw, k.Repeat);
                }
                for (int py = py0; py < py1; py++)
                {
                    float ly = id * (py + 0.5f - ty);
                    rows[py - py0] = ly < lr.yMin || ly >= lr.yMax ? -1 : Texel(uv.y + (1f - (ly - off.y - r.y) / r.height) * uv.height, th, k.Repeat);
                }
            }
            for (int py = py0; py < py1; py++)
            {
                float cy = py + 0.5f - ty;
                int ry = axis ? rows[py - py0] : 0;
                if (ry < 0) continue;
                for (int px = px0; px < px1; px++)
                {
                    int ix, iy;
                    if (axis) { ix = cols[px - px0]; if (ix < 0) continue; iy = ry; }
                    else
                    {
                        float cx = px + 0.5f - tx;
                        float lx = ia * cx + ib * cy, ly = ic * cx + id * cy;   // local + off
                        if (lx < lr.xMin || lx >= lr.xMax || ly < lr.yMin || ly >= lr.yMax) continue;
                        ix = Texel(uv.x + (lx - off.x - r.x) / r.width * uv.width, tw, k.Repeat);
                        iy = Texel(uv.y + (1f - (ly - off.y - r.y) / r.height) * uv.height, th, k.Repeat);
                    }
                    Color32 s = src[iy * tw + ix];
                    int sa = s.a * ta >> 8;
                    int o = py * sw + px;
                    if (!k.Blend) { dst[o] = new Color32((byte)(s.r * tr >> 8), (byte)(s.g * tg >> 8), (byte)(s.b * tb >> 8), (byte)sa); continue; }
                    if (sa == 0) continue;
                    if (sa >= 255 && tr == 256 && tg == 256 && tb == 256) { dst[o] = s; continue; }
                    Color32 q = dst[o];
                    int na = 255 - sa;
                    dst[o] = new Color32((byte)(((s.r * tr >> 8) * sa + q.r * na) / 255), (byte)(((s.g * tg >> 8) * sa + q.g * na) / 255),
                        (byte)(((s.b * tb >> 8) * sa + q.b * na) / 255), (byte)Math.Min(255, sa + q.a * na / 255));
                }
            }
        }

        static int Texel(float u, int n, bool repeat)
        {
            int i = (int)Math.Floor(u * n);
            if (repeat) return ((i % n) + n) % n;
            return i < 0 ? 0 : i >= n ? n - 1 : i;
        }

        static void DrawContent(Rect r, GUIContent content, GUIStyle style, bool hot)
        {
            if (!IsRepaint) return;
            style = style ?? GUIStyle.none;
            style.Draw(r, content, hot, hot && Input.GetMouseButton(0), false, false);
        }
        public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => DrawContent(position, content, style, false);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => DrawContent(position, content, style, false);
        /// <summary>
        /// This stub returns true on any MouseUp inside the rect, even if the button was never
        /// pressed first. It consumes MouseDown but sets no hot control. Unity records the pressed
        /// control in hotControl and reports a click only when the press and the release both land
        /// on the same button.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            if (e == null) return false;
            bool inside = Inside(position);
            switch (e.type)
            {
                case EventType.Repaint:
                    DrawContent(position, content, style, inside && enabled);
                    return false;
                case EventType.MouseDown:
                    if (inside && enabled) e.Use();
                    return false;
                case EventType.MouseUp:
                    if (inside && enabled) { e.Use(); changed = true; return true; }
                    return false;
            }
            return false;
        }
        public static string TextField(Rect position, string text) => TextField(position, text, -1, skin.textField);
        /// <summary>
        /// Editing here only appends one printable character or removes the last one on Backspace.
        /// Unity's text field also has a cursor, selection, arrow keys and copy and paste. No text
        /// appears on screen either, because GUIStyle.Draw in this stub draws none.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            text = text ?? "";
            Event e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.Repaint:
                    DrawContent(position, new GUIContent(text), style, Inside(position));
                    break;
                case EventType.MouseDown:
                    if (enabled && Inside(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (enabled && GUIUtility.keyboardControl == id && e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                        e.Use();
                    }
                    else if (enabled && GUIUtility.keyboardControl == id && e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength < 0 || text.Length < maxLength) { text += e.character; changed = true; }
                        e.Use();
                    }
                    break;
            }
            return text;
        }
    }
}
