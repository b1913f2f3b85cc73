/*
 * Holds the data tables from which faces are drawn. For each of eyes, mouths, hair and hats there
 * is a list of display names and a parallel list of variants, and each variant is one or more
 * Parts placed on a 32x32 grid. Two colour palettes are kept as names plus hex strings. FaceDesign
 * stores plain indices into these tables, takes its option counts from the variant and hex arrays,
 * and looks up labels in the name arrays, so each names array must keep the same length and order
 * as its table. Apart from the Part constructor, everything here is data.
 */
using UnityEngine;

namespace GungeonRounds.Fighters
{
    /// <summary>The building blocks of a player face: named parts as pixel grids (32x32,
    /// key-coloured rows), composed by <see cref="FaceArt"/> over the chosen head. Rows are at most
    /// 32 chars; '.' skips a pixel.</summary>
    internal static class FaceParts
    {
        /// <summary>
        /// Size of the grid every Part is placed on, and the anchors below are written for 32. For
        /// example, the sombrero brim Part(0,9) has 32-character rows spanning columns 0 to 31
        /// exactly, the widest a row may be.
        /// </summary>
        public const int W = 32, H = 32;

        // ---- EYES: one or more parts per variant. 19 kinds. ----
        public static readonly string[] EyesNames = {
            "DOTS","BIG","SLEEPY","ANGRY","SURPRISED","HAPPY","DIZZY","SQUINT","SHADES","EYEPATCH",
            "STARRY","WINK","CYCLOPS","GLOWING","MONOCLE","STERN","SCARRED","TIRED","GOGGLES",
        };
        /// <summary>
        /// Indexed by FaceDesign.Eyes and paired with EyesNames, 19 entries each. Every Part of a
        /// variant is drawn for that choice, and most variants place a left and a right eye a few
        /// columns apart: Dots puts 2-wide eyes at x 10 and x 19. There is no empty eyes entry,
        /// since Random picks any index and Set wraps into 0..18. In Goggles the lens rows start at
        /// x 8 and are 14 wide, ending at column 21, so the strap pieces at columns 5-7 and 22-26
        /// meet its edges.
        /// </summary>
        public static readonly Part[][] Eyes =
        {
            // Dots — round eyes.
            new[] { new Part(10,16,"kk","kk","kk"), new Part(19,16,"kk","kk","kk") },
            // Big — round, glossy.
            new[] { new Part(9,15,".ww.","wwww","wkkw","wkkw",".ww."), new Part(18,15,".ww.","wwww","wkkw","wkkw",".ww.") },
            // Sleepy — heavy lids over a dot.
            new[] { new Part(9,17,"kkkk",".kk."), new Part(18,17,"kkkk",".kk.") },
            // Angry — slanted inward.
            new[] { new Part(9,14,"kk..",".kk."), new Part(9,16,"www","wkk","wkk"), new Part(19,14,"..kk",".kk."), new Part(19,16,"www","kkw","kkw") },
            // Surprised — ringed open.
            new[] { new Part(9,14,".kk.","k..k","k..k","k..k",".kk."), new Part(18,14,".kk.","k..k","k..k","k..k",".kk."), new Part(10,16,"kk"), new Part(19,16,"kk") },
            // Happy — set smiling eyes.
            new[] { new Part(9,16,".kk.","k..k"), new Part(18,16,".kk.","k..k") },
            // Dizzy — crosses.
            new[] { new Part(9,15,"k..k",".kk.",".kk.","k..k"), new Part(18,15,"k..k",".kk.",".kk.","k..k") },
            // Squint — wide thin slits.
            new[] { new Part(9,15,"kk..","..kk","kk.."), new Part(19,15,"..kk","kk..","..kk") },
            // Shades — wide black lenses with a glint.
            new[] { new Part(7,15,"kkkkkkkkkkkkkkkkkk","kswkkkkkkkkkswkkkk",".kkkkk.....kkkkk..","..kkk.......kkk...") },
            // Eyepatch — one black disc, normal other eye.
            new[] { new Part(6,12,"kk.......","..kk.....","....kk...","....kkkk.","....kkkk.","....kkkk.","....kkk.."), new Part(19,16,"kk","kk","kk") },
            // Starry — yellow stars.
            new[] { new Part(9,14,"..y.","yyyy",".yy.","y..y"), new Part(18,14,"..y.","yyyy",".yy.","y..y") },
            // Wink — one open, one shut.
            new[] { new Part(10,16,"kk","kk","kk"), new Part(18,16,".kk.","k..k") },
            // Cyclops — one big eye, in the middle.
            new[] { new Part(12,13,".wwww.","wwwwww","wwkkww","wwkkww","wwwwww",".wwww.") },
            // Glowing — ringed iris, yellow pupil.
            new[] { new Part(9,15,"oooo","oyyo","oooo"), new Part(18,15,"oooo","oyyo","oooo") },
            // Monocle — plain eye on the left, a ringed lens on the right.
            new[] { new Part(10,16,"kk","kk","kk"), new Part(17,14,".gggg.","g.ww.g","g.kk.g","g.kk.g",".gggg.","....g.",".....g",".....g") },
            // Stern — flat brows.
            new[] { new Part(8,14,"kkkkk",".kkk."), new Part(9,17,"kkk"), new Part(19,14,"kkkkk",".kkk."), new Part(20,17,"kkk") },
            // Scarred — normal eyes, marked over one.
            new[] { new Part(10,16,"kk","kk","kk"), new Part(18,13,".r...","..r..",".kkr.",".kk.r",".kk..","...r.","....r") },
            // Tired — sagging smudges under the eyes.
            new[] { new Part(9,16,"kkkk",".kk.","NNNN"), new Part(18,16,"kkkk",".kk.","NNNN") },
            // Goggles — lenses and a strap.
            new[] { new Part(5,16,"bbb"), new Part(22,16,"bbbbb"), new Part(8,14,".nnn......nnn.","nswwnnnnnnswwn","nwwwn....nwwwn",".nnn......nnn.") },
        };

