/*
 * Picks a visual theme for a gun from its name, flags and class, and turns a theme into trim
 * colors. It also draws three attachment sprites on a Cv canvas from a list of Gene entries: a
 * belt of rounds, underbarrel attachments and a hanging charm chain. Each sprite first paints base
 * pixels, then calls cv.Shade(), then paints gene and theme details with a layer argument of 2 or
 * 4. Each sprite reports an anchor through ax and ay. ThemeTip and ThemeTipDetail are a matched
 * base-and-detail pair for a barrel tip, both switching on Style.Theme.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx {
    public static partial class PartForge {
        // Shared grid theme mapping. Names get the named table first, then the
        // historical class fallback.
        public static Theme ThemeFor(string name, string gunClass, bool wood, bool gold, bool neon) {
            // A null name acts as empty, so it reaches the keyword scan and class fallback instead
            // of throwing.
            string n = name ?? "";
            int plusVisual = n.IndexOf(" | ", StringComparison.Ordinal);
            // Text from the first " | " onward is cut off for the named lookup only, so "Foo |
            // bar" looks up "foo".
            if (plusVisual >= 0) n = n.Substring(0, plusVisual);
            Theme named;
            // The lookup key is trimmed and lowercased.
            if (NamedThemes.TryGetValue(n.Trim().ToLowerInvariant(), out named)) return named;
            // The keyword scan uses the whole lowercased name, including any " | " suffix. Padding
            // with spaces lets a keyword written with surrounding spaces match at the very start
            // or end of the name.
            string l = " " + (name ?? "").ToLowerInvariant() + " ";
            // The first hit in Keywords' enumeration order wins. Later themes never get checked
            // once one keyword matches.
            foreach (var kv in Keywords) foreach (var w in kv.Value)
                if (l.IndexOf(w, StringComparison.Ordinal) >= 0) return kv.Key;
            // Gold wins over neon, and both win over the gun class. A wooden gold gun is therefore
            // Royal, not Frontier.
            if (gold) return Theme.Royal;
            if (neon) return Theme.SciFi;
            // The class compare ignores case. A null or unknown class drops to the wood test.
            switch ((gunClass ?? "").ToUpperInvariant()) {
                case "BEAM": case "CHARGE": return Theme.SciFi;
                case "FIRE": return Theme.Fire;
                case "ICE": return Theme.Ice;
                case "POISON": return Theme.Organic;
                case "EXPLOSIVE": return Theme.Heavy;
                case "SHOTGUN": return Theme.Frontier;
                case "RIFLE": case "FULLAUTO": return Theme.Military;
                case "CHARM": case "SILLY": return Theme.Toy;
                case "SHITTY": return Theme.Junk;
                default: return wood ? Theme.Frontier : Theme.Classic;
            }
        }

        /// <summary>
        /// Returns an ARGB trim color per theme. SciFi and Toy lighten the style accent and
        /// Classic-like themes use it as is, but only when it is nonzero; a zero accent falls back
        /// to a fixed color. Charm uses this for its chain and ThemeTip uses it for Toy tips.
        /// </summary>
        internal static uint TrimOf(Style st) {
            switch (st.Theme) {
                case Theme.Frontier: return Brass;
                case Theme.Arcane: case Theme.Royal: return Gold;
                case Theme.SciFi: return st.Accent != 0 ? Light(st.Accent, 0.25f) : Cyan;
                case Theme.Music: return 0xFFE8D8A8u;
                case Theme.Bone: return Bone;
                case Theme.Fire: return Fire;
                case Theme.Ice: return IceL;
                case Theme.Organic: return Green;
                case Theme.Junk: return 0xFF9A9A90u;
                case Theme.Toy: return st.Accent != 0 ? Light(st.Accent, 0.3f) : Pink;
                case Theme.Heavy: return Yellow;
                case Theme.Void: return Purple;
                case Theme.Military: return 0xFF6A7048u; // band-tape olive
                default: return st.Accent != 0 ? st.Accent : Brass;
            }
        }

        /// <summary>
        /// Mixes coordinates and a seed into a pseudo-random value. unchecked keeps the
        /// multiplications wrapping even in a checked build, where overflow would otherwise throw.
        /// </summary>
        internal static uint Hash(int x, int y, int seed) {
            unchecked {
                int h = x * 73856093 ^ y * 19349663 ^ seed * 83492791;
                // The shift is done on uint so it is logical, shifting in zeros rather than copies
                // of the sign bit.
                h = (h ^ (int)((uint)h >> 13)) * 1540483477;
                return (uint)(h ^ (int)((uint)h >> 15));
            }
        }
        /// <summary>
        /// Returns HSV-style saturation in 0..1 from the RGB bytes, ignoring alpha. Black returns
        /// 0, avoiding a division by zero. For example, 0xFF804020 gives (0.502 - 0.125) / 0.502,
        /// about 0.75.
        /// </summary>
        internal static float Sat(uint c) {
            float r = ((c >> 16) & 0xFF) / 255f, g = ((c >> 8) & 0xFF) / 255f, b = (c & 0xFF) / 255f;
            float mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
            return mx <= 0 ? 0f : (mx - mn) / mx;
        }
        /// <summary>
        /// Returns weighted brightness in 0..1 from the RGB bytes, ignoring alpha. White gives 1.0.
        /// </summary>
        internal static float Luma(uint c) {
            return (0.30f * ((c >> 16) & 0xFF) + 0.59f * ((c >> 8) & 0xFF) + 0.11f * (c & 0xFF)) / 255f;
        }

        // ══════════════════════ AMMO: the round belt, built round by round ══════════════════════
        static void Ammo(Cv cv, IList<Gene> g, out float ax, out float ay) {
            int n = g.Count;
            // The belt shows three more rounds than there are genes, at least 3, with the upper
            // bound taken from Fit on the gun width. Two genes give 5 rounds if the bound allows.
            int N = Clamp(3 + n, 3, Fit(cv.St.GunW, 0.30f, 4, 8));
            float tail = (N - 3) / 2f;
            var tips = new int[N];
            for (int i = 0; i < N; i++) {
                float t = N == 1 ? 0 : (i / (float)(N - 1));
                // The offset follows a parabola that is 0 at both ends and peaks at tail in the
                // middle. For N = 5, tail is 1 and t = 0, .25, .5, .75, 1 give offsets 0, 1, 1, 1,
                // 0, since 0.75 rounds to 1.
                tips[i] = (int)Math.Round(tail * 4 * t * (1 - t)); // taller at the mouth, shorter back
            }
            for (int i = 0; i < N; i++) {
                // Genes repeat across the rounds through i % n. Each round owns a 3-pixel column
                // band starting at bx = i * 3.
                Gene k = g[i % n]; int bx = i * 3, tipY = tips[i];
                bool slug = false;
                // The tip row color depends on the theme: cream for Music, leather for Frontier,
                // and the GMD material otherwise.
                uint metal = cv.St.Theme == Theme.Music ? 0xFFE0D8C0u : cv.St.Theme == Theme.Frontier ? Leather : cv.Mat(GMD);
                for (int q = 0; q < 3; q++) cv.P(bx + q, tipY, metal, 1);
                // Only det_cord and phase_rounds override the casing color; every other gene uses
                // CasingOf.
                uint bdy = k.Id == "det_cord" ? Red : (k.Id == "phase_rounds" ? Mix(Brass, PurpleL, 0.5f) : CasingOf(cv.St, Brass));
                // The body fills the two rows under the tip row.
                for (int q = 0; q < (slug ? 3 : 2); q++) { cv.P(bx + q, tipY + 1, bdy, 1); cv.P(bx + q, tipY + 2, bdy, 1); }
                // These flanks sit at bx - 1 and bx + 2, so they overlap the neighbouring rounds'
                // bands.
                if (k.Id == "rocket_propellant" || cv.St.Theme == Theme.Heavy) { cv.P(bx - 1, tipY + 2, Crimson, 1); cv.P(bx + 2, tipY + 2, Crimson, 1); }
                // On double Frontier guns, the lower body row is overwritten in brass.
                if (cv.St.Theme == Theme.Frontier) { if (cv.St.Double) { cv.P(bx, tipY + 2, Brass, 1); cv.P(bx + 1, tipY + 2, Brass, 1); } }
            }
            // Shading runs between the base rounds and the detail passes below, so those details
            // are painted after it.
            cv.Shade();
            for (int i = 0; i < N; i++) {
                // Gene details start at tips[i] + 3, the row just below the two body rows.
                Gene k = g[i % n]; int bx = i * 3, tipY = tips[i] + 3;
                switch (k.Id) {
                    case "rubber_rounds": cv.P(bx, tipY, Light(Pink, 0.3f), 2); cv.P(bx + 1, tipY, Pink, 2); cv.P(bx, tipY + 1, Pink, 2); cv.P(bx + 1, tipY + 1, Dark(Pink, 0.3f), 2); break;
                    case "tracer_rounds": cv.P(bx, tipY, FireY, 2); cv.P(bx + 1, tipY, FireY, 2); cv.P(bx, tipY + 1, Yellow, 4); cv.P(bx, tipY + 2, 0xFFFFF6C0u, 4); break;
                    case "drift_propellant": cv.P(bx, tipY, 0xFFFFE9A6u, 2); cv.P(bx + 1, tipY, 0xFFFFE9A6u, 2); cv.P(bx, tipY + 1, 0xFFFFF4D0u, 2); cv.P(bx + 2, tipY - 1, White, 4); break;
                    case "incendiary_rounds": cv.P(bx, tipY, Fire, 2); cv.P(bx + 1, tipY, Fire, 2); cv.P(bx + 1, tipY + 1, FireY, 2); break;
                    case "venom_gland": cv.P(bx, tipY, Toxic, 2); cv.P(bx + 1, tipY, Green, 2); cv.P(bx, tipY + 1, Green, 2); cv.P(bx, tipY + 2, Toxic, 4); break;
                    case "heavy_slugs": cv.P(bx, tipY, 0xFF9A8A75u, 2); cv.P(bx + 1, tipY, 0xFF7A6A55u, 2); cv.P(bx, tipY + 1, 0xFF7A6A55u, 2); cv.P(bx + 1, tipY + 1, 0xFF5A4A3Au, 2); cv.P(bx, tipY + 2, 0xFF5A4A3Au, 2); cv.P(bx + 1, tipY + 2, 0xFF4A3A2Au, 2); cv.Tint(bx, tipY - 1, GMD, 2); cv.Tint(bx + 1, tipY - 1, GMD, 2); break;
                    case "det_cord": cv.P(bx, tipY, GMD, 2); cv.P(bx + 1, tipY, GMD, 2); cv.Tint(bx + 1, tipY - 2, Black, 2); cv.Tint(bx + 2, tipY - 3, Red, 2); break;
                    case "momentum_rounds": cv.P(bx, tipY, Gold, 2); cv.P(bx + 1, tipY, Gold, 2); cv.P(bx, tipY + 1, GoldD, 2); break;
                    case "ricochet_prism": cv.P(bx, tipY, 0xFFFFD0F7u, 2); cv.P(bx + 1, tipY, Pink, 2); cv.P(bx, tipY + 1, Pink, 2); cv.P(bx + 1, tipY + 1, 0xFFFFD0F7u, 2); break;
                    case "plague_rounds": cv.P(bx, tipY, Toxic, 2); cv.P(bx + 1, tipY, Toxic, 2); cv.P(bx + 1, tipY + 1, Black, 2); cv.P(bx, tipY + 1, Green, 2); break;
                    case "finisher_round": cv.P(bx, tipY, Gold, 2); cv.P(bx + 1, tipY, Gold, 2); cv.P(bx, tipY + 1, Gold, 2); cv.P(bx + 1, tipY + 1, GoldD, 2); cv.P(bx, tipY + 2, GoldD, 2); break;
                    case "stun_rounds": cv.P(bx, tipY, 0xFFFFF2A0u, 2); cv.P(bx + 1, tipY, 0xFFFFF2A0u, 2); cv.P(bx + 2, tipY + 1, Yellow, 4); cv.P(bx - 1, tipY + 1, Yellow, 4); break;
                    case "rocket_propellant": cv.P(bx, tipY, Red, 2); cv.P(bx + 1, tipY, White, 2); cv.P(bx, tipY + 1, Red, 2); break;
                    case "volatile_rounds": cv.P(bx, tipY, Red, 2); cv.P(bx + 1, tipY, Red, 2); cv.P(bx, tipY + 1, Blood, 2); cv.P(bx + 1, tipY + 1, Red, 2); break;
                    case "phase_rounds": cv.P(bx, tipY, PurpleL, 4); cv.P(bx + 1, tipY, Purple, 4); cv.P(bx, tipY + 1, PurpleL, 4); break;
                    case "hollow_points": cv.P(bx, tipY, Copper, 2); cv.P(bx + 1, tipY, Copper, 2); cv.P(bx, tipY + 1, Black, 2); cv.P(bx + 1, tipY + 1, Copper, 2); break;
                    // Any gene not listed gets two pixels of its own accent color.
                    default: cv.P(bx, tipY, k.Accent, 2); cv.P(bx + 1, tipY, k.Accent, 2); break;
                }
            }
            // Theme details mostly use the first body row. Fire, Ice and Music reach down to
            // offsets 4 or 5 below the tip.
            for (int i = 0; i < N; i++) {
                int bx = i * 3, tipY = tips[i] + 1;
                switch (cv.St.Theme) {
                    case Theme.SciFi: case Theme.Void: cv.P(bx, tipY, cv.St.Accent != 0 ? Light(cv.St.Accent, 0.3f) : Cyan, 2); break;
                    case Theme.Fire: cv.P(bx + 1, tips[i] + 5, FireY, 4); break;
                    case Theme.Ice: cv.P(bx, tips[i] + 5, IceL, 2); break;
                    case Theme.Toy: cv.P(bx + 1, tipY, White, 2); break;
                    case Theme.Bone: cv.P(bx + 1, tipY + 1, Dark(Bone, 0.2f), 2); break;
                    case Theme.Music: cv.P(bx, tips[i] + 4, Black, 2); cv.P(bx + 1, tips[i] + 4, Black, 2); break;
                    case Theme.Organic: cv.P(bx, tipY, 0xFF5AB84Au, 2); break;
                }
            }
            // The anchor is the horizontal middle of the N * 3 belt width, so 5 rounds give 7.5,
            // on the top row.
            ax = (N * 3) / 2f; ay = 0;
        }

        // ══════════════════════ UNDER: attachments plugged onto the barrel ══════════════════════
        static void Under(Cv cv, IList<Gene> g, out float ax, out float ay) {
            int n = g.Count;
            // Boots and shield are drawn as fixed pieces at the right end rather than given slots.
            bool hasBoot = Has(g, "slick_boots"), hasShield = Has(g, "riot_shield");
            var attach = new List<Gene>();
            foreach (Gene k in g) if (k.Id != "slick_boots" && k.Id != "riot_shield") attach.Add(k);
            // The rail grows 3 pixels per gene after the first and counts every gene, boots and
            // shield included. Three genes give 11 if Fit allows.
            int W = Clamp(5 + 3 * (n - 1), 5, Fit(cv.St.GunW, 0.6f, 6, 13));
            cv.Box(0, 0, W, 2, cv.Mat(GMD));
            // The shield takes the rightmost 3 columns, so slots share only the rest.
            int slotW = hasShield ? W - 3 : W, m = attach.Count;
            var cxs = new int[m];
            for (int i = 0; i < m; i++) {
                // Integer division splits slotW into m near-equal slots. For slotW 11 and m 2, the
                // slots are 0..4 and 5..10 with centers 2 and 7. An empty attach list skips this
                // loop entirely.
                int l = i * slotW / m, rr = (i + 1) * slotW / m - 1;
                // Centers are saved so the detail pass after shading lines up with the same
                // positions.
                int cx = cxs[i] = (l + rr) / 2;
                switch (attach[i].Id) {
                    case "battery_pack": cv.Box(cx - 2, 2, 4, 3, Iron); cv.P(cx + 2, 3, Brass); break;
                    case "nova_capacitor": cv.Disc(cx + 0.5f, 4.5f, 2.4f, 0xFF3AAFC0u); break;
                    case "adrenal_injector": cv.Box(cx - 2, 2, 4, 2, 0xFFDDE6EEu); cv.P(cx - 3, 2, GMD); cv.P(cx - 3, 3, GMD); break;
                    case "combat_spurs": cv.Stamp(cx - 2, 2, new[] { "..s..", "s.s.s", ".sgs.", "s.s.s", "..s.." }, "sg", new[] { Steel, Gold }); break;
                    case "lightning_rod": cv.P(cx, 2, Copper); cv.P(cx, 3, Copper); cv.P(cx - 1, 4, Copper); cv.P(cx + 1, 4, Copper); cv.P(cx - 1, 5, Copper); cv.P(cx + 1, 5, Copper); break;
                    case "inferno_tank": cv.Box(cx - 2, 2, 5, 3, 0xFFE0661Fu); break;
                    // The ring spans cx - 4 to cx + 4 and can extend past its own slot.
                    case "orbital_ring": for (int s = cx - 3; s <= cx + 3; s++) { cv.P(s, 2, Cyan); cv.P(s, 5, Cyan); } cv.P(cx - 4, 3, Cyan); cv.P(cx - 4, 4, Cyan); cv.P(cx + 4, 3, Cyan); cv.P(cx + 4, 4, Cyan); break;
                    // Each pair of rows shifts the 3-pixel row one column left, giving a slanted
                    // plate.
                    case "reflector_plate": for (int t = 0; t < 4; t++) for (int u = 0; u < 3; u++) { cv.P(cx - 1 + u - (t / 2), 2 + t, Chrome); } break;
                    case "smoke_launcher": cv.Box(cx - 2, 2, 4, 2, GMD); break;
                    case "hover_thrusters": cv.Box(cx - 1, 2, 3, 1, GM); cv.Box(cx - 2, 3, 5, 1, GM); break;
                    default: cv.Box(cx - 1, 2, 3, 2, attach[i].Accent); break;
                }
            }
            // The shield covers rows 1 to 7, taller than the 2-row rail.
            if (hasShield) cv.Box(W - 3, 1, 3, 7, 0xFF2A3A5Au);
            if (hasBoot) {
                // The boot extends past the rail's right edge at x = W and beyond.
                for (int q = 0; q < 6; q++) cv.P(W + q, 1, Steel); // sole
                for (int q = 0; q < 4; q++) cv.P(W + q, 0, Chrome); // heel
                cv.P(W - 1, 0, Brass); cv.P(W - 1, 1, Brass); cv.P(W - 1, 2, Brass); // fret clip
            }
            // ThemeShape is called before Shade and ThemeDetail after, matching the
            // base-then-detail order of the sprites.
            ThemeShape(cv, "underbarrel", new Box(0, 0, W - 1, 1));
            cv.Shade();
            for (int i = 0; i < m; i++) {
                int cx = cxs[i];
                switch (attach[i].Id) {
                    case "battery_pack": cv.P(cx - 1, 3, Green, 2); cv.P(cx, 3, Green, 2); cv.P(cx + 1, 3, Toxic, 2); break;
                    case "nova_capacitor": cv.P(cx, 4, Black, 2); cv.P(cx + 1, 4, Black, 2); cv.P(cx, 5, Black, 2); cv.P(cx + 1, 5, Black, 2); cv.P(cx - 1, 3, Cyan, 2); cv.P(cx + 2, 6, Cyan, 2); break;
                    case "adrenal_injector": cv.P(cx - 1, 3, Toxic, 2); cv.P(cx, 3, Toxic, 2); cv.P(cx + 1, 3, Green, 2); cv.P(cx + 2, 3, Steel, 2); cv.P(cx + 3, 3, Steel, 2); break;
                    case "lightning_rod": cv.P(cx - 2, 6, Yellow, 4); cv.P(cx + 2, 6, Yellow, 4); cv.P(cx, 5, FireY, 4); break;
                    case "inferno_tank": cv.P(cx - 1, 3, Black, 2); cv.P(cx, 3, Yellow, 2); cv.P(cx + 1, 3, Black, 2); cv.P(cx + 3, 3, 0xFF6FB8FFu, 4); cv.P(cx + 4, 3, Fire, 4); break;
                    case "orbital_ring": cv.P(cx - 4, 3, Brass, 2); cv.P(cx + 4, 4, Brass, 2); break;
                    case "reflector_plate": cv.P(cx, 2, White, 2); cv.P(cx - 1, 4, White, 2); break;
                    case "smoke_launcher": cv.P(cx + 2, 2, 0xFFB8B8C0u, 4); cv.P(cx + 3, 1, 0xFFD0D0D8u, 4); cv.P(cx + 3, 3, 0xFF9A9AA4u, 4); cv.P(cx + 4, 2, 0xFFE0E0E8u, 4); break;
                    case "hover_thrusters": cv.P(cx, 4, Cyan, 4); cv.P(cx - 1, 4, 0xFF6FB8FFu, 4); cv.P(cx + 1, 4, 0xFF6FB8FFu, 4); cv.P(cx, 5, 0xFF6FB8FFu, 4); break;
                }
            }
            if (hasShield) {
                cv.Tint(W - 2, 3, Cyan, 2); cv.Tint(W - 3, 3, Cyan, 2);
                // The loop runs for y = 2 and y = 6 only.
                for (int y = 2; y <= 6; y += 4) cv.Tint(W - 1, y, Steel, 2);
            }
            ThemeDetail(cv, "underbarrel", new Box(0, 0, W - 1, 1));
            // The anchor is the middle of the rail width.
            ax = W / 2f; ay = 0;
        }

        // ══════════════════════ CHARM: the chain, links holding ══════════════════════
        static void Charm(Cv cv, IList<Gene> g, out float ax, out float ay) {
            // At most 4 charms are shown, taken from the end of the gene list.
            int n = Math.Min(4, g.Count);
            // A 3-pixel hook at x = 0 that the chain hangs from.
            cv.P(0, 0, GoldD, 2); cv.P(0, 1, Brass, 2); cv.P(0, 2, GoldD, 2);
            // Charms are spaced 6 apart and centred on x = 0. Three charms give span 6, a chain
            // from -6 to 6, and charms at -6, 0 and 6. With no genes the span is negative, so
            // nothing more is drawn.
            int span = (n - 1) * 3;
            // Classic chains are always brass rather than taking TrimOf's default, which would use
            // a nonzero accent.
            uint chain = cv.St.Theme == Theme.Classic ? Brass : TrimOf(cv.St);
            for (int x = -span; x <= span; x++) cv.P(x, 3, chain);
            for (int i = 0; i < n; i++) {
                Gene k = g[g.Count - n + i];
                int x = -span + i * 6, top = 4;
                switch (k.Id) {
                    case "fang_charm": cv.Stamp(x - 1, top, new[] { "ww.", "ww.", ".w.", ".wd", "..d" }, "wd", new[] { Bone, 0xFFB8A888u }); break;
                    case "coin_magnet": cv.Stamp(x - 2, top, new[] { "s..s", "r..r", "r..r", ".rr." }, "sr", new[] { Chrome, Red }); break;
                    case "piggy_bank": cv.Stamp(x - 2, top, new[] { ".kp..", "ppppp", "pppps", ".p.p." }, "kps", new[] { Black, 0xFFFF9AC8u, 0xFFE06A9Au }); break;
                    case "trophy_charm": cv.Stamp(x - 2, top, new[] { "gGGg", ".GG.", "..G.", ".GGG" }, "gG", new[] { GoldD, Gold }); break;
                    // Unlisted charm genes become a small disc in their accent color.
                    default: cv.Disc(x + 0.5f, top + 1.5f, 1.6f, k.Accent); break;
                }
            }
            // The anchor 0.5 is the center of the hook column.
            cv.Shade(); ax = 0.5f; ay = 0;
        }

        // ══════════════════════ SHARED: tips, nozzles, and one theme's signature ══════════════════════
        static void ThemeTip(Cv cv, int L, int cy, int hh, uint metal) {
            Style st = cv.St; uint tr = TrimOf(st);
            switch (st.Theme) {
                case Theme.Music: for (int j = 0; j < 4; j++) for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L + j, cy + k, Mix(metal, Wood, 0.5f)); break;
                case Theme.SciFi: for (int s = 0; s < 3; s++) { cv.P(L + s, cy - hh - 1, metal); cv.P(L + s, cy + hh + 1, metal); } cv.P(L, cy, metal); break;
                // The ice tip tapers by one row per column and stops at zero, so hh = 1 gives
                // half-heights 2, 1, 0, 0.
                case Theme.Ice: for (int s = 0; s < 4; s++) { int e = Math.Max(0, hh + 1 - s); for (int k = -e; k <= e; k++) cv.P(L + s, cy + k, Ice); } break;
                case Theme.Fire: for (int j = 0; j < 2; j++) for (int k = -hh - 1 - j; k <= hh + 1 + j; k++) cv.P(L + j, cy + k, Dark(metal, 0.2f)); break;
                case Theme.Bone: cv.Disc(L + 1.5f, cy + 0.5f, Math.Max(2f, hh + 1.2f), Bone); break;
                case Theme.Organic: cv.Disc(L + 1.5f, cy + 0.5f, Math.Max(1.6f, hh + 0.8f), 0xFF5AB84Au); break;
                case Theme.Arcane: for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L, cy + k, Gold); cv.Disc(L + 2f, cy + 0.5f, Math.Max(1.5f, hh + 0.6f), st.Accent != 0 ? st.Accent : Purple); break;
                // Two extra pixels above the tip form a point, which ThemeTipDetail marks in red.
                case Theme.Royal: for (int j = 0; j < 2; j++) for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L + j, cy + k, Gold); cv.P(L, cy - hh - 2, Gold); cv.P(L + 1, cy - hh - 3, Gold); break;
                case Theme.Toy: cv.Disc(L + 1.5f, cy + 0.5f, Math.Max(1.8f, hh + 1f), tr); break;
                case Theme.Junk: for (int j = 0; j < 2; j++) for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L + j, cy + k, 0xFF8A8A84u); break;
                // The j / 2 term adds an extra row on each side only for the third column.
                case Theme.Heavy: for (int j = 0; j < 3; j++) for (int k = -hh - 1 - j / 2; k <= hh + 1 + j / 2; k++) cv.P(L + j, cy + k, metal); break;
                // Military stays within plus or minus hh, one row tighter than most themes.
                case Theme.Military: for (int j = 0; j < 3; j++) for (int k = -hh; k <= hh; k++) cv.P(L + j, cy + k, Dark(metal, 0.15f)); break;
                case Theme.Frontier: for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L, cy + k, Brass); cv.P(L - 1, cy - hh - 1, Brass); break;
                case Theme.Void: for (int j = 0; j < 2; j++) for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L + j, cy + k, 0xFF2A1A3Au); break;
                // Unlisted themes, Classic included, get a single lightened metal column.
                default: for (int k = -hh - 1; k <= hh + 1; k++) cv.P(L, cy + k, Light(metal, 0.2f)); break;
            }
        }
        /// <summary>
        /// Needs the same L, cy and hh as ThemeTip so its marks land on that shape. Toy, Frontier
        /// and unlisted themes get no detail.
        /// </summary>
        static void ThemeTipDetail(Cv cv, int L, int cy, int hh) {
            Style st = cv.St;
            switch (st.Theme) {
                case Theme.Music: for (int j = 0; j < 4; j += 2) { cv.P(L + j, cy - hh - 2, Bone, 2); cv.P(L + j, cy + hh + 2, Bone, 2); } for (int j = 0; j < 4; j++) cv.Tint(L + j, cy, 0xFFF0E8D0u, 2); break;
                case Theme.SciFi: { uint nc = st.Accent != 0 ? Light(st.Accent, 0.3f) : Cyan; cv.P(L + 3, cy - hh - 1, nc, 4); cv.P(L + 3, cy + hh + 1, nc, 4); cv.P(L + 1, cy, nc, 4); cv.P(L + 2, cy, Light(nc, 0.4f), 4); break; }
                case Theme.Ice: cv.Tint(L, cy - 1, IceL, 2); cv.Tint(L + 1, cy, White, 2); break;
                case Theme.Fire: cv.P(L + 2, cy, FireY, 4); cv.P(L + 2, cy - 1, Fire, 4); cv.P(L + 3, cy, Fire, 4); break;
                case Theme.Bone: cv.Tint(L + 1, cy, Black, 2); cv.Tint(L + 2, cy, Black, 2); cv.Tint(L + 2, cy + Math.Max(1, hh), 0xFF8A7A60u, 2); break;
                case Theme.Organic: cv.Tint(L + 2, cy, Pink, 2); cv.Tint(L + 1, cy - 1, Light(Pink, 0.4f), 2); break;
                case Theme.Arcane: cv.Tint(L + 2, cy, White, 2); break;
                // Marks the raised point that ThemeTip draws at cy - hh - 3.
                case Theme.Royal: cv.Tint(L + 1, cy - hh - 3, Red, 2); break;
                case Theme.Junk: for (int k = -hh - 1; k <= hh + 1; k += 2) cv.Tint(L + 1, cy + k, 0xFFB8B8ACu, 2); break;
                case Theme.Heavy: for (int k = -hh; k <= hh; k++) cv.Tint(L + 2, cy + k, Black, 2); break;
                // Marks every other row inside plus or minus (hh - 1). When hh is 0 the range is
                // empty and nothing is drawn.
                case Theme.Military: for (int k = -hh + 1; k <= hh - 1; k += 2) cv.Tint(L + 1, cy + k, Black, 2); break;
                case Theme.Void: cv.Tint(L + 1, cy, Purple, 2); cv.P(L + 2, cy, PurpleL, 4); break;
            }
        }
    }
}
