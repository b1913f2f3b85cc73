/*
 * Draws an IMGUI map of the current arena: `Build` scans the dungeon's cells once per dungeon and
 * stage into a floor grid and a matching texture, and `Paint` recolours that texture from live
 * cell state at most every quarter second. `Draw` works only on Repaint events: it frames the
 * texture in the top-right corner and overlays markers for the final room, open chests, living
 * bosses and fighters. While the map action is held, it also draws a larger, dimmed, centred copy
 * with fighter names. `_x0`, `_y0`, `_w`, `_h` and `_floor` are written by `Build` and read by
 * `Paint`, `ToMap` and `DrawCells`, so `Build` must run before them.
 */
using UnityEngine;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using Object = UnityEngine.Object;

namespace GungeonRounds.UI
{
    /// <summary>
    /// The full map of the round, drawn as screen-space IMGUI.
    /// </summary>
    public static class Map
    {
        /// <summary>
        /// Null when the dungeon has no ground cells, which `Draw` treats as nothing to show; it is
        /// replaced and destroyed on every rebuild.
        /// </summary>
        private static Texture2D _tex;
        /// <summary>
        /// Length `_w*_h`, indexed `ly*_w+lx`; row 0 holds the lowest world y, matching the
        /// texture's bottom row, which is why `ToMap` measures y up from `inner.yMax`.
        /// </summary>
        private static Color32[] _px;            // reused every repaint
        /// <summary>
        /// The origin and size include the one-cell margin added in `Build`.
        /// </summary>
        private static int _x0, _y0, _w, _h;     // world-cell origin and size of the layout
        private static bool[] _floor;            // per layout cell: is this floor?
        /// <summary>
        /// Compared by reference, so a new dungeon object forces a rebuild.
        /// </summary>
        private static object _builtFor;         // the dungeon the layout was built for
        /// <summary>
        /// A stage change rebuilds the layout even when the dungeon object is the same.
        /// </summary>
        private static int _builtStage = -1;     // the stage the layout was built for
        /// <summary>
        /// Realtime at which `Paint` may next run; `Build` zeroes it so a fresh layout is painted
        /// on the next Repaint.
        /// </summary>
        private static float _nextPaint;

        /// <summary>
        /// Cells that are neither floor nor next to floor stay transparent, so the paper under the
        /// texture shows through.
        /// </summary>
        private static readonly Color32 Clear = new Color32(0, 0, 0, 0);
        private static readonly Color32 Floor = new Color32(214, 186, 132, 255);
        private static readonly Color32 FloorFinal = new Color32(232, 200, 120, 255);
        private static readonly Color32 Warned = new Color32(196, 82, 52, 255);
        private static readonly Color32 Hole = new Color32(58, 34, 20, 255);
        private static readonly Color32 Wall = new Color32(74, 44, 20, 255);

        // The map board's last draw, in screen space.
        private static Rect _lastRect;

        /// <summary>
        /// Shows or hides the game's own minimap.
        /// </summary>
        public static void HideGungeonMap(bool hide)
        {
            // Any exception from the minimap is swallowed, and nothing happens when no minimap
            // instance exists.
            try { if (Minimap.HasInstance) Minimap.Instance.TemporarilyPreventMinimap = hide; }
            catch { }
        }