        // ---- MOUTHS ----
        public static readonly string[] MouthsNames = {
            "SMILE","OPEN","FLAT","FROWN","WAVY","GRIN","TONGUE","FANGS","OOH","SMIRK","GRIT","CIGAR","PIPE","STRAW",
            "GOLD TOOTH","BUBBLEGUM","BUCK TEETH",
        };
        /// <summary>
        /// Indexed by FaceDesign.Mouth and paired with MouthsNames, 17 entries each, and like eyes
        /// it has no empty entry. Plain mouths are one Part within columns 10 to 19 and rows 21 to
        /// 25. Props add further Parts reaching to the right: the cigar's second Part starts at x
        /// 16 with 14-character rows, ending at column 29. The names list says OPEN, GRIT and
        /// BUBBLEGUM where the trailing comments say open talking, clenched and chewing gum, and
        /// the entries line up by index.
        /// </summary>
        public static readonly Part[][] Mouths =
        {
            new[] { new Part(11,22,"k......k",".kkkkkk.") },                                                          // smile
            new[] { new Part(13,21,"kkkk","kRRk","kttk",".kk.") },                                                   // open talking
            new[] { new Part(12,23,"kkkkkk") },                                                                      // flat
            new[] { new Part(11,22,".kkkkkk.","k......k") },                                                          // frown
            new[] { new Part(11,22,".k..k..k","k.kk.kk.") },                                                          // wavy
            new[] { new Part(10,21,"kkkkkkkkkk","kwkwkwkwwk","kkkkkkkkkk") },                                        // grin
            new[] { new Part(11,22,"k......k",".kkkkkk.","...ttt..","...tt...") },                                   // tongue
            new[] { new Part(11,22,"kkkkkkkk",".w....w.") },                                                         // fangs
            new[] { new Part(14,21,".kk.","k..k",".kk.") },                                                          // ooh
            new[] { new Part(12,22,".....k","kkkkk.") },                                                             // smirk
            new[] { new Part(11,21,"kkkkkkkk","kwwwwwwk","kkkkkkkk") },                                              // clenched
            new[] { new Part(11,22,"kk....","..kkk."), new Part(16,20,"...........aA",".cccccgrcccaeo","CcccccgrcccaeO",".CCCCCGRCCCae.") }, // cigar
            new[] { new Part(11,22,"kk....","..kkkk"), new Part(17,22,"cccccc",".....g"), new Part(21,18,"..aA.","gGGGg","gcccg","gcccg",".ggg.") }, // pipe
            new[] { new Part(11,23,"kkkkkk"), new Part(17,19,"......y.",".....yGy","....yG..","...gy...","..gg....",".g......") }, // straw
            new[] { new Part(10,21,"kkkkkkkkkk","kwwwwgwwwk",".kkkkkkkk.") },                                        // gold tooth
            new[] { new Part(11,22,"k......k",".kkkkkk."), new Part(13,21,".tttt.","tttwtt","tttttt",".tttt.") },   // chewing gum
            new[] { new Part(11,22,"kkkkkkkk"), new Part(13,23,"ww.ww","ww.ww") },                                   // buck teeth
        };

