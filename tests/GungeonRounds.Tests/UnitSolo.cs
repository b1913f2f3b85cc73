using GungeonRounds.Fighters;
using GungeonRounds.Match;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>A solo match of the player and one bot, started fresh for the unit tests that need bodies.</summary>
    static class UnitSolo
    {
        /// <summary>From a clean title: a new solo match, run until its first round is under way.</summary>
        public static void Round()
        {
            Game.ToTitle();
            MatchDirector.Instance.StartMatch(new MatchSettings { Bots = 1, BotDifficulty = "hard" });
            Assert.True(Game.Until(() => MatchState.Phase == Phase.Round, 1200), "no round: " + MatchState.Phase);
        }

        /// <summary>A round, then the shop as the host opens it after the round ends.</summary>
        public static void Shop()
        {
            Round();
            MatchDirector.Instance.ApplyRoundEnd(-1);
            MatchDirector.Instance.ApplyShopOpen();
            Assert.Equal(Phase.Shop, MatchState.Phase);
        }

        public static Fighter Me => MatchState.Local;
        public static Fighter Bot => MatchState.Fighters.Find(f => f.Kind == FighterKind.Bot);
    }
}
