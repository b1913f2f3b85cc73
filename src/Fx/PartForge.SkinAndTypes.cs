/*
 * Recolours a canvas of packed colour values by theme, and declares the value types that describe
 * a gun's look and where its parts attach. Cv.Skin finds the bounding box of flagged, non-empty
 * pixels and cuts it into lines across its shorter side. It then paints theme patterns relative to
 * each line's run of pixels. Style carries the theme, colours, silhouette and plan that Kit reads
 * through box-offset helpers. Style.Key and Plan.Key flatten those settings into strings, and Kit
 * converts box-local coordinates to canvas coordinates by adding Gx and Gy.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        internal sealed partial class Cv
        {
            /// <summary>
            /// Colour per pixel, indexed y * W + x; Skin treats zero as empty throughout.
            /// </summary>
            public readonly uint[] C = new uint[W * H];
            /// <summary>
            /// Per-pixel flag kept parallel to C; Skin reads only pixels flagged 1 and marks some
            /// of what it paints as 2 or 4.
            /// </summary>
            public readonly byte[] F = new byte[W * H];

            /// <summary>
            /// A pixel is skinned only if its value in pre is in this set; pixels whose pre value
            /// is absent keep their colour.
            /// </summary>
            public readonly HashSet<uint> Mats = new HashSet<uint>();
            public Style St = Style.Plain; // theme skin target. Plain = no-op.

            /// <summary>
            /// pre is indexed like C and supplies the value tested against Mats, so it needs at
            /// least W * H entries. Classic returns at once, which makes Style.Plain leave the
            /// canvas untouched.
            /// </summary>
            public void Skin(uint[] pre)
            {
                if (St.Theme == Theme.Classic) { return; }
                // X0..Y1 start inverted so that the first qualifying pixel sets all four bounds;
                // if X1 is still -1 afterwards, nothing qualified.
                int X0 = W, Y0 = H, X1 = -1, Y1 = -1, x, y;
                for (y = 0; y < H; y++)
                {
                    for (x = 0; x < W; x++)
                    {
                        if (F[y * W + x] != 1 || C[y * W + x] == 0) { continue; }
                        if (x < X0) { X0 = x; }
                        if (x > X1) { X1 = x; }
                        if (y < Y0) { Y0 = y; }
                        if (y > Y1) { Y1 = y; }
                    }
                }
                if (X1 < 0) { return; }
                // When the box is more than 1.2 times as tall as it is wide, each line k is a row
                // and p walks x; otherwise k is a column and p walks y. Example: X0=0, X1=9, Y0=0,
                // Y1=12 gives 12 > 10.8, so rows are scanned.
                bool horiz = (Y1 - Y0) > (X1 - X0) * 1.2f;
                uint trim = TrimOf(St);
                // Run bounds and base colours are read from this snapshot, so pixels repainted on
                // earlier lines cannot shift later runs or feed back into the colour blends.
                uint[] src = (uint[])C.Clone();
                // Canvas indices and colours, applied only after every line is done.
                List<KeyValuePair<int, uint>> post = new List<KeyValuePair<int, uint>>();
                for (int k = horiz ? Y0 : X0; k <= (horiz ? Y1 : X1); k++)
                {
                    // The run of casting across (or down) this line.
                    int a0 = -1, a1 = -1;
                    // a0 and a1 become the first and last qualifying positions on the line; any
                    // gaps between them still lie inside the run.
                    for (int p = horiz ? X0 : Y0; p <= (horiz ? X1 : Y1); p++)
                    {
                        int j = horiz ? k * W + p : p * W + k;
                        if (F[j] != 1 || src[j] == 0) { continue; }
                        if (a0 < 0) { a0 = p; }
                        a1 = p;
                    }
                    if (a0 < 0) { continue; }
                    // Example: a0=3, a1=8 gives mid=5 and len=6.
                    int mid = (a0 + a1) / 2, len = a1 - a0 + 1;
                    for (int p = a0; p <= a1; p++)
                    {
                        int x2 = horiz ? p : k, y2 = horiz ? k : p, j = y2 * W + x2;
                        // Gaps and pixels outside Mats are skipped here, but they still count
                        // toward len and mid.
                        if (F[j] != 1 || src[j] == 0 || !Mats.Contains(pre[j])) { continue; }
                        uint c = src[j];
                        // around marks the run's first position and beyond its last; in a
                        // one-pixel run both are true.
                        bool around = p == a0, beyond = p == a1;
                        // h is computed from the pixel's coordinates and the style seed; its
                        // remainders pick sparse pixels for speckles.
                        uint h = Hash(x2, y2, St.Seed);
                        switch (St.Theme)
                        {
                        case Theme.Frontier:
                            // Later assignments within a case win, so the band on every sixth line
                            // overrides the far-half pattern on those lines.
                            if (p > mid) { C[j] = ((x2 + y2 * 3) % 5 == 0) ? WoodD : Mix(c, Wood, 0.65f); }
                            if (k % 6 == 0 && len >= 3) { C[j] = p == a0 ? Light(Brass, 0.3f) : Brass; }
                            break;
                        case Theme.Military:
                            // This applies only when columns are scanned, and then only on even
                            // columns.
                            if (around && !horiz && (k & 1) == 0) { C[j] = Dark(c, 0.5f); }
                            if (p == mid && len >= 4) { C[j] = Dark(c, 0.2f); }
                            break;
                        case Theme.SciFi:
                            if (p == mid) { C[j] = trim; F[j] = 2; }
                            else if (around) { C[j] = Light(c, 0.25f); }
                            break;
                        case Theme.Music:
                            // Strictly interior pixels at odd offsets from a0 form stripes: a0=3,
                            // a1=8 paints 4 and 6.
                            if (len >= 3 && p != a0 && p != a1 && (((p - a0) & 1) == 1)) { C[j] = 0xFFF0E8D0; }
                            if (k % 4 == 0 && p > a0 && p < a1) { C[j] = Dark(Brass, 0.1f); }
                            break;
                        case Theme.Arcane:
                            if (h % 9 == 0 && !around && !beyond) { C[j] = Light(St.Accent != 0 ? St.Accent : Purple, 0.4f); }
                            if (around && (k & 1) == 0) { C[j] = Gold; }
                            break;
                        case Theme.Organic:
                        {
                            // The ridge swings around mid with amplitude max(1, len / 3). Example:
                            // len=9, k=2 gives sin(1.8)*3 ≈ 2.92, which rounds to 3, so ridge =
                            // mid+3. A ridge that falls outside the run paints nothing.
                            int ridge = mid + (int)Math.Round(Math.Sin(k * 0.9) * Math.Max(1, len / 3));
                            if (p == ridge) { C[j] = 0xFF3FA040; }
                            if (p == ridge - 1 && h % 5 == 0) { C[j] = 0xFF7AD84A; }
                            break;
                        }
                        case Theme.Bone:
                            if (around && k % 3 == 0) { C[j] = Light(Bone, 0.4f); }
                            if (h % 13 == 0 && !around) { C[j] = 0xFF8A7A60; }
                            break;
                        case Theme.Fire:
                            if (beyond) { C[j] = ((h & 1) == 0) ? Fire : 0xFFB83A1A; }
                            break;
                        case Theme.Ice:
                            if (around) { C[j] = IceL; }
                            else if (h % 7 == 0) { C[j] = Light(c, 0.35f); }
                            break;
                        case Theme.Junk:
                            if (h % 6 == 0) { C[j] = (h & 8) == 0 ? 0xFF8A4A2A : 0xFFA8602E; }
                            if (Math.Abs(k - (horiz ? Y0 + Y1 : X0 + X1) / 2) <= 1) { C[j] = (p & 1) == 0 ? 0xFFB8B8AC : 0xFF9A9A90; }
                            break;
                        case Theme.Toy:
                            // (k + p) / 2 flips parity every two steps along the diagonal, giving
                            // a checker of blended trim.
                            if ((((k + p) / 2) & 1) == 0) { C[j] = Mix(c, trim, 0.6f); }
                            break;
                        case Theme.Royal:
                            if (around | beyond) { C[j] = around ? 0xFFFFE08A : GoldD; }
                            break;
                        case Theme.Heavy:
                            // A band of five lines about the box centre gets diagonal stripes, two
                            // pixels on and two off; the else keeps the edge highlight off that
                            // band.
                            if (Math.Abs(k - (horiz ? Y0 + Y1 : X0 + X1) / 2) <= 2) { C[j] = ((k + p) & 3) < 2 ? Yellow : Black; }
                            else if (around && k % 3 == 0) { C[j] = Light(c, 0.45f); }
                            break;
                        case Theme.Void:
                            if (h % 7 == 0) { C[j] = Purple; }
                            break;
                        }
                        // Marks just outside the run's ends, placed afterwards on empty pixels only.
                        if (!horiz)
                        {
                            if (St.Theme == Theme.Ice && beyond && h % 4 == 0) { post.Add(new KeyValuePair<int, uint>((y2 + 1) * W + x2, IceL)); }
                            if (St.Theme == Theme.Fire && around && h % 5 == 0) { post.Add(new KeyValuePair<int, uint>((y2 - 1) * W + x2, FireY)); }
                            if (St.Theme == Theme.Organic && around && h % 7 == 0) { post.Add(new KeyValuePair<int, uint>((y2 - 1) * W + x2, 0xFF7AD84A)); }
                        }
                    }
                }
                foreach (KeyValuePair<int, uint> d in post)
                {
                    int j = d.Key;
                    // The index is bounds-checked because y2 - 1 or y2 + 1 can leave the canvas.
                    // Marks landing on pixels that are non-empty after skinning are dropped, so
                    // among duplicate targets the first queued mark wins.
                    if (j < 0 || j >= C.Length || C[j] != 0) { continue; }
                    C[j] = d.Value;
                    // Fire marks get flag 4; marks from every other theme get flag 2.
                    F[j] = (byte)(St.Theme == Theme.Fire ? 4 : 2);
                }
            }
        }

        private struct SigT
        {
            public uint C;
            public string G;
            public string Main, Backstrap;
            public int F, H, Collar;
            public bool Magfit;
            /// <summary>
            /// G joins the three strings in order; fields this constructor leaves unassigned keep
            /// their default values.
            /// </summary>
            public SigT(uint c, string a, string b, string d) { C = c; G = a + b + d; }
        }

        internal struct Pt
        {
            public float X;
            public float Y;
            public Pt(float x, float y) { X = x; Y = y; }
        }

        internal sealed class Kit
        {
            public Cv Cv;
            public Style St;
            public IList<Gene> G;
            public int N;
            public int Gx;            // box offset
            public int Gy;
            public Gene Lead;
            public Gene New;
            /// <summary>
            /// Body, Acc and Shadow fall back to fixed colours when the style value is zero;
            /// Shadow's fallback darkens the resolved Body.
            /// </summary>
            public uint Body => St.Body == 0 ? GM : St.Body;
            public uint Acc => St.Accent == 0 ? Brass : St.Accent;
            public uint Shadow => St.Dark == 0 ? Dark(Body, 0.35f) : St.Dark;

            /// <summary>
            /// Wraps any index into 0..N-1, negatives included: with N=4, i=-1 gives ((-1 % 4) + 4)
            /// % 4 = 3. N must not be zero.
            /// </summary>
            public Gene this[int i] => G[((i % N) + N) % N];

            // Box-local coordinates; the canvas is offset by Gx/Gy.
            public bool Gun(int x, int y)
            {
                int X = x + Gx, Y = y + Gy;
                // Returns false for a missing silhouette, a column outside TopAt, or a column
                // marked negative. Rows TopAt..BotAt are inclusive, and BotAt is read at the same
                // index.
                return St.TopAt != null && X >= 0 && X < St.TopAt.Length && St.TopAt[X] >= 0 && Y >= St.TopAt[X] && Y <= St.BotAt[X];
            }
            /// <summary>
            /// On success top and bot are box-local; on failure both are zero.
            /// </summary>
            public bool Span(int x, out int top, out int bot)
            {
                int X = x + Gx;
                top = bot = 0;
                if (St.TopAt == null || X < 0 || X >= St.TopAt.Length || St.TopAt[X] < 0) { return false; }
                top = St.TopAt[X] - Gy; bot = St.BotAt[X] - Gy; return true;
            }
            public int Back
            {
                get
                {
                    // Finds the first column that has a silhouette, stopping at the last column
                    // when none does; this getter needs TopAt to be non-null.
                    int n = St.TopAt.Length, i = 0;
                    while (i < n - 1 && St.TopAt[i] < 0) { i++; }
                    return i - Gx;
                }
            }
            public int Front => St.FrontX - Gx;
            // Bulb centre and radius when one was cast, else the muzzle.
            public bool HasBulb => St.BulbR >= 4f;
            /// <summary>
            /// Without a bulb of radius at least 4, the muzzle is used instead: the centre sits
            /// half a pixel back from FrontX at FrontY, and the radius is half of FrontH but at
            /// least 2 (FrontH=3 gives 2).
            /// </summary>
            public float BulbCx => (HasBulb ? St.BulbX : (St.FrontX - 0.5f)) - Gx;
            public float BulbCy => (HasBulb ? St.BulbY : St.FrontY) - Gy;
            public float BulbR => HasBulb ? St.BulbR : Math.Max(2f, St.FrontH / 2f);
        }

        /// <summary>Anchors by name plus an optional form token per slot. Unspecified slots keep
        /// the default anchor.</summary>
        public sealed class Plan
        {
            public readonly Dictionary<string, Anchor> At = new Dictionary<string, Anchor>();
            public readonly Dictionary<string, string> Form = new Dictionary<string, string>();
            public string Name = "default";

            /// <summary>
            /// Slots never set fall back to Anchor.Default.
            /// </summary>
            public Anchor AnchorOf(string slot)
            {
                Anchor a;
                return At.TryGetValue(slot, out a) ? a : Anchor.Default;
            }

            /// <summary>
            /// Null means no form was given for the slot.
            /// </summary>
            public string FormOf(string slot)
            {
                string s;
                return Form.TryGetValue(slot, out s) ? s : null;
            }

            /// <summary>
            /// A null form leaves any form already stored for the slot unchanged; the plan is
            /// returned so calls can be chained.
            /// </summary>
            public Plan Set(string slot, Anchor at, string form) { At[slot] = at; if (form != null) { Form[slot] = form; } return this; }

            /// <summary>
            /// Builds Name, then each form as ",slot=form", then each anchor as ",slot@number".
            /// Example: Name "default", form grip=short and anchor grip=FrontTip give
            /// "default,grip=short,grip@1".
            /// </summary>
            public string Key()
            {
                StringBuilder sb = new StringBuilder(Name);
                foreach (KeyValuePair<string, string> kv in Form) { sb.Append(',').Append(kv.Key).Append('=').Append(kv.Value); }
                foreach (KeyValuePair<string, Anchor> kv in At) { sb.Append(',').Append(kv.Key).Append('@').Append((int)kv.Value); }
                return sb.ToString();
            }
        }

        public struct Mount
        {
            public float Back, Front;
            public float Top, Bot;
            public float Line;
            public float Cy;
            public float U;
            /// <summary>
            /// Never shorter than 6 * U: with U=2 and Front - Back = 9, Len is 12.
            /// </summary>
            public float Len => Math.Max(6f * U, Front - Back);
        }

        public struct Style
        {
            public Theme Theme;
            public uint Body, Accent, Dark; // zero = defaults
            public int FrontH;
            public bool Double;
            public int Seed;   // generator seed
            public uint[] FrontRows;
            public uint Outline;
            public int GunW, GunH;
            public int FrontX;   // muzzle tip
            public float FrontY; // muzzle mid row
            public int BackX;
            public int[] TopAt, BotAt;       // gun-region silhouette per column
            public float BulbX, BulbY, BulbR;
            public Plan Plan;              // optional
            /// <summary>
            /// Fields are joined by ':' with colours in hex. Dark, FrontX, FrontY, BackX, TopAt,
            /// BotAt, BulbX and BulbY are left out, so styles that differ only there share a key.
            /// </summary>
            public string Key()
            {
                StringBuilder s = new StringBuilder();
                s.Append((int)Theme).Append(':').Append(Body.ToString("x6")).Append(':').Append(Accent.ToString("x6"))
                 .Append(':').Append(FrontH).Append(Double ? "d" : "").Append(':').Append(Seed).Append(':')
                 .Append(Outline.ToString("x6")).Append(':').Append(GunW).Append('x').Append(GunH);
                if (FrontRows != null)
                {
                    s.Append(':');
                    // Each row value is masked to its low 24 bits, so it prints exactly six hex
                    // digits and the rows can be concatenated without separators; Body, Accent and
                    // Outline are not masked and can print more digits.
                    foreach (uint u in FrontRows) { s.Append((u & 16777215u).ToString("x6")); }
                }
                if (BulbR > 0)
                {
                    // The radius is written with at most one decimal, so radii that round alike
                    // share this part of the key.
                    s.Append(":b").Append(BulbR.ToString("0.#"));
                }
                if (Plan != null)
                {
                    s.Append(':').Append(Plan.Key());
                }
                return s.ToString();
            }
            /// <summary>
            /// Only Theme is set; every other field is zero or null.
            /// </summary>
            public static readonly Style Plain = new Style { Theme = Theme.Classic };
        }

        internal struct Box
        {
            public int X0, Y0, X1, Y1;
            /// <summary>
            /// Bounds are inclusive: X0=2, X1=5 gives W=4 and Cx=3.
            /// </summary>
            public int W => X1 - X0 + 1;
            public int H => Y1 - Y0 + 1;
            public int Cx => (X0 + X1) / 2;
            public int Cy => (Y0 + Y1) / 2;
            public Box(int x0, int y0, int x1, int y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
        }

        public enum Anchor : int
        {
            Default = 0,
            /// <summary>
            /// None and Default share 0, and BulbCenter shares FrontCenter's 16, so code comparing
            /// anchors cannot tell these pairs apart.
            /// </summary>
            None = Default,
            FrontTip = 1,
            AfterBarrel = 2,
            FrontTop = 3,
            TopMid = 4,
            TopBack = 5,
            FloatAbove = 6,
            UnderFront = 7,
            UnderMid = 8,
            UnderBack = 9,
            BodyUnder = 10,
            Back = 11,
            BodyCenter = 12,
            BodySide = 13,
            StockSide = 14,
            AroundFront = 15,
            FrontCenter = 16,
            BulbCenter = FrontCenter,   // on the bulb when one was cast, as FrontCenter is
            Orbit = 17,
            BulbUnder = 18,
            BelowParallel = 19,
            Strap = 20,
            Hilt = 21,
        }

        public enum Theme : int
        {
            /// <summary>
            /// Values after Classic count up from 1 in order; Style.Key writes the number, so
            /// reordering the list changes keys.
            /// </summary>
            Classic = 0, Frontier, Military, SciFi, Music, Arcane, Organic,
            Bone, Fire, Ice, Junk, Toy, Royal, Heavy, Void,
            /// <summary>
            /// None and Default are aliases of Classic.
            /// </summary>
            None = Classic, Default = Classic,
        }
    }
}
