using GungeonRounds.Fighters;
using GungeonRounds.Match;
using UnityEngine;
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

        /// <summary>A harmless beam of the fighter's, from a point along a direction, that grows to the range.</summary>
        public static GameObject Beam(Fighter f, Vector2 from, Vector2 dir, float range)
        {
            var go = new GameObject("test beam");
            var p = go.AddComponent<Projectile>();
            p.ManualControl = true;
            p.baseData.damage = 0f;
            p.baseData.range = range;
            p.Owner = f.Pc;
            var bb = go.AddComponent<BasicBeamController>();
            bb.Owner = f.Pc;
            bb.Origin = from;
            bb.Direction = dir;
            return go;
        }

        public static Fighter Me => MatchState.Local;
        public static Fighter Bot => MatchState.Fighters.Find(f => f.Kind == FighterKind.Bot);
    }
}
