/*
 * Draws the Face Maker overlay once per GUI pass, taking the current design from FaceBook and
 * repainting a cached preview texture only when the design's encoding differs from the last one
 * painted. Each repaint also copies a 32 by 32 byte map whose non-zero entries, minus one, name
 * the part that owns each cell. DragParts reads that map to choose the part under a mouse-down and
 * turns mouse movement into offsets, while HighlightSelected tints the same cells. The picker
 * rows, the Randomise and Re-centre buttons and the saved-face slots all write changes back
 * through FaceBook and call Bounce, which starts a short squash of the portrait.
 */
using GungeonRounds.Fighters;
using UnityEngine;

namespace GungeonRounds.UI
{
    /// <summary>
    /// The Face Maker overlay: a portrait of the current face whose parts can
    /// be dragged, picker rows for every part, and the row of saved faces.
    /// The preview texture is only rebuilt when the encoded face has
    /// actually changed.
    /// </summary>
    public static class FaceMaker
    {
        /// <summary>
        /// Show sets this and Close clears it; Draw never reads it.
        /// </summary>
        public static bool Open;

        /// <summary>
        /// One texture, created on first draw and repainted in place afterwards.
        /// </summary>
        private static Texture2D _preview;
        /// <summary>
        /// The encoding of the design last painted into _preview; a mismatch triggers a repaint.
        /// </summary>
        private static string _previewKey;
        private static bool _dragging;
        /// <summary>
        /// The mouse position at the start of a drag.
        /// </summary>
        private static Vector2 _dragFrom;
        /// <summary>
        /// _dragX and _dragY hold the part's offset when the drag began, so each drag event applies
        /// the total displacement from the start rather than adding up per-event deltas.
        /// </summary>
        private static int _dragX;
        private static int _dragY;

        /// <summary>
        /// Seconds over which the bounce dip falls from 1 to 0.
        /// </summary>
        private const float BounceDur = 0.18f;

        public static void Show()
        {
            FaceBook.Load();
            Open = true;
            Sfx.UiMove();
        }

        public static void Close()
        {
            // Returns early when already closed, so the back sound cannot play twice in a row.
            if (!Open) return;
            Open = false;
            Sfx.UiBack();
        }

        public static void Draw(float s, Color body)
        {
            FaceBook.Load();

            float sw = Screen.width, sh = Screen.height;
            float big = West.Big;
            float small = West.Small;

            // Backdrop: every click that misses the card closes the overlay.
            Gfx.Fill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, 0.62f));

            // A fixed card size in reference units scaled by s, centred and rounded to whole
            // pixels.
            float pw = 1240f * s, ph = 830f * s;
            Rect panel = new Rect(Mathf.Round((sw - pw) / 2f), Mathf.Round((sh - ph) / 2f), pw, ph);
            West.Board(panel, big, new Color(0.62f, 0.45f, 0.32f));

            // The title plate starts 26*s above the card and so pokes out past its top edge, which
            // is why the outside-click test below also excludes this rect.
            Rect title = new Rect(panel.center.x - 230f * s, panel.y - 26f * s, 460f * s, 66f * s);
            West.Plate(title, big);
            float tf = West.Fit("FACE MAKER", title.width - 40f * s, Mathf.Round(5f * s), 2f);
            West.Ink(title.center.x, title.center.y - West.LineH(tf) / 2f, "FACE MAKER", tf, West.InkDark);

            FaceDesign f = FaceBook.Current;

            // --- the portrait ---
            float px = panel.x + 40f * s, py = panel.y + 66f * s;
            Rect profile = new Rect(px, py, 420f * s, 480f * s);
            West.Sheet(profile, small);
            float hf = West.Fit("LOOKING SHARP", profile.width - 60f * s, Mathf.Round(4f * s), 2f);
            West.Ink(profile.center.x, profile.y + 18f * s, "LOOKING SHARP", hf, West.InkDark);
            Gfx.Fill(new Rect(profile.x + 30f * s, profile.y + 22f * s + West.LineH(hf) + 8f * s,
                profile.width - 60f * s, Mathf.Max(1f, small)), new Color(0.45f, 0.3f, 0.15f));

