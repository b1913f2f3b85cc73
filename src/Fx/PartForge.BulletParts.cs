/*
 * Draws the ornament layers of a pixel-art bullet onto a Cv canvas, each placed from the bounds of
 * an already-resolved BShape: Back, Front, Mid, Hh, Top, Bot and the per-column TopAt/BotAt. Tail
 * draws behind the back edge, Wings off the top and bottom near the centre, Charm as a pendant
 * under the tail, Zap, Drips, Fuse and Prongs as status marks over the body, and Nose ahead of the
 * front edge. Most routines switch on Theme to pick both a palette and a drawing. The integer E
 * scales how many parts a theme adds, and fr picks between two animation poses wherever it is
 * compared with 0 or 1. Every pixel goes through cv.P with a trailing integer (1, 2 or 4 here),
 * which the same kind of part always repeats.
 */
using System;

namespace GungeonRounds.Fx
{
    // Bullets composed from parts: a body resolved from the member, then ornamented
    // per theme with a tail, appendages, a charm, status overlays and a nose.
    public static partial class PartForge
    {
        // ----------------------------------------------------------- BODIES

        private static void Tail(Cv cv, BShape sh, Theme t, int len, int E, uint acc,
                                 uint t1, uint t2, uint t3, int fr, System.Random rnd, BulletSpec s)
        {
            // Default palette: c1 is the accent, c2 is t2 and bk is t3. The switch below overrides
            // these per theme, and Frontier, Organic, Fire, Ice, Junk and any unlisted theme keep
            // the defaults.
            uint c1 = acc, c2 = t2, bk = t3;
            switch (t)
            {
                case Theme.SciFi:    c1 = t1; c2 = acc; break;
                case Theme.Music:    c1 = t1; c2 = t2; bk = acc; break;
                case Theme.Arcane:   c1 = t1; c2 = acc; bk = t3; break;
                case Theme.Bone:     c1 = t1; c2 = t2; break;
                case Theme.Royal:    c1 = t1; c2 = t2; break;
                case Theme.Heavy:    c1 = t1; c2 = acc; break;
                // Void keeps c2 as t2 and replaces bk with a blend of t3 and the accent.
                case Theme.Void:     c1 = t1; bk = Mix(t3, acc, .4f); break;
                case Theme.Military: c1 = t1; c2 = acc; break;
                case Theme.Toy:      c1 = acc; c2 = t2; bk = t3; break;
            }
            // x0 is the column just behind the body's back edge, so every tail starts flush with
            // the body. cy is Mid rounded to a row, and hh is the body's half-height.
            int x0 = sh.Back - 1, cy = (int)System.Math.Round((double)sh.Mid), hh = sh.Hh;
            switch (t)
            {
                case Theme.Frontier: // A wooden shaft with fletching spreading out behind it.
                    Ln(cv, x0, cy, x0 - len, cy, Wood, 1);
                    // Fletching rows grow with E and are capped at 4: E=0 gives 1, E=2 gives 2,
                    // and E=6 or more gives 4.
                    int rows = System.Math.Min(4, 1 + E / 2);
                    for (int i = 0; i < rows; i++)
                    {
                        // Each pair of fletching strokes starts two columns further forward than
                        // the last, beginning just inside the shaft's far end at x0-len.
                        int xh = x0 - len + 1 + i * 2;
                        uint o = i % 2 == 0 ? c1 : White;
                        // The barbs reach at least 2 rows from the shaft, so a flat body with hh=0
                        // still shows fletching.
                        int sp = System.Math.Max(2, hh + 1);
                        Ln(cv, xh, cy - 1, xh - 2, cy - sp, o, 1);
                        Ln(cv, xh + 1, cy - 1, xh - 1, cy - sp, o, 1);
                        Ln(cv, xh, cy + 1, xh - 2, cy + sp, o, 1);
                        Ln(cv, xh + 1, cy + 1, xh - 1, cy + sp, o, 1);
                    }
                    // From E=3, two brass pixels cap the far end of the shaft.
                    if (E >= 3) { cv.P(x0 - len - 1, cy, Brass, 2); cv.P(x0 - len - 2, cy, Brass, 2); }
                    break;
                case Theme.SciFi: // Two or three coloured cables trailing behind.
                    // Three cables only from E=4.
                    int cables = E >= 4 ? 3 : 2;
                    for (int i = 0; i < cables; i++)
                    {
                        // With three cables the rows are cy-hh, cy and cy+hh. With two they are
                        // cy±max(1, hh/2), so hh=3 gives cy-1 and cy+1.
                        int py = cables == 3 ? cy - hh + i * hh : i == 0 ? cy - System.Math.Max(1, hh / 2) : cy + System.Math.Max(1, hh / 2);
                        for (int x = 0; x < len; x++)
                        {
                            if ((x + fr * 2) % 4 == 3) continue; // beat the cable — it is a signal
                            // Alpha falls from 255 at the body by 160 over the tail length,
                            // floored at 80. For len=10 and x=5 that is 255-80=175. The colour
                            // switches from c1 to c2 halfway along.
                            cv.P(x0 - x, py, WithA(x < len / 2 ? c1 : c2,
                                (uint)System.Math.Max(80, 255 - x * 160 / System.Math.Max(1, len))), 4);
                        }
                    }
                    // Below E=3 the tail is only the cables.
                    if (E < 3) break;
                    // Every fourth column from 2 marks the pixels at least hh-1 rows from the
                    // centre, giving bracket-like rungs across the cables.
                    for (int x = 2; x < len; x += 4)
                        for (int g = -hh; g <= hh; g++)
                            if (System.Math.Abs(g) >= hh - 1) cv.P(x0 - x, cy + g, WithA(c2, 0xB0), 4);
                    break;
                case Theme.Music: // A staff fading away behind, with notes hopping along it.
                    // Staff lines are 5 from E=4 and 3 otherwise, but never more than hh and never
                    // fewer than 1. For example, hh=2 with E=5 gives 2.
                    int lines = System.Math.Max(1, System.Math.Min(E >= 4 ? 5 : 3, hh));
                    // Line spacing spreads the lines over the full body height, at least 2 apart.
                    // hh=4 with 3 lines gives 8/3=2.
                    int step = System.Math.Max(2, hh * 2 / System.Math.Max(1, lines));
                    for (int l = 0; l < lines; l++)      // the staff itself, thinning with distance
                        for (int x = 0; x < len; x += 2)
                            cv.P(x0 - x, cy - (lines / 2) * step + l * step, WithA(c2, (uint)System.Math.Max(64, 192 - x * 120 / System.Math.Max(1, len))), 4);
                    // Notes grow with E and are capped at 4.
                    int n = System.Math.Min(4, 1 + E / 2);
                    for (int i = 0; i < n; i++)
                    {
                        // Notes start 3 columns behind the body and are spaced evenly over the
                        // tail, at least 3 apart.
                        int nx = x0 - 3 - i * System.Math.Max(3, len / System.Math.Max(1, n));
                        // Notes alternate one staff step above and below the centre, and fr swaps
                        // which note is up so they appear to hop.
                        int ny = cy + ((i + fr) % 2 == 0 ? -step : step);
                        // Only the first note gets a beam, and only from E=3.
                        Note(cv, nx, ny, i % 2 == 0 ? c1 : bk, i == 0 && E >= 3);
                    }
                    break;
                case Theme.Arcane: // A broken line of pips drifting back.
                    // Pip count is 2+E, capped at 6.
                    int pips = System.Math.Min(6, 2 + E);
                    for (int i = 0; i < pips; i++)
                    {
                        int x = x0 - 1 - i * System.Math.Max(2, len / pips);
                        // Pips wobble on a sine with amplitude hh-1 (at least 1). Adding fr to the
                        // phase shifts the wobble between frames.
                        int y = cy + (int)System.Math.Round(System.Math.Sin(i * 1.7 + fr) * System.Math.Max(1, hh - 1));
                        // Glow arm length: 2 for the first pip, 1 for the rest of the first half,
                        // 0 after. With 6 pips that gives 2,1,1,0,0,0.
                        int gl = i == 0 ? 2 : i < pips / 2 ? 1 : 0;
                        // The glow colour alternates between c1 and bk per pip, and fr flips the
                        // pattern.
                        uint pc = (i + fr) % 2 == 0 ? c1 : bk;
                        cv.P(x, y, White, 4); // the pip itself is a star, not a glowing smear
                        for (int d = 1; d <= gl; d++) { cv.P(x - d, y, pc, 4); cv.P(x + d, y, pc, 4); cv.P(x, y - d, pc, 4); cv.P(x, y + d, pc, 4); }
                    }
                    // A dotted centre line on every third column, fading from alpha 176 toward a
                    // floor of 64, with the dots shifting by one column per frame.
                    for (int x = 0; x < len; x++)
                        if ((x + fr) % 3 == 0)
                            cv.P(x0 - x, cy, WithA(c2, (uint)System.Math.Max(64, 176 - x * 100 / System.Math.Max(1, len))), 4);
                    break;
                case Theme.Organic: // A bent stem trailing behind, with leaves along it.
                    // The stem bends to one side chosen by the seed's parity, so a given seed
                    // always bends the same way. The bend depth is 1.6 times hh.
                    var trail = Bez(x0, cy, x0 - len / 2f, cy + hh * 1.6f * (s.Seed % 2 == 0 ? 1 : -1), x0 - len, cy);
                    Stroke(cv, trail, .5f, GreenD, 1);
                    int blooms = System.Math.Min(5, 1 + E);
                    for (int i = 1; i <= blooms; i++)
                    {
                        // Bloom i sits at fraction i/(blooms+1) along the stem's points, clamped
                        // to the last point. Three blooms on 20 points land at indices 5, 10 and
                        // 15.
                        var at = trail[System.Math.Min(trail.Length - 1, i * trail.Length / (blooms + 1))];
                        // Leaves alternate below and above the stem, and every third leaf takes
                        // c1.
                        int dir = i % 2 != 0 ? 1 : -1;
                        FillE(cv, at.X - 0.5f, at.Y + dir * 1.5f, 1.6f, .9f, i % 3 == 0 ? c1 : Green, 1);
                        // From E=3 each leaf gets a bone-coloured bud on the opposite side.
                        if (E >= 3) cv.P((int)at.X + 1, (int)at.Y - dir, Bone, 2);
                    }
                    break;
                case Theme.Bone: // A backbone with vertebrae receding down it.
                    Ln(cv, x0, cy, x0 - len, cy, c2, 1); // the spine itself, behind everything
                    // Vertebrae are 1+E, capped at 6, spaced evenly over the tail with at least 2
                    // columns between them.
                    int vert = System.Math.Min(6, 1 + E);
                    int gap = System.Math.Max(2, len / System.Math.Max(1, vert));
                    for (int i = 0; i < vert; i++)
                    {
                        int vx = x0 - 1 - i * gap;
                        // Vertebra height shrinks by one every two vertebrae, never below 1. hh=3
                        // gives 3,3,2,2,1,1.
                        int span = System.Math.Max(1, hh - i / 2);
                        for (int y = -span; y <= span; y++) cv.P(vx, cy + y, c1, 1);
                        // One pixel behind each end bends the vertebra's tips backward.
                        cv.P(vx - 1, cy - span, c1, 1); cv.P(vx - 1, cy + span, c1, 1);
                    }
                    // From E=4, every odd vertebra gets a pair of spikes angled forward and
                    // outward past the body's height.
                    if (E >= 4) for (int i = 1; i < vert; i += 2)
                    {
                        int vx = x0 - 1 - i * gap;
                        Ln(cv, vx, cy - hh, vx + 2, cy - hh - 2, Bone, 2);
                        Ln(cv, vx, cy + hh, vx + 2, cy + hh + 2, Bone, 2);
                    }
                    break;
                case Theme.Fire: // Ribbons fanning out from the flame base.
                    int ribs = E >= 4 ? 3 : 2;
                    for (int i = 0; i < ribs; i++)
                    {
                        // Three ribbons sit at -0.8hh, 0 and +0.8hh. Two ribbons sit at ±0.5hh.
                        float oy = ribs == 3 ? (i - 1) * hh * .8f : i == 0 ? -hh * .5f : hh * .5f;
                        // Each ribbon is 2 columns shorter than the one before, with a ±1 jitter
                        // that flips between frames.
                        int rl = len - i * 2 + ((i + fr) % 2 == 0 ? 1 : -1);
                        // The end point moves out to 1.4 times the start offset so the ribbons fan
                        // apart. The middle control point bobs up or down with the frame.
                        var rb = Bez(x0, cy + oy, x0 - rl / 2f, cy + oy + (fr == 0 ? 1.5f : -1.5f), x0 - rl, cy + oy * 1.4f);
                        // The colour function runs FireY below u=.3, Fire below .65, and Red
                        // beyond.
                        Stroke(cv, rb, System.Math.Max(1f, hh * .7f), .4f,
                            u => u < .3f ? FireY : u < .65f ? Fire : Red, 4);
                    }
                    break;
                case Theme.Ice: // Tail shards stepping back and sideways.
                    // Shard count is 1+E, capped at 5.
                    int shards = System.Math.Min(5, 1 + E);
                    for (int i = 0; i < shards; i++)
                    {
                        int sx = x0 - i * System.Math.Max(2, len / System.Math.Max(1, shards));
                        // Shard size shrinks by one every two shards, never below 1.
                        int sh2 = System.Math.Max(1, hh - i / 2);
                        // Even shards sit on the centre line. Shard i with i%4==1 sits at -hh, and
                        // i%4==3 sits at +hh. So shards 1, 2 and 3 go up, centre and down.
                        int sy = cy + (i % 2 != 0 ? i % 4 == 1 ? -hh : hh : 0);
                        // Each shard is a wedge whose two edges close toward the back. The upper
                        // edge is IceL and the lower edge is Ice.
                        for (int d = 0; d <= sh2; d++)
                        {
                            cv.P(sx - d, sy - (sh2 - d) / 2, IceL, 1);
                            cv.P(sx - d, sy + (sh2 - d) / 2, Ice, 1);
                        }
                        cv.P(sx - sh2 - 1, sy, White, 2); // the glint where the shard breaks
                    }
                    break;
                case Theme.Junk: // A trail of bolts and a nub of scrap.
                    // A bolt every 2 columns: a steel centre with iron pixels above and below, one
                    // column further back.
                    for (int i = 0; i < len; i += 2) { cv.P(x0 - i, cy, Steel, 2); cv.P(x0 - i - 1, cy - 1, Iron, 2); cv.P(x0 - i - 1, cy + 1, Iron, 2); }
                    int jx = x0 - len;
                    // A 3×3 scrap nub with an iron rivet marks the tail's end.
                    cv.Box(jx - 2, cy - 1, 3, 3, c1, 1); cv.P(jx - 1, cy, Iron, 2);
                    // From E=4 a larger steel box with two red pixels sits 7 columns beyond the
                    // nub.
                    if (E >= 4) { cv.Box(jx - 7, cy - 2, 4, 5, Steel, 1); cv.P(jx - 6, cy - 1, Red, 2); cv.P(jx - 5, cy - 1, Red, 2); }
                    break;
                case Theme.Toy: // Candy dashes on a zig-zag.
                    // The three colours cycle every two columns.
                    uint[] cols = { c1, c2, bk };
                    for (int x = 0; x < len; x++)
                    {
                        // The zig-zag flips between cy-1 and cy+1 every two columns, and fr shifts
                        // the phase.
                        int zy = cy + ((x / 2 + fr) % 2 != 0 ? 1 : -1);
                        cv.P(x0 - x, zy, cols[x / 2 % 3], 1);
                        // A darker copy one row down gives each dash a shadow.
                        cv.P(x0 - x, zy + 1, Dark(cols[x / 2 % 3], .2f), 1);
                    }
                    // From E=3, sprinkles sit on every fourth column from 3. Their rows are cy-3,
                    // cy-1 or cy+1 from ((x+fr)%3)*2-3.
                    if (E >= 3) for (int x = 3; x < len; x += 4)
                        cv.P(x0 - x, cy + (x + fr) % 3 * 2 - 3, cols[(x + 1) % 3], 4);
                    break;
                case Theme.Royal: // Twin embroidered ribbons.
                    // The seed's parity sets which way the ribbons' middles bob, and fr flips it
                    // each frame.
                    int rd = s.Seed % 2 == 0 ? 1 : -1;
                    // arm takes only -1 (upper ribbon) and +1 (lower ribbon).
                    for (int arm = -1; arm <= 1; arm += 2)
                    {
                        var rb = Bez(x0, cy + arm, x0 - len / 2f, cy + arm * (hh + 2) + (fr == 0 ? rd : -rd), x0 - len, cy + arm * (hh + 1));
                        Stroke(cv, rb, 1f, .6f, u => c2, 1);
                        // Embroidery dots go on even columns, one row outside the ribbon on its
                        // own side.
                        foreach (var pt in rb)
                            if (((int)pt.X & 1) == 0) cv.P((int)pt.X, (int)System.Math.Floor(pt.Y) + (arm >= 0 ? 1 : -1), c1, 2);
                    }
                    break;
                case Theme.Void: // Streamers darkening towards their ends, each with one node.
                    // Streamer count is 2+E/3: E from 0 to 2 gives 2, E from 3 to 5 gives 3, and
                    // E=6 gives 4.
                    for (int arm = 0; arm < 2 + E / 3; arm++)
                    {
                        // Offsets are -0.5hh, +0.5hh, +1.5hh and so on. Each streamer ends at
                        // cy-o2, so it crosses to the other side.
                        float o2 = (arm - .5f) * hh;
                        var rb = Bez(x0, cy + o2, x0 - len * .6f, cy + o2 + (arm % 2 == 0 ? hh : -hh) * (fr == 0 ? 1f : .6f), x0 - len, cy - o2);
                        Stroke(cv, rb, .9f, .4f, u => u < .5f ? c1 : Dark(c1, .3f), 4);
                        // Each streamer's one node is its middle point.
                        var node = rb[rb.Length / 2];
                        cv.P((int)node.X, (int)node.Y, bk, 4);
                    }
                    break;
                case Theme.Heavy: // Exhaust fins spreading behind the round, then a fading smoke trail.
                    // Fins start hh+2 rows tall and cover half the tail length (at least 3
                    // columns).
                    int pw = hh + 2;
                    int pl = System.Math.Max(3, len / 2);
                    for (int x = 0; x < pl; x++)
                    {
                        // Fin height shrinks linearly toward 0. With hh=2 and pl=4 the heights are
                        // 4,3,2,1.
                        int h2 = pw - x * pw / pl;
                        // The fins grow outward from just inside the body's top and bottom rows.
                        for (int y = 0; y <= h2; y++) { cv.P(x0 - x, cy - hh + 1 - y, c1, 1); cv.P(x0 - x, cy + hh - 1 + y, c1, 1); }
                    }
                    // Smoke fills the rest of the tail. It skips every third column, steps between
                    // two rows every three columns, and fades by 6 alpha per column down to 64.
                    for (int x = pl; x < len; x++)
                        if ((x + fr) % 3 != 0)
                            cv.P(x0 - x, cy + (x / 3 + fr) % 2, WithA(0xFF9A9AA4, (uint)System.Math.Max(64, 192 - x * 6)), 4);
                    // From E=3 the back of the round glows: bk at x0 and FireY one column behind
                    // it.
                    if (E >= 3) { cv.P(x0, cy, bk, 4); cv.P(x0 - 1, cy, FireY, 4); }
                    break;
                default: // A frilled comet: a sheath tapering behind the body.
                    int w = System.Math.Max(1, hh);
                    // Segment count is 3+E, limited to len, but never below 2, even when len is
                    // smaller.
                    int segs = System.Math.Max(2, System.Math.Min(len, 3 + E));
                    for (int i = 0; i < segs; i++)
                    {
                        // Sheath depth grows with i: 1+i*w/segs, so it widens toward the back.
                        int taper = 1 + i * w / segs;
                        for (int d = 0; d < taper; d++)
                        {
                            // The first segment is pulled in one row so it meets the body edge,
                            // and the last segment is darkened.
                            cv.P(x0 - i, cy - hh - d + (i < 1 ? 1 : 0), i == segs - 1 ? Dark(c1, .2f) : c1, 1);
                            cv.P(x0 - i, cy + hh + d - (i < 1 ? 1 : 0), i == segs - 1 ? Dark(c1, .2f) : c1, 1);
                        }
                    }
                    if (E >= 4) for (int i = 1; i < segs; i++) cv.P(x0 - i, cy, c2, 1); // the live core
                    // A flame fringe behind the sheath.
                    if (E >= 3) for (int i = System.Math.Max(2, len - segs), d = 0; d < i; d++)
                        cv.P(x0 - segs - d + 1, cy + (d > i / 2 && fr == 1 ? 1 : 0), d < i / 3 ? FireY : d < 2 * i / 3 ? Fire : WithA(Red, 0xA0), 4);
                    // From E=3, when the spec has genes, a glyph for Lead(s.Genes) floats above
                    // the sheath.
                    if (E >= 3 && s.Genes.Count > 0)
                        Glyph(cv, x0 - segs / 2 - 1, cy - hh - w - 2, Lead(s.Genes), 0, 0, 2);
                    break;
            }
        }

