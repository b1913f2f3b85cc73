using System;
using System.Collections.Generic;
using System.Text;

namespace GungeonRounds.Fx {
    public static partial class PartForge {
        static void Sharpen(Cv cv, BShape sh, int fr) {
            // Math.Round sends halves to the even value: Mid 5.5 gives row 6 here, but Core's
            // Floor gives row 5.
            int mid = (int)Math.Round(sh.Mid);
            int front = sh.Front + 1;
            for (int x = sh.Front + 1; x <= sh.Front + 12; x++) {
                for (int y = sh.Top - 4; y <= sh.Bot + 4; y++) {
                    if (!cv.On(x, y)) continue;
                    // front ends on the rightmost painted column up to twelve past sh.Front. If
                    // that range holds no painted pixel it stays at sh.Front + 1, which puts the
                    // tick at sh.Front + 2 and + 3.
                    if (x > front) front = x;
                    // Only pixels flagged exactly 4 escape the speckle, so a lit core pixel is
                    // never darkened by the frame pattern. Adding fr moves the every-third
                    // diagonal by one step each frame.
                    if (cv.Flag(x, y) != 4)
                     if ((x + y + fr) % 3 == 0) cv.P(x, y, Dark(cv.Get(x, y), .35f), 1);
                }
            }
            // SPECULAR TICK
            cv.P(front + 1, mid, Chrome, 2);
            // The tick is painted after the loop, so the speckle can never darken it.
            cv.P(front + 2, mid, White, 2);
        }

        // ── CORE. The part that lives its own life. ─────────────────────
        static void Core(Cv cv, BShape sh, uint c, int power) {
            // The KNUCKLE - where the gun's own forms meet. Frame-independent,
            // so the part sits still in the player's hand instead of sliding.
            int cx = (int)Math.Floor((sh.Back + sh.Front) / 2f);
            int mid = (int)Math.Floor(sh.Mid);
            // body() draws the dark outline FOLLOW-UP (the 8th pass, after
            // every section). It sets flag bit 4, and cv.P then refuses it -
            // so drawing the core and THEN outlining drew NOTHING. That is
            // why no heart had ever appeared on a gun. Gate on occupancy
            // instead: true from allocation, independent of any paint order.
            if (!sh.In(cx, mid)) return;
            // Light moves each channel 35% of the way to white. For example, 0xFF804020 becomes
            // 0xFFAC826E, because 128 + 127*.35 = 172.45, which truncates to 172.
            uint hot = Light(c, .35f);
            // The five-pixel cross needs power of at least 5 and sh.Hh of at least 3. Otherwise
            // the smaller mark below is drawn. Every core pixel carries flag 4, which Sharpen
            // leaves alone.
            if (power >= 5 && sh.Hh >= 3) {
                // The organ has PULSES: a halo, four points, a core. Every
                // pixel here is a cardinal of the one at its centre.
                cv.P(cx, mid - 1, WithA(c, 0xE0), 4);
                cv.P(cx - 1, mid, WithA(c, 0xE0), 4);
                cv.P(cx + 1, mid, WithA(c, 0xE0), 4);
                // Frosted has no internal death - the ice body never goes
                // away, so its heart is SEALED: the dark the bomb's own
                // shade table would hit against is never the metal.
                cv.P(cx, mid + 1, WithA(Dark(c, .2f), 0xE0), 4);
                cv.P(cx, mid, White, 4);
            } else {
                cv.P(cx, mid, hot, 4);
                // Power 4 adds one translucent pixel right of centre. Below 4 the core is a single
                // pixel.
                if (power >= 4) cv.P(cx + 1, mid, WithA(c, 0xC0), 4);
            }
        }