            // Only rebuild the texture when the FACE changed.
            string key = f.Encode();
            if (_preview == null) _preview = FaceArt.NewTex();
            if (_previewKey != key)
            {
                FaceArt.Paint(_preview, f, false);
                // Copied straight after Paint so the ownership map always matches the picture in
                // _preview.
                System.Array.Copy(FaceArt.Owner, _owner, _owner.Length);
                _previewKey = key;
            }

            float fig = 240f * s;
            // The dip is 1 right after Bounce, falls linearly to 0 over BounceDur, and is held at
            // 0 while dragging. For example, 0.09 s after a bounce it is 0.5, so the face is 4%
            // wider and 3% shorter.
            float dip = _dragging ? 0f : Mathf.Max(0f, 1f - (Time.unscaledTime - _bounceAt) / BounceDur);
            float faceW = fig * (1f + 0.08f * dip);
            float faceH = fig * (1f - 0.06f * dip);
            // Moving the rect down by fig - faceH keeps the squashed face on the same baseline.
            Rect preview = new Rect(profile.center.x - faceW / 2f, profile.y + 150f * s + (fig - faceH), faceW, faceH);
            // The face is drawn over the player's own body colour.
            Faces.DrawPortrait(preview, body, f, _preview);

            // Drag on the face picks the part under the cursor and moves it.
            float k = fig / 24f;
            // k is the size of one face cell, fig/24. The hit grid is 32 cells square, centred
            // horizontally on the preview, and reaches 20 cells above its centre.
            Rect faceRect = new Rect(preview.center.x - 16f * k, preview.center.y - 20f * k, 32f * k, 32f * k);
            // f is passed by ref, so a part moved here is already in f for the buttons and rows
            // drawn below. A mouse-down on the face is used up here before any of them sees it.
            DragParts(ref f, faceRect, k);
            HighlightSelected(faceRect, k);

            string hint = "DRAG THE " + FaceDesign.PartNames[_sel] + " TO MOVE IT";
            float cf = West.Fit(hint, profile.width - 30f * s, small, 1f);
            West.Ink(profile.center.x, profile.yMax - 64f * s, hint, cf, new Color(0.35f, 0.2f, 0.08f));
            West.Ink(profile.center.x, profile.yMax - 38f * s,
                "FACE " + (FaceBook.Selected + 1) + " OF " + FaceBook.Slots.Count, Mathf.Max(1f, small - 1f), new Color(0.45f, 0.3f, 0.15f));

            float halfW = (profile.width - 12f * s) / 2f;
            if (West.Button(new Rect(profile.x, profile.yMax + 16f * s, halfW, 64f * s),
                "RANDOMISE", Mathf.Round(3f * s), new Color(0.75f, 0.5f, 0.3f)))
            {
                FaceBook.SetCurrent(FaceDesign.Random(UnityEngine.Random.Range(0, int.MaxValue)));
                Bounce();
                Sfx.UiMove();
            }
            // Re-centre is enabled only when the selected part has an offset. Because of the &&,
            // SetCurrent runs only when SetOffset returns true.
            f.GetOffset(_sel, out int ox, out int oy);
            if (West.Button(new Rect(profile.x + halfW + 12f * s, profile.yMax + 16f * s, halfW, 64f * s),
                "RE-CENTRE", Mathf.Round(3f * s), new Color(0.55f, 0.42f, 0.32f), ox != 0 || oy != 0)
                && f.SetOffset(_sel, 0, 0))
            {
                FaceBook.SetCurrent(f);
                Bounce();
                Sfx.UiMove();
            }

