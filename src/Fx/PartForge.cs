/*
 * Builds the decoration layers drawn around a fired projectile from its sprite pixels and a
 * BulletSpec. BuildBullet first turns the sprite into a BShape mask, then derives a stage from the
 * gene total and tier, and picks colours from the sprite, the lead gene and the theme. Per-slot
 * gene counts size the tail, wings, snout and orb. Effect flags add marks onto three canvases
 * (body, an outlined frame, and front), and each canvas is cropped and dropped to null if it holds
 * no non-zero pixel. All drawing uses coordinates centred on the sprite, and a Random seeded from
 * the spec feeds the randomised pieces.
 */
using System;
using System.Collections.Generic;

namespace GungeonRounds.Fx
{
    // Procedural projectile art: builds the decoration layers of a fired bullet from its
    // sprite, the genes that were equipped, their slots, the theme and the active effects.
    public static partial class PartForge
    {
        /// <summary>
        /// Colours are packed 0xAARRGGBB: the code reads alpha with c &gt;&gt; 24, and WithA swaps
        /// that top byte. K is the ink that BuildBullet passes to frame.Outline.
        /// </summary>
        internal const uint K = 0xFF141018;
        internal const uint Clear = 0;
        internal const uint GM = 0xFF5B6270, GML = 0xFF8C94A3, GMD = 0xFF353A44;
        internal const uint Steel = 0xFFA9B4C2, Chrome = 0xFFD6DEE8, Iron = 0xFF3E3E4A, Alu = 0xFFB8C0CC;
        internal const uint Brass = 0xFFC9A24A, Gold = 0xFFF2C94C, GoldD = 0xFFA87A1E, Copper = 0xFFB8693A;
        internal const uint Wood = 0xFF8A5A32, WoodD = 0xFF5E3A1E, WoodL = 0xFFB07A48, Leather = 0xFF6B3F22, Tan = 0xFFD9B27A;
        internal const uint Red = 0xFFC8283C, Crimson = 0xFF8E1426, Blood = 0xFFE0303C, White = 0xFFF4F0E8;
        internal const uint Bone = 0xFFE8DCC0, Black = 0xFF1E1A22;
        internal const uint Green = 0xFF4CC24A, Toxic = 0xFF8DFF3A, GreenD = 0xFF2E5A2A;
        internal const uint Ice = 0xFF9FE8FF, IceL = 0xFFE0FAFF;
        internal const uint Fire = 0xFFFF8A1F, FireY = 0xFFFFD84A;
        internal const uint Purple = 0xFF9A5CFF, PurpleL = 0xFFD2B8FF;
        internal const uint Yellow = 0xFFFFE24A, Pink = 0xFFFF7AC8;
        internal const uint Cyan = 0xFF5FF0FF, Blue = 0xFF4A8CFF;
        static readonly Dictionary<string, SigT> Sigs = new Dictionary<string, SigT>
        {
            { "copper",   new SigT { Main = "brass",   Backstrap = "red",    F = 2, H = 1, Collar = 0, Magfit = true } },
            { "brass",    new SigT { Main = "wood",    Backstrap = "red",    F = 2, H = 1, Collar = 0, Magfit = true } },
            { "gold",     new SigT { Main = "steel",   Backstrap = "red",    F = 2, H = 1, Collar = 0, Magfit = true } },
            { "steel",    new SigT { Main = "iron",    Backstrap = "copper", F = 0, H = 3, Collar = 2, Magfit = false } },
            { "iron",     new SigT { Main = "steel",   Backstrap = null,     F = 1, H = 3, Collar = 1, Magfit = false } },
            { "chrome",   new SigT { Main = "steel",   Backstrap = null,     F = 1, H = 3, Collar = 2, Magfit = false } },
            { "alu",      new SigT { Main = "steel",   Backstrap = null,     F = 1, H = 3, Collar = 2, Magfit = false } },
            { "black",    new SigT { Main = "iron",    Backstrap = null,     F = 0, H = 3, Collar = 1, Magfit = false } },
            { "bone",     new SigT { Main = "copper",  Backstrap = null,     F = 0, H = 2, Collar = 0, Magfit = true } },
            { "ice",      new SigT { Main = "steel",   Backstrap = null,     F = 2, H = 1, Collar = 1, Magfit = false } },
        };
        static readonly string[] SpareGlyphs = { "#.#" + ".#." + "#.#", ".#." + "###" + ".#.", "###" + "#.#" + "###", "#.#" + "###" + "#.#", "##." + ".##" + "..#", ".#." + "#.#" + ".#.", "###" + ".#." + ".#.", "#.." + "###" + "..#" };
        static readonly KeyValuePair<Theme, string[]>[] Keywords = new KeyValuePair<Theme, string[]>[]
        {
            new KeyValuePair<Theme, string[]>(Theme.Fire, new[] { "fire", "flame", "incendiary", "ignite", "embers", "burn" }),
            new KeyValuePair<Theme, string[]>(Theme.Ice, new[] { "ice", "frost", "freeze", "cryo", "cold" }),
            new KeyValuePair<Theme, string[]>(Theme.Music, new[] { "song", "melody", "harmonica", "banshee", "sonata", "anthem", "rhythm", "beat" }),
            new KeyValuePair<Theme, string[]>(Theme.SciFi, new[] { "laser", "plasma", "beam", "chroma", "railgun" }),
            new KeyValuePair<Theme, string[]>(Theme.Arcane, new[] { "arcane", "time", "temporal", "hologram", "mystic", "rune", "aya" }),
            new KeyValuePair<Theme, string[]>(Theme.Organic, new[] { "organic", "slime", "toxic", "mutagen", "acid", "poison", "braindead" }),
            new KeyValuePair<Theme, string[]>(Theme.Bone, new[] { "bone", "skeleton", "skull", "necro", "death", "coffin", "whopper", "soulache" }),
            new KeyValuePair<Theme, string[]>(Theme.Royal, new[] { "royal", "gilded", "true shot", "trueshot", "king" }),
            new KeyValuePair<Theme, string[]>(Theme.Junk, new[] { "scrap", "junk", "jam" }),
            new KeyValuePair<Theme, string[]>(Theme.Toy, new[] { "toy", "clay", "squeak", "quarky", "gavel" }),
            new KeyValuePair<Theme, string[]>(Theme.Frontier, new[] { "frontier", "dust", "dusty" }),
            new KeyValuePair<Theme, string[]>(Theme.Military, new[] { "economic", "drum", "stampede" }),
            new KeyValuePair<Theme, string[]>(Theme.Heavy, new[] { "brimstone", "carnage" }),
            new KeyValuePair<Theme, string[]>(Theme.Void, new[] { "void", "eternal", "exile" }),
        };
        /// <summary>
        /// Keys are lowercase and the dictionary uses the default case-sensitive string comparer,
        /// so a lookup only matches with the same spelling and case.
        /// </summary>
        static readonly Dictionary<string, Theme> NamedThemes = new Dictionary<string, Theme>
        {
            { "it came from beyond", Theme.SciFi }, { "belt-fed dreams", Theme.Music },
            { "the bone and the nitro", Theme.Bone }, { "stay frosty, kid", Theme.Ice },
            { "knuckle dust 'n' glass", Theme.Frontier }, { "all of the guns. big.", Theme.Heavy },
            { "the softer hand", Theme.Organic }, { "ask nicely, skip the speech", Theme.Royal },
            { "camera ready", Theme.Bone }, { "clean laughing engine", Theme.Toy },
            { "legally distinct", Theme.Military }
        };

