/*
 * Holds one ascension entry as public fields with no behaviour. Any field left unset keeps its C#
 * default: zero for numbers, and null for strings and the Needs array.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class AscensionsRow
    {
        public string Id;
        public string Name;
        public string Description;
        public string[] Needs;
        public string Look;
        public string ColorHex;

        /// <summary>
        /// The effect values mix floats and ints. An int such as Chain or SingularityEvery is 0
        /// when it is not set.
        /// </summary>
        public float Damage;
        public int ExtraProjectiles;
        public float StatusMult;
        public int Chain;
        public float CritMultAdd;
        public float BouncesAdd;
        public float Regen;
        public float Armor;
        public float FireRate;
        public float RollDamage;
        public int SingularityEvery;

        public string Verified;
    }
}