            // --- the part list: picker rows that show the current option ---
            float lx = profile.xMax + 50f * s;
            float lw = panel.xMax - 40f * s - lx;
            float row = 80f * s;
            // Rows 0 to 3 each belong to their own movable part. Rows 4 and 5 are the colour rows,
            // and MovablePart maps them to parts 3 and 2, so stepping a colour also selects that
            // part.
            for (int i = 0; i < 6; i++)
            {
                float ry = py + i * row;
                int part = MovablePart(i);
                // The drag hint is added only to rows 0 to 3, even when a colour row maps to the
                // selected part.
                if (part == _sel && i < 4)
                    West.Text(lx, ry, FaceDesign.PartNames[i] + "  - DRAG ON THE FACE", small, West.CreamHi, West.Cream, West.CreamLo);
                else
                    West.Text(lx, ry, FaceDesign.PartNames[i], small, West.GoldHi, West.Gold, West.GoldLo);

                // The whole line selects, so the drag knows which part it owns,
                // while the arrows still step that part's own design.
                if (part >= 0 && GUI.Button(new Rect(lx, ry - 4f * s, lw * 0.6f, West.LineH(small) + 8f * s), GUIContent.none, GUIStyle.none))
                { _sel = part; Sfx.UiMove(); }

                float rowY = ry + West.LineH(small) + 8f * s;
                float btn = 50f * s;
                float arrowW = 70f * s;
                if (West.Button(new Rect(lx, rowY, arrowW, btn), "<", Mathf.Round(3f * s), new Color(0.55f, 0.38f, 0.25f)))
                {
                    f.Set(i, f.Get(i) - 1);
                    FaceBook.SetCurrent(f);
                    if (part >= 0) _sel = part;
                    Bounce();
                    Sfx.UiMove();
                }
                if (West.Button(new Rect(lx + lw - arrowW, rowY, arrowW, btn), ">", Mathf.Round(3f * s), new Color(0.55f, 0.38f, 0.25f)))
                {
                    f.Set(i, f.Get(i) + 1);
                    FaceBook.SetCurrent(f);
                    if (part >= 0) _sel = part;
                    Bounce();
                    Sfx.UiMove();
                }
                // The current option's name sits in a tile between the arrows,
                // with a colour swatch on the colour rows.
                Rect val = new Rect(lx + arrowW + 10f * s, rowY, lw - 2f * arrowW - 20f * s, btn);
                West.Strip(val, small);
                string name = f.Label(i);
                bool swatched = i >= 4;
                // Colour rows keep 90*s for the swatch and its gap, other rows only 30*s. tx then
                // centres the text together with the 40*s swatch block as one unit.
                float fit = West.Fit(name, val.width - (swatched ? 90 : 30) * s, Mathf.Round(3f * s), 1f);
                float fw = West.Measure(name, fit);
                float tx = val.center.x - (swatched ? fw + 40f * s : fw) / 2f;
                if (swatched)
                {
                    Rect swatch = new Rect(tx, val.center.y - 13f * s, 26f * s, 26f * s);
                    Gfx.Fill(swatch, West.Outline);
                    Gfx.Fill(new Rect(swatch.x + 3f * s, swatch.y + 3f * s, swatch.width - 6f * s, swatch.height - 6f * s),
                        Gfx.Hex(i == 4 ? FaceParts.HatColorHex[f.HatColor] : FaceParts.HairColorHex[f.HairColor]));
                    tx += 40f * s;
                }
                West.Text(tx, val.center.y - West.LineH(fit) / 2f, name, fit, West.Cream, TextAnchor.UpperLeft);
                // The option index is shown 1-based against the option count.
                West.Body(lx + lw, ry, (f.Get(i) + 1) + "/" + FaceDesign.Count(i), Mathf.Max(1f, Mathf.Round(2f * s)), new Color(0.95f, 0.85f, 0.6f, 0.75f), TextAnchor.UpperRight);
            }

