using GungeonRounds.Shop;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>The shop's tab: the slot a card was tabbed from stops reading ON THE TAB once the tab is bought or wiped, or its row is rerolled.</summary>
    [Collection("Game")]
    public class UnitShopTests
    {
        [Theory]
        [InlineData(ShopAct.BuyTab)]
        [InlineData(ShopAct.TrashTab)]
        [InlineData(ShopAct.RerollCards)]
        public void UnitTabbedSlotIsClearedWhenTheTabIsBoughtOrWiped(ShopAct act)
        {
            UnitSolo.Shop();
            var me = UnitSolo.Me;
            me.Money = 500;
            var o = ShopLogic.Offers[me.Slot];
            o.Cards[0] = "big_bore";
            ShopLogic.Act(me, ShopAct.Tab, 0);
            Assert.Equal(0, o.Tabbed);
            if (act == ShopAct.RerollCards)
            {
                // the other row's reroll leaves the stamp
                ShopLogic.Act(me, ShopAct.RerollGuns);
                Assert.Equal(0, o.Tabbed);
            }
            ShopLogic.Act(me, act);
            Assert.Equal(act == ShopAct.RerollCards ? "big_bore" : null, me.TabCard);
            Assert.Equal(-1, o.Tabbed);
        }
    }
}