        // ---- HAIR (moustaches, mostly) ----
        public static readonly string[] HairNames = { "NONE","HANDLEBAR","HORSESHOE","BEARD","GOATEE","STUBBLE","MUTTONCHOPS","PROSPECTOR","WALRUS","FU MANCHU","PENCIL","VAN DYKE","CHEVRON","SOUL PATCH","VIKING" };
        /// <summary>
        /// Indexed by FaceDesign.Hair and paired with HairNames, 15 entries each. Index 0 is an
        /// empty Part array, so NONE draws nothing. Random only picks 0 on its 50% no-hair branch
        /// and otherwise gives 1 + Next(14), that is 1..14. Most entries are drawn in 'm' and 'M'
        /// keys below the eyes. The full beard runs 11 rows from y 19 down to row 29, while the
        /// muttonchops start at y 14 along both sides, and the viking braids add 'y' bands.
        /// </summary>
        public static readonly Part[][] Hair =
        {
            new Part[0],
            new[] { new Part(6,17,"m................m","mm..............mm",".mm............mm.","..mmmmmmMMmmmmmm..","...MmmmmmmmmmmmM..","....MMMM..MMMM....") },                       // handlebar
            new[] { new Part(10,20,"..mmmmmmmmmm",".mmmmmMMmmmmm",".mmM......Mmm",".mmM......Mmm",".mmM......Mmm",".mm........mm","..M........M.") },                          // horseshoe
            new[] { new Part(6,19,"m..................m","mm................mm","mmm.mmmmmmmmmmmm.mmm","mmmmmmMM....MMmmmmmm","mmmmmM........Mmmmmm",".mmmmmm......mmmmmm.",".mmmmmmmmmmmmmmmmmm.","..mmmmmmmMMmmmmmmm..","...mmmmmmmmmmmmmm...",".....mmmmmmmmmm.....",".......MmmmmmM......") }, // beard
            new[] { new Part(11,20,".mmmmmmmm.","mmMM..MMmm"), new Part(13,24,"mmmmm",".mmm.",".mmm.","..M..") },  // goatee
            new[] { new Part(5,21,"..M.M.............M.M.",".M.M...............M..","..M.M...........M...M.","...M.M...........M....","..M.M.M.......M.M.M...","...M.M.M.M...M.M.M....","....M.M.M.M...M.M.....",".....M.M.M.M...M......","........M.M.M.........") }, // stubble
            new[] { new Part(7,14,"mm","mmm","mmm","mmmm","mmmm","mmmmm","mmmmmmmmmmmmmmmmmm",".mmmmM......Mmmmm","..mmM........Mmm.","...M..........M.."), new Part(21,14,".mm","mmm","mmm","mmmm","mmmm","mmmm") }, // muttonchops
            new[] { new Part(6,18,"m..................m","mm..mmmmmmmmmmmm..mm","mmmmmmMMMMMMMMmmmmmm","mmmmmM.kkkkkk.Mmmmmm","mmmmmmM......Mmmmmmm",".mmmmmmmmmmmmmmmmmm.",".mmmmmmmMmmMmmmmmmm.","..mmmmmmmmmmmmmmmm..","..mmmmMmmmmmmmMmmm..","...mmmmmmmmmmmmmmm..","....mmmmmMmmmmmm....",".....mmmmmmmmmm.....","......mmmmmmmm......",".......mmMmmm.......","........mmm.........") }, // prospector
            new[] { new Part(9,19,".mmmmmmmmmmmm.","mmmmmmMMmmmmmm","mmmmmmmmmmmmmm","mmMmMmmmMmMmmm",".m.m.m..m.m.m.") }, // walrus
            new[] { new Part(10,20,".mmmmmmmmmm.","mm........mm","m..........m","m..........m","m..........m","m..........m","M..........M","M..........M") }, // fu manchu
            new[] { new Part(11,20,"MMMMMMMM") },                                                                   // pencil
            new[] { new Part(10,20,"mm.mmmmmm.mm",".mmmM..Mmmm."), new Part(12,24,"mmmmmmm",".mmmmm.","..mmm..","..mmm..","...m...") }, // van dyke — long beard
            new[] { new Part(9,19,"..mmmmmmmmmm..",".mmmmmmmmmmmm.","mmmmMMMMMMmmmm") },                             // chevron
            new[] { new Part(14,24,"mmm",".m.") },                                                                    // soul patch
            new[] { new Part(7,19,"m................m","mmmmmmmmmmmmmmmmmm","mmmmmM......Mmmmmm",".mmmmmmmmmmmmmmmm.","..mmmmmmmmmmmmmm..","...mmmm....mmmm...","....mmm....mmm....","....MmM....MmM....","....mmm....mmm....","....yyy....yyy....","....mmm....mmm....",".....M......M.....") }, // viking — brows + braids
        };