        /// <summary>
        /// Two passes: find the bounding box of ground cells, then copy ground flags for that box
        /// into `_floor` and allocate a texture and pixel buffer of the same size.
        /// </summary>
        private static void Build()
        {
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (dungeon == null || dungeon.data == null) return;
            // The cache check also requires a texture, so a dungeon that had no ground keeps being
            // rescanned until ground appears.
            if (_builtFor == dungeon && _builtStage == MatchState.Stage && _tex != null) return;
            _builtFor = dungeon;
            _builtStage = MatchState.Stage;

            // Bounding box of the arena's floor, with a one-cell margin.
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            // Example: ground spanning x 10..20 gives x0=10, x1=20; after the margin x0=9, x1=21,
            // so `_w` = 13.
            for (int x = 0; x < dungeon.data.Width; x++)
                for (int y = 0; y < dungeon.data.Height; y++)
                    if (IsGround(dungeon.data.cellData[x][y]))
                    {
                        // Each line holds two separate ifs; the second one is not governed by the
                        // first.
                        if (x < x0) x0 = x; if (y < y0) y0 = y;
                        if (x > x1) x1 = x; if (y > y1) y1 = y;
                    }
            // `_builtFor` and `_builtStage` are already set, but because `_tex` is null the early
            // return above fails and the scan repeats.
            if (x0 == int.MaxValue) { _tex = null; return; }

            // The margin gives wall pixels room around ground cells that sit on the bounding box's
            // edge.
            x0 -= 1; y0 -= 1; x1 += 1; y1 += 1;
            _x0 = x0; _y0 = y0;
            _w = x1 - x0 + 1; _h = y1 - y0 + 1;

            _floor = new bool[_w * _h];
            for (int ly = 0; ly < _h; ly++)
                for (int lx = 0; lx < _w; lx++)
                {
                    int wx = _x0 + lx, wy = _y0 + ly;
                    // Margin cells can fall outside the grid (a ground cell at x=0 makes x0=-1);
                    // those stay false.
                    if (dungeon.data.CheckInBounds(wx, wy))
                        _floor[ly * _w + lx] = IsGround(dungeon.data.cellData[wx][wy]);
                }

            // The previous texture is destroyed explicitly because `HideAndDontSave` objects are
            // not cleaned up with the scene.
            if (_tex != null) Object.Destroy(_tex);
            _tex = new Texture2D(_w, _h, TextureFormat.RGBA32, false);
            // Point filtering keeps each cell a sharp square when drawn at the integer scales
            // `Draw` picks.
            _tex.filterMode = FilterMode.Point;
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.hideFlags = HideFlags.HideAndDontSave;
            _px = new Color32[_w * _h];
            _nextPaint = 0;
        }

        /// Which cells count as the arena's ground.
        private static bool IsGround(CellData c)
            => c != null && c.parentRoom != null && (c.type == CellType.FLOOR || c.type == CellType.PIT)
               && !c.isSecretRoomCell;

        /// <summary>
        /// Floor colour priority is pit, then warned or fallen (only while Crumble runs), then
        /// final-room floor, then plain floor. A non-floor cell becomes wall if any of its eight
        /// neighbours is floor; otherwise it stays clear.
        /// </summary>
        private static void Paint()
        {
            Dungeon dungeon = GameManager.Instance.Dungeon;
            // The final room is highlighted only outside boss stages.
            bool finalRoom = Crumble.FinalRoom != null && !MatchState.IsBossStage;

            for (int ly = 0; ly < _h; ly++)
                for (int lx = 0; lx < _w; lx++)
                {
                    int i = ly * _w + lx;
                    Color32 c = Clear;
                    if (_floor[i])
                    {
                        // `_floor[i]` is true only for cells that passed `CheckInBounds` in
                        // `Build` for this same dungeon, so this index is in range.
                        CellData cell = dungeon.data.cellData[_x0 + lx][_y0 + ly];
                        IntVector2 ci = new IntVector2(_x0 + lx, _y0 + ly);
                        if (cell.type == CellType.PIT) c = Hole;
                        // Tiles Crumble has warned of or dropped.
                        else if (Crumble.Running && Crumble.IsWarnedOrFallen(ci)) c = Warned;
                        else c = finalRoom && Crumble.InFinalRoom(ci) ? FloorFinal : Floor;
                    }
                    else
                    {
                        // A wall shows wherever floor is within a cell.
                        for (int oy = -1; oy <= 1 && c.a == 0; oy++)
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                int nx = lx + ox, ny = ly + oy;
                                if (nx >= 0 && ny >= 0 && nx < _w && ny < _h && _floor[ny * _w + nx])
                                {
                                    c = Wall;
                                    // `break` leaves only the inner loop; the outer loop stops
                                    // because its `c.a == 0` test now fails.
                                    break;
                                }
                            }
                    }
                    _px[i] = c;
                }
            // `Apply(false)` uploads the pixels without generating mipmaps; the texture was
            // created without them.
            _tex.SetPixels32(_px);
            _tex.Apply(false);
        }

