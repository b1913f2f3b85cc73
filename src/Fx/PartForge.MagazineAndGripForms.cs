/*
 * Draws small pixel-art attachments, one private static method per form, each taking a Kit and
 * plotting onto k.Cv at offsets around an origin at (0,0). Most forms size themselves from k.N
 * through Math.Min caps, so growth stops after a few stacks, and colour their details from the
 * newest entries of k.G, picked as k.G[n - m + j] so the oldest shown entry sits first. Each form
 * draws a base pass, mostly with a trailing layer argument of 1, then calls cv.Shade(), then a
 * detail pass with layer 2 or 4, so details come after whatever Shade does to the base. Hang is a
 * shared helper that samples bead positions along a curve, and Hash with k.St.Seed gives per-seed
 * variation in drips, speckles and dents.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        /// <summary>
        /// Beads spaced evenly along a sagging quadratic Bezier between two anchors, with an
        /// optional cord drawn along it. Returns [x, y, beadIndex] per bead.
        /// </summary>
        internal static List<int[]> Hang(Cv cv, float x0, float y0, float x1, float y1,
            float sag, int count, uint cord, float cordR = 0.5f)
        {
            // The control point sits midway in x and 2*sag below the lower anchor. A quadratic
            // Bezier passes halfway between the chord and its control point at t 0.5, so with
            // level anchors at y 0 and sag 3 the control is at y 6 and the curve's lowest point is
            // at y 3: sag is the real dip.
            Pt[] curve = Bez(x0, y0, (x0 + x1) / 2f, Math.Max(y0, y1) + sag * 2f, x1, y1);
            // A cord colour of 0 skips the stroke entirely, so callers pass 0 for beads without a
            // string.
            if (cord != 0) Stroke(cv, curve, cordR, cord, 1);
            var beads = new List<int[]>();
            for (int i = 0; i < count; i++)
            {
                // Each bead sits at the centre of an equal slice of t, so the anchors are never
                // used. Count 4 gives t 0.125, 0.375, 0.625, 0.875. A count of 0 or less returns
                // an empty list.
                float t = (i + 0.5f) / count;
                // t is mapped to the nearest sample index; Math.Min keeps the index in range.
                // Spacing is even in sample index, not measured along the curve.
                Pt p = curve[Math.Min(curve.Length - 1,
                    (int)Math.Round(t * (curve.Length - 1)))];
                // Floor rather than a cast so negative coordinates round down too, e.g. -0.5
                // becomes -1, not 0.
                beads.Add(new int[] { (int)Math.Floor(p.X), (int)Math.Floor(p.Y), i });
            }
            return beads;
        }

        // Amplifier box hanging below the mount: pale face with the lead glyph,
        // a row of gem ticks, a checkered grille with gem knobs, and a wavy cord up to the mount.
        private static void FAmp(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // n below 1 makes Math.Min negative, giving width 7 or less.
            int w = 9 + 2 * Math.Min(n - 1, 2);   // width 9/11/13
            int h = n >= 3 ? 6 : 5;
            // boxH is 9 or 10: a top border at y0, face rows y0+1..y0+3, grille rows y0+4 to
            // y0+boxH-2, and a bottom border; h counts the grille rows plus that bottom border.
            int boxH = 3 + h + 1;
            // With w 9, x0 is -6, so the box spans x -6..2 and its top sits under the cord at x
            // 0..1. y0 6 leaves rows 2..5 for the cord.
            int x0 = -w + 3, y0 = 6;

            uint Pale = 0xFFE0D2A8; uint Ember = 0xFF2A2228;
            // The body fill goes in the first pass at layer 1; the face, ticks and grille follow
            // after Shade at layer 2.
            cv.Box(x0, y0, w, boxH, Ember, 1);
            // w is odd, so the 3-pixel hook is centred: w 9 covers x0+3..x0+5 around the middle
            // column x0+4.
            cv.Box(x0 + w / 2 - 1, y0 - 1, 3, 1, Black, 1);

            cv.Shade();
            cv.Box(x0 + 1, y0 + 1, w - 2, 3, Pale, 2);
            Glyph(cv, x0 + 1, y0 + 1, k.Lead, Dark(SC(k.Lead), 0.15f), Pale, 2);

            // gem ticks on the face
            int ticks = Math.Min(n, (w - 5) / 2);
            // Ticks start right of the glyph at a 2-pixel pitch, so (w-5)/2 fit: 2, 3 or 4 for
            // widths 9, 11, 13, the last reaching x0+w-2. They take the newest genes, oldest of
            // them leftmost.
            for (int j = 0; j < ticks; j++)
            {
                int tx = x0 + 5 + 2 * j;
                // Each tick is two pixels tall: the base colour at y0+2 with a lighter cap above
                // at y0+1.
                cv.P(tx, y0 + 2, SC(k.G[n - ticks + j]), 2);
                cv.P(tx, y0 + 1, Light(SC(k.G[n - ticks + j]), 0.4f), 2);
            }

            // checkered grille
            int top = y0 + 4, bottom = y0 + boxH - 2;
            // Interior columns x0+1..x0+w-2 alternate two dark tones by the parity of x+y, giving
            // a checker that shifts one column per row.
            for (int y = top; y <= bottom; y++)
                for (int x = x0 + 1; x <= x0 + w - 2; x++)
                    cv.P(x, y, ((x + y) & 1) == 0 ? 0xFF4A3C34 : 0xFF3A2E28, 2);

            int across = Math.Min(n, 4);
            // Knob radius shrinks as more fit: 2.4 for one, 2 for two, 1.5 for three or four.
            float inset = across == 1 ? 2.4f : across == 2 ? 2 : 1.5f;
            // Knob j is centred in the j-th equal share of the interior width. For w 13 and four
            // knobs, sp is 2.75 and centres fall at x0+2.375, 5.125, 7.875 and 10.625.
            float sp = (w - 2f) / across;
            // The +1 uses the bottom edge of the last grille row, so for rows y0+4..y0+7 the
            // centre is y0+6, exactly between them.
            float cy = (top + bottom + 1) / 2f;
            for (int j = 0; j < across; j++)
            {
                uint gc = SC(k.G[n - across + j]);
                float gx = x0 + 1 + sp * (j + 0.5f);
                // Each knob is an outer dark disc, an inner disc 0.8 smaller and one light pixel
                // at the centre.
                cv.Disc(gx, cy, inset, Dark(gc, 0.55f), 2);
                cv.Disc(gx, cy, inset - 0.8f, Dark(gc, 0.2f), 2);
                cv.P((int)Math.Floor(gx), (int)Math.Floor(cy), Light(gc, 0.35f), 2);
            }

            // corner screws and feet
            cv.P(x0, y0, Steel, 2); cv.P(x0 + w - 1, y0, Steel, 2);
            cv.P(x0, y0 + boxH - 1, Steel, 2); cv.P(x0 + w - 1, y0 + boxH - 1, Steel, 2);
            // The feet sit one row below the box, at y0+boxH, inset one column from each side.
            cv.P(x0 + 1, y0 + boxH, Black, 2); cv.P(x0 + w - 2, y0 + boxH, Black, 2);

            // cord from the mount down to the box
            cv.P(0, 0, Steel, 2); cv.P(0, 1, Steel, 2);
            // Rows 2 to y0-1 zigzag: odd rows put the dark pixel at x 1 with a lighter one at x
            // -1, even rows put it at x 0.
            for (int y = 2; y < y0; y++)
            {
                cv.P((y & 1) != 0 ? 1 : 0, y, 0xFF1A1A1E, 2);
                if ((y & 1) == 1) cv.P(-1, y, 0xFF3A3A40, 2);
            }
        }

        // Glass canister between iron caps with gem-coloured swirls inside.
        private static void FCanister(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // len is 7, 8, 9 or 10 for n 1 to 4 and stops at 10.
            int len = 6 + Math.Min(n, 4);
            int top = 3;
            // The top cap fills rows top..top+2, the glass fills len rows from top+3 to bottom-1,
            // the bottom cap fills bottom..bottom+1 and the two feet sit at bottom+2. For n 1:
            // glass rows 6..12, bottom 13.
            int bottom = top + 3 + len;
            cv.P(0, 1, Iron, 1); cv.P(0, 2, Iron, 1);
            cv.Box(-3, top, 7, 3, Iron, 1);
            cv.Box(-3, bottom, 7, 2, Iron, 1);
            cv.P(-1, bottom + 2, GMD, 1); cv.P(1, bottom + 2, GMD, 1);
            cv.Shade();

            // cx 0.5 is the middle of column 0 when a pixel x spans x to x+1, so the swirls centre
            // on the glass.
            float cx = 0.5f;
            float cy = top + 3 + len / 2f;
            uint glass = 0xFF140A22;
            // Columns -3 and 3 take the darker wall colour; only -2..2 hold glass.
            for (int y = top + 3; y < bottom; y++)
                for (int x = -3; x <= 3; x++)
                    cv.P(x, y, Math.Abs(x) == 3 ? 0xFF3A2A5A : glass, 2);

            int swirls = Math.Min(n, 4);
            for (int s = 0; s < swirls; s++)
            {
                uint c = Light(SC(k.G[n - swirls + s]), 0.2f);
                for (int step = 0; step < 40; step++)
                {
                    float t = step / 39f;
                    // Each swirl starts at an even angular offset, 2π·s/swirls, and turns 5.5
                    // radians over its 40 steps while both radii shrink to 15%, spiralling inward.
                    double ang = s * 2 * Math.PI / swirls + t * 5.5;
                    float rx = 2.6f * (1f - t * 0.85f);
                    float ry = len / 2f * (1f - t * 0.85f);
                    int px = (int)Math.Floor(cx + rx * Math.Cos(ang));
                    int py = (int)Math.Floor(cy + ry * Math.Sin(ang));
                    // Points that would land on or past the walls are dropped, so swirls stay
                    // inside columns -2..2.
                    if (Math.Abs(px) <= 2)
                        cv.P(px, py, t < 0.5f ? c : Light(c, 0.35f), 4);
                }
            }

            // cy is positive here, so the int cast equals floor; for n 1, cy 9.5 puts the two
            // pixels at rows 9 and 8.
            cv.P(0, (int)cy, Black, 2);
            cv.P(0, (int)cy - 1, Black, 2);
            cv.P(-2, top + 4, White, 4);
            cv.P(-2, top + 5, Light(PurpleL, 0.3f), 4);
            Glyph(cv, -1, top, k.Lead, Light(SC(k.Lead), 0.3f), 0u, 4);
        }

        // Battery cell with one glyph per stacked gene.
        private static void FCell(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int cells = Math.Min(n, 5);
            // Each cell takes a 3-wide slot on a 4-pixel pitch, plus 2-pixel margins on both
            // sides: one cell gives 7, five give 23. x0 is -w/2 with integer division, so w 7
            // spans -3..3.
            int w = cells * 4 - 1 + 4;
            int x0 = -w / 2;
            uint body = Mix(k.Body, GMD, 0.4f);
            cv.Box(x0, -6, w, 5, body, 1);
            // The terminal is one column past the right edge, rows -5..-3, centred on the five-row
            // body.
            cv.Box(x0 + w, -5, 1, 3, Steel, 1);
            // Legs at x0+2 and x0+w-3 hang below the body rows -6..-2, on rows -1 and 0.
            cv.P(x0 + 2, -1, Iron, 1); cv.P(x0 + 2, 0, Iron, 1);
            cv.P(x0 + w - 3, -1, Iron, 1); cv.P(x0 + w - 3, 0, Iron, 1);
            cv.Shade();
            for (int i = 0; i < cells; i++)
            {
                // The oldest of the shown genes is leftmost and the newest rightmost, each glyph
                // at x0+2+4i.
                Gene g = k.G[n - cells + i];
                Glyph(cv, x0 + 2 + 4 * i, -5, g, Light(SC(g), 0.4f), Dark(SC(g), 0.5f), 4);
            }
        }

        // Shelf rack rising above the mount, one plank per pair of stacks.
        private static void FRack(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // n 1 or 2 gives 2 shelves, n 3 and up gives 3, n 0 gives 1.
            int shelves = Math.Min(3, 1 + (n + 1) / 2);
            // Posts run from one row above the top plank down to 0: two shelves give rows -9..0.
            for (int y = -2 - 4 * shelves + 1; y <= 0; y++)
            {
                cv.P(-4, y, Iron, 1);
                cv.P(3, y, Iron, 1);
            }
            uint plank = Mix(k.Body, 0xFF6A7A4A, 0.5f);
            for (int s = 0; s < shelves; s++)
            {
                // Shelf s 0 is the lowest and takes index n-1, the newest; higher shelves step
                // back one each.
                Gene g = k[n - 1 - s];
                // Each plank covers rows y-2..y, and the 4-row step leaves a one-row gap between
                // planks.
                int y = -2 - 4 * s;
                cv.Box(-6, y - 2, 11, 3, plank, 1);
                // The three-pixel column at x 5 plus a lighter pixel at x 6 sit just past the
                // plank's right end at x 4.
                cv.P(5, y - 2, SC(g), 1);
                cv.P(5, y - 1, SC(g), 1);
                cv.P(5, y, SC(g), 1);
                cv.P(6, y - 1, Light(SC(g), 0.3f), 1);
                // Crimson pairs at x -7 and -6 go one row above and one row below each plank.
                cv.P(-7, y - 3, Crimson, 1);
                cv.P(-6, y - 3, Crimson, 1);
                cv.P(-7, y + 1, Crimson, 1);
                cv.P(-6, y + 1, Crimson, 1);
            }
            cv.Shade();
            // The detail pass repeats the same g and y per shelf so the glyphs land on the planks
            // drawn before Shade.
            for (int s = 0; s < shelves; s++)
            {
                Gene g = k[n - 1 - s];
                int y = -2 - 4 * s;
                Glyph(cv, -2, y - 2, g, Dark(SC(g), 0.2f), White, 2);
                cv.Tint(-6, y - 1, Black, 2);
            }
        }

        // Fuel tank with gem stripes and a hose running forward to the gun.
        private static void FTank(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // w is 9, 11, 13 or 15, always odd, so left -w/2 and right left+w-1 are symmetric: w 9
            // gives -4..4.
            int w = 9 + 2 * Math.Min(n - 1, 3);
            int left = -w / 2;
            int right = left + w - 1;
            uint shell = Mix(Red, k.Body, 0.25f);
            cv.Box(left, -6, w, 6, shell, 1);
            // Erasing the four corner pixels rounds the body rows -6..-1.
            cv.Erase(left, -6);
            cv.Erase(right, -6);
            cv.Erase(left, -1);
            cv.Erase(right, -1);
            // Straps at left+2 and right-2 run one row above the body, from -7 down to 0.
            for (int y = -7; y <= 0; y++)
            {
                cv.P(left + 2, y, Iron, 1);
                cv.P(right - 2, y, Iron, 1);
            }
            cv.Disc(right - 3.5f, -7.5f, 1.6f, White, 1);
            cv.Shade();

            int mid = (left + right) / 2;
            Glyph(cv, mid - 1, -5, k.Lead, Black, Yellow, 2);
            for (int i = 0; i < n && i < 4; i++)
            {
                // Stripes alternate sides and step outward: mid-3, mid+3, mid-4, mid+4 for i 0..3.
                int x = i % 2 == 0 ? mid - 3 - i / 2 : mid + 3 + i / 2;
                for (int y = -5; y <= -2; y++)
                    cv.Tint(x, y, SC(k.G[n - Math.Min(n, 4) + i]), 2);
            }
            cv.P(right - 4, -8, Black, 2);
            cv.P(right - 3, -8, Red, 2);

            // The hose ends at least 3 columns past the tank, or at k.Front-2 when that is
            // further.
            int hx = Math.Max(right + 3, k.Front - 2);
            int spanTop, spanBottom;
            // When Span returns false, the hose end falls back to row -1.
            int hy = k.Span(hx, out spanTop, out spanBottom) ? spanTop : -1;
            // The control point at y -9 is above the tank rows -6..-1, so the hose arcs up from
            // the tank's right side before dropping to its end.
            Pt[] hose = Bez(right + 1, -3f, (right + hx) / 2f, -9f, hx, hy);
            Stroke(cv, hose, 0.4f, 0xFF2A2A2E, 2);
            cv.P(hx, hy, Brass, 2);
        }

        // Ice block with frozen gem capsules and seeded drips underneath.
        private static void FIceBlock(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // w runs 7..13 and h 6..8 as n grows from 1.
            int w = 7 + 2 * Math.Min(n - 1, 3);
            int h = 6 + Math.Min(n - 1, 2);
            int x0 = -w / 2;
            cv.P(0, 0, IceL, 1);
            cv.Box(x0, 1, w, h, Mix(Ice, White, 0.2f), 1);
            cv.Shade();

            // Every 4 columns a three-pixel streak steps one left per row down rows 1..3, the d
            // range w+h letting streaks start beyond the right side.
            for (int d = 0; d < w + h; d += 4)
                for (int i = 0; i < 3; i++)
                    cv.Tint(x0 + d - i, 1 + i, IceL, 2);

            int gems = Math.Min(n, 6);
            // Capsules are 2 wide on a 3-pixel pitch, so (w-1)/3 fit per row: 2 for w 7, 4 for w
            // 13. With n 6 and w 13, capsules 0..3 fill row 2 and 4..5 row 5.
            int perRow = Math.Min(gems, (w - 1) / 3);
            // With n 0, gems is 0 and the loop never runs, so perRow 0 is never divided by.
            for (int i = 0; i < gems; i++)
            {
                Gene g = k.G[n - gems + i];
                int gx = x0 + 1 + i % perRow * 3;
                int gy = 2 + i / perRow * 3;
                uint c = Mix(SC(g), Ice, 0.3f);
                uint cap = Mix(Brass, Ice, 0.4f);
                cv.Tint(gx, gy, c, 2);
                cv.Tint(gx + 1, gy, Light(c, 0.2f), 2);
                cv.Tint(gx, gy + 1, cap, 2);
                cv.Tint(gx + 1, gy + 1, cap, 2);
                cv.Tint(gx, gy + 2, Dark(cap, 0.2f), 2);
                cv.Tint(gx + 1, gy + 2, Dark(cap, 0.2f), 2);
            }

            // Every other column gets a drip of 1 to 3 pixels below the block, chosen by Hash
            // modulo 3, with a white last pixel.
            for (int x = x0 + 1; x < x0 + w; x += 2)
            {
                int drip = 1 + (int)(Hash(x, 1, k.St.Seed) % 3u);
                for (int i = 0; i < drip; i++)
                    cv.P(x, 1 + h + i, i == drip - 1 ? White : IceL, 2);
            }
        }

        // Striped beehive with bees circling it.
        private static void FHive(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int[] widths = new int[] { 3, 5, 7, 7, 7, 7, 5 };
            // rows is 5, 6 or 7 for n 1, 2 and 3 or more.
            int rows = Math.Min(widths.Length, 5 + Math.Min(n - 1, 2));
            cv.P(0, 0, Wood, 1);
            for (int r = 0; r < rows; r++)
            {
                // The offset takes the last rows widths: 5 rows use 7,7,7,7,5, 6 rows use
                // 5,7,7,7,7,5 and 7 rows use the whole table.
                int w = widths[Math.Min(widths.Length - 1, r + (widths.Length - rows))];
                int x0 = -w / 2;
                // Bands alternate two base colours, each mixed 30% toward k[r], so band r follows
                // entry r.
                uint c = Mix((r & 1) == 0 ? 0xFFD8A040 : 0xFFB07A2A, SC(k[r]), 0.3f);
                for (int i = 0; i < w; i++)
                    cv.P(x0 + i, 1 + r, c, 1);
            }
            cv.Shade();
            // Row rows is the bottom band, since band r sits at 1+r; the tints there mark the
            // entrance.
            cv.Tint(0, rows, Black, 2);
            cv.Tint(1, rows, Black, 2);
            cv.P(0, rows + 1, Gold, 4);
            for (int i = 0; i < n && i < 4; i++)
            {
                // Bees go left, right, further left, further right: x -6, 5, -7, 6, on rows 2, 4,
                // 6, 8.
                int bx = (i % 2 == 0 ? -6 : 5) + i / 2 * (i % 2 != 0 ? 1 : -1);
                int by = 2 + 2 * i;
                cv.P(bx, by, Yellow, 2);
                cv.P(bx + 1, by, Black, 2);
                // The gene pixel goes on the side facing the hive: x+2 for left bees, x-1 for
                // right bees. These use k.G[i], oldest first.
                cv.P(bx + (i % 2 == 0 ? 2 : -1), by, SC(k.G[i]), 2);
                cv.P(bx, by - 1, White, 4);
            }
        }

        // Egg sac with speckles and a ring of gem eggs.
        private static void FSac(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            uint skin = Mix(k.Body, 0xFFD890A8, 0.5f);
            // rx runs 3..4.5 and ry 3.5..5; cy is 3+ry so the ellipse top touches row 3 under the
            // stalk at rows 1..2.
            float rx = 3f + 0.5f * Math.Min(n - 1, 3);
            float ry = 3.5f + 0.5f * Math.Min(n - 1, 3);
            float cy = 3f + ry;
            cv.P(0, 1, skin, 1);
            cv.P(0, 2, skin, 1);
            FillE(cv, 0.5f, cy, rx, ry, skin, 1);
            cv.Shade();

            // Speckles are tested over a fixed box, x -4..4 and y 3..12, tinting where Hash modulo
            // 9 is 0.
            for (int x = -4; x <= 4; x++)
                for (int y = 3; y <= 12; y++)
                    if (Hash(x, y, k.St.Seed) % 9u == 0u)
                        cv.Tint(x, y, Dark(skin, 0.3f), 2);

            int eggs = Math.Min(n, 6);
            for (int i = 0; i < eggs; i++)
            {
                double ang = 2 * Math.PI * i / eggs + 0.5;
                // Eggs sit on a ring at 45% of the smaller radius, rotated 0.5 radian; a single
                // egg goes to the centre. For n 4 the ring radius is 2.025.
                float rad = eggs == 1 ? 0f : Math.Min(rx, ry) * 0.45f;
                float ex = 0.5f + rad * (float)Math.Cos(ang);
                float ey = cy + rad * (float)Math.Sin(ang);
                Gene g = k.G[n - eggs + i];
                cv.Disc(ex, ey, 1.2f, SC(g), 2);
                cv.P((int)Math.Floor(ex - 0.5f), (int)Math.Floor(ey - 0.5f), Light(SC(g), 0.5f), 2);
            }
        }

        // Curved seed pod with gem seeds along it.
        private static void FSeedPod(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int len = 8 + 2 * Math.Min(n - 1, 3);
            cv.P(0, 1, 0xFF3A8A3A, 1);
            cv.P(1, 2, 0xFF3A8A3A, 1);
            // The pod starts right of the stalk at (1,3), bows down through a control at y 8 and
            // ends at x -len+1, y 5: x -7 for n 1.
            Pt[] pod = Bez(1f, 3f, -len * 0.4f, 8f, -len + 1, 5f);
            Stroke(cv, pod, 2.2f, 1f, t => 0xFF4A9A3A, 1);
            cv.Shade();

            int seeds = Math.Min(n, 6);
            for (int i = 0; i < seeds; i++)
            {
                // Seed i sits at fraction (i+0.6)/(seeds+0.3) of the samples, which stays below 1
                // so the index is in range. Six seeds run from about 0.095 to 0.89, keeping both
                // tips bare.
                Pt p = pod[(int)((i + 0.6f) / (seeds + 0.3f) * (pod.Length - 1))];
                Gene g = k.G[n - seeds + i];
                uint c = Mix(Toxic, SC(g), 0.55f);
                cv.Disc(p.X, p.Y - 0.4f, 1.05f, c, 2);
                cv.P((int)Math.Floor(p.X - 0.5f), (int)Math.Floor(p.Y - 1f), Light(c, 0.4f), 2);
            }
        }

        // Bone ribcage hanging from a spine, gems set between the ribs.
        private static void FRibcage(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // ribs runs 3..6 and w is three columns per rib; 3 ribs give w 9 and x0 -4.
            int ribs = 2 + Math.Min(n, 4);
            int w = ribs * 3;
            int x0 = -w / 2;
            uint bone = Mix(Bone, k.Body, 0.2f);
            // The spine on row 1 reaches one column past each end of the ribs.
            for (int x = x0 - 1; x <= x0 + w; x++)
                cv.P(x, 1, bone, 1);
            for (int i = 0; i < ribs; i++)
            {
                int x = x0 + i * 3;
                // Ribs shorten away from the middle: with 5 ribs lengths are 4, 5, 5, 5, 4.
                int len = 5 - Math.Abs(i - ribs / 2) / 2;
                // Each rib is a C: a top pixel at x on row 2, a shaft at x+1 on rows 3..len+1, and
                // a foot back at x on row 2+len.
                cv.P(x, 2, bone, 1);
                for (int y = 3; y < 2 + len; y++)
                    cv.P(x + 1, y, bone, 1);
                cv.P(x, 2 + len, bone, 1);
            }
            cv.Shade();
            // Gems fill the gaps between ribs, at most ribs-1, in the column just right of each
            // rib's shaft, using the newest genes.
            for (int i = 0; i < n && i < ribs - 1; i++)
            {
                Gene g = k.G[n - Math.Min(n, ribs - 1) + i];
                int x = x0 + i * 3 + 2;
                cv.P(x, 3, SC(g), 2);
                cv.P(x, 4, Dark(SC(g), 0.2f), 2);
                cv.P(x, 5, Brass, 2);
            }
        }

        // Round potion flask filled with gem-coloured layers.
        private static void FPotion(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // r runs 3.6..5.1; cy is 7+r so the bowl's top meets the neck on rows 5..6.
            float r = 3.6f + 0.5f * Math.Min(n - 1, 3);
            float cy = 7f + r;
            uint glass = 0xFFCFE8F0;
            cv.P(0, 1, Tan, 2);
            cv.P(0, 2, Tan, 2);
            cv.Box(-1, 3, 3, 2, Wood, 1);
            cv.Box(-1, 5, 3, 2, glass, 1);
            cv.Disc(0.5f, cy, r, glass, 1);
            cv.Shade();

            // The liquid surface is a quarter radius above the centre.
            float surface = cy - r * 0.25f;
            float bottom = cy + r;
            int layers = Math.Min(n, 5);
            for (int y = (int)Math.Floor(cy - r); y <= (int)Math.Ceiling(bottom); y++)
            {
                for (int x = (int)Math.Floor(0.5f - r); x <= (int)Math.Ceiling(0.5f + r); x++)
                {
                    float dx = x;
                    float dy = y + 0.5f - cy;
                    // Pixel centres outside radius r-0.9 are skipped to leave a glass rim; dx is x
                    // because the centre x+0.5 minus 0.5 cancels.
                    if (dx * dx + dy * dy > (r - 0.9f) * (r - 0.9f) || y + 0.5f < surface) continue;
                    // Layer 0, the oldest shown, fills the bottom and layers-1, the newest, the
                    // top; Clamp keeps the edge rows in range. With one layer every pixel takes
                    // index 0.
                    int layer = Clamp((int)((bottom - (y + 0.5f)) / (bottom - surface) * layers), 0, layers - 1);
                    uint c = SC(k.G[n - layers + layer]);
                    cv.P(x, y, y < surface + 1f ? Light(c, 0.35f) : c, 2);
                    // Where Hash modulo 11 is 0 a lighter sparkle overwrites the pixel.
                    if (Hash(x, y, k.St.Seed) % 11u == 0u)
                        cv.P(x, y, Light(c, 0.6f), 2);
                }
            }

            int hx = (int)Math.Floor(0.5f - r * 0.5f);
            int hy = (int)Math.Floor(cy - r * 0.5f);
            cv.P(hx, hy, White, 2);
            cv.P(hx, hy + 1, White, 2);
            cv.P(2, 4, Tan, 2);
            cv.P(3, 5, Tan, 2);
            Glyph(cv, 3, 6, k.Lead, Dark(SC(k.Lead), 0.1f), Tan, 2);
        }

        // Velvet jewel box with gold trim and a row of gems on the lid.
        private static void FJewelBox(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // w runs 8..14 and is even, so x0 -w/2 spans x0..x0+w-1, e.g. -4..3.
            int w = 8 + 2 * Math.Min(n - 1, 3);
            int x0 = -w / 2;
            cv.P(0, 1, Gold, 2);
            cv.P(0, 2, GoldD, 2);
            // The lid's top row is one pixel narrower on each side, and the side trim follows that
            // inset on row 3.
            cv.Box(x0 + 1, 3, w - 2, 1, Crimson, 1);
            cv.Box(x0, 4, w, 6, Crimson, 1);
            for (int y = 3; y <= 9; y++)
            {
                cv.P(x0 + (y == 3 ? 1 : 0), y, Gold, 1);
                cv.P(x0 + w - 1 - (y == 3 ? 1 : 0), y, Gold, 1);
            }
            for (int x = x0; x < x0 + w; x++)
                cv.P(x, 5, Gold, 1);
            cv.Shade();
            Glyph(cv, -1, 6, k.Lead, SC(k.Lead), GoldD, 2);

            // Gems are 2 wide, so (w-2)/2 fit: 3 for w 8 and 6 for w 14.
            int gems = Math.Min(n, (w - 2) / 2);
            for (int i = 0; i < gems; i++)
            {
                // The offset centres the row: w 10 with two gems gives offset 2, placing gems at
                // x0+3 and x0+5.
                int x = x0 + 1 + i * 2 + (w - 2 - gems * 2) / 2;
                cv.P(x, 4, SC(k.G[n - gems + i]), 2);
                cv.P(x + 1, 4, Light(SC(k.G[n - gems + i]), 0.4f), 2);
            }
        }

        // Stack of labelled tin cans strung on a wire.
        private static void FCans(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // Up to three 5x5 cans stack on a 6-row pitch, odd ones shifted right by 1; the last
            // can takes index n-1.
            int cans = Math.Min(3, n);
            for (int i = 0; i < cans; i++)
            {
                int off = i % 2 != 0 ? 1 : 0;
                int y = 1 + i * 6;
                cv.Box(-2 + off, y, 5, 5, Steel, 1);
            }
            cv.Shade();
            for (int i = 0; i < cans; i++)
            {
                Gene g = k.G[n - cans + i];
                int off = i % 2 != 0 ? 1 : 0;
                int y = 1 + i * 6;
                cv.Box(-2 + off, y + 1, 5, 3, Dark(SC(g), 0.15f), 2);
                Glyph(cv, -1 + off, y + 1, g, White, 0u, 2);
                // A dent tint on the can's top-right corner appears when Hash(i,2,seed) is even.
                if (Hash(i, 2, k.St.Seed) % 2u == 0u)
                    cv.Tint(2 + off, y, Dark(Steel, 0.4f), 2);
            }
            // The wire runs at x -3, just left of the unshifted cans, down to the last can's
            // bottom.
            for (int y = 1; y < cans * 6; y++)
                cv.P(-3, y, 0xFFB8B8AC, 2);
        }

        // Gumball machine: glass globe of gem balls on a red base.
        private static void FGumball(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // r runs 3.4..4.6 and cy is 3+r, so the globe top meets the neck at rows 1..2.
            float r = 3.4f + 0.4f * Math.Min(n - 1, 3);
            float cy = 3f + r;
            cv.Box(-1, 1, 3, 2, Red, 1);
            cv.Disc(0.5f, cy, r, 0xFFCDEBFF, 1);
            // baseY is the globe's last row: r 3.4 gives cy+r 9.8, ceiling 10, base starting at
            // row 9.
            int baseY = (int)Math.Ceiling(cy + r) - 1;
            cv.Box(-2, baseY, 5, 4, Red, 1);
            cv.Box(-3, baseY + 3, 7, 1, Dark(Red, 0.2f), 1);
            cv.Shade();

            int next = 0;
            // Balls start 0.2r above the centre, leaving the upper globe empty.
            for (int y = (int)Math.Floor(cy - r * 0.2f); y <= (int)(cy + r); y++)
            {
                for (int x = (int)Math.Floor(0.5f - r); x <= (int)(0.5f + r); x++)
                {
                    float dx = x;
                    float dy = y + 0.5f - cy;
                    // Balls fill pixels inside r-0.9 on even x+y, each taking the next k index in
                    // scan order: k[0], k[1] and so on.
                    if (!(dx * dx + dy * dy > (r - 0.9f) * (r - 0.9f)) && ((x + y) & 1) == 0)
                        cv.P(x, y, SC(k[next++]), 2);
                }
            }
            cv.P((int)Math.Floor(0.5f - r * 0.5f), (int)Math.Floor(cy - r * 0.55f), White, 2);
            Glyph(cv, -1, baseY, k.Lead, Gold, Dark(Red, 0.3f), 2);
        }

        // Leather quiver on the back with gem-tipped arrows.
        private static void FQuiver(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            Pt[] body = Line(1f, 0f, -4f, -8f);
            Stroke(cv, body, 1.7f, Leather, 1);
            // Arrows number n+1, capped at 5, so one stack already shows two.
            int arrows = Math.Min(5, n + 1);
            var tips = new List<int[]>();
            for (int i = 0; i < arrows; i++)
            {
                // Tips spread across x -7..1 on a 2-pixel pitch and alternate rows -13 and -12;
                // shafts start from the quiver mouth at x -4+i/2, row -8.
                int tx = -7 + i * 2;
                int ty = -13 + i % 2;
                Ln(cv, -4 + i / 2, -8, tx, ty, WoodL, 1);
                // Tips are kept with their index so they can be coloured after Shade.
                tips.Add(new int[] { tx, ty, i });
            }
            Stroke(cv, Line(-6f, -8f, -2f, -9f), 0.6f, Brass, 1);
            cv.Shade();
            foreach (int[] tip in tips)
            {
                // Arrow 0, the leftmost, takes k[n-1], the newest.
                uint c = SC(k[n - 1 - tip[2]]);
                cv.P(tip[0], tip[1], c, 2);
                cv.P(tip[0] - 1, tip[1], c, 2);
                cv.P(tip[0], tip[1] - 1, Light(c, 0.3f), 2);
            }
            Glyph(cv, -3, -5, k.Lead, Tan, 0u, 2);
            Ln(cv, 0, -1, -1, -2, Tan, 2);
        }

        // Leather saddle strip with gem studs and a steel knob.
        private static void FSaddle(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int studs = Math.Min(5, n + 2);
            // studs is 3, 4 or 5 for n 1, 2 and 3 or more, and w is 9, 11 or 13.
            int w = studs * 2 + 3;
            int x0 = -w / 2;
            cv.Box(x0, -2, w, 5, Leather, 1);
            cv.Disc(x0 - 1.5f, 0.5f, 2.1f, Steel, 1);
            cv.Shade();
            // Stitching goes on the strip's top and bottom rows, -2 and 2, every other column.
            for (int x = x0; x < x0 + w; x += 2)
            {
                cv.Tint(x, -2, Tan, 2);
                cv.Tint(x, 2, Tan, 2);
            }
            for (int i = 0; i < studs; i++)
            {
                Gene g = k[n - 1 - i];
                // Studs start at x0+2 on a 2-pixel pitch, the newest leftmost, each rising one row
                // above the strip with a lighter top.
                int x = x0 + 2 + i * 2;
                for (int y = -3; y <= 0; y++)
                    cv.P(x, y, y == -3 ? Light(SC(g), 0.3f) : SC(g), 2);
                cv.P(x, 1, Brass, 2);
            }
            Glyph(cv, x0 - 3, -1, k.Lead, Chrome, Dark(Steel, 0.3f), 2);
        }

        // Tube magazine running back under the barrel to the first gun pixel.
        private static void FTubeMag(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int len = 20;
            // The scan moves left from x 0 to -39 over rows 0 and 1; the first k.Gun hit sets len
            // to that distance, else it stays 20.
            for (int x = 0; x > -40; x--)
            {
                if (k.Gun(x, 0) || k.Gun(x, 1))
                {
                    len = -x;
                    break;
                }
            }
            // A hit at x -7 gives 8 and no hit gives 21, both within 5..22.
            len = Clamp(len + 1, 5, 22);
            uint tube = Mix(k.Body, Steel, 0.3f);
            for (int x = -len; x <= 0; x++)
                for (int y = 0; y <= 2; y++)
                    cv.P(x, y, tube, 1);
            for (int y = 0; y <= 2; y++)
            {
                cv.P(1, y, Brass, 1);
                cv.P(-len / 2, y, Iron, 1);
            }
            cv.Shade();
            for (int i = 0; i < n && i < 5; i++)
            {
                // Marks go every 3 columns leftward from -2 with the newest first; one landing on
                // the band at -len/2 or just left of it moves 2 further left. With len 8, i 1
                // lands at -5 and moves to -7, and i 2 reaches -8 and stops.
                int x = -2 - 3 * i;
                if (x <= -len / 2 && x >= -len / 2 - 1) x -= 2;
                if (x <= -len) break;
                Gene g = k.G[n - 1 - i];
                cv.Tint(x, 1, SC(g), 2);
                cv.Tint(x - 1, 1, Dark(SC(g), 0.3f), 2);
            }
        }

        // Bunch of curved bananas, one per recent gene.
        private static void FBananas(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            int count = Math.Min(3, n);
            int len = 8 + Math.Min(n - 1, 2);
            // From row 5 down each banana shifts right by (y-3)/2: row 4 gives 0, 5 gives 1, 7
            // gives 2, 9 gives 3.
            Func<int, int> curve = y => y >= 4 ? (y - 3) / 2 : 0;
            // The loop runs backward, drawing the last banana first.
            for (int i = count - 1; i >= 0; i--)
            {
                Gene g = k.G[n - count + i];
                // Bananas sit 4 apart and centred: three give x0 -4, 0, 4, and one gives 0.
                int x0 = 4 * i - (count - 1) * 2;
                uint c = Mix(k.Shadow, SC(g), 0.25f);
                for (int y = 1; y <= len; y++)
                    for (int j = 0; j < 3; j++)
                        cv.P(x0 + j + curve(y), y, c, 1);
            }
            cv.Shade();
            for (int i = 0; i < count; i++)
            {
                Gene g = k.G[n - count + i];
                int x0 = 4 * i - (count - 1) * 2;
                // Every other row from 6 reads the pixel already there and tints it 25% darker,
                // following the same curve offset.
                for (int y = 6; y <= len; y += 2)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        int x = x0 + j + curve(y);
                        cv.Tint(x, y, Dark(cv.Get(x, y), 0.25f), 2);
                    }
                }
                Glyph(cv, x0, 2, g, Dark(SC(g), 0.35f), 0xFFC8C8BC, 2);
            }
        }

        // Whammy bar: chrome block with a curved arm ending in the new gene's knob.
        private static void FWhammy(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            cv.Box(-2, -4, 5, 4, Chrome, 1);
            // The arm's end drops with n: y 4.5 for n 1 up to 7.5 for n 4 or more.
            Pt[] arm = Bez(2.5f, -2.5f, 6.5f, -1.5f, 7.5f, 3.5f + Math.Min(n, 4));
            Stroke(cv, arm, 0.45f, Chrome, 1);
            Pt tip = arm[arm.Length - 1];
            cv.Disc(tip.X, tip.Y + 0.5f, 1.1f, SC(k.New), 1);
            cv.Shade();
            Glyph(cv, -1, -4, k.Lead, Dark(SC(k.Lead), 0.1f), 0u, 2);
            // From two stacks on, three vents mark the block's bottom row at x -2, 0 and 2.
            if (n >= 2)
            {
                for (int x = -2; x <= 2; x += 2)
                    cv.Tint(x, -1, Dark(Chrome, 0.4f), 2);
            }
        }

        // Golden crossguard with gem inlays and a pendant of the new gene.
        private static void FCrossguard(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // half runs 4..7, so the bar spans rows -half..half in columns 0..1.
            int half = 4 + Math.Min(n - 1, 3);
            for (int y = -half; y <= half; y++)
            {
                cv.P(0, y, Gold, 1);
                cv.P(1, y, Gold, 1);
            }
            // Hooks curl right at both ends of the bar.
            cv.P(2, -half, Gold, 1);
            cv.P(3, -half + 1, Gold, 1);
            cv.P(2, half, Gold, 1);
            cv.P(3, half - 1, Gold, 1);
            cv.Disc(1f, 0.5f, 2.2f, Gold, 1);
            cv.Shade();
            Glyph(cv, 0, -1, k.Lead, SC(k.Lead), GoldD, 2);
            // Inlays skip G[0] and alternate up and down while moving outward: rows -3, 3, -4, 4,
            // -5, 5 for i 1..6.
            for (int i = 1; i < n && i < 7; i++)
            {
                int y = (i % 2 != 1 ? 1 : -1) * (2 + (i + 1) / 2);
                cv.Tint(0, y, SC(k.G[i]), 2);
                cv.Tint(1, y, Light(SC(k.G[i]), 0.3f), 2);
            }
            // Two chain pixels hang below the bar, then the pendant narrows over rows
            // half+3..half+5 to one point.
            cv.P(1, half + 1, GoldD, 2);
            cv.P(1, half + 2, GoldD, 2);
            uint gem = SC(k.New);
            cv.P(0, half + 3, gem, 2);
            cv.P(1, half + 3, Light(gem, 0.3f), 2);
            cv.P(2, half + 3, gem, 2);
            cv.P(0, half + 4, Dark(gem, 0.2f), 2);
            cv.P(2, half + 4, Dark(gem, 0.2f), 2);
            cv.P(1, half + 5, Dark(gem, 0.3f), 2);
        }

        // Brass lever loop with gem marks around the ring.
        private static void FLever(Kit k)
        {
            Cv cv = k.Cv; int n = k.N;
            // rx runs 2.6..3.8 and ry 2.4..3.3; cy is 2.5+ry so the ring's top meets the stem on
            // rows 0..2.
            float rx = 2.6f + 0.4f * Math.Min(n - 1, 3);
            float ry = 2.4f + 0.3f * Math.Min(n - 1, 3);
            float cy = 2.5f + ry;
            for (int y = 0; y <= 2; y++)
                cv.P(0, y, Brass, 1);
            Ring(cv, 0.5f - rx * 0.4f, cy, rx, ry, 0f, (px, py, angle) => Brass, 1);
            cv.Shade();
            for (int i = 0; i < n && i < 5; i++)
            {
                // Marks start at 0.35π and step 0.35π: lower right, lower left, just above left,
                // top, then upper right, using k.G[i] oldest first.
                double ang = Math.PI * (0.35 + 0.35 * i);
                int x = (int)Math.Floor(0.5f - rx * 0.4f + rx * Math.Cos(ang));
                int y = (int)Math.Floor(cy + ry * Math.Sin(ang));
                cv.Tint(x, y, SC(k.G[i]), 2);
                cv.Tint(x + 1, y, SC(k.G[i]), 2);
            }
        }
    }
}