        // ===================== THE SPELLING =====================
        // STAGE reads how much bullet there is: 0 = no ingredients equipped; 1 = plain;
        // 2-3 = dressed; 4 = soaked; 5 = a whole pile. The stage is capped by the tier.
        public static int BulletStage(int total, int tier)
        {
            // Worked example: total 10 falls past the <= 8 step and gives 3. The cap is 2 plus the
            // tier, with a negative tier counted as 0, so tier 0 returns 2 and tier 1 returns 3.
            var st = total <= 0 ? 0 : total <= 3 ? 1 : total <= 8 ? 2 : total <= 14 ? 3 : total <= 22 ? 4 : 5;
            return Math.Min(st, 2 + Math.Max(0, tier));
        }
        static int SoftCount(int n, int tier)
        {
            if (n <= 2) return n; // up to two genes are counted as they are
            // Past two genes, growth slows to 2 plus a square root, capped at 2 + 2·tier. With n =
            // 6 and tier 1: 2 + √4 = 4, cap 4, result 4. With n = 11 and tier 0: 2 + 3 = 5, cap 2,
            // result 2. Math.Round here uses banker's rounding at .5.
            return Math.Min((int)Math.Round(2d + Math.Sqrt(n - 2)), 2 + 2 * Math.Max(0, tier));
        }

