/*
 * Draws a Western-styled pixel UI in Unity IMGUI from bitmaps and textures that are built in code
 * on first use and kept in static fields. BuildFont and BuildBody each pack glyph bitmaps into a
 * point-filtered white atlas. Text, Ink and Body resolve each character through Split or
 * BodyGlyph, measure the string, shift it for the horizontal anchor, round to whole pixels and
 * stamp glyph cells tinted through GUI.color. Body first runs ParseTags, which fills the shared
 * _segs list that SegsWidth and the draw loop then read. Panel and gauge methods draw only on
 * Repaint events, snapping rects to the px grid and layering flat fills from Gfx.Fill with tiled
 * textures.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.UI
{
    // Western-styled pixel UI kit: a bold outlined 7-row display font, a 9-row body font
    // with lowercase and inline tags, and small procedurally built textures (planks, paper,
    // rope, nails, star, pocket watch) drawn through IMGUI and snapped to whole pixels.
    //
    // Two text roles: Text()/Ink() for the capitals-only display font, Body() for readable
    // running text (stats, effects, tooltips).
    public static class West
    {
        /// <summary>
        /// Each colour is parsed once when the class initialises. The Hi/base/Lo triples give a
        /// highlight, a base and a shade of one hue.
        /// </summary>
        public static readonly Color Outline = Hex("#1a0d06");
        public static readonly Color InkDark = Hex("#2e1609");
        public static readonly Color GoldHi = Hex("#fff3b8");
        public static readonly Color Gold = Hex("#f7c948");
        public static readonly Color GoldLo = Hex("#c9821e");
        public static readonly Color RedHi = Hex("#ffb08a");
        public static readonly Color Red = Hex("#f2553a");
        public static readonly Color RedLo = Hex("#a8221a");
        public static readonly Color CreamHi = Hex("#ffffff");
        public static readonly Color Cream = Hex("#f4e7c6");
        public static readonly Color CreamLo = Hex("#cdb68a");

        // Frame and canvas colours; tint is chosen by the caller.
        public static readonly Color Paper = Hex("#ead2a0");
        public static readonly Color PaperHi = Hex("#f7e6be");
        public static readonly Color PaperLo = Hex("#c09a5e");
        public static readonly Color Leather = Hex("#3b2014");
        public static readonly Color LeatherHi = Hex("#5c3420");
        public static readonly Color LeatherLo = Hex("#24120a");
        public static readonly Color Brass = Hex("#e0b04c");
        public static readonly Color BrassHi = Hex("#fff0a0");
        public static readonly Color BrassLo = Hex("#8a5e1a");

        /// <summary>
        /// Frame pixel size for the display font at the current Gfx.Scale, rounded to a whole
        /// number and never below 2. For example, Scale 1.4 gives Round(4.2) = 4.
        /// </summary>
        public static float Big => Mathf.Max(2f, Mathf.Round(3f * Gfx.Scale));
        /// <summary>
        /// Same rule with a factor of 2: Scale 1.4 gives Round(2.8) = 3, and Scale 0.5 gives 1,
        /// which is raised to 2.
        /// </summary>
        public static float Small => Mathf.Max(2f, Mathf.Round(2f * Gfx.Scale));

        /// <summary>
        /// The success flag from TryParseHtmlString is ignored; whatever colour the call wrote to c
        /// is returned.
        /// </summary>
        private static Color Hex(string h)
        {
            ColorUtility.TryParseHtmlString(h, out var c);
            return c;
        }

        // ---------------- font ----------------
        // 7-row caps. Accented capitals are the base glyph plus a mark drawn above it.
        private static readonly Dictionary<char, string[]> Glyphs = new Dictionary<char, string[]>
        {
            {'A', new[]{".###.","#...#","#...#","#####","#...#","#...#","#...#"}},
            {'B', new[]{"####.","#...#","#...#","####.","#...#","#...#","####."}},
            {'C', new[]{".###.","#...#","#....","#....","#....","#...#",".###."}},
            {'D', new[]{"####.","#...#","#...#","#...#","#...#","#...#","####."}},
            {'E', new[]{"#####","#....","#....","####.","#....","#....","#####"}},
            {'F', new[]{"#####","#....","#....","####.","#....","#....","#...."}},
            {'G', new[]{".###.","#...#","#....","#.###","#...#","#...#",".####"}},
            {'H', new[]{"#...#","#...#","#...#","#####","#...#","#...#","#...#"}},
            {'I', new[]{"###",".#.",".#.",".#.",".#.",".#.","###"}},
            {'J', new[]{"..###","...#.","...#.","...#.","...#.","#..#.",".##.."}},
            {'K', new[]{"#...#","#..#.","#.#..","##...","#.#..","#..#.","#...#"}},
            {'L', new[]{"#....","#....","#....","#....","#....","#....","#####"}},
            {'M', new[]{"#...#","##.##","#.#.#","#.#.#","#...#","#...#","#...#"}},
            {'N', new[]{"#...#","#...#","##..#","#.#.#","#..##","#...#","#...#"}},
            {'O', new[]{".###.","#...#","#...#","#...#","#...#","#...#",".###."}},
            {'P', new[]{"####.","#...#","#...#","####.","#....","#....","#...."}},
            {'Q', new[]{".###.","#...#","#...#","#...#","#.#.#","#..#.",".##.#"}},
            {'R', new[]{"####.","#...#","#...#","####.","#.#..","#..#.","#...#"}},
            {'S', new[]{".####","#....","#....",".###.","....#","....#","####."}},
            {'T', new[]{"#####","..#..","..#..","..#..","..#..","..#..","..#.."}},
            {'U', new[]{"#...#","#...#","#...#","#...#","#...#","#...#",".###."}},
            {'V', new[]{"#...#","#...#","#...#",".#.#.",".#.#.","..#..","..#.."}},
            {'W', new[]{"#...#","#...#","#...#","#.#.#","#.#.#","#.#.#",".#.#."}},
            {'X', new[]{"#...#","#...#",".#.#.","..#..",".#.#.","#...#","#...#"}},
            {'Y', new[]{"#...#","#...#",".#.#.","..#..","..#..","..#..","..#.."}},
            {'Z', new[]{"#####","....#","...#.","..#..",".#...","#....","#####"}},
            {'0', new[]{".###.","#...#","#..##","#.#.#","##..#","#...#",".###."}},
            {'1', new[]{".#.","##.",".#.",".#.",".#.",".#.","###"}},
            {'2', new[]{".###.","#...#","....#","...#.","..#..",".#...","#####"}},
            {'3', new[]{"####.","....#","....#",".###.","....#","....#","####."}},
            {'4', new[]{"...#.","..##.",".#.#.","#..#.","#####","...#.","...#."}},
            {'5', new[]{"#####","#....","####.","....#","....#","#...#",".###."}},
            {'6', new[]{"..##.",".#...","#....","####.","#...#","#...#",".###."}},
            {'7', new[]{"#####","....#","...#.","..#..",".#...",".#...",".#..."}},
            {'8', new[]{".###.","#...#","#...#",".###.","#...#","#...#",".###."}},
            {'9', new[]{".###.","#...#","#...#",".####","....#","...#.",".##.."}},
            {'!', new[]{"#","#","#","#","#",".","#"}},
            {'?', new[]{".###.","#...#","....#","...#.","..#..",".....","..#.."}},
            {':', new[]{".","#","#",".","#","#","."}},
            {'.', new[]{".",".",".",".",".","#","#"}},
            {',', new[]{"..","..","..","..",".#",".#","#."}},
            {'\'',new[]{"#","#",".",".",".",".","."}},
            {'"', new[]{"#.#","#.#","...","...","...","...","..."}},
            {'-', new[]{"...","...","...","###","...","...","..."}},
            {'+', new[]{".....","..#..","..#..","#####","..#..","..#..","....."}},
            {'/', new[]{"....#","....#","...#.","..#..",".#...","#....","#...."}},
            {'%', new[]{"##..#","##..#","...#.","..#..",".#...","#..##","#..##"}},
            {'$', new[]{"..#..",".####","#.#..",".###.","..#.#","####.","..#.."}},
            {'#', new[]{".#.#.",".#.#.","#####",".#.#.","#####",".#.#.",".#.#."}},
            {'(', new[]{"..#",".#.","#..","#..","#..",".#.","..#"}},
            {')', new[]{"#..",".#.","..#","..#","..#",".#.","#.."}},
            {'&', new[]{".##..","#..#.","#.#..",".#...","#.#.#","#..#.",".##.#"}},
            {'_', new[]{".....",".....",".....",".....",".....",".....","#####"}},
            {'*', new[]{"..#..","#.#.#",".###.","#####",".###.","#.#.#","..#.."}},
            {'x', new[]{".....",".....","#...#",".#.#.","..#..",".#.#.","#...#"}},
            {'>', new[]{"#...",".#..","..#.","...#","..#.",".#..","#..."}},
            {'→', new[]{"......","...#..","....#.","######","....#.","...#..","......"}},
            {'<', new[]{"...#","..#.",".#..","#...",".#..","..#.","...#"}},
            {'=', new[]{".....",".....","#####",".....","#####",".....","....."}},
            {'[', new[]{"##","#.","#.","#.","#.","#.","##"}},
            {']', new[]{"##",".#",".#",".#",".#",".#","##"}},
        };

        /// <summary>
        /// Two-row accent bitmaps, packed after the glyphs and drawn 3 source pixels above a base
        /// letter. None of these keys is also a Glyphs key, so each one is packed as a mark-only
        /// cell. Typed on its own, such a character does not resolve through Split and advances
        /// like a space.
        /// </summary>
        private static readonly Dictionary<char, string[]> Marks = new Dictionary<char, string[]>
        {
            {'´', new[]{"...#.","..#.."}},
            {'`', new[]{".#...","..#.."}},
            {'^', new[]{"..#..",".#.#."}},
            {'¨', new[]{".#.#.","....."}},
            {'~', new[]{".#..#","#.##."}},
        };

        /// <summary>
        /// Uv is the glyph's cell in normalised atlas coordinates. W is its advance width in source
        /// pixels: the bitmap width plus one bold column for display glyphs, or the bare width for
        /// marks and body glyphs.
        /// </summary>
        private struct G { public Rect Uv; public int W; }
        private static Texture2D _atlas;
        private static readonly Dictionary<char, G> _g = new Dictionary<char, G>();
        /// <summary>
        /// Each glyph owns a 9-pixel-wide cell. The widest bitmap, the arrow, is 6 columns, so even
        /// with the bold column it fits with room to spare. Rows is the display glyph height.
        /// </summary>
        private const int Cell = 9, Rows = 7;

        /// <summary>
        /// Runs its body only once; every display-text entry point calls it first, and later calls
        /// return at once because _atlas is set. Each key of Glyphs and then of Marks gets the cell
        /// at its index in order, and its G entry records that cell.
        /// </summary>
        private static void BuildFont()
        {
            if (_atlas != null) return;
            var order = new List<char>(Glyphs.Keys);
            foreach (var c in Marks.Keys) order.Add(c);
            // The atlas is one row of cells. For example, 70 keys give a 630 x 8 texture.
            int w = order.Count * Cell, h = 8;   // 7 rows + 1 spare row
            _atlas = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // A zeroed Color32 array sets every pixel to transparent before glyphs are stamped, so
            // unlit columns and the spare top row stay empty.
            var px = new Color32[w * h];
            _atlas.SetPixels32(px);
            for (int i = 0; i < order.Count; i++)
            {
                char c = order[i];
                bool markOnly = Marks.ContainsKey(c) && !Glyphs.ContainsKey(c);
                var ps = markOnly ? Marks[c] : Glyphs[c];
                // pw is the widest row, so ragged rows cannot make a glyph narrower than its
                // widest part.
                int pw = 0; foreach (var s in ps) pw = Mathf.Max(pw, s.Length);
                // Display glyphs get one extra column to hold the bold smear. 'A' is 5 wide, so
                // its advance is 6.
                int adv = markOnly ? pw : pw + 1;
                for (int r = 0; r < ps.Length; r++)
                    for (int col = 0; col < adv; col++)
                    {
                        // Columns past the end of a row read as unlit, which lets the loop reach
                        // the extra column.
                        bool on = col < ps[r].Length && ps[r][col] == '#';
                        // Bold: an unlit pixel right of a lit one is filled in, unless the
                        // pixel after it is lit too (that would close a gap). Marks stay thin.
                        if (!markOnly && !on && col > 0 && col - 1 < ps[r].Length && ps[r][col - 1] == '#'
                            && (col + 1 >= ps[r].Length || ps[r][col + 1] != '#')) on = true;
                        // Texture rows count upward, so source row 0 (the top) is written to atlas
                        // row 6 and row 6 to atlas row 0.
                        if (on) _atlas.SetPixel(i * Cell + col, 6 - r, Color.white);
                    }
                // The UV spans only the 7 glyph rows (7/8 of the height) and adv columns of this
                // cell, so the spare row and the unused cell width are never sampled.
                _g[c] = new G { Uv = new Rect((float)(i * Cell) / w, 0f, (float)adv / w, Rows / (float)h), W = adv };
            }
            // Apply uploads the SetPixel writes; until it runs, draws would sample the cleared
            // texture.
            _atlas.Apply();
        }

        // Accented letters decompose to a base letter + a mark glyph. Input is upper-cased first.
        private static bool Split(char c, out char baseCh, out char mark)
        {
            // '\0' means no mark; callers test for it before drawing one.
            mark = '\0';
            // Upper-casing first lets lowercase accented input reach the same cases: 'é' becomes
            // 'É', then 'E' with '´'. Plain 'x' also becomes 'X' here, so the display font draws
            // it as a capital.
            baseCh = char.ToUpperInvariant(c);
            switch (baseCh)
            {
                case 'Á': baseCh = 'A'; mark = '´'; break;
                case 'À': baseCh = 'A'; mark = '`'; break;
                case 'Â': baseCh = 'A'; mark = '^'; break;
                case 'Ä': baseCh = 'A'; mark = '¨'; break;
                case 'Ã': baseCh = 'A'; mark = '~'; break;
                case 'Å': baseCh = 'A'; mark = '^'; break;
                case 'É': baseCh = 'E'; mark = '´'; break;
                case 'È': baseCh = 'E'; mark = '`'; break;
                case 'Ê': baseCh = 'E'; mark = '^'; break;
                case 'Ë': baseCh = 'E'; mark = '¨'; break;
                case 'Í': baseCh = 'I'; mark = '´'; break;
                case 'Ì': baseCh = 'I'; mark = '`'; break;
                case 'Î': baseCh = 'I'; mark = '^'; break;
                case 'Ï': baseCh = 'I'; mark = '¨'; break;
                case 'Ó': baseCh = 'O'; mark = '´'; break;
                case 'Ò': baseCh = 'O'; mark = '`'; break;
                case 'Ô': baseCh = 'O'; mark = '^'; break;
                case 'Ö': baseCh = 'O'; mark = '¨'; break;
                case 'Õ': baseCh = 'O'; mark = '~'; break;
                // These cases map to a bare base letter with no mark, so the stroke or cedilla is
                // not drawn.
                case 'Ø': baseCh = 'O'; break;
                case 'Ú': baseCh = 'U'; mark = '´'; break;
                case 'Ù': baseCh = 'U'; mark = '`'; break;
                case 'Û': baseCh = 'U'; mark = '^'; break;
                case 'Ü': baseCh = 'U'; mark = '¨'; break;
                case 'Ñ': baseCh = 'N'; mark = '~'; break;
                case 'Ç': baseCh = 'C'; break;
                case 'Ý': baseCh = 'Y'; mark = '´'; break;
                // ToUpperInvariant leaves 'ß' unchanged because it has no single-character
                // capital, so this case is reachable and draws an 'S'.
                case 'ß': baseCh = 'S'; break;
                // The multiplication sign is the only input that reaches the small 'x' glyph,
                // since a typed 'x' was already upper-cased above.
                case '×': baseCh = 'x'; break;
            }
            // The mark may be set even when this returns false; callers then treat the character
            // as unknown and skip it.
            return Glyphs.ContainsKey(baseCh);
        }

        // Advance width; a space or an unknown character advances 4 source pixels.
        public static float Measure(string text, float px)
        {
            BuildFont();
            if (string.IsNullOrEmpty(text)) return 0f;
            float w = 0f;
            foreach (char raw in text)
            {
                // Spaces have no glyph and advance a fixed 4 source pixels.
                if (raw == ' ') { w += 4f * px; continue; }
                if (!Split(raw, out var b, out _)) { w += 4f * px; continue; }
                // Each glyph adds its advance plus a 1-pixel gap; marks add no width.
                w += (_g[b].W + 1) * px;
            }
            // The gap after the last glyph is dropped. At px 2, "AB" gives (6+1)*2 + (6+1)*2 - 2 =
            // 26. A lone space gives 4*2 - 2 = 6.
            return Mathf.Max(0f, w - px);
        }

        /// <summary>
        /// Marks are drawn 3 px above y, so accented capitals reach outside this height.
        /// </summary>
        public static float LineH(float px) => Rows * px;

        /// <summary>
        /// Draws only on Repaint. Only the horizontal part of align is used; y is always the top of
        /// the glyph row. The text is drawn in two full passes, shadow and outline for every glyph
        /// first and then the colour bands. That way no outline drawn later covers a neighbour's
        /// face.
        /// </summary>
        public static void Text(float x, float y, string text, float px, Color hi, Color mid, Color lo, TextAnchor align = TextAnchor.UpperLeft, float alpha = 1f, Color? outline = null, float clipMinX = float.MinValue, float clipMaxX = float.MaxValue)
        {
            if (string.IsNullOrEmpty(text) || Event.current == null || Event.current.type != EventType.Repaint) return;
            BuildFont();
            // The string is measured before drawing so the anchor can shift x.
            float w = Measure(text, px);
            switch (align)
            {
                case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: x -= w / 2f; break;
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: x -= w; break;
            }
            // Rounding the origin keeps every stamped pixel on the screen grid, since all later
            // offsets are multiples of px.
            x = Mathf.Round(x); y = Mathf.Round(y);
            var ol = outline ?? Outline;

            // GUI.color is changed per pass and per band, and the caller's value is restored at
            // the end.
            var prev = GUI.color;
            for (int pass = 0; pass < 2; pass++)
            {
                float cx = x;
                foreach (char raw in text)
                {
                    // The clip test runs at each glyph's start, so a glyph that starts just inside
                    // clipMaxX is still drawn whole.
                    if (cx > clipMaxX) break;
                    if (raw == ' ') { cx += 4f * px; continue; }
                    if (!Split(raw, out var b, out var mark)) { cx += 4f * px; continue; }
                    var G = _g[b];
                    // A glyph wholly left of clipMinX is skipped without drawing; past
                    // clipMaxX the loop simply stops.
                    if (cx + (G.W + 2) * px < clipMinX) { cx += (G.W + 1) * px; continue; }
                    var r = new Rect(cx, y, G.W * px, Rows * px);
                    // mg needs a value before the conditional TryGetValue; it is only read when
                    // hasMark is true.
                    var mg = default(West.G);
                    bool hasMark = mark != '\0' && _g.TryGetValue(mark, out mg);
                    // The mark is centred over the glyph in whole source pixels, 3 px above its
                    // top and 2 px tall. For 'E' (W 6) with '´' (W 5), the offset is Round(0.5),
                    // which Mathf.Round takes to 0, so the mark starts at the glyph's left edge.
                    Rect mr = hasMark ? new Rect(
                        cx + Mathf.Round((G.W - mg.W) / 2f) * px,
                        y - 3f * px, mg.W * px, 2f * px) : default;

                    if (pass == 0)
                    {
                        // Drop shadow, then an 8-way outline in the outline colour.
                        GUI.color = new Color(0f, 0f, 0f, 0.45f * alpha);
                        // The shadow is offset 1 px right and 2 px down at 45% black.
                        Draw(new Rect(r.x + px, r.y + 2f * px, r.width, r.height), G.Uv);
                        if (hasMark) Draw(new Rect(mr.x + px, mr.y + 2f * px, mr.width, mr.height), MarkUv(mg));
                        GUI.color = new Color(ol.r, ol.g, ol.b, ol.a * alpha);
                        // Eight copies offset by one px in every direction build a 1-px outline
                        // around the glyph's lit pixels.
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dx = -1; dx <= 1; dx++)
                                if (dx != 0 || dy != 0)
                                {
                                    Draw(new Rect(r.x + dx * px, r.y + dy * px, r.width, r.height), G.Uv);
                                    if (hasMark) Draw(new Rect(mr.x + dx * px, mr.y + dy * px, mr.width, mr.height), MarkUv(mg));
                                }
                    }
                    else
                    {
                        // Three horizontal bands over the glyph rows: light top row,
                        // base colour middle, dark bottom. Marks take the light colour.
                        Band(r, G.Uv, 0, 1, px, hi, alpha);
                        // Band rows 0, 1 to 3 and 4 to 6 together cover all 7 glyph rows exactly
                        // once.
                        Band(r, G.Uv, 1, 3, px, mid, alpha);
                        Band(r, G.Uv, 4, 3, px, lo, alpha);
                        if (hasMark)
                        {
                            GUI.color = new Color(hi.r, hi.g, hi.b, hi.a * alpha);
                            Draw(mr, MarkUv(mg));
                        }
                    }
                    // Both passes advance by the same rule as Measure, so the second pass lands on
                    // the first.
                    cx += (G.W + 1) * px;
                }
            }
            GUI.color = prev;
        }

        // Solid ink: one colour, no outline, no shading bands.
        public static void Ink(float x, float y, string text, float px, Color c, TextAnchor align = TextAnchor.UpperCenter, float alpha = 1f)
        {
            // Unlike Text, this defaults to UpperCenter, has no clipping and sets GUI.color once
            // for the whole string.
            if (string.IsNullOrEmpty(text) || Event.current == null || Event.current.type != EventType.Repaint) return;
            BuildFont();
            float w = Measure(text, px);
            switch (align)
            {
                case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: x -= w / 2f; break;
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: x -= w; break;
            }
            x = Mathf.Round(x); y = Mathf.Round(y);
            var prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
            float left = x;
            foreach (char raw in text)
            {
                if (raw == ' ') { left += 4f * px; continue; }
                if (!Split(raw, out var b, out var mark)) { left += 4f * px; continue; }
                var G = _g[b];
                Draw(new Rect(left, y, G.W * px, Rows * px), G.Uv);
                // Marks use the same placement as in Text and share the single ink colour.
                if (mark != '\0' && _g.TryGetValue(mark, out var mg))
                    Draw(new Rect(left + Mathf.Round((G.W - mg.W) / 2f) * px, y - 3f * px, mg.W * px, 2f * px), MarkUv(mg));
                left += (G.W + 1) * px;
            }
            GUI.color = prev;
        }

        // One-tint overload: highlight and shade are derived from the tint.
        public static void Text(float x, float y, string text, float px, Color c, TextAnchor align = TextAnchor.UpperCenter, float alpha = 1f)
            => Text(x, y, text, px, Color.Lerp(c, Color.white, .55f), c, Color.Lerp(c, Color.black, .32f), align, alpha);

        /// <summary>
        /// Marks occupy source rows 0 and 1, stored at atlas rows 6 and 5. A y of 5/8 with height
        /// 2/8 selects exactly those two rows from the mark's cell.
        /// </summary>
        private static Rect MarkUv(G mg)
            => new Rect(mg.Uv.x, mg.Uv.y + 5f / 8f, mg.Uv.width, 2f / 8f);

        private static void Band(Rect r, Rect uv, int row0, int rows, float px, Color c, float alpha)
        {
            GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
            // This must match the atlas height set in BuildFont.
            float atlasH = 8f;
            // Converts a top-down row range into the atlas's bottom-up UV. Rows 0 to 0 give y 6/8
            // (atlas row 6); rows 4 to 6 give y 0 with height 3/8.
            var buv = new Rect(uv.x, (Rows - row0 - rows) / atlasH, uv.width, rows / atlasH);
            Draw(new Rect(r.x, r.y + row0 * px, r.width, rows * px), buv);
        }

        /// <summary>
        /// Always samples the display atlas; Body draws its own glyphs from _bodyAtlas directly.
        /// </summary>
        private static void Draw(Rect r, Rect uv)
        {
            GUI.DrawTextureWithTexCoords(r, _atlas, uv);
        }

        // ---------------- body font ----------------
        // 9-row atlas holding the display capitals plus lowercase with descenders. Drawn flat
        // in one colour, with an optional drop shadow and inline tags.

        private static readonly Dictionary<char, string[]> Lower = new Dictionary<char, string[]>
        {
            {'a', new[]{".....",".....",".###.","....#",".####","#...#",".####",".....","....."}},
            {'b', new[]{"#....","#....","####.","#...#","#...#","#...#","####.",".....","....."}},
            {'c', new[]{".....",".....",".###.","#....","#....","#....",".###.",".....","....."}},
            {'d', new[]{"....#","....#",".####","#...#","#...#","#...#",".####",".....","....."}},
            {'e', new[]{".....",".....",".###.","#...#","#####","#....",".###.",".....","....."}},
            {'f', new[]{"..##",".#..","####",".#..",".#..",".#..",".#..","....","...."}},
            {'g', new[]{".....",".....",".####","#...#","#...#","#...#",".####","....#",".###."}},
            {'h', new[]{"#....","#....","####.","#...#","#...#","#...#","#...#",".....","....."}},
            {'i', new[]{".#.","...","##.",".#.",".#.",".#.","###","...","..."}},
            {'j', new[]{"..#","...",".##","..#","..#","..#","..#","#.#",".#."}},
            {'k', new[]{"#...","#...","#..#","#.#.","##..","#.#.","#..#","....","...."}},
            {'l', new[]{"##.",".#.",".#.",".#.",".#.",".#.","###","...","..."}},
            {'m', new[]{".....",".....","##.#.","#.#.#","#.#.#","#.#.#","#.#.#",".....","....."}},
            {'n', new[]{".....",".....","####.","#...#","#...#","#...#","#...#",".....","....."}},
            {'o', new[]{".....",".....",".###.","#...#","#...#","#...#",".###.",".....","....."}},
            {'p', new[]{".....",".....","####.","#...#","#...#","#...#","####.","#....","#...."}},
            {'q', new[]{".....",".....",".####","#...#","#...#","#...#",".####","....#","....#"}},
            {'r', new[]{".....",".....","#.##.","##..#","#....","#....","#....",".....","....."}},
            {'s', new[]{".....",".....",".####","#....",".###.","....#","####.",".....","....."}},
            {'t', new[]{".#..",".#..","####",".#..",".#..",".#..","..##","....","...."}},
            {'u', new[]{".....",".....","#...#","#...#","#...#","#...#",".####",".....","....."}},
            {'v', new[]{".....",".....","#...#","#...#",".#.#.",".#.#.","..#..",".....","....."}},
            {'w', new[]{".....",".....","#...#","#...#","#.#.#","#.#.#",".#.#.",".....","....."}},
            {'x', new[]{".....",".....","#...#",".#.#.","..#..",".#.#.","#...#",".....","....."}},
            {'y', new[]{".....",".....","#...#","#...#","#...#","#...#",".####","....#",".###."}},
            {'z', new[]{".....",".....","#####","...#.","..#..",".#...","#####",".....","....."}},
            {';', new[]{".",".","#",".",".","#","#","#","."}},
            {'°', new[]{".#.","#.#",".#.","...","...","...","...","...","..."}},
            {'|', new[]{"#","#","#","#","#","#","#","#","."}},
        };
        /// <summary>
        /// Body glyphs are 9 rows: the 7 display rows plus 2 rows for descenders.
        /// </summary>
        private const int BodyRows = 9;

        private static Texture2D _bodyAtlas;
        private static readonly Dictionary<char, G> _bg = new Dictionary<char, G>();

        /// <summary>
        /// Builds the body atlas once. Capitals, digits and punctuation come from Glyphs, and Lower
        /// adds the remaining keys; 'x' is in both and is added only once. Unlike BuildFont, no
        /// bold smear is applied.
        /// </summary>
        private static void BuildBody()
        {
            if (_bodyAtlas != null) return;
            var order = new List<char>(Glyphs.Keys);
            foreach (var c in Lower.Keys) if (!order.Contains(c)) order.Add(c);
            // One cell per character, 9 pixels wide, with a spare row above the 9 body rows.
            int w = order.Count * Cell, h = 10;   // 9 body rows + 1 spare
            _bodyAtlas = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            _bodyAtlas.SetPixels32(new Color32[w * h]);
            for (int i = 0; i < order.Count; i++)
            {
                char c = order[i];
                // Lowercase comes from Lower, everything else from the display glyphs.
                var ps = Lower.ContainsKey(c) ? Lower[c] : Glyphs[c];
                // The advance is the bare widest row. Body glyphs are therefore one column
                // narrower than the same display glyph: 'A' is 5 here and 6 there.
                int adv = 0; foreach (var s in ps) adv = Mathf.Max(adv, s.Length);
                // Display glyphs have 7 rows, so they fill the top 7 body rows and share a top
                // line with lowercase ascenders, while descenders use rows 7 and 8.
                for (int r = 0; r < ps.Length && r < BodyRows; r++)
                    for (int col = 0; col < ps[r].Length; col++)
                        // Source row 0 (top) lands at atlas row BodyRows-1.
                        if (ps[r][col] == '#') _bodyAtlas.SetPixel(i * Cell + col, BodyRows - 1 - r, Color.white);
                // The UV takes all 9 body rows (9/10 of the height).
                _bg[c] = new G { Uv = new Rect((float)(i * Cell) / w, 0f, (float)adv / w, BodyRows / (float)h), W = adv };
            }
            _bodyAtlas.Apply();
        }

        /// <summary>
        /// Tries a direct lookup first, which covers lowercase, capitals, punctuation and the
        /// body-only symbols. Otherwise Split strips the accent: for lowercase input the lowercase
        /// base is used, so 'ñ' draws 'n' with '~'. Capitals keep the capital base. It reads _bg,
        /// so BuildBody must have run before it is called.
        /// </summary>
        private static bool BodyGlyph(char c, out G g, out char mark)
        {
            mark = '\0';
            // A direct hit returns no mark, since every key in _bg is an unaccented character.
            if (_bg.TryGetValue(c, out g)) return true;
            if (Split(c, out var b, out mark))
            {
                // Split upper-cased the base, so it is lowered again to find the lowercase body
                // glyph.
                var low = char.ToLowerInvariant(b);
                if (char.IsLower(c) && _bg.TryGetValue(low, out g)) return true;
                return _bg.TryGetValue(b, out g);
            }
            return false;
        }

        /// <summary>
        /// Line pitch: 9 glyph rows plus 2 px of leading.
        /// </summary>
        public static float BodyLineH(float px) => (BodyRows + 2) * px;

        /// <summary>
        /// Measures the raw characters without parsing tags, so tag text is counted as glyphs.
        /// BodyWidth measures tagged text.
        /// </summary>
        public static float BodyMeasure(string text, float px)
            => string.IsNullOrEmpty(text) ? 0f : BodyMeasure(text, 0, text.Length, px);

        /// <summary>
        /// Measures text[start .. start+len) with the same rule as Measure. At px 1, "ab" gives
        /// (5+1) + (5+1) - 1 = 11.
        /// </summary>
        private static float BodyMeasure(string text, int start, int len, float px)
        {
            BuildBody();
            if (len <= 0) return 0f;
            float w = 0f;
            for (int i = start; i < start + len; i++)
            {
                char raw = text[i];
                if (raw == ' ') { w += 4f * px; continue; }
                if (!BodyGlyph(raw, out var g, out _)) { w += 4f * px; continue; }
                w += (g.W + 1) * px;
            }
            return Mathf.Max(0f, w - px);
        }

        // Inline markup:
        //   <color=#rrggbb> … </color>   nested colours, restored on close
        //   <b> … </b>                   bold (glyphs stamped twice, 1px apart)

        private struct Seg { public int Start, Len; public Color C; public bool B; }
        /// <summary>
        /// ParseTags fills this list, and SegsWidth and Body read it straight after. Each parse
        /// clears it, so its contents hold only until the next Body, BodyWidth or BodyWrap call.
        /// </summary>
        private static readonly List<Seg> _segs = new List<Seg>();
        /// <summary>
        /// Holds the colour that was current at each open color tag, so a closing tag restores the
        /// enclosing colour.
        /// </summary>
        private static readonly List<Color> _tagStack = new List<Color>();

        /// <summary>
        /// Walks the text once and splits it into runs that share a colour and bold state.
        /// Recognised tags end the current run and are consumed. Any other '&lt;' stays in the text
        /// as a glyph. For example, "Hit &lt;color=#ff0000&gt;5&lt;/color&gt; foes" gives "Hit " in
        /// base colour, "5" in red and " foes" in base colour.
        /// </summary>
        private static void ParseTags(string text, Color baseC)
        {
            _segs.Clear();
            _tagStack.Clear();
            bool bold = false;
            var col = baseC;
            int i = 0, start = 0;
            while (i < text.Length)
            {
                if (text[i] == '<')
                {
                    // With no later '>', IndexOf returns -1 and the '<' is treated as plain text.
                    int close = text.IndexOf('>', i);
                    if (close > i)
                    {
                        bool known = true;
                        if (Tag(text, i + 1, close, "color="))
                        {
                            Flush(text, start, i, col, bold);
                            // The colour is pushed even if the parse below fails, so the matching
                            // close still pops back to the right colour.
                            _tagStack.Add(col);
                            // i + 7 skips "<color=". The parsed colour keeps baseC's alpha, so
                            // tags cannot change transparency.
                            if (ColorUtility.TryParseHtmlString(text.Substring(i + 7, close - i - 7), out var parsed))
                                col = new Color(parsed.r, parsed.g, parsed.b, baseC.a);
                        }
                        else if (TagIs(text, i + 1, close, "/color"))
                        {
                            Flush(text, start, i, col, bold);
                            if (_tagStack.Count > 0)
                            {
                                col = _tagStack[_tagStack.Count - 1];
                                _tagStack.RemoveAt(_tagStack.Count - 1);
                            }
                            else col = baseC;
                        }
                        else if (TagIs(text, i + 1, close, "b"))
                        {
                            Flush(text, start, i, col, bold);
                            // Bold is a flag, not a stack: one </b> ends bold however many <b>
                            // came before.
                            bold = true;
                        }
                        else if (TagIs(text, i + 1, close, "/b"))
                        {
                            Flush(text, start, i, col, bold);
                            bold = false;
                        }
                        else known = false;
                        if (known)
                        {
                            i = close + 1;
                            start = i;
                            continue;
                        }
                    }
                }
                i++;
            }
            // Emits the text after the last tag, or the whole string when it has no tags.
            Flush(text, start, text.Length, col, bold);
        }

        private static void Flush(string text, int start, int end, Color c, bool bold)
        {
            // Empty runs, such as those between two adjacent tags, are skipped, so they add no px
            // in SegsWidth or Body.
            if (end > start) _segs.Add(new Seg { Start = start, Len = end - start, C = c, B = bold });
        }

        private static bool Tag(string text, int from, int close, string prefix)
        {
            // This guard keeps the character comparison inside the tag, so a short tag such as
            // "<b>" is never compared against text past its '>'.
            if (close - from < prefix.Length) return false;
            for (int i = 0; i < prefix.Length; i++)
                if (text[from + i] != prefix[i]) return false;
            return true;
        }

        /// <summary>
        /// An exact match: the tag body must have the name's length as well as its characters.
        /// </summary>
        private static bool TagIs(string text, int from, int close, string name)
            => close - from == name.Length && Tag(text, from, close, name);

        public static float BodyWidth(string text, float px)
        {
            // Null is measured as empty. The colour only matters for drawing, so white is passed.
            ParseTags(text ?? "", Color.white);
            return SegsWidth(text ?? "", px);
        }

        /// <summary>
        /// Each run adds its width plus the 1 px that Body steps after every run, and the last of
        /// those is dropped. BodyMeasure already drops one trailing px, so splitting plain text at
        /// a tag leaves its width unchanged. A bold run adds the 1 px more that Body advances
        /// after each of its glyphs.
        /// </summary>
        private static float SegsWidth(string text, float px)
        {
            float sum = 0f;
            foreach (var seg in _segs)
            {
                // At px 1, a plain run "a" adds 5 + 1 = 6.
                sum += BodyMeasure(text, seg.Start, seg.Len, px) + px;
                if (seg.B)
                    for (int i = seg.Start; i < seg.Start + seg.Len; i++)
                        if (text[i] != ' ' && BodyGlyph(text[i], out _, out _)) sum += px;
            }
            return Mathf.Max(0f, sum - px);
        }

        /// <summary>
        /// Parses tags with c as the base colour, measures the runs, anchors horizontally and draws
        /// each run in its colour. An optional first pass draws every glyph 1 px right and down in
        /// Outline. Marks come from the display atlas, so both atlases are built first.
        /// </summary>
        public static void Body(float x, float y, string text, float px, Color c, TextAnchor align = TextAnchor.UpperLeft, float alpha = 1f, bool shadow = false)
        {
            if (string.IsNullOrEmpty(text) || Event.current == null || Event.current.type != EventType.Repaint) return;
            BuildBody();
            BuildFont();
            ParseTags(text, c);
            float w = SegsWidth(text, px);
            switch (align)
            {
                case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: x -= w / 2f; break;
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: x -= w; break;
            }
            x = Mathf.Round(x); y = Mathf.Round(y);
            var prev = GUI.color;
            // Starting at pass 1 skips the shadow pass entirely when shadow is false.
            for (int pass = shadow ? 0 : 1; pass < 2; pass++)
            {
                float cx = x;
                foreach (var seg in _segs)
                {
                    // The shadow uses the outline colour with the base colour's alpha for every
                    // run, ignoring tag colours.
                    GUI.color = pass == 0
                        ? new Color(Outline.r, Outline.g, Outline.b, 0.85f * alpha * c.a)
                        : new Color(seg.C.r, seg.C.g, seg.C.b, seg.C.a * alpha);
                    float off = pass == 0 ? px : 0f;
                    for (int i = seg.Start; i < seg.Start + seg.Len; i++)
                    {
                        char raw = text[i];
                        if (raw == ' ') { cx += 4f * px; continue; }
                        if (!BodyGlyph(raw, out var g, out var mark)) { cx += 4f * px; continue; }
                        var r = new Rect(cx + off, y + off, g.W * px, BodyRows * px);
                        GUI.DrawTextureWithTexCoords(r, _bodyAtlas, g.Uv);
                        // Bold is a second stamp of the same glyph 1 px to the right.
                        if (seg.B) GUI.DrawTextureWithTexCoords(new Rect(r.x + px, r.y, r.width, r.height), _bodyAtlas, g.Uv);
                        if (mark != '\0' && _g.Count > 0 && _g.TryGetValue(mark, out var mg))
                        {
                            // Lowercase body letters start at row 2, so their mark fits in the
                            // empty top rows. Capitals start at row 0, so their mark goes 3 px
                            // above.
                            float my = char.IsLower(raw) ? y + off : y + off - 3f * px;
                            GUI.DrawTextureWithTexCoords(new Rect(cx + off + Mathf.Round((g.W - mg.W) / 2f) * px, my, mg.W * px, 2f * px), _atlas, MarkUv(mg));
                        }
                        // Bold glyphs advance 1 px further to make room for the second stamp.
                        cx += (g.W + 1 + (seg.B ? 1 : 0)) * px;
                    }
                    // Each run ends with an extra px step, which SegsWidth counts per run.
                    cx += px;
                }
            }
            GUI.color = prev;
        }

        // Cache for BodyLines, keyed on the text and the quantised px and width.
        private struct LinesKey : IEquatable<LinesKey>
        {
            /// <summary>
            /// The cache key is quantised: Px stores px to a quarter pixel (px*4 rounded) and W
            /// stores the width rounded to a whole unit, so sub-pixel jitter reuses one entry.
            /// </summary>
            public string Text;
            public int Px, W;
            public bool Equals(LinesKey o) => Px == o.Px && W == o.W && string.Equals(Text, o.Text);
            public override bool Equals(object o) => o is LinesKey && Equals((LinesKey)o);
            /// <summary>
            /// Combines the three fields with the multiplier 397. A null Text hashes as 0, matching
            /// string.Equals, which treats two nulls as equal.
            /// </summary>
            public override int GetHashCode() => ((Text != null ? Text.GetHashCode() : 0) * 397 ^ Px) * 397 ^ W;
        }
        /// <summary>
        /// Callers receive the cached list itself, so changing a returned list changes what later
        /// calls with the same key return.
        /// </summary>
        private static readonly Dictionary<LinesKey, List<string>> _linesCache = new Dictionary<LinesKey, List<string>>();
        /// <summary>
        /// One shared empty list is cleared and returned for empty text.
        /// </summary>
        private static readonly List<string> _noLines = new List<string>();

        /// <summary>
        /// Each texture is built on its first request and reused by every later draw.
        /// </summary>
        private static Texture2D _planks, _paper, _rope, _star, _watch, _nail;

        /// <summary>
        /// Greedily splits text into lines on single spaces. A word is appended while the trial
        /// line still measures within width. A word that does not fit starts a new line, and a word
        /// wider than width still gets its own line. Widths come from BodyMeasure, without tag
        /// parsing.
        /// </summary>
        public static List<string> BodyLines(string text, float width, float px)
        {
            if (string.IsNullOrEmpty(text)) { _noLines.Clear(); return _noLines; }
            // The key uses the quantised px and width, so calls whose values round the same share
            // one result.
            var key = new LinesKey { Text = text, Px = Mathf.RoundToInt(px * 4f), W = Mathf.RoundToInt(width) };
            if (_linesCache.TryGetValue(key, out var cached)) return cached;
            // When more than 1024 entries are stored, the whole cache is dropped rather than
            // trimmed.
            if (_linesCache.Count > 1024) _linesCache.Clear();   // bound the cache
            var lines = new List<string>();
            // Consecutive spaces give empty words, which are joined back with single spaces, so
            // the spacing is kept within a line.
            var words = text.Split(' ');
            var cur = "";
            foreach (var w in words)
            {
                var trial = cur.Length == 0 ? w : cur + " " + w;
                // The cur.Length == 0 test always accepts the first word of a line, so the loop
                // makes progress even when one word exceeds width.
                if (BodyMeasure(trial, px) <= width || cur.Length == 0) cur = trial;
                else { lines.Add(cur); cur = w; }
            }
            if (cur.Length > 0) lines.Add(cur);
            _linesCache[key] = lines;
            return lines;
        }

        // Wraps text into r, shrinking px (not below minPx) until the lines fit, and
        // returns the height drawn.
        public static float BodyWrap(Rect r, string text, float px, Color c, TextAnchor align = TextAnchor.UpperLeft, float alpha = 1f, bool shadow = false, float minPx = 1f)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            BuildBody();
            // Lowers px by whole steps while the wrapped lines are taller than r. For example,
            // with a height of 60 and px 3, two lines need 2*33 = 66, so px drops to 2 and two
            // lines need 44. The loop stops at minPx even if the text still overflows.
            for (; px > minPx && BodyLines(text, r.width, px).Count * BodyLineH(px) > r.height; px--) { }
            var lines = BodyLines(text, r.width, px);
            float y = r.y;
            foreach (var line in lines)
            {
                // Picks the x that Body expects for the anchor: the centre, the right edge or the
                // left edge. Lines always stack down from r.y, whatever the vertical part of
                // align.
                float x = align switch
                {
                    TextAnchor.UpperCenter or TextAnchor.MiddleCenter => r.center.x,
                    TextAnchor.UpperRight or TextAnchor.MiddleRight => r.xMax,
                    _ => r.x
                };
                Body(x, y, line, px, c, align, alpha, shadow);
                y += BodyLineH(px);
            }
            // The height used is the number of lines times the line pitch at the final px.
            return y - r.y;
        }

        // ---------------- textures ----------------

        private static Texture2D NewTex(int w, int h, bool repeat)
        {
            // Point filtering keeps pixels hard. Repeat wrap lets Tile draw UV ranges beyond 1;
            // the others clamp.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            // Clears the texture to transparent before any pixel is set.
            t.SetPixels32(new Color32[w * h]);
            return t;
        }

        /// <summary>
        /// A deterministic integer hash of (x, y, seed) mapped to 0..1, so each generated texture
        /// comes out the same every time it is built.
        /// </summary>
        private static float Noise(int x, int y, int seed)
        {
            // The products exceed int range and wrap around in the default unchecked context; the
            // bits that remain feed the mixing steps.
            int n = x * 374761393 + y * 668265263 + seed * 982451653;
            n = (n ^ (n >> 13)) * 1274126177;
            // The low 16 bits divided by 65535 give a value in 0..1.
            return ((n ^ (n >> 16)) & 0xFFFF) / 65535f;
        }

        /// <summary>
        /// A 32 x 18 repeating tile of three planks, each 6 rows tall. Each plank has a dark seam
        /// on its top row, a lit row below it, noisy grain in the rest and a darker bottom row. It
        /// also has a small plus-shaped knot and one vertical joint.
        /// </summary>
        private static Texture2D Planks()
        {
            if (_planks != null) return _planks;
            _planks = NewTex(32, 18, true);
            var wood = new[] { Hex("#6b4021"), Hex("#7a4b26"), Hex("#633a1d") };
            Color seam = Hex("#2a160b"), grain = Hex("#4f2d15"), light = Hex("#93602f");
            for (int y = 0; y < 18; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Texture y counts upward, so (17 - y) numbers rows from the top: y 17 is
                    // plank 0, row 0.
                    int plank = (17 - y) / 6, row = (17 - y) % 6;
                    var c = wood[plank % 3];
                    switch (row)
                    {
                        case 0: c = seam; break;
                        case 1: c = Color.Lerp(c, light, 0.55f); break;
                        default:
                            // Dividing x by 3 makes the grain change only every 3 columns, which
                            // stretches streaks along the board. Each plank gets its own noise
                            // rows through plank * 7.
                            float n = Noise(x / 3, row + plank * 7, 11);
                            if (n > 0.78f) c = grain;
                            else if (n < 0.08f) c = Color.Lerp(c, light, 0.4f);
                            if (row == 5) c = Color.Lerp(c, seam, 0.35f);
                            break;
                    }
                    int knotX = 6 + plank * 11, knotY = 3;
                    // Lights the knot's column at rows 2 to 4 and its neighbours at row 3 only,
                    // giving a plus shape at x = 6, 17 or 28 for planks 0, 1 and 2.
                    if (row != 0 && Mathf.Abs(x - knotX) <= 1 && Mathf.Abs(row - knotY) <= (x == knotX ? 1 : 0)) c = grain;
                    // Even planks put their joint at column 20 and odd planks at 9, so the butt
                    // joints are staggered.
                    if (row != 0 && x == (plank % 2 == 0 ? 20 : 9)) c = seam;
                    _planks.SetPixel(x, y, c);
                }
            _planks.Apply();
            return _planks;
        }

        /// <summary>
        /// A 24 x 24 near-white speckle tile. Callers tint it through GUI.color: roughly 7% of
        /// pixels are dark flecks, 7% mid flecks, 4% pure white and the rest off-white.
        /// </summary>
        private static Texture2D PaperTex()
        {
            if (_paper != null) return _paper;
            _paper = NewTex(24, 24, true);
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    float n = Noise(x, y, 5);
                    var c = n > 0.93f ? new Color(0.82f, 0.74f, 0.6f)
                          : n > 0.86f ? new Color(0.92f, 0.87f, 0.78f)
                          : n < 0.04f ? new Color(1f, 1f, 1f)
                          : new Color(0.97f, 0.95f, 0.9f);
                    _paper.SetPixel(x, y, c);
                }
            _paper.Apply();
            return _paper;
        }

        /// <summary>
        /// A 3 x 4 repeating twist pattern in which 'a', 'b' and 'd' select the light, mid and dark
        /// rope shades. Rows are flipped so the first string is the top row.
        /// </summary>
        private static Texture2D RopeTex()
        {
            if (_rope != null) return _rope;
            _rope = NewTex(3, 4, true);
            Color light = Hex("#c79c5a"), mid = Hex("#8d6430"), dark = Hex("#5a3c1a");
            var rows = new[] { "abd", "bdb", "dba", "bab" };
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 3; x++)
                {
                    char ch = rows[y][x];
                    _rope.SetPixel(x, 3 - y, ch == 'a' ? light : ch == 'b' ? mid : dark);
                }
            _rope.Apply();
            return _rope;
        }

        /// <summary>
        /// A 3 x 3 nail head: lit top-left, mid centre and dark bottom-right, with transparent
        /// corners.
        /// </summary>
        private static Texture2D NailTex()
        {
            if (_nail != null) return _nail;
            _nail = NewTex(3, 3, false);
            var rows = new[] { ".h.", "hmd", ".d." };
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                {
                    char ch = rows[y][x];
                    if (ch == '.') continue;
                    _nail.SetPixel(x, 2 - y, ch == 'h' ? Hex("#f2e6c4") : ch == 'm' ? Hex("#b4a27c") : Hex("#4a3a26"));
                }
            _nail.Apply();
            return _nail;
        }

        /// <summary>
        /// A 40 x 40 six-pointed star. The first pass marks inside pixels, and the second colours
        /// them with an outline, an inner ring and diagonal light and shade. The mask must be
        /// complete before colouring because edge detection reads neighbours.
        /// </summary>
        private static Texture2D StarTex()
        {
            if (_star != null) return _star;
            _star = NewTex(40, 40, false);
            var inside = new bool[40, 40];
            float c = 19.5f;
            // The radius varies with |cos(3*angle)| raised to 3.2, which swells from 8.5 to 16.5
            // six times per turn. The +90 degree shift puts two points on the vertical axis.
            Func<float, float, bool> inStar = (x, y) =>
            {
                float dx = x - c, dy = y - c;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx) + Mathf.PI / 2f;
                float k = Mathf.Abs(Mathf.Cos(3f * ang));
                float radius = Mathf.Lerp(8.5f, 16.5f, Mathf.Pow(k, 3.2f));
                if (dist <= radius) return true;
                // Each of the six tips also gets a disc of radius about 2.5 (squared distance
                // 6.2), which rounds the points off.
                for (int i = 0; i < 6; i++)
                {
                    float a = -Mathf.PI / 2f + i * Mathf.PI / 3f;
                    float tx = c + Mathf.Cos(a) * 16.5f;
                    float ty = c + Mathf.Sin(a) * 16.5f;
                    if ((x - tx) * (x - tx) + (y - ty) * (y - ty) <= 6.2f) return true;
                }
                return false;
            };
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                    inside[x, y] = inStar(x, y);
            for (int y = 0; y < 40; y++)
                for (int x = 0; x < 40; x++)
                {
                    if (!inside[x, y]) continue;
                    // The border tests come first, so the neighbour lookups never index outside
                    // the 40 x 40 array.
                    bool edge = x == 0 || y == 0 || x == 39 || y == 39 || !inside[x - 1, y] || !inside[x + 1, y] || !inside[x, y - 1] || !inside[x, y + 1];
                    // dy uses 39 - y to turn texture rows into top-down rows, so the light and
                    // shade diagonals read correctly on screen.
                    float dx = x - c, dy = 39 - y - c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    var col = edge ? Hex("#3a2008")
                            : Mathf.Abs(dist - 9.5f) < 0.75f ? Hex("#a8681a")
                            : dist < 9f ? Color.Lerp(Hex("#ffe27a"), Hex("#e7a832"), Mathf.Clamp01((dx + dy + 9f) / 18f))
                            : dx + dy < 0f ? Hex("#ffe58a") : Hex("#d18f26");
                    _star.SetPixel(x, y, col);
                }
            _star.Apply();
            return _star;
        }

        /// <summary>
        /// A 34 x 42 pocket watch. The dial is centred at (16.5, 16) in bottom-up texture rows,
        /// with the stem, crown and bow above it. Layers are an outline ring, a shaded brass bezel,
        /// a dark inner ring, and a cream face with 12 ticks and a centre dot.
        /// </summary>
        private static Texture2D WatchTex()
        {
            if (_watch != null) return _watch;
            _watch = NewTex(34, 42, false);
            float cx = 16.5f, cy = 16f;
            for (int y = 0; y < 42; y++)
                for (int x = 0; x < 34; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    var col = Color.clear;
                    if (dist <= 16.4f)
                    {
                        if (dist > 15.4f) col = Hex("#3a2008");
                        else if (dist > 12.6f) col = dx - dy < -2f ? Hex("#ffe08a") : dx - dy > 6f ? Hex("#9a6a1e") : Hex("#e0b04c");
                        else if (dist > 11.8f) col = Hex("#5a3a12");
                        else
                        {
                            col = Hex("#f6ead0");
                            float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                            // tick is the angle to the nearest multiple of 30 degrees, so pixels
                            // within 7 degrees of an hour mark and beyond radius 9.2 form the 12
                            // ticks.
                            float tick = Mathf.Abs(Mathf.DeltaAngle(ang, Mathf.Round(ang / 30f) * 30f));
                            if (dist > 9.2f && tick < 7f) col = Hex("#3a2412");
                            if (dist < 1.6f) col = Hex("#3a2412");
                        }
                    }
                    if (Mathf.Abs(dx) <= 1.6f && y >= 32 && y <= 34) col = Hex("#c8963a");
                    if (Mathf.Abs(dx) <= 3f && y >= 35 && y <= 37) col = y == 37 ? Hex("#3a2008") : Hex("#e0b04c");
                    float ry = y - 39.5f;
                    // The bow is an ellipse centred at row 39.5; scaling ry by 1.6 squashes it
                    // vertically.
                    float ring = Mathf.Sqrt(dx * dx + ry * ry * 1.6f);
                    if (ring > 2.3f && ring < 3.8f && y >= 37) col = ring > 3.2f ? Hex("#3a2008") : Hex("#e0b04c");
                    // Pixels left clear are skipped, so the cleared background stays transparent.
                    if (col.a > 0f) _watch.SetPixel(x, y, col);
                }
            _watch.Apply();
            return _watch;
        }

        /// <summary>
        /// Draws a whole texture multiplied by c, with alpha scaled, and restores GUI.color.
        /// </summary>
        private static void Tex(Rect r, Texture t, Color c, float alpha = 1f)
        {
            var prev = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
            GUI.DrawTexture(r, t);
            GUI.color = prev;
        }

        private static void Fill(Rect r, Color c, float alpha = 1f)
        {
            Gfx.Fill(r, new Color(c.r, c.g, c.b, c.a * alpha));
        }

        private static void Tile(Rect r, Texture2D t, float px, Color tint, float alpha = 1f, Vector2 offset = default)
        {
            var prev = GUI.color;
            GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * alpha);
            // The UV size is the rect measured in texels at px screen pixels each. Planks (32
            // wide) at px 3 repeat every 96 pixels, so a 240-wide rect uses a UV width of 2.5.
            // This relies on the texture's Repeat wrap mode.
            GUI.DrawTextureWithTexCoords(r, t, new Rect(offset.x, offset.y, r.width / (t.width * px), r.height / (t.height * px)));
            GUI.color = prev;
        }

        // ---------------- panels ----------------

        public static void Board(Rect r, float px, Color tint, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + px, r.y + px, r.width - 2f * px, r.height - 2f * px);
            Tile(inner, Planks(), px, tint, alpha);
            Fill(new Rect(inner.x, inner.y, inner.width, px), new Color(1f, 0.85f, 0.6f, 0.35f), alpha);
            Fill(new Rect(inner.x, inner.y, px, inner.height), new Color(1f, 0.85f, 0.6f, 0.2f), alpha);
            Fill(new Rect(inner.x, inner.yMax - px, inner.width, px), new Color(0f, 0f, 0f, 0.4f), alpha);
            Fill(new Rect(inner.xMax - px, inner.y, px, inner.height), new Color(0f, 0f, 0f, 0.3f), alpha);
            var nail = NailTex();
            // Nails are drawn 3 source pixels square, matching the nail texture's 3 x 3 size.
            float n = 3f * px;
            Tex(new Rect(inner.x + px, inner.y + px, n, n), nail, Color.white, alpha);
            Tex(new Rect(inner.xMax - px - n, inner.y + px, n, n), nail, Color.white, alpha);
            Tex(new Rect(inner.x + px, inner.yMax - px - n, n, n), nail, Color.white, alpha);
            Tex(new Rect(inner.xMax - px - n, inner.yMax - px - n, n, n), nail, Color.white, alpha);
        }

        // Two ropes hanging from the top of the screen down to the sign.
        public static void Ropes(Rect sign, float px, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            var rope = RopeTex();
            float w = 3f * px, inset = 6f * px;
            // The ropes are inset 6 px from each side of the sign.
            foreach (var x in new[] { sign.x + inset, sign.xMax - inset - w })
            {
                var r = new Rect(Mathf.Round(x), 0f, w, Mathf.Round(sign.y + 2f * px));
                // A darker backing 1 px wider on each side gives the rope its outline.
                Fill(new Rect(r.x - px, r.y, r.width + 2f * px, r.height), Outline, alpha * 0.85f);
                Tile(r, rope, px, Color.white, alpha);
                // A 3-px band at the bottom ends in a 1-px outline line, forming the knot.
                Fill(new Rect(r.x - px, r.yMax - 3f * px, r.width + 2f * px, 3f * px), Hex("#8d6430"), alpha);
                Fill(new Rect(r.x - px, r.yMax - px, r.width + 2f * px, px), Outline, alpha);
            }
        }

        /// <summary>
        /// Draws a banner with notched tails. The tails go first so the main band covers their
        /// inner ends, and they drop 3 px in the shade colour. Next come the outline and the face:
        /// paper texture tinted to the face, or leather with faint planks at 35%. Last come a light
        /// top row, a dark bottom row and two dashed trim lines.
        /// </summary>
        public static void Ribbon(Rect r, float px, bool paper, Color trim, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            Color face = paper ? Paper : Leather;
            Color lo = paper ? PaperLo : LeatherLo;
            Color hi = paper ? PaperHi : LeatherHi;
            float tail = 9f * px, drop = 3f * px;
            DrawTail(new Rect(r.x - tail + 2f * px, r.y + drop, tail, r.height), px, lo, true, alpha);
            DrawTail(new Rect(r.xMax - 2f * px, r.y + drop, tail, r.height), px, lo, false, alpha);
            // Small outline blocks under each end join the band to the lowered tails.
            Fill(new Rect(r.x, r.yMax, 2f * px, drop), Outline, alpha);
            Fill(new Rect(r.xMax - 2f * px, r.yMax, 2f * px, drop), Outline, alpha);
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + px, r.y + px, r.width - 2f * px, r.height - 2f * px);
            Fill(inner, face, alpha);
            if (paper) Tile(inner, PaperTex(), px, new Color(face.r, face.g, face.b), alpha);
            else Tile(inner, Planks(), px, new Color(0.45f, 0.3f, 0.25f), alpha * 0.35f);
            Fill(new Rect(inner.x, inner.y, inner.width, px), hi, alpha);
            Fill(new Rect(inner.x, inner.yMax - px, inner.width, px), lo, alpha);
            // Trim dashes are 2 px long with a 3 px step, on the second row from the top and from
            // the bottom.
            for (float x = inner.x + 2f * px; x < inner.xMax - 2f * px; x += 3f * px)
            {
                Fill(new Rect(x, inner.y + px, 2f * px, px), trim, alpha * 0.9f);
                Fill(new Rect(x, inner.yMax - 2f * px, 2f * px, px), trim, alpha * 0.9f);
            }
        }

        // Notched ribbon end, drawn row by row.
        private static void DrawTail(Rect r, float px, Color c, bool left, float alpha)
        {
            // At least 3 rows, so the notch always has a top, a middle and a bottom.
            int rows = Mathf.Max(3, Mathf.RoundToInt(r.height / px));
            int cols = Mathf.RoundToInt(r.width / px);
            float mid = (rows - 1) / 2f;
            for (int i = 0; i < rows; i++)
            {
                int notch = Mathf.RoundToInt(3f * (1f - Mathf.Abs(i - mid) / Mathf.Max(1f, mid)));
                int from = left ? notch : 0;
                int to = left ? cols : cols - notch;
                // Rows whose notch eats the whole width are skipped.
                if (to <= from) continue;
                var row = new Rect(r.x + from * px, r.y + i * px, (to - from) * px, px);
                bool edge = i == 0 || i == rows - 1;
                Fill(row, edge ? Outline : c, alpha);
                // Each row gets one outline pixel at its outer end, tracing the notch edge.
                Fill(new Rect(left ? row.x : row.xMax - px, row.y, px, px), Outline, alpha);
            }
        }

        /// <summary>
        /// Returns the star's rect centred on c even outside Repaint, so callers can lay out or
        /// hit-test before drawing.
        /// </summary>
        public static Rect Star(Vector2 c, float px, float alpha = 1f, float spin = 0f)
        {
            var tex = StarTex();
            float size = tex.width * px;
            var r = new Rect(Mathf.Round(c.x - size / 2f), Mathf.Round(c.y - size / 2f), size, size);
            if (Event.current == null || Event.current.type != EventType.Repaint) return r;
            var m = GUI.matrix;
            // Rotation applies to both the shadow and the star; the matrix is restored afterwards
            // so later draws are not rotated.
            if (spin != 0f) GUIUtility.RotateAroundPivot(spin, r.center);
            // The shadow is offset 2 px right and 3 px down at 45% black.
            Tex(new Rect(r.x + 2f * px, r.y + 3f * px, r.width, r.height), tex, new Color(0f, 0f, 0f, 0.45f), alpha);
            Tex(r, tex, Color.white, alpha);
            GUI.matrix = m;
            return r;
        }

        // Pocket watch centred on the dial; handFrac 0..1 is one full turn from twelve o'clock.
        public static Rect Watch(Vector2 c, float px, float handFrac, Color hand, float alpha = 1f)
        {
            var tex = WatchTex();
            // Places the texture so the dial centre lands on c. Row 16 from the bottom is (42 -
            // 16) rows from the top, so the rect starts that far above c.
            var r = new Rect(Mathf.Round(c.x - tex.width * px / 2f), Mathf.Round(c.y - (tex.height - 16f) * px), tex.width * px, tex.height * px);
            if (Event.current == null || Event.current.type != EventType.Repaint) return r;
            Tex(new Rect(r.x + 2f * px, r.y + 3f * px, r.width, r.height), tex, new Color(0f, 0f, 0f, 0.4f), alpha);
            Tex(r, tex, Color.white, alpha);
            // The pivot is the screen centre of texture pixel (16.5, 16): 17 px from the left edge
            // and 16.5 px above the bottom.
            var pivot = new Vector2(r.x + (tex.width - 1) / 2f * px + px / 2f, r.yMax - 16.5f * px);
            var m = GUI.matrix;
            // The hand is drawn pointing right, so -90 degrees turns it to twelve o'clock at
            // handFrac 0. At 0.25 it points right, and GUI rotation runs clockwise on screen.
            GUIUtility.RotateAroundPivot(-90f + handFrac * 360f, pivot);
            // The hand is 10 px long and 2 px thick, with a 3-px tail behind the pivot.
            Fill(new Rect(pivot.x, pivot.y - px, 10f * px, 2f * px), hand, alpha);
            Fill(new Rect(pivot.x - 3f * px, pivot.y - px / 2f, 3f * px, px), hand, alpha);
            GUI.matrix = m;
            // The centre cap is drawn after the matrix is restored, so it stays unrotated over the
            // pivot.
            Fill(new Rect(pivot.x - px, pivot.y - px, 2f * px, 2f * px), Outline, alpha);
            return r;
        }

        /// <summary>
        /// Draws a red gauge inside a 1-px outline, with 2-px brass end caps, quarter dividers and
        /// 1-px outline slivers outside both sides. A shield adds a pulsing gold halo,
        /// invulnerability adds a white top line, and below 30% the colours flash.
        /// </summary>
        public static void HpBar(Rect r, float px, float frac, bool shield, bool invuln, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            float cap = 2f * px;
            if (shield)
            {
                // The pulse swings between 0.1 and 1.0 at 14 radians per second, so the halo alpha
                // runs from about 0.09 to 0.85.
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * 14f);
                Fill(new Rect(r.x - 2f * px, r.y - 2f * px, r.width + 4f * px, r.height + 4f * px), new Color(1f, 0.85f, 0.25f, 0.85f * pulse), alpha);
            }
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + cap, r.y + px, r.width - 2f * cap, r.height - 2f * px);
            Fill(inner, Hex("#2a0d0a"), alpha);
            frac = Mathf.Clamp01(frac);
            // The fill width is snapped to whole px, and any positive fraction shows at least 1
            // px. With an inner width of 100, px 2 and frac 0.004, Round(0.2) = 0, which is raised
            // to 2.
            float fill = Mathf.Round(inner.width * frac / px) * px;
            if (frac > 0f && fill < px) fill = px;
            // Flashes for 0.3 s out of every 0.6 s while below 30%.
            bool flash = frac < 0.3f && Mathf.Repeat(Time.time, 0.6f) < 0.3f;
            Color top = flash ? Hex("#ffd2a8") : Hex("#ff8a64");
            Color mid = flash ? Hex("#ff6a44") : Hex("#d8352a");
            Color bottom = Hex("#861a14");
            if (fill > 0f)
            {
                Fill(new Rect(inner.x, inner.y, fill, px), top, alpha);
                Fill(new Rect(inner.x, inner.y + px, fill, Mathf.Max(0f, inner.height - 2f * px)), mid, alpha);
                Fill(new Rect(inner.x, inner.yMax - px, fill, px), bottom, alpha);
            }
            for (int k = 1; k < 4; k++)
                Fill(new Rect(Mathf.Round((inner.x + inner.width * k / 4f) / px) * px, inner.y, px, inner.height), new Color(0f, 0f, 0f, 0.45f), alpha);
            if (invuln) Fill(new Rect(inner.x, inner.y, inner.width, px), new Color(1f, 1f, 1f, 0.85f), alpha);
            foreach (var x in new[] { r.x, r.xMax - cap })
            {
                Fill(new Rect(x, r.y, cap, r.height), Brass, alpha);
                Fill(new Rect(x, r.y, cap, px), BrassHi, alpha);
                Fill(new Rect(x, r.yMax - px, cap, px), BrassLo, alpha);
            }
            Fill(new Rect(r.x - px, r.y + px, px, r.height - 2f * px), Outline, alpha);
            Fill(new Rect(r.xMax, r.y + px, px, r.height - 2f * px), Outline, alpha);
        }

        /// <summary>
        /// A paper label sized to the text at the Small frame size. Width is the text plus 18 px (9
        /// each side), height is 15 px, and the ink sits 4 px below the top, centred on cx.
        /// </summary>
        public static Rect PaperLine(float cx, float y, string text, float alpha = 1f)
        {
            float px = Small;
            string s = (text ?? "").ToUpperInvariant();
            float w = Measure(s, px) + 18f * px;
            var r = new Rect(Mathf.Round(cx - w / 2f), Mathf.Round(y), w, 15f * px);
            Ribbon(r, px, true, new Color(0.62f, 0.24f, 0.13f), alpha);
            Ink(cx, r.y + 4f * px, s, px, new Color(0.23f, 0.11f, 0.05f), TextAnchor.UpperCenter, alpha);
            return r;
        }

        /// <summary>
        /// A leather banner whose frame uses Big while the text uses px. The optional rest is drawn
        /// after a 4-px gap in restCol, and both parts are left-aligned from cx - w/2 so they
        /// centre as one line. Padding is 26 frame pixels across and 12 down.
        /// </summary>
        public static Rect LeatherLine(float cx, float y, string text, float px, Color c, float alpha = 1f, string rest = null, Color restCol = default)
        {
            float frame = Big;
            string s = (text ?? "").ToUpperInvariant();
            string tail = rest?.ToUpperInvariant();
            float gap = tail != null ? 4f * px : 0f;
            float w = Measure(s, px) + (tail != null ? gap + Measure(tail, px) : 0f);
            var r = new Rect(Mathf.Round(cx - (w + 26f * frame) / 2f), Mathf.Round(y), w + 26f * frame, LineH(px) + 12f * frame);
            Ribbon(r, frame, false, Gold, alpha);
            float x = cx - w / 2f;
            Text(x, r.y + 6f * frame, s, px, c, TextAnchor.UpperLeft, alpha);
            if (tail != null)
                Text(x + Measure(s, px) + gap, r.y + 6f * frame, tail, px, restCol, TextAnchor.UpperLeft, alpha);
            return r;
        }

        // Largest whole px (between min and max) at which the upper-cased text fits width.
        public static float Fit(string text, float width, float max, float min = 1f)
        {
            // The text is measured at px 1, so the fitting size is a plain division. A 40-pixel
            // text in a width of 130 gives Floor(3.25) = 3, which is then clamped to min..max.
            float w = Measure((text ?? "").ToUpperInvariant(), 1f);
            // Empty text has no width to fit, so the largest size is returned.
            if (w <= 0f) return max;
            return Mathf.Clamp(Mathf.Floor(width / w), min, max);
        }

        /// <summary>
        /// A paper fill with no snapping, outline or bevel.
        /// </summary>
        public static void PaperFill(Rect r, float px, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Fill(r, Paper, alpha);
            Tile(r, PaperTex(), px, Paper, alpha);
        }

        /// <summary>
        /// A paper sheet with a drop shadow 2 px right and 3 px down, a 1-px outline, a tinted
        /// paper face, a light top row, a dark bottom row and a 60% shaded right edge.
        /// </summary>
        public static void Sheet(Rect r, float px, float alpha = 1f, Color? tint = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            Fill(new Rect(r.x + 2f * px, r.y + 3f * px, r.width, r.height), new Color(0f, 0f, 0f, 0.4f), alpha);
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + px, r.y + px, r.width - 2f * px, r.height - 2f * px);
            var face = tint ?? Paper;
            Fill(inner, face, alpha);
            Tile(inner, PaperTex(), px, face, alpha);
            Fill(new Rect(inner.x, inner.y, inner.width, px), PaperHi, alpha);
            Fill(new Rect(inner.x, inner.yMax - px, inner.width, px), PaperLo, alpha);
            Fill(new Rect(inner.xMax - px, inner.y, px, inner.height), new Color(PaperLo.r, PaperLo.g, PaperLo.b, 0.6f), alpha);
        }

        /// <summary>
        /// A leather strip with an outline, a faint plank texture at 30% and a top highlight 18%
        /// lighter than the face.
        /// </summary>
        public static void Strip(Rect r, float px, float alpha = 1f, Color? tint = null)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + px, r.y + px, r.width - 2f * px, r.height - 2f * px);
            var face = tint ?? Leather;
            Fill(inner, face, alpha);
            Tile(inner, Planks(), px, new Color(0.45f, 0.3f, 0.25f), alpha * 0.3f);
            Fill(new Rect(inner.x, inner.y, inner.width, px), Color.Lerp(face, Color.white, 0.18f), alpha);
        }

        /// <summary>
        /// A brass plate whose optional tint is blended 45% into Brass. It has a shadow 1 px right
        /// and 2 px down, plus a bevel 50% toward white on top and 45% toward black on the bottom.
        /// </summary>
        public static void Plate(Rect r, float px, Color? tint = null, float alpha = 1f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            r = Snap(r, px);
            Fill(new Rect(r.x + px, r.y + 2f * px, r.width, r.height), new Color(0f, 0f, 0f, 0.4f), alpha);
            Fill(r, Outline, alpha);
            var inner = new Rect(r.x + px, r.y + px, r.width - 2f * px, r.height - 2f * px);
            var face = tint.HasValue ? Color.Lerp(Brass, tint.Value, 0.45f) : Brass;
            Fill(inner, face, alpha);
            Fill(new Rect(inner.x, inner.y, inner.width, px), Color.Lerp(face, Color.white, 0.5f), alpha);
            Fill(new Rect(inner.x, inner.yMax - px, inner.width, px), Color.Lerp(face, Color.black, 0.45f), alpha);
        }

        /// <summary>
        /// A full-opacity backdrop of outline colour under planks dimmed by bright, with green and
        /// blue scaled down for a warm cast.
        /// </summary>
        public static void Wall(Rect r, float px, float bright = 0.3f)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Fill(r, Outline);
            Tile(r, Planks(), px, new Color(bright, bright * 0.85f, bright * 0.8f));
        }

        /// <summary>
        /// Draws the face on Repaint and reports clicks through an invisible GUI.Button over r. A
        /// disabled button still runs GUI.Button but returns false.
        /// </summary>
        public static bool Button(Rect r, string label, float px, Color tint, bool enabled = true, bool gold = false, Color? textColor = null)
        {
            var e = Event.current;
            // Hover needs GUI.enabled and the mouse inside r. pressed reads the left button
            // through the Input class, so the face sinks while the button is held.
            bool hover = e != null && GUI.enabled && r.Contains(e.mousePosition);
            bool pressed = hover && enabled && Input.GetMouseButton(0);
            if (e != null && e.type == EventType.Repaint)
            {
                // The frame pixel is never below 2, even for small label sizes.
                float p = Mathf.Max(2f, px);
                // A pressed button's face shifts down by one frame pixel.
                var b = pressed ? new Rect(r.x, r.y + p, r.width, r.height) : r;
                var face = !enabled ? new Color(0.45f, 0.42f, 0.4f) : hover ? Color.Lerp(tint, Color.white, 0.22f) : tint;
                if (gold)
                {
                    b = Snap(b, p);
                    Fill(new Rect(b.x + p, b.y + 2f * p, b.width, b.height), new Color(0f, 0f, 0f, 0.4f));
                    Fill(b, Outline);
                    var inner = new Rect(b.x + p, b.y + p, b.width - 2f * p, b.height - 2f * p);
                    Fill(inner, Color.Lerp(Brass, face, 0.35f));
                    Fill(new Rect(inner.x, inner.y, inner.width, p), BrassHi);
                    Fill(new Rect(inner.x, inner.yMax - p, inner.width, p), BrassLo);
                }
                else Board(b, p, face);
                string s = (label ?? "").ToUpperInvariant();
                // The label size is the largest whole size up to px that fits the face width minus
                // 5 frame pixels per side.
                float tp = Fit(s, b.width - 10f * p, px);
                var tc = textColor ?? (!enabled ? new Color(0.75f, 0.72f, 0.68f) : gold ? InkDark : GoldHi);
                // Gold buttons and custom text colours use flat ink. Otherwise the outlined,
                // banded display text is used, vertically centred on the face.
                if (gold || textColor.HasValue) Ink(b.center.x, b.center.y - LineH(tp) / 2f, s, tp, tc);
                else Text(b.center.x, b.center.y - LineH(tp) / 2f, s, tp, tc);
            }
            return GUI.Button(r, GUIContent.none, GUIStyle.none) & enabled;
        }

        /// <summary>
        /// The position is rounded to whole pixels and the size to a multiple of px. A width of 101
        /// at px 3 becomes Round(33.67)*3 = 102.
        /// </summary>
        private static Rect Snap(Rect r, float px)
            => new Rect(Mathf.Round(r.x), Mathf.Round(r.y), Mathf.Round(r.width / px) * px, Mathf.Round(r.height / px) * px);
    }
}