        // ── EYE. Read eyes make things feel alive and intentional. ──────
        static void Eye(Cv cv, BShape sh) {
            // The second highlight - enough to read. Eye socket is a strong
            // identity cue that the barrel is alive.
            int ex = sh.Front - Math.Max(1, sh.Len / 4);
            int tip = sh.TopAt(ex);
            // TopAt gives int.MinValue for a column with no body, and then no eye is drawn.
            if (tip == int.MinValue) return;
            int ey = tip + Math.Max(1, sh.Hh / 3);
            // If the lowered row falls outside the body, the eye sits on the top row itself.
            if (!sh.In(ex, ey)) ey = tip;
            cv.P(ex,     ey, White, 2);
            cv.P(ex - 1, ey, White, 2);
            // PUPIL: the eye stops being a white dot. A dark pupil on top of
            // any white eye, and a red spark so even a plain eye has a
            // lifeline.
            cv.P(ex,     ey, 0xFF101018, 2);
            cv.P(ex - 1, ey, White, 2);
            cv.P(ex + 1, ey, WithA(Red, 0xA0), 4);
        }
        // ── BICOLOR FIELDS. Paired geometry, quiet by default. ──────────
        static void Band(Cv cv, BShape sh) {
            // This is one column left of the integer midpoint. For example, Back 4 and Front 15
            // give column 8.
            int c = (sh.Back + sh.Front) / 2 - 1;
            // A row is painted when it or either vertical neighbour is inside the body, so the
            // band overhangs the silhouette by one pixel above and below.
            for (int y = sh.Top - 1; y <= sh.Bot + 1; y++)
                if (sh.In(c, y) || sh.In(c, y - 1) || sh.In(c, y + 1)) cv.P(c, y, WithA(Pink, 0xD0), 2);
        }

        // ── RUINED CASING FACE. The unreadable kind. ───────────────────
        static void Cracks(Cv cv, BShape sh) {
            int a = (sh.Back + sh.Front) / 2, my = (int)Math.Round(sh.Mid);
            // These offsets from the centre make a short run stepping down to the right. Each
            // point is gated by In, so cracks never grow the silhouette.
            int[,] pts = { { -1, -1 }, { 0, 0 }, { 1, 0 }, { 2, 1 } };
            for (int i = 0; i < pts.GetLength(0); i++)
                if (sh.In(a + pts[i, 0], my + pts[i, 1]))
                    cv.P(a + pts[i, 0], my + pts[i, 1], WithA(0xFF1A1018, 0xB0), 2);
        }

        // ================= FORM GRAMMAR ===================================
        //
        // A slot's OTHER IDENTITY. A form places geometry - it takes over the
        // body or hangs off it - and CAN CLAIM A KIND. Claiming is how one
        // row of a library stops meaning one thing: "duct" is a PIPE on a
        // barrel, a VENT on a stock, a PURSE on an underbarrel; "frilled" is
        // a BELL on a muzzle, a POD on an underbarrel.
        //
        // An unclaiming form is byte-identical to the old additive path.

        // ── THE PUBLIC ENTRY ──────────────────────────────────────────

        public static Forged Build(string slot, IList<Gene> genes) {
            return Build(slot, genes, Style.Plain);
        }
        public static Forged Build(string slot, IList<Gene> genes, Style st) {
            if (genes == null || genes.Count == 0) return null;  // the stock half stays stock
            var cv = new Cv { St = st };
            float ax, ay;
            // A claiming form draws the whole part and skips the switch below. ax and ay are
            // zeroed in FormBuild and never written after that, so such a part is always cropped
            // at anchor (0,0); its seat comes from Gx and Gy instead.
            if (!FormBuild(cv, slot, genes, out ax, out ay)) {
            switch (slot) {
                case "barrel":     Barrel(cv, genes, out ax, out ay); break;
                case "muzzle":     Muzzle(cv, genes, out ax, out ay); break;
                case "scope":      Scope(cv, genes, out ax, out ay); break;
                case "magazine":   Magazine(cv, genes, out ax, out ay); break;
                case "grip":       Grip(cv, genes, out ax, out ay); break;
                case "stock":      Stock(cv, genes, out ax, out ay); break;
                case "core":       Core(cv, genes, out ax, out ay); break;
                case "ammo":       Ammo(cv, genes, out ax, out ay); break;
                case "underbarrel":Under(cv, genes, out ax, out ay); break;
                case "charm":      Charm(cv, genes, out ax, out ay); break;
                default: return null;  // unknown slot: stock half, no guess
            }
            }
            // Dark drop-shadow - defines edges on busy tiles. Unified.
            // The style's own outline, else a fixed dark ink.
            cv.Outline(st.Outline != 0 ? st.Outline : K);
            Forged f = cv.Crop(ax, ay);
            // The key comes from the same slot, genes and style that drew the sprite.
            f.Key = KeyOf(slot, genes, st);
            return f;
        }