        // ============================ THE FORGE ============================
        public static BulletArt BuildBullet(BulletSpec s)
        {
            var a = new BulletArt();
            // Bad input gives back the fresh BulletArt with no layer assigned, so callers get an
            // object and never a null.
            if (s == null || s.Px == null || s.W <= 0 || s.H <= 0) return a;
            var sh = ShapeOf(s);
            if (sh == null) return a;
            int total = s.Total, tier = s.Tier, n = total;
            int stage = BulletStage(total, tier);
            // A shard drops two stages, with a floor of 0. This happens before flagged is tested,
            // so a low-stage shard with no effects draws nothing.
            if (s.Shard) stage = Math.Max(0, stage - 2);
            a.Stage = stage;
            bool ascended = s.Ascended;
            bool relic = s.Boosted;
            // Any active effect sets flagged, and a flagged bullet still gets rims and marks at
            // stage 0.
            bool flagged = s.Burn > 0f || s.Chill > 0f || s.Shock > 0f || s.Toxin > 0f
                         || s.Crit || s.Stun || s.Singularity || relic || s.Explosive
                         || s.Bounce || s.Split || s.Chain || s.Homing || s.Pierce;
            if (stage == 0 && !flagged) return a; // nothing equipped and no effect: no art
            // The same seed, gene total and theme give the same random sequence. The sequence is
            // shared by FrostSpikes and Tail, in that order.
            var rnd = new Random(s.Seed * 7919 + n * 31 + (int)s.Theme);

            // A Main of 0 means unset, and the most common bright sprite colour is used in its
            // place.
            uint main = s.Main != 0 ? s.Main : MainOf(s);
            // With no genes, the lead hue falls back to the main colour lightened.
            uint lead = n > 0 ? SC(Lead(s.Genes)) : Light(main, 0.2f);
            uint c1, c2, c3;
            ThemeCols(s.Theme, lead, out c1, out c2, out c3);

            // Each slot group is counted together before softening, so barrel and stock genes
            // share one SoftCount cap.
            int listN = SoftCount(SlotCount(s, "barrel") + SlotCount(s, "stock"), tier);
            int snoutN = SoftCount(SlotCount(s, "muzzle"), tier);
            int ringN = SoftCount(SlotCount(s, "magazine") + SlotCount(s, "grip") + SlotCount(s, "underbarrel"), tier);
            int eyeN = SoftCount(SlotCount(s, "core") + SlotCount(s, "scope"), tier);
            int shardN = SoftCount(SlotCount(s, "ammo"), tier);
            int charmN = SoftCount(SlotCount(s, "charm"), tier);
            // Each register falls back to a theme colour (or lead) when no gene fills those slots.
            uint listReg = RoleCol(s, c1, "barrel", "stock");
            uint snoutReg = RoleCol(s, c1, "muzzle");
            uint ringReg = RoleCol(s, c2, "magazine", "grip", "underbarrel");
            uint eyeReg = RoleCol(s, lead, "core", "scope");

            // Iron weight: twenty or more genes at tier 2+ add mass on a log2 step.
            float ironW = n >= 20 && tier >= 2 ? 1f + (float)Math.Log(n / 20f + 1f, 2f) * 0.35f : 1f;

            var body = new Cv();  // rims and effect marks around the body
            var frame = new Cv(); // tail, wings, charm and extra marks; outlined
            var front = new Cv(); // nose, orb, eye, band and cracks
            // Only the low bit of Frame is used, so the animated patterns alternate between two
            // phases.
            int fl = s.Frame & 1;
            float ax, ay;

            if (stage >= 1 || flagged)
            {
                // With no theme the lead hue is used as is; any theme pulls it 45% toward its
                // first colour.
                uint hot = s.Theme == Theme.None ? lead : Mix(lead, c1, 0.45f);
                // The weight toward the hot colour rises with stage and ammo genes. Stage 2 with
                // shardN 1 gives 0.35 + 0.26 + 0.10 = 0.71. The weight is capped at 1.
                uint body0 = Mix(Light(main, 0.25f), hot, Math.Min(1f, 0.35f + 0.13f * stage + 0.10f * shardN));
                // The checks run in order, so a crit beats relic, relic beats singularity, and
                // singularity beats stun for the rim colour.
                if (s.Crit) body0 = Gold;
                else if (relic) body0 = 0xFFFFA040;
                else if (s.Singularity) body0 = Purple;
                else if (s.Stun) body0 = Yellow;
                // A second rim needs stage 3, or else two or more softened ammo genes on tier 1 or
                // higher.
                int rims = stage < 3 && (shardN < 2 || s.Tier < 1) ? 1 : 2;
                // An effect-only bullet at stage 0 gets a fainter first rim (alpha 176) than a
                // staged one.
                Rim(body, sh, 1, body0, RimPattern(s.Theme), fl, stage >= 1 ? (uint)255 : 176);
                if (rims >= 2) Rim(body, sh, 2, s.Theme == Theme.Void ? Purple : Mix(body0, c2, 0.5f), 0, fl + 1, 96);
                // The third, sparse rim (pattern 3) appears from stage 4 or on an ascended bullet,
                // which turns it gold.
                if (stage >= 4 || ascended) Rim(body, sh, 3, ascended ? Gold : Mix(body0, 0xFFFFFFFF, 0.30f), 3, fl, 72);
            }
            // THE FORCES — what the player's modifiers do to this bullet's look.
            if (s.Burn > 0f) FlameLicks(body, sh, fl, s.Burn);
            // FrostSpikes draws from rnd before Tail does. Moving or removing this call changes
            // the random values Tail receives.
            if (s.Chill > 0f) FrostSpikes(body, sh, rnd);
            if (s.Crit) Glints(body, sh, Gold, fl);
            if (s.Stun) StarRing(body, sh, Yellow, fl);
            if (s.Singularity) Swirl(body, sh, PurpleL, fl);
            // A crown needs a lead gene of rank 4 or more, stage 2 and tier 2.
            if (n > 0 && Lead(s.Genes).Rank >= 4 && stage >= 2 && s.Tier >= 2) Crown(body, sh, Gold);

            // TAIL — stage + barrel and stock genes.
            if (stage >= 2 || listN > 0)
            {
                // Worked example: Hh 3, stage 2, listN 2, ironW 1 gives 3·2.1 + 3 = 9.3, rounded
                // to 9. With 40 genes at tier 2, ironW is about 1 + log2(3)·0.35 ≈ 1.55, which
                // stretches that to 14.
                int h = (int)Math.Round((sh.Hh * (1.2f + 0.45f * stage) + 1.5f * listN) * ironW);
                // The shard cap applies before the clamp, so a shard tail is 2 or 3 pixels.
                if (s.Shard) h = Math.Min(h, 3);
                h = Clamp(h, 2, 34);
                Tail(frame, sh, s.Theme, h, stage, listReg, c1, c2, c3, fl, rnd, s);
            }
            // WINGS — stage + magazine, grip and underbarrel genes.
            if ((stage >= 3 || ringN > 0 && s.Tier >= 1) && !s.Shard) Wings(frame, sh, s.Theme, stage, ringN, ringReg, c1, c2, c3, fl, s);
            // THE CHARM — charm genes from stage 2 and tier 1 on.
            if (charmN > 0 && stage >= 2 && s.Tier >= 1 && !s.Shard) Charm(frame, sh, s, fl);
            if (s.Shock > 0f) Zap(frame, sh, fl);
            if (s.Toxin > 0f) Drips(frame, sh, fl);
            if (s.Explosive) Fuse(frame, sh, fl);
            if (s.Chain) Prongs(frame, sh, fl);

            // SNOUT — stage + muzzle genes; sharpened when piercing.
            if (stage >= 2 || snoutN > 0 || s.Pierce)
            {
                // The snout scales less with iron weight (capped at 1.3) and is clamped to at most
                // 8 and at most Hh + 3. Worked example: Hh 3, stage 2, snoutN 1 gives 3·0.8 + 0.7
                // = 3.1, rounded to 3.
                int h = Clamp((int)Math.Round((sh.Hh * (0.5f + 0.15f * stage) + snoutN * 0.7f) * Math.Min(ironW, 1.3f)), 2, Math.Min(8, sh.Hh + 3));
                if (s.Shard) h = Math.Min(h, 2);
                // No theme and the military theme keep the raw muzzle gene hue. Other themes blend
                // it halfway toward c1.
                Nose(front, sh, s.Theme, h, (s.Theme == Theme.None || s.Theme == Theme.Military) ? snoutReg : Mix(snoutReg, c1, 0.5f), c2, fl);
                if (s.Pierce) Sharpen(front, sh, fl);
            }
            // ORB — stage + core and scope genes.
            if ((stage >= 3 || eyeN > 0 && s.Tier >= 1) && !s.Shard) Core(front, sh, eyeReg, stage + eyeN);
            if (s.Homing && !s.Shard) Eye(front, sh);
            if (s.Bounce) Band(front, sh);
            if (s.Split) Cracks(front, sh);

            // The outline runs once, after every frame-layer draw. Marks added to frame after this
            // line would have no ink edge.
            frame.Outline(K);
            // Odd sizes give a half-pixel offset: W 7 gives 3.5 − 3 = 0.5. Even sizes give 0.
            ax = s.W / 2f - s.W / 2; ay = s.H / 2f - s.H / 2;
            a.Skin = Nonempty(body.Crop(ax, ay));
            a.Frame = Nonempty(frame.Crop(ax, ay));
            a.Front = Nonempty(front.Crop(ax, ay));
            return a;
        }