        // A quaver with its stem rising and its flag; optionally beamed.
        private static void Note(Cv cv, int x, int y, uint c, bool beam)
        {
            // A 2×2 head at (x, y), a stem rising three rows from its right column, and a
            // two-pixel flag off the stem's top.
            cv.P(x, y, c, 1); cv.P(x + 1, y, c, 1); cv.P(x, y + 1, c, 1); cv.P(x + 1, y + 1, c, 1);
            for (int i = 1; i <= 3; i++) cv.P(x + 1, y - i, c, 1);
            cv.P(x + 2, y - 3, c, 1); cv.P(x + 3, y - 2, c, 1);
            // The beam adds two more pixels to the right of the flag's top row.
            if (beam) { cv.P(x + 3, y - 3, c, 1); cv.P(x + 4, y - 3, c, 1); }
        }

        // ---------------------------------------------------------- APPENDAGES
        // These sit off the body rather than being it.

        private static void Wings(Cv cv, BShape sh, Theme t, int E, int n, uint acc,
                                  uint t1, uint t2, uint t3, int fr, BulletSpec s)
        {
            // Same default palette as Tail. SciFi, Arcane, Royal, Bone, Heavy, Military, Music and
            // Toy override it. SciFi and Arcane use blends, and Toy also takes the accent as bk.
            uint c1 = acc, c2 = t2, bk = t3;
            switch (t)
            {
                case Theme.SciFi: c1 = t1; c2 = Mix(acc, Steel, .3f); break;
                case Theme.Arcane: c1 = Mix(t1, acc, .3f); break;
                case Theme.Royal: c1 = t1; break;
                case Theme.Bone: c1 = t1; break;
                case Theme.Heavy: c1 = t1; break;
                case Theme.Military: c1 = t1; break;
                case Theme.Music: c1 = t1; break;
                case Theme.Toy: c1 = t1; bk = acc; break;
            }
            // Wings anchor a sixth of the body length behind the middle. Back 2 and Front 14 with
            // Len 12 give 8-2=6.
            int lx = (sh.Back + sh.Front) / 2 - System.Math.Max(0, sh.Len / 6); // near the centre
            int top = sh.TopAt(lx), bot = sh.BotAt(lx);
            // int.MinValue from TopAt means no edge is found at that column, so the overall Top
            // and Bot are used.
            if (top == int.MinValue) { top = sh.Top; bot = sh.Bot; }
            // Wing size grows with E and n. It stays at least 2 and at most min(6, hh+2). E=4, n=2
            // and hh=2 give 4.
            int w = Clamp(1 + E / 2 + n / 2, 2, System.Math.Max(2, System.Math.Min(6, sh.Hh + 2)));
            // A second pair of wings appears only when E>=4 and n>=2.
            int pairs = E >= 4 && n >= 2 ? 2 : 1;
            for (int k = 0; k < pairs; k++)
            {
                // The second pair sits w+1 columns further back, and its own edge rows are looked
                // up for that column.
                int x = lx - k * (w + 1);
                int t2r = sh.TopAt(x), b2r = sh.BotAt(x);
                if (t2r == int.MinValue) { t2r = top; b2r = bot; }
                // s2=-1 draws the upper wing and +1 the lower one. fy is the row just outside the
                // body on that side.
                for (int s2 = -1; s2 <= 1; s2 += 2)
                {
                    int fy = s2 < 0 ? t2r - 1 : b2r + 1;
                    switch (t)
                    {
                        case Theme.SciFi: // Fins with a bright leading edge and a pulsing vent.
                            for (int i = 0; i < w + 1; i++) cv.P(x - i, fy + s2, c2, 1);
                            cv.P(x + 1, fy + s2, WithA(c1, 0xFF), 4); // bright glance at the leading edge
                            // The vent's alpha is 0xC0 on frame 0 and 0x80 on frame 1.
                            cv.P(x - w - 1, fy + s2, WithA(Cyan, (uint)(0xC0 - fr * 0x40)), 4); // pulsing vent
                            cv.P(x - w / 2, fy, Steel, 2);
                            break;
                        case Theme.Arcane: // An arc with a sparkling tip.
                            // The arc reaches 2w behind the anchor and ends w/2 rows out, where a
                            // white tip is set.
                            var arc = Bez(x, fy, x - w, fy + s2 * (w + 1), x - w * 2, fy + s2 * (w / 2));
                            Stroke(cv, arc, .5f, WithA(c1, 0xE0), 4);
                            cv.P(x - w * 2, fy + s2 * (w / 2), White, 4);
                            break;
                        case Theme.Organic: // A translucent petal with a brighter outline.
                            {
                                // The petal is an ellipse w/2 out from the hull. Its height
                                // alternates between .42w and .30w by frame to suggest flapping.
                                float cx = x - w / 2f, cyy = fy + s2 * (w / 2f + .5f), aw = w * .5f + .5f, ah = (fr == 0 ? .42f : .30f) * w + .5f;
                                FillE(cv, cx, cyy, aw, ah, WithA(0xFFE8F4FF, 0x50), 4);
                                Ring(cv, cx, cyy, aw, ah, 0f, (px, py, _) => WithA(0xFFDDEEFF, 0xD8), 4);
                            }
                            break;
                        case Theme.Royal: // Scalloped banners.
                            // Each banner steps one row outward every two columns. Every other
                            // column adds a lighter scallop pixel one row further out.
                            for (int i = 0; i < w; i++) { cv.P(x - i, fy + s2 * (1 + i / 2), c1, 1); if ((i & 1) == 0) cv.P(x - i - 1, fy + s2 * (2 + i / 2), Light(c1, .3f), 2); }
                            break;
                        case Theme.Music: // A small note beside the hull.
                            // The note's stem rises three rows, so an upper note is lifted 2 rows
                            // and a lower note is dropped 3 to clear the hull.
                            Note(cv, x - w, s2 < 0 ? fy - 2 : fy + 3, c1, false);
                            break;
                        case Theme.Bone: // Ribs curving off the spine.
                            var rib = Bez(x, fy, x - 1, fy + s2 * w, x - w, fy + s2 * (w - 1));
                            Stroke(cv, rib, .5f, c1, 1);
                            break;
                        case Theme.Fire: // Flame gouts licking off the hull.
                            var fl = Bez(x, fy, x - w / 2f, fy + s2 * w * .8f, x - w - (fr == 0 ? 1 : 0), fy + s2 * (w + 1));
                            Stroke(cv, fl, 1f, .4f, u => u < .4f ? FireY : Fire, 4);
                            break;
                        case Theme.Ice: // Cold crests rising off the hull.
                            // A crest column w+1 tall, white at its tip, with Ice pixels flanking
                            // its middle.
                            for (int i = 0; i <= w; i++) cv.P(x - w / 2, fy + s2 * i, i == w ? White : IceL, 1);
                            cv.P(x - w / 2 - 1, fy + s2 * (w / 2), Ice, 1);
                            cv.P(x - w / 2 + 1, fy + s2 * (w / 2), Ice, 1);
                            break;
                        case Theme.Frontier: // A spur rowel on a leather strap.
                            int spx = x - w / 2, spy = fy + s2 * (w / 2 + 1);
                            cv.P(spx, spy, Brass, 1);
                            cv.P(spx - 1, spy, Brass, 2); cv.P(spx + 1, spy, Brass, 2);
                            cv.P(spx, spy - 1, Brass, 2); cv.P(spx, spy + 1, Brass, 2);
                            // The strap runs from the hull edge to the rowel's centre.
                            Ln(cv, x, fy, spx, spy, Leather, 2);
                            break;
                        case Theme.Toy: // A propeller on a short mast, top side only.
                            // The lower side draws nothing for Toy.
                            if (s2 >= 0) break;
                            Ln(cv, x - w / 2, fy, x - w / 2, fy - 2, Steel, 2); // the mast
                            int ty = fy - 3;
                            // Frame 0 draws the blade flat across 2w+1 columns, left half c1 and
                            // right half bk. Frame 1 draws it on edge as a short diagonal.
                            if (fr == 0)
                            {
                                for (int d = -w; d <= w; d++) cv.P(x - w / 2 + d, ty, d < 0 ? c1 : bk, 1);
                            }
                            else { cv.P(x - w / 2, ty, c2, 1); cv.P(x - w / 2 - 1, ty - 1, c1, 1); cv.P(x - w / 2 + 1, ty + 1, bk, 1); }
                            break;
                        case Theme.Junk: // Jagged scrap on top, a plate below.
                            // Top side: a jagged strip alternating steel and iron, one row up
                            // every other column. Bottom side: a plate w wide and 2 tall.
                            if (s2 < 0) for (int i = 0; i < w + 1; i++)
                                cv.P(x - i, fy - 1 - i % 2, i % 2 == 0 ? Steel : Iron, 1);
                            else cv.Box(x - w, fy, w, 2, 0xFFB8B0A0, 1);
                            break;
                        case Theme.Heavy: // A flat armour bar.
                            // The bar is 2 rows tall, placed so it sits fully outside the hull on
                            // either side.
                            cv.Box(x - w, s2 < 0 ? fy - 1 : fy, w + 1, 2, c1, 1);
                            cv.P(x - w / 2, s2 < 0 ? fy - 1 : fy + 1, Steel, 2);
                            break;
                        case Theme.Void: // A detached faint link with one bright node.
                            // The link sits off the hull, and its horizontal offset flips with
                            // both frame and side.
                            int vx = x - w / 2 + (fr == 0 ? 1 : -1) * s2, vy = fy + s2 * (w / 2 + 1);
                            cv.P(vx, vy, bk, 4); cv.P(vx + 1, vy, WithA(c2, 0xA0), 4); cv.P(vx, vy + s2, WithA(c2, 0x80), 4);
                            break;
                        default: // A stair-stepped blade.
                            // Blade depth grows as i*2/3, and the last column is darkened.
                            for (int i = 0; i < w; i++)
                                for (int d = 0; d <= i * 2 / 3; d++)
                                    cv.P(x - i, fy + s2 * d, i == w - 1 ? Dark(c1, .2f) : c1, 1);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Hangs a pendant glyph below the tail for the highest-ranked gene whose slot, read at the
        /// same index in GeneSlots, is "charm". Ties go to the later gene because of &gt;=. A best
        /// rank still below 0 draws nothing.
        /// </summary>
        private static void Charm(Cv cv, BShape sh, BulletSpec s, int fr)
        {
            // The highest-ranked charm-slot gene, as a pendant hanging below the tail.
            Gene c = default; int best = -1;
            for (int i = 0; i < s.Genes.Count; i++)
                if (s.GeneSlots[i] == "charm" && s.Genes[i].Rank >= best) { best = s.Genes[i].Rank; c = s.Genes[i]; }
            if (best < 0) return;
            // The cord starts one column inside the back edge, just under the body, and its end
            // drops one row on frame 1.
            int tx = sh.Back + 1, ty = sh.Bot + 1;
            Ln(cv, tx, ty, tx - 2, ty + 2 + fr, 0xFFB8B0A0, 2);
            Glyph(cv, tx - 4, ty + 3 + fr, c, 0, 0, 1);
        }

        // ------------------------------------------------------ superimposables
        // Status tokens drawn over the composed bullet.

        // Lightning crackling along the top and bottom of the body.
        private static void Zap(Cv cv, BShape sh, int fr)
        {
            // p flips the crackle's offset between frames.
            int x0 = sh.Back - 1, y0 = sh.Top - 1, p = fr == 0 ? 1 : -1;
            // The top bolt spans the body plus two columns (at least 4). Pairs of columns
            // alternate between the base row and one row displaced by p.
            for (int i = 0; i < System.Math.Max(4, sh.Len + 2); i++)
                cv.P(x0 + i, y0 - (i / 2 % 2 != 0 ? p : 0), Yellow, 4);
            // The bottom bolt is paler and shorter (at least 3 columns), and it displaces in the
            // opposite sense to the top one.
            for (int i = 0; i < System.Math.Max(3, sh.Len); i++)
                cv.P(x0 + 1 + i, sh.Bot + 1 + (i / 2 % 2 != 0 ? p : 0), WithA(0xFFFFF6A0, 0xC0), 4);
        }

        /// <summary>
        /// Two drips hang from the underside a quarter of the body length either side of the
        /// middle. A fleck of corrosion floats above the back.
        /// </summary>
        private static void Drips(Cv cv, BShape sh, int fr)
        {
            // Corrosion dripping off the underside.
            int mx = (sh.Back + sh.Front) / 2;
            for (int side = -1; side <= 1; side += 2)
            {
                int x = mx + side * System.Math.Max(1, sh.Len / 4);
                int y = sh.BotAt(x); if (y == int.MinValue) y = sh.Bot;
                cv.P(x, y + 1, Toxic, 4);
                // The second drop lengthens by one row on the left drip on frame 0 and on the
                // right drip on frame 1.
                cv.P(x, y + 2 + (fr == (side > 0 ? 1 : 0) ? 1 : 0), WithA(Green, 0xD0), 4);
            }
            cv.P(sh.Back + 1, sh.Top - 2 - fr, WithA(Toxic, 0xB0), 4);
        }

        private static void Fuse(Cv cv, BShape sh, int fr)
        {
            // The fuse rises from the top edge one column inside the back, falling back to Top
            // when no edge is found there.
            int bx = sh.Back + 1, y0 = sh.TopAt(bx); if (y0 == int.MinValue) y0 = sh.Top;
            // Two pixels of cord climb back and up from the body.
            cv.P(bx, y0 - 1, 0xFF6A5040, 2); cv.P(bx - 1, y0 - 2, 0xFF6A5040, 2);
            cv.P(bx - 1, y0 - 3, fr == 0 ? Yellow : White, 4);
            // The two embers move in opposite directions between frames, so the spark flickers.
            cv.P(bx - 2, y0 - 3 - fr, WithA(Fire, 0xD0), 4);
            cv.P(bx, y0 - 4 + fr, WithA(FireY, 0xB0), 4);
        }

        private static void Prongs(Cv cv, BShape sh, int fr)
        {
            int fx = sh.Front, mid = (int)System.Math.Round((double)sh.Mid), hh = sh.Hh;
            // Two steel tines three columns long, level with the top and bottom edges, extend past
            // the front.
            for (int i = 0; i < 3; i++) { cv.P(fx + i, mid - hh, Steel, 2); cv.P(fx + i, mid + hh, Steel, 2); }
            // An arc of cyan dots crosses the gap between the tines, covering every other row. fr
            // flips which rows are lit.
            for (int i = -hh + 1; i < hh; i++)
                if ((i + fr & 1) == 0) cv.P(fx + 3, mid + i, Cyan, 4);
        }

        // ---------------------------------------------------------------- NOSE

        private static void Nose(Cv cv, BShape sh, Theme t, int size, uint c1, uint c2, int fr)
        {
            // hh is limited to size, so a small nose on a tall body stays small.
            int x0 = sh.Front + 1, mid = (int)System.Math.Round((double)sh.Mid), hh = System.Math.Min(sh.Hh, size);
            switch ((int)t)
            {
                case (int)Theme.SciFi: // Flat steel washer, lit at the front edge.
                    for (int i = 0; i < size; i++)
                    {
                        // Height tapers from hh at the rim to 0. size=3 with hh=2 gives 2, 1, 0,
                        // and the last column is lit.
                        int h = System.Math.Max(0, (size - i) * hh / size);
                        for (int d = -h; d <= h; d++) cv.P(x0 + i - 1, mid + d, i == size - 1 ? Light(Steel, .3f) : Steel, 1);
                    }
                    cv.P(x0, mid - hh - 1, Steel, 2); cv.P(x0, mid + hh + 1, Steel, 2); // mounting nubs
                    break;
                case (int)Theme.Arcane: // Crystal point with sparkling corners.
                    cv.P(x0, mid, White, 4);
                    cv.P(x0 + 1, mid, WithA(c1, 0xE0), 4); cv.P(x0 - 1, mid, WithA(c1, 0xE0), 4);
                    cv.P(x0, mid - 1, WithA(c1, 0xC0), 4); cv.P(x0, mid + 1, WithA(c1, 0xC0), 4);
                    // From size 4, three faint cyan sparkles sit past the corners and move one
                    // pixel further out on frame 1.
                    if (size >= 4) { cv.P(x0 + 2 + fr, mid, WithA(Cyan, 0x90), 4); cv.P(x0, mid - 2 - fr, WithA(Cyan, 0x70), 4); cv.P(x0, mid + 2 + fr, WithA(Cyan, 0x70), 4); }
                    break;
                case (int)Theme.Organic: // Overlapping pollen glow — more rings at larger size.
                    // Ring count is 1+size/3, capped at 3. Each ring n is a column n ahead with
                    // its end rows pulled back one. Alpha drops by 0x30 per ring, and the whole
                    // glow shifts forward on frame 1.
                    for (int n = 1; n <= System.Math.Min(3, 1 + size / 3); n++)
                        for (int dy = -n; dy <= n; dy++)
                            cv.P(x0 + n + (System.Math.Abs(dy) == n ? -1 : 0) + fr, mid + dy, WithA(c2, (uint)(0xE0 - n * 0x30)), 4);
                    break;
                case (int)Theme.Royal: // Filigree cross.
                    cv.P(x0 + 1, mid, White, 4);
                    // Arm length is size/2+1, capped at 3.
                    for (int i = 1; i <= System.Math.Min(3, size / 2 + 1); i++) { cv.P(x0 + 1 + i, mid, WithA(c1, 0xE0), 4); cv.P(x0 + 1, mid - i, WithA(c1, 0xC0), 4); cv.P(x0 + 1, mid + i, WithA(c1, 0xC0), 4); }
                    break;
                case (int)Theme.Bone: // Needle lancet.
                    // The lancet curves from below centre at the rim to above centre at its point,
                    // green for most of its length and bone-coloured at the tip.
                    var lancet = Bez(x0 - 1, mid + hh * .5f, x0 + size * .5f, mid, x0 + size, mid - hh * .6f);
                    Stroke(cv, lancet, System.Math.Max(.6f, hh * .5f), .4f, u => u < .7f ? GreenD : Bone, 1);
                    break;
                case (int)Theme.Music: // Inward curl.
                    // The curl starts at the top edge, bows forward by size columns and returns to
                    // the bottom edge.
                    var curl = Bez(x0 - 1, mid - hh, x0 + size, mid - hh * .3f, x0 + size - 1, mid + hh);
                    Stroke(cv, curl, System.Math.Max(.6f, hh * .45f), .4f, u => Bone, 1);
                    break;
                case (int)Theme.Fire: // A flickering flame tip, white-hot at the base.
                    for (int i = 0; i < size; i++)
                    {
                        // Same taper as the steel washer. The colour runs white, FireY and Fire in
                        // thirds, and the last column drops one row on frame 1.
                        int h = System.Math.Max(0, (size - i) * hh / size);
                        for (int d = -h; d <= h; d++)
                            cv.P(x0 + i - 1, mid + d + (i == size - 1 && fr == 1 ? 1 : 0), i < size / 3 ? White : i < 2 * size / 3 ? FireY : Fire, 4);
                    }
                    break;
                case (int)Theme.Ice: // Icicle point.
                    // The icicle runs size+2 columns. It is three rows thick for the first half
                    // and a single row after, ending in a white pixel.
                    for (int i = 0; i < size + 2; i++)
                    {
                        int h = i < size / 2 ? 1 : 0;
                        for (int d = -h; d <= h; d++) cv.P(x0 + i - 1, mid + d, d == 0 ? IceL : Ice, 1);
                    }
                    cv.P(x0 + size + 1, mid, White, 2);
                    break;
                case (int)Theme.Junk: // A nail.
                    // A steel shank size+1 long, an iron head at the rim and a chrome point.
                    for (int i = 0; i < size + 1; i++) cv.P(x0 + i - 1, mid, Steel, 1);
                    cv.P(x0 - 1, mid - 1, Iron, 1); cv.P(x0 - 1, mid + 1, Iron, 1);
                    cv.P(x0 + size, mid, Chrome, 2);
                    break;
                case (int)Theme.Toy: // A stubby stick with a red cap.
                    // Two pale stick pixels, then a red cap hh rows tall and a crimson rim one row
                    // shorter on each side.
                    cv.P(x0, mid, 0xFFE8E0D0, 1); cv.P(x0 + 1, mid, 0xFFE8E0D0, 1);
                    for (int d = -hh; d <= hh; d++) cv.P(x0 + 2, mid + d, Red, 1);
                    for (int d = -hh + 1; d < hh; d++) cv.P(x0 + 3, mid + d, Crimson, 1);
                    break;
                case (int)Theme.Frontier: // A small arrowhead with gold barbs.
                    cv.P(x0, mid, Gold, 1); cv.P(x0 + 1, mid - 1, c1, 1); cv.P(x0 + 1, mid + 1, c1, 1);
                    cv.P(x0 + 2, mid, c1, 1); cv.P(x0 + 1, mid, Light(c1, .5f), 2);
                    // From size 4 a gold point and gold barb tips extend the arrowhead.
                    if (size >= 4) { cv.P(x0 + 3, mid, Gold, 1); cv.P(x0 + 1, mid - 2, Gold, 2); cv.P(x0 + 1, mid + 2, Gold, 2); }
                    break;
                case (int)Theme.Heavy: // A rounded steel nose.
                    for (int dy = -hh; dy <= hh; dy++)
                    {
                        // Each row's length follows a circle: sqrt(hh²-dy²)*size/(2hh), at least
                        // 1. hh=2 and size=4 give 2 at dy 0, 2 at ±1 (1.73 rounded) and 1 at ±2.
                        int sp = System.Math.Max(1, (int)System.Math.Round(System.Math.Sqrt(System.Math.Max(0, hh * hh - dy * dy)) * size / System.Math.Max(1, hh * 2)));
                        for (int x = 0; x < sp; x++) cv.P(x0 + x - 1, mid + dy, x == sp - 1 ? Steel : Iron, 1);
                    }
                    break;
                case (int)Theme.Void: // A purple crescent arc.
                    for (int i = -hh - 1; i <= hh + 1; i++)
                    {
                        // dx traces 0.7 of a circle of radius hh+1. hh=2 gives dx=2 at the centre
                        // and 0 at rows ±3.
                        int dx = (int)System.Math.Round(System.Math.Sqrt(System.Math.Max(0, (hh + 1) * (hh + 1) - i * i)) * .7f);
                        cv.P(x0 + dx, mid + i, WithA(Purple, 0xE0), 4);
                        // The darker inner edge is drawn only within the body's half-height.
                        if (System.Math.Abs(i) <= hh) cv.P(x0 + dx - 1, mid + i, WithA(0xFF3A1458, 0xC0), 4);
                    }
                    break;
                default: // A cone: widest at the rim, chrome at the point.
                    for (int i = 0; i < size; i++)
                    {
                        // Using size-1 makes the height reach 0 at the final column. The last two
                        // columns are chrome, and the upper half is lighter than the lower.
                        int h = System.Math.Max(0, (size - 1 - i) * hh / size);
                        for (int d = -h; d <= h; d++) cv.P(x0 + i - 1, mid + d, i >= size - 2 ? Chrome : d < 0 ? Light(c1, .25f) : c1, 1);
                    }
                    break;
            }
        }
    }
}