        // ---- HATS ----
        public static readonly string[] HatsNames = { "NONE","COWBOY","SHERIFF","BOWLER","TOP HAT","SOMBRERO","BANDANA","OUTLAW MASK","BEANIE","FEATHER","POT HELMET","BULLET CAP","HEADBAND","CAVALRY","STRAW HAT","CROWN" };
        /// <summary>
        /// Indexed by FaceDesign.Hat and paired with HatsNames, 16 entries each, with index 0 empty
        /// for NONE. Random leaves the hat off a quarter of the time and otherwise picks 1..15.
        /// Most hats are a crown Part high on the grid, starting between y 2 and y 7, plus a brim
        /// Part around y 9 to 12 that is wider than the crown: the cowboy brim at x 2 is 28 wide,
        /// covering columns 2 to 29. The outlaw mask instead starts at y 20 over the mouth area,
        /// and the bandana and headband add a small tail Part at the side.
        /// </summary>
        public static readonly Part[][] Hats =
        {
            new Part[0],
            new[] { new Part(8,3,"....LLLL..LLLL....","...LhhhhhhhhhhhL...","...hhhhhhhhhhhhh...","...hhhhhhhhhhhhh...","...hhhhhhhhhhhhh...","...hhhhhhhhhhhhh...","..bbbbbbbbbbbbbbbb.","LLhhhhhhhhhhhhhhhhLL"), new Part(2,11,"hhhhhhhhhhhhhhhhhhhhhhhhhhhh",".HHHHHHHHHHHHHHHHHHHHHHHHHH.","...kkkkkkkkkkkkkkkkkkkkkk...") }, // cowboy
            new[] { new Part(8,2,"...LLLLLLLLLLLL...","..LhhhhhhhhhhhhhL..","..hhhhhhhhhhhhhhh..","..hhhhhhyyyhhhhhh..","..hhhhhyyyyyhhhhh..","..hhhhhhyyyhhhhhh..","..hhhhhhyhyhhhhhh..","..bbbbbbbbbbbbbbbb.","..hhhhhhhhhhhhhhhh.") , new Part(1,11,"hhhhhhhhhhhhhhhhhhhhhhhhhhhhhh",".HHHHHHHHHHHHHHHHHHHHHHHHHHHH.") }, // sheriff star badge
            new[] { new Part(9,5,"....LLLLLL....","..LhhhhhhhhhL..",".Lhhhhhhhhhhhh.",".hhhhhhhhhhhhh.","hhhhhhhhhhhhhhh","bbbbbbbbbbbbbbb"), new Part(6,11,"LhhhhhhhhhhhhhhhhhhL",".HHHHHHHHHHHHHHHHHH.") }, // bowler
            new[] { new Part(10,3,"LLLLLLLLLLLL","Lhhhhhhhhhhh","hhhhhhhhhhhh","hhhhhhhhhhhh","hhhhhhhhhhhh","hhhhhhhhhhhh","bbbbbbbbbbbb","hhhhhhhhhhhh"), new Part(6,11,"LhhhhhhhhhhhhhhhhhhL",".HHHHHHHHHHHHHHHHHH.") }, // top hat
            new[] { new Part(11,3,"...LLLL...","..LhhhhL..",".LhhhhhhL.",".hhhhhhhh.","hhhhhhhhhh","bybybybyby"), new Part(0,9,"......LLLLLLLLLLLLLLLLLLLL......","..LLhhhhhhhhhhhhhhhhhhhhhhhhL...","LLhhhhhhhhhhhhhhhhhhhhhhhhhhhhLL","HHHHHHHHHHHHHHHHHHHHHHHHHHHHHHHH",".bybybybybybybybybybybybybybyby.") }, // sombrero
            new[] { new Part(5,9,"....LLLLLLLLLLLLLL....","..LhhhhhhhhhhhhhhhhL..",".hhhwhhhhhwhhhhhwhhhh.","hhhhhhhhhhhhhhhhhhhhhh","HHHHHHHHHHHHHHHHHHHHHH"), new Part(26,12,"hh..","hHh.",".hhh","..hH") }, // bandana — tied at the side
            new[] { new Part(4,20,"LLLLLLLLLLLLLLLLLLLLLLLL","hhhhhhhhhhhhhhhhhhhhhhhh","hhhwhhhhhwhhhhhwhhhhhwhh","hhhhhhhhhhhhhhhhhhhhhhhh",".hhhhhhhhhhhhhhhhhhhhhh.","..HhhhhhhhhhhhhhhhhhhH..","....HhhhhhhhhhhhhhhH....","......HHhhhhhhhhHH......") }, // outlaw mask
            new[] { new Part(13,3,".LL.","LhhL"), new Part(7,5,"...LLLLLLLLLL...","..LhhhhhhhhhhhL.",".hhhhhhhhhhhhhhh","hhhhhhhhhhhhhhhh","hhhhhhhhhhhhhhhh","HhHhHhHhHhHhHhHh","hHhHhHhHhHhHhHhH","HhHhHhHhHhHhHhHh") }, // beanie
            new[] { new Part(4,12,"bbbbbbbbbbbbbbbbbbbbbbbb","bbbrbbbbybbbbbbrbbbbybbb"), new Part(21,2,"....L","...Lh","..Lhh","..hhH",".Lhh.",".hhH.","Lhh..","hhH..","hH...","hh...","k....") }, // feather
            new[] { new Part(6,7,"....nnnnnnnnnnnn....","..nnnnnnnnnnnnnnnn..",".nnwwnnnnnnnnnnnnnn.","nnwnnnnnnnnnnnnnnnnn","nnnnnnnnnnnnnnnnnnnn","NNNNNNNNNNNNNNNNNNNN"), new Part(13,4,"kk","nn","nn") }, // pot helmet
            new[] { new Part(10,3,"....GGGG....","...GggggG...","..GgyggggG..",".GggggggggG.",".GgygggggggG","GgggggggggG.","GgyggggggggG","GgggggggggggG"), new Part(8,11,"nnnnnnnnnnnnnnnn","NnnwnnnnnnnnnnnN","NNNNNNNNNNNNNNNN") }, // bullet cap
            new[] { new Part(6,11,"...hhhhhhhhhhhhhhh..","..hhhhhhhhhhhhhhhhh.","..HHHHHHHHHHHHHHHHH."), new Part(24,12,"hh",".hh","..h") }, // headband
            new[] { new Part(9,4,"....hhhhhh....","..hhhhhhhhhh..",".hhhhhyyhhhhh.",".hhhhyhhyhhhh.",".hhhhhhhhhhhh.",".HHHHHHHHHHHH.","gggggggggggggg"), new Part(5,11,"LhhhhhhhhhhhhhhhhhhL",".HHHHHHHHHHHHHHHHHH.") }, // cavalry kepi
            new[] { new Part(9,6,"....yyyyyy....","..yyyyyyyyyy..",".yyyyyyyyyyyy.",".rrrrrrrrrrrr."), new Part(4,10,"..yyyyyyyyyyyyyyyyyy..","yyyyyyyyyyyyyyyyyyyyyy",".GGGGGGGGGGGGGGGGGGGG.") }, // straw hat
            new[] { new Part(9,5,"g...g..g...g","gg.ggggggg.g","gggrgggggrgg","gggggggggggg","GGGGGGGGGGGG") }, // crown
        };

