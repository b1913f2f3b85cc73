/*
 * Draws small pixel-art parts from a Kit: strung or racked ammo (shards, teeth, seeds, beads,
 * pearls, nails, darts, bandolier) and underbarrel or neck attachments (claw, pods, bipod, jaw,
 * vine, spring, glove, foregrip, barrel necks). Each routine sizes its part from k.N with Math.Min
 * so the drawing stays within a fixed range, then writes base cells to k.Cv. Most routines call
 * cv.Shade() between the base shape and a second pass of accent cells, glyphs and tints. That
 * order is shared throughout, so anything meant to come after shading must be drawn after that
 * call. TLn, the bounded tinted-line helper, serves only FNeck's struts.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        // --- Shards ----------------------------------------------------------------
        private static void FShards(Kit k)
        {
            var cv = k.Cv;
            // up is capped at 6 and R = -up centres the row; n = 1 gives up = 3 and R = -3.
            int n = k.N, up = Math.Min(6, n + 2), R = -up;
            // Base bar runs from R to R + 2*up inclusive, so up = 3 spans x = -3..3, seven cells.
            for (int x = R; x < R + up * 2 + 1; x++) cv.P(x, 1, IceL);
            for (int i = 0; i < up; i++)
            {
                // Colours count down from k[n - 1], so the first shard takes the last entry.
                uint m = Mix(IceL, SC(k[n - 1 - i]), 0.4f);
                // Shards sit two columns apart starting one cell in from R; up = 3 puts them at x
                // = -2, 0, 2.
                int cx = R + 1 + 2 * i;
                // Height is 3, 4 or 5 and is derived from i and the seed, so the same seed gives
                // the same silhouette on every redraw.
                int h = 3 + (int)(Hash(i, 5, k.St.Seed) % 3);
                for (int j = 0; j < h; j++) cv.P(cx, 2 + j, m);
                cv.P(cx + 1, 2, m);
            }
            cv.Shade();
            for (int i = 0; i < up; i++)
            {
                int cx = R + 1 + 2 * i;
                // Must repeat the height formula of the first loop exactly, or the white tip would
                // float above or sink into its shard.
                int h = 3 + (int)(Hash(i, 5, k.St.Seed) % 3);
                cv.P(cx, 2 + h, White, 4);
            }
        }

        // --- Teeth necklace ----------------------------------------------------------
        private static void FTeeth(Kit k)
        {
            var cv = k.Cv;
            // span runs from 3 to 7, and W2 adds two cells of slack on each side of the string.
            int n = k.N, span = 3 + Math.Min(n, 4), W2 = span + 2;
            // Asks Hang for span*2 - 1 elements, so even and odd indices alternate along the cord.
            // Each element is read as {x, y, index}.
            var els = Hang(cv, -W2, 1, W2, 1, 1.5f, span * 2 - 1, Leather, 0.5f);
            foreach (var e in els)
            {
                // Even elements get a tooth of bone cells hanging below the cord, with a lighter
                // tip cell.
                if (e[2] % 2 == 0) { cv.P(e[0], e[1] + 1, Bone); cv.P(e[0] + 1, e[1] + 1, Bone); cv.P(e[0], e[1] + 2, Bone); cv.P(e[0], e[1] + 3, Light(Bone, 0.3f)); }
            }
            cv.Shade();
            // Odd elements become gems between the teeth, taking colour from k[e[2]/2]. With span
            // = 4, elements 1, 3 and 5 use k[0], k[1] and k[2].
            foreach (var e in els) if (e[2] % 2 == 1) { uint m = SC(k[e[2] / 2]); cv.P(e[0], e[1], m, 2); cv.P(e[0] + 1, e[1], Dark(m, 0.3f), 2); }
        }

        // --- Seeds -------------------------------------------------------------------
        private static void FSeeds(Kit k)
        {
            var cv = k.Cv;
            int n = k.N, span = 3 + Math.Min(n, 4), W2 = span + 2;
            // Only span elements here, one seed per element with no alternation.
            var els = Hang(cv, -W2, 1, W2, 1, 1.6f, span, 0xFF3A8A3Au, 0.5f);
            // Every seed mixes the toxic base with its own k[e[2]] colour.
            foreach (var e in els) cv.Disc(e[0] + 0.5f, e[1] + 1.5f, 1.05f, Mix(Toxic, SC(k[e[2]]), 0.55f));
            cv.Shade();
            // Only even-indexed seeds get the sprout cell above and to the right, after shading.
            foreach (var e in els) if (e[2] % 2 == 0) cv.P(e[0] + 1, e[1] - 1, 0xFF6AC85Au, 2);
        }

        // --- Beads -------------------------------------------------------------------
        private static void FBeads(Kit k)
        {
            var cv = k.Cv;
            // Starts one step longer than the teeth string, giving span 4 to 8.
            int n = k.N, span = 4 + Math.Min(n, 4), W2 = span + 2;
            var els = Hang(cv, -W2, 1, W2, 1, 1.8f, span, GoldD, 0.4f);
            foreach (var e in els) cv.Disc(e[0] + 0.5f, e[1] + 0.5f, 1.05f, SC(k[e[2]]));
            cv.Shade();
            // The pendant hangs from the middle element; integer division picks the right-hand one
            // of the two middles when the count is even.
            var mid = els[els.Count / 2];
            cv.P(mid[0], mid[1] + 2, Gold, 2);
            // The lead glyph sits one cell left of the pendant's gold link and one row below it.
            Glyph(cv, mid[0] - 1, mid[1] + 3, k.Lead, Light(SC(k.Lead), 0.2f), Gold);
        }

        // --- Pearls ------------------------------------------------------------------
        private static void FPearls(Kit k)
        {
            var cv = k.Cv;
            int n = k.N, span = 5 + Math.Min(n, 4), W2 = span + 1;
            var els = Hang(cv, -W2, 1, W2, 1, 1.6f, span, Gold, 0.4f);
            // Pearls alternate, with white on even indices and a k[e[2]/2] colour on odd ones.
            foreach (var e in els) cv.Disc(e[0] + 0.5f, e[1] + 0.5f, 1.0f, e[2] % 2 == 0 ? White : SC(k[e[2] / 2]));
            cv.Shade();
            var mid = els[els.Count / 2];
            cv.P(mid[0], mid[1] + 2, Gold, 2);
            // Three lead-coloured cells under the gold link form a small drop: base, highlight to
            // the right, darker bottom.
            cv.P(mid[0], mid[1] + 3, SC(k.Lead), 2);
            cv.P(mid[0] + 1, mid[1] + 3, Light(SC(k.Lead), 0.3f), 2);
            cv.P(mid[0], mid[1] + 4, Dark(SC(k.Lead), 0.2f), 2);
        }

        // --- Nails -------------------------------------------------------------------
        private static void FNails(Kit k)
        {
            var cv = k.Cv;
            // up runs from 5 to 8 nails, and R = -up starts the rack to the left of the origin.
            int n = k.N, up = 4 + Math.Min(n, 4), R = -up;
            for (int i = 0; i < up; i++)
            {
                int x = R + i * 2;
                // Each shaft is four cells tall and drops one row every third nail (i/3), so the
                // rack slopes.
                for (int y = 2; y <= 5; y++) cv.P(x, y + i / 3, Steel);
            }
            // The tan strap drops one row per six columns. This matches the shafts, which drop one
            // row per three nails spaced two apart; for example x - R = 6 gives y = 4, the same
            // shift as nail i = 3.
            for (int x = R - 1; x < R + up * 2; x++) cv.P(x, 3 + (x - R) / 6, Tan);
            cv.Shade();
            for (int i = 0; i < up; i++)
            {
                int x = R + i * 2;
                // Heads follow the same i/3 drop, so each stays on top of its shaft. Colours come
                // from k[i] in forward order, unlike the shards.
                uint m = Mix(Steel, SC(k[i]), 0.6f);
                cv.P(x, 1 + i / 3, m, 2); cv.P(x + 1, 1 + i / 3, Dark(m, 0.2f), 2);
            }
        }

        // --- Darts -------------------------------------------------------------------
        private static void FDarts(Kit k)
        {
            var cv = k.Cv;
            // Darts are three columns apart, so R = -up*3/2 centres them. For up = 3, C#
            // truncation gives R = -4 and darts at -4, -1 and 2.
            int n = k.N, up = Math.Min(6, n + 2), R = -up * 3 / 2;
            // The rail starts one cell left of the first dart and is up*3 + 1 wide, so it covers
            // every dart's two columns.
            cv.Box(R - 1, 1, up * 3 + 1, 1, 0xFFD8D8E0u);
            // Each dart is a 2x4 body in its k[n - 1 - i] colour with an orange fletch row at y =
            // 6.
            for (int i = 0; i < up; i++) { int x = R + i * 3; cv.Box(x, 2, 2, 4, Light(SC(k[n - 1 - i]), 0.1f)); cv.Box(x, 6, 2, 1, 0xFFFF7A1Au); }
            cv.Shade();
            for (int i = 0; i < up; i++) { int x = R + i * 3; cv.Tint(x, 3, White, 2); }
        }

        // --- Bandolier: a sling with ammo on it --------------------------------------
        private static void FBandolier(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            // GunH is clamped to 6..14 before scaling, so the sling's half-length stays between
            // about 2.5 and 5.9 cells.
            float gh = Clamp(k.St.GunH, 6, 14);
            float half = gh * 0.42f;
            var pts = Line(-half * 0.8f, -half, half * 0.9f, half);
            // Short guns (GunH 8 or less) get the thinner 0.9 stroke.
            Stroke(cv, pts, k.St.GunH <= 8 ? 0.9f : 1.4f, Leather);
            // The brass buckle sits at the strap's upper end, where the line finishes at
            // (0.9*half, half).
            cv.Box((int)(half * 0.9f) - 1, (int)half - 1, 2, 2, Brass);
            cv.Shade();
            // Short guns carry at most 3 rounds and others at most 5, further limited by n + 2.
            int slots = Math.Min(k.St.GunH <= 8 ? 3 : 5, n + 2);
            for (int i = 0; i < slots; i++)
            {
                // Rounds are placed at the centres of equal segments along the strap. With slots =
                // 3 and 11 points they land on indices 1, 5 and 8.
                var p = pts[(int)(((i + 0.5f) / slots) * (pts.Length - 1))];
                // Math.Floor rather than a cast, so negative coordinates round down instead of
                // toward zero.
                int x = (int)Math.Floor(p.X), y = (int)Math.Floor(p.Y);
                uint m = SC(k[n - 1 - i]);
                cv.P(x, y - 2, Light(m, 0.3f), 2); cv.P(x, y - 1, m, 2); cv.P(x, y, m, 2); cv.P(x, y + 1, Brass, 2);
            }
        }

        // --- Neck2 -------------------------------------------------------------------
        private static void FNeck2(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            // Scans leftward from x = 0 to x = -39 for the first column where k.Gun reports true
            // on row 2 or 3. The sleeve length L becomes that distance, or 20 if none is found.
            int L = 20; for (int d = 0; d > -40; d--) { if (k.Gun(d, 2) || k.Gun(d, 3)) { L = -d; break; } }
            L = Clamp(L, 4, 26);
            uint sleeve = 0xFF3A2418u;
            uint M = k.Body;
            uint accColor = k.St.Accent != 0 ? k.St.Accent : White;
            // The sleeve covers rows 2 and 3 from two cells past -L up to x = 0.
            for (int x = -L - 2; x <= 0; x++) for (int y = 2; y <= 3; y++) cv.P(x, y, sleeve);
            // n2 is the neck width in columns, 5 to 8 when n is at least 1.
            int n2 = 5 + Math.Min(n - 1, 3);
            var top = new int[n2]; var bot = new int[n2];
            for (int i = 0; i < n2; i++)
            {
                float t = i / (float)(n2 - 1);
                // The top edge slopes from 1 to 3 and the bottom from 4 to 7 across the neck, so
                // it widens and drops.
                int u = 1 + (int)Math.Round(2 * t), v = 4 + (int)Math.Round(3 * t);
                // The last column is cut to two cells (u = v - 1) for a pointed end. For n2 = 5 it
                // becomes rows 6..7.
                if (i == n2 - 1) u = v - 1; top[i] = u; bot[i] = v;
                for (int y = u; y <= v; y++) cv.P(1 + i, y, M);
            }
            // Dangles are capped at n2/2. With bx = 2 + 2i, index bx - 1 stays at most n2 - 1, so
            // it never runs off the bot array.
            int up = Math.Min(n, n2 / 2);
            // Each dangle is two cells just below the neck's bottom edge, coloured from the last
            // up entries of k.G.
            for (int i = 0; i < up; i++) { int bx = 2 + 2 * i; cv.P(bx, bot[bx - 1] + 1, SC(k.G[n - up + i])); cv.P(bx, bot[bx - 1] + 2, SC(k.G[n - up + i])); }
            cv.Shade();
            // Light bands every third column from -L on both sleeve rows.
            for (int x = -L; x <= 0; x += 3) { cv.Tint(x, 2, 0xFFC8C0B0u, 2); cv.Tint(x, 3, 0xFFC8C0B0u, 2); }
            // Adding 3 before the second % keeps the remainder non-negative for negative x, so the
            // rim skips every third column consistently.
            for (int x = -L - 2; x <= 0; x++) if (((x % 3) + 3) % 3 != 0) cv.Tint(x, 2, 0xFFF0E8D0u, 2);
            for (int i = 0; i < n && i < 5; i++)
            {
                // Gene dots go leftward from x = -1 in steps of 3, at most five, and only while
                // inside the sleeve.
                int x0 = -1 - 3 * i;
                if (x0 > -L) cv.Tint(x0, 3, SC(k.G[i]), 2);
            }
            int mid = n2 / 2;
            // The glyph needs at least four rows at the middle column; narrower necks skip it.
            if (bot[mid] - top[mid] >= 3) Glyph(cv, mid, top[mid] + 1, k.Lead, accColor, 0);
        }

        // --- Claw --------------------------------------------------------------------
        private static void FClaw(Kit k)
        {
            var cv = k.Cv;
            int n = k.N; float cx = k.BulbCx, cy = k.BulbCy, r = k.BulbR;
            cv.Box(-2, 1, 5, 4, Iron);
            cv.P(0, 5, GMD); cv.P(0, 6, GMD);      // hanging post
            cv.Box(-1, 7, 3, 1, GMD);             // eyelet
            // One to three prong levels, each wider than the last.
            int prongs = 1 + Math.Min(n - 1, 2);
            var tips = new List<int[]>();          // { tipX, tipY, dir, lvl }
            for (int lvl = 0; lvl < prongs; lvl++)
            {
                // Each level's radius grows by 0.9 from just outside the bulb (r + 1.6).
                float rr = r + 1.6f + lvl * 0.9f;
                // Arcs start 0.35 rad off the vertical axis, and higher levels sweep 0.35 rad
                // further.
                double a0 = 0.35, a1 = 0.95 + 0.35 * lvl;
                for (int d = -1; d <= 1; d += 2)
                {
                    int tx = 0, ty = 0;
                    bool root = true;
                    for (int s = 0; s <= 24; s++)
                    {
                        // d = +1 and d = -1 mirror the same 25-sample sweep to either side of the
                        // vertical through the bulb centre.
                        double th = Math.PI / 2 - d * (a0 + (a1 - a0) * s / 24);
                        int px = (int)Math.Floor(cx + rr * Math.Cos(th));
                        int py = (int)Math.Floor(cy + rr * Math.Sin(th));
                        cv.P(px, py, Steel);
                        // Only the first sample of each arc is joined by a line to the mount
                        // corner at x = ±2, which ties the prong to the iron block.
                        if (root) { Ln(cv, d > 0 ? 2 : -2, 1, px, py, Steel); root = false; }
                        tx = px; ty = py;
                    }
                    // The last sample is kept as the tip, together with its side and level, for
                    // the post-shade pass.
                    tips.Add(new int[] { tx, ty, d, lvl });
                }
            }
            cv.Shade();
            foreach (var tip in tips)
            {
                // Tip colour depends only on level, counting back from k[n - 1], so both mirrored
                // tips of a level match.
                uint m = SC(k[n - 1 - tip[3]]);
                // The highlight steps one cell back toward the centre, and one row down when the
                // tip lies above cy.
                int px = tip[0] - tip[2]; int py = tip[1] + (tip[1] < cy ? 1 : 0);
                cv.P(px, py, Light(m, 0.3f), 4);
                cv.Tint(tip[0], tip[1], m, 2);
            }
            Glyph(cv, -1, 1, k.Lead, Light(SC(k.Lead), 0.35f), Dark(Iron, 0.3f), 4);
        }

        // --- Pods --------------------------------------------------------------------
        private static void FPods(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            // At most three pods; R centres a rail tw*7 - 1 wide, so tw = 3 gives R = -10 and a
            // rail from x = -10 to 9.
            int tw = Math.Min(3, n);
            int R = -(tw * 7 - 1) / 2;
            cv.P(0, 1, Iron); cv.P(0, 2, Iron);        // boom
            cv.Box(R, 3, tw * 7 - 1, 1, Iron);          // the rail
            uint ap = Mix(k.Body, Alu, 0.4f);
            for (int i = 0; i < tw; i++)
            {
                // Pods repeat every seven columns: a 6-wide body plus one spare column for the
                // nose.
                int x = R + i * 7;
                cv.Box(x, 4, 6, 3, ap);                  // the pod body
                cv.P(x + 6, 5, ap);                      // its nose
                cv.Box(x - 1, 4, 1, 3, GMD);             // its hangar
            }
            cv.Shade();
            for (int i = 0; i < tw; i++)
            {
                // Pods take the last tw entries of k.G, in order.
                var g = k.G[n - tw + i]; int x = R + i * 7;
                Glyph(cv, x + 2, 4, g, SC(g));
                cv.P(x - 2, 5, Light(SC(g), 0.4f), 4);
                cv.P(x - 3, 5, SC(g), 4);                // exhaust
            }
        }

        // --- Bipod -------------------------------------------------------------------
        private static void FBipod(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            // Legs are 5 to 8 rows long when n is at least 1.
            int legsLen = 5 + Math.Min(n - 1, 3);
            cv.Box(-2, 1, 5, 3, Iron);                  // pintle
            // Each leg runs from beside the pintle to a foot legsLen rows lower, moving outward by
            // legsLen/2.
            Ln(cv, -1, 3, -1 - legsLen / 2, 3 + legsLen, Steel);
            Ln(cv, 1, 3, 1 + legsLen / 2, 3 + legsLen, Steel);
            cv.Shade();
            Glyph(cv, -1, 1, k.Lead, SC(k.Lead));
            int fl = -1 - legsLen / 2, fr = 1 + legsLen / 2, fy = 3 + legsLen;
            // The left foot uses k.G[0] and the right foot k[1], both two cells wide and widening
            // outward.
            cv.P(fl - 1, fy, SC(k.G[0]), 2); cv.P(fl, fy, SC(k.G[0]), 2);
            cv.P(fr, fy, SC(k[1]), 2); cv.P(fr + 1, fy, SC(k[1]), 2);
            for (int i = 2; i < n && i < 5; i++)
            {
                // Entries 2 to 4 each mark one row on both legs, starting halfway down.
                int ty = 3 + legsLen / 2 + (i - 2);
                // (ty - 3)/2 follows the legs' slope of about one column per two rows. For legsLen
                // = 6, ty = 6 lands at x = -2 and 2.
                cv.Tint(-1 - (ty - 3) / 2, ty, SC(k.G[i]), 2);
                cv.Tint(1 + (ty - 3) / 2, ty, SC(k.G[i]), 2);
            }
        }

        // --- Jaw ---------------------------------------------------------------------
        private static void FJaw(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            bool bone = k.St.Theme == Theme.Bone;
            // jw is odd (7, 9, 11 or 13), and jl = -jw/2 centres the bar; jw = 7 spans x = -3..3.
            int jw = 7 + 2 * Math.Min(n - 1, 3), jl = -jw / 2;
            // The Bone theme tints from bone; other themes mix the body colour toward red.
            uint spring = bone ? Mix(Bone, k.Body, 0.2f) : Mix(k.Body, 0xFFB04A5Au, 0.45f);
            cv.Box(jl, 0, 2, 3, spring);                           // spring
            cv.Box(jl, 2, jw, 3, spring);                          // the jaw bar
            cv.Erase(jl + jw - 1, 4);                        // …with a gap to snap shut
            cv.Shade();
            // Teeth go on every other column from jl + 2. jw = 7 puts teeth at x = -1, 1 and 3,
            // coloured from k[0], k[1] and k[2].
            for (int i = 0, tx = jl + 2; tx < jl + jw; tx += 2, i++)
            {
                uint tooth = Mix(White, SC(k[i]), 0.35f);
                cv.P(tx, 1, tooth, 2);
                if (tx == jl + jw - 2 || tx == jl + 2) cv.P(tx, 0, tooth, 2);
            }
            // Non-bone jaws get a darker line along row 2, leaving the end columns untouched.
            if (!bone) for (int x = jl + 1; x < jl + jw - 1; x++) cv.Tint(x, 2, Dark(spring, 0.25f));
        }

        // --- Vine --------------------------------------------------------------------
        private static void FVine(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            // Stem length grows by two per step of n, from 5 up to 13.
            float len = 5 + 2 * Math.Min(n, 4);
            var c = Bez(0, 1, 3, len / 2, -1, len);
            Stroke(cv, c, 0.5f, 0xFF3A8A3Au);
            var buds = new List<int[]>();
            for (int i = 0; i < n && i < 5; i++)
            {
                // The bud fraction (i + 0.7)/(min(n,5) + 0.3) stays strictly between 0 and 1. For
                // n = 3 it gives about 0.21, 0.52 and 0.82 along the curve.
                var p = c[(int)(((i + 0.7f) / (Math.Min(n, 5) + 0.3f)) * (c.Length - 1))];
                // Even buds sit to the right (+1) and odd ones to the left (-2); the asymmetric
                // offset balances the disc centre's +0.5 shift.
                int side = (i % 2 == 0) ? 1 : -2;
                cv.Disc(p.X + side + 0.5f, p.Y + 0.5f, 1.1f, SC(k.G[i]));
                // leaf bead on the OPPOSITE side of the stem, so leaf and gem never
                // merge into one unreadable dot
                cv.P((int)p.X - side, (int)p.Y, 0xFF6AC85Au);
                // Records the floored bud position so the white highlight can be placed above it
                // after shading.
                buds.Add(new int[] { (int)Math.Floor(p.X) + side, (int)Math.Floor(p.Y) });
            }
            cv.Shade();
            foreach (var bd in buds) cv.P(bd[0], bd[1] - 1, White, 2);
        }

        // --- Spring ------------------------------------------------------------------
        private static void FSpring(Kit k)
        {
            var cv = k.Cv;
            // Two coils plus one per step of n, capped at six.
            int n = k.N, turns = 2 + Math.Min(n, 4);
            int x = 0, y = 1;
            for (int i = 0; i < turns; i++)
            {
                uint m = Mix(Steel, SC(k[i]), 0.55f);
                // Each coil zigzags right then back left across two columns. The origin then moves
                // one column right and two rows down, so the spring leans.
                Ln(cv, x, y, x + 2, y + 1, m, 2);
                Ln(cv, x + 2, y + 1, x, y + 2, m, 2);
                x++;
                y += 2;
            }
            // Three wood cells continue below the last coil, with the third shifted one column
            // right (i/2).
            for (int i = 0; i < 3; i++) cv.P(x + i / 2, y + i, Wood, 1);
            uint pad = Mix(0xFFB82A2Au, SC(k.Lead), 0.35f);
            // The pad and its darker base are placed relative to wherever the coil ended, so they
            // move with the coil count.
            cv.Box(x - 1, y + 3, 5, 2, pad, 1);
            cv.Box(x - 2, y + 5, 7, 1, Dark(pad, 0.2f), 1);
            cv.Shade();
        }

        // --- Glove -------------------------------------------------------------------
        private static void FGlove(Kit k)
        {
            var cv = k.Cv;
            // Two to five laces when n is at least 1.
            int n = k.N, laces = 2 + Math.Min(n - 1, 3);
            for (int i = 0; i < laces; i++)
            {
                uint m = Mix(Yellow, SC(k[i]), 0.4f);
                // Each lace is an X spanning columns i*3 to i*3 + 3, so neighbouring laces share
                // an edge column.
                Ln(cv, i * 3, 1, i * 3 + 3, 4, m, 1);
                Ln(cv, i * 3, 4, i * 3 + 3, 1, m, 1);
            }
            // The palm pattern starts two columns past the last lace's right edge.
            int px = laces * 3 + 2;
            uint palm = Mix(0xFFD8282Au, SC(k.Lead), 0.4f);
            cv.Stamp(px, 0, new string[] { ".####.", "######", "######", "#####.", ".####." }, "#", new uint[] { palm }, 1, false);
            // A white column just left of the palm, on rows 1 to 3.
            for (int y = 1; y <= 3; y++) cv.P(px - 1, y, White, 1);
            cv.Shade();
            Glyph(cv, px + 1, 1, k.Lead, White, 0u, 2);
        }

        // --- Foregrip ----------------------------------------------------------------
        private static void FForegrip(Kit k)
        {
            var cv = k.Cv;
            // Grip length is 5 to 7 rows when n is at least 1.
            int n = k.N, len = 5 + Math.Min(n - 1, 2);
            cv.Box(-2, 1, 5, 1, Iron, 1);
            uint grip = Mix(k.Shadow, Black, 0.3f);
            for (int y = 2; y < 2 + len; y++)
                for (int x = -1; x <= 1; x++) cv.P(x + (y - 2) / 4, y, grip, 1);
            // A side box at x = 3..6 appears only when n is 2 or more, together with its k.G[1]
            // cells at x = 7.
            if (n >= 2) cv.Box(3, 1, 4, 2, Iron, 1);
            cv.Shade();
            // Gene bands fall on every other row from y = 3, limited to len/2. len = 5 gives bands
            // at y = 3 and 5, and len = 7 adds y = 7.
            for (int i = 0; i < n && i < len / 2; i++)
            {
                int y = 3 + 2 * i;
                // Uses the same slant offset as the grip, so each band lines up with the shifted
                // rows.
                for (int x = -1; x <= 1; x++) cv.Tint(x + (y - 2) / 4, y, SC(k.G[i]), 2);
            }
            if (n >= 2)
            {
                cv.P(7, 1, Light(SC(k.G[1]), 0.4f), 4);
                cv.P(7, 2, SC(k.G[1]), 4);
            }
        }

        // Tinted line between two cells, at most 400 steps.
        private static void TLn(Cv cv, int x0, int y0, int x1, int y1, uint c)
        {
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            // dy is kept negative so one error term err = dx + dy can decide both axes.
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int err = dx + dy;
            // The 400-step cap bounds the loop. The endpoint is tinted before the break, so it is
            // included. (0,0) to (3,1) tints (0,0), (1,0), (2,1) and (3,1).
            for (int step = 0; step < 400; step++)
            {
                cv.Tint(x0, y0, c, 2);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        // --- Neck: the barrel, shaped by the lead gene ------------------------------
        private static void FNeck(Kit k)
        {
            var cv = k.Cv;
            int n = k.N;
            uint sleeve = 0xFF3A2418u, band = 0xFFC8C0B0u, rim = 0xFFF0E8D0u;
            uint body = k.Body;
            uint accColor = k.St.Accent != 0 ? k.St.Accent : White;
            string id = k.Lead.Id;
            // mirror_chamber swaps the body colour to chrome for every later use.
            if (id == "mirror_chamber") body = Chrome;
            // Sleeve length is 1 + 3*(n - 1) capped at 10: n = 1 gives 1, n = 2 gives 4, n = 4
            // gives 10.
            int L = Math.Min(1 + 3 * (n - 1), 10);
            // Barrel length is 8 to 14 columns, drawn at x = L + s.
            int len = 8 + Math.Min(n - 1, 3) * 2;
            for (int x = -2; x < L; x++) for (int y = -1; y <= 1; y++) cv.P(x, y, sleeve, 1);
            var top = new int[len]; var bot = new int[len];
            for (int s = 0; s < len; s++)
            {
                float t = s / (float)(len - 1);
                int u, v;
                switch (id)
                {
                    case "big_bore":
                    case "big_iron":
                    {
                        // flare = round(1 + 4t²) grows from 1 to 5, so the bore widens toward the
                        // muzzle.
                        int flare = (int)Math.Round(1f + 4f * t * t);
                        u = -1 - flare; v = 1 + flare;
                        // The final column pulls in two rows on each side to form a lip; rows
                        // -6..6 become -4..4.
                        if (s == len - 1) { u += 2; v -= 2; }
                        break;
                    }
                    case "drill_bit":
                    {
                        // Thickness peaks at 3 rows each side at t = 0.35 and falls to 0 at t = 1,
                        // giving a point. It is 1 at t = 0.
                        int half = Math.Max(0, (int)Math.Round(3f * (1f - Math.Abs(t - 0.35f) / 0.65f)));
                        u = -half; v = half;
                        break;
                    }
                    case "serpent_barrel":
                    case "rifled_barrel":
                        u = -1; v = 1;
                        break;
                    case "boomerang_barrel":
                        // Both edges move down along the barrel, the top faster, so it curves. At
                        // t = 1 they meet at 3 and 5, and the last column then becomes rows 4..5.
                        u = -2 + (int)Math.Round(5f * t * t);
                        v = 2 + (int)Math.Round(3f * t);
                        if (s == len - 1) u = v - 1;
                        break;
                    case "mirror_chamber":
                    {
                        // Bulges from radius 2 to 4 mid-barrel and back, then closes to a 3-row
                        // neck on the last column.
                        int r = (int)Math.Round(2.0 + 2.0 * Math.Sin(Math.PI * t));
                        u = -r; v = r;
                        if (s == len - 1) { u = -1; v = 1; }
                        break;
                    }
                    case "tri_barrel":
                        u = -3; v = 3;
                        break;
                    default:
                        // The default top edge rises by 3 and the bottom rises by round(5t²), with
                        // v clamped to at least u. The last column becomes two rows, -5..-4, so
                        // the tip points up.
                        u = -2 - (int)Math.Round(3f * t);
                        v = 2 - (int)Math.Round(5f * t * t);
                        if (v < u) v = u;
                        if (s == len - 1) v = u + 1;
                        if (id == "leech_barrel")
                        {
                            // leech_barrel overrides after the tip rule with a symmetric flare
                            // from -2..2 to -4..4, so its last column is not narrowed.
                            u = -2 - (int)Math.Round(2f * t);
                            v = 2 + (int)Math.Round(2f * t);
                        }
                        break;
                }
                // top and bot keep the full outline even for tri_barrel, whose split columns below
                // draw only three rows.
                top[s] = u; bot[s] = v;
                // Past t = 0.45 the tri barrel draws only rows -3, 0 and 3, except one full ring
                // at column (int)(len*0.45) + 1. For len = 8 the split starts at column 5. For len
                // = 14, column 6 is already split and column 7 is the ring.
                if (id == "tri_barrel" && t > 0.45f)
                {
                    if (s == (int)(len * 0.45f) + 1)
                    {
                        for (int y = -3; y <= 3; y++) cv.P(L + s, y, body, 1);
                    }
                    else
                    {
                        foreach (int y in new int[] { -3, 0, 3 }) cv.P(L + s, y, body, 1);
                    }
                }
                else
                {
                    for (int y = u; y <= v; y++) cv.P(L + s, y, body, 1);
                }
            }
            // mouth is the first column beyond the barrel, where the muzzle pieces go.
            int mouth = L + len;
            if (id == "rifled_barrel") cv.Disc(mouth + 0.5f, -1.5f, 2.6f, body, 1);
            if (id == "serpent_barrel")
            {
                cv.Box(mouth - 1, -3, 4, 4, 0xFF4F8A45u, 1);
                cv.P(mouth + 3, -2, 0xFF4F8A45u, 1);
            }
            int studs = Math.Min(n, 4);
            for (int i = 0; i < studs; i++)
            {
                int x = L + 1 + i * 2;
                // Stops once a stud column would fall past the barrel arrays.
                if (x - L >= len) break;
                // Studs take the last studs entries of k.G, each two cells above the top edge and
                // two below the bottom.
                uint m = SC(k.G[n - studs + i]);
                cv.P(x, top[x - L] - 1, m, 1);
                cv.P(x, top[x - L] - 2, m, 1);
                cv.P(x, bot[x - L] + 1, m, 1);
                cv.P(x, bot[x - L] + 2, m, 1);
            }
            cv.Shade();
            for (int s = 1; s < len - 1; s++)
            {
                // The accent stripe sits just inside the top edge, only on interior columns at
                // least five rows tall.
                if (bot[s] - top[s] >= 4) cv.Tint(L + s, top[s] + 1, accColor, 2);
            }
            if (id == "big_iron" || id == "big_bore")
            {
                // Chrome ring on the second-to-last column, across its full height.
                for (int y = top[len - 2]; y <= bot[len - 2]; y++) cv.Tint(mouth - 2, y, Chrome, 2);
            }
            if (id == "drill_bit")
            {
                for (int s = 0; s < len; s++)
                    for (int y = top[s]; y <= bot[s]; y++)
                        if (((s - y) % 3 + 3) % 3 == 0) cv.Tint(L + s, y, Dark(body, 0.4f), 2);
            }
            if (id == "leech_barrel")
            {
                // The last four columns get a dark maw on rows -1..1 with white teeth alternating
                // by column parity.
                for (int s = len - 4; s < len; s++)
                {
                    cv.Tint(L + s, 0, 0xFF3A0610u, 2);
                    cv.Tint(L + s, -1, (s & 1) == 0 ? White : 0xFF3A0610u, 2);
                    cv.Tint(L + s, 1, (s & 1) == 1 ? White : 0xFF3A0610u, 2);
                }
            }
            if (id == "frostfire_barrel")
            {
                for (int s = 0; s < len; s++)
                {
                    // Ice runs along the top edge and fire along the bottom, with ice drips on
                    // even columns and fire sparks on every third column.
                    cv.Tint(L + s, top[s], IceL, 2);
                    if (s % 2 == 0) cv.P(L + s, top[s] - 1, IceL, 2);
                    cv.Tint(L + s, bot[s], Fire, 2);
                    if (s % 3 == 1) cv.P(L + s, bot[s] + 1, FireY, 4);
                }
            }
            if (id == "rifled_barrel")
            {
                // Four dark cells around the muzzle disc suggest rifling.
                cv.P(mouth, -2, Dark(body, 0.5f), 2);
                cv.P(mouth + 1, -2, Dark(body, 0.5f), 2);
                cv.P(mouth + 1, -1, Dark(body, 0.5f), 2);
                cv.P(mouth - 1, -1, Dark(body, 0.5f), 2);
            }
            if (id == "serpent_barrel")
            {
                // One yellow eye on the head and a forked red tongue past the mouth.
                cv.P(mouth + 1, -2, Yellow, 2);
                cv.P(mouth + 4, -1, Red, 4);
                cv.P(mouth + 5, -2, Red, 4);
                cv.P(mouth + 5, 0, Red, 4);
            }
            if (id == "mirror_chamber")
            {
                // White glints on every third column of the top edge.
                for (int s = 0; s < len; s += 3) cv.Tint(L + s, top[s], White, 2);
            }
            // Bands every third column from x = 0 within the sleeve.
            for (int x = 0; x < L; x += 3)
                for (int y = -1; y <= 1; y++) cv.Tint(x, y, band, 2);
            for (int x = -2; x < L; x++)
            {
                // A zero test on x % 3 works for negative x too, so the rim rows skip the same
                // columns as the bands.
                if (x % 3 != 0)
                {
                    cv.Tint(x, -1, rim, 2);
                    cv.Tint(x, 1, rim, 2);
                }
            }
            for (int i = 0; i < n; i++)
            {
                // Gene dots sit at x = 1 + 3i, between the bands, and only inside the sleeve.
                int x = 1 + 3 * i;
                if (x < L) cv.Tint(x, 0, SC(k.G[i]), 2);
            }
            for (int i = 0; i < studs; i++)
            {
                int x = L + 1 + i * 2;
                if (x - L >= len) break;
                // Rim-coloured struts run from the sleeve's end to just inside each stud's column.
                TLn(cv, L, -1, x, top[x - L] + 1, rim);
                TLn(cv, L, 1, x, bot[x - L] - 1, rim);
            }
            int widest = 0;
            for (int s = 0; s < len; s++)
            {
                // The strict > keeps the earliest column when several are equally wide.
                if (bot[s] - top[s] > bot[widest] - top[widest]) widest = s;
            }
            // The glyph needs at least five rows at the widest column. Its x is clamped so it
            // starts no later than column len - 4, and tri_barrel never gets one.
            if (bot[widest] - top[widest] >= 4 && id != "tri_barrel")
                Glyph(cv, L + Math.Min(widest, len - 3) - 1, (top[widest] + bot[widest]) / 2 - 1, k.Lead, accColor, 0u, 2);
        }
    }
}
