using System.Collections.Generic;
using System.Linq;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using Xunit;

namespace GungeonRounds.Tests
{
    // The readers of the sheets find their row and fall back where the code says.
    public class UnitSheetsTests
    {
        [Theory]
        [InlineData(30f, "build")]     // a row's FromS belongs to it, not to the row before
        [InlineData(500f, "swarm")]    // past every range: the last row
        public void UnitWaveAtFindsTheRowForTheClock(float clock, string id)
        {
            Assert.Equal(id, Waves.WaveAt(clock).Id);
        }

        [Theory]
        [InlineData(90f, 25f)]     // between edge (100%, 15 s) and outer (80%, 35 s)
        [InlineData(150f, 15f)]    // above the first row: its time
        [InlineData(-10f, 115f)]   // below every row: the last row's time
        public void UnitCrumbleTimeForPctBlendsItsRows(float pct, float at)
        {
            Assert.Equal(at, Crumble.TimeForPct(pct), 3);
        }

        [Theory]
        [InlineData("no_such_relic", false)] // unknown id: the fallback
        [InlineData("aegis_bubble", true)]   // Value2 at zero: the fallback
        public void UnitRelicValuesFallBack(string id, bool second)
        {
            Assert.Equal(9f, second ? Relics.Value2(id, 9f) : Relics.Value(id, 9f));
        }
    }

    // The readers that go through the match's state.
    [Collection("Game")]
    public class UnitSheetsStateTests
    {
        [Fact]
        public void UnitBotProfileOfAnUnknownGritIsTheFirstRow()
        {
            var keep = MatchState.Settings;
            try
            {
                MatchState.Settings = new MatchSettings { BotDifficulty = "no_such_grit" };
                Assert.Equal(Sheets.Bots[0].Id, FighterManager.BotProfile().Id);
            }
            finally { MatchState.Settings = keep; }
        }

        [Fact]
        public void UnitShopHandFollowsRarityWeightsAndMinStage()
        {
            const int stage = 4, hands = 3000;
            int keep = MatchState.Stage;
            try
            {
                MatchState.Stage = stage;
                var f = new Fighter();
                var first = new Dictionary<string, int>();
                var seen = new HashSet<string>();
                for (int n = 0; n < hands; n++)
                {
                    var o = new ShopOffer();
                    ShopLogic.FillCards(f, o);
                    foreach (var id in o.Cards) seen.Add(CardEffects.Card(id).Rarity);
                    string r = CardEffects.Card(o.Cards[0]).Rarity;
                    first[r] = first.TryGetValue(r, out int k) ? k + 1 : 1;
                }
                // A rarity shows from its MinStage on: epic (4) does, legendary (6) never does.
                foreach (var r in Sheets.Rarities)
                    Assert.True(seen.Contains(r.Id) == (stage >= r.MinStage), r.Id + (seen.Contains(r.Id) ? " shown" : " not shown") + " at stage " + stage);
                // The first card's rarity follows the band's weight times the cards of that rarity.
                var weight = Sheets.Rarities.Where(r => stage >= r.MinStage).ToDictionary(r => r.Id,
                    r => GunShop.BandWeight(r.WeightEarly, r.WeightMid, r.WeightLate, stage) * Sheets.Cards.Count(c => c.Rarity == r.Id));
                float sum = weight.Values.Sum();
                foreach (var kv in weight)
                {
                    float got = (first.TryGetValue(kv.Key, out int k) ? k : 0) / (float)hands;
                    Assert.True(System.Math.Abs(got - kv.Value / sum) < 0.04f, kv.Key + ": " + got + " of first cards, weights say " + kv.Value / sum);
                }
            }
            finally { MatchState.Stage = keep; }
        }
    }
}