        /// <summary>
        /// FaceDesign.Label reads these names while Count(4) uses HatColorHex.Length, so this array
        /// and the hex array below must keep the same length and order, 14 each.
        /// </summary>
        public static readonly string[] HatColorNames = { "BROWN","BLACK","TAN","WHITE","RED","BLUE","GREEN","PURPLE","GREY","PINK","OLIVE","TEAL","ORANGE","CREAM" };
        /// <summary>
        /// One #rrggbb string per name above, with HatColor indexing both: HatColor 4 is labelled
        /// RED and pairs with "#b8322a".
        /// </summary>
        public static readonly string[] HatColorHex = { "#7a4a25","#2b2626","#c9a66b","#e8e2d4","#b8322a","#2f5aa8","#3f7a3a","#6d3a9a","#7d7d84","#d86aa8","#6b6b2e","#2d7f7a","#d9762b","#efe3c2" };

        /// <summary>
        /// Paired by index with HairColorHex below, 10 each. FaceDesign.HairColor selects one, and
        /// Set wraps it, so a value of 10 becomes 0, BROWN.
        /// </summary>
        public static readonly string[] HairColorNames = { "BROWN","BLACK","GINGER","BLONDE","GREY","WHITE","AUBURN","SILVER BLUE","PINK","GREEN" };
        /// <summary>
        /// Count(5) reads this length, so it sets how many hair colours can be chosen, and Random
        /// picks among all ten.
        /// </summary>
        public static readonly string[] HairColorHex = { "#5a3418","#222020","#c2601c","#e2c25a","#9a9a9a","#eeeeee","#8a2d1a","#8fa6c8","#e07ab0","#3f8a3a" };

        /// <summary>One drawing instruction: anchor + rows (top-down, at most W long, '.'=skip).</summary>
        public struct Part
        {
            /// <summary>
            /// By the layout of the tables, X is the column where each row starts and Y is the row
            /// of the first string, with later strings one row lower. For example,
            /// Part(10,16,"kk","kk","kk") covers columns 10-11 and rows 16-18.
            /// </summary>
            public readonly int X, Y;
            /// <summary>
            /// Each string is one pixel row, in which letters are colour keys and '.' skips the
            /// pixel. Rows need not share a length: the first muttonchops Part grows from 2 to 18
            /// characters.
            /// </summary>
            public readonly string[] Rows;
            /// <summary>
            /// params lets each table entry list its rows inline after the anchor, as in new
            /// Part(12,23,"kkkkkk"), a single-row part.
            /// </summary>
            public Part(int x, int y, params string[] rows) { X = x; Y = y; Rows = rows; }
        }
    }
}