        public static string KeyOf(string slot, IList<Gene> genes) { return KeyOf(slot, genes, Style.Plain); }
        public static string KeyOf(string slot, IList<Gene> genes, Style st) {
            var sb = new StringBuilder(slot);
            sb.Append('@').Append(st.Key());
            // Gene order is part of the key, just as it is part of the drawing: Lead gives ties to
            // the later gene, and Latest and Kit.New read from the end. Each accent is written as
            // eight lowercase hex digits, e.g. "|id:ff3a7bd5".
            foreach (var gn in genes) sb.Append('|').Append(gn.Id).Append(':').Append(gn.Accent.ToString("x8"));
            return sb.ToString();
        }

        // ── shared helpers ─────────────────────────────────────────────
        internal static uint Mix(uint a, uint b, float t) {
            // At t of 0 or less, or 1 or more, the input comes back untouched, alpha included.
            if (t <= 0) return a;
            if (t >= 1) return b;
            int ar = (int)((a >> 16) & 0xFF), ag = (int)((a >> 8) & 0xFF), ab = (int)(a & 0xFF);
            int br = (int)((b >> 16) & 0xFF), bg = (int)((b >> 8) & 0xFF), bb = (int)(b & 0xFF);
            uint r = (uint)(ar + (br - ar) * t), g = (uint)(ag + (bg - ag) * t), bl = (uint)(ab + (bb - ab) * t);
            // Between those bounds both input alphas are dropped and the result is always opaque.
            // Channels truncate: Mix(0xFF000000, 0xFFFFFFFF, .5f) gives 0xFF7F7F7F.
            return 0xFF000000u | (r << 16) | (g << 8) | bl;
        }

        internal static uint Light(uint c, float t = .35f) { return Mix(c, 0xFFFFFFFF, t); }
        internal static uint Dark(uint c, float t = .35f)  { return Mix(c, 0xFF000000, t); }

        internal static bool Has(IList<Gene> g, string id) {
            foreach (var gn in g) if (gn.Id == id) return true;
            return false;
        }

        internal static int Count(IList<Gene> g, string id) {
            int n = 0;
            foreach (var gn in g) if (gn.Id == id) n++;
            return n;
        }

        // Rank is UNITS - a junk +8 can outweigh a named +3, which used to starve
        // the named component. Displayed rarity is derived from the SAME strict
        // strength as the forge, so the body always reads as its own tier.
        internal static Gene Lead(IList<Gene> g) {
            // g[0] throws on an empty list, so at least one gene is required.
            var best = g[0];
            // Using >= hands a tie to the latest gene.
            foreach (var gn in g) if (gn.Rank >= best.Rank) best = gn;
            return best;
        }

        // Latest occurrence of any listed id.
        internal static string Latest(IList<Gene> g, params string[] ids) {
            // The scan runs from the end, so the gene's position decides the result, not the order
            // of ids. The result is null when no listed id is present.
            for (int i = g.Count - 1; i >= 0; i--)
                foreach (var id in ids) if (g[i].Id == id) return id;
            return null;
        }

        internal static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        // ── GLYPHS AND PROCEDURAL SIGILS ───────────────────────────────

