/*
 * Tests BotBrain.Think and BotBrain.Shop against real fighters in a solo round. Face places the
 * bot and the player on one row at a given distance. Each test then builds a brain from a BotsRow
 * and inspects the command it writes into bot.Cmd. The row zeroes aim error and quick reloads and
 * makes strafe changes rare, so each command depends mainly on the knob under test.
 */
using System.Linq;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // The bot's mind, on real bodies in a solo round.
    [Collection("Game")]
    public class UnitBotBrainTests
    {
        /// <summary>
        /// Defaults give instant reaction, no rolls, a 6-tile preferred range and two buys per
        /// shop. Each test overrides one of these.
        /// </summary>
        static BotsRow Row(float reaction = 0f, float roll = 0f, string style = "best", int buys = 2) => new BotsRow
        {
            Id = "test", AimErrorDeg = 0f, ReactionS = reaction, RollOnThreatChance = roll, PreferredRange = 6f,
            StrafeChangeS = 100f, TargetFighterBias = 1f, ShopStyle = style, QuickReloadChance = 0f, BuysPerShop = buys,
        };

        /// <summary>The bot and the player in one room, d tiles apart along x; the frames' own brain never rolls.</summary>
        static Fighter Face(float d)
        {
            UnitSolo.Round();
            var bot = UnitSolo.Bot;
            // Swapping in a roll-free brain keeps the bot's per-frame thinking from rolling it out
            // of position before the test's own brain runs.
            bot.Brain = new BotBrain(bot, Row());
            Respawn.Place(bot, new Vector2(52f, 11f));
            Respawn.Place(UnitSolo.Me, new Vector2(52f + d, 11f));
            // Clears any command already issued, so the assertions see only the test brain's
            // output.
            bot.Cmd = default;
            return bot;
        }

        [Fact]
        public void UnitBotWithARivalInViewAimsAndFiresAfterItsReaction()
        {
            var bot = Face(5f);
            // A 0.5 s reaction: the first Think only notices the rival. After 40 frames the second
            // Think must both fire and aim within 0.1 tiles of the rival's centre.
            var brain = new BotBrain(bot, Row(reaction: 0.5f));
            brain.Think(1f / 60f);
            Assert.False(bot.Cmd.Fire);                    // just noticed
            Game.Frames(40);
            brain.Think(1f / 60f);
            Assert.True(bot.Cmd.Fire);
            Assert.True((bot.Cmd.Aim - UnitSolo.Me.Center).magnitude < 0.1f, "aimed at " + bot.Cmd.Aim + ", rival at " + UnitSolo.Me.Center);
        }

        [Fact]
        public void UnitBotUnderThreatRollsAcrossTheBullet()
        {
            var bot = Face(10f);
            var go = new GameObject("test bullet");
            // The bullet starts 2.5 tiles above the bot and falls at 8 per second, straight toward
            // it.
            go.transform.position = bot.Center + new Vector2(0f, 2.5f);
            var rb = go.AddComponent<SpeculativeRigidbody>();
            var p = go.AddComponent<Projectile>();
            p.ManualControl = true;
            p.baseData.damage = 0f;
            p.Owner = UnitSolo.Me.Pc;
            rb.Velocity = new Vector2(0f, -8f);
            try
            {
                Game.Frames(1);                             // the bullet starts and is listed
                Assert.Contains(p, StaticReferenceManager.AllProjectiles);
                bot.Cmd = default;
                // A roll chance of 1 makes the roll certain when the threat is seen.
                new BotBrain(bot, Row(roll: 1f)).Think(1f / 60f);
                Assert.True(bot.Cmd.Roll);
                // A dot product near 0 means the roll runs perpendicular to the bullet's path,
                // which is sideways out of its line.
                Assert.True(Mathf.Abs(Vector2.Dot(bot.Cmd.RollDir, rb.Velocity.normalized)) < 0.01f, "rolls along the bullet: " + bot.Cmd.RollDir);
            }
            finally { Object.DestroyImmediate(go); }
        }

        [Fact]
        public void UnitBotTooCloseBacksOffToItsPreferredRange()
        {
            var bot = Face(2f);
            // At 2 tiles the bot is inside its 6-tile preferred range. A dot below -0.5 means it
            // moves within 60 degrees of straight away from the rival.
            new BotBrain(bot, Row()).Think(1f / 60f);
            Vector2 toRival = (UnitSolo.Me.Center - bot.Center).normalized;
            Assert.True(Vector2.Dot(bot.Cmd.Move.normalized, toRival) < -0.5f, "move " + bot.Cmd.Move + " toward the rival at 2 tiles");
        }

        [Fact]
        public void UnitBotWithARivalBehindAWallWalksAroundIt()
        {
            var bot = Face(10f);
            bot.Keys = 0;                                   // no walk for a chest
            // Two rooms one above the other: the wall between them (y 17-24) is open only at x 55-57.
            Respawn.Place(bot, new Vector2(49.5f, 15.5f));
            Respawn.Place(UnitSolo.Me, new Vector2(49.5f, 26.5f));
            // Only a path through the gap at x 55-57 crosses y 17.5 within 80 frames.
            Assert.True(Game.Until(() => bot.Center.y > 17.5f, 80), "stuck at " + bot.Center);   // a straight walk and sidestep takes 90+ frames, if ever
        }

        [Theory]
        [InlineData(200, 55, "mirror_chamber,big_iron")]   // stops at BuysPerShop though 40 more is affordable
        [InlineData(50, 10, "drill_bit")]                  // the priciest it can pay for, then nothing it can
        public void UnitBotShopsPriciestFirstWithinMoneyAndBuysPerShop(int money, int left, string bought)
        {
            UnitSolo.Shop();
            var bot = UnitSolo.Bot;
            bot.Brain = new BotBrain(bot, Row(style: "best", buys: 2));
            bot.Cards.Clear();
            // No free cards, so every pick is paid for in money.
            bot.FreeCards = 0;
            bot.Money = money;
            var o = new ShopOffer();
            string[] cards = { "big_bore", "big_iron", "mirror_chamber", "drill_bit", "rifled_barrel" };   // 25 60 85 40 25
            for (int i = 0; i < cards.Length; i++) o.Cards[i] = cards[i];
            for (int i = 0; i < o.Guns.Length; i++) o.Guns[i] = -1;
            ShopLogic.Offers[bot.Slot] = o;

            BotBrain.Shop(bot);

            Assert.Equal(left, bot.Money);
            Assert.Equal(bought.Split(',').OrderBy(x => x), bot.Cards.Where(kv => kv.Value > 0).Select(kv => kv.Key).OrderBy(x => x));
        }
    }
}
