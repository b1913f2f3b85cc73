/*
 * Builds pixel-art sprites in code, either from character grids with a palette or from a colour
 * function run over every pixel of a small round texture. Grid sprites go through S to
 * PixelArt.Sprite. Body and Round paint a texture pixel by pixel, but they first look up the same
 * "cos2_" key in PixelArt.Cached and return the existing sprite if one is found. Flame and Stars
 * also keep their own two-slot arrays. Every sprite here uses 20 pixels per unit and a centred
 * pivot.
 */
using System.Collections.Generic;
using UnityEngine;

// Second set of pixel-art sprites. All keys cos2_*.
namespace GungeonRounds.Fx
{
    internal static class Art2
    {
        // Blade, pivoted at its middle.
        public static Sprite Blade { get { return S("blade", new[] {
            "....LG", "...LG.", "..LG..", ".LGG..", "LGG...", ".GG...", "..G...", ".KKK..", "..K..." },
            P('L', "#d8ffe0", 'G', "#4fdc6a", 'K', "#2a3020"), 0.5f, 0.5f); } }
        /// <summary>
        /// Passing no pivot still gives the 0.5, 0.5 centre through S's default parameters, so this
        /// shard is placed the same way as the sprites that pass the pivot explicitly.
        /// </summary>
        public static Sprite IceShard { get { return S("ice", new[] { ".W.", "WBW", "BWB", "WBW", ".B." }, P('W', "#f0fbff", 'B', "#8fd8ff")); } }

        // Hats and hair.
        public static Sprite Visor { get { return S("visor", new[] {
            "KKKKKKKKKKKK", "KRRRRRRRRRRK", "KKKKKKKKKKKK" }, P('K', "#20080a", 'R', "#ff2a2a"), 0.5f, 0.5f); }
        }
        public static Sprite Cloud { get { return S("cloud", new[] {
            "...WWWW.....", "..WWWWWW.WW.", ".WWLLLLWWWWW", "WWLLLLLLLLWW", "WLLLLLLLLLLW", ".GGGGGGGGGG." }, P('W', "#f4f6ff", 'L', "#d8dcea", 'G', "#9aa0b8"), 0.5f, 0.5f); }
        }
        /// <summary>
        /// Each letter stands only for what P maps it to in this call, so K here is a different
        /// colour from K in Visor or Cloud.
        /// </summary>
        public static Sprite StormCloud { get { return S("scloud", new[] {
            "...KKKK.....", "..KGGGGK.KK.", ".KGGLLGGKGGK", "KGGLLLLLLGGK", "KGLLLLLLLLGK", ".KKKKKKKKKK." }, P('K', "#2a2e40", 'G', "#596180", 'L', "#7a83a8"), 0.5f, 0.5f); }
        }
        public static Sprite Bolt { get { return S("bolt", new[] { "..Y", ".Y.", "YY.", ".Y.", "Y..", "Y.." }, P('Y', "#fff68a")); } }

        // Clover.
        public static Sprite Clover { get { return S("clover", new[] {
            ".G.G.", "GGGGG", ".GLG.", "GGGGG", ".G.G.", "..D.." }, P('G', "#3fd06a", 'L', "#a8ffb8", 'D', "#2a7a3a"), 0.5f, 0.5f); }
        }

        // Fangs.
        public static Sprite Fangs { get { return S("fangs", new[] { "W...W", "W...W" }, P('W', "#ffffff")); } }

        // Spring (open coils + flat).
        public static Sprite Spring { get { return S("spring", new[] { "KMMK", "..M.", "MMMM", ".M..", "KMMK" }, P('K', "#303038", 'M', "#c8ccd8"), 0.5f, 0.5f); } }

        // Face bits.
        public static Sprite Ear { get { return S("ear", new[] { "...K", "..KB", ".KBB", "KBPB", "KBBB" }, P('K', "#2a1a0a", 'B', "#9a6a3a", 'P', "#ffb0b0"), 0.5f, 0.5f); } }
        public static Sprite Nose { get { return S("nose", new[] { "KK", "KK" }, P('K', "#201010")); } }

