/*
 * Computes where each attachment slot sits on a gun's side view, and draws the barrel and muzzle
 * pixel sprites. The Style overload of Place reads the receiver silhouette's top and bottom edge
 * per column (TopAt/BotAt) and either uses a Plan anchor or takes a fraction of the receiver span.
 * It then converts grid cells to model units, with x growing by u per column and y falling by u
 * per row. The Mount overload works from pre-measured lengths instead. Barrel and Muzzle paint
 * onto a Cv in stages: body, per-gene shapes, tip, cv.Shade(), then details, and return their
 * attach point through ax/ay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Fx
{
    public static partial class PartForge
    {
        #region 挂点（侧视）
        /// <summary>
        /// Returns false, with all outputs zero, when the style has no TopAt edge array, FrontX is
        /// negative or the slot name is unknown. Otherwise x and y are the slot point in model
        /// units and z is a small per-slot depth offset. Every slot except barrel, muzzle and stock
        /// is placed at a fraction of the receiver span, which runs from the first non-empty column
        /// j to FrontX.
        /// </summary>
        public static bool Place(string slot, Style st, float x0, float y0, float u,
                                 float barrelLen, float magDrop,
                                 out float x, out float y, out float z)
        {
            // The out parameters must be assigned before the early return false.
            x = y = 0f; z = 0f;
            if (st.TopAt == null || st.FrontX < 0) return false;
            // Negative TopAt entries mark empty columns, so j becomes the first filled column, or
            // W-1 when every column is empty.
            int W = st.TopAt.Length, j = 0; while (j < W - 1 && st.TopAt[j] < 0) j++;
            int bodyC = st.FrontX + 1;                               // 机匣右沿
            // The span is at least 4 columns. Example: j=2 and FrontX=17 give bodyC=18 and v=16,
            // so scope and magazine look near column 2+8=10.
            float v = Math.Max(4, bodyC - j);                        // 机匣列数

            // 整柄配方：槽位有锚点时按锚点放置
            float fx, fy;
            // With a Plan, an anchored slot skips the table below entirely and its z comes from
            // ZOf rather than from the per-slot constants.
            if (st.Plan != null)
            {
                Anchor ba = st.Plan.AnchorOf(slot);
                if (ba != Anchor.None)
                {
                    int bbx, bby;
                    AnchorPt(st, ba, barrelLen, out bbx, out bby);
                    // AnchorPt returns grid cells, and they get the same cell-to-model conversion
                    // used at the end of the method.
                    x = x0 + bbx * u; y = y0 - bby * u;
                    z = ZOf(ba, slot);
                    return true;
                }
                Anchor ma = st.Plan.AnchorOf("magazine");
                // When the magazine is anchored anywhere other than UnderMid, ammo is no longer
                // dropped below it and falls back to the plain under-receiver position.
                if (slot == "ammo" && ma != Anchor.None && ma != Anchor.UnderMid) magDrop = 0f;
                // A barrel anchored somewhere other than FrontTip zeroes barrelLen for the muzzle
                // (next line), so the muzzle sits at the receiver front instead of past the
                // barrel.
                Anchor sa = st.Plan.AnchorOf("barrel");
                // 管身不在前端时，枪口不再外接管长
                if (slot == "muzzle" && sa != Anchor.None && sa != Anchor.FrontTip) barrelLen = 0f;
            }
            switch (slot)
            {
                case "barrel":
                    // The half-column inset overlaps the barrel by half a cell with the receiver's
                    // front edge.
                    fx = bodyC - 0.5f; fy = st.FrontY;                   // 管身埋入机匣前沿
                    z = -0.02f;
                    break;
                case "muzzle":
                    // Muzzle starts barrelLen-1 cells past the barrel start. Example: bodyC=18 and
                    // barrelLen=9 give fx=17.5+8=25.5, and barrelLen at or below 1 adds nothing.
                    fx = bodyC - 0.5f + Math.Max(0f, barrelLen - 1f); fy = st.FrontY;
                    z = -0.021f;
                    break;
                case "scope":                                            // 机匣顶
                {
                    // The +1 puts the scope one row below the highest top edge found within two
                    // columns of c.
                    int c = Col(st, j + v * 0.5f);
                    fx = c + 0.5f; fy = TopNear(st, c, 2) + 1f; z = 0.015f; break;
                }
                case "magazine":                                         // 机匣底
                {
                    int c = Col(st, j + v * 0.5f);
                    fx = c + 0.5f; fy = BotNear(st, c, 1); z = 0.016f; break;
                }
                case "grip":                                             // 机匣底偏后
                {
                    // With j=2 and v=16 the grip looks near column (int)5.84=5, and underbarrel
                    // below near (int)14.48=14.
                    int c = Col(st, j + v * 0.24f);
                    fx = c + 0.5f; fy = BotNear(st, c, 1); z = 0.017f; break;
                }
                case "underbarrel":                                      // 机匣底偏前
                {
                    int c = Col(st, j + v * 0.78f);
                    fx = c + 0.5f; fy = BotNear(st, c, 1); z = 0.014f; break;
                }
                case "ammo":                                             // 机匣底，有弹匣时挂在其下
                {
                    int c = Col(st, j + v * 0.5f);
                    fx = c + 0.5f;
                    // With a magazine drop the ammo hangs magDrop-1 rows under the receiver's
                    // bottom edge; without one it sits half a row above that edge.
                    fy = magDrop > 0 ? (BotNear(st, c, 1) + magDrop - 1) : (BotNear(st, c, 1) - 0.5f);
                    z = magDrop > 0 ? 0.013f : 0.012f;
                    break;
                }
                case "stock":                                            // 机匣后沿
                    // When BackX is negative the stock attaches at the first filled column j;
                    // either way one column is added.
                    fx = (st.BackX >= 0 ? st.BackX : j) + 1f; fy = st.FrontY; z = 0.02f; break;
                case "core":                                             // 机匣中心
                {
                    int c = Col(st, j + v * 0.42f);
                    // Vertical midpoint of column c, with negative edges clamped to 0. Example:
                    // top 3 and bottom 8 give (3+8+1)/2=6.
                    fx = c + 0.5f; fy = (Math.Max(0, st.TopAt[c]) + Math.Max(0, st.BotAt[c]) + 1) / 2f;
                    z = -0.03f; break;
                }
                case "charm":                                            // 机匣后部底沿
                {
                    int c = Col(st, j + v * 0.10f);
                    fx = c + 0.5f; fy = BotNear(st, c, 0); z = 0.010f; break;
                }
                default: return false;
            }
            // The row is subtracted because grid rows count downward while model y grows upward.
            x = x0 + fx * u; y = y0 - fy * u;                         // 画布格 (u 缩放) 进 model 单位
            return true;
        }
        /// <summary>取离 x 最近的非空列；全空时回夹取后的列</summary>
        private static int Col(Style st, float x)
        {
            // If TopAt were empty, Clamp would get the range 0..-1.
            int W = st.TopAt.Length;
            // The float is truncated toward zero before clamping, so 5.84 picks column 5.
            int want = Clamp((int)x, 0, W - 1);
            // Searches outward one step at a time. The left neighbour is checked first, so it wins
            // a tie between equally near columns.
            for (int d = 0; d < W; d++)
            {
                if (want - d >= 0 && st.TopAt[want - d] >= 0) return want - d;
                if (want + d < W && st.TopAt[want + d] >= 0) return want + d;
            }
            // Reached only when no column is filled.
            return want;
        }
        /// <summary>列 c±r 内上沿最上那格（缺列跳过）</summary>
        private static float TopNear(Style st, int c, int r)
        {
            // Smallest row index is the highest cell, since rows grow downward.
            int best = int.MaxValue;
            for (int d = c - r; d <= c + r; d++)
            {
                if (d < 0 || d >= st.TopAt.Length) continue;
                if (st.TopAt[d] >= 0) best = Math.Min(best, st.TopAt[d]);
            }
            // Falls back to row 0 when every column in c-r..c+r is empty or outside the array.
            return best != int.MaxValue ? best : 0f;
        }
        /// <summary>列 c±r 内下沿最下那格（缺列跳过）</summary>
        private static float BotNear(Style st, int c, int r)
        {
            // Unlike TopNear, negative BotAt values are not skipped. They simply lose to any
            // larger value in the max.
            int best = -1;
            for (int d = c - r; d <= c + r; d++)
            {
                if (d < 0 || d >= st.BotAt.Length) continue;
                best = Math.Max(best, st.BotAt[d]);
            }
            // Gives 0 when the window holds no column with a bottom edge at or above 0.
            return Math.Max(0, best);                               // 缺列返 0
        }
        #endregion

        /// <summary>
        /// 按 Mount 量尺放置各槽位：枪口在 +x。
        /// </summary>
        public static bool Place(string slot, Mount m, float barrelLen, bool hasMag,
                                 out float x, out float y, out float z)
        {
            // Every position is Back or Front plus a fraction of the receiver length L, or an
            // offset in units of U.
            float U = m.U, L = m.Len;
            // Default depth for slots whose case does not set z. An unknown slot keeps it and
            // returns false with x and y zero.
            z = -0.02f;
            switch (slot)
            {
                case "barrel": x = m.Front; y = m.Line; return true;
                // Muzzle is placed barrelLen-U past the front, never behind it. Example: U=0.1 and
                // barrelLen=0.9 give Front+0.8.
                case "muzzle": x = m.Front + Math.Max(0f, barrelLen - U); y = m.Line; z = -0.021f; return true;
                case "scope": x = m.Back + L * 0.55f; y = m.Top - 0.6f * U; return true;
                case "magazine": x = m.Back + L * 0.48f; y = m.Bot + 0.6f * U; return true;
                case "grip": x = m.Back + L * 0.2f; y = m.Bot + 0.8f * U; return true;
                case "stock": x = m.Back + 0.6f * U; y = m.Line - 0.6f * U; z = 0.02f; return true;
                case "core": x = m.Back + L * 0.4f; y = (m.Line + m.Cy) * 0.5f; z = -0.03f; return true;
                // With a magazine the ammo moves from mid-receiver (0.5) to 0.72 of the length,
                // clear of the magazine at 0.48.
                case "ammo": x = m.Back + L * (hasMag ? 0.72f : 0.5f); y = m.Bot + 1f * U; z = -0.015f; return true;
                case "underbarrel": x = m.Back + L * 0.78f; y = m.Bot + 0.6f * U; return true;
                case "charm": x = m.Back + L * 0.08f; y = m.Bot + 0.3f * U; z = 0.010f; return true;
                default: x = y = 0f; return false;
            }
        }

        #region 管身
        /// <summary>
        /// Picks the barrel's base colour from the leading gene's id. Ids not listed fall back to
        /// GM.
        /// </summary>
        private static uint BarrelMetal(string id)
        {
            switch (id)
            {
                case "big_iron": return Iron;
                case "mirror_chamber": return Chrome;
                case "drill_bit": return Steel;
                case "leech_barrel": return 0xFF6A1A26;
                case "frostfire_barrel": return 0xFF6B5A8A;
                case "serpent_barrel": return 0xFF3F6B3A;
                case "boomerang_barrel": return 0xFF7A5A3A;
                case "rifled_barrel": return 0xFF707884;
                case "big_bore": return GMD;
                default: return GM;
            }
        }

        /// <summary>
        /// Draws a barrel whose length and thickness come from the gene list and the style, with
        /// column 0 at the receiver end and the tip past column len-1. Each gene owns one column
        /// segment for its shape and pattern, and the last gene among the listed tip ids chooses
        /// the tip shape. ax/ay return the body's left edge and centre line.
        /// </summary>
        private static void Barrel(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            bool tri = Has(g, "tri_barrel"), wave = Has(g, "serpent_barrel");
            bool bore = Has(g, "big_bore"), iron = Has(g, "big_iron");
            uint metal = cv.Mat(BarrelMetal(Lead(g).Id));
            Style st = cv.St;
            // Base 7 columns, plus 3 per extra gene, plus 3 for big_iron and 1 for rifled_barrel.
            // The result is clamped to at least 6 and at most the bound Fit derives from GunW.
            // Example: two genes including big_iron give 13.
            int len = Clamp(7 + 3 * (n - 1) + (iron ? 3 : 0) + (Has(g, "rifled_barrel") ? 1 : 0),
                            6, Fit(cv.St.GunW, 0.75f, 7, 17));
            bool dual = st.Double && !tri;                                   // 双管
            // tri_barrel overrides the style's Double flag: 3 tubes, else 2 when Double, else 1.
            int tubes = tri ? 3 : !dual ? 1 : 2;                           // 管数
            // Thickness follows the front height minus 2, kept in 2..6, or 3 when FrontH is not
            // positive. Heavy adds one, up to 7.
            int D = st.FrontH > 0 ? Clamp(st.FrontH - 2, 2, 6) : 3;
            if (st.Theme == Theme.Heavy) D = Math.Min(7, D + 1);
            // Multi-tube barrels use 2-row tubes. A single tube uses D, thickened by one (max 7)
            // for big_bore or big_iron.
            int pd = tri || dual ? 2 : Math.Min(7, D + (bore || iron ? 1 : 0));  // 单管粗
            int gap = tri || dual ? 1 : 0;                                   // 多管间留缝
            // Example: three tubes give 3*2+2*1=8 rows, so top=-4 and bot=3. An odd total such as
            // 5 gives top=-2 (integer division truncates) and bot=2.
            int total = tubes * pd + (tubes - 1) * gap;
            int top = -total / 2;                                            // 管体上缘
            int bot = top + total - 1;                                       // 管体下缘

            // Vertical wiggle for serpent_barrel. Round(sin(x*pi/3)) cycles 0,1,1,0,-1,-1 every 6
            // columns, and every pixel of the barrel adds W(x) so the whole body waves together.
            System.Func<int, int> W = delegate (int x) { return wave ? (int)Math.Round(Math.Sin(x * Math.PI / 3)) : 0; };
            uint[] rows = st.FrontRows;                                 // 管体循 sprite 前端色带
            for (int x = 0; x < len; x++)
                for (int o = 0; o < tubes; o++)
                    for (int d = 0; d < pd; d++)
                    {
                        uint cc = metal;
                        if (rows != null && rows.Length > 0)
                        {
                            // Blend ratio falls from 0.85 at x=0 to 0.45 at x>=5. Example: x=2
                            // gives 0.69.
                            float rt = 0.85f - 0.4f * Math.Min(1f, x / 5f);    // 紧近机匣 0.85 → 外头 0.45
                            // Row d of a tube picks a proportional band from FrontRows, so the
                            // barrel continues the receiver's front colour stripes. Each blended
                            // colour is added to cv.Mats.
                            cc = Mix(metal, rows[Math.Min(rows.Length - 1, d * rows.Length / Math.Max(1, pd))], rt);
                            cv.Mats.Add(cc);
                        }
                        cv.P(x, top + o * (pd + gap) + d + W(x), cc, 1);
                    }
            // Darkens the single gap row just below each tube except the last.
            for (int o = 0; o < tubes - 1; o++)             // 管间缝压暗
                for (int x = 0; x < len; x++)
                    cv.P(x, top + o * (pd + gap) + pd + W(x), Dark(metal, 0.55f), 2);

            // —— 词条造型
            for (int i = 0; i < n; i++)
            {
                // Even split of columns per gene. Example: len=13 and n=2 give 0..5 and 6..12.
                int x0 = i * len / n, x1 = (i + 1) * len / n - 1;
                switch (g[i].Id)
                {
                    case "big_bore":                                          // 两格铜箍
                        for (int x = x0 + 1; x <= Math.Min(x1, x0 + 2); x++)
                            for (int d = top - 1; d <= bot + 1; d++) cv.P(x, d + W(x), Brass, 1);
                        break;
                    case "tri_barrel":                                        // 束管铜箍
                        for (int d = top - 1; d <= bot + 1; d++) cv.P(x0 + 1, d + W(x0 + 1), Brass, 1);
                        break;
                    case "boomerang_barrel":                                  // 管下木翼
                    {
                        int wy = bot + 1 + W(x0);
                        for (int k = 0; k < 4; k++) cv.P(x0 + k, wy, WoodL, 1);
                        cv.P(x0 + 4, wy + 1, WoodL, 1);
                        cv.P(x0 + 5, wy + 2, WoodL, 1);
                        cv.P(x0 + 4, wy + 2, Wood, 1);
                        break;
                    }
                    case "leech_barrel":                                      // 管上血瓶
                    {
                        // The vial starts one column before the segment middle, but never before
                        // x0.
                        int mid = x0 + Math.Max(0, (x1 - x0) / 2 - 1);
                        int ym = top - 1 + W(mid);
                        cv.P(mid + 1, ym - 2, GMD, 1);
                        cv.Box(mid, ym - 1, 3, 2, Blood, 1);
                        break;
                    }
                }
            }

            // —— 管口造型（取最后一个管口词条）
            string tip = Latest(g, new[] { "drill_bit", "leech_barrel", "big_bore", "serpent_barrel", "big_iron", "mirror_chamber" });
            // tip is null when no listed gene is present. Tip shapes start at column len and are
            // shifted by the wave value there, so they follow the body's last offset.
            int tw = W(len);
            switch (tip)
            {
                case "drill_bit":                                              // 钻头：逐列收尖
                    for (int k = 0; k < 4; k++)
                    {
                        // The drill narrows over 4 columns. Example: total=4 covers rows -2..1 at
                        // k=0 and only -1..0 at k=3. The yb<ya guard keeps at least one row.
                        float half = total / 2f * (1f - (k + 1) / 5f);
                        int ya = (int)Math.Round(top + total / 2f - half - 0.5f);
                        int yb = (int)Math.Round(top + total / 2f + half - 0.5f);
                        if (yb < ya) yb = ya;
                        for (int d = ya; d <= yb; d++) cv.P(len + k, d + tw, Steel, 1);
                    }
                    break;
                case "leech_barrel":                                           // 两列血口
                    for (int k = 0; k < 2; k++)
                        for (int d = top - 1; d <= bot + 1; d++) cv.P(len + k, d + tw, Crimson, 1);
                    break;
                case "big_bore":                                               // 两列亮口
                    for (int k = 0; k < 2; k++)
                        for (int d = top - 1; d <= bot + 1; d++) cv.P(len + k, d + tw, Light(metal, 0.25f), 1);
                    break;
                case "serpent_barrel":                                         // 蛇头
                    for (int k = 0; k < 4; k++)
                    {
                        int hr = k == 3 ? 1 : 2;
                        for (int d = -hr; d <= hr; d++) cv.P(len + k, top + total / 2 + d + tw, 0xFF4F8A45, 1);
                    }
                    break;
                case "big_iron":                                               // 亮口 + 准星
                    for (int d = top - 1; d <= bot + 1; d++) cv.P(len, d + tw, Light(metal, 0.3f), 1);
                    cv.P(len - 1, top - 1 + W(len - 1), Iron, 1);
                    cv.P(len - 1, top - 2 + W(len - 1), Iron, 1);
                    break;
                case "mirror_chamber":                                         // 镀铬口
                    for (int d = top - 1; d <= bot + 1; d++) cv.P(len, d + tw, Chrome, 1);
                    break;
                // Also catches null, and the theme supplies the tip.
                default:
                    ThemeTip(cv, len, top + total / 2 + tw, total / 2, metal);
                    break;
            }
            ThemeShape(cv, "barrel", new Box(0, top, len - 1, bot));
            // Everything from here on is placed after cv.Shade().
            cv.Shade();

            // —— 词条纹饰（着色之后）
            for (int i = 0; i < n; i++)
            {
                Gene ge = g[i];
                int x0 = i * len / n, x1 = (i + 1) * len / n - 1;
                switch (ge.Id)
                {
                    // tri_barrel adds no pattern and, via continue, also skips the default accent
                    // stripe.
                    case "tri_barrel": continue;
                    // The double modulo keeps the test right for negative rows above the centre
                    // line, where C# % returns negatives.
                    case "rifled_barrel":                                     // 斜膛线
                        for (int x = x0; x <= x1; x++)
                            for (int d = top; d <= bot; d++)
                                if ((((x + d) % 3) + 3) % 3 == 0)
                                    cv.Tint(x, d + W(x), Mix(metal, 0xFFFFF1B8, 0.70f), 2);
                        break;
                    // Uses x-d, so the stripes lean the other way from rifling.
                    case "drill_bit":                                         // 反向斜纹
                        for (int x = x0; x <= x1; x++)
                            for (int d = top; d <= bot; d++)
                                if (((x - d) % 3 + 3) % 3 == 0)
                                    cv.Tint(x, d + W(x), Dark(metal, 0.45f), 2);
                        break;
                    case "frostfire_barrel":                                  // 中线紫光，上冰下火
                        for (int x = x0; x <= x1; x++) cv.Tint(x, top + total / 2 + W(x), Mix(metal, Purple, 0.5f), 2);
                        for (int x = x0 + 1; x <= x1; x += 3) { cv.P(x, top - 1 + W(x), PurpleL, 2); cv.P(x, top - 2 + W(x), IceL, 2); }
                        for (int x = x0 + 2; x <= x1; x += 3) { cv.P(x, bot + 1 + W(x), Fire, 2); cv.P(x, bot + 2 + W(x), FireY, 4); }
                        break;
                    case "big_iron":                                          // 中线隔格金，首列暗金
                        for (int x = x0; x <= x1; x += 2) cv.Tint(x, top + total / 2 + W(x), Gold, 2);
                        for (int d = top; d <= bot; d++) cv.Tint(x0, d + W(x0), GoldD, 2);
                        break;
                    case "mirror_chamber":                                    // 斜高光 + 底沿镜光
                        // The highlight is at most 3 cells and stops early for thinner bodies.
                        for (int k = 0; k < Math.Min(3, total); k++) cv.Tint(x0 + 1 + k, top + k + W(x0 + 1 + k), White, 2);
                        for (int x = x0; x <= x1; x++) cv.Tint(x, bot + W(x), Mix(Chrome, 0xFFD8E8FF, 0.5f), 2);
                        break;
                    case "leech_barrel":                                      // 中线血点 + 血瓶高光
                    {
                        for (int x = x0; x <= x1; x += 2) cv.Tint(x, top + total / 2 + W(x), Crimson, 2);
                        int lm = x0 + Math.Max(0, (x1 - x0) / 2 - 1);
                        int ylm = top - 1 + W(lm); cv.P(lm, ylm - 1, White, 2); cv.P(lm + 1, ylm, Crimson, 2);
                        break;
                    }
                    case "serpent_barrel":                                    // 鳞纹
                        for (int x = x0; x <= x1; x++)
                            for (int d = top; d <= bot; d++)
                                if (((x + d) & 1) == 0)
                                    cv.Tint(x, d + W(x), Dark(metal, 0.30f), 2);
                        break;
                    case "boomerang_barrel":                                  // 木翼高光
                        cv.P(x0 + 1, bot + 1 + W(x0), White, 2);
                        break;
                    case "big_bore":                                          // 铜箍金点
                        cv.Tint(x0 + 1, top - 1 + W(x0 + 1), Gold, 2);
                        break;
                    // Any gene without its own case marks its segment with a one-column stripe in
                    // its Accent colour.
                    default:                                                  // 词条色竖条
                        for (int d = top; d <= bot; d++) cv.Tint(x0 + 1, d + W(x0 + 1), ge.Accent, 2);
                        break;
                }
            }

            // —— 管口细节
            switch (tip)
            {
                case "drill_bit":                                          // 钻头棋格暗纹
                    for (int k = 0; k < 4; k++)
                        for (int d = top - 1; d <= bot + 1; d++)
                            if (((len + k - d) % 2 + 2) % 2 == 0)
                                cv.Tint(len + k, d + tw, Dark(Steel, 0.35f), 2);
                    break;
                case "leech_barrel":                                       // 口中暗红 + 白牙
                    for (int d = top + 1; d <= bot - 1; d++) cv.Tint(len + 1, d + tw, 0xFF3A0610, 2);
                    cv.P(len + 1, top + tw, White, 2);
                    cv.P(len + 1, bot + tw, White, 2);
                    cv.P(len + 2, top + tw, White, 2);
                    cv.P(len + 2, bot + tw, White, 2);
                    break;
                case "big_bore":                                           // 黑膛
                    for (int d = top + 1; d <= bot - 1; d++) cv.Tint(len + 1, d + tw, Black, 2);
                    break;
                case "serpent_barrel":                                     // 蛇眼 + 信子
                {
                    int sy = top + total / 2 + tw;
                    cv.P(len + 2, sy - 1, Yellow, 2);
                    cv.P(len + 1, sy - 1, K, 2);
                    cv.P(len + 4, sy, Red, 2);
                    cv.P(len + 5, sy - 1, Red, 2);
                    cv.P(len + 5, sy + 1, Red, 2);
                    break;
                }
                case "mirror_chamber":                                     // 口心高光
                    cv.P(len, top + total / 2 + tw, White, 2);
                    break;
                // Only the no-tip case gets theme detail; other ids with no case here, such as
                // big_iron, add nothing at this stage.
                case null:
                    ThemeTipDetail(cv, len, top + total / 2 + tw, total / 2);
                    break;
            }
            ThemeDetail(cv, "barrel", new Box(0, top, len - 1, bot));
            // The body starts at column 0 of the sprite.
            ax = 0;                                                // 本体左沿
            // With cells spanning [k,k+1), this is the exact middle: top=-2 and total=4 give 0,
            // while total=5 gives 0.5.
            ay = top + total / 2f;                                 // 管体中线
        }
        #endregion

        /// <summary>
        /// Half-height of the muzzle at position t, from 0 at the base to 1 at the tip. Unknown ids
        /// give a constant 1.5.
        /// </summary>
        private static float MuzzleProfile(string id, float t)
        {
            switch (id)
            {
                case "kinetic_muzzle": return (t < 0.2f || t > 0.8f) ? 2.6f : 1.4f; // 首尾加粗
                case "buckshot_choke": return 1f + 2.6f * t; // 向前扩口 1→3.6
                case "spray_nozzle": return t > 0.7f ? 2.4f : 1f;   // 末段喷头
                case "dragons_breath": return 2f + 1.2f * t; // 2→3.2 外径
                case "point_blank_choke": return 2.2f - 1f * t; // 2.2→1.2 收口
                default: return 1.5f;
            }
        }

        /// <summary>
        /// Draws a muzzle whose columns are symmetric around row 0, with half-height at each column
        /// taken from the thickest gene profile. Theme and gene decorations are added after
        /// cv.Shade(). The attach point is returned at the bore axis.
        /// </summary>
        private static void Muzzle(Cv cv, IList<Gene> g, out float ax, out float ay)
        {
            int n = g.Count;
            bool fb = Has(g, "dragons_breath");
            string lead = Lead(g).Id;
            uint metal = cv.Mat(lead == "point_blank_choke" ? Steel : lead == "dragons_breath" ? 0xFFA0242Cu
                : lead == "spray_nozzle" ? Copper : lead == "buckshot_choke" ? Brass : GM);
            Style st = cv.St;
            // Base 5 columns, plus 2 per extra gene, plus 1 for dragons_breath. The result is
            // clamped between 4 and the bound Fit derives from GunW.
            int len = Clamp(5 + 2 * (n - 1) + (fb ? 1 : 0), 4, Fit(cv.St.GunW, 0.45f, 5, 10));
            int[] prof = new int[len];
            for (int x = 0; x < len; x++)                // 列外径取各词条轮廓最大值
            {
                // t runs 0..1 along the muzzle. The len==1 check avoids dividing by zero.
                float t = len == 1 ? 1f : (float)x / (len - 1), r = 0f;
                foreach (Gene ge in g) r = Math.Max(r, MuzzleProfile(ge.Id, t));
                // The Music flare can only widen the profile. Heavy adds half a row, and SciFi
                // adds 0.6 only in the last quarter.
                if (st.Theme == Theme.Music) r = Math.Max(r, 0.8f + 2.8f * t * t);  // 喇叭口
                else if (st.Theme == Theme.Heavy) r += 0.5f;
                else if (st.Theme == Theme.SciFi && t > 0.75f) r += 0.6f;
                // Math.Round rounds halves to even. Example: buckshot_choke over 5 columns gives r
                // 1, 1.65, 2.3, 2.95, 3.6, so prof 1, 2, 2, 3, 4, and each column spans 2*prof+1
                // rows.
                prof[x] = (int)Math.Round(r);
                for (int d = -prof[x]; d <= prof[x]; d++) cv.P(x, d, metal, 1);
            }
            // hh is the tip half-height, used by the lip, the mouth and the ThemeDetail box.
            int last = len - 1, hh = prof[last];
            if (Has(g, "buckshot_choke"))                  // 末端外翻铜唇
                for (int d = -hh - 1; d <= hh + 1; d++) cv.P(len, d, Brass, 1);
            if (fb)                                          // 龙首角 + 口沿
            {
                // The horns sit just above columns 0 and 1, so this relies on len being at least
                // 2.
                cv.P(1, -prof[1] - 1, Bone, 1);
                cv.P(0, -prof[0] - 2, Bone, 1);
                for (int d = -hh; d <= hh; d++) cv.P(len, d, metal, 1);
            }
            cv.Shade();

            for (int i = 0; i < n; i++)
            {
                int x0 = i * len / n, x1 = (i + 1) * len / n - 1;
                switch (g[i].Id)
                {
                    case "kinetic_muzzle":                                  // 隔列暗槽 + 末列蓝光
                        // Grooves start at x0+1 and fall on every other column, leaving the top
                        // and bottom edge rows untouched.
                        for (int x = x0 + 1; x <= x1; x += 2)
                            for (int d = -prof[x] + 1; d <= prof[x] - 1; d++) cv.Tint(x, d, Dark(metal, 0.55f), 2);
                        for (int d = -hh; d <= hh; d++) cv.Tint(last, d, Mix(metal, 0xFF6FB8FF, 0.6f), 2);
                        break;
                    case "spray_nozzle":                                    // 末列喷孔 + 中线亮铜
                        // Holes fall on even rows inside the last column; the +8 does not change
                        // parity.
                        for (int d = -hh + 1; d <= hh - 1; d++)
                            if (((d + 8) & 1) == 0) cv.Tint(last, d, Black, 2);
                        for (int x = x0; x <= x1; x++) cv.Tint(x, 0, Light(Copper, 0.2f), 2);
                        break;
                    case "point_blank_choke":                                // 上下沿亮点 + 口前尖刺
                        // Math.Max makes at least column x0 get a highlight even when the segment
                        // is empty.
                        for (int x = x0; x <= Math.Max(x0, x1); x += 2)
                        { cv.P(x, -prof[x] - 1, Light(Steel, 0.3f), 2); cv.P(x, prof[x] + 1, Light(Steel, 0.3f), 2); }
                        cv.P(last + 1, -1, Chrome, 2); cv.P(last + 1, 1, Chrome, 2); cv.P(last + 2, -1, Light(Steel, 0.3f), 2); cv.P(last + 2, 1, Light(Steel, 0.3f), 2);
                        break;
                    case "buckshot_choke":                                  // 上沿隔列金点
                        for (int x = x0; x <= x1; x += 2) cv.Tint(x, -prof[x], Gold, 2);
                        break;
                    case "dragons_breath":                                  // 棋格红鳞
                        // Mixes red into whatever colour is already there, so the scales keep the
                        // shading.
                        for (int x = x0; x <= x1; x++)
                            for (int d = -prof[x]; d <= prof[x]; d++)
                                if (((x + d) & 1) == 0) cv.Tint(x, d, Mix(cv.Get(x, d), Red, 0.35f), 2);
                        break;
                    default:
                        // Genes without their own case tint their first column with the Accent
                        // colour.
                        for (int d = -prof[x0]; d <= prof[x0]; d++) cv.Tint(x0, d, g[i].Accent, 2);
                        break;
                }
            }
            if (fb)                                          // 龙眼 + 龙口喷火
            {
                // The eye sits one row inside the top edge of the middle column, and never at
                // column 0.
                int fx = Math.Max(1, len / 2), fd = -prof[fx] + 1;
                cv.P(fx, fd, Yellow, 2);
                cv.P(fx + 1, fd, K, 2);
                int rw = len;
                // The mouth column is just past the last body column, with teeth one row above and
                // below its centre. The fire runs up to 3 columns beyond it.
                cv.Tint(rw, 0, 0xFF3A0610, 2);
                cv.Tint(rw, -1, White, 2); cv.Tint(rw, 1, White, 2);
                cv.P(rw + 1, 0, Fire, 4);
                cv.P(rw + 2, 0, FireY, 4);
                cv.P(rw + 2, -1, Fire, 4);
                cv.P(rw + 3, 0, FireY, 4);
            }
            ThemeDetail(cv, "muzzle", new Box(0, -hh, len - 1, hh));
            // Rows -prof..prof cover [-prof, prof+1), so 0.5 is their vertical centre.
            ax = 0f; ay = 0.5f;                               // 膛口轴心
        }

        #region 机匣
        /// <summary>
        /// Maps a scope or chip id to its lens colour, falling back to the given accent.
        /// </summary>
        private static uint LensOf(string id, uint accent)   // 镜头格色
        {
            switch (id)
            {
                case "laser_sight": return Red;
                case "seeker_chip": return Purple;
                case "puppeteer_chip": return Cyan;
                case "marksman_scope": return 0xFFCDEBFFu;
                case "lucky_seven": return Green;
                case "executioner_scope": return Blood;
                case "thermal_scope": return Fire;
                default: return accent;
            }
        }
        #endregion
    }
}