        static SigT SigOf(Gene g) {
            SigT spec;
            if (Sigs.TryGetValue(g.Id ?? "", out spec)) return spec;
            // No hand-drawn sigil: derive it. Same id -> same drawing, always.
            int h = 0; var id = g.Id ?? "";
            // The hash wraps on overflow in C#'s default unchecked context, and the 0x7fffffff
            // mask keeps the index non-negative. The hash is built here from the id's characters,
            // so the same id always gets the same glyph.
            for (int i = 0; i < id.Length; i++) h = h * 31 + id[i];
            // An accent of 0 counts as unset and gets the fixed fallback colour.
            return new SigT { C = g.Accent != 0 ? g.Accent : Brass,
                              G = SpareGlyphs[(h & 0x7fffffff) % SpareGlyphs.Length] };
        }
        internal static uint SC(Gene g) { return SigOf(g).C; }
        internal static void Glyph(Cv cv, int x, int y, Gene g, uint ink = 0, uint paper = 0, byte f = 2) {
            var spec = SigOf(g);
            if (ink == 0) ink = spec.C;
            // G is a 3×3 pattern stored row by row, and cell (i,j) is G[j*3+i]; for example, (1,2)
            // is index 7. An ink of 0 takes the sigil's colour. A paper of 0 leaves cells that are
            // not '#' unpainted.
            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 3; i++) {
                    if (spec.G[j * 3 + i] == '#') cv.P(x + i, y + j, ink, f);
                    else if (paper != 0) cv.P(x + i, y + j, paper, f);
                }
        }
        internal static bool GlyphAt(Gene g, int i, int j) {
            // Anything outside the 3×3 reads as empty.
            if (i < 0 || j < 0 || i > 2 || j > 2) return false;
            return SigOf(g).G[j * 3 + i] == '#';
        }

        // ── PARAMETRIC GEOMETRY. No more hand-typed arc pixels. ────────

        internal static Pt[] Bez(float x0, float y0, float cx, float cy, float x2, float y2) {
            // The sample count is twice the control-polygon length plus two, and never under 4.
            // The curve is no longer than its polygon, so steps are about half a pixel or less.
            // For example, (0,0),(5,0),(10,0) gives 22 samples. Because n is at least 4, n-1 is
            // never zero.
            int n = Math.Max(4, (int)((Math.Abs(cx - x0) + Math.Abs(cy - y0) +
                                       Math.Abs(x2 - cx) + Math.Abs(y2 - cy)) * 2) + 2);
            var p = new Pt[n];
            for (int i = 0; i < n; i++) {
                float t = i / (float)(n - 1), u = 1 - t;
                p[i] = new Pt(u * u * x0 + 2 * u * t * cx + t * t * x2,
                              u * u * y0 + 2 * u * t * cy + t * t * y2);
            }
            return p;
        }

        internal static Pt[] Line(float x0, float y0, float x1, float y1) {
            // A control point at the midpoint makes the curve the straight segment, with evenly
            // spaced samples.
            return Bez(x0, y0, (x0 + x1) / 2, (y0 + y1) / 2, x1, y1);
        }

        // A stamped THICK curve: the disc travels the spine, so the whole width
        // is covered with no gaps and nothing for the outline to mistake as an
        // edge of its own. The width can TAPER (r0 at the start to r1 at the
        // end) - a curve that stays one width down its whole length reads as a
        // girder struck through the object, not as the object's own line.
        internal static void Stroke(Cv cv, Pt[] p, float r0, float r1, Func<float, uint> col, byte f = 1) {
            for (int i = 0; i < p.Length; i++) {
                // A single point uses t = 0 rather than dividing by zero. An empty array draws
                // nothing.
                float t = p.Length == 1 ? 0 : (float)i / (p.Length - 1);
                float r = r0 + (r1 - r0) * t;
                uint c = col(t);
                // A colour of 0 from col means "no paint here"; a colour function can use it to
                // leave gaps.
                if (c == 0) continue;
                // A radius under .75 plots one floored pixel instead of a disc.
                if (r < .75f) cv.P((int)Math.Floor(p[i].X), (int)Math.Floor(p[i].Y), c, f);
                else cv.Disc(p[i].X, p[i].Y, r, c, f);
            }
        }
        internal static void Stroke(Cv cv, Pt[] p, float r, uint c, byte f = 1) {
            Stroke(cv, p, r, r, _ => c, f);
        }

