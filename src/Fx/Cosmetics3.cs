/*
 * Builds the pixel-art sprites for cosmetics and pickups, and drives a per-fighter overlay that
 * shows shield and status effects. Art3 turns text rows and a colour palette into sprites through
 * PixelArt. Aura is a component that Attach puts on a blob; Attach creates three child renderers
 * and links the component to its fighter. After that, each LateUpdate reads the fighter's shield
 * time and status values, animates the flame, hair and ice renderers, sets the blob's tint and
 * alpha, and emits particles. The flame frames, hair sprite and ice sprite are static, built on
 * first use, and shared by every Aura instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Fx
{
    /// <summary>
    /// Procedural hat/accessory and pickup sprites, each built from pixel rows
    /// and a character palette, with a centred pivot at 20 pixels per unit.
    /// </summary>
    internal static class Art3
    {
        /// <summary>
        /// Forwards the alternating character and hex-colour pairs straight to PixelArt.Pal, so
        /// every palette below is written as 'K', "#rrggbb", and so on.
        /// </summary>
        private static Dictionary<char, UnityEngine.Color> P(params object[] kv) { return PixelArt.Pal(kv); }
        /// <summary>
        /// Every sprite in Art3 goes through this helper, which fixes the size at 20 pixels per
        /// unit and the pivot at the centre unless px or py are passed.
        /// </summary>
        private static Sprite S(string key, string[] rows, Dictionary<char, UnityEngine.Color> pal,
            float px = 0.5f, float py = 0.5f)
        {
            // The "cos3_" prefix is added to each key before the name reaches PixelArt.Sprite, so
            // keys such as "tome" or "wolf0" are passed on as "cos3_tome" and "cos3_wolf0".
            return PixelArt.Sprite("cos3_" + key, rows, pal, new Vector2(px, py), 20f);
        }

        // Gift of the Tome — a book.
        public static Sprite Tome { get { return S("tome", new[] { "KGGGGK", "KGWWGK", "KGGGGK", "KGWGGK", "KGGGGK", "KKKKKK" }, P('K', "#1a2a1a", 'G', "#3fae5a", 'W', "#c8ffd0")); } }
        // Pied Piper Flute — panpipes, pink.
        public static Sprite Flute { get { return S("flute", new[] { "......B", ".....B.", "....P..", "...P...", "..P....", ".P.....", "P......" }, P('P', "#c060a0", 'B', "#ffd0f0")); } }
        // Shrill Whistle — whistle on tan.
        public static Sprite Whistle { get { return S("whistle", new[] { ".KK.", "KSSK", "KSSK", ".KK.", "..K." }, P('K', "#5a3a1a", 'S', "#d0b080")); } }
        // Trigger Glove — leather mitt.
        public static Sprite Glove { get { return S("glove", new[] { ".LLL.", "LLLLL", "LLLLL", ".LLL.", ".BBB." }, P('L', "#a07040", 'B', "#603a1a")); } }
        // Frost Shell — icy cone.
        public static Sprite Shell { get { return S("shell", new[] { "..C..", ".CWC.", "CWCWC", "CCCCC", ".DDD." }, P('C', "#60d8f0", 'W', "#e0ffff", 'D', "#2a8aa0")); } }
        // Goading Spurs — X gold.
        public static Sprite Spurs { get { return S("spurs", new[] { "Y.Y.Y", ".YYY.", "YYYYY", ".YYY.", "Y.Y.Y" }, P('Y', "#e0b040")); } }
        // Lucky Horseshoe — U cyan.
        public static Sprite Horseshoe { get { return S("hshoe", new[] { "B...B", "B...B", "B...B", ".B.B.", "..B.." }, P('B', "#a0e0ff")); } }
        // Refurbished Mech — grey plating + red core.
        public static Sprite Mech { get { return S("mech", new[] { ".GGGGG.", "GGGGGGG", "GRRRRRG", "GGGGGGG", ".G...G." }, P('G', "#7a8494", 'R', "#ff5040")); } }
        // Field Wrench — L wrench.
        public static Sprite Wrench { get { return S("wrench", new[] { "Y.Y", "YYY", ".Y.", ".Y.", ".Y.", ".Y." }, P('Y', "#e0c040")); } }
        // Swaggering Tricorn — black hat.
        public static Sprite Tricorn { get { return S("tricorn", new[] { "...W...", "KKKKKKK", ".KKKKK.", "..KKK..", "YYYYYYY" }, P('K', "#2a1a10", 'W', "#ffffff", 'Y', "#d0a030")); } }
        // Tiny Feather — a small plume on top.
        public static Sprite TFeather { get { return S("tfeather", new[] { "...Y", "..YW", ".YW.", "YW..", "Y...", "K..." }, P('Y', "#fff060", 'W', "#ffffff", 'K', "#806010")); } }
        // Prodigy's Circlet — gold cross.
        public static Sprite Paladin { get { return S("paladin", new[] { "..Y..", "..Y..", "YYYYY", "..Y..", "..Y..", "..Y.." }, P('Y', "#ffe8a0")); } }
        // Feathered Mask — stylised mask.
        public static Sprite TribalMask { get { return S("tmask", new[] { ".RRRRR.", "RWKRKWR", "RRRRRRR", "R.WWW.R", ".RRRRR." }, P('R', "#c06030", 'W', "#ffe0a0", 'K', "#201008")); } }
        // Chapel lantern — lit glow.
        public static Sprite Lantern { get { return S("lantern", new[] { ".K.", "KKK", "KGK", "KGK", "KKK" }, P('K', "#303030", 'G', "#a0ffe0")); } }
        // Ster Sash — diagonal mint sash.
        public static Sprite Sash { get { return S("sash", new[] { "C.......", ".CC.....", "...CC...", ".....CC.", ".......C" }, P('C', "#c0f0e0")); } }
        // Gift of the Grimoire — spellbook w/ gold sigil.
        public static Sprite Grimoire { get { return S("grim", new[] { "PPPPP", "PYPYP", "PPPPP", "PKKKP", "PPPPP" }, P('P', "#6020a0", 'Y', "#ffd040", 'K', "#300050")); } }
        // Silverbough Locket — gold chain + red stone.
        public static Sprite Locket { get { return S("locket", new[] { ".Y.", "Y.Y", ".R.", "RRR", ".R." }, P('Y', "#d0b040", 'R', "#e02030")); } }
        // Duelist's Headband — dark band with a light mark.
        public static Sprite Headband { get { return S("headband", new[] { "KKKKKKKKKKKKKK", "KWKKKKKKKKKKKK", "KKKKKKKKKKKKKK" }, P('K', "#303048", 'W', "#c0c0d0")); } }
        // Second Mirror — mirror + neck string.
        public static Sprite Mirror { get { return S("mirror", new[] { ".YYY.", "YCWCY", "YCCCY", "YCCCY", ".YYY.", "..K.." }, P('Y', "#d0b040", 'C', "#c0d8ff", 'W', "#ffffff", 'K', "#604020")); } }
        // Tattered Satchel — satchel w/ red strap.
        public static Sprite Satchel { get { return S("satchel", new[] { ".BBBB.", "BBRRBB", "BBBBBB", "BBBBBB", ".BBBB." }, P('B', "#7a5030", 'R', "#ff6030")); } }
        // Thunderfoot — boot w/ bolt.
        public static Sprite ThunderBoot { get { return S("tboot", new[] { ".CC.", ".CY.", "CCC.", "CCCC" }, P('C', "#8090c0", 'Y', "#fff060")); } }
        // Spider-Sense Spin — 8-legged symbol.
        public static Sprite Spider { get { return S("spider", new[] { "K.K.K", ".KPK.", "KPPPK", ".KPK.", "K.K.K" }, P('K', "#201828", 'P', "#8060a0")); } }
        // Greavelord Greave — a greaved leg accent.
        public static Sprite Greave { get { return S("greave", new[] { ".GG.", "GGGG", ".GG.", "GGGG" }, P('G', "#70d050")); } }
        // Sewer Cloak — dark hood/cloak.
        public static Sprite Cloak { get { return S("cloak", new[] { "RRRRRR", "RKKKKR", "RKKKKR", "RKKKKR", "R.RR.R" }, P('R', "#a01830", 'K', "#200810")); } }
        // Cannonrider Mantle — flame trim.
        public static Sprite Mantle { get { return S("mantle", new[] { ".YY.YY.", "OOOOOOO", "ORRRRRO", "RR...RR" }, P('Y', "#fff08a", 'O', "#ff9a1f", 'R', "#c02010")); } }
        // Marshal's Tiara — ice crown + jewel.
        public static Sprite Tiara { get { return S("tiara", new[] { "W..W..W", "BW.B.WB", "BBBBBBB" }, P('W', "#f0fbff", 'B', "#8fd8ff")); } }
        // Raven's Mask — beaked mask.
        public static Sprite Beak { get { return S("beak", new[] { "KKK...", "KWKK..", "KKKKKK", ".KKKK.", "..KK.." }, P('K', "#202020", 'W', "#c0ffc0")); } }
        // Frostborn Axe — small axe at hat level.
        public static Sprite Axe { get { return S("axe", new[] { "SSS.", "SSSB", "SS.B", "...B", "...B" }, P('S', "#c0c8d0", 'B', "#6a3a1a")); } }
        // Seer's Veil — translucent streaks.
        public static Sprite Veil { get { return S("veil", new[] { ".WWWWW.", "WWWWWWW", "W.W.W.W", "W.....W" }, P('W', "#e0f0ff")); } }
        // Heavyweight Idol — carved stone face-lite.
        public static Sprite Idol { get { return S("idol", new[] { ".GGG.", "GKGKG", "GGGGG", ".GGG.", "GGGGG" }, P('G', "#a0a090", 'K', "#404030")); } }
        // Primed Plate — plated guard.
        public static Sprite Plate { get { return S("plate", new[] { "SSSSS", "SWSWS", "SSSSS", ".SSS." }, P('S', "#8090a0", 'W', "#d0e0f0")); } }
        // Marshal Helm — gold helm + red plume (small).
        public static Sprite Helm { get { return S("helm", new[] { "..R..", ".YYY.", "YYYYY", "YKYKY", "Y...Y" }, P('Y', "#d0a040", 'K', "#302010", 'R', "#d03020")); } }
        // Feral Pelt — pelt with hood ears.
        public static Sprite Pelt { get { return S("pelt", new[] { "G.....G", "GG...GG", "GGGGGGG", ".GWGWG.", "..GGG.." }, P('G', "#909098", 'W', "#ffffff")); } }
        // Skull Token — white skull with eyes.
        public static Sprite Skull { get { return S("skull", new[] { ".WWW.", "WKWKW", "WWWWW", ".W.W." }, P('W', "#f0e8d0", 'K', "#201810")); } }
        // Hot Collar — red collar strip.
        public static Sprite Collar { get { return S("collar", new[] { "R.R.R.R", "RRRRRRR" }, P('R', "#ff5040")); } }
        // Quick Draw Holster — brown holster + dark gun grip.
        public static Sprite Holster { get { return S("holster", new[] { "BBB.", "BKKB", "BKKB", "BBB.", ".B.." }, P('B', "#8a5a2a", 'K', "#303030")); } }
        // Second Holster — two guns stacked.
        public static Sprite Rack { get { return S("rack", new[] { "K.......", "KKKKKKK.", "K..K....", "........", "K.......", "KKKKKKK.", "K..K...." }, P('K', "#505860")); } }
        // Glimmer Star — five-point star.
        public static Sprite Star { get { return S("star", new[] { "..Y..", "YYYYY", ".YYY.", "Y...Y" }, P('Y', "#ffd040")); } }
        // Wanted Poster.
        public static Sprite Wanted { get { return S("wanted", new[] { "PPPPP", "PKPKP", "PPPPP", "PRRRP", "PPPPP" }, P('P', "#f0e0b0", 'K', "#302010", 'R', "#c03030")); } }
        // Dowser's Map — map roll.
        public static Sprite Map { get { return S("map", new[] { "PPPPP", "P.R.P", "P.X.P", "PPPPP" }, P('P', "#e0c080", 'R', "#a04020", 'X', "#e02020")); } }
        // Flask Flirt — flask.
        public static Sprite Flask { get { return S("flask", new[] { ".K.", ".K.", "KGK", "GGG", "GGG" }, P('K', "#c0c0c0", 'G', "#60ff80")); } }
        // Smuggler Pendant — gold pendant on cord.
        public static Sprite Pendant { get { return S("pendant", new[] { "Y...Y", ".Y.Y.", "..W..", ".WWW.", "..W.." }, P('Y', "#c0a040", 'W', "#fff0a0")); } }
        // Bank Chain — short chain.
        public static Sprite Chain { get { return S("chain", new[] { "C.C.C.C", ".C.C.C." }, P('C', "#80e0ff")); } }
        // Royal poncho badge — poncho emblem.
        public static Sprite PonchoBadge { get { return S("poncho", new[] { "OOOOOOO", "ORORORO", ".OOOOO." }, P('O', "#e08030", 'R', "#a03020")); } }
        // Gauntlet — knuckle w/ gold studs.
        public static Sprite Gauntlet { get { return S("gauntlet", new[] { "BBBB", "BBBB", "BYYB", ".BB." }, P('B', "#a07040", 'Y', "#ffd060")); } }
        // Hellfire aura — fiery ring.
        public static Sprite Hellfire { get { return S("hellfire", new[] { "R...R", "RR.RR", ".R.R." }, P('R', "#ff3010")); } }
        // Wolf Ears — stick-up ears (animated 2-frame flick).
        public static Sprite Wolf(int k) { return (k & 1) == 1
            ? S("wolf1", new[] { "G.......", "GG.....G", ".GGGGGGW", ".GGGGGGG", "G..G.G..", "G...G..." }, P('G', "#8a8a94", 'W', "#ffffff"))
            : S("wolf0", new[] { "G.......", "GG.....G", ".GGGGGGW", ".GGGGGGG", ".G.G..G.", ".G.G..G." }, P('G', "#8a8a94", 'W', "#ffffff")); }
        // War Hawk — a hawk on the head (animated 2-frame flight).
        public static Sprite Hawk(int k) { return (k & 1) == 1
            ? S("hawk1", new[] { ".......", "BBBYBBB", "B..B..B", "...B..." }, P('B', "#8a5a2a", 'Y', "#ffd040"))
            : S("hawk0", new[] { "B.....B", "BB...BB", ".BBYBB.", "...B..." }, P('B', "#8a5a2a", 'Y', "#ffd040")); }
        // Monument turret body.
        public static Sprite Turret { get { return S("turret", new[] { "...KK...", "..KYYK..", ".KYYYYKK", ".KYYYYKK", "..KKKK..", ".K.KK.K.", "K..KK..K" }, P('K', "#404850", 'Y', "#e0c040")); } }
        // Totem Tongue charm — wooden charm.
        public static Sprite Totem { get { return S("totem", new[] { ".RRRRR.", "RWKRKWR", "RRRRRRR", ".BBBBB.", ".BYBYB.", ".BBBBB.", "..BBB..", "..BBB..", "..BBB.." }, P('B', "#7a4a20", 'R', "#c06030", 'W', "#ffe0a0", 'K', "#201008", 'Y', "#60ff90")); } }
        // Spectral Horse — transparent horse facing left.
        public static Sprite Horse { get { return S("horse", new[] { "..........WW", ".........WWW", "WWWWWWWWWWW.", "WWWWWWWWWW..", ".W.W...W.W..", ".W.W...W.W.." }, P('W', "#a0e0ff")); } }
        // Floodwater Dynamite.
        public static Sprite Dynamite { get { return S("dyn", new[] { "..Y", ".K.", "RR.", "RR.", "RR." }, P('Y', "#fff060", 'K', "#303030", 'R', "#e03020")); } }
        // Alchemist's Flask Thrower item pickup.
        public static Sprite Potion { get { return S("potion", new[] { ".K.", "KGK", "GWG", "GGG" }, P('K', "#c0c0c0", 'G', "#60ff80", 'W', "#e0ffe0")); } }
        // Silken Web Pack projectile.
        public static Sprite Web { get { return S("web", new[] { "W...W...W", ".W..W..W.", "..WWWWW..", "..W.W.W..", "WWWWWWWWW", "..W.W.W..", "..WWWWW..", ".W..W..W.", "W...W...W" }, P('W', "#e0e0f0")); } }
        // Soul Price bat.
        public static Sprite Soul { get { return S("soul", new[] { ".CC.", "CWWC", "CCCC", ".CC.", "..C." }, P('C', "#a0ffe0", 'W', "#ffffff")); } }
        // Casket decoy.
        public static Sprite Coffin { get { return S("coffin", new[] { ".BB.", "BBBB", "BWWB", "BBBB", ".BB." }, P('B', "#6a4020", 'W', "#d0c0a0")); } }
        // Cannon Debris Swarm.
        public static Sprite Cannonball { get { return S("cball", new[] { ".KK.", "KWKK", "KKKK", ".KK." }, P('K', "#303038", 'W', "#a0a0b0")); } }
        // Steel Salvo grenades thrown as pickups: frag grenade & rocket.
        public static Sprite Grenade { get { return S("grenade", new[] { ".K.", "GGG", "GWG", "GGG" }, P('K', "#303030", 'G', "#508030", 'W', "#a0e080")); } }
        /// <summary>
        /// Like every getter and method in Art3, this builds a new rows array and palette
        /// dictionary and calls S on every read; nothing is stored in Art3 itself.
        /// </summary>
        public static Sprite Rocket { get { return S("rocket", new[] { ".R.", "RWR", "RRR", "Y.Y" }, P('R', "#e05030", 'W', "#ffe0c0", 'Y', "#ffd040")); } }
    }

    /// <summary>The golden aura shown while the fighter is shielded: a layered flame sprite behind it
    /// (six frames), spiky yellow hair, lightning and ember sparks; it also tints the fighter and
    /// emits particles for burn, chill, shock, toxin, frozen and ghost states.</summary>
    public sealed class Aura : MonoBehaviour
    {
        /// <summary>
        /// The fighter whose shield time, facing and status values drive the overlay; Attach sets
        /// it, and LateUpdateInner does nothing while it is null.
        /// </summary>
        public Fighters.Fighter F;
        /// <summary>
        /// The body the overlay belongs to: its Body renderer decides visibility, and it receives
        /// StatusTint and Alpha every frame.
        /// </summary>
        public Fighters.Faces.Blob Blob;
        /// <summary>
        /// Child renderers created once by Attach: the flame behind the body, the hair on top, and
        /// the ice block used while frozen.
        /// </summary>
        private UnityEngine.SpriteRenderer _back, _hair, _ice;
        /// <summary>
        /// Game-time deadlines for the next shield spark and the next status mote check.
        /// </summary>
        private float _nextSpark, _nextMote;
        /// <summary>
        /// Number of flame frames, used both to size the static array in BuildFrames and to wrap
        /// the frame index in LateUpdateInner.
        /// </summary>
        private const int Frames = 6;
        /// <summary>
        /// Shared by all Aura instances and filled lazily the first time any fighter shows a
        /// shield.
        /// </summary>
        private static Sprite[] _frames;
        private static Sprite _hairSprite;
        private static Sprite _iceSprite;
        /// <summary>
        /// The start value -99 keeps the flare term at zero until Flare is called: Clamp01(1 - (t +
        /// 99) / 0.35) is 0 for any t of zero or more.
        /// </summary>
        private float _flareAt = -99f;
        /// <summary>A pulse in the aura's size that decays over about a third of a second.</summary>
        public static void Flare(Fighters.Fighter f)
        {
            // Flare works only when the fighter has a body and an Aura is found on f.Pc or one of
            // its children; it just stamps the current time, and LateUpdateInner turns that time
            // into the size pulse.
            if (f.HasBody && f.Pc.GetComponentInChildren<Aura>() != null)
                f.Pc.GetComponentInChildren<Aura>()._flareAt = UnityEngine.Time.time;
        }
        /// <summary>
        /// Reuses the blob's existing Aura if there is one and always re-points F and Blob. The
        /// renderers are made only when _back is still null, so calling Attach again does not stack
        /// duplicate children. _back starts with no sprite because LateUpdateInner assigns a flame
        /// frame each shielded frame.
        /// </summary>
        public static Aura Attach(Fighters.Faces.Blob blob, Fighters.Fighter f)
        {
            Aura a = blob.gameObject.GetComponent<Aura>() ?? blob.gameObject.AddComponent<Aura>();
            a.F = f; a.Blob = blob;
            if (a._back == null)
            {
                a._back = PixelArt.Renderer(blob.transform, "aura", null, new UnityEngine.Vector3(0f, 0.18f, 0.03f));
                a._hair = PixelArt.Renderer(blob.transform, "hair", HairSprite(), new UnityEngine.Vector3(0f, 0.50f, -0.03f));
                a._ice = PixelArt.Renderer(blob.transform, "ice", IceSprite(), new UnityEngine.Vector3(0f, -0.02f, -0.04f));
            }
            return a;
        }
        private void LateUpdate()
        {
            // Brackets LateUpdateInner with Prof.T and Prof.Add under the "Aura.Late" label.
            long t0 = Prof.T; LateUpdateInner(); Prof.Add("Aura.Late", t0);
        }
        private void LateUpdateInner()
        {
            // Guards against LateUpdate running before Attach has linked this component.
            if (F == null || Blob == null) return;
            // When the body renderer is missing or disabled, the shield, the frozen and ghost
            // states, and all motes are suppressed; the colour tint below is still computed.
            bool vis = Blob.Body != null && Blob.Body.enabled;
            float t = UnityEngine.Time.time;
            // The shield shows only while the current game time is before F.ShieldUntil, so
            // setting ShieldUntil to a past time hides it on the next frame.
            bool shield = vis && t < F.ShieldUntil;
            if (_back != null)
            {
                _back.enabled = shield;
                if (shield)
                {
                    if (_frames == null) BuildFrames();
                    // Steps through the frames at 16 per second and wraps with the modulo: at t =
                    // 1.3 s, (int)20.8 = 20 and 20 % 6 = 2.
                    _back.sprite = _frames[(int)(t * 16f) % Frames];
                    // The flare decays linearly over 0.35 s. At 0.1 s after Flare, 1 - 0.1/0.35 ≈
                    // 0.71, which adds about 0.32 to the scale on the next line.
                    float flare = UnityEngine.Mathf.Clamp01(1f - (t - _flareAt) / 0.35f);
                    // The scale is a ±5% wobble at 22 rad/s plus up to 0.45 from the flare, so it
                    // ranges from about 0.95 to 1.5.
                    float s = 1f + 0.05f * UnityEngine.Mathf.Sin(t * 22f) + flare * 0.45f;
                    _back.transform.localScale = new UnityEngine.Vector3(s, s, 1f);
                    // In the last 0.8 s of the shield, the alpha multiplier drops to 0.35 for 40%
                    // of each 0.1 s cycle. For example, with life 0.5 s and t * 10 = 37.2, the
                    // fraction 0.2 is below 0.4, so blink is 0.35.
                    float life = F.ShieldUntil - t, blink = life < 0.8f && UnityEngine.Mathf.Repeat(t * 10f, 1f) < 0.4f ? 0.35f : 1f;
                    _back.color = new UnityEngine.Color(1f, 1f, 1f, 0.9f * blink);
                    // The hair shares the flame's blink and mirrors the fighter's facing. This
                    // assumes _hair exists whenever _back does, because Attach creates them
                    // together.
                    _hair.enabled = true; _hair.color = new UnityEngine.Color(1f, 1f, 1f, blink);
                    _hair.flipX = F.FacingLeft;
                    // Sparks come at random gaps of 0.08 to 0.22 s. Each one is a lightning bolt
                    // from a point on a 0.55-unit ring around the fighter, running up to 0.45
                    // units outward, plus one ember that starts below the centre and rises at 2 to
                    // 4 units per second.
                    if (t >= _nextSpark)
                    {
                        _nextSpark = t + UnityEngine.Random.Range(0.08f, 0.22f);
                        UnityEngine.Vector2 c = transform.position;
                        UnityEngine.Vector2 p = c + UnityEngine.Random.insideUnitCircle.normalized * 0.55f;
                        Particles.Lightning(p, p + UnityEngine.Random.insideUnitCircle * 0.45f, new UnityEngine.Color(0.75f, 0.95f, 1f));
                        Particles.One(c + new UnityEngine.Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), -0.3f),
                            new UnityEngine.Vector2(0f, UnityEngine.Random.Range(2f, 4f)), new UnityEngine.Color(1f, 0.9f, 0.4f), 0.4f, 0.09f, Particles.Shape.Ember, 0f, 0f, -1.5f);
                    }
                }
                else _hair.enabled = false;
            }
            // status effects
            float burn = Combat.Status.ShownBurn(F), chill = Combat.Status.ShownChill(F);
            // These status values are read whether or not the body is visible, so the tint below
            // follows them even while hidden; only frozen and ghost are tied to visibility.
            float shock = Combat.Status.ShownShock(F), toxin = Combat.Status.ShownToxin(F);
            // When the body is hidden, frozen is false, which keeps the ice block and the frozen
            // tint off.
            bool frozen = vis && Combat.Status.ShownFrozen(F);
            bool ghost = vis && Combat.Status.ShownGhost(F);
            if (_ice != null)
            {
                // The ice block's alpha shimmers between 0.72 and 0.92 at 6 rad/s.
                _ice.enabled = frozen;
                if (frozen) _ice.color = new UnityEngine.Color(1f, 1f, 1f, 0.82f + 0.1f * UnityEngine.Mathf.Sin(t * 6f));
            }
            // The tint is built in layers starting from white. Each later Lerp mixes from the
            // result of the earlier ones, so the order burn, chill, toxin matters, and frozen
            // replaces all of them.
            UnityEngine.Color tint = UnityEngine.Color.white;
            // Burn reaches full strength at 120 and pulses at 14 rad/s. For example, burn 60 gives
            // 0.5 × pulse (0 to 1) × 0.7, so the tint goes at most 35% of the way to orange.
            if (burn > 1f) tint = UnityEngine.Color.Lerp(tint, new UnityEngine.Color(1f, 0.55f, 0.3f), UnityEngine.Mathf.Clamp01(burn / 120f) * (0.5f + 0.5f * UnityEngine.Mathf.Sin(t * 14f)) * 0.7f);
            // Chill is a steady tint that saturates at 100. For example, chill 50 gives 0.5 × 0.75
            // = 37.5% of the way to pale blue.
            if (chill > 1f) tint = UnityEngine.Color.Lerp(tint, new UnityEngine.Color(0.6f, 0.85f, 1f), UnityEngine.Mathf.Clamp01(chill / 100f) * 0.75f);
            // Toxin saturates at 120 and caps at 60% of the way to green.
            if (toxin > 1f) tint = UnityEngine.Color.Lerp(tint, new UnityEngine.Color(0.55f, 1f, 0.45f), UnityEngine.Mathf.Clamp01(toxin / 120f) * 0.6f);
            // Frozen overrides every earlier layer with a fixed icy colour rather than blending.
            if (frozen) tint = new UnityEngine.Color(0.65f, 0.9f, 1f);
            // Both values are written every frame, so the tint returns to white and the alpha to 1
            // once the statuses clear. A ghost flickers between 0.3 and 0.5 alpha at 9 rad/s.
            Blob.StatusTint = tint; Blob.Alpha = ghost ? 0.4f + 0.1f * UnityEngine.Mathf.Sin(t * 9f) : 1f;
            // Status motes are rolled at most once every 0.05 s. There is one check per
            // LateUpdate, so a slow frame rate lowers the mote rate.
            if (vis && t >= _nextMote)
            {
                _nextMote = t + 0.05f;
                UnityEngine.Vector2 o = transform.position;
                // The burn chance is 0.25 + burn / 150, so embers spawn on every roll from burn
                // 112.5 upward. Ember size also grows with burn, for example 0.1 + 60/1500 = 0.14
                // at burn 60.
                if (burn > 1f && UnityEngine.Random.value < 0.25f + burn / 150f)
                    Particles.One(o + new UnityEngine.Vector2(UnityEngine.Random.Range(-0.45f, 0.45f), UnityEngine.Random.Range(-0.3f, 0.3f)),
                        new UnityEngine.Vector2(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(1.5f, 3f)),
                        UnityEngine.Random.value < 0.5f ? new UnityEngine.Color(1f, 0.5f, 0.1f) : new UnityEngine.Color(1f, 0.85f, 0.25f),
                        0.45f, 0.1f + burn / 1500f, Particles.Shape.Ember, 0f, 0f, -1.5f);
                // The chill chance is 0.2 + chill / 200 and is certain from 160. The flakes start
                // above the centre and fall at 0.6 units per second.
                if (chill > 1f && UnityEngine.Random.value < 0.2f + chill / 200f)
                    Particles.One(o + new UnityEngine.Vector2(UnityEngine.Random.Range(-0.6f, 0.6f), UnityEngine.Random.Range(0.2f, 0.7f)),
                        new UnityEngine.Vector2(UnityEngine.Random.Range(-0.2f, 0.2f), -0.6f),
                        new UnityEngine.Color(0.85f, 0.97f, 1f), 0.8f, 0.07f, Particles.Shape.Block, 0f, 0f, -1.5f);
                // The shock chance is 0.15 + shock / 250 and is certain from 212.5. Each roll that
                // passes draws a short yellow bolt from the 0.5-unit ring.
                if (shock > 1f && UnityEngine.Random.value < 0.15f + shock / 250f)
                {
                    UnityEngine.Vector2 p = o + UnityEngine.Random.insideUnitCircle.normalized * 0.5f;
                    Particles.Lightning(p, p + UnityEngine.Random.insideUnitCircle * 0.35f, new UnityEngine.Color(1f, 0.95f, 0.5f));
                }
                // The toxin chance is 0.2 + toxin / 200. The green dots rise slowly, at 0.6 to 1.2
                // units per second.
                if (toxin > 1f && UnityEngine.Random.value < 0.2f + toxin / 200f)
                    Particles.One(o + new UnityEngine.Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(-0.2f, 0.4f)),
                        new UnityEngine.Vector2(0f, UnityEngine.Random.Range(0.6f, 1.2f)), new UnityEngine.Color(0.45f, 1f, 0.3f, 0.9f),
                        0.7f, 0.1f, Particles.Shape.Dot, 0f, 0f, -1.5f);
                // A ghost has a flat 40% chance per roll, independent of any strength value.
                if (ghost && UnityEngine.Random.value < 0.4f)
                    Particles.One(o + UnityEngine.Random.insideUnitCircle * 0.5f, new UnityEngine.Vector2(0f, 0.8f),
                        new UnityEngine.Color(0.7f, 1f, 0.9f, 0.6f), 0.6f, 0.12f, Particles.Shape.Dot, 0f, 0f, -1.5f);
            }
        }
        /// <summary>
        /// Draws six 34×46 flame rings, each with its ripples shifted in phase, and fills the
        /// shared static array.
        /// </summary>
        private static void BuildFrames()
        {
            _frames = new Sprite[Frames];
            UnityEngine.Color core = new UnityEngine.Color(1f, 1f, 0.8f, 0.95f);
            UnityEngine.Color mid = new UnityEngine.Color(1f, 0.86f, 0.25f, 0.9f);
            UnityEngine.Color edge = new UnityEngine.Color(1f, 0.55f, 0.08f, 0.6f);
            for (int k = 0; k < Frames; k++)
            {
                UnityEngine.Texture2D tex = PixelArt.NewTex(34, 46);
                // Each frame advances the phase by 60°. The ripple terms below use twice and three
                // times this phase, so the six frames loop without a jump.
                float phase = k * (UnityEngine.Mathf.PI * 2f / Frames);
                for (int y = 0; y < 46; y++)
                for (int x = 0; x < 34; x++)
                {
                    // Distances are measured from pixel centres to the ring centre at (17, 15),
                    // which is also the pivot set in FromTex.
                    float dx = x + 0.5f - 17f, dy = y + 0.5f - 15f;
                    float d = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = UnityEngine.Mathf.Atan2(dy, dx);
                    // Only angles in the upper half (sin > 0) raise the outer radius, so the flame
                    // grows upward and stays close to the body below.
                    float up = UnityEngine.Mathf.Max(0f, UnityEngine.Mathf.Sin(ang));
                    // layered licks: big teardrop + noise lobes, taller toward the top
                    float r = 14.5f + 14f * up * up * up + 2.6f * UnityEngine.Mathf.Sin(ang * 7f + phase * 2f)
                        + 1.8f * UnityEngine.Mathf.Sin(ang * 13f - phase * 3f) * (0.4f + up);
                    // Pixels are kept only between the inner radius 10.5 and the rippled outer
                    // radius r. At the bottom, r is about 14.5 ± 3.3. At the top, the cubic term
                    // adds 14, which pushes r to about 28.5 plus ripples, so the tallest licks
                    // reach the texture's top edge.
                    if (d < 10.5f || d > r) continue;
                    // f runs from 0 at the inner edge to 1 at the outer edge. Max(1, ...) keeps
                    // the divisor at 1 or more when r is barely above 10.5.
                    float f = (d - 10.5f) / UnityEngine.Mathf.Max(1f, r - 10.5f);
                    // Two-stop gradient: core to mid over the first 35%, then mid to edge. For
                    // example, f = 0.5 gives (0.5 - 0.35) / 0.65 ≈ 0.23 of the way from mid to
                    // edge.
                    UnityEngine.Color c = f < 0.35f ? UnityEngine.Color.Lerp(core, mid, f / 0.35f)
                        : UnityEngine.Color.Lerp(mid, edge, (f - 0.35f) / 0.65f);
                    tex.SetPixel(x, y, c);
                }
                // SetPixel writes stay on the CPU copy until Apply uploads them to the GPU, so
                // Apply has to follow the loops before the texture is used.
                tex.Apply();
                // The pivot's y of 15/46 puts the sprite origin at the ring centre row, so the
                // flame surrounds the renderer position offset set by Attach.
                _frames[k] = PixelArt.FromTex("aura" + k, tex, new UnityEngine.Vector2(0.5f, 15f / 46f), 20f);
            }
        }
        /// <summary>
        /// Built once and kept in a static, so every Aura's hair renderer shares one sprite.
        /// </summary>
        private static Sprite HairSprite()
        {
            if (_hairSprite != null) return _hairSprite;
            // 19 wide, 10 tall — spiky tufts; flips with the fighter
            string[] rows = {
                "......Y.....Y......",
                ".....YY....YY..Y...",
                "..Y..YYY..YYY.YY...",
                "..YY.YWYY.YWYYYY..Y",
                "...YYYWWYYYWWYYY.YY",
                "Y..YYYYYYYYYYYYYYYY",
                "YY.YYYOYYYYYOYYYYY.",
                ".YYYYOOYYYYOOYYYYY.",
                "..YYOO.YYYO..OYYY..",
                "...OO....O.....O..."
            };
            // The pivot sits near the bottom of the tufts (y 0.2), so the hair grows upward from
            // the renderer's head offset.
            _hairSprite = PixelArt.Sprite("ssj_hair", rows, PixelArt.Pal(
                'Y', "#ffe23a",
                'W', "#fffbd0",
                'O', "#e09a10"), new UnityEngine.Vector2(0.5f, 0.2f), 20f);
            return _hairSprite;
        }
        /// <summary>
        /// Built once and kept in a static, like the hair. It is a 30×32 block with a two-pixel
        /// border, clipped corners and two diagonal glints.
        /// </summary>
        private static Sprite IceSprite()
        {
            if (_iceSprite != null) return _iceSprite;
            UnityEngine.Texture2D tex = PixelArt.NewTex(30, 32);
            UnityEngine.Color edge = new UnityEngine.Color(0.75f, 0.95f, 1f, 0.95f);
            UnityEngine.Color body = new UnityEngine.Color(0.55f, 0.85f, 1f, 0.45f);
            UnityEngine.Color hi = new UnityEngine.Color(1f, 1f, 1f, 0.85f);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 30; x++)
                {
                    // The border is the outer two pixels on each side: x 0–1 and 28–29, and y 0–1
                    // and 30–31.
                    bool border = x < 2 || y < 2 || x >= 28 || y >= 30;
                    // leave the corners empty
                    if (!(x >= 3 && x < 27 || y >= 3 && y < 29)) continue;
                    UnityEngine.Color c = border ? edge : body;
                    // Two glints in the upper part of the block: a two-pixel-wide streak where x -
                    // y is 11 or 12 above y 16, and a one-pixel streak where x - y is 5 above y
                    // 20.
                    if ((x - y > 10 && x - y < 13 && y > 16) || (x - y > 4 && x - y < 6 && y > 20)) c = hi;
                    tex.SetPixel(x, y, c);
                }
            tex.Apply();
            // The pivot sits a little below the middle (y 0.42), which Attach pairs with a slight
            // downward offset so the block encloses the body.
            _iceSprite = PixelArt.FromTex("ice_block", tex, new UnityEngine.Vector2(0.5f, 0.42f), 20f);
            return _iceSprite;
        }
    }
}
