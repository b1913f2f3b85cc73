/*
 * Exposes each data table as a static array of its own row type, shared by every caller without an
 * instance.
 */
namespace GungeonRounds.Data
{
    public static partial class Sheets
    {
        /// <summary>
        /// Readonly fixes only which array a field refers to; the array's elements can still be
        /// replaced by any code holding it.
        /// </summary>
        public static readonly ChambersRow[] Chambers;
        public static readonly EnemiesRow[] Enemies;
        public static readonly BossesRow[] Bosses;
        public static readonly CardsRow[] Cards;
        public static readonly RaritiesRow[] Rarities;
        public static readonly GunsRow[] Guns;
        public static readonly GunTiersRow[] GunTiers;
        public static readonly WavesRow[] Waves;
        public static readonly CrumbleRow[] Crumble;
        public static readonly BotsRow[] Bots;
        public static readonly SystemsRow[] Systems;
        public static readonly HooksRow[] Hooks;
        public static readonly UiRow[] Ui;
        public static readonly NetMessagesRow[] NetMessages;
        public static readonly RelicsRow[] Relics;
        public static readonly SynergiesRow[] Synergies;
        /// <summary>
        /// A field with no initializer stays null unless the class's static constructor assigns it.
        /// </summary>
        public static readonly AscensionsRow[] Ascensions;
    }
}