        // A straight pixel run the scanline fill can leak through.
        internal static void Ln(Cv cv, int x0, int y0, int x1, int y1, uint c, byte f = 1) {
            int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
            int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
            int e  = dx + dy;
            // This is a Bresenham walk capped at 400 plotted pixels, so a longer run stops short
            // of its end.
            for (int i = 0; i < 400; i++) {
                cv.P(x0, y0, c, f);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * e;
                if (e2 >= dy) { e += dy; x0 += sx; }
                if (e2 <= dx) { e += dx; y0 += sy; }
            }
        }

        internal static void FillE(Cv cv, float cx, float cy, float rx, float ry, uint c, byte f = 1) {
            for (int y = (int)Math.Floor(cy - ry); y <= (int)Math.Ceiling(cy + ry); y++)
                for (int x = (int)Math.Floor(cx - rx); x <= (int)Math.Ceiling(cx + rx); x++) {
                    // The test uses pixel centres (the +.5), not pixel corners.
                    float nx = (x + .5f - cx) / rx, ny = (y + .5f - cy) / ry;
                    if (nx * nx + ny * ny <= 1) cv.P(x, y, c, f);
                }
        }

        // The ORBIT ring: samples parameterised by angle then rotated and
        // projected - works for any tilt, which an axis-aligned loop cannot.
        internal static void Ring(Cv cv, float cx, float cy, float rx, float ry, float tilt,
                                  Func<int, int, double, uint> col, byte f = 2) {
            // The sample count is 2.5 per unit of the larger radius's circumference, plus 12. For
            // example, rx 4 and ry 2 give 62 + 12 = 74.
            int n = (int)(2 * Math.PI * Math.Max(rx, ry) * 2.5) + 12;
            var done = new HashSet<long>();
            double ca = Math.Cos(tilt), sa = Math.Sin(tilt);
            for (int i = 0; i < n; i++) {
                double t = 2 * Math.PI * i / n;
                double lx = rx * Math.Cos(t), ly = ry * Math.Sin(t);
                int x = (int)Math.Floor(cx + lx * ca - ly * sa);
                int y = (int)Math.Floor(cy + lx * sa + ly * ca);
                // x fills the high 32 bits and y's bits fill the low 32, so every int pair gets
                // its own key.
                long key = ((long)x << 32) ^ (uint)y;
                // col is asked once per pixel, with the angle of the first sample that lands on
                // it, and each pixel is painted at most once.
                if (!done.Add(key)) continue;
                uint c = col(x, y, t);
                if (c != 0) cv.P(x, y, c, f);
            }
        }