        /// <summary>
        /// A layer whose pixels are all 0 becomes null, so callers can skip drawing it.
        /// </summary>
        static Forged Nonempty(Forged f) { if (f == null || f.Px == null) return null; foreach (var c in f.Px) if (c != 0) return f; return null; }

        // The projectile's own silhouette: alpha-thresholded pixels and their bounds,
        // centred on the sprite.
        static BShape ShapeOf(BulletSpec s)
        {
            // X0 and Y0 shift sprite indices to centred coordinates: W 7 gives X0 = −3, so columns
            // 0..6 become −3..3.
            var sh = new BShape { W = s.W, H = s.H, M = new bool[s.W * s.H], X0 = -(s.W / 2), Y0 = -(s.H / 2) };
            int back = int.MaxValue, front = int.MinValue, top = int.MaxValue, bot = int.MinValue;
            for (int y = 0; y < s.H; y++)
                for (int x = 0; x < s.W; x++)
                {
                    uint c = s.Px[y * s.W + x];
                    // Pixels with alpha below 100 are not body, so soft antialiased edges stay
                    // outside the mask.
                    if (c >> 24 < 100) continue; // the alpha threshold
                    sh.M[y * s.W + x] = true;
                    if (x < back) back = x; if (x > front) front = x;
                    if (y < top) top = y; if (y > bot) bot = y;
                }
            // If no pixel passed, front stays int.MinValue and the sprite has no shape.
            if (front < 0) return null;
            // Bounds are stored in centred coordinates, the space every drawing helper uses.
            sh.Back = back + sh.X0; sh.Front = front + sh.X0; sh.Top = top + sh.Y0; sh.Bot = bot + sh.Y0;
            sh.Mid = (sh.Top + sh.Bot) / 2f;
            return sh;
        }
        static uint MainOf(BulletSpec s)
        {
            var cnt = new Dictionary<uint, int>();
            // If no pixel qualifies, the result is White.
            int best = 0; uint main = White;
            foreach (uint p in s.Px)
            {
                // A stricter alpha cut than ShapeOf applies, so only fairly solid pixels vote.
                if (p >> 24 < 160) continue;
                // Only the high nibble of each channel is kept and alpha is dropped. 0xFFC9A24A
                // counts as 0xC0A040 and is returned with full alpha added back.
                uint k = p & 0xF0F0F0; // quantized, so near shades count as one colour
                // Luma uses 0.30/0.59/0.11 weights on the quantized channels, giving a result from
                // 0 to 1.
                float lum = (((k >> 16) & 0xFF) * 0.30f + ((k >> 8) & 0xFF) * 0.59f + (k & 0xFF) * 0.11f) / 255f;
                if (lum < 0.18f) continue; // too dark: ink
                int c; cnt.TryGetValue(k, out c); cnt[k] = ++c;
                // The comparison is strictly greater, so on a tie the colour that reached the
                // count first keeps it.
                if (c > best) { best = c; main = 0xFF000000 | k; }
            }
            return main;
        }
        static int SlotCount(BulletSpec s, string slot)
        {
            // GeneSlots holds one slot name per gene. RoleCol reads Genes[i] and GeneSlots[i] with
            // the same index.
            int c = 0; for (int i = 0; i < s.GeneSlots.Count; i++) if (s.GeneSlots[i] == slot) c++; return c;
        }
        // ROLE REGISTER: the hue of the highest-ranked gene that fills any of these slots.
        static uint RoleCol(BulletSpec s, uint fallback, params string[] slots)
        {
            int best = -1; uint c = fallback;
            for (int i = 0; i < s.Genes.Count; i++)
                if (Array.IndexOf(slots, s.GeneSlots[i]) >= 0 && s.Genes[i].Rank >= best) { best = s.Genes[i].Rank; c = SC(s.Genes[i]); }
            return c;
        }
        // THEME → three-colour ramp.
        static void ThemeCols(Theme t, uint lead, out uint c1, out uint c2, out uint c3)
        {
            switch (t)
            {
                case Theme.Fire: c1 = Fire; c2 = FireY; c3 = Red; break;
                case Theme.Ice: c1 = Ice; c2 = IceL; c3 = Blue; break;
                case Theme.Music: c1 = 0xFFF4ECD8; c2 = Gold; c3 = lead; break;
                case Theme.SciFi: c1 = Cyan; c2 = lead; c3 = Blue; break;
                case Theme.Arcane: c1 = PurpleL; c2 = Purple; c3 = Gold; break;
                case Theme.Organic: c1 = Green; c2 = GreenD; c3 = Yellow; break;
                case Theme.Bone: c1 = Bone; c2 = 0xFFB4A684; c3 = Black; break;
                case Theme.Royal: c1 = Gold; c2 = Crimson; c3 = White; break;
                case Theme.Junk: c1 = Copper; c2 = Iron; c3 = Steel; break;
                case Theme.Toy: c1 = Pink; c2 = Yellow; c3 = Cyan; break;
                case Theme.Frontier: c1 = Brass; c2 = Wood; c3 = Tan; break;
                case Theme.Military: c1 = 0xFF6E7A4A; c2 = Steel; c3 = Brass; break;
                case Theme.Heavy: c1 = Iron; c2 = Steel; c3 = Fire; break;
                case Theme.Void: c1 = 0xFF3A1458; c2 = Purple; c3 = PurpleL; break;
                default:
                    // Unthemed bullets build their ramp from the lead hue: itself, then 35%
                    // lighter and 35% darker.
                    c1 = lead; c2 = Light(lead, 0.35f); c3 = Dark(lead, 0.35f); break;
            }
        }
        // The rim pattern each theme uses.
        static int RimPattern(Theme t)
        {
            switch (t)
            {
                // 1 leaves a gap every fourth diagonal, 2 is a checkerboard, and 0 (default) is
                // solid.
                case Theme.SciFi: case Theme.Toy: return 1;
                case Theme.Music: case Theme.Arcane: case Theme.Void: return 2;
                default: return 0;
            }
        }
        static uint WithA(uint c, uint a) { return (c & 0xFFFFFF) | (a << 24); }