        // Slot icons.
        public static Sprite MoneyBag { get { return S("bag", new[] {
            "..KKK..", "...K...", "..KKK..", ".KGGGK.", "KGGYGGK", "KGYYYGK", "KGGYGGK", ".KKKKK." }, P('K', "#3a2a10", 'G', "#c89a3a", 'Y', "#ffe060"), 0.5f, 0.5f); }
        }
        public static Sprite Watch { get { return S("watch", new[] {
            "..KK..", ".KYYK.", "KYWWYK", "KYWKYK", "KYWWYK", ".KYYK.", "..KK.." }, P('K', "#3a2a10", 'Y', "#ffcf6b", 'W', "#fffaf0"), 0.5f, 0.5f); }
        }
        public static Sprite Knife { get { return S("knife", new[] {
            "..KMMMWL", "KDDMMMMW", "..KMMMW." }, P('K', "#202028", 'D', "#7a4a20", 'M', "#c8ccd8", 'W', "#ffffff", 'L', "#e8f0ff"), 0.5f, 0.5f); }
        }

        // Arm.
        public static Sprite Arm { get { return S("arm", new[] { "SSSSSK", "SSSSSK", "KKKKK." }, P('S', "#ffc8a0", 'K', "#402010"), 0.5f, 0.5f); } }

        // Belt + bullets.
        public static Sprite Belt { get { return S("belt", new[] {
            "KKKKKKKKKKKKKKKK", "BBBBBBYKKYBBBBBB", "KKKKKKKKKKKKKKKK" }, P('K', "#2a1a0a", 'B', "#8a5a2a", 'Y', "#ffd23f"), 0.5f, 0.5f); }
        }

        // Bee costume.
        public static Sprite Bow { get { return S("bow", new[] { "PP.PP", "PPKPP", "PP.PP" }, P('P', "#ff7ab0", 'K', "#c0306a")); } }
        public static Sprite Bee { get { return S("bee", new[] { "..WW..", ".WWW..", "YKYKY.", "KYKYKK", ".YKY.." }, P('W', "#e8f4ff", 'Y', "#ffcc00", 'K', "#2a2010"), 0.5f, 0.5f); }
        }
        public static Sprite BeeWing { get { return S("beewing", new[] { "..WWW", ".WLLW", "WLLLW", "WLLW.", ".WW.." }, P('W', "#ffffff", 'L', "#cfeaff"), 0.5f, 0.5f); } }

        // Eye flairs.
        public static Sprite GlowEyes { get { return S("gloweyes", new[] { ".W...W.", "WWW.WWW", ".W...W." }, P('W', "#e8f8ff")); } }
        public static Sprite VoidEyes { get { return S("voideyes", new[] { ".P...P.", "PWP.PWP", ".P...P." }, P('P', "#b070ff", 'W', "#ffffff")); } }

        // Horn (red).
        public static Sprite BigHorn { get { return S("bighorn", new[] { "R.....", "RR....", ".RR...", ".RRR..", "..RRRK", "...RRK" }, P('R', "#d4202a", 'K', "#401010"), 0.5f, 0.5f); } }

        // Frost pair (headband + cloak).
        public static Sprite IceCrown { get { return S("icecrown", new[] { "W...W...W", "WB.WBW.BW", "BBBBBBBBB", "BWBBWBBWB" }, P('W', "#f0fbff", 'B', "#8fd8ff")); } }
        public static Sprite SnowCloak { get { return S("snowcloak", new[] { "WWWWW", "WBBBW", "WBBBBW", "WBBBBBW", "WBBBBBBW", "WW.WW.WW" }, P('W', "#ffffff", 'B', "#bfe8ff")); } }

        // Plague doctor mask + hat.
        public static Sprite PlagueMask { get { return S("pmask", new[] {
            ".KKKKK....", "KWWWWWK...", "KWKWKWKKK.", "KWWWWWWWWK", ".KKKKKKKK." }, P('K', "#201a10", 'W', "#e8dcc0"), 0.5f, 0.5f); }
        }
        public static Sprite PlagueHat { get { return S("phat", new[] { "...KKKKK...", "...KKKKK...", "...KKKKK...", "KKKKKKKKKKK" }, P('K', "#1a1a20")); } }

        // Gunslinger hat + poncho.
        public static Sprite CowboyHat
        {
            get
            {
                return S("chat", new[] {
                    "....KKKKK....", "...KBBBBBK...", "...KBBBBBK...", "...KRRRRRK...", "KKKKBBBBBKKKK", ".KKKKKKKKKKK." },
                    P('K', "#3a2010", 'B', "#a06a30", 'R', "#c03020"), 0.5f, 0.5f);
            }
        }
        public static Sprite Poncho { get { return S("poncho", new[] { ".OOOOOOOOOOOO.", "ORRYYRRYYRRYYO", "OGGOOGGOOGGOOO", ".O.O.O.O.O.O.." }, P('O', "#d08030", 'R', "#c03020", 'Y', "#ffd23f", 'G', "#3a8a50")); } }