        // ── THE ANCHOR SYSTEM. An upgrade sits ON (or under, or around) the
        // gun instead of on a corner. This is what makes the upgrade BE part
        // of the gun: the eyestalk grows from the barrel's own top.
        internal static void AnchorPt(Style st, Anchor a, float barrelLen, out int gx, out int gy) {
            int w = st.TopAt.Length;
            int left = 0;
            while (left < w - 1 && st.TopAt[left] < 0) left++;
            int fx = Clamp(st.FrontX, 0, w - 1);
            // span is at least 4. For example, left 2 and FrontX 21 give 20, which puts TopMid at
            // column 12.
            float span = Math.Max(4, fx + 1 - left);
            int cy = (int)Math.Floor(st.FrontY);
            // A bulb radius of 4 or more counts as a body. AroundFront, FrontCenter, Orbit and
            // BulbUnder then seat on the bulb instead of the front.
            bool body = st.BulbR >= 4f;
            switch (a) {
                case Anchor.FrontTip:
                    gx = fx + 1; gy = cy; break;
                case Anchor.AfterBarrel:
                    // Past the end of the barrel - a muzzle RUNG. barrelLen is
                    // how far behind the tip the builders actually drew it.
                    gx = fx + 1 + (int)Math.Round(Math.Max(0, barrelLen - 1)); gy = cy; break;
                case Anchor.FrontTop:
                    gx = gx = Col(st, fx - 2);
                    gy = (int)TopNear(st, gx, 1);
                    break;
                case Anchor.TopMid:
                    gx = gx = Col(st, left + span * .5f);
                    gy = (int)TopNear(st, gx, 1);
                    break;
                case Anchor.TopBack:
                    gx = gx = Col(st, left + span * .26f);
                    gy = (int)TopNear(st, gx, 1);
                    break;
                case Anchor.FloatAbove:
                    gx = gx = Col(st, left + span * .5f);
                    gy = (int)TopNear(st, gx, 4) - 3;
                    break;
                case Anchor.UnderFront:
                    gx = gx = Col(st, left + span * .78f);
                    gy = (int)BotNear(st, gx, 1);
                    break;
                case Anchor.UnderMid:
                    gx = gx = Col(st, left + span * .5f);
                    gy = (int)BotNear(st, gx, 1);
                    break;
                case Anchor.UnderBack:
                    gx = gx = Col(st, left + span * .28f);
                    gy = (int)BotNear(st, gx, 1);
                    break;
                case Anchor.BodyUnder:
                    // The Music theme pulls this point back, to .24 of the span instead of .45.
                    gx = gx = Col(st, left + span * (st.Theme == PartForge.Theme.Music ? .24f : .45f));
                    gy = (int)BotNear(st, gx, 0);
                    break;
                case Anchor.Back:
                    gx = st.BackX >= 0 ? st.BackX : left; gy = cy; break;
                case Anchor.BodyCenter: {
                    gx = gx = Col(st, left + span * (st.Theme == PartForge.Theme.Music ? .30f : .42f));
                    int c2 = gx;
                    gy = (st.TopAt[c2] + st.BotAt[c2]) / 2; break; }
                case Anchor.BodySide: {
                    gx = gx = Col(st, left + span * .36f);
                    int c2 = gx;
                    gy = (st.TopAt[c2] + st.BotAt[c2]) / 2; break; }
                case Anchor.StockSide: {
                    gx = gx = Col(st, left + span * .12f);
                    int c2 = gx;
                    gy = (st.TopAt[c2] + st.BotAt[c2]) / 2; break; }
                case Anchor.AroundFront:
                case Anchor.FrontCenter:
                case Anchor.Orbit:
                    if (body) { gx = (int)Math.Floor(st.BulbX); gy = (int)Math.Floor(st.BulbY); }
                    else { gx = fx; gy = cy; }
                    break;
                case Anchor.BulbUnder:
                    if (body) { gx = (int)Math.Floor(st.BulbX); gy = st.BotAt[Clamp(gx, 0, w - 1)]; }
                    else { gx = gx = Col(st, left + span * .78f);
                           gy = (int)BotNear(st, gx, 1); }
                    break;
                case Anchor.BelowParallel:
                    gx = Math.Max(0, fx - 1);
                    // This sits one row below the bottom near the front.
                    gy = (int)BotNear(st, gx, 1) + 1; break;
                case Anchor.Strap:
                    // Across, over the back of the gun, then down the far side.
                    gx = left;
                    // Row 0 is the top of the canvas.
                    gy = 0; break;
                case Anchor.Hilt:
                    // The slab half of a tapered barrel - the only place the
                    // pommel can read as a HANDLE.
                    int bestC = Col(st, left + span * .28f), bestH = -1;
                    // The search looks through the first 55% of the span for the tallest filled
                    // column, and a tie keeps the earlier one. If no column is filled, the point
                    // stays at the 28% mark.
                    for (int c = left; c <= left + (int)(span * .55f) && c < w; c++) {
                        if (st.TopAt[c] < 0) continue;
                        int hh = st.BotAt[c] - st.TopAt[c];
                        if (hh > bestH) { bestH = hh; bestC = c; }
                    }
                    gx = bestC; gy = cy; break;
                default:
                    gx = fx; gy = cy; break;
            }
        }