        // RIM d: pixels just OUTSIDE the silhouette whose Chebyshev distance to the
        // nearest body pixel is exactly d, drawn in the given pattern and alpha.
        static void Rim(Cv cv, BShape sh, int d, uint c, int pattern, int fr, uint alpha)
        {
            for (int y = sh.Top - d; y <= sh.Bot + d; y++)
                for (int x = sh.Back - d; x <= sh.Front + d; x++)
                {
                    // Pixels already painted on this canvas are skipped, so the first rim drawn
                    // keeps a shared pixel. Dist returns max + 1 beyond range, which never equals
                    // d.
                    if (sh.In(x, y) || cv.On(x, y) || Dist(sh, x, y, d) != d) continue;
                    // + binds tighter than &, so these read (x + y + fr) & 3 and (x + y + fr) & 1.
                    // Adding fr shifts the dashes each frame.
                    if (pattern == 0 || (pattern == 1 && (x + y + fr & 3) != 0)
                        || (pattern == 2 && (x + y + fr & 1) == 0)
                        || (pattern == 3 && (x * 3 + y * 5 + fr) % 7 == 0))
                        cv.P(x, y, WithA(c, alpha), 4);
                }
        }
        // Chebyshev distance from (x,y) to the nearest BODY pixel, capped at max+1.
        static int Dist(BShape sh, int x, int y, int max)
        {
            // Rings are tested from the inside out, so the first ring holding a body pixel gives
            // the smallest distance.
            for (int k = 1; k <= max; k++)
                for (int j = -k; j <= k; j++)
                    for (int i = -k; i <= k; i++)
                    {
                        if (Math.Max(Math.Abs(i), Math.Abs(j)) != k) continue;
                        // On the first ring the four diagonal corners are skipped, so only
                        // edge-adjacent pixels measure 1, and rim 1 hugs the outline.
                        if (k == 1 && Math.Abs(i) + Math.Abs(j) == 2) continue;
                        if (sh.In(x + i, y + j)) return k;
                    }
            return max + 1;
        }
        // FLAME: irregular licks up from the top edge.
        static void FlameLicks(Cv cv, BShape sh, int fr, float amount)
        {
            // A burn amount of 2 or more makes licks three pixels tall instead of two.
            int depth = amount >= 2f ? 3 : 2;
            for (int x = sh.Back; x <= sh.Front; x++)
            {
                // Adding fr makes the lit columns swap every frame, which flickers the flames.
                if (((x + fr) & 1) != 0) continue; // half the columns: open fire, not a wall
                // Columns with no body pixel return int.MinValue and get no lick.
                int ty = sh.TopAt(x);
                if (ty == int.MinValue) continue;
                int d = depth - ((x * 7 + fr * 3) % 2);
                for (int j = 1; j <= d; j++)
                    cv.P(x, ty - j, j == 1 ? FireY : (j == 2 ? Fire : Red), 4);
            }
        }
        // CHILL: crystalline spikes around the body.
        static void FrostSpikes(Cv cv, BShape sh, Random rnd)
        {
            // Longer bodies get more spikes: Len 12 gives 4 + 3 = 7.
            int n = 4 + sh.Len / 4;
            for (int k = 0; k < n; k++)
            {
                // Spikes are spread evenly around the ellipse, each pushed up to 0.4 radians
                // further by the random jitter.
                double ang = Math.PI * 2 * k / n + rnd.NextDouble() * 0.4;
                float ex = (sh.Back + sh.Front) / 2f, ey = sh.Mid;
                float rr = sh.Len / 2f + 1f, hr = sh.Hh + 1f;
                // Points lie on an ellipse one pixel beyond half the length and beyond Hh.
                int x = (int)Math.Round(ex + Math.Cos(ang) * rr), y = (int)Math.Round(ey + Math.Sin(ang) * hr);
                // Rounding cos and sin gives an outward step of −1, 0 or 1 on each axis. At 45°,
                // 0.707 rounds to 1, so the second pixel goes diagonally outward.
                int dx = Math.Sign(Math.Round(Math.Cos(ang))), dy = Math.Sign(Math.Round(Math.Sin(ang)));
                cv.P(x, y, IceL, 4); cv.P(x + dx, y + dy, WithA(Ice, 192), 4);
            }
        }
        // CRIT: knife glints at the corners.
        static void Glints(Cv cv, BShape sh, uint c, int fr)
        {
            // Glints sit two pixels beyond the bounds on each side.
            int[] xs = { sh.Back - 2, sh.Front + 2 }, ys = { sh.Top - 2, sh.Bot + 2 };
            for (int k = 0; k < 2; k++)
            {
                // fr swaps the pairing: frame 0 lights back-top and front-bottom, and frame 1
                // lights front-top and back-bottom.
                int x = xs[(k + fr) & 1], y = ys[k];
                cv.P(x, y, White, 4);
                cv.P(x - 1, y, WithA(c, 208), 4); cv.P(x + 1, y, WithA(c, 208), 4);
                cv.P(x, y - 1, WithA(c, 208), 4); cv.P(x, y + 1, WithA(c, 208), 4);
            }
        }
        // STUN: three stars on a ring just beyond the body.
        static void StarRing(Cv cv, BShape sh, uint c, int fr)
        {
            float ex = (sh.Back + sh.Front) / 2f, ey = sh.Mid;
            // The ring clears the larger of half the length and Hh by 2.5 pixels.
            float ring = Math.Max(sh.Len / 2f, sh.Hh) + 2.5f;
            for (int k = 0; k < 3; k++)
            {
                // The stars are 120° apart and turn half a radian per frame.
                double th = Math.PI * 2 * k / 3 + fr * 0.5;
                int x = (int)Math.Round(ex + Math.Cos(th) * ring), y = (int)Math.Round(ey + Math.Sin(th) * ring);
                cv.P(x, y, c, 4); cv.P(x - 1, y, WithA(c, 160), 4); cv.P(x + 1, y, WithA(c, 160), 4);
                cv.P(x, y - 1, WithA(c, 160), 4); cv.P(x, y + 1, WithA(c, 160), 4);
            }
        }
        // SINGULARITY: two fading spiral arms, the given colour then Purple.
        static void Swirl(Cv cv, BShape sh, uint c, int fr)
        {
            float ex = (sh.Back + sh.Front) / 2f, ey = sh.Mid, ring = Math.Max(sh.Len / 2f, sh.Hh) + 1f;
            for (int arm = 0; arm < 2; arm++)
                for (int t = 0; t < 10; t++)
                {
                    // Each step turns 0.32 radians and moves out 0.45 pixels. The two arms start
                    // opposite each other.
                    double th = arm * Math.PI + t * 0.32 + fr * 0.6;
                    float r = ring + t * 0.45f;
                    cv.P((int)Math.Round(ex + Math.Cos(th) * r), (int)Math.Round(ey + Math.Sin(th) * r),
                        WithA(t < 5 ? c : Purple, (uint)(224 - t * 14)), 4);
                }
        }
        // CROWN: a small crown over the body's top edge.
        static void Crown(Cv cv, BShape sh, uint c)
        {
            // The crown centres on the integer midpoint column. If that column is empty, the
            // overall top is used instead.
            int ex = (sh.Back + sh.Front) / 2, ty = sh.TopAt(ex); if (ty == int.MinValue) ty = sh.Top;
            // The crown's base row sits two rows above the top edge, with three points above it
            // and a white jewel on the middle point.
            int cy = ty - 2;
            for (int i = -2; i <= 2; i++) cv.P(ex + i, cy, c, 4);
            cv.P(ex - 2, cy - 1, c, 4); cv.P(ex, cy - 1, c, 4); cv.P(ex + 2, cy - 1, c, 4);
            cv.P(ex, cy - 2, White, 4);
        }
    }
}