        /// <summary>
        /// The corner board, and while the map button is held a bigger board in
        /// the middle of the screen with everyone on it. Returns the screen-space
        /// rect of the corner board (or where it would be).
        /// </summary>
        public static Rect Draw(float s)
        {
            // Runs on every GUI event, not only Repaint, so the game's minimap stays hidden while
            // this board is drawn.
            HideGungeonMap(true);

            // Act on Repaint only; other events get the last rect.
            if (Event.current == null || Event.current.type != EventType.Repaint)
                return _lastRect;

            Build();
            // Without a layout, returns a zero-size rect at the corner where the board would
            // start.
            if (_tex == null) return new Rect(Screen.width - 18 * s, 18 * s, 0, 0);
            // Repainting the texture and re-uploading it to the GPU (SetPixels32 +
            // Apply) is the expensive half, so it runs on a quarter-second beat.
            if (Time.realtimeSinceStartup >= _nextPaint)
            {
                _nextPaint = Time.realtimeSinceStartup + 0.25f;
                Paint();
            }

            float px = West.Small;
            float boardW = 250f * s;
            float boardH = 190f * s;
            // Integer cell scale, at least 1, that fits the layout in 250×190 scaled units.
            // Example: s=1, `_w`=60, `_h`=40 gives min(4.17, 4.75) = 4.17, floored to 4, so the
            // board is 240×160.
            float k = Mathf.Max(1f, Mathf.Floor(Mathf.Min(boardW / _w, boardH / _h)));
            // Right-aligned 18s from the screen edge, with 8px left for the frame's 6px border
            // plus its 2px shadow offset.
            Rect inner = new Rect(Mathf.Round(Screen.width - 18f * s - _w * k - 8f * px),
                                   Mathf.Round(16f * s + 6f * px), _w * k, _h * k);
            // `_lastRect` is the framed box, not the inner cell area, so callers get the board's
            // full footprint.
            _lastRect = Frame(inner, px, false);
            DrawCells(inner, k, s, false);

            // The held map: a bigger sheet over the screen, everyone legible.
            if (Held())
            {
                // At least 2 pixels per cell, fitted to 70% of the screen width and 72% of its
                // height.
                float ex = Mathf.Max(2f, Mathf.Floor(Mathf.Min(Screen.width * 0.7f / _w,
                                                               Screen.height * 0.72f / _h)));
                Rect big = new Rect(Mathf.Round(Screen.width / 2f - _w * ex / 2f),
                                    Mathf.Round(Screen.height / 2f - _h * ex / 2f + 10f * s),
                                    _w * ex, _h * ex);
                // Dims the whole screen before the big board so the board stands out.
                Gfx.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, 0.45f));
                Frame(big, West.Big, true);
                DrawCells(big, ex, s, true);
            }
            return _lastRect;
        }

        /// <summary>
        /// Any exception or missing input object reads as not held.
        /// </summary>
        private static bool Held()
        {
            try
            {
                BraveInput input = BraveInput.PrimaryPlayerInstance;
                return input != null && input.ActiveActions != null
                       && input.ActiveActions.MapAction.IsPressed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Draws a shadow offset (2,3)px, an outline box 6px outside `inner`, paper inset 1px, and
        /// darker edge strips. Returns the outline box, without the shadow.
        /// </summary>
        private static Rect Frame(Rect inner, float px, bool big)
        {
            Rect box = new Rect(inner.x - 6 * px, inner.y - 6 * px,
                                inner.width + 12 * px, inner.height + 12 * px);
            Gfx.Fill(new Rect(box.x + 2 * px, box.y + 3 * px, box.width, box.height), new Color(0, 0, 0, 0.4f));
            Gfx.Fill(box, West.Outline);
            Rect paper = new Rect(box.x + px, box.y + px, box.width - 2 * px, box.height - 2 * px);
            West.PaperFill(paper, px, 1f);
            // The paper's edges over the fill.
            Gfx.Fill(new Rect(paper.x, paper.y, paper.width, px), new Color(0.55f, 0.38f, 0.2f, 0.45f));
            Gfx.Fill(new Rect(paper.x, paper.yMax - px, paper.width, px), new Color(0.45f, 0.3f, 0.15f, 0.5f));
            Gfx.Fill(new Rect(paper.x, paper.y, px, paper.height), new Color(0.55f, 0.38f, 0.2f, 0.4f));
            Gfx.Fill(new Rect(paper.xMax - px, paper.y, px, paper.height), new Color(0.45f, 0.3f, 0.15f, 0.45f));

            if (big)
            {
                // The big board also shows the stage label above it and a closing hint below it.
                West.Text(box.center.x, box.y - West.LineH(West.Small) - 4f * px,
                          MatchState.StageLabel.ToUpperInvariant(), West.Small,
                          West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter);
                West.Body(box.center.x, box.yMax + 3f * px, "release the map button to close",
                          West.Small, West.Cream, TextAnchor.UpperCenter, 0.9f, true);
            }
            return box;
        }

        /// World cell → this board's pixels (GUI y points down).
        private static Vector2 ToMap(Rect inner, float k, Vector2 world)
            => new Vector2(inner.x + (world.x - _x0) * k,
                           inner.yMax - (world.y - _y0) * k);

        /// <summary>
        /// Draws the texture at 95% alpha, then the markers in layer order: final-room cross,
        /// chests, bosses, other fighters, and the local fighter last so its pin is on top.
        /// </summary>
        private static void DrawCells(Rect inner, float k, float s, bool big)
        {
            Color prev = GUI.color;
            GUI.color = new Color(1, 1, 1, 0.95f);
            GUI.DrawTexture(inner, _tex);
            GUI.color = prev;

            // Markers scale with the cell size, with a smaller factor on the big board where k is
            // already larger; they are never under 2px.
            float dot = Mathf.Max(2f, Mathf.Round(k * (big ? 1.2f : 2.2f)));

            // The final room's mark, off boss stages.
            if (!MatchState.IsBossStage && Crumble.FinalRoom != null)
            {
                Vector2 c = ToMap(inner, k, Crumble.FinalCenter);
                float r = Mathf.Max(3f, dot * 1.6f);
                float w = Mathf.Max(1f, Mathf.Round(dot * 0.4f));
                Matrix4x4 m = GUI.matrix;
                // `RotateAroundPivot` changes `GUI.matrix`, turning the two bars below into an X;
                // the matrix saved above is restored afterwards so later draws are not rotated.
                GUIUtility.RotateAroundPivot(45f, c);
                Gfx.Fill(new Rect(c.x - r, c.y - w, r * 2, w * 2), new Color(0.62f, 0.08f, 0.05f, 0.9f));
                Gfx.Fill(new Rect(c.x - w, c.y - r, w * 2, r * 2), new Color(0.62f, 0.08f, 0.05f, 0.9f));
                GUI.matrix = m;
            }

            // Chests.
            foreach (Vector2 p in Chests.OpenChestPositions())
            {
                Vector2 q = ToMap(inner, k, p);
                Gfx.Fill(new Rect(q.x - dot / 2 - 1, q.y - dot / 2 - 1, dot + 2, dot + 2), West.Outline);
                Gfx.Fill(new Rect(q.x - dot / 2, q.y - dot / 2, dot, dot), West.Gold);
            }

            // Living bosses, on a boss stage.
            if (MatchState.IsBossStage)
            {
                foreach (HealthHaver b in BossStage.Bosses)
                {
                    // Unity's `!b` check also skips destroyed bosses.
                    if (!b || !b.IsAlive || b.aiActor == null) continue;
                    Vector2 q = ToMap(inner, k, b.aiActor.CenterPosition);
                    float r = dot * 1.6f;
                    Gfx.Fill(new Rect(q.x - r - 1, q.y - r - 1, r * 2 + 2, r * 2 + 2), West.Outline);
                    Gfx.Fill(new Rect(q.x - r, q.y - r, r * 2, r * 2), new Color(0.75f, 0.12f, 0.08f));
                }
            }

            Fighter me = MatchState.Local;
            foreach (Fighter f in MatchState.Fighters)
            {
                // The local fighter is skipped here and drawn after the loop.
                if (f == me) continue;
                DrawFighter(inner, k, f, dot, false, big);
            }
            if (me != null) DrawFighter(inner, k, me, dot, true, big);
        }

        private static void DrawFighter(Rect inner, float k, Fighter f, float dot, bool me, bool big)
        {
            // Fighters without a body, or dead or eliminated ones, get no pin.
            if (f == null || !f.HasBody || f.Dead || f.Eliminated) return;
            Vector2 q = ToMap(inner, k, f.Center);
            // The local pin is larger than the others.
            float r = me ? dot * 0.9f + 1f : dot * 0.7f;
            if (me)
            {
                // A pulsing ring around our own pin.
                float t = Mathf.Repeat(Time.realtimeSinceStartup * 1.4f, 1f);
                // The ring grows from r+2 to r+2+2.2r about every 0.71s while its alpha fades from
                // 0.75 to 0; at t=0.5 it is r+2+1.1r wide at 0.375 alpha.
                float rr = r + 2f + t * r * 2.2f;
                Color ring = new Color(f.Color.r, f.Color.g, f.Color.b, 0.75f * (1f - t));
                // Four 1px strips form a square outline rather than a filled square.
                Gfx.Fill(new Rect(q.x - rr, q.y - rr, rr * 2, 1), ring);
                Gfx.Fill(new Rect(q.x - rr, q.y + rr - 1, rr * 2, 1), ring);
                Gfx.Fill(new Rect(q.x - rr, q.y - rr, 1, rr * 2), ring);
                Gfx.Fill(new Rect(q.x + rr - 1, q.y - rr, 1, rr * 2), ring);
            }
            Gfx.Fill(new Rect(Mathf.Round(q.x - r - 1), Mathf.Round(q.y - r - 1), Mathf.Round(r * 2 + 2), Mathf.Round(r * 2 + 2)), West.Outline);
            Gfx.Fill(new Rect(Mathf.Round(q.x - r), Mathf.Round(q.y - r), Mathf.Round(r * 2), Mathf.Round(r * 2)), f.Color);
            if (me)
            {
                // A white centre square, at least 1px, marks the local pin.
                Gfx.Fill(new Rect(Mathf.Round(q.x - r * 0.4f), Mathf.Round(q.y - r * 0.4f),
                                  Mathf.Max(1f, Mathf.Round(r * 0.8f)), Mathf.Max(1f, Mathf.Round(r * 0.8f))), Color.white);
            }
            // A 2×2 gold dot above the pin marks a fighter with a bounty.
            if (f.HasBounty) Gfx.Fill(new Rect(Mathf.Round(q.x - 1), Mathf.Round(q.y - r - 4), 2, 2), West.Gold);
            if (big)
            {
                // Names longer than 10 characters are cut to 9 plus a period, so a 12-character
                // name shows as 10.
                string who = f.Name.Length > 10 ? f.Name.Substring(0, 9) + "." : f.Name;
                West.Text(q.x, q.y - r - West.LineH(West.Small) - 3f, who, West.Small, f.Color, TextAnchor.UpperCenter);
            }
        }
    }
}