        // Spur bits.
        public static Sprite Spur { get { return S("spur", new[] { "Y.Y", ".Y.", "Y.Y" }, P('Y', "#ffd23f")); } }
        // Key bits.
        public static Sprite WindKey { get { return S("windkey", new[] { "KYK.KYK", "YYYYYYY", "KYK.KYK" }, P('K', "#5a3a10", 'Y', "#d8a040")); } }

        // Pauldron + helm visor.
        public static Sprite Pauldron { get { return S("pauldron", new[] { ".KKKK.", "KMMLMK", "KMMMMK", "KDDDDK", ".KKKK." }, P('K', "#202028", 'M', "#9aa4b0", 'L', "#e0e8f0", 'D', "#5a6470"), 0.5f, 0.5f); } }
        public static Sprite HelmVisor { get { return S("helmvisor", new[] { "KKKKKKKKKKKK", "KRKRKRKRKRKK", "KKKKKKKKKKKK" }, P('K', "#303840", 'R', "#ff4030")); } }

        // Fluffy tail.
        public static Sprite FluffTail { get { return S("fluff", new[] { "..BBB.", ".BBLBB", "BBBBBL", "BBBBB.", ".BBB..", "..B..." }, P('B', "#9a6a3a", 'L', "#e8d0b0")); } }

        /// <summary>
        /// Claws, Spur, GlowEyes and the other sprites that use one letter take their entire colour
        /// from a single palette entry.
        /// </summary>
        public static Sprite Claws { get { return S("claws", new[] { "W.W.W", "W.W.W", ".W.W." }, P('W', "#ffffff")); } }

        // Body overlays, drawn on a 24x24 disc.
        public static Sprite Stripes
        {
            // With 4 < y < 19 and y % 6 < 3, the lit rows are 6–8, 12–14 and only row 18. Body's
            // disc clip then trims the ends of each row.
            get { return Body("stripes", (x, y, d) => y % 6 < 3 && y > 4 && y < 19 ? Color.white : Color.clear); }
        }

        public static Sprite Rivets
        {
            // && binds tighter than ||. A pixel is lit if it sits on the rivet grid (x and y both
            // in 4, 10, 16, 22) or if its distance is within 0.6 of 8.5, which draws a ring
            // between radius 7.9 and 9.1.
            get { return Body("rivets", (x, y, d) => (x + 2) % 6 == 0 && (y + 2) % 6 == 0 || Mathf.Abs(d - 8.5f) < 0.6f ? Color.white : Color.clear); }
        }

        public static Sprite Armour
        {
            get
            {
                // Rows 10 to 13 form a solid band at 0.9 alpha. Outside the band, pixels with x
                // and y both at 2 mod 6 get a bright stud. Other pixels above row 13 get a plate
                // at 0.55 alpha, and other pixels below row 10 stay clear.
                return Body("armour", (x, y, d) =>
                    y < 10 || y > 13 ? (x % 6 == 2 && y % 6 == 2 ? new Color(0.9f, 0.95f, 1f) : y > 13 ? new Color(0.55f, 0.6f, 0.68f, 0.55f) : Color.clear) : new Color(0.45f, 0.5f, 0.58f, 0.9f));
            }
        }

        public static Sprite Crackle
        {
            // This is the union of two modular lattices. For example, (1, 5) is lit because 7 + 15
            // = 22 is a multiple of 11, and (0, 0) satisfies both tests.
            get { return Body("crackle", (x, y, d) => (x * 7 + y * 3) % 11 == 0 || (x * 5 + y * 9) % 13 == 0 ? new Color(1f, 1f, 1f, 0.9f) : Color.clear); }
        }

        public static Sprite Embers
        {
            // Only rows 0 to 8 can spark. For example, (1, 1) gives 13 + 7 = 20, which divides by
            // 5, so it is lit.
            get { return Body("embers", (x, y, d) => y < 9 && (x * 13 + y * 7) % 5 == 0 ? new Color(1f, 0.7f, 0.2f, 0.9f) : Color.clear); }
        }