        /// <summary>
        /// Each anchor has its own depth offset. Neighbouring anchors differ by at least 0.001 so
        /// parts do not tie; for example, FrontTip is -0.020 and AfterBarrel is -0.021.
        /// </summary>
        internal static float ZOf(Anchor a, string slot) {
            switch (a) {
                case Anchor.FrontTip:   return -0.020f;
                case Anchor.AfterBarrel:return -0.021f;
                case Anchor.FrontTop: case Anchor.TopMid: case Anchor.TopBack: case Anchor.FloatAbove: return 0.015f;
                // Ammo takes 0.013, which separates it from the other underslung parts at 0.016.
                case Anchor.UnderFront: case Anchor.UnderMid: case Anchor.UnderBack: return slot == "ammo" ? 0.013f : 0.016f;
                // Coffin Music's string works on the BODY but reads on top of
                // the clipboard slab - the slab is the instrument and must stay open.
                case Anchor.BodyUnder: return -0.029f;
                case Anchor.Back:       return 0.020f;
                case Anchor.BodyCenter:case Anchor.BodySide: return -0.030f;
                case Anchor.StockSide:  return -0.028f;
                case Anchor.AroundFront: return -0.025f;
                // The core at FrontCenter gets -0.032, the lowest value in the table.
                case Anchor.FrontCenter: return slot == "core" ? -0.032f : -0.027f;
                case Anchor.Orbit:      return -0.026f;
                case Anchor.BulbUnder:  return -0.024f;
                case Anchor.BelowParallel: return 0.014f;
                case Anchor.Strap:      return 0.018f;
                case Anchor.Hilt:       return -0.031f;
                default:                return 0f;   // Plain: today's depth
            }
        }

