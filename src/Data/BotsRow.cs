/*
 * Holds one bot profile's tuning values as public fields. The empty public constructor leaves
 * every number at zero and every string null until they are assigned.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class BotsRow
    {
        public string Id;
        public string Name;

        /// <summary>
        /// No range checks are done here, so values named as degrees, seconds or chances are kept
        /// exactly as assigned.
        /// </summary>
        public float AimErrorDeg;
        public float ReactionS;
        public float RollOnThreatChance;
        public float PreferredRange;
        public float StrafeChangeS;
        public float TargetFighterBias;
        public string ShopStyle;
        public float QuickReloadChance;
        public int BuysPerShop;

        public string Verified;

        public BotsRow() { }
    }
}