        public static Sprite Cracks
        {
            // Draws three straight lines: the diagonal x = y + 3, the anti-diagonal x + y = 20,
            // and the column x = 8 above row 10.
            get { return Body("cracks", (x, y, d) => x == y + 3 || x + y == 20 || (x == 8 && y > 10) ? new Color(1f, 1f, 1f, 0.85f) : Color.clear); }
        }

        public static Sprite Fur
        {
            // Roughly one pixel in four is lit in a slanted pattern. For example, (1, 1) gives 8,
            // which is lit, while (1, 0) gives 3, which is not.
            get { return Body("fur", (x, y, d) => (x * 3 + y * 5) % 4 == 0 ? Color.white : Color.clear); }
        }

        public static Sprite PrismOverlay
        {
            get
            {
                return Body("prism", (x, y, d) =>
                {
                    // The hue climbs along x + y and wraps through Repeat. Integer division makes
                    // 4x4 cells, and odd cells add 0.15 to the hue. For example, at (5, 2) the
                    // cell is odd, so the hue is 7/24 + 0.15, about 0.44.
                    Color c = Color.HSVToRGB(Mathf.Repeat((x + y) / 24f + ((x / 4 + y / 4) % 2) * 0.15f, 1f), 0.4f, 1f);
                    // HSVToRGB returns alpha 1, so multiplying by this colour only changes alpha.
                    // Even cells get 0.6 and odd cells get 0.35.
                    return c * new Color(1f, 1f, 1f, ((x / 4 + y / 4) % 2 == 0) ? 0.6f : 0.35f);
                });
            }
        }

        // Spiked ring, pointed every 30 degrees.
        public static Sprite Spikes
        {
            get
            {
                return Round("spikes", 30, (d, a) =>
                {
                    // The outer radius peaks at 0.98 exactly on a multiple of 30°. It falls
                    // linearly to 0.62 at 12° away and stays there. For example, at 6° the clamp
                    // gives 0.5, so the radius is 0.80.
                    float wobble = 0.62f + 0.36f * Mathf.Clamp01(1f - Mathf.Abs(Mathf.DeltaAngle(a, Mathf.Round(a / 30f) * 30f)) / 12f);
                    // Everything inside 0.58 is empty, so the spikes grow from a ring rather than
                    // a filled disc.
                    if (d > wobble || d < 0.58f) return Color.clear;
                    // The outermost 0.07 of each point's reach is drawn darker, which outlines the
                    // tips and the ring edge.
                    if (d > wobble - 0.07f) return new Color(0.25f, 0.18f, 0.1f);
                    return new Color(0.78f, 0.62f, 0.4f);
                });
            }
        }

        public static Sprite Bubble
        {
            get
            {
                // The order of the tests matters. Outside the unit circle is clear, the rim
                // between 0.9 and 1 is bright, and a highlight sits at angles 100–150° near the
                // centre. Everything else is a faint fill at 0.12 alpha.
                return Round("bubble", 34, (d, a) =>
                    d > 1f ? Color.clear : d > 0.9f ? new Color(0.8f, 0.97f, 1f, 0.9f) : a > 100f && a < 150f && d < 0.35f ? new Color(1f, 1f, 1f, 0.7f) : new Color(0.6f, 0.9f, 1f, 0.12f));
            }
        }

        public static Sprite Field
        {
            get
            {
                // Repeat maps negative Atan2 angles into 0–20, so the 360° turn splits into 18
                // dashes of about 9°. For example, −5° maps to 15, which falls in a gap.
                return Round("field", 32, (d, a) =>
                    d <= 0.95f && d >= 0.85f && Mathf.Repeat(a, 20f) <= 9f ? Color.white : Color.clear);
            }
        }

        public static Sprite Gear
        {
            get
            {
                return Round("gear", 14, (d, a) =>
                {
                    // Forty-five-degree periods give eight teeth, each 20° wide. Teeth reach d =
                    // 1, while the rim between them stops at 0.78.
                    bool tooth = Mathf.Repeat(a, 45f) < 20f;
                    // Pixels inside 0.28 are left clear, which leaves the axle hole. The next test
                    // then shades 0.28–0.4 as a dark hub.
                    if (d > (tooth ? 1f : 0.78f) || d < 0.28f) return Color.clear;
                    return d < 0.4f ? new Color(0.3f, 0.2f, 0.05f) : new Color(0.85f, 0.65f, 0.25f);
                });
            }
        }

