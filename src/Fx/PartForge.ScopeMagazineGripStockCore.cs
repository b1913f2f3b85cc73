/*
 * Draws five kinds of gun part (scope, magazine, grip, stock and power core) as pixel art on a
 * canvas, each from a list of genes. Each draw method picks a base material from the Lead gene's
 * id and sizes the part from the gene count, capped through Fit by the gun's size in cv.St. It
 * then paints the silhouette, calls ThemeShape and cv.Shade, and paints each gene's module inside
 * its own integer-divided slice of the part. It ends with ThemeDetail and hands back an anchor
 * point through ax and ay. Fit and ToArr are shared helpers, and CoreColour maps core gene ids to
 * cell colours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        // ---- scopes (columns; left-stacked) ----------------------------------
        // width = 5 + 2*(n-1) + 3 tube-extension px; the MODULE is part of the
        // identity (finish overrides): marksman = brass mounts + extension tube,
        // executioner = brutal iron + hooked hood, thermal = glowing fat barrel
        // + split sensor, seeker = slim violet pointed tip + fang dorsals.
        static void Scope(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            // The list must hold at least one gene, since g[0] is read later for the lens colour.
            int n = g.Count;
            bool hasMark = Has(g, "marksman_scope"), hasThermal = Has(g, "thermal_scope");
            uint body = cv.Mat(Lead(g).Id switch
            {
                "executioner_scope" => Iron,
                "thermal_scope" => 0xFF5A4A3A,
                "seeker_chip" => 0xFF4A3A6A,
                "lucky_seven" => 0xFF2F5A3A,
                _ => GMD,
            });
            // Width grows by two per extra gene and by three for the marksman tube, then is
            // clamped to between 4 and a gun-width cap. Example: two genes with marksman give
            // 5+2+3=10; with GunW 10 the cap is Fit(10, 0.7, 5, 14)=7, so w=7.
            int w = Clamp(5 + 2 * (n - 1) + (hasMark ? 3 : 0), 4, Fit(cv.St.GunW, 0.7f, 5, 14));
            // With thermal the shield spans rows -5 to -2 (four rows); otherwise it spans -4 to
            // -2.
            int y0 = hasThermal ? -5 : -4, y1 = -2;
            cv.Box(0, y0, w, y1 - y0 + 1, body); // shield
            // The nose column at x=w reaches one row beyond the shield above and below when the
            // marksman tube is present, so it lines up with the tube column.
            for (int y = y0 - (hasMark ? 1 : 0); y <= y1 + (hasMark ? 1 : 0); y++) cv.P(w, y, Light(body, 0.15f), 1); // nose tip, outer edge
            if (hasMark) for (int y = y0 - 1; y <= y1 + 1; y++) cv.P(w + 1, y, Light(body, 0.15f), 1); // extension tube edge
            // The back panel sits one column behind the shield at x=-1 and shares the nose's row
            // range.
            for (int y = y0 + (hasMark ? -1 : 0); y <= y1 + (hasMark ? 1 : 0); y++) cv.P(-1, y, Light(body, 0.1f), 1); // back panel
            cv.P(1, -1, GMD); cv.P(w - 2, -1, GMD); cv.P(1, 0, GMD); cv.P(w - 2, 0, GMD); // mounting rails
            // gene modules, back → front: a separate accessory per gene, spread
            // evenly across the width (generators may stack, too)
            for (int i = 0; i < n; i++)
            {
                // Gene i owns columns i*w/n through (i+1)*w/n-1. Example: w=7 and n=2 give columns
                // 0–2 (mid 1) and 3–6 (mid 4). The slices are contiguous and cover the whole
                // width.
                int ms = i * w / n, me = (i + 1) * w / n - 1, mid = (ms + me) / 2;
                switch (g[i].Id)
                {
                    case "seeker_chip":
                        cv.P(mid, y0 - 1, GMD); cv.P(mid, y0 - 2, GMD); // pointed sensing tip
                        cv.P(mid - 1, y0 - 3, Purple); cv.P(mid, y0 - 3, Purple); cv.P(mid + 1, y0 - 3, Purple);
                        cv.P(mid - 2, y0 - 4, Purple); cv.P(mid + 2, y0 - 4, Purple); // fang dorsals
                        break;
                    case "puppeteer_chip":
                        cv.P(mid, y0 - 1, Wood); cv.P(mid, y0 - 2, Wood); // stalk
                        for (int x = mid - 2; x <= mid + 2; x++) cv.P(x, y0 - 3, WoodL); // bar
                        break;
                    case "lucky_seven":
                        cv.Disc(mid + 0.5f, y0 - 2f, 2.1f, Gold); // spinner knob
                        break;
                    case "thermal_scope":
                        // The thermal tower uses mid±1 plus mid+3 when the slice has a column past
                        // mid. Otherwise the third pixel falls back onto mid itself.
                        cv.P(mid - 1, y0 - 1, body); cv.P(mid + 1, y0 - 1, body); // wide sensor as tower on top
                        if (mid + 3 <= me + 2) cv.P(mid + 3, y0 - 1, body);
                        else cv.P(mid, y0 - 1, body);
                        break;
                    case "laser_sight":
                        // The laser housing is fixed near the nose at columns w-3 and w-2,
                        // whichever slice the gene owns.
                        cv.Box(w - 3, -1, 2, 2, Iron); // side emitter housing (no alignment effect)
                        break;
                }
            }
            ThemeShape(cv, "scope", new Box(0, y0, w - 1, y1));
            cv.Shade();
            // lens: first colour gene leads (and mixes with the rest)
            uint lens = LensOf(g[0].Id, g[0].Accent);
            for (int i = 1; i < n; i++) lens = Mix(lens, LensOf(g[i].Id, g[i].Accent), 1f / (i + 1));
            // The lens column must match the outermost column painted above: w+1 with the marksman
            // extension, w without.
            int tubeX = hasMark ? w + 1 : w; // marksman's lens sits at the tube's tip
            // The lens's top row is lightened so it reads as a highlight.
            for (int y = y0; y <= y1; y++) cv.Tint(tubeX, y, y == y0 ? Light(lens, 0.5f) : lens, 2);
            cv.Tint(-1, (y0 + y1) / 2, Dark(lens, 0.3f), 2);
            // per-module emitters / accessories (on top)
            for (int i = 0; i < n; i++)
            {
                // This must use the same slice formula as the first module loop so the overlays
                // land on the same accessories.
                int ms = i * w / n, me = (i + 1) * w / n - 1, mid = (ms + me) / 2;
                switch (g[i].Id)
                {
                    case "seeker_chip": cv.P(mid, y0 - 3, PurpleL, 2); break;
                    case "puppeteer_chip": cv.P(mid - 2, y0 - 2, Cyan, 4); cv.P(mid + 2, y0 - 2, Cyan, 4); break;
                    case "lucky_seven":
                        cv.P(mid, y0 - 3, Red, 2); cv.P(mid + 1, y0 - 3, Red, 2); cv.P(mid + 1, y0 - 2, Red, 2); cv.P(mid, y0 - 1, Red, 2);
                        break;
                    case "executioner_scope":
                        cv.Tint(mid, y0, Bone, 2); cv.Tint(mid + 1, y0, Bone, 2); cv.Tint(mid - 1, y0, Bone, 2);
                        cv.Tint(mid - 1, y0 + 1, Black, 2); cv.Tint(mid, y0 + 1, Bone, 2); cv.Tint(mid + 1, y0 + 1, Black, 2);
                        break;
                    case "marksman_scope": // brass mount at both the body and the tube's end
                        cv.Tint(mid, y0, Brass, 2); cv.Tint(mid, y1, Brass, 2); cv.Tint(mid + 1, y0, Brass, 2); cv.Tint(mid + 1, y1, Brass, 2);
                        break;
                    case "thermal_scope": // heat gradient along the body's bottom edge
                        // The gradient runs from Fire at the slice's first column to Purple at its
                        // last. Math.Max(1, …) avoids dividing by zero for a one-column slice.
                        for (int x = ms; x <= me; x++) cv.Tint(x, y1, Mix(Fire, Purple, (x - ms) / (float)Math.Max(1, me - ms)), 2);
                        break;
                    case "laser_sight":
                        // The beam dots sit on row 0 at w-1, w, w+1 and w+3, with w+2 left empty.
                        cv.P(w - 1, 0, Red, 2); cv.P(w, 0, Red, 4); cv.P(w + 1, 0, Blood, 4); cv.P(w + 3, 0, Blood, 4);
                        break;
                    default:
                        // The accent is painted only for ids for which LensOf returns 0 when given
                        // accent 0.
                        if (LensOf(g[i].Id, 0) == 0) cv.Tint(mid, y0, g[i].Accent, 2); // 3rd+ shield colours read on the nose
                        break;
                }
            }
            ThemeDetail(cv, "scope", new Box(0, y0, w - 1, y1));
            // The anchor is the horizontal middle of the shield, one row down.
            ax = w / 2f; ay = 1f;
        }

        // ---- magazines (rows; bottom-stacked) --------------------------------
        static void Magazine(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            // drum and quad each choose a foot shape (drum wins if both are present). tube adds
            // cooling pipes, and box lengthens the body by four rows.
            bool box = Has(g, "extended_mag"), drum = Has(g, "scattershot_drum"), quad = Has(g, "speed_loader"), tube = Has(g, "splitter_chamber");
            uint mat = cv.Mat(Lead(g).Id switch
            {
                "splitter_chamber" => Copper,
                "speed_loader" => Steel,
                "scattershot_drum" => GMD,
                "swarm_chamber" => Mix(Brass, Yellow, 0.4f),
                "hot_swap_mag" => Iron,
                "first_strike_mag" => Brass,
                "blank_cartridge_mag" => Bone,
                "blood_magazine" => Crimson,
                _ => GM,
            });
            // Height is 5, plus 4 for extended_mag, plus one per extra gene, clamped to between 4
            // and a gun-height cap. Example: two genes with extended_mag give 10; with GunH 8 the
            // cap is Fit(8, 1.1, 5, 11)=9.
            int h = Clamp(5 + (box ? 4 : 0) + (n - 1), 4, Fit(cv.St.GunH, 1.1f, 5, 11));
            // Rows 0–6 stay put. From row 7 the body shifts one column forward every three rows
            // (rows 7–9 by 1, rows 10–12 by 2), which gives the magazine its rake.
            Func<int, int> off = y => y < 6 ? 0 : (y - 4) / 3;
            // The body is three columns wide. Every row-based paint below adds off(y) to x so it
            // follows the rake.
            for (int y = 0; y < h; y++) for (int x = 0; x < 3; x++) cv.P(x + off(y), y, mat);
            // bot is the shift of the last body row. The baseplate, foot, tubes and foot
            // decorations all use it so they sit under the slanted bottom.
            int bot = off(h - 1);
            // The baseplate sits one row below the body and is five columns wide, overhanging one
            // column on each side.
            for (int x = -1; x <= 3; x++) cv.P(x + bot, h, Dark(mat, 0.2f)); // baseplate
            if (drum) cv.Disc(1.5f + bot, h + 2.5f, 3.3f, GMD); // wide round foot (dark)
            else if (quad) cv.Disc(1.5f + bot, h + 2f, 2.5f, Steel); // round bearing housing
            if (tube) // vertical cooling tube below
            {
                // The cooling tube starts just below whichever foot was drawn: under the drum's
                // larger disc, under the bearing housing, or directly under the baseplate.
                int y = drum ? h + 5 : quad ? h + 4 : h + 1;
                cv.P(-1 + bot, y, Copper); cv.P(-1 + bot, y + 1, Copper); cv.P(3 + bot, y, Copper); cv.P(3 + bot, y + 1, Copper);
            }
            if (Has(g, "hot_swap_mag")) // pull tab up the back
            {
                // The pull tab sits at the body's vertical middle, shifted by that row's rake, and
                // steps one column further back on the row below.
                int cy = h / 2;
                cv.P(-1 + off(cy), cy, Iron); cv.P(-2 + off(cy), cy + 1, Iron);
            }
            ThemeShape(cv, "magazine", new Box(bot, 0, 2 + bot, h - 1));
            cv.Shade();
            // gene modules, top → bottom
            for (int i = 0; i < n; i++)
            {
                // Gene i owns rows i*h/n through (i+1)*h/n-1. Example: h=9 and n=2 give rows 0–3
                // and 4–8.
                int rs = i * h / n, re = (i + 1) * h / n - 1;
                switch (g[i].Id)
                {
                    case "extended_mag":
                        // Bands go on every second row, starting at the slice's first row.
                        for (int y = rs; y <= re; y += 2) for (int x = 0; x < 3; x++) cv.Tint(x + off(y), y, Dark(mat, 0.4f), 2); // scale piping
                        break;
                    case "swarm_chamber":
                        for (int y = rs; y <= re; y++) for (int x = 0; x < 3; x++) cv.Tint(x + off(y), y, (x + y) % 2 == 0 ? Yellow : Dark(Brass, 0.4f), 2);
                        break;
                    case "blood_magazine": // blood column down the middle, bright at the top
                        for (int y = rs; y <= re; y++) cv.Tint(1 + off(y), y, y == rs ? Light(Blood, 0.4f) : Blood, 2);
                        break;
                    case "blank_cartridge_mag": // TWO blank rounds visible through the acrylic
                        // At most the slice's first two rows turn white, and Math.Min keeps a
                        // one-row slice from spilling into the next slice.
                        for (int y = rs; y <= Math.Min(re, rs + 1); y++) for (int x = 0; x < 3; x++) cv.Tint(x + off(y), y, White, 2);
                        cv.Tint(1 + off(rs), rs, Black, 2);
                        break;
                    case "first_strike_mag": // gold strip down the front, bright at the top
                        for (int y = rs; y <= re; y++) cv.Tint(2 + off(y), y, y == rs ? Light(Gold, 0.4f) : Gold, 2);
                        // A single yellow pixel on the slice's last row, in the rear column.
                        cv.Tint(off(re), re, Yellow, 2); // the round dive down
                        break;
                    case "hot_swap_mag":
                        for (int y = rs; y <= re; y += 2) for (int x = 0; x < 3; x++) cv.Tint(x + off(y), y, x == 1 ? FireY : Fire, 2); // heat bands
                        break;
                    case "speed_loader":
                        // The loader's marks are centred on the foot at row h+2, whichever slice
                        // the gene owns. Their layout changes when a drum foot is present.
                        int sx = 1 + bot, sy = h + 2;
                        if (!drum) { cv.P(sx - 1, sy - 1, Black, 2); cv.P(sx + 1, sy - 1, Black, 2); cv.P(sx - 1, sy + 1, Black, 2); cv.P(sx + 1, sy + 1, Black, 2); cv.P(sx, sy, Light(Steel, 0.4f), 2); }
                        else { cv.P(sx - 1, sy, Steel, 2); cv.P(sx + 2, sy, Steel, 2); cv.P(sx, sy - 1, Steel, 2); cv.P(sx + 1, sy + 2, Steel, 2); }
                        break;
                    case "scattershot_drum": // dark hub in the foot with a light glint
                        // The hub is a 2×2 block at the foot, row h+2, offset by bot, and does not
                        // depend on the gene's slice.
                        int hx = 1 + bot, hy = h + 2;
                        cv.P(hx, hy, Black, 2); cv.P(hx + 1, hy, Black, 2); cv.P(hx, hy + 1, Black, 2); cv.P(hx + 1, hy + 1, Black, 2);
                        cv.P(hx - 1, hy - 1, GML, 2);
                        break;
                    case "splitter_chamber": // bright copper stripe down the middle
                        for (int y = rs; y <= re; y++) cv.Tint(1 + off(y), y, Light(Copper, 0.3f), 2);
                        break;
                    default: // extras: accent band across the module's top row
                        // Unlisted genes paint their accent across the three columns of their
                        // slice's top row.
                        for (int k = 0; k < 3; k++) cv.Tint(k + off(rs), rs, g[i].Accent, 2);
                        break;
                }
            }
            ThemeDetail(cv, "magazine", new Box(bot, 0, 2 + bot, h - 1));
            // The anchor is the middle of the three columns at the top row.
            ax = 1.5f; ay = 0f;
        }

        // ---- grips (rows; left-stacked) ---------------------------------------
        static void Grip(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            uint mat = cv.Mat(Lead(g).Id switch
            {
                "burst_trigger" => GMD,
                "adrenaline_grip" => GM,
                "thorn_grip" => 0xFF4A5A2A,
                "quickdraw_holster" => Leather,
                _ => Wood,
            });
            // Height is 6 plus one per extra gene, clamped to between 5 and a gun-height cap.
            // Example: three genes give 8; with GunH 8 the cap is Fit(8, 0.9, 6, 9)=7.
            int h = Clamp(6 + (n - 1), 5, Fit(cv.St.GunH, 0.9f, 6, 9));
            // Rows 0–2 get shift 0, rows 3–5 get -1, rows 6–8 get -2, so the grip leans backward
            // as it goes down.
            Func<int, int> off = y => -(y / 3); // 5deg backswept stock
            for (int y = 0; y < h; y++) for (int x = 0; x < 3; x++) cv.P(x + off(y), y, mat);
            // The heel block is one extra pixel behind the last row, following that row's shift.
            cv.P(-1 + off(h - 1), h - 1, mat); // heel block below the stock
            if (Has(g, "hair_trigger") || Has(g, "burst_trigger")) // trigger hooks in from the front (bottom-left corner)
            {
                // hair_trigger takes precedence, giving a brass guard; burst_trigger alone gives a
                // dark one.
                uint guard = Has(g, "hair_trigger") ? Brass : GMD;
                // The guard is a fixed curve from (3,0) out to x=5 and back to (3,4), independent
                // of h.
                cv.P(3, 0, guard); cv.P(4, 1, guard); cv.P(5, 2, guard); cv.P(5, 3, guard); cv.P(4, 4, guard); cv.P(3, 4, guard);
            }
            if (Has(g, "thorn_grip")) // rubberised nubs down the arc
            {
                // Nubs go one column behind every odd row, following the backswept shift.
                for (int y = 1; y < h; y += 2) cv.P(-1 + off(y), y, 0xFF6A7A3A);
            }
            ThemeShape(cv, "grip", new Box(0, 0, 2, h - 1));
            cv.Shade();
            // gene modules, top → bottom along the stock
            for (int i = 0; i < n; i++)
            {
                int rs = i * h / n, re = (i + 1) * h / n - 1;
                switch (g[i].Id)
                {
                    case "hair_trigger": // trigger blade at the top
                        // The trigger blades for both trigger genes are fixed at column 3, inside
                        // the guard, and ignore the gene's slice.
                        cv.P(3, 2, GMD, 2); cv.P(3, 3, Dark(GMD, 0.3f), 2);
                        break;
                    case "burst_trigger": // red trigger blade
                        cv.P(3, 1, Red, 2); cv.P(3, 2, Red, 2); cv.P(3, 3, Red, 2);
                        break;
                    case "quickdraw_holster": // stitch pattern over the lower half
                        // Stitching starts at the later of the slice's first row and h/2-1, and
                        // runs to the grip's bottom rather than the slice's end.
                        for (int y = Math.Max(rs, h / 2 - 1); y < h; y++) for (int x = 0; x < 3; x++) cv.Tint(x + off(y), y, (x + y) % 3 == 0 ? Tan : Leather, 2);
                        break;
                    case "thorn_grip": // bone tips on the nubs
                        // The bone tips go one column further back than the nubs drawn earlier, on
                        // the same odd rows.
                        for (int y = 1; y < h; y += 2) cv.P(-2 + off(y), y, Bone, 2);
                        break;
                    case "adrenaline_grip": // tricolour band across the middle of the section
                        // The band needs three rows starting at mid. Capping mid at h-3 keeps
                        // mid+2 on the grip's last row or above.
                        int mid = Math.Min(rs + 1, h - 3);
                        cv.Tint(1 + off(mid), mid, White, 2);
                        cv.Tint(1 + off(mid + 1), mid + 1, Toxic, 2);
                        cv.Tint(1 + off(mid + 2), mid + 2, Green, 2);
                        break;
                    default:
                        // Unlisted genes paint one accent pixel in the middle column of their
                        // slice's top row.
                        cv.Tint(1 + off(rs), rs, g[i].Accent, 2); // extras: accent strip at the module's top
                        break;
                }
            }
            ThemeDetail(cv, "grip", new Box(0, 0, 2, h - 1));
            ax = 1.5f; ay = 0f;
        }

        // ---- stocks (columns; right-stacked) ---------------------------------
        static void Stock(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            bool iron = Has(g, "titan_frame");
            uint mat = cv.Mat(Lead(g).Id switch
            {
                "sentry_stock" => GM,
                "kevlar_lining" => 0xFF4A4A30,
                "titan_frame" => Iron,
                "titanium_frame" => Steel,
                "featherweight_boots" => Alu,
                "padded_stock" => Wood,
                _ => Wood,
            });
            Style sg = cv.St;
            // Width is 6 plus two per extra gene, clamped to between 5 and a gun-width cap.
            // Example: two genes give 8; with GunW 10 the cap is Fit(10, 0.6, 6, 12)=6.
            int w = Clamp(6 + 2 * (n - 1), 5, Fit(cv.St.GunW, 0.6f, 6, 12));
            // heel[x] holds the lowest painted row for each column index x from 0 to w-1. Later
            // decorations use it to stay inside the silhouette.
            int[] heel = new int[w + 1];
            int top = iron ? -2 : -1; // the iron brace rises a tile above the top rail
            for (int x = 0; x < w; x++)
            {
                // Column index x=0 is drawn at canvas x=-1, and the stock extends leftward to -w.
                int cx = -1 - x; // column index from the stock's pivot end (distal first)
                float t = x / (float)Math.Max(1, w - 1);
                // The heel drops linearly from row 1 at x=0 to row 4 (row 5 for the iron frame) at
                // the far end. Example: w=6 and x=2 give t=0.4, so 1+1.2 rounds to 2.
                heel[x] = (int)Math.Round(1f + t * (iron ? 4f : 3f));
                // The Music theme adds a sine bulge: 0 at t=0, rising to about 2 near the middle,
                // and back to 0 from t≈0.87 on, where Math.Min caps the angle at π.
                if (sg.Theme == PartForge.Theme.Music) heel[x] += (int)Math.Round(2.2 * Math.Sin(Math.PI * Math.Min(1f, t * 1.15f)));
                else if (sg.Theme == PartForge.Theme.Frontier && t > 0.6f) heel[x] += 1; // taller recurve
                for (int y = top; y <= heel[x]; y++) cv.P(cx, y, mat);
            }
            if (Has(g, "padded_stock")) // cushion dressed on
            {
                // The cushion is two columns beyond the far end (x=-1-w and -2-w). It reaches one
                // row past the top and one row past the far column's heel.
                for (int px = 0; px < 2; px++) for (int y = top - 1; y <= heel[w - 1] + 1; y++) cv.P(-1 - w - px, y, Crimson);
            }
            if (Has(g, "sentry_stock")) // small top nab sensor
            {
                // The gene array is copied so Array.FindIndex can search it. Math.Max turns a
                // not-found -1 into slice 0.
                int i = Math.Max(0, Array.FindIndex(ToArr(g), x => x.Id == "sentry_stock"));
                // ms is the canvas column at the centre of that gene's slice. Example: w=6, n=2
                // and i=1 give (3+6)/2=4, so ms=-5.
                int ms = -1 - (i * w / n + (i + 1) * w / n) / 2;
                cv.Disc(ms + 0.5f, top - 1.5f, 1.7f, GM);
                cv.P(ms + 2, top - 2, GMD); cv.P(ms + 3, top - 2, GMD);
            }
            ThemeShape(cv, "stock", new Box(-w, top, -1, heel[w - 1]));
            cv.Shade();
            // gene modules along the column arc
            for (int i = 0; i < n; i++)
            {
                // Gene i owns column indices i*w/n through (i+1)*w/n-1, with the same slicing as
                // the sentry sensor position.
                int ss = i * w / n, se = (i + 1) * w / n - 1;
                for (int x = ss; x <= se; x++)
                {
                    int cx = -1 - x;
                    switch (g[i].Id)
                    {
                        case "sentry_stock":
                            break; // handled pre-loop
                        case "featherweight_boots": // snap-in lightening windows up the backswept spine
                            // Windows are cut on every third column index (x%3==1), through the
                            // rows strictly between top and that column's heel.
                            if (x % 3 == 1) { for (int y = top + 1; y < heel[x]; y++) cv.Tint(cx, y, Black, 2); }
                            break;
                        case "titanium_frame":
                            if (x % 3 == 0) cv.Tint(cx, (top + heel[x]) / 2, White, 2); // silver seams
                            break;
                        case "titan_frame": // gold plates inset along the spine
                            cv.Tint(cx, top, Gold, 2); cv.Tint(cx, heel[x], GoldD, 2);
                            break;
                        case "kevlar_lining": // dark fibre weave along the face
                            for (int y = top + 1; y < heel[x]; y++) if ((x + y) % 2 == 0) cv.Tint(cx, y, Dark(mat, 0.4f), 2);
                            break;
                        case "padded_stock": // dark seam at the module's front column
                            // The seam is painted only on the slice's first column.
                            for (int y = top; y <= heel[x]; y++) if (x == ss) cv.Tint(cx, y, WoodD, 2);
                            break;
                        default:
                            if (x == ss) for (int y = top; y <= heel[x]; y++) cv.Tint(cx, y, g[i].Accent, 2); // extras: coloured plank line
                            break;
                    }
                }
            }
            // The cushion's highlight is on its top row, in the column nearer the stock.
            if (Has(g, "padded_stock")) cv.P(-1 - w - 1, top, Light(Crimson, 0.4f), 2);
            if (Has(g, "sentry_stock"))
            {
                // This repeats the earlier index and centre computation, so the red dot lands on
                // the sensor disc drawn before shading.
                int i = Math.Max(0, Array.FindIndex(ToArr(g), x => x.Id == "sentry_stock"));
                int ms = -1 - (i * w / n + (i + 1) * w / n) / 2;
                cv.P(ms, top - 2, Red, 2);
            }
            ThemeDetail(cv, "stock", new Box(-w, top, -1, heel[w - 1]));
            // The anchor is at the stock's pivot end at x=0, half a row down.
            ax = 0f; ay = 0.5f;
        }

        /// <summary>
        /// With no known gun size (zero or less) the cap is hi. Otherwise it is the scaled size,
        /// rounded and clamped to between lo and hi. Example: Fit(10, 0.7, 5, 14) gives 7.
        /// </summary>
        static int Fit(int gunSize, float frac, int lo, int hi) => gunSize > 0 ? Clamp((int)Math.Round(gunSize * frac), lo, hi) : hi;
        /// <summary>
        /// Copies the list into a fresh array so array-only helpers such as Array.FindIndex can be
        /// used on it.
        /// </summary>
        static Gene[] ToArr(IList<Gene> g) { var a = new Gene[g.Count]; g.CopyTo(a, 0); return a; }

        // Power-core colouring helper.
        static uint CoreColour(string id, uint accent) => id switch
        {
            "cryo_coil" => Ice,
            "tesla_coil" => Yellow,
            "pulse_core" => Green,
            "overclocked_bolt" => Pink,
            "glass_core" => IceL,
            "laser_emitter" => 0xFFFF5A5A,
            "hive_core" => 0xFFFFC832,
            "vampire_core" => Crimson,
            "storm_caller" => 0xFF2A3A7A,
            "blizzard_engine" => 0xFFBDEFFF,
            "demolition_core" => 0xFF7A1A1A,
            "black_hole_core" => Black,
            "blink_core" => Purple,
            "spin_motor" => Gold,
            _ => accent,
        };

        // cores (box) — central housing sized by the gene count, capped on
        // short guns; modules: side-by-side colour cells across the housing's width
        static void Core(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            // housing grows with the gene count
            int w = n switch { 3 => 7, 2 => 6, 1 => 5, _ => 8 };
            int h = n >= 4 ? 6 : 5;
            // On guns from 1 to 10 rows tall, the housing is capped at 6 by 5. An unknown height
            // of 0 leaves it uncapped.
            if (cv.St.GunH > 0 && cv.St.GunH < 11) { w = Math.Min(w, 6); h = Math.Min(h, 5); }
            bool glass = Lead(g).Id == "glass_core";
            uint body = cv.Mat(glass ? 0xFF9AB0C0 : Iron);
            cv.Box(0, 0, w, h, body);
            // The four removed corners are the housing's corner pixels at columns 0 and w-1 and
            // rows 0 and h-1.
            cv.Erase(0, 0); cv.Erase(w - 1, 0); cv.Erase(0, h - 1); cv.Erase(w - 1, h - 1); // chamfered corners
            // Gold studs go on every second column, one row above and one row below the housing.
            if (Has(g, "spin_motor")) for (int x = 1; x < w - 1; x += 2) { cv.P(x, -1, Gold); cv.P(x, h, Gold); }
            if (Has(g, "overclocked_bolt")) { cv.P(1, -1, GMD); cv.P(w - 2, -1, GMD); }
            // Either coil gene adds copper terminals one column outside each side, on the middle
            // row.
            if (Has(g, "tesla_coil") || Has(g, "cryo_coil")) { cv.P(-1, h / 2, Copper); cv.P(w, h / 2, Copper); }
            ThemeShape(cv, "core", new Box(0, 0, w - 1, h - 1));
            cv.Shade();
            // Colour cells fill the area inside a one-pixel rim: columns 1 to w-2 and rows 1 to
            // h-2.
            int iw = w - 2, ih = h - 2;
            for (int i = 0; i < n; i++)
            {
                // Cells split the inner width by integer division. Example: iw=6 and n=4 give
                // columns 1, 2–3, 4 and 5–6. Math.Max keeps each cell at least one column wide, so
                // when n exceeds iw some cells share columns and later genes paint over earlier
                // ones.
                int ms = 1 + i * iw / n, me = Math.Max(ms, 1 + (i + 1) * iw / n - 1);
                uint d = CoreColour(g[i].Id, g[i].Accent);
                // Each cell's top row is lightened.
                for (int x = ms; x <= me; x++) for (int y = 1; y <= ih; y++) cv.P(x, y, y == 1 ? Light(d, 0.25f) : d, 2);
                // (cx, cy) is the cell's centre. The accents below use it and check against ms, me
                // and ih before stepping beside it.
                int cx = (ms + me) / 2, cy = 1 + ih / 2;
                switch (g[i].Id) // per-module event emitters
                {
                    // Besides its cell speck, cryo frosts the left and right rim columns on every
                    // second row.
                    case "cryo_coil": cv.P(cx, 1, White, 2); for (int y = 0; y < h; y += 2) { cv.Tint(0, y, Ice, 2); cv.Tint(w - 1, y, Ice, 2); } break;
                    // Tesla draws a spark above the housing and copper ticks on every second
                    // column of the top rim.
                    case "tesla_coil": cv.P(cx, -1, Yellow, 4); cv.P(cx + 1, -2, FireY, 4); for (int x = 1; x < w - 1; x += 2) cv.Tint(x, 0, Copper, 2); break;
                    // The bottom speck drops back onto cy when cy+1 would leave the inner rows.
                    case "pulse_core": cv.P(ms, cy, GreenD, 2); if (me > ms) cv.P(me, cy, GreenD, 2); cv.P(cx, cy - 1, GreenD, 2); cv.P(cx, cy + 1 <= ih ? cy + 1 : cy, White, 2); break;
                    case "overclocked_bolt": cv.P(cx, cy, White, 2); cv.P(1, -2, Fire, 4); break; // lightning flash
                    case "glass_core": cv.P(ms, 1, White, 2); if (ih > 1) cv.P(Math.Min(ms + 1, me), 2, White, 2); break; // frost specks
                    case "laser_emitter": cv.P(cx, cy, Red, 2); cv.P(cx, cy - 1, 0xFFFFB0B0, 2); break; // beam eye
                    case "hive_core": for (int x = ms; x <= me; x++) for (int y = 1; y <= ih; y++) if ((x + y) % 2 == 0) cv.P(x, y, Dark(0xFFFFC832, 0.5f), 2); break; // hex weave
                    case "vampire_core": cv.P(ms, ih, White, 2); if (me > ms) cv.P(me, ih, White, 2); break; // fang specks
                    case "storm_caller": cv.P(cx, 1, Yellow, 2); cv.P(cx + (me > ms ? 1 : 0), 2, Yellow, 2); if (ih > 2) cv.P(cx, 3, Yellow, 2); break;
                    case "blizzard_engine": cv.P(cx, cy, White, 2); cv.P(cx, cy - 1, IceL, 2); if (cy + 1 <= ih) cv.P(cx, cy + 1, IceL, 2); break; // snowflake specks
                    // Red stripes fill the cell's columns at odd offsets from ms, through every
                    // inner row.
                    case "demolition_core": for (int x = ms; x <= me; x++) if ((x - ms) % 2 == 1) for (int y = 1; y <= ih; y++) cv.P(x, y, Red, 2); // riveted finish
                        // The headlight is drawn above the housing, at rows -1 and -2, over the
                        // cell's centre column.
                        cv.P(cx, -1, WoodD); cv.P(cx, -2, FireY, 4); break; // charge headlight
                    case "black_hole_core": cv.P(cx, cy, Purple, 2); if (me > ms) cv.P(me, cy, PurpleL, 2); break;
                    // The second speck moves onto cy when cy-1 would fall on the rim row.
                    case "blink_core": cv.P(cx, cy, White, 2); cv.P(cx, cy - 1 >= 1 ? cy - 1 : cy, PurpleL, 2); break;
                    case "spin_motor": cv.P(cx, cy, GoldD, 2); break; // gold axle bolt
                }
            }
            ThemeDetail(cv, "core", new Box(0, 0, w - 1, h - 1));
            // The anchor is the centre of the housing.
            ax = w / 2f; ay = h / 2f;
        }
    }
}
