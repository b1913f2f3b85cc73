/*
 * A paid card purchase must post the buy sound and never the failure sound. A purchase with no
 * money must do the reverse, and Apply's result must match.
 */
using GungeonRounds.Shop;
using Xunit;

namespace GungeonRounds.Tests
{
    // The mod's sound cues reach the game's sound engine.
    [Collection("Game")]
    public class UnitSfxTests
    {
        [Theory]
        [InlineData(100, "Play_UI_Buy")]
        [InlineData(0, "Play_UI_BuyFail")]
        public void UnitShopPurchasePostsItsSound(int money, string expected)
        {
            UnitSolo.Shop();
            var me = UnitSolo.Me;
            me.Money = money;
            // With free cards at zero, a balance of 0 cannot pay for big_bore, and the purchase
            // fails.
            me.FreeCards = 0;
            ShopLogic.Offers[me.Slot].Cards[0] = "big_bore";
            AkSoundEngine.PostedEvents.Clear();

            Assert.Equal(money > 0, ShopLogic.Apply(me, ShopAct.BuyCard, 0));
            Assert.Contains(expected, AkSoundEngine.PostedEvents);
            Assert.DoesNotContain(money > 0 ? "Play_UI_BuyFail" : "Play_UI_Buy", AkSoundEngine.PostedEvents);
        }
    }
}