        /// <summary>
        /// Forwards the arguments unchanged to PixelArt.Pal. Every caller passes them as
        /// alternating character and hex-string pairs.
        /// </summary>
        private static Dictionary<char, Color> P(params object[] kv) { return PixelArt.Pal(kv); }

        private static Sprite S(string key, string[] rows, Dictionary<char, Color> pal, float px = 0.5f, float py = 0.5f)
        {
            // The "cos2_" prefix is the same one Body and Round use for their cache lookup and
            // FromTex key.
            return PixelArt.Sprite("cos2_" + key, rows, pal, new Vector2(px, py), 20f);
        }

        private static readonly Sprite[] _flame = new Sprite[2];
        public static Sprite Flame(int k)
        {
            // Masking with 1 maps any int to slot 0 or 1, so 3 gives 1 and −2 gives 0. The array
            // index therefore can never go out of range.
            k &= 1;
            if (_flame[k] == null)
                _flame[k] = S("flame" + k, k == 0
                    ? new[] { "...Y....", "..YO..Y.", ".YOOY.O.", "YOORROO.", "OORRRROO", ".ORRRRO." }
                    : new[] { ".Y......", ".OY..Y..", "YOOY.OY.", ".OORROOY", "OORRRROO", ".ORRRRO." },
                    P('Y', "#fff08a", 'O', "#ff9a1f", 'R', "#e8301a"), 0.5f, 0.5f);
            // On later calls the sprite comes from the array without going through S.
            return _flame[k];
        }

        private static Sprite Body(string key, System.Func<int, int, float, Color> px)
        {
            // On a cache hit the px function is never run, so a different function passed under an
            // existing key has no effect.
            Sprite cached = PixelArt.Cached("cos2_" + key);
            if (cached != null) return cached;
            Texture2D tex = PixelArt.NewTex(24, 24);
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 24; x++)
                {
                    // Measuring from pixel centres around (12, 12) keeps the disc symmetric on the
                    // even 24-pixel grid.
                    float dx = x + 0.5f - 12f, dy = y + 0.5f - 12f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels beyond radius 10.8 are skipped before px is called, so every overlay
                    // is clipped to the same disc.
                    if (d > 10.8f) continue;
                    Color c = px(x, y, d);
                    // Only visible colours are written. Pixels where px returns zero alpha keep
                    // whatever NewTex gave them.
                    if (c.a > 0f) tex.SetPixel(x, y, c);
                }
            // Apply uploads the SetPixel changes to the texture before it is wrapped in a sprite.
            tex.Apply();
            return PixelArt.FromTex("cos2_" + key, tex, new Vector2(0.5f, 0.5f), 20f);
        }

        private static readonly Sprite[] _stars = new Sprite[2];
        public static Sprite Stars(int k)
        {
            k &= 1;
            // The key and the star pattern both depend on k. Non-star pixels get a dark
            // translucent fill, so the whole disc is covered. For example, with k = 0, pixel (0,
            // 0) is a star.
            if (_stars[k] == null)
                _stars[k] = Body("stars" + k, (x, y, d) => (x * 17 + y * 31 + k * 7) % 23 == 0 ? Color.white : new Color(0.06f, 0.03f, 0.12f, 0.88f));
            return _stars[k];
        }

        private static Sprite Round(string key, int n, System.Func<float, float, Color> px)
        {
            Sprite cached = PixelArt.Cached("cos2_" + key);
            if (cached != null) return cached;
            Texture2D tex = PixelArt.NewTex(n, n);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = x + 0.5f - n / 2f, dy = y + 0.5f - n / 2f;
                    // Dividing by n/2 normalises the distance so that 1.0 reaches the middle of
                    // each edge and the corners are near 1.41. Round does not clip to a disc the
                    // way Body does, so each caller's function returns clear beyond its own outer
                    // radius.
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / (n / 2f);
                    // The angle is in degrees from −180 to 180, with 0 along +x and positive
                    // angles above the centre row.
                    float ang = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    Color c = px(d, ang);
                    if (c.a > 0f) tex.SetPixel(x, y, c);
                }
            tex.Apply();
            return PixelArt.FromTex("cos2_" + key, tex, new Vector2(0.5f, 0.5f), 20f);
        }

    }
}
