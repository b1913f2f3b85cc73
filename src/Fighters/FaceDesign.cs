/*
 * Holds one face as six indices into the FaceParts tables plus an x/y offset for the four movable
 * parts, and converts it to and from a comma-separated string. Index-based accessors let a part
 * number 0..5 drive picking, wrapping and labelling, while SetOffset clamps offsets to per-part
 * limits. TryDecode routes every value through Set and SetOffset, so a decoded design is always in
 * range.
 */
using UnityEngine;

namespace GungeonRounds.Fighters
{
    /// <summary>A face built from named parts: which eyes/mouth/hair/hat, which hat colour, which
    /// hair colour, plus an x/y shift for each movable part. Encoded as one short string for
    /// the save file and the network; hair and hat index 0 means "none".</summary>
    public struct FaceDesign
    {
        public int Eyes, Mouth, Hair, Hat, HatColor, HairColor;
        public int EyesX, EyesY, MouthX, MouthY, HairX, HairY, HatX, HatY;   // pixel offsets

        /// <summary>Eyes, mouth, hair and hat — the four parts with an offset.</summary>
        public const int Movable = 4;
        /// <summary>
        /// Part numbers 0..5 follow PartNames' order in Get, Set, Count and Label. Any number
        /// outside 0..4, negative ones included, falls to HairColor.
        /// </summary>
        public const int Parts = Movable + 2;

        /// <summary>Offset limits per movable part (eyes, mouth, hair, hat).</summary>
        private static readonly int[] MinX = { -4, -4, -3, -3 }, MaxX = { 4, 4, 3, 3 };
        /// <summary>
        /// Indexed by movable part, so the hat's y may reach 5 while the eyes' y stops at 3.
        /// </summary>
        private static readonly int[] MinY = { -4, -3, -3, -3 }, MaxY = { 3, 4, 3, 5 };

        public static readonly string[] PartNames = { "EYES", "MOUTH", "WHISKERS", "HAT", "HAT COLOUR", "WHISKER COLOUR" };
        public int Get(int part) => part switch { 0 => Eyes, 1 => Mouth, 2 => Hair, 3 => Hat, 4 => HatColor, _ => HairColor };
        public static int Count(int part) => part switch { 0 => FaceParts.Eyes.Length, 1 => FaceParts.Mouths.Length, 2 => FaceParts.Hair.Length, 3 => FaceParts.Hats.Length, 4 => FaceParts.HatColorHex.Length, _ => FaceParts.HairColorHex.Length };
        /// <summary>
        /// Wraps instead of clamping, so stepping past either end cycles: Set(0, -1) with 19 eye
        /// kinds gives ((-1 % 19) + 19) % 19 = 18.
        /// </summary>
        public void Set(int part, int v) { int n = Count(part); v = ((v % n) + n) % n; switch (part) { case 0: Eyes = v; break; case 1: Mouth = v; break; case 2: Hair = v; break; case 3: Hat = v; break; case 4: HatColor = v; break; default: HairColor = v; break; } }
        public string Label(int part) => part switch { 0 => FaceParts.EyesNames[Eyes], 1 => FaceParts.MouthsNames[Mouth], 2 => FaceParts.HairNames[Hair], 3 => FaceParts.HatsNames[Hat], 4 => FaceParts.HatColorNames[HatColor], _ => FaceParts.HairColorNames[HairColor] };

        /// <summary>The part's offset, pixels from its design position. <paramref name="part"/> is 0..3.</summary>
        public void GetOffset(int part, out int x, out int y)
        {
            switch (part) { case 0: x = EyesX; y = EyesY; break; case 1: x = MouthX; y = MouthY; break; case 2: x = HairX; y = HairY; break; default: x = HatX; y = HatY; break; }
        }

        /// <summary>Sets a part's offset, clamped to its range; returns true when it changed.</summary>
        public bool SetOffset(int part, int x, int y)
        {
            if (part < 0 || part >= Movable) return false;
            // Clamping happens before the comparison, so pushing an offset already at its limit
            // reports no change: with EyesX at 4, SetOffset(0, 5, EyesY) returns false.
            x = Mathf.Clamp(x, MinX[part], MaxX[part]);
            y = Mathf.Clamp(y, MinY[part], MaxY[part]);
            GetOffset(part, out int ox, out int oy);
            if (ox == x && oy == y) return false;
            switch (part) { case 0: EyesX = x; EyesY = y; break; case 1: MouthX = x; MouthY = y; break; case 2: HairX = x; HairY = y; break; default: HatX = x; HatY = y; break; }
            return true;
        }

        /// <summary>
        /// Fourteen comma-separated values follow "F2:", in the order TryDecode reads them: the six
        /// indices, then x,y for eyes, mouth, hair and hat.
        /// </summary>
        public string Encode() => "F2:" + Eyes + "," + Mouth + "," + Hair + "," + Hat + "," + HatColor + "," + HairColor
            + "," + EyesX + "," + EyesY + "," + MouthX + "," + MouthY + "," + HairX + "," + HairY + "," + HatX + "," + HatY;

        // F1: with six fields is a design saved before movable parts existed — it decodes with every
        // offset at zero.
        public static bool TryDecode(string look, out FaceDesign d)
        {
            d = default;
            if (string.IsNullOrEmpty(look) || (!look.StartsWith("F1:") && !look.StartsWith("F2:"))) return false;
            var bits = look.Substring(3).Split(',');
            if (bits.Length < 6) return false;
            var v = new int[bits.Length];
            // One unparsable field rejects the whole string, and fields beyond the fourteenth are
            // parsed but then ignored.
            for (int i = 0; i < bits.Length; i++) if (!int.TryParse(bits[i], out v[i])) return false;
            for (int i = 0; i < 6; i++) d.Set(i, v[i]);
            // An F2 string with only 6 to 13 fields keeps every offset at zero, just as an F1
            // string does.
            if (look.StartsWith("F2:") && bits.Length >= 14)
                for (int p = 0; p < Movable; p++) d.SetOffset(p, v[6 + 2 * p], v[7 + 2 * p]);
            return true;
        }

        /// <summary>A random design, deterministic in its seed. Hair shows half the time;
        /// hats are usually on.</summary>
        public static FaceDesign Random(int seed)
        {
            // Fixed arithmetic on the seed makes one seed always yield the same face. Hair and hat
            // draw from 1..Count-1 when chosen, so a chosen one is never index 0, NONE.
            var rng = new System.Random(seed * 7919 + 17);
            return new FaceDesign
            {
                Eyes = rng.Next(Count(0)),
                Mouth = rng.Next(Count(1)),
                Hair = rng.Next(100) >= 50 ? 1 + rng.Next(Count(2) - 1) : 0,
                Hat = rng.Next(100) >= 25 ? 1 + rng.Next(Count(3) - 1) : 0,
                HatColor = rng.Next(Count(4)),
                HairColor = rng.Next(Count(5)),
            };
        }

        /// <summary>A decoded design for drawing, falling back to a random one for garbage.</summary>
        public static FaceDesign Resolve(string look, int face) => TryDecode(look, out var d) ? d : Random(face);
    }
}