        // The claiming forms, seated on their slot - and on no other. An
        // unclaimed slot falls through to the ADDITIVE builders below, which
        // are the pre-form behaviour byte for byte.
        // ── ONE TABLE, ONE BUILDER ────────────────────────────────────
        // Every form is a FUNCTION now, and every lookup - BUILD, SPEND,
        // VOICE - is this one switch. That is what stops them drifting
        // apart: a new form is ONE new entry and all three see it.
        static bool FormBuild(Cv cv, string slot, IList<Gene> g, out float ax, out float ay) {
            ax = ay = 0;
            var st = cv.St;
            // Every early false sends Build to the additive switch, so a style without a plan or
            // silhouette draws as before.
            if (st.Plan == null || st.TopAt == null || st.FrontX < 0 || g == null || g.Count == 0) return false;
            string form = st.Plan.FormOf(slot);
            if (form == null) return false;
            int gx, gy;
            AnchorPt(st, st.Plan.AnchorOf(slot), 0f, out gx, out gy);
            // New is the last gene, and Lead is the highest rank, with ties going to the latest.
            var kit = new Kit { Cv = cv, St = st, G = g, N = g.Count, Gx = gx, Gy = gy, Lead = Lead(g), New = g[g.Count - 1] };
            var b = FormOf(slot, form);
            if (b == null) return false;
            b(kit);
            return true;
        }
        static Action<Kit> FormOf(string slot, string form) {
            // The key is "slot:form". An unlisted pair gives null, so FormBuild declines and the
            // additive builder draws the slot.
            switch (slot + ":" + form) {
                case "barrel:neck": return FNeck;
                case "barrel:rings": return FRings;
                case "barrel:emitter": return FEmitter;
                case "barrel:tube": return FPod;
                case "barrel:nozzle": return FNozzle;
                case "barrel:crystal": return FCrystal;
                case "barrel:branch": return FBranch;
                case "barrel:tentacle": return FTentacle;
                case "barrel:vertebrae": return FVertebrae;
                case "barrel:blade": return FBlade;
                case "barrel:pipe": return FPipe;
                case "barrel:toy": return FToyBarrel;
                case "barrel:bolt": return FBolts; case "muzzle:jets": return FJets;
                case "muzzle:speaker": return FSpeaker; case "muzzle:flare": return FFlare;
                case "muzzle:lens": return FLens; case "muzzle:sparkgap": return FSparkGap;
                case "muzzle:brake": return FBrake; case "muzzle:flames": return FFlames;
                case "muzzle:frostbloom": return FFrostBloom; case "muzzle:maw": return FMaw;
                case "muzzle:bloom": return FBloom; case "muzzle:tincan": return FTinCan;
                case "muzzle:cork": return FCork; case "muzzle:bell": return FBell; case "muzzle:suppressor": return FSuppressor;
                case "barrel:coil": return FCoil; case "barrel:scepter": return FScepter;
                case "scope:rod": return FRod;
                case "scope:propeller": return FPropeller;
                case "scope:spyglass": return FSpyglass; case "magazine:capacitor": return FCapacitor;
                case "magazine:cylinder": return FCylinder; case "stock:windup": return FWindup;
                case "ammo:gunbelt": return FGunbelt; case "grip:handle": return FHandle;
                case "scope:tuner": return FTuner; case "scope:eye": return FEye;
                case "scope:holo": return FHolo; case "scope:pilot": return FPilot;
                case "scope:icicle": return FIcicle; case "scope:eyestalk": return FEyestalk;
                case "scope:flower": return FFlower; case "scope:skull": return FSkull;
                case "scope:halo": return FHalo; case "scope:orb": return FOrb; case "scope:crown": return FCrown;
                case "scope:bottle": return FBottles;
                case "scope:periscope": return FPeriscope; case "scope:reddot": return FRedDot;
                case "magazine:amp": return FAmp;
                case "magazine:canister": return FCanister;
                case "magazine:cell": return FCell; case "magazine:rack": return FRack;
                case "magazine:tank": return FTank; case "magazine:iceblock": return FIceBlock;
                case "magazine:hive": return FHive; case "magazine:sac": return FSac;
                case "magazine:seedpod": return FSeedPod; case "magazine:ribcage": return FRibcage;
                case "magazine:potion": return FPotion; case "magazine:jewelbox": return FJewelBox;
                case "magazine:can": return FCans; case "magazine:gumball": return FGumball;
                case "magazine:quiver": return FQuiver; case "magazine:saddle": return FSaddle;
                case "magazine:tubemag": return FTubeMag; case "magazine:banana": return FBananas;
                case "grip:whammy": return FWhammy;
                case "grip:crossguard": return FCrossguard;
                case "grip:lever": return FLever; case "stock:wing": return FWings;
                case "stock:comet": return FComet; case "stock:fins": return FFins;
                case "stock:vents": return FVents; case "stock:icetail": return FIceTail;
                case "stock:tail": return FTail; case "stock:roots": return FRoots;
                case "stock:spinetail": return FSpineTail; case "stock:ribbon": return FRibbon;
                case "stock:cape": return FCape; case "stock:plank": return FPlanks;
                case "stock:skeleton": return FSkeleton; case "core:pickup": return FPickups;
                case "core:reactor": return FReactor; case "core:heart": return FHeart;
                case "core:gem": return FGem; case "core:spark": return FSpark;
                case "ammo:strap": return FStrap; case "ammo:orbit": return FOrbit;
                case "ammo:cells": return FCells; case "ammo:grenades": return FGrenades;
                case "ammo:canisters": return FJerryCans;
                case "ammo:shards": return FShards; case "ammo:teeth": return FTeeth;
                case "ammo:seeds": return FSeeds; case "ammo:beads": return FBeads;
                case "ammo:pearls": return FPearls; case "ammo:nails": return FNails;
                case "ammo:darts": return FDarts; case "ammo:bandolier": return FBandolier;
                case "underbarrel:neck2": return FNeck2;
                case "underbarrel:claw": return FClaw; case "underbarrel:pods": return FPods;
                case "underbarrel:bipod": return FBipod; case "underbarrel:jaw": return FJaw;
                case "underbarrel:vine": return FVine; case "underbarrel:spring": return FSpring;
                case "underbarrel:glove": return FGlove;
                case "underbarrel:foregrip": return FForegrip;
            }
            return null;
        }
    }
}