            // --- saved faces ---
            float sy = profile.yMax + 100f * s;
            West.Text(px, sy, "SAVED FACES", small, West.GoldHi, West.Gold, West.GoldLo);
            float w = 82f * s, h = 92f * s, gap = 10f * s;
            float sx = px;
            float sy2 = sy + West.LineH(small) + 10f * s;
            // MaxSlots tiles are always drawn. Tiles past Slots.Count are empty "+" tiles.
            for (int i = 0; i < FaceBook.MaxSlots; i++)
            {
                Rect r = new Rect(sx + i * (w + gap), sy2, w, h);
                bool has = i < FaceBook.Slots.Count;
                bool chosen = i == FaceBook.Selected;
                bool hover = r.Contains(Event.current.mousePosition);

                // The selected slot gets a gold plate.
                if (chosen)
                    Gfx.Fill(new Rect(r.x - 4f * s, r.y - 4f * s, r.width + 8f * s, r.height + 8f * s), West.Gold);
                if (has)
                {
                    West.Sheet(r, small, 1f, hover && !chosen ? West.PaperHi : (Color?)null);
                    float pw2 = w * 0.56f;
                    Faces.DrawPortrait(new Rect(r.center.x - pw2 / 2f, r.y + h * 0.36f, pw2, pw2),
                        body, chosen ? f : FaceBook.Slots[i], chosen ? _preview : null);

                    // The button is evaluated before !chosen, so a click on the chosen tile is
                    // still taken by it and simply does nothing.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none) && !chosen)
                    {
                        FaceBook.Select(i);
                        Bounce();
                        Sfx.UiMove();
                    }
                }
                else
                {
                    Gfx.Fill(r, new Color(0f, 0f, 0f, 0.35f));
                    West.Text(r.center.x, r.center.y - West.LineH(big) / 2f, "+", big, new Color(1f, 1f, 1f, 0.35f), TextAnchor.UpperCenter);
                    // The empty slot is the way to make another one
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none) && FaceBook.Add(true))
                    {
                        Bounce();
                        Sfx.UiMove();
                    }
                }
            }

            float ex = sx + FaceBook.MaxSlots * (w + gap) + 10f * s;
            float ew = 150f * s;
            // Copy is enabled only while a slot is free. Delete is enabled only while more than
            // one face exists, so this button can never empty the book.
            bool can = FaceBook.Slots.Count < FaceBook.MaxSlots;
            if (West.Button(new Rect(ex, sy2, ew, 42f * s), "COPY", small, new Color(0.5f, 0.4f, 0.3f), can)
                && FaceBook.Add(false))
            {
                Bounce();
                Sfx.UiMove();
            }
            if (West.Button(new Rect(ex, sy2 + 50f * s, ew, 42f * s), "DELETE", small, new Color(0.62f, 0.25f, 0.18f), FaceBook.Slots.Count > 1))
            {
                FaceBook.Delete(FaceBook.Selected);
                Bounce();
                Sfx.UiBack();
            }

            if (West.Button(new Rect(panel.xMax - 40f * s - 220f * s, sy2 + 6f * s, 220f * s, 80f * s),
                "DONE", Mathf.Round(4f * s), West.Gold, true, true))
                Close();

            West.Body(panel.center.x, panel.yMax - 26f * s,
                "Click a saved face to wear it, or + for a new one. Everything saves as you go.",
                Mathf.Max(1f, Mathf.Round(2f * s)), new Color(0.95f, 0.88f, 0.7f, 0.8f), TextAnchor.UpperCenter);

            // A mouse-down outside both the card and the title plate closes the overlay and is
            // used up.
            if (Event.current.type == EventType.MouseDown && !panel.Contains(Event.current.mousePosition)
                && !title.Contains(Event.current.mousePosition))
            {
                Close();
                Event.current.Use();
            }
            // An unstyled button drawn last over the card takes clicks on its bare areas. Those
            // clicks then do nothing.
            GUI.Button(panel, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Starting well in the past keeps the dip at 0 when the overlay first opens.
        /// </summary>
        private static float _bounceAt = -9f;

        private static void Bounce()
        {
            _bounceAt = Time.unscaledTime;
        }

        /// <summary>Which movable part a picker row belongs to, or -1.</summary>
        private static int MovablePart(int pickerRow)
        {
            // Maps picker rows to movable parts 0 to 3. Any row outside 0 to 5 gives -1.
            switch (pickerRow)
            {
                case 0: return 0;
                case 1: return 1;
                case 2: return 2;
                case 3: return 3;
                case 4: return 3;
                case 5: return 2;
                default: return -1;
            }
        }

        /// <summary>
        /// Rows are stored bottom-up, so GUI row gy, counted from the top, is read at row 31 - gy.
        /// The top-left cell, gy = 0 and gx = 0, reads index 992.
        /// </summary>
        private static readonly byte[] _owner = new byte[32 * 32];
        /// <summary>
        /// The index of the selected part. It is set from a picker row or from an ownership value
        /// minus one.
        /// </summary>
        private static int _sel = 0;

        /// <summary>Drag on the face to drag the part under your finger.</summary>
        private static void DragParts(ref FaceDesign d, Rect face, float k)
        {
            Event e = Event.current;
            if (e == null)
                return;

            if (e.type == EventType.MouseDown && e.button == 0 && face.Contains(e.mousePosition))
            {
                // Mouse position to grid cell; with k = 10, a point 55 px right of face.x gives gx
                // = 5.
                int gx = Mathf.FloorToInt((e.mousePosition.x - face.x) / k);
                int gy = Mathf.FloorToInt((e.mousePosition.y - face.y) / k);
                if (gx >= 0 && gy >= 0 && gx < 32 && gy < 32)
                {
                    byte owner = _owner[(32 - 1 - gy) * 32 + gx];
                    // An owner of 0 means no part covers that cell. The selection is then kept,
                    // and the drag moves the part that was already selected.
                    if (owner > 0)
                        _sel = owner - 1;
                }
                // The drag starts even on an empty cell, and the captured offset is the selected
                // part's.
                _dragging = true;
                _dragFrom = e.mousePosition;
                d.GetOffset(_sel, out _dragX, out _dragY);
                Sfx.UiMove();
                e.Use();
                return;
            }

            if (_dragging && e.type == EventType.MouseDrag)
            {
                Vector2 dp = e.mousePosition - _dragFrom;
                // The pixel displacement is divided by k and rounded to whole cells, then added to
                // the starting offset. FaceBook is updated only when SetOffset returns true.
                if (d.SetOffset(_sel, _dragX + Mathf.RoundToInt(dp.x / k), _dragY + Mathf.RoundToInt(dp.y / k)))
                    FaceBook.SetCurrent(d);
                e.Use();
                return;
            }

            // The drag also ends when the mouse-up was taken by another control,
            // or when the button is simply no longer held.
            if (_dragging
                && (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp || !Input.GetMouseButton(0)))
            {
                _dragging = false;
                // The event is used only when it really is a MouseUp, not when the drag ended
                // because the button was found released.
                if (e.type == EventType.MouseUp)
                    e.Use();
            }
        }

        /// <summary>The selected part, tinted where it is being edited and
        /// softly pulsing where it is waiting.</summary>
        private static void HighlightSelected(Rect face, float k)
        {
            // Painting happens only on Repaint, so input passes leave no overlay behind.
            if (Event.current.type != EventType.Repaint)
                return;

            // While dragging the alpha swings between 0.33 and 0.57; while idle it swings between
            // 0.10 and 0.34.
            float a = (_dragging ? 0.45f : 0.22f) + 0.12f * Mathf.Sin(Time.unscaledTime * 6f);
            Color c = new Color(1f, 0.85f, 0.3f, a);
            // All 1024 cells are scanned, and a square is filled over each cell whose owner
            // matches the selected part.
            byte owner = (byte)(_sel + 1);
            for (int gy = 0; gy < 32; gy++)
                for (int gx = 0; gx < 32; gx++)
                    if (_owner[(32 - 1 - gy) * 32 + gx] == owner)
                        Gfx.Fill(new Rect(face.x + gx * k, face.y + gy * k, k, k), c);
        }
    }
}
