using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        // A forged bore opening: an outer scale ring, rotating tooth annuli, and a calibrated
        // aperture. The aperture centre is engineering data; its rim is a render detail.
        private static void FRings(Kit k)
        {
            Cv b = k.Cv;
            // At most the three newest genes get rings.
            int layers = Math.Min(k.N, 3); float cx = k.BulbCx, cy = k.BulbCy, R = k.BulbR;
            Func<int, int, bool> gun = (x, y) =>
            {
                // Pixel centres inside the disc of radius R + 0.5, or on the gun, count as
                // occluders for rear arcs.
                float dx = x + 0.5f - cx, dy = y + 0.5f - cy; return dx * dx + dy * dy <= (R + 0.5f) * (R + 0.5f) || k.Gun(x, y);
            };
            // base optic bed: a rim ring around the focusing disc, lit from below, shaded on top
            uint hot = Light(SC(k.G[k.N - layers]), .55f);
            Ring(b, cx, cy, R + 1.2f, R + 1.2f, 0, (x, y, a) =>
                k.Gun(x, y) ? 0 : Math.Sin(a) < -.2 ? hot : Math.Sin(a) > .55 ? Dark(hot, .35f) : 0, 4);

            // each of the newest genes renders as a tilted ring around the optic; the lead gene's
            // id shapes its ring (gaps, waves, doubled or tripled bands, rifling, sparkles)
            List<int[]> anchors = new List<int[]>();
            // Cosine and sine of a -0.14 rad tilt, applied as a rotation to every ring, anchor and
            // older-gene point. The spiral crescent does not use this tilt.
            double ct = Math.Cos(-.14f), st = Math.Sin(-.14f);
            for (int l = 0; l < layers; l++)
            {
                Gene g = k.G[k.N - layers + l];
                uint col = SC(g); string id = g.Id;
                // Rings step out 2.6 px per layer: R + 3, R + 5.6, R + 8.2.
                float radius = R + 3f + 2.6f * l;
                // The minor semi-axis, which squashes the ring into a tilted ellipse, and never
                // less than 1.4. Radius 10 on layer 0 gives 10 * 0.27 = 2.7.
                float thick = Math.Max(1.4f, radius * (.27f - .035f * l));
                // About three samples per pixel of circumference plus 16, so small rings stay
                // closed. With radius 10 this gives (int)188.5 + 16 = 204 samples.
                int n = (int)(Math.PI * 2 * radius * 3) + 16;
                bool wide = id == "big_bore" || id == "big_iron";
                HashSet<long> seen = new HashSet<long>();
                for (int i = 0; i < n; i++)
                {
                    double w = Math.PI * 2 * i / n;
                    if (id == "boomerang_barrel" && Math.Abs(Math.Sin(w)) < .35) continue;
                    double off = thick + (id == "serpent_barrel" ? Math.Sin(w * 6) * .9 : 0);
                    for (int t = 0; t < ((wide ? 2 : 1) + (id == "tri_barrel" ? 2 : 0)); t++)
                    {
                        double rr = radius + (id == "tri_barrel" ? t * 1.0 : 0);
                        double off2 = off + (wide ? t * .8 : 0) + (id == "tri_barrel" ? t * .6 : 0);
                        double px = rr * Math.Cos(w), py = off2 * Math.Sin(w);
                        int x = (int)Math.Floor(cx + px * ct - py * st);
                        int y = (int)Math.Floor(cy + px * st + py * ct);
                        // Each ring claims a pixel for its first sample only, before the hidden,
                        // rifled and tri_barrel skips. A pixel dropped once stays empty for that
                        // ring even if a later sample lands there on the front face.
                        if (!seen.Add(((long)x << 32) ^ (uint)y)) continue;
                        bool rear = Math.Sin(w) < 0;        // the face turned away from the camera
                        if (rear && gun(x, y)) continue;    // the grip hides what is behind it
                        // Double modulo keeps the result in 0..3 for negative coordinates, so
                        // every fourth diagonal pixel is cut on both sides of the origin.
                        if (id == "rifled_barrel" && ((x + y * 2) % 4 + 4) % 4 == 0) continue;
                        // sh runs from 0 at w = 0 (the +x side, darkest) to 1 at w = π (lightest).
                        float sh = (float)(.5 - .5 * Math.Cos(w));
                        uint c = Mix(Dark(col, .3f), Light(col, .45f), sh);
                        if (id == "frostfire_barrel") c = Math.Cos(w) > 0 ? Mix(Fire, FireY, sh) : Mix(Purple, IceL, sh);
                        if (id == "mirror_chamber" && (Hash(x, y, 5) % 6) == 0) c = White; // hall of mirrors
                        // tri_barrel runs three passes but paints only t = 0 and t = 2, at radius
                        // and radius + 2. The middle pass still claims its pixels through the seen
                        // set.
                        if (id == "tri_barrel" && t == 1) continue;
                        b.P(x, y, c, 2);
                        if (id == "drill_bit" && i % 7 == 0) // two neighbouring arms interlock into one helix
                        {
                            // Step one pixel outward into the sample's own quadrant.
                            int dxh = Math.Cos(w) >= 0 ? 1 : -1, dyh = Math.Sin(w) >= 0 ? 1 : -1;
                            if (!rear || !gun(x + dxh, y + dyh)) b.P(x + dxh, y + dyh, Light(col, .3f), 2);
                        }
                        if (id == "leech_barrel" && !rear && Math.Sin(w) > .6 && (x & 1) == 0)
                        { b.P(x, y + 1, Blood, 2); if ((x & 3) == 0) b.P(x, y + 2, Crimson, 2); } // a living forge
                    }
                }
                // every ring gets a glyph anchor, spread around the front arc by its layer
                double sl = Math.PI * (.22 + .56 * (layers == 1 ? .5 : (double)l / (layers - 1)));
                // Same tilted-ellipse mapping as the ring pixels. The angle spans 0.22π to 0.78π,
                // which is the front half, and a single layer sits at 0.5π.
                int lx = (int)Math.Floor(cx + radius * Math.Cos(sl) * ct - thick * Math.Sin(sl) * st);
                int ly = (int)Math.Floor(cy + radius * Math.Cos(sl) * st + thick * Math.Sin(sl) * ct);
                anchors.Add(new int[] { lx, ly, k.N - layers + l });
            }
            // older genes get glyph anchors on the outermost ring, alternating sides
            float outerR = R + 3f + 2.6f * (layers - 1);
            // These must match the radius and thickness formulas of the last layer above, or the
            // older-gene anchors fall off the outer ring.
            float outerT = Math.Max(1.4f, outerR * (.27f - .035f * (layers - 1)));
            for (int l = 0; l < k.N - layers && l < 4; l++)
            {
                // Even l sits right at (0.08 + 0.18 l)π; odd l is mirrored to π minus that. Every
                // angle keeps sin > 0, so all anchors stay on the front face: 0.08π, 0.74π, 0.44π,
                // 0.38π.
                double sl = Math.PI * (.08 + .18 * l) * (l % 2 == 0 ? 1 : -1) + (l % 2 == 0 ? 0 : Math.PI);
                int x = (int)Math.Floor(cx + outerR * Math.Cos(sl) * ct - outerT * Math.Sin(sl) * st);
                int y = (int)Math.Floor(cy + outerR * Math.Cos(sl) * st + outerT * Math.Sin(sl) * ct);
                // The fourth entry is the gene index, counting back from the newest older gene.
                anchors.Add(new int[] { x, y, k.N - layers - 1 - l });
            }
            // a sparkled crescent spirals in from the outer ring to the opening
            if (k.N >= 3)
            {
                uint mg = Light(SC(k.New), .4f);      // the newest gene's glow
                float rOuter = R + 3f + 2.6f * (layers - 1);
                for (int i = 0; i < 70; i++)
                {
                    float t = i / 69f;
                    float rr = rOuter + (R - rOuter) * t;
                    double ang = .8 + 5.0 * t;
                    int x = (int)Math.Floor(cx + rr * Math.Cos(ang));
                    // The vertical radius is squashed to 0.32. Over 70 steps the spiral turns from
                    // 0.8 to 5.8 rad while shrinking from the outer ring to R.
                    int y = (int)Math.Floor(cy + rr * .32 * Math.Sin(ang));
                    if (Math.Sin(ang) < 0 && gun(x, y)) continue;
                    if (i % 2 == 0) b.P(x, y, mg, 4);            // every other step: a sparkled crescent
                }
            }
            // Glyphs are drawn last so rings and crescent never cover them. The -1 offset centres
            // the 3x3 glyph on its anchor.
            foreach (int[] o in anchors) { Gene og = k.G[o[2]]; Glyph(b, o[0] - 1, o[1] - 1, og, Light(SC(og), .35f), Dark(SC(og), .55f), 2); }
        }

        private static void FEmitter(Kit k)
        {
            Cv c = k.Cv; int n = k.N; Style s = k.St;
            // Four px per extra gene, held between 5 and the width-derived cap. For example, n = 3
            // gives 13.
            int len = Clamp(5 + 4 * (n - 1), 5, Fit(s.GunW, .75f, 9, 17));
            // A FrontH of 6 gives half-height 2; an unknown front (≤ 0) gives 1.
            int hh = s.FrontH <= 0 ? 1 : Clamp((s.FrontH - 2) / 2, 1, 2);
            uint body = Mix(k.Body, GMD, .35f), acc = SC(k.New);
            for (int x = -1; x < len; x++) for (int y = -hh; y <= hh; y++) c.P(x, y, body, 1);
            // Humps sit every 4 px from x = 1. len 13 allows 4 humps, further capped at n.
            int nh = Math.Min(n, (len - 1) / 4 + 1);  // magazine hump count for big genomes
            int hump = (int)(Hash(s.Seed, 5, 13) % 3); // flat, pitched, or waisted carapace
            for (int t = 0; t < nh; t++)
            {
                int hx = 1 + t * 4; uint c3 = Mix(SC(k.G[n - nh + t]), body, .35f);
                // Waisted humps grow one row taller per hump.
                int up = hump == 2 ? 1 + t : 2;
                for (int u = 0; u < 3 && hx + u < len; u++)
                    for (int dy = -hh - up; dy <= hh + up; dy++)
                        if (hump != 1 || u == 1 || Math.Abs(dy) != hh + up)
                            if (hump != 2 || u != 2 || Math.Abs(dy) > hh + 1) c.P(hx + u, dy, c3, 1);
            }

            // the lead gene shapes the muzzle end
            string lid = k.Lead.Id;
            int by = -hh - 1, ty = hh + 1;
            if (lid == "drill_bit")
                for (int x = 0; x < 5; x++)
                {
                    int half = Math.Max(0, hh - x / 2);
                    // A wedge whose half-width shrinks every two columns, so hh = 2 gives 2, 2, 1,
                    // 1, 0.
                    for (int y = -half; y <= half; y++) c.P(len + x, y, Steel, 1);
                }
            else if (lid == "big_iron" || lid == "big_bore" || lid == "mirror_chamber")
            {
                for (int x = by - 2; x <= ty + 2; x++)
                {
                    // Parabolic bell: the rim curves back by x² / 6, so row ±5 sits 4 px further
                    // out.
                    int cup = (int)Math.Round(x * x / 6f);
                    c.P(len + cup, x, lid == "mirror_chamber" ? Chrome : Light(body, .2f), 1);
                    c.P(len + cup + 1, x, Dark(body, .1f), 1);
                }
            }
            else if (lid == "leech_barrel" || lid == "boomerang_barrel")
            {
                c.P(len, by, body, 1); c.P(len + 1, by - 1, body, 1); c.P(len + 2, by - 1, body, 1); c.P(len + 3, by, body, 1);
                c.P(len + 3, by + 1, lid == "leech_barrel" ? Blood : body, 1);
                c.P(len, ty, body, 1); c.P(len + 1, ty + 1, body, 1); c.P(len + 2, ty + 1, body, 1); c.P(len + 3, ty, body, 1);
                c.P(len + 3, ty - 1, lid == "leech_barrel" ? Blood : body, 1);
            }
            else
            {
                c.P(len, by, body, 1); c.P(len + 1, by, body, 1); c.P(len + 2, by - 1, body, 1); c.P(len + 3, by - 1, body, 1);
                c.P(len, ty, body, 1); c.P(len + 1, ty, body, 1); c.P(len + 2, ty + 1, body, 1); c.P(len + 3, ty + 1, body, 1);
                if (lid == "tri_barrel") for (int i = 0; i < 4; i++) c.P(len + i, 0, body, 1);
            }
            if (lid == "frostfire_barrel")
            {
                c.P(len + 3, by - 1, IceL, 1); c.P(len + 4, by - 2, IceL, 1);
                c.P(len + 3, ty + 1, Fire, 1); c.P(len + 4, ty + 2, Fire, 1);
            }
            c.Shade();
            // glyphs on every hump that fits
            for (int t = 0; t < nh; t++)
            { int hx = 1 + t * 4; Gene g = k.G[n - nh + t]; if (hx + 2 < len) Glyph(c, hx, -1, g, Light(SC(g), .55f), Dark(SC(g), .45f), 4); }
            // the serpent's coiled body markings; a rifled bore's lands
            if (lid == "serpent_barrel" || lid == "rifled_barrel")
                for (int x = 0; x < len; x += 2) c.Tint(x, (x / 2) % 3 - 1, Dark(body, .5f), 2);
            // muzzle: a glowing bulb, or a drill tip spark
            if (lid != "drill_bit")
            {
                // The bulb sits one px further out past a bell rim.
                float mx = len + (lid == "big_iron" || lid == "big_bore" || lid == "mirror_chamber" ? 3.5f : 2.5f);
                c.Disc(mx, .5f, 1.5f, acc, 4);
                c.P((int)mx, 0, White, 4);
                c.P((int)mx + 2, -1, Light(acc, .4f), 4); c.P((int)mx + 3, 1, Light(acc, .4f), 4);
            }
            else { c.P(len + 5, 0, Light(acc, .3f), 4); c.P(len + 6, 0, acc, 4); }
        }

        // ---- the Kit builders ----------------------------------------------------------------

        // THE POD — bio-machine: segmented cocoon applicators + a film-stock rear
        private static void FPod(Kit k)
        {
            Cv c = k.Cv; int n = k.N; Style s = k.St;
            // n = 1 still gets 2 cocoons; n = 3 gives 3; n ≥ 5 gives 4.
            int segs = Clamp(1 + (n + 1) / 2, 2, 4);
            int len = Clamp(6 + 2 * (n - 1), 6, Fit(s.GunW, .5f, 7, 13));
            // 3 px per cocoon plus a top row: 4 cocoons make 13 rows, starting at -6.
            int slotH = segs * 3 + 1;                 // each cocoon is 2px tall with a 1px seam
            int by = -(slotH / 2);
            uint body = Mix(k.Body, 0xFF4A5A3A, .45f);
            c.Box(-5, by, len + 5, slotH, body, 1);
            c.P(len - 3, by - 1, Iron, 1); c.P(len - 3, by - 2, Iron, 1); c.P(len - 4, by - 2, Iron, 1); // applicator handle
            for (int i = 0; i < segs; i++)
            {
                int y = by + 1 + i * 3;
                uint c3 = SC(k[n - 1 - i]);
                c.P(len, y, c3, 1); c.P(len, y + 1, c3, 1);
                c.P(len + 1, y, Light(c3, .3f), 1); c.P(len + 1, y + 1, c3, 1);
            }
            c.Shade();
            for (int y = by; y < by + slotH; y++)   // film stock frames
                for (int x = -5; x <= -4; x++) c.Tint(x, y, (x + y & 2) == 0 ? Yellow : Black, 2);
            for (int i = 0; i < segs; i++) c.Tint(len - 1, by + 1 + i * 3, Black, 2);   // seams
            // glyphs riding on the back
            { int nh = Math.Min(n, Math.Max(1, (len + 1) / 4)); for (int t = 0; t < nh; t++) Glyph(c, -3 + 4 * t, by + (slotH - 3) / 2, k.G[n - nh + t], SC(k.G[n - nh + t]), Dark(body, .45f), 2); }
            c.Tint(-5, by, Light(body, .4f), 2); c.Tint(len - 1, by, Light(body, .4f), 2);
        }

        // THE NOZZLE — industrial: size-3 actuator ram on a block housing
        private static void FNozzle(Kit k)
        {
            Cv c = k.Cv; int n = k.N;
            int len = Clamp(6 + 3 * (n - 1), 6, Fit(k.St.GunW, .75f, 8, 17));
            uint body = Mix(Copper, k.Body, .3f);
            for (int x = -1; x < len; x++) for (int y = -1; y <= 0; y++) c.P(x, y, body, 1);          // strap housing
            int[] r = { 2, 2, 3 };
            // Columns span -r..r-1, so the ram is 4, 4, then 6 rows tall.
            for (int i = 0; i < 3; i++) for (int y = -r[i]; y <= r[i] - 1; y++) c.P(len + i, y, Mix(Iron, k.Body, .25f), 1); // the ram: steps up each line
            { int nr = Math.Min(n, Math.Max(1, (len - 1) / 3)); for (int t = 0; t < nr; t++) { int rx = 1 + 3 * t; for (int y = -3; y <= 2; y++) c.P(rx, y, Mix(SC(k.G[n - nr + t]), Iron, .45f), 1); } } // additional rams along the barrel
            c.P(len / 2, -2, Steel, 1); // actuator stem
            c.Shade();
            // Only empty cells below the housing are filled, after shading so vents stay unshaded.
            // -1 % 4 is -1 in C#, so x = -1 gets the red tone.
            for (int x = -1; x < len; x++) if (c.Get(x, 1) == 0) c.P(x, 1, x % 4 == 0 ? Brass : 0xFF7A1A1A, 2); // vent slots
            // Row -5 sits above the rams, whose tops are at -3.
            Glyph(c, len / 2 - 1, -5, k.Lead, SC(k.Lead), 0, 2);  // glyph jutting from the housing
            uint ember = Light(SC(k.New), .25f);
            c.P(len + 3, -1, ember, 4); c.P(len + 3, 0, ember, 4);
            c.P(len + 4, -1, FireY, 4); c.P(len + 4, 0, ember, 4); c.P(len + 5, -1, FireY, 4);
            c.P(len + 6, -2, Fire, 4); c.P(len + 5, 1, Fire, 4);
        }

        // THE CRYSTAL — mineral, ice or arcane: faceted shards in line
        private static void FCrystal(Kit k)
        {
            Cv c = k.Cv; int n = k.N; bool ice = k.St.Theme == Theme.Ice;
            uint cr = ice ? Ice : k.St.Accent != 0 ? k.St.Accent : Purple;
            uint hi = ice ? IceL : Light(cr, .5f), lo = Dark(cr, .35f);
            int len = Clamp(6 + 3 * (n - 1), 6, Fit(k.St.GunW, .75f, 8, 17));
            int[] hei = new int[len + 3];
            for (int x = -1; x < len + 3; x++)      // crystal cross-section tapering to a point
            {
                // Full half-width 2 up to len - 2, then len + 1 - x: 2, 1, 0 and 0 at the point.
                int hw = x < len - 1 ? 2 : Math.Max(0, len + 2 - x - 1);
                if (x >= 0) hei[x] = hw;
                for (int y = -hw; y <= hw; y++) c.P(x, y, cr, 1);
            }
            // facet shards at intervals carrying the genes
            var facets = new List<int[]>();
            for (int i = 0; i < n && i < 6; i++)
            {
                Gene g = k.G[n - Math.Min(n, 6) + i];
                // Facets are spread evenly over the first len - 2 columns, at least 1 px apart.
                int fx = 1 + i * Math.Max(1, (len - 2) / Math.Min(n, 6));
                // The first facet goes up (negative y), then sides alternate.
                int side = i % 2 == 1 ? 1 : -1;
                int extW = 3 + Math.Min(2, g.Rank);
                uint fc = Mix(hi, SC(g), .5f);
                for (int j = 0; j < extW; j++)  // 2px cross-span per tier: an extrusion, not a needle
            { c.P(fx + j, side * (2 + j), fc, 1); c.P(fx + j + 1, side * (2 + j), fc, 1); }
                // The colour is stored as int and cast back below; in the default unchecked
                // context both casts keep the bits.
                facets.Add(new int[] { fx + extW, side * (1 + extW), (int)fc });
            }
            c.Shade();
            for (int x = -1; x < len + 3; x++)      // lit top, shadowed bottom
                for (int y = -2; y <= 2; y++)
                    if (c.On(x, y) && (c.Flag(x, y) & 1) != 0)
                    { if (y < 0) c.Tint(x, y, hi, 1); else if (y > 0) c.Tint(x, y, lo, 1); }
            for (int x = 0; x < len + 2; x++) c.Tint(x, 0, Light(cr, .2f), 2); // center facet edge line
            foreach (var f in facets) c.P(f[0], f[1], Light((uint)f[2], .5f), 4);
            Glyph(c, 1, -1, k.Lead, Light(SC(k.Lead), .3f), 0, 2);
            if (Hash(1, 2, k.St.Seed) % 2 == 0) c.P(len - 2, -1, White, 4);  // specular glint
        }

        // THE BRANCH — a grown vine: a curved wooden spine with side vines alternating
        // above and below, each ending in a bud
        private static void FBranch(Kit k)
        {
            Cv c = k.Cv; int n = k.N;
            bool hive = k.St.Plan != null && k.St.Plan.FormOf("magazine") == "hive";
            int len = Clamp(7 + 3 * (n - 1), 7, Fit(k.St.GunW, .8f, 8, 18));
            Pt[] spine = Bez(-1, 0, len * .5f, 1.8f, len, -2);
            Stroke(c, spine, 1.5f, .6f, t => Hash((int)(t * 40), 0, k.St.Seed) % 3 != 0 ? Wood : WoodD, 1);
            var dots = new List<int[]>();
            for (int i = 0; i < n && i < 6; i++)
            {
                // Sample positions never reach either end of the spine. Six genes give t from 0.11
                // to 0.89.
                float t = (i + .7f) / (Math.Min(n, 6) + .4f);
                Pt u = spine[(int)(t * (spine.Length - 1))];
                int side = i % 2 != 0 ? 1 : -1;
                int vx = (int)u.X, vy = (int)u.Y + side;
                Ln(c, vx, vy, vx + 2, vy + side * 3, WoodD, 1);
                c.P(vx - 1, vy + side * 2, 0xFF4CA24A, 1); c.P(vx - 2, vy + side * 2, 0xFF3A8A3A, 1); // bud at each vine
                // Gene index, counting from the oldest of the last six.
                dots.Add(new int[] { vx + 2, vy + side * 4, n - Math.Min(n, 6) + i });
            }
            c.P(len, -3, 0xFF4CA24A, 1); c.P(len + 1, -3, 0xFF6AC85A, 1); c.P(len, -1, 0xFF3A8A3A, 1); // tip bud
            c.Shade();
            foreach (var d in dots) Glyph(c, d[0] - 1, d[1] - 1, k.G[d[2]], Light(SC(k.G[d[2]]), .15f), 0, 1);
            if (hive)  // a honey tank slung under the tip and a bee above it
            {
                c.P(len - 1, -1, Gold, 2); c.P(len - 1, 0, Gold, 2); c.P(len - 1, 1, 0xFFFFE070, 4);
                c.P(len + 2, -6, Yellow, 2); c.P(len + 3, -6, Black, 2); c.P(len + 2, -7, White, 4);
            }
        }

        // THE TENTACLE — wet weapon: two curved strokes; the length carries the veins
        private static void FTentacle(Kit k)
        {
            Cv c = k.Cv; int n = k.N;
            int len = Clamp(8 + 3 * (n - 1), 8, Fit(k.St.GunW, .85f, 9, 19));
            uint skin = Mix(k.Body, 0xFFB0607A, .45f), hi = Light(skin, .4f);
            // The second curve starts where the first ends, at (0.8 len, -1), so the tip curls
            // upward.
            Pt[] sp = Bez(-1, 0, len * .45f, 3.5f, len * .8f, -1), sp2 = Bez(len * .8f, -1, len + 2, -3.5f, len * .7f, -5);
            Stroke(c, sp, 2.1f, 1.1f, t => skin, 1);   // the body tapers toward the tip
            Stroke(c, sp2, 1.1f, .5f, t => skin, 1);
            c.Shade();
            for (int i = 0; i < n && i < 7; i++)   // each vein steps INWARD along the body length
            {
                float t = (i + .5f) / Math.Min(n, 7);
                Pt u = sp[(int)(t * (sp.Length - 1))];
                // Follows the stroke's taper from 2.1 to 1.1, so each vein sits on the lower edge:
                // 2 in the first half, 1 after.
                int yy = (int)Math.Round(2.1f + (1.1f - 2.1f) * t);
                int x = (int)Math.Floor(u.X), y = (int)Math.Floor(u.Y) + yy;
                // Unlike the other forms, veins take genes from the oldest one up.
                c.Tint(x, y, SC(k.G[i]), 2);
                c.Tint(x + 1, y, hi, 2); c.Tint(x - 1, y, hi, 2);
            }
            Glyph(c, 0, -1, k.Lead, Dark(Mix(skin, SC(k.Lead), .6f), .15f), 0, 2);
        }

        // THE VERTEBRAE — bone string + a skull at the front
        private static void FVertebrae(Kit k)
        {
            Cv c = k.Cv; int n = k.N;
            // Counts vertebrae, 3 to 7: n = 1 gives 3, and n ≥ 5 gives 7.
            int len = Clamp(2 + n, 3, 7);       // the vertebrae: 3px drums, 4px apart
            uint b = Mix(Bone, k.Body, .25f);
            for (int i = 0; i < len; i++)
            {
                int x = i * 4;
                c.Box(x, -1, 3, 3, b, 1);
                c.P(x + 1, -2, b, 1); c.P(x, -3, b, 1); c.P(x + 1, 2, b, 1);    // process nubs
            }
            // The skull starts one stride past the last drum. The 1 px gap before each stride gets
            // the seam pixel.
            int s0 = len * 4;
            c.Box(s0, -2, 4, 4, b, 1);
            c.P(s0 + 4, -1, b, 1); c.P(s0 + 4, 0, b, 1);                        // skull: the muzzle jaw tip
            c.P(s0, -3, b, 1); c.P(s0 - 1, -4, b, 1);
            c.Shade();
            for (int x = 0; x < len; x++)           // seam on every link
                c.P(x * 4 + 3, 0, 0xFF8A4A4A, 2);
            for (int t = 0; t < len; t++)           // a glyph on each vertebra (3 columns), cycling
            {
                Gene g = k[t];
                for (int gy = 0; gy < 3; gy++) for (int gx = 0; gx < 3; gx++) if (GlyphAt(g, gx, gy)) c.Tint(t * 4 + gx, gy - 1, Mix(b, SC(g), .6f), 2);
            }
            c.Tint(s0 + 1, -1, Black, 2); c.P(s0 + 1, -1, SC(k.New), 4);        // eye socket with a glinting eye
            c.Tint(s0 + 3, 1, Black, 2);                                        // back-teeth step
            for (int x = s0 + 1; x <= s0 + 4; x += 2) c.P(x, 2, White, 2);       // tooth line
        }

        // ---- named-gene forms and the toy barrel ----------------------------------------

        // THE BLADE — pure forge work, one profile per lead gene
        private static void FBlade(Kit k)
        {
            Cv c = k.Cv; int n = k.N; Style s = k.St; string id = k.Lead.Id;
            // Half-height 1..3 from the front rows, or 2 when no front is known. Big bores add
            // one, up to 4.
            int hH = s.FrontH > 0 ? Clamp((s.FrontH - 2) / 2, 1, 3) : 2;
            if (id == "big_iron" || id == "big_bore") hH = Math.Min(4, hH + 1);
            int len = Clamp(6 + 4 * (n - 1), 6, Fit(s.GunW, .6f, 8, 17));   // the gene count lengthens the blade
            // serpent_barrel waves ±1 px with a 6 px period. boomerang_barrel bends up to -3 at x
            // = len + hH; for example, len 10 and hH 2 give -3 * 144 / 144 at x = 12.
            Func<int, int> prof = x2 => id == "serpent_barrel" ? (int)Math.Round(Math.Sin(x2 * Math.PI / 3)) : id == "boomerang_barrel" ? -(int)Math.Round(3.0 * x2 * x2 / ((len + hH) * (len + hH))) : 0;
            uint[] front = s.FrontRows;
            uint steel = Mix(Steel, k.Body, .2f);
            for (int x = -1; x < len + hH + 1; x++)
            {
                // Past len the blade narrows 1 px per column and stops once the width goes
                // negative.
                int w = x < len ? hH : hH - (x - len) - 1;
                if (w < 0) break;
                for (int y = -w; y <= w; y++)
                {
                    uint c3 = steel;
                    // Maps rows -hH..hH proportionally onto the front palette. Three colours over
                    // 5 rows give indices 0, 0, 1, 1, 2.
                    if (front != null && front.Length > 0) c3 = Mix(steel, front[Math.Min(front.Length - 1, (y + hH) * front.Length / (2 * hH + 1))], .6f);
                    if (id == "tri_barrel" && x >= len && y != -w && y != w && y != 0) continue; // a hollow tip
                    c.P(x, y + prof(x), c3, 1);
                }
                // Restores full-height top, bottom and centre prongs through the hollow tip.
                if (id == "tri_barrel" && x >= len) { c.P(x, -hH + prof(x), steel, 1); c.P(x, hH + prof(x), steel, 1); c.P(x, prof(x), steel, 1); }
            }
            if (id == "tri_barrel") for (int y = -hH; y <= hH; y++) c.P(len + hH, y, steel, 1);   // triangular mouth
            if (id == "drill_bit") // a spiral texture winds along the barrel
                for (int x = 0; x < len; x += 2) { c.P(x, -hH - 1 + prof(x), steel, 1); c.P(x + 1, hH + 1 + prof(x), steel, 1); }
            c.Shade();
            for (int x = 0; x < len - 1; x++) c.Tint(x, prof(x), Dark(steel, .35f), 2); // center shade line
            if (id == "leech_barrel") for (int x = 0; x < len; x++) { c.Tint(x, prof(x), Crimson, 2); if (x % 3 == 1) c.P(x, hH + 1 + prof(x), Blood, 2); } // wet veins
            if (id == "frostfire_barrel") for (int x = 0; x < len; x++) { c.Tint(x, -hH + prof(x), IceL, 2); c.Tint(x, hH + prof(x), Fire, 2); if (x % 3 == 0) c.P(x, hH + 1 + prof(x), FireY, 4); }
            if (id == "mirror_chamber") for (int i = 0; i < 3; i++) c.Tint(2 + i, -hH + i + prof(2 + i), White, 2);
            int nh = Math.Min(n, Math.Max(1, (len - 1) / 4));
            if (hH < 1) return;
            for (int t = 0; t < nh; t++)
            {
                Gene g = k.G[n - nh + t]; int hx = 1 + 4 * t;
                // Glyph pixels follow prof so they stay on curved blades.
                for (int gy = 0; gy < 3; gy++) for (int gx = 0; gx < 3; gx++) if (GlyphAt(g, gx, gy)) c.P(hx + gx, gy - 1 + prof(hx + gx), Light(SC(g), .35f), 4); // on the spine itself
            }
        }

        // THE PIPE — segments threaded on one bore, joined by flanges, capped with a tip
        private static void FPipe(Kit k)
        {
            Cv c = k.Cv; int n = k.N;
            // Starting at -1 puts the first flange at x = -1 and the first segment at 0.
            int segs = Math.Min(n, 4); int len = -1;
            var caps = new List<int[]>();
            uint[] pl = { 0xFF9A9A90, 0xFFA8602E, Copper, 0xFF6A7A5A, 0xFF8A8AA0 };
            for (int i = 0; i < segs; i++)
            {
                Gene g = k.G[n - segs + i];
                int hh = Hash(i, 3, g.Id.Length) % 3 == 0 ? 1 : 2, gl = 4;
                uint pc = Mix(pl[(g.Id.Length + i) % pl.Length], SC(g), .3f);
                for (int y = -2; y <= 2; y++) c.P(len, y, 0xFF8A8A84, 1);              // flange
                for (int x = 1; x <= gl; x++) for (int y = -hh; y <= hh; y++) c.P(len + x, y, pc, 1);
                caps.Add(new[] { len + 1, hh, n - segs + i });
                // Each segment advances 5 px: one flange column plus 4 body columns.
                len += gl + 1;
            }
            // The flare widens 1 px per side each column: 5, 7, then 9 rows.
            for (int x = 0; x < 3; x++) for (int y = -2 - x; y <= 2 + x; y++) c.P(len + x, y, x == 2 ? Light(Steel, .2f) : Steel, 1); // flared tip
            c.Shade();
            foreach (int[] cap in caps)
            {
                Gene g = k.G[cap[2]];
                if (cap[1] >= 1) Glyph(c, cap[0], -1, g, Black, Light(SC(g), .5f), 2);  // collar roundels
                c.Tint(cap[0] - 1, -2, 0xFFB8B8AC, 2); c.Tint(cap[0] - 1, 2, 0xFFB8B8AC, 2);
            }
            // Lies on the flare's last column.
            for (int y = -3; y <= 3; y++) c.Tint(len + 2, y, Dark(Steel, .4f), 2);  // muzzle cup shadow
        }

        private static void FToyBarrel(Kit k)
        {
            Cv c = k.Cv; int n = k.N; int segs = Math.Min(n, 4);
            for (int i = 0; i < segs; i++) { Gene g = k.G[n - segs + i]; int x0 = i * 4;
                for (int x = 0; x < 4; x++) for (int y = -2; y <= 2; y++) c.P(x0 + x, y, x == 0 ? White : Light(SC(g), .15f), 1); }
            int tip = segs * 4;
            // The last tip column is shorter (rows -1..1), rounding the end.
            for (int x = 0; x < 3; x++) for (int y = x == 2 ? -1 : -2; y <= (x == 2 ? 1 : 2); y++) c.P(tip + x, y, 0xFFFF7A1A, 1);
            c.Shade();
            for (int i = 0; i < segs; i++) { Gene g = k.G[n - segs + i]; Glyph(c, i * 4 + 1, -1, g, White, 0, 2); }
        }
    }
}
