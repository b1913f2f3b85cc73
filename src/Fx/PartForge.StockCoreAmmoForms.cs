/*
 * Static builders that each draw one style of structural base onto the kit's canvas k.Cv. Most
 * methods grow their size from the gene count k.N, usually clamped with Math.Min so that extra
 * genes stop widening the shape. They colour details from k.G, k.Lead and k.New. Most of them work
 * in two passes: body pixels are laid down with P, Box, Disc or Stroke, then g.Shade() is called,
 * then gene colours, glyphs and highlights are added with Tint or a layered P. Negative x runs
 * away from the origin toward the back, and Hash with k.St.Seed gives repeatable scatter for a
 * given seed.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Per-model builders for structural bases.
    /// </summary>
    public static partial class PartForge
    {
        /// <summary>
        /// Draws two mirrored wing arms from column k.Back, one above the span's top and one below
        /// its bottom. Each arm's reach is arm = 5 + 2*min(n-1,4), so it is 5 pixels for one gene
        /// and 13 for five or more.
        /// </summary>
        private static void FWings(Kit k)
        {
            var g = k.Cv;
            int n = k.N, arm = 5 + 2 * Math.Min(n - 1, 4); uint body = k.Body;
            uint edge = k.St.Accent != 0 ? k.St.Accent : White;
            int back = k.Back, top, bot;
            // When Span reports no pixels at the back column, the wings hang from a fixed -4..4
            // span instead.
            if (!k.Span(back, out top, out bot)) { top = -4; bot = 4; }
            var collars = new List<int[]>();
            for (int sd = 0; sd < 2; sd++)
            {
                // sd 0 is the upper arm: it grows upward (dy -1) from top and is one step longer
                // than the lower arm, whose amax is arm-1.
                int dy = sd == 0 ? -1 : 1, vert = sd == 0 ? top : bot, amax = sd == 0 ? arm : arm - 1;
                // Steps -2..-1 are clamped to 0 below, so the two columns behind the root repeat
                // the root rib. This thickens the joint.
                for (int step = -2; step <= amax; step++)
                {
                    float u = Math.Max(0, step) / (float)amax;
                    // The arm climbs 0.55 pixel per step. The rib shrinks from round(3.2)+1 = 4
                    // pixels at the root to 1 at the tip, drawn back toward the body (vy - dy*i).
                    int vy = vert + dy * (int)Math.Round(Math.Max(0, step) * 0.55f), rib = (int)Math.Round(3.2f * (1 - u)) + 1;
                    for (int i = 0; i < rib; i++) g.P(back - step, vy - dy * i, body);
                    // Each record holds x, outer y, inner y, direction and step. The tint pass
                    // below reuses the geometry without recomputing it.
                    collars.Add(new[] { back - step, vy, vy - dy * (rib - 1), dy, step });
                }
            }
            g.Shade();
            foreach (var c in collars)
            {
                // The outermost pixel of every rib column takes the accent colour, or White when
                // the accent is 0.
                g.Tint(c[0], c[1], edge, 2);
                // Up to the two newest genes are tinted inward from the edge. The check against
                // c[2] stops a tint from going past the rib's inner end, so a 1-pixel rib gets no
                // gene colour.
                for (int i = 0; i < n && i < 2; i++)
                {
                    int t = c[1] - c[3] * (1 + i);
                    if ((c[3] < 0 && t <= c[2]) || (c[3] > 0 && t >= c[2]))
                        g.Tint(c[0], t, SC(k.G[n - Math.Min(n, 2) + i]), 2);
                }
            }
            // With three or more genes, a small flame is drawn one column past each wingtip. Its
            // position is recomputed with the same formulas as the last step of the arm loop.
            if (n >= 3)
            {
                for (int sd = 0; sd < 2; sd++)
                {
                    int dy = sd == 0 ? -1 : 1, vert = sd == 0 ? top : bot, amax = sd == 0 ? arm : arm - 1;
                    int fx = back - amax - 1, fy = vert + dy * (int)Math.Round(amax * 0.55f);
                    g.P(fx, fy, Light(SC(k.New), 0.3f), 4);
                    g.P(fx - 1, fy + dy, FireY, 4); g.P(fx - 1, fy, SC(k.New), 4); g.P(fx - 2, fy + dy, Fire, 4);
                }
            }
            // The lead glyph sits three columns behind the back column, about centred between top
            // and bot.
            Glyph(g, back - 3, (top + bot) / 2 - 1 + (bot - top < 6 ? 0 : 0), k.Lead, SC(k.Lead), Chrome, 2);
        }
        /// <summary>
        /// Draws a comet: a bright head at the origin and a tapering tail toward negative x. The
        /// tail length is 10 + 3*min(n-1,4), and its half-height is 2, or 3 from three genes on.
        /// </summary>
        private static void FComet(Kit k)
        {
            var g = k.Cv;
            int n = k.N, len = 10 + 3 * Math.Min(n - 1, 4), half = 2 + Math.Min(n - 1, 2) / 2;
            for (int dy = -half; dy <= half; dy++)
            {
                // Row length shrinks linearly with |dy| and is then scaled by a seeded factor from
                // 0.75 to just under 1.0. For len 10 and half 2, the centre row reaches 7..9 and
                // the outer rows reach 2..3.
                int d = (int)(len * (1 - Math.Abs(dy) / (half + 1.2f))
                    * (0.75f + 0.25f * (Hash(dy, 9, k.St.Seed) % 100) / 100f));
                // The outermost rows start two pixels back, which rounds off the front of the
                // tail.
                for (int x = Math.Abs(dy) == half ? 2 : 0; x <= d; x++)
                {
                    float u = x / (float)len;
                    // Past 55% of the length, about one pixel in three (by hash) is left out.
                    if (u > 0.55f && Hash(x, dy, k.St.Seed) % 3 == 0) continue;    // torn trailing edge
                    // The gene index follows the distance along the tail: with 3 genes, the first
                    // third uses G[0] and the last third uses G[2].
                    var gn = k.G[Math.Min(n - 1, (int)(u * n))];
                    uint c = Mix(Light(SC(gn), 0.5f), Dark(SC(gn), 0.35f), u);
                    // Each pixel drops 0.08 row per column back, which gives the tail a slight
                    // droop. The core row's first third is lightened further.
                    g.P(-x, dy + (int)Math.Round(x * 0.08f), dy == 0 && x < len / 3 ? Light(c, 0.4f) : c, 4);
                }
            }
            for (int i = 0; i < 6; i++)                                     // stardust under it
            {
                // Six dust pixels are spaced from 30% to 90% of the length. Their rows range from
                // -half-2 to half+2, for example -4..4 when half is 2.
                int bx = -(int)(len * (0.3f + 0.12f * i));
                int by = (int)(Hash(i, 4, k.St.Seed) % (2 * half + 5)) - half - 2;
                g.P(bx, by, Light(SC(k[i]), 0.5f), 4);
            }
            g.Disc(0.5f, 0.5f, 1.6f, Light(SC(k.Lead), 0.5f), 4);           // the head
            g.P(0, 0, White, 4);
            // Up to the three newest genes are set as glyphs that alternate above and below the
            // tail. For n=3 and len 16 they land at x = -5, -9 and -13.
            for (int i = 0; i < n && i < 3; i++)
            {
                var gn = k.G[n - Math.Min(n, 3) + i];
                int e = -(int)(4 + (i + 0.5f) * (len - 5) / Math.Min(n, 3));
                Glyph(g, e - 1, i % 2 == 0 ? -half - 3 : half + 1, gn, Light(SC(gn), 0.6f), 0, 4);
            }
        }
        /// <summary>
        /// Draws an iron collar with up to three tiers of diagonal fins sweeping back and outward,
        /// plus an exhaust plume behind them.
        /// </summary>
        private static void FFins(Kit k)
        {
            var g = k.Cv;
            int n = k.N;
            // These are the collar's half-heights for columns 0..-3, so the collar widens toward
            // the back.
            int[] thickness = { 1, 2, 2, 3 };
            for (int t = 0; t < 4; t++)
                for (int y = -thickness[t]; y <= thickness[t]; y++)
                    g.P(-t, y, Iron);                                       // shared iron collar
            int tiers = Math.Min(n, 3);
            uint gmd = Mix(k.Body, SC(k.Lead), 0.3f);
            for (int tier = 0; tier < tiers; tier++)
            {
                // Each fin has ex diagonal steps; every tier is two shorter than the one before
                // and starts two columns further back. For n=3 the tiers get 6, 4 and 2 steps.
                int ex = 5 + Math.Min(n, 4) / 2 - tier * 2, up = tier * 2;          // wide near the collar
                for (int j = 0; j < ex; j++)
                    for (int dy = 0; dy < 3; dy++)
                    {
                        // Each step fills three pixels along x (dy is an x offset here) at rows
                        // -(2+j) and +(2+j), which mirrors the fin above and below.
                        g.P(1 - up - j - dy, -2 - j, gmd);
                        g.P(1 - up - j - dy, 2 + j, gmd);
                    }
            }
            g.Shade();
            for (int tier = 0; tier < tiers; tier++)
            {
                int ex = 5 + Math.Min(n, 4) / 2 - tier * 2, up = tier * 2;
                // Tiers take the newest genes in order, so tier 0 gets G[n-tiers].
                uint c = SC(k.G[n - tiers + tier]);
                for (int j = 0; j < ex; j++)
                {
                    g.Tint(1 - up - j, -2 - j, c, 2);
                    g.Tint(1 - up - j, 2 + j, c, 2);
                }
            }
            uint fire = SC(k.New);
            { // exhaust plume, thicker near the fins
                // The plume is 5..8 pixels long from x=-4. Its front half is three rows thick and
                // its back half is one row.
                int count = 4 + Math.Min(n, 4);
                for (int i = 0; i < count; i++)
                {
                    int h = i < count / 2 ? 1 : 0;
                    for (int dy = -h; dy <= h; dy++) g.P(-4 - i, dy, dy == 0 ? Light(fire, 0.5f) : fire, 4);
                }
            }
            Glyph(g, -7, -1, k.Lead, White, 0, 4);
        }
        /// <summary>
        /// Draws a flared exhaust funnel with a hazard-striped root, gene bands and smoke puffs
        /// past the mouth. Its length is back = 5 + min(n-1,4).
        /// </summary>
        private static void FVents(Kit k)
        {
            var g = k.Cv;
            int n = k.N, back = 5 + Math.Min(n - 1, 4);
            uint c = Mix(k.Body, GMD, 0.3f);
            for (int t = 0; t <= back; t++)
            {
                // The half-height grows 0.45 per column: round(2.0)=2 at the root and
                // round(6.05)=6 at t=9.
                int v = (int)Math.Round(2f + t * 0.45f);
                for (int h = -v; h <= v; h++) g.P(-t, h, c);
            }
            g.Shade();
            // a hazard checker at the root
            for (int s = 0; s <= 1; s++)
                for (int y = -3; y <= 3; y++)
                    g.Tint(-s, y, (s + y & 1) == 0 ? Yellow : Black, 2);
            // Up to the three newest genes fill full-height bands at columns -3, -4 and -5.
            for (int i = 0; i < n && i < 3; i++)                         // genes blown along the case
                for (int y = -4; y <= 4; y++) g.Tint(-3 - i, y, SC(k.G[n - Math.Min(n, 3) + i]), 2);
            // The same formula as the funnel loop at t=back, so half equals the mouth's
            // half-height.
            int half = (int)Math.Round(2f + back * 0.45f);                   // rim width tracks growth everywhere
            if (half >= 3) Glyph(g, -back + 1, -1, k.Lead, Black, Yellow, 2);
            // The mouth column is darkened except for its top and bottom pixels.
            for (int y = -half + 1; y <= half - 1; y++) g.Tint(-back, y, Black, 2);
            g.Disc(-back - 2f, -0.5f, 1.3f, 0xFF202240, 4);                // smoke twists off the mouth
            g.Disc(-back - 4.5f, 1.5f, 1.1f, 0xFF9A9AA4, 4);
            g.P(-back - 6, -1, 0xFFD0D0D8, 4);
        }
        /// <summary>
        /// Draws an ice shard of length 8..16 with up to five gene-tinted side spikes, then frosts
        /// its top edge and brightens each spike tip.
        /// </summary>
        private static void FIceTail(Kit k)
        {
            var g = k.Cv;
            int n = k.N, len = 8 + 2 * Math.Min(n - 1, 4);
            Stroke(g, Line(1, 0.5f, -len, -0.5f), 2.2f, 0.3f, t => Ice, 1);   // the central shard
            var tips = new List<int[]>();
            for (int i = 0; i < n && i < 5; i++)
            {
                var gn = k.G[n - Math.Min(n, 5) + i];
                // Spike roots are spread along the shard. For n=5 and len 16 the integer division
                // gives x = -2, -4, -7, -9 and -12.
                int end = -(2 + i * (len - 3) / Math.Min(n, 5));
                int s = i % 2 == 0 ? -1 : 1;
                uint c = Mix(IceL, SC(gn), 0.45f);
                Stroke(g, Line(end, 0.5f, end - 3, 0.5f + s * 3.5f), 1f, 0.3f, t => c, 1);
                // Each tip is stored as x, y (-3 above, or 4 below) and its colour cast to int, so
                // the highlight pass can read it back.
                tips.Add(new[] { end - 3, s * 3 + (s > 0 ? 1 : 0), (int)c });
            }
            g.Shade();
            // A pixel in rows -3..0 is frosted when g.On holds for it but not for the pixel above
            // it, which picks the top edge of the shape.
            for (int x = -len; x <= 1; x++)                  // frost-tip the shard
                for (int y = -3; y <= 0; y++)
                    if (g.On(x, y) && !g.On(x, y - 1)) g.Tint(x, y, IceL, 2);
            foreach (var tip in tips)
                g.P(tip[0], tip[1], Light((uint)tip[2], 0.5f), 4);
        }
        /// <summary>
        /// Draws a tapering tail along a Bezier curve ending in a left-pointing arrowhead, then
        /// marks gene vertebrae along its spine.
        /// </summary>
        private static void FTail(Kit k)
        {
            var g = k.Cv;
            int n = k.N, len = 9 + 2 * Math.Min(n - 1, 4);
            uint skin = Mix(k.Body, 0xFF5A8A4A, 0.3f);
            // The curve runs from (1, 0.5), bows through a control point 6 rows down at half
            // length, and ends at (-len, 0).
            var pen = Bez(1, 0.5f, -len * 0.5f, 6, -len, 0f);
            Stroke(g, pen, 2.3f, 0.7f, t => skin, 1);                         // tapering swish
            var tip = pen[pen.Length - 1];                                   // one arrowhead at the tip
            uint c2 = SC(k.New);
            // The 3x5 pattern is centred on the tip's row. Its full column is at tip.X-1 and the
            // point is at tip.X-3.
            g.Stamp((int)tip.X - 3, (int)tip.Y - 2, new[] { "..#", ".##", "###", ".##", "..#" }, "#", new[] { c2 });
            g.Shade();
            for (int i = 0; i < pen.Length; i += 2)                          // spine vertebrae for the genes
            {
                float u = i / (float)(pen.Length - 1);
                var gn = k.G[Math.Min(n - 1, (int)(u * n))];
                // drop follows the stroke's width change from 2.3 to 0.7, so the tint sits near
                // the upper edge of the stroke.
                int drop = (int)Math.Round(2.3f + (0.7f - 2.3f) * u);
                // Only every second sampled point (i a multiple of 4) gets a vertebra.
                if (i / 2 % 2 == 0) g.Tint((int)Math.Floor(pen[i].X), (int)Math.Floor(pen[i].Y) - drop + 1, SC(gn));
            }
        }
        /// <summary>
        /// Draws 3..6 roots (2 + min(n,4)) fanning back from the origin, each capped with a
        /// coloured tip.
        /// </summary>
        private static void FRoots(Kit k)
        {
            var g = k.Cv;
            int n = k.N, roots = 2 + Math.Min(n, 4), rootLen = 8 + Math.Min(n, 4);
            var tips = new List<int[]>();
            for (int r = 0; r < roots; r++)
            {
                // Root ends are spread over nine rows starting at -4. With 4 roots they land at y
                // = -4, -1.75, 0.5 and 2.75.
                float ty = -4 + r * 9f / roots;                  // a splay across the base
                float tx = -rootLen + (r % 2) * 2;               // stagger jaggedly, not one straight fan
                // The control point moves 1.5 rows per root from the middle root, which bends
                // outer roots more.
                var pen = Bez(1, 0.5f, -rootLen * 0.4f, (r - roots / 2f) * 1.5f, tx, ty);
                Stroke(g, pen, 1f, 0.4f, t => r % 2 != 0 ? WoodD : Wood, 1);   // root, light/dark by path
                tips.Add(new[] { (int)Math.Floor(tx), (int)Math.Floor(ty), r });
            }
            g.Shade();
            foreach (var t in tips)
            {
                // The stored root index picks the tip colour through the kit's indexer.
                uint c = SC(k[t[2]]);
                g.P(t[0] - 1, t[1], c, 2); g.P(t[0], t[1], Light(c, 0.3f), 2);
            }
        }
        /// <summary>
        /// Draws a chain of vertebra boxes stepping 4 pixels back from x=0 and dropping a row every
        /// three joints. A second pass recomputes the same positions to add gene tints and a cord
        /// pixel.
        /// </summary>
        private static void FSpineTail(Kit k)
        {
            var g = k.Cv;
            int n = k.N, joints = 3 + Math.Min(n, 4);
            uint bone = Mix(Bone, k.Body, 0.25f);
            int xx = 0;
            for (int i = 0; i < joints; i++)                    // shared bone line sweeps toward the head
            {
                // The first half of the joints are 3 tall, the last is 1 and the rest are 2. For 5
                // joints the (size, yy) pairs are (3,-1), (3,-1), (2,0), (2,1), (1,1).
                int size = i < joints / 2 ? 3 : i >= joints - 1 ? 1 : 2, yy = -(size - 1) / 2 + i / 3;
                g.Box(xx - 3, yy, 3, size, bone);
                g.P(xx - 2, yy - 1, bone);                           // rounded vertebra cap
                xx -= 4;
            }
            // The loop leaves xx one step past the last joint. The spinous process starts there,
            // on the row the last joint sits on, joints/3.
            g.P(xx, joints / 3, bone); g.P(xx - 1, joints / 3, bone);
            g.P(xx - 2, joints / 3, Light(bone, 0.3f));              // spinous process
            g.Shade();
            xx = 0;
            for (int i = 0; i < joints; i++)                    // given vertebrae grow the carven gene
            {
                // This must match the first loop's formulas, or the tints fall off the boxes.
                int size = i < joints / 2 ? 3 : i >= joints - 1 ? 1 : 2, yy = -(size - 1) / 2 + i / 3;
                var gn = k[i];
                if (size == 3)
                {
                    // Three-tall joints carry the gene's full 3x3 glyph. Smaller joints get one
                    // tinted pixel.
                    for (int cy = 0; cy < 3; cy++) for (int cx = 0; cx < 3; cx++)
                            if (GlyphAt(gn, cx, cy)) g.Tint(xx - 3 + cx, yy + cy, Mix(bone, SC(gn), 0.6f));
                }
                else g.Tint(xx - 2, yy, Mix(bone, SC(gn), 0.5f));
                // x=xx is the one-pixel gap between boxes, so this pixel links each joint to the
                // next.
                g.P(xx, yy + size / 2, 0xFF8A4A4A, 2);                  // the cord down the middle
                xx -= 4;
            }
        }
        private static void FRibbon(Kit k)
        {
            var g = k.Cv;
            // a fluttering ribbon, its length grown by gene count,
            // the genes along it from gun to tip.
            int n = k.N, len = 10 + 3 * Math.Min(n - 1, 4);
            // Both arrays hold len+2 entries, while only indices 0..len are written and read.
            var cy_ = new int[len + 2];
            var gold_ = new int[len + 2];
            for (int x = 0; x <= len; x++)
            {
                // For example, at x=7 the sine term gives round(0.024*2 + 0.84) = 1, so the ribbon
                // sits one row down there.
                int cy = (int)Math.Round(Math.Sin(x * 0.45) * 2 + x * 0.12);   // flutter + an eddy
                // Near a twist (|cos| < 0.25) the ribbon is one pixel thick; elsewhere it spans
                // three rows.
                int gold = Math.Abs(Math.Cos(x * 0.45)) < 0.25 ? 0 : 1;
                cy_[x] = cy; gold_[x] = gold;
                // Columns are split evenly across genes. With n=2 and len 13, columns 0..6 use
                // G[0] and 7..13 use G[1].
                var gn = k.G[Math.Min(n - 1, x * n / (len + 1))];
                for (int dy = cy - gold; dy <= cy + gold; dy++) g.P(-x, dy, SC(gn));  // narrow at the twists
            }
            g.P(-len - 1, cy_[len] - 1, SC(k.New)); g.P(-len - 1, cy_[len] + 1, SC(k.New)); // fluted end
            g.Shade();
            // Gold edges are only added on the three-row stretches, so twists stay bare.
            for (int x = 0; x <= len; x++) if (gold_[x] == 1)               // leaf's beveled lines
            {
                g.Tint(-x, cy_[x] - 1, Gold);
                g.Tint(-x, cy_[x] + 1, GoldD);
            }
            for (int i = 0; i < n && i < 5; i++)                       // inked genes: dark/pale glyphs
            {
                // Gene marks sit at the middle of each gene's share of the length. For n=2 and len
                // 13 that is x=3 and x=10. A mark at or past len is skipped.
                int x = (int)((i + 0.5f) * (len + 1) / n);
                if (x >= len) continue;
                var gn = k.G[i];
                g.Tint(-x, cy_[x], Light(Gold, 0.3f));
                if (GlyphAt(gn, 1, 1)) g.Tint(-x - 1, cy_[Math.Min(len, x + 1)], Gold);
            }
        }
        /// <summary>
        /// Draws a cape hanging behind the origin. Its width is 7..15 and its drop 6..9, and its
        /// collar steps down one row every four columns.
        /// </summary>
        private static void FCape(Kit k)
        {
            var g = k.Cv;
            int n = k.N, span = 7 + 2 * Math.Min(n - 1, 4), drop = 6 + Math.Min(n - 1, 3);
            uint cloth = Mix(Crimson, k.Body, 0.15f);     // facing bled toward the chassis
            var top = new int[span + 1];
            for (int x = 0; x <= span; x++)                   // a stepped collar,
            {                                                 // never a straight mantle
                // The bottom edge falls one row per three columns, plus an extra row at multiples
                // of 4. For drop 6, column 0 spans -1..5 and column 4 spans 0..6.
                int yTop = -1 + x / 4, yBot = drop - 2 + x / 3 + (x % 4 == 0 ? 1 : 0);
                top[x] = yTop;
                for (int y = yTop; y <= yBot; y++) g.P(-x, y, cloth);
            }
            g.Shade();
            for (int x = 0; x <= span; x++)
            {
                g.Tint(-x, top[x], White);            // lining showing at the collar
                g.Tint(-x, top[x] + 1, White);
                // At columns 1, 4, 7 and so on, the second lining row is overwritten black.
                if (x % 3 == 1) g.Tint(-x, top[x] + 1, Black);       // fastener hooks on the rim
                // Every third column past 0 gets a crease from three rows under the collar down to
                // the collar row plus drop minus one.
                if (x % 3 == 0 && x > 0) for (int y = top[x] + 3; y < top[x] + drop; y++)
                    g.Tint(-x, y, Dark(cloth, 0.3f));          // a crease
            }
            // Genes go on odd columns, one per tuck. The bound keeps 1+2*i at or below span, so
            // top[] stays in range.
            for (int i = 0; i < n && i < (span + 1) / 2; i++)     // a gene per tuck
                g.Tint(-1 - 2 * i, top[1 + 2 * i] + 1, SC(k.G[i]));
            Glyph(g, -span / 2 - 1, top[span / 2] + 3, k.Lead, Gold, 0, 2);
            g.P(1, -1, Gold, 2); g.P(1, 0, GoldD, 2);       // the clasp, behind the collar
        }
        /// <summary>
        /// Draws one to three stacked planks: one for n=1, two for n=2..3 and three from n=4. Each
        /// board is one pixel shorter than the board above it.
        /// </summary>
        private static void FPlanks(Kit k)
        {
            var g = k.Cv;
            int n = k.N, boards = Math.Min(3, 1 + n / 2);
            uint[] grain = { WoodL, Wood, 0xFF9A6A3A };
            for (int bd = 0; bd < boards; bd++)                 // ladder planks
            {
                int yy = -2 + bd * 3;
                // Board length is 7 + 2*min(n-1,3) - bd, for example 13, 12 and 11 with four or
                // more genes.
                for (int len = 7 + 2 * Math.Min(n - 1, 3) - bd, j = 0; j < len; j++)
                {
                    // Integer division truncates toward zero, so boards shift one row every six
                    // columns, downward for even boards and upward for odd ones.
                    int yk = (bd % 2 == 0 ? j : -j) / 6;
                    for (int dy = 0; dy < 2; dy++) g.P(-j, yy + dy + yk, grain[bd]);
                }
            }
            g.Shade();
            for (int bd = 0; bd < boards; bd++)
            {
                int yy = -2 + bd * 3;
                g.Tint(-1, yy, Steel);                         // steel bands at each rung
                g.Tint(-5 - bd, yy + (bd % 2 != 0 ? -1 : 0), Steel);
            }
            // Up to four genes ink full-height columns at x = -3, -5, -7 and -9.
            for (int i = 0; i < n && i < 4; i++)               // the genes inked along the ladder
            {
                int xx = -(2 + 2 * i) - 1;
                for (int yy = -3; yy <= 6; yy++) g.Tint(xx, yy, Mix(0xFFB8B8AC, SC(k.G[i]), 0.6f));
            }
            // Only the top two rows of the lead glyph are drawn.
            for (int cy = 0; cy < 3; cy++) for (int cx = 0; cx < 3; cx++)
                if (GlyphAt(k.Lead, cx, cy) && cy < 2) g.Tint(-7 + cx, -2 + cy, Black);
        }
        /// <summary>
        /// Draws an iron spine from x=1 back to -back (8..14), with a dark end block and gene
        /// studs. The block fills the two columns past the spine's end, rows -2..4.
        /// </summary>
        private static void FSkeleton(Kit k)
        {
            var g = k.Cv;
            int n = k.N, back = 8 + 2 * Math.Min(n - 1, 3);
            for (int d = 1; d >= -back; d--) g.P(d, -1, Iron);              // shared spine
            Ln(g, 1, 1, -back, 3, Iron);                   // shared ribbing
            for (int d = -2; d <= 4; d++) { g.P(-back - 1, d, 0xFF2A2A2E); g.P(-back - 2, d, 0xFF2A2A2E); }
            g.Shade();
            for (int i = 0; i < n && i < 4; i++)               // given genes become carven studs
            {
                // Studs sit on row -2, just above the spine, every three columns from x=-2. Each
                // stud is a colour pixel with a darker one behind it.
                int xx = -(2 + 3 * i);
                g.P(xx, -2, SC(k.G[i]), 2); g.P(xx - 1, -2, Dark(SC(k.G[i]), 0.2f), 2);
            }
            // The newest gene marks the middle of the span, two rows below the spine.
            g.P(-back / 2, 3, SC(k.New), 2); g.P(-back / 2, 4, Dark(SC(k.New), 0.3f), 2);
        }
        /// <summary>
        /// Draws up to three dark 3x7 cases, centred on x=0 with one-pixel gaps, each lid showing
        /// one of the newest genes.
        /// </summary>
        private static void FPickups(Kit k)
        {
            var g = k.Cv;
            // For three cases x0 is -(11)/2 = -5, so the boxes start at -5, -1 and 3.
            int n = k.N, cases = Math.Min(3, n), x0 = -(cases * 4 - 1) / 2;
            for (int i = 0; i < cases; i++) g.Box(x0 + i * 4, -3, 3, 7, 0xFF1E1A20);   // shared dark cases
            g.Shade();
            for (int i = 0; i < cases; i++)                               // genes set inside the lids
            {
                var gn = k.G[n - cases + i];
                int xx = x0 + i * 4;
                g.Tint(xx, -3, Chrome); g.Tint(xx + 1, -3, Chrome);
                g.Tint(xx + 2, -3, Chrome); g.Tint(xx, 3, Chrome); g.Tint(xx + 1, 3, Chrome); g.Tint(xx + 2, 3, Chrome);
                Glyph(g, xx, -2, gn, Light(SC(gn), 0.2f), 0, 2);
                g.Tint(xx, 1, Steel); g.Tint(xx + 2, 1, Steel); g.Tint(xx + 1, 2, Steel);  // hinge marks
            }
        }
        /// <summary>
        /// Draws a round reactor whose core radius w grows from 2.5 to 3.7 with gene count, inside
        /// an iron disc one pixel wider.
        /// </summary>
        private static void FReactor(Kit k)
        {
            var g = k.Cv;
            int n = k.N; float w = 2.5f + 0.3f * Math.Min(n - 1, 4);             // brackets track gene count
            { // iron brackets framing the heart
                g.Disc(0.5f, 0.5f, w + 1, Iron);
                g.Shade();
            }
            g.Disc(0.5f, 0.5f, w, Dark(SC(k.Lead), 0.6f), 2);                // the core
            for (int i = 0; i < n && i < 4; i++)                             // each gene heats a nested ring
            {
                // Each ring is 0.8 smaller than the last, and rings stop below 0.8. With w=3.7 all
                // four fit (3.3, 2.5, 1.7, 0.9); with w=2.5 only one ring (2.1) is drawn.
                float r = w - 0.4f - 0.8f * i;
                if (r < 0.8f) break;
                uint c = Light(SC(k.G[i]), 0.2f);
                Ring(g, 0.5f, 0.5f, r, r, 0, (x, y, a) => c, 4);
            }
            g.P(0, 0, White, 4);                                    // the cell, blown out
            { // corner welds
                // Math.Round rounds halves to even, so w=2.5 gives wn=2, while w=3.7 gives 4.
                int wn = (int)Math.Round(w);
                g.Tint(-wn, -wn + 1, Steel); g.Tint(wn, -wn + 1, Steel);
                g.Tint(-wn, wn, Steel); g.Tint(wn, wn, Steel);
            }
        }
        /// <summary>
        /// Stamps a 7x6 heart over x -3..3 and y -3..2, then adds gene marks and the carved lead
        /// glyph.
        /// </summary>
        private static void FHeart(Kit k)
        {
            var g = k.Cv;
            int n = k.N;
            g.Stamp(-3, -3, new[] { ".##.##.", "#######", "#######", ".#####.", "..###..", "...#..." }, "#",
                new[] { Crimson });                           // the beat
            g.P(-1, -4, 0xFFE07A8A); g.P(-1, -5, 0xFFE07A8A);        // highlight
            g.P(1, -4, 0xFF5A6AC0); g.P(2, -5, 0xFF5A6AC0);            // joint packing
            g.Shade();
            // Gene i tints a pair of pixels on row -1+i, stepping one column inward each row,
            // which follows the heart's narrowing sides.
            for (int i = 0; i < n && i < 3; i++)                   // gene-coloured rings inside the outline
            {
                uint c = Dark(SC(k.G[i]), 0.1f);
                int y = -1 + i; g.Tint(-3 + i, y, c); g.Tint(3 - i, y, c);
            }
            for (int cy = 0; cy < 3; cy++) for (int cx = 0; cx < 3; cx++)  // the gene, carved in
                    if (GlyphAt(k.Lead, cx, cy)) g.P(-1 + cx, -2 + cy, Light(SC(k.Lead), 0.4f), 4);
        }
        /// <summary>
        /// Draws a diamond of Manhattan radius 3, with the lead colour inside radius 2 and a gold
        /// rim, plus gold knobs at the four compass points.
        /// </summary>
        private static void FGem(Kit k)
        {
            var g = k.Cv;
            int n = k.N;
            for (int y = -3; y <= 3; y++)
                for (int x = -3; x <= 3; x++)                               // the brilliant proper
                    if (Math.Abs(x) + Math.Abs(y) <= 3)                       // shared diamond corners
                        g.P(x, y, Math.Abs(x) + Math.Abs(y) <= 2 ? SC(k.Lead) : Gold);
            var tips = new[] { new[] { 0, -4 }, new[] { 4, 0 }, new[] { 0, 4 }, new[] { -4, 0 } };
            // Genes 1..4 fill the top, right, bottom and left knobs in that order. G[0] is not
            // used for a knob.
            for (int i = 1; i < n && i < 5; i++)                      // given tiers are panned gold behind
                g.P(tips[i - 1][0], tips[i - 1][1], Gold);
            g.Shade();
            uint materia = SC(k.Lead);                                       // facet: top-left lit materia…
            g.Tint(-1, -1, Light(materia, 0.5f)); g.Tint(0, -2, Light(materia, 0.35f));
            g.Tint(-2, 0, Light(materia, 0.35f));
            g.Tint(1, 1, Dark(materia, 0.35f)); g.Tint(0, 2, Dark(materia, 0.3f));
            g.Tint(2, 0, Dark(materia, 0.3f));
            g.P(-1, -1, White, 2);
            for (int i = 1; i < n && i < 5; i++)
                g.Tint(tips[i - 1][0], tips[i - 1][1], SC(k.G[i]));
        }
        /// <summary>
        /// Draws up to eight gene rays from a centre point: the bulb centre when the core is
        /// anchored front-centre and a bulb exists, otherwise the origin over a dark disc.
        /// </summary>
        private static void FSpark(Kit k)
        {
            var g = k.Cv;
            int n = k.N;                    // each gene a ray, longer with rank
            // sparks burst from the bulb's centre when the core sits on one
            bool bulb = k.St.Plan.AnchorOf("core") == Anchor.FrontCenter && k.HasBulb;
            float cx = bulb ? k.BulbCx : 0.5f,
                cy = bulb ? k.BulbCy : 0.5f;
            int bx = (int)Math.Floor(cx), by = (int)Math.Floor(cy);
            // without a bulb, a dark backer at the centre
            if (!bulb) g.Disc(0.5f, 0.5f, 2.6f, 0xFF120A1C);
            // The first four directions are orthogonal and the last four diagonal, so the fifth
            // gene onward adds diagonals.
            int[][] dirs = { new[] { 1, 0 }, new[] { -1, 0 }, new[] { 0, -1 }, new[] { 0, 1 },
                new[] { 1, -1 }, new[] { -1, 1 }, new[] { 1, 1 }, new[] { -1, -1 } };
            for (int i = 0; i < n && i < 8; i++)
            {
                uint c = SC(k.G[i]);
                // Rays run from distance 2 to 2 + min(2, Rank), leaving the 3x3 centre for the
                // glyph. The last pixel is darker, so rank 0 gives one dark pixel.
                int len = 2 + Math.Min(2, k.G[i].Rank);
                for (int L = 2; L <= len; L++)
                    g.P(bx + dirs[i][0] * L, by + dirs[i][1] * L, L == len ? Dark(c, 0.2f) : c, 4);
            }
            Glyph(g, bx - 1, by - 1, k.Lead, White, 0, 4);
        }
        private static void FStrap(Kit k)
        {
            var g = k.Cv;
            int n = k.N;
            // a strap slung between two points of the back
            int ax = 1, bx = Math.Max(6, (int)(k.Front * 0.62f)), ay, bot;
            if (!k.Span(ax, out ay, out bot)) ay = 0;                      // no span: level with the gun
            // This call overwrites bot. With no span here, the strap ends level with the near end.
            if (!k.Span(bx, out int by, out bot)) by = ay;
            int hi = Math.Min(ay, by);
            int sags = 5 + Math.Min(n, 4);
            // The control point sits 2*sags, which is 10..18 rows, above the higher end, giving a
            // deep arc.
            var pen = Bez(ax, ay, (ax + bx) / 2f, hi - sags * 2f, bx, by);
            Stroke(g, pen, 0.9f, 0xFF2A2226, 1);
            g.Shade();                           // steel bands along the strap
            // Every second curve sample is tinted; every third of those is steel and the rest take
            // the lead colour.
            for (int i = 0; i < pen.Length; i += 2)
                g.Tint((int)Math.Floor(pen[i].X), (int)Math.Floor(pen[i].Y), i / 2 % 3 == 0 ? Steel : SC(k.Lead));
            int anchors = Math.Min(n, 6);                                   // the genes as waypoint anchors
            for (int i = 0; i < anchors; i++)
            {
                var gn = k.G[n - anchors + i];
                // Anchors are spread along the curve away from both ends. With two anchors on a
                // 21-sample curve they land at samples 5 and 14.
                var pt = pen[(int)((i + 0.7f) / (anchors + 0.4f) * (pen.Length - 1))];
                int cx = (int)Math.Floor(pt.X) - 1, cy = (int)Math.Floor(pt.Y) + 1;
                uint c = SC(gn);
                g.P(cx, cy, Light(c, 0.35f), 2); g.P(cx + 1, cy, c, 2); g.P(cx + 2, cy, c, 2);
                g.P(cx, cy + 1, c, 2); g.P(cx + 1, cy + 1, c, 2);
                g.P(cx + 2, cy + 1, Dark(c, 0.2f), 2); g.P(cx + 1, cy + 2, Dark(c, 0.25f), 2);
            }
        }
        /// <summary>
        /// Draws a tilted elliptical orbit around the bulb, with moons and their trails, hiding the
        /// back half where it passes behind the bulb or gun.
        /// </summary>
        private static void FOrbit(Kit k)
        {
            var g = k.Cv;
            int n = k.N;
            float cx = k.BulbCx, cy = k.BulbCy, R = k.BulbR;
            float rx = R + 4 + Math.Min(n, 4), ry = R * 0.5f + 1.5f + Math.Min(n, 4) * 0.3f;
            float tilt = -0.35f;
            double ct = Math.Cos(tilt), st = Math.Sin(tilt);
            // A pixel counts as behind when its centre is within R+0.5 of the bulb centre or k.Gun
            // holds for it.
            Func<int, int, bool> behind = (x, y) =>
            {
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy;             // bulb silhouette
                return dx * dx + dy * dy <= (R + 0.5f) * (R + 0.5f) || k.Gun(x, y);
            };
            // Maps an angle to a pixel on the ellipse rotated by tilt. The ring and moons share it
            // so they stay on the same path.
            Func<double, int[]> P = a => new[] {
                (int)Math.Floor(cx + rx * Math.Cos(a) * ct - ry * Math.Sin(a) * st),
                (int)Math.Floor(cy + rx * Math.Cos(a) * st + ry * Math.Sin(a) * ct) };
            uint path = Dark(SC(k.Lead), 0.3f);
            Ring(g, cx, cy, rx, ry, tilt, (x, y, a) =>
                Math.Sin(a) < 0 && behind(x, y) || Hash(x, y, 3) % 3 != 0 ? 0u : path, 4);
            int moons = 3 + Math.Min(n, 6);
            for (int i = 0; i < moons; i++)                                   // moons, hidden behind the bulb
            {
                // Moons are evenly spaced, offset by 0.4 rad. A back-half moon is skipped if it or
                // its right neighbour falls behind.
                double anim = 2 * Math.PI * i / moons + 0.4;
                var pt = P(anim);
                if (Math.Sin(anim) < 0 && (behind(pt[0], pt[1]) || behind(pt[0] + 1, pt[1]))) continue;
                uint c = SC(k[i]);
                for (int s = 1; s <= 3; s++)                                   // comet trails
                {
                    // Trail pixels sit 0.09, 0.18 and 0.27 rad behind the moon and darken with
                    // distance.
                    var t = P(anim - 0.09 * s);
                    g.P(t[0], t[1], Mix(Light(c, 0.3f), Dark(c, 0.5f), s / 3f), 4);
                }
                g.P(pt[0], pt[1], Brass, 2); g.P(pt[0] + 1, pt[1], c, 2);        // chunky orb
                g.P(pt[0], pt[1] + 1, Dark(Brass, 0.3f), 2); g.P(pt[0] + 1, pt[1] + 1, Dark(c, 0.3f), 2);
            }
        }
        /// <summary>
        /// Draws min(5, n+1) cells on a shared iron bar, each clamped above and below, with a gene
        /// glyph in each.
        /// </summary>
        private static void FCells(Kit k)
        {
            var g = k.Cv;
            int n = k.N, wide = Math.Min(5, n + 1);
            // For three cells x0 is -(11)/2 - 1 = -6. The bar covers -6..6 and the cells start at
            // -5, -1 and 3.
            int x0 = -(wide * 4 - 1) / 2 - 1;
            g.Box(x0, 1, wide * 4 + 1, 2, Iron);                              // shared feed bar
            for (int i = 0; i < wide; i++)
            {
                int x = x0 + 1 + 4 * i;
                g.Box(x, 3, 3, 1, Steel); g.Box(x, 7, 3, 1, Steel);           // clamps
                g.Box(x, 4, 3, 3, GMD);                                  // tempered metal
            }
            g.Shade();
            for (int i = 0; i < wide; i++)
            {
                // Cells take gene indices counting down from n-1.
                var gn = k[n - 1 - i];
                Glyph(g, x0 + 1 + 4 * i, 4, gn, Light(SC(gn), 0.45f), Dark(SC(gn), 0.45f), 4);
            }
        }
        /// <summary>
        /// Hangs min(5, n+1) grenades from a line of points returned by Hang between x=-span and
        /// x=span. Each point's third entry selects the gene counted back from the newest.
        /// </summary>
        private static void FGrenades(Kit k)
        {
            var g = k.Cv;
            int n = k.N, rows = Math.Min(5, n + 1);
            int span = rows * 2;         // a string of grenades hanging from the back spine
            var pts = Hang(g, -span, 1, span, 1, 1.2f, rows, 0xFF5A6038, 0.8f);
            foreach (var p in pts)
                g.Disc(p[0] + 0.5f, p[1] + 3.5f, 1.7f, Mix(0xFF5A6A3A, SC(k[n - 1 - p[2]]), 0.4f), 1);
            g.Shade();
            foreach (var p in pts)
            {
                uint c = SC(k[n - 1 - p[2]]);
                g.P(p[0] + 1, p[1] + 1, Steel, 2); g.P(p[0] + 2, p[1] + 2, Steel, 2);  // lever + safety bit
                g.P(p[0] - 1, p[1] + 1, c, 2);                                 // pin ring
                // Shadows darken whatever colour g.Get reads at those pixels, so they follow the
                // gene-mixed body colour.
                g.Tint(p[0], p[1] + 3, Dark(g.Get(p[0], p[1] + 3), 0.3f));    // body shadow
                g.Tint(p[0] + 1, p[1] + 4, Dark(g.Get(p[0] + 1, p[1] + 4), 0.3f));
            }
        }
        /// <summary>
        /// Hangs min(4, n+1) cans from points returned by Hang. Each can is a 3x4 box mixing red
        /// with its gene's colour, and each gets a glyph and a lid shadow after shading.
        /// </summary>
        private static void FJerryCans(Kit k)
        {
            var g = k.Cv;
            int n = k.N, rows = Math.Min(4, n + 1);
            int span = rows * 2 + 1;
            var pts = Hang(g, -span, 1, span, 1, 1.0f, rows, Leather, 0.6f);   // crude strap lashings
            foreach (var p in pts)                                         // the cans, lazily lashed
                g.Box(p[0] - 1, p[1] + 1, 3, 4, Mix(Red, SC(k[n - 1 - p[2]]), 0.5f));
            g.Shade();
            foreach (var p in pts)
            {
                var gn = k[n - 1 - p[2]];
                Glyph(g, p[0] - 1, p[1] + 2, gn, Dark(Mix(Red, SC(gn), 0.5f), 0.35f), 0, 2);
                g.Tint(p[0], p[1] + 1, Dark(Red, 0.5f));                     // lid shadow
            }
        }
    }
}
