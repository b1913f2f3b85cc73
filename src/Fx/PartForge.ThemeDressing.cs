/*
 * Picks theme-specific extra marks for weapon part slots in two passes, and a themed casing color.
 * ThemeShape and ThemeDetail both take a canvas, a slot name and a Box, read the style from cv.St,
 * then branch first on the slot name and then on the style's Theme. A null slot, an unknown slot
 * name or an unlisted theme produces no calls. Most coordinates are offsets from the Box fields,
 * often one to three steps past X0, X1, Y0 or Y1. Several ThemeShape branches feed cv.Get values
 * from the slot into later calls, and several ThemeDetail branches reuse cells that ThemeShape
 * targets. That makes ThemeDetail's result depend on ThemeShape having run first for the same slot
 * and box.
 */
using System;
using UnityEngine;
namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        /// <summary>
        /// Many branches read cv.Get at a box coordinate and pass the result, sometimes through
        /// Dark or Mix, to a call at a neighbouring coordinate. The slot's own pixels therefore
        /// need to be on the canvas already, or these marks copy whatever is there.
        /// </summary>
        internal static void ThemeShape(Cv cv, string slot, Box b)
        {
            // trim is used only by the Toy scope and Toy magazine branches below.
            var s = cv.St; uint trim = TrimOf(s);
            // Returning here keeps the switch from reading Length on a null slot. cv.St has
            // already been read by this point.
            if (slot == null) return;
            // Length, then one character, act as a prefilter. Every branch still compares the full
            // string, so only scope, stock, core, grip, barrel, magazine and underbarrel lead to
            // any drawing.
            switch (slot.Length)
            {
                case 5:
                    // slot[1] splits the two five-letter names: 'c' for scope and 't' for stock.
                    switch (slot[1])
                    {
                        case 'c': if (slot != "scope") break;
                            switch (s.Theme)
                            {
                                // Music scope: each column's cv.Get value at row Y0 is sent to row
                                // Y0-1. Then every second column from X0+1 to X1-1 gets a mark on
                                // row Y0-2; with X0=2 and X1=8 those are columns 3, 5 and 7.
                                case Theme.Music: for (int i = b.X0; i <= b.X1; i++) cv.P(i, b.Y0 - 1, cv.Get(i, b.Y0)); for (int i = b.X0 + 1; i <= b.X1 - 1; i += 2) cv.P(i, b.Y0 - 2, Light(Bone, 0.1f)); break;
                                // An Accent of 0 counts as unset and falls back to Purple. The
                                // same zero-means-unset check recurs throughout this file.
                                case Theme.Arcane: cv.Disc(b.Cx + 0.5f, b.Y0 - 2.2f, 1.9f, s.Accent != 0 ? Light(s.Accent, 0.2f) : Purple); break;
                                // The stamp rows are five characters wide and start at Cx-2, so
                                // they span Cx-2 to Cx+2 on rows Y0-3 and Y0-2.
                                case Theme.Royal: cv.Stamp(b.Cx - 2, b.Y0 - 3, new[] { "g.g.g", "ggggg" }, "g", new[] { Gold }); break;
                                // The width is half of W, but never less than 2: W=3 gives 1,
                                // raised to 2; W=10 gives 5.
                                case Theme.Heavy: cv.Box(b.X0 + 1, b.Y0 - 2, Math.Max(2, b.W / 2), 2, Dark(cv.Get(b.X0 + 1, b.Y0), 0.1f)); break;
                                case Theme.Ice: cv.P(b.Cx, b.Y0 - 1, Ice); cv.P(b.Cx, b.Y0 - 2, IceL); cv.P(b.Cx + 1, b.Y0 - 1, Ice); break;
                                // Both calls read (X0+1, Y0), which neither call writes, so the
                                // two stacked cells get the same darkened value.
                                case Theme.Fire: cv.P(b.X0 + 1, b.Y0 - 1, Dark(cv.Get(b.X0 + 1, b.Y0), .3f)); cv.P(b.X0 + 1, b.Y0 - 2, Dark(cv.Get(b.X0 + 1, b.Y0), .3f)); break;
                                // ThemeDetail's Organic and Bone scope branch later targets (X1+2,
                                // Cy) and (X1+2, Cy+1), next to this disc's centre at (X1+1.5,
                                // Cy+0.5).
                                case Theme.Organic: case Theme.Bone: cv.Disc(b.X1 + 1.5f, b.Cy + 0.5f, 2.1f, White); break;
                                case Theme.Toy: cv.Disc(b.X1 + 1f, b.Cy + .5f, 1.8f, Light(trim, 0.2f)); break;
                            }
                            break;
                        case 't': if (slot != "stock") break;
                            switch (s.Theme)
                            {
                                // Only rows where cv.On holds at column X0 get a Brass cell in
                                // column X0-1. The added column therefore follows those rows, not
                                // the whole Y0..Y1 range.
                                case Theme.Frontier: for (int i = b.Y0; i <= b.Y1; i++) if (cv.On(b.X0, i)) cv.P(b.X0 - 1, i, Brass); break;
                                case Theme.Bone: for (int i = b.X0 + 1; i <= b.X1; i += 2) cv.P(i, b.Y0 - 1, Bone); break;
                                case Theme.Military: for (int i = b.Y0; i <= b.Y1; i++) if (cv.On(b.X0, i)) cv.P(b.X0 - 1, i, Black); break;
                                // Two values from row Y0 go to row Y0-1, and one more goes to
                                // Y0-2, all near X0.
                                case Theme.SciFi: cv.P(b.X0 + 1, b.Y0 - 1, cv.Get(b.X0 + 1, b.Y0)); cv.P(b.X0 + 2, b.Y0 - 1, cv.Get(b.X0 + 2, b.Y0)); cv.P(b.X0 + 1, b.Y0 - 2, cv.Get(b.X0 + 1, b.Y0)); break;
                                case Theme.Organic: cv.P(b.Cx, b.Y0 - 1, 0xFF5AB84AU); cv.P(b.Cx - 1, b.Y0 - 2, 0xFF7AD84AU); break;
                                case Theme.Arcane: case Theme.Royal: for (int i = b.Y0; i <= b.Y1; i++) if (cv.On(b.X0, i)) cv.P(b.X0 - 1, i, Gold); break;
                                // One column at X0-1 runs from Y0-1 to Y1+1, two cells longer than
                                // the box. It uses one value throughout, read from (X0, Cy) and
                                // darkened.
                                case Theme.Heavy: for (int i = b.Y0 - 1; i <= b.Y1 + 1; i++) cv.P(b.X0 - 1, i, Dark(cv.Get(b.X0, b.Cy), .2f)); break;
                            }
                            break;
                    }
                    break;
                case 4:
                    // slot[0] splits the two four-letter names: 'c' for core and 'g' for grip.
                    switch (slot[0])
                    {
                        case 'c': if (slot != "core") break;
                            switch (s.Theme)
                            {
                                // The cv.Get value at the X0 end of row Cy goes one cell past X0,
                                // and the X1 end's value goes one cell past X1.
                                case Theme.SciFi: case Theme.Void: cv.P(b.X0 - 1, b.Cy, cv.Get(b.X0, b.Cy)); cv.P(b.X1 + 1, b.Cy, cv.Get(b.X1, b.Cy)); break;
                                // Gold goes at rows Y0-1 and Y1+1 in columns X0 and X1, one cell
                                // beyond each corner.
                                case Theme.Arcane: case Theme.Royal: cv.P(b.X0, b.Y0 - 1, Gold); cv.P(b.X1, b.Y0 - 1, Gold); cv.P(b.X0, b.Y1 + 1, Gold); cv.P(b.X1, b.Y1 + 1, Gold); break;
                                // Listing Toy and Heavy with a bare break has the same effect as
                                // leaving them out.
                                case Theme.Toy: break;
                                // Only rows Y0+1 to Y1-1 are covered, so a box spanning 5 rows
                                // gets 3 rows on each side.
                                case Theme.Music: for (int y2 = b.Y0 + 1; y2 <= b.Y1 - 1; y2++) { cv.P(b.X0 - 1, y2, Dark(cv.Get(b.X0, y2), .2f)); cv.P(b.X1 + 1, y2, Dark(cv.Get(b.X1, y2), .2f)); } break;
                                case Theme.Junk: cv.P(b.X1 + 1, b.Cy, 0xFF9A9A90U); break;
                                case Theme.Heavy: break;
                            }
                            break;
                        case 'g': if (slot != "grip") break;
                            switch (s.Theme)
                            {
                                // The x offset subtracts Y1/3 with integer division: X0=4 and Y1=7
                                // give 4-1-2=1. The result is a 3×1 bar on row Y1+1, Gold for
                                // Royal and Brass for Frontier.
                                case Theme.Frontier: case Theme.Royal: cv.Box(b.X0 - 1 - b.Y1 / 3, b.Y1 + 1, 3, 1, s.Theme == Theme.Royal ? Gold : Brass); break;
                                // The column X1+1-y/3 drops by one every three rows. With X1=6,
                                // y=3 gives 6 and y=7 gives 5. Only every second row from Y0+1 is
                                // marked.
                                case Theme.Bone: for (int y = b.Y0 + 1; y <= b.Y1; y += 2) cv.P(b.X1 + 1 - y / 3, y, Bone); break;
                                // This uses the same Y1/3 shift as the Frontier and Royal bar, but
                                // gives a 4×2 block starting at row Y1, colored from (X0, Y1-1).
                                case Theme.Military: case Theme.Heavy: cv.Box(b.X0 - 1 - b.Y1 / 3, b.Y1, 4, 2, Dark(cv.Get(b.X0, b.Y1 - 1), .2f)); break;
                                case Theme.SciFi: case Theme.Organic: case Theme.Arcane: break;
                                // Four Leather cells sit at (X0-2, Y1+1), (X0-3, Y1+2), (X0-1,
                                // Y1+2) and (X0-2, Y1+3), a diamond around (X0-2, Y1+2).
                                case Theme.Music: cv.P(b.X0 - 2, b.Y1 + 1, Leather); cv.P(b.X0 - 3, b.Y1 + 2, Leather); cv.P(b.X0 - 2, b.Y1 + 3, Leather); cv.P(b.X0 - 1, b.Y1 + 2, Leather); break;
                            }
                            break;
                    }
                    break;
                case 6:
                    // Of the six-letter names, only barrel is handled here. ThemeDetail also
                    // accepts muzzle.
                    if (slot != "barrel") break;
                    switch (s.Theme)
                    {
                        case Theme.Organic: case Theme.Fire: case Theme.Ice: case Theme.Toy: break;
                        // Every fourth column from X0+1: with X0=2 and X1=12 that is 3, 7 and 11.
                        case Theme.Music: for (int x = b.X0 + 1; x <= b.X1; x += 4) cv.P(x, b.Y0 - 1, Light(Wood, .2f)); break;
                        // The columns are X0+2, X0+6 and so on up to X1-1, on rows Y0-1 and Y1+1.
                        // ThemeDetail's SciFi barrel uses exactly these cells with acc.
                        case Theme.SciFi: for (int x = b.X0 + 2; x <= b.X1 - 1; x += 4) { cv.P(x, b.Y0 - 1, Dark(cv.Get(x, b.Y0), .2f)); cv.P(x, b.Y1 + 1, Dark(cv.Get(x, b.Y1), .2f)); } break;
                        // Columns are every fifth from X0+1, spanning Y0-1 to Y1+1, each colored
                        // from its own (x, Cy) value. ThemeDetail's Heavy barrel reads row Y0-1 of
                        // these same columns.
                        case Theme.Heavy: for (int x = b.X0 + 1; x <= b.X1; x += 5) for (int y = b.Y0 - 1; y <= b.Y1 + 1; y++) cv.P(x, y, Dark(cv.Get(x, b.Cy), .15f)); break;
                        case Theme.Bone: for (int x = b.X0 + 1; x <= b.X1; x += 3) cv.P(x, b.Y0 - 1, Bone); break;
                        // A single Gold column at X0+1, extended one cell past Y0 and Y1.
                        case Theme.Arcane: case Theme.Royal: for (int y = b.Y0 - 1; y <= b.Y1 + 1; y++) cv.P(b.X0 + 1, y, Gold); break;
                        case Theme.Junk: for (int y = b.Y0 - 1; y <= b.Y1 + 1; y++) cv.P(b.X0 + 2, y, 0xFF8A8A84U); break;
                    }
                    break;
                case 8:
                    if (slot != "magazine") break;
                    switch (s.Theme)
                    {
                        // Frontier adds anything only when s.Double is set. It then draws two
                        // bars, one wide and two tall, at X0 and X0+2 starting at row Y1+1.
                        case Theme.Frontier: if (!s.Double) break; cv.Box(b.X0, b.Y1 + 1, 1, 2, Red); cv.Box(b.X0 + 2, b.Y1 + 1, 1, 2, Red); break;
                        // The stamp rows narrow from five to three to one 'p', starting at (X0-1,
                        // Y1+1). The color is Accent, or Red when Accent is 0.
                        case Theme.Music: cv.Stamp(b.X0 - 1, b.Y1 + 1, new[] { "ppppp", ".ppp.", "..p.." }, "p", new[] { s.Accent != 0 ? s.Accent : Red }); break;
                        case Theme.Organic: cv.Disc(b.Cx + 0.5f, b.Y1 - 0.5f, 2.6f, Mix(cv.Get(b.Cx, b.Cy), Pink, 0.35f)); break;
                        case Theme.Arcane: cv.Disc(b.Cx + 0.5f, b.Y1 + 1.5f, 2.4f, Mix(0xFFB8C8E8U, s.Accent != 0 ? s.Accent : Purple, 0.4f)); break;
                        case Theme.Bone: for (int y = b.Y0 + 1; y <= b.Y1; y += 2) cv.P(b.X0 - 1, y, Bone); break;
                        // For rows Y0+1 to Y1, the value at column X1 is repeated one column
                        // further out.
                        case Theme.Heavy: for (int y = b.Y0 + 1; y <= b.Y1; y++) cv.P(b.X1 + 1, y, cv.Get(b.X1, y)); break;
                        case Theme.Toy: cv.Disc(b.Cx + 0.5f, b.Y1 + 1.5f, 2f, Light(trim, .15f)); break;
                    }
                    break;
                // Lengths 7, 9, 10 and 11 all land here, but only the eleven-letter underbarrel
                // passes the check.
                case 10: case 11: case 7: case 9:
                    if (slot == "underbarrel") switch (s.Theme)
                        {
                            // The box is at most 5 wide and 3 tall, anchored at (X0, Y0). When
                            // Body is 0 both Mix inputs are Wood.
                            case Theme.Frontier: cv.Box(b.X0, b.Y0, Math.Min(5, b.W), 3, Mix(Wood, s.Body != 0 ? s.Body : Wood, 0.3f)); break;
                            // Every second column from X0 gets a darkened copy of its row-Y0 value
                            // on row Y0-1.
                            case Theme.Military: for (int x = b.X0; x <= b.X1; x += 2) cv.P(x, b.Y0 - 1, Dark(cv.Get(x, b.Y0), .1f)); break;
                            case Theme.Music: cv.P(b.X0 - 1, b.Y1 + 1, Chrome); cv.P(b.X0 - 2, b.Y1 + 2, Chrome); cv.P(b.X0 - 3, b.Y1 + 2, Chrome); break;
                            case Theme.Bone: for (int x = b.X0; x <= b.X1; x += 2) cv.P(x, b.Y1 + 1, Bone); break;
                            case Theme.SciFi: case Theme.Arcane: case Theme.Organic: break;
                        }
                    break;
            }
        }

        /// <summary>
        /// This second pass mostly calls cv.Tint, plus some cv.P calls, each with a trailing 2 or
        /// 4. Several branches hit cells that ThemeShape's matching branch targets, so the order of
        /// the two passes matters. trim is computed here too.
        /// </summary>
        internal static void ThemeDetail(Cv cv, string slot, Box b)
        {
            var s = cv.St; uint trim = TrimOf(s);
            // A nonzero Accent is lightened by 0.3. A zero Accent gives plain Cyan with no
            // lightening.
            uint acc = s.Accent != 0 ? Light(s.Accent, 0.3f) : Cyan;   // accent-only stamps
            if (slot == null) return;
            switch (slot.Length)
            {
                case 6:
                    // Both six-letter names get past this check, and the if/else below then splits
                    // barrel from muzzle.
                    if (slot != "barrel" && slot != "muzzle") break;
                    if (slot == "barrel") switch (s.Theme)
                        {
                            // Row Cy is covered across the full width. Row Cy+1 is added only when
                            // H is at least 4.
                            case Theme.Music: for (int x = b.X0; x <= b.X1; x++) { cv.Tint(x, b.Cy, 0xFFF0E8D0U, 2); if (b.H >= 4) cv.Tint(x, b.Cy + 1, 0xFFD8D0B8U, 2); } break;
                            case Theme.SciFi: for (int x = b.X0 + 2; x <= b.X1 - 1; x += 4) { cv.P(x, b.Y0 - 1, acc, 2); cv.P(x, b.Y1 + 1, acc, 2); } break;
                            // This reads row Y0-1 at the same columns as ThemeShape's Heavy bands
                            // (X0+1, X0+6 and so on). The lightened value is taken from whatever
                            // those bands left.
                            case Theme.Heavy: for (int x = b.X0 + 1; x <= b.X1; x += 5) cv.P(x, b.Y0 - 1, Light(cv.Get(x, b.Y0 - 1), 0.4f), 2); break;
                            case Theme.Void: cv.P(b.X1, b.Cy, PurpleL, 4); break;
                        }
                    else switch (s.Theme)
                        {
                            // Column X1 gets Black on rows Y0+1 to Y1-1, and then Cy gets a second
                            // call with lightened Brass. When Cy is inside that range, the Brass
                            // call comes last.
                            case Theme.Music: for (int y = b.Y0 + 1; y <= b.Y1 - 1; y++) cv.Tint(b.X1, y, Black, 2); cv.Tint(b.X1, b.Cy, Light(Brass, .3f), 2); break;
                            case Theme.SciFi: case Theme.Void: cv.P(b.X1 + 1, b.Cy, acc, 4); cv.P(b.X1 + 2, b.Cy, Light(acc, 0.4f), 4); break;
                            case Theme.Fire: cv.P(b.X1 + 1, b.Cy, Fire, 4); cv.P(b.X1 + 2, b.Cy, FireY, 4); cv.P(b.X1 + 1, b.Cy - 1, FireY, 4); break;
                            case Theme.Ice: cv.P(b.X1 + 1, b.Y0, IceL, 2); cv.P(b.X1 + 1, b.Y1, IceL, 2); cv.P(b.X1 + 2, b.Y0 + 1, Ice, 2); break;
                            case Theme.Organic: cv.P(b.X1 + 1, b.Y0 - 1, Pink, 2); cv.P(b.X1 + 1, b.Y1 + 1, Pink, 2); cv.P(b.X1 + 2, b.Cy, Yellow, 2); break;
                            case Theme.Bone: for (int y = b.Y0; y <= b.Y1; y += 2) cv.P(b.X1 + 1, y, Bone, 2); break;
                            // A plus shape around (X1+2, Cy): White in the middle and Gold on its
                            // four neighbours.
                            case Theme.Arcane: case Theme.Royal: cv.P(b.X1 + 2, b.Cy, White, 4); cv.P(b.X1 + 2, b.Cy - 1, Gold, 4); cv.P(b.X1 + 2, b.Cy + 1, Gold, 4); cv.P(b.X1 + 1, b.Cy, Gold, 4); cv.P(b.X1 + 3, b.Cy, Gold, 4); break;
                            case Theme.Toy: cv.P(b.X1 + 1, b.Cy, Tan, 2); cv.P(b.X1 + 2, b.Cy, Tan, 2); cv.P(b.X1 + 2, b.Cy + 1, Dark(Tan, .2f), 2); break;
                            case Theme.Frontier: for (int y = b.Y0; y <= b.Y1; y++) cv.Tint(b.X1, y, Brass, 2); break;
                            case Theme.Military: for (int x = b.X0 + 1; x <= b.X1; x += 2) cv.Tint(x, b.Cy, Black, 2); break;
                            // Row parity picks the color along column X0+1: even y gets the first
                            // literal and odd y gets the second.
                            case Theme.Junk: for (int y = b.Y0; y <= b.Y1; y++) cv.Tint(b.X0 + 1, y, (y & 1) == 0 ? 0xFFB8B8ACU : 0xFF9A9A90U, 2); break;
                        }
                    break;
                case 5:
                    switch (slot[1])
                    {
                        case 'c': if (slot != "scope") break;
                            switch (s.Theme)
                            {
                                // These are the same row Y0-2 cells that ThemeShape's Music scope
                                // marks, plus Green at (X1, Cy).
                                case Theme.Music: for (int x = b.X0 + 1; x <= b.X1 - 1; x += 2) cv.Tint(x, b.Y0 - 2, White, 2); cv.Tint(b.X1, b.Cy, Green, 2); break;
                                // A bar on row Y0-3 from X0+1 to X1-1, with single cells on row
                                // Y0-2 under its two ends.
                                case Theme.SciFi: for (int x = b.X0 + 1; x <= b.X1 - 1; x++) cv.P(x, b.Y0 - 3, acc, 4); cv.P(b.X0 + 1, b.Y0 - 2, acc, 4); cv.P(b.X1 - 1, b.Y0 - 2, acc, 4); break;
                                case Theme.Organic: case Theme.Bone: cv.Tint(b.X1 + 2, b.Cy, s.Accent != 0 ? s.Accent : Red, 2); cv.Tint(b.X1 + 2, b.Cy + 1, Black, 2); break;
                                case Theme.Arcane: cv.Tint(b.Cx, b.Y0 - 3, White, 2); break;
                                case Theme.Royal: cv.Tint(b.Cx, b.Y0 - 3, Red, 2); break;
                                case Theme.Military: for (int x = b.X0; x <= b.X1; x += 2) cv.Tint(x, b.Y0, Dark(cv.Get(x, b.Y0), .4f), 2); break;
                                case Theme.Toy: cv.Tint(b.X1 + 1, b.Cy, White, 2); break;
                                case Theme.Junk: cv.Tint(b.X0 + 1, b.Cy, 0xFFB8B8ACU, 2); cv.Tint(b.X1 - 1, b.Cy, 0xFFB8B8ACU, 2); break;
                                // Brass goes on the four combinations of X0 or X1 with Y0 or Y1.
                                case Theme.Frontier: cv.Tint(b.X0, b.Y0, Brass, 2); cv.Tint(b.X0, b.Y1, Brass, 2); cv.Tint(b.X1, b.Y0, Brass, 2); cv.Tint(b.X1, b.Y1, Brass, 2); break;
                                case Theme.Fire: case Theme.Ice: break;
                            }
                            break;
                        case 't': if (slot != "stock") break;
                            switch (s.Theme)
                            {
                                // This needs s.Double. It covers at most three columns, X0+2, X0+4
                                // and X0+6, and the inner break ends the loop at the first one
                                // past X1. With X0=0 and X1=4 only 2 and 4 are used.
                                case Theme.Frontier: if (!s.Double) break; for (int i = 0; i < 3; i++) { int x = b.X0 + 2 + i * 2; if (x > b.X1) break; cv.Tint(x, b.Cy, Red, 2); cv.Tint(x, b.Cy + 1, Brass, 2); } break;
                                case Theme.SciFi: case Theme.Void: for (int x = b.X0 + 1; x <= b.X1; x++) cv.Tint(x, b.Cy, acc, 2); break;
                                case Theme.Music: cv.Tint(b.Cx, b.Cy + 1, Black, 2); cv.Tint(b.Cx - 1, b.Cy + 1, Black, 2); cv.Tint(b.Cx, b.Cy + 2, Black, 2); cv.Tint(b.Cx - 1, b.Cy + 2, Black, 2); break;
                                case Theme.Military: for (int x = b.X0 + 2; x <= b.X1 - 1; x += 3) cv.Tint(x, b.Cy, Black, 2); break;
                                case Theme.Organic: case Theme.Bone: case Theme.Fire: case Theme.Ice: case Theme.Junk: case Theme.Toy: break;
                                // Arcane and Royal share one cell at (Cx, Cy), using Accent or Red
                                // when Accent is 0.
                                case Theme.Arcane: case Theme.Royal: cv.Tint(b.Cx, b.Cy, s.Accent != 0 ? s.Accent : Red, 2); break;
                                case Theme.Heavy: for (int x = b.X0 + 1; x <= b.X1; x += 3) cv.Tint(x, b.Y0, Light(cv.Get(x, b.Y0), .4f), 2); break;
                            }
                            break;
                    }
                    break;
                case 4:
                    switch (slot[0])
                    {
                        case 'c': if (slot != "core") break;
                            switch (s.Theme)
                            {
                                case Theme.Arcane: case Theme.Ice: case Theme.Toy: case Theme.Royal: case Theme.Heavy: break;
                                case Theme.Music: cv.Tint(b.Cx, b.Cy, Black, 2); cv.Tint(b.Cx + 1, b.Cy, Dark(cv.Get(b.Cx + 1, b.Cy), .4f), 2); break;
                                case Theme.SciFi: case Theme.Void: cv.P(b.Cx, b.Y0 - 1, acc, 4); break;
                                case Theme.Organic: cv.Tint(b.Cx, b.Cy, Crimson, 2); cv.Tint(b.Cx + 1, b.Cy, Red, 2); break;
                                case Theme.Bone: cv.Tint(b.Cx, b.Cy, White, 2); cv.Tint(b.Cx + 1, b.Cy, Black, 2); break;
                                // The strict x < X1 leaves column X1 out. Every second column from
                                // X0+1 is used on row Y1-1.
                                case Theme.Fire: for (int x = b.X0 + 1; x < b.X1; x += 2) cv.Tint(x, b.Y1 - 1, Black, 2); break;
                                case Theme.Junk: cv.Tint(b.X0 + 1, b.Y0 + 1, 0xFFB8B8ACU, 2); break;
                            }
                            break;
                        case 'g': if (slot != "grip") break;
                            switch (s.Theme)
                            {
                                // The column is 1 - y/3 and does not use X0: y=4 gives 0 and y=7
                                // gives -1. The rows run strictly between Y0 and Y1.
                                case Theme.SciFi: case Theme.Void: for (int y = b.Y0 + 1; y < b.Y1; y++) cv.Tint(1 - y / 3, y, acc, 2); break;
                                case Theme.Arcane: case Theme.Royal: cv.Tint(1 - b.Cy / 3, b.Cy, s.Accent != 0 ? s.Accent : Red, 2); break;
                                // Music uses the same 1 - y/3 column on every second row, each
                                // cell getting a lightened copy of its own cv.Get value.
                                case Theme.Music: for (int y = b.Y0 + 1; y < b.Y1; y += 2) cv.Tint(1 - y / 3, y, Light(cv.Get(1 - y / 3, y), .3f), 2); break;
                            }
                            break;
                    }
                    break;
                case 8:
                    if (slot != "magazine") break;
                    switch (s.Theme)
                    {
                        case Theme.Military: case Theme.Music: case Theme.Bone: case Theme.Junk: case Theme.Royal: case Theme.Heavy: break;
                        // This needs s.Double. Row Y1+2 in columns X0 and X0+2 is the second row
                        // of the two bars ThemeShape's Frontier magazine draws.
                        case Theme.Frontier: if (!s.Double) break; cv.Tint(b.X0, b.Y1 + 2, Brass, 2); cv.Tint(b.X0 + 2, b.Y1 + 2, Brass, 2); break;
                        // Column Cx covers rows strictly between Y0 and Y1. The first of those
                        // rows gets acc lightened by 0.4, and the rest get plain acc.
                        case Theme.SciFi: case Theme.Void: for (int y = b.Y0 + 1; y < b.Y1; y++) cv.P(b.Cx, y, y == b.Y0 + 1 ? Light(acc, 0.4f) : acc, 2); break;
                        // Both cells are near the centre of ThemeShape's Arcane magazine disc at
                        // (Cx+0.5, Y1+1.5).
                        case Theme.Arcane: cv.Tint(b.Cx, b.Y1 + 2, acc, 2); cv.Tint(b.Cx + 1, b.Y1 + 1, White, 2); break;
                        case Theme.Organic: cv.Tint(b.Cx, b.Y1 - 1, Crimson, 2); cv.Tint(b.Cx + 1, b.Y1, Crimson, 2); break;
                        case Theme.Fire: cv.Tint(b.Cx, b.Cy, FireY, 2); cv.Tint(b.Cx, b.Cy + 1, Fire, 2); break;
                        // Every third row of column X0, starting at Y0.
                        case Theme.Ice: for (int y = b.Y0; y <= b.Y1; y += 3) cv.Tint(b.X0, y, IceL, 2); break;
                        case Theme.Toy: cv.Tint(b.Cx + 1, b.Y1 + 1, White, 2); break;
                    }
                    break;
                case 10: case 11: case 7: case 9:
                    if (slot != "underbarrel") break;
                    switch (s.Theme)
                    {
                        case Theme.Military: case Theme.Music: break;
                        // The width limit min(5, W) matches the box from ThemeShape's Frontier
                        // underbarrel. With W=8 the columns are X0, X0+2 and X0+4 on row Y0+1.
                        case Theme.Frontier: for (int x = b.X0; x < b.X0 + Math.Min(5, b.W); x += 2) cv.Tint(x, b.Y0 + 1, Dark(cv.Get(x, b.Y0 + 1), .35f), 2); break;
                        case Theme.SciFi: case Theme.Void: for (int x = b.X0; x <= b.X1; x++) cv.Tint(x, b.Y1, acc, 2); break;
                        case Theme.Arcane: case Theme.Royal: for (int x = b.X0; x <= b.X1; x += 3) cv.Tint(x, b.Y0, Gold, 2); break;
                        // Multiplication binds tighter than &, and 7 is odd, so the test passes
                        // exactly when x is a multiple of 4. This is counted from column 0, not
                        // X0: X0=1 and X1=9 give 4 and 8.
                        case Theme.Organic: for (int x = b.X0; x <= b.X1; x++) if ((x * 7 & 3) == 0) cv.Tint(x, b.Y1, 0xFF5AB84AU, 2); break;
                    }
                    break;
            }
        }

        /// <summary>Casing color under the style's theme: mags, shells, casings, grenade bodies.
        /// One place so each theme changes all of them.</summary>
        internal static uint CasingOf(Style st, uint normal)
        {
            // Each listed theme returns at once. Fire, like any theme without a case, reaches the
            // final return of normal.
            switch (st.Theme)
            {
                // Frontier keeps the caller's color unless s.Double is set.
                case Theme.Frontier: return st.Double ? Red : normal;
                // SciFi, like Arcane below, falls back to a fixed color when Accent is 0.
                case Theme.SciFi: return Mix(GMD, st.Accent != 0 ? st.Accent : Cyan, .35f);
                case Theme.Bone: return Bone;
                case Theme.Organic: return Mix(WoodL, Green, .35f);
                case Theme.Toy: return 0xFF3A8AE8U;
                case Theme.Arcane: return Mix(0xFFB8C8E8U, st.Accent != 0 ? st.Accent : Purple, .4f);
                case Theme.Royal: return Gold;
                case Theme.Void: return 0xFF3A2A4AU;
                case Theme.Junk: return 0xFF9A9A90U;
                // Ice, Military and Music mix their color into normal, so the caller's color still
                // counts. The other cases ignore normal.
                case Theme.Ice: return Mix(normal, IceL, .5f);
                case Theme.Heavy: return 0xFF5A6A4AU;
                case Theme.Military: return Mix(normal, 0xFF6A7048U, .35f);
                case Theme.Music: return Mix(normal, Bone, .4f);
            }
            // Reached for any theme not listed above.
            return normal;
        }
    }
}
