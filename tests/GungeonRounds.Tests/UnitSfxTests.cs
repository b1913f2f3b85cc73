using System.Reflection;
using GungeonRounds.Shop;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // Issue 8: the mod's sound cues reach the game's sound engine.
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
            me.FreeCards = 0;
            ShopLogic.Offers[me.Slot].Cards[0] = "big_bore";
            AkSoundEngine.PostedEvents.Clear();

            Assert.Equal(money > 0, ShopLogic.Apply(me, ShopAct.BuyCard, 0));
            Assert.Contains(expected, AkSoundEngine.PostedEvents);
            Assert.DoesNotContain(money > 0 ? "Play_UI_BuyFail" : "Play_UI_Buy", AkSoundEngine.PostedEvents);
        }

        [Fact]
        public void UnitQuakeLoopIsKeptByTickUntilStopped()
        {
            Game.ToTitle();
            var src = typeof(Sfx).GetField("_quakeSrc", BindingFlags.NonPublic | BindingFlags.Static);
            var gm = GameManager.Instance.gameObject.transform;
            Vector3 keep = gm.position;
            try
            {
                AkSoundEngine.PostedEvents.Clear();
                Sfx.QuakeLoop();
                Assert.Equal(new[] { "Play_ENV_QuakeLoop" }, AkSoundEngine.PostedEvents);

                // The source follows the player (the game manager's object on the title).
                gm.position = new Vector3(7f, 3f, 0f);
                Sfx.Tick();
                Assert.Equal(gm.position, ((GameObject)src.GetValue(null)).transform.position);

                // A level load destroys the source: the loop starts again on a new one.
                Object.DestroyImmediate((GameObject)src.GetValue(null));
                Sfx.Tick();
                Assert.Equal(new[] { "Play_ENV_QuakeLoop", "Play_ENV_QuakeLoop" }, AkSoundEngine.PostedEvents);
                Assert.True((GameObject)src.GetValue(null) != null);

                // Once stopped, Tick leaves it stopped.
                Sfx.QuakeStop();
                AkSoundEngine.PostedEvents.Clear();
                Object.DestroyImmediate((GameObject)src.GetValue(null));
                Sfx.Tick();
                Assert.Empty(AkSoundEngine.PostedEvents);
            }
            finally { Sfx.QuakeStop(); gm.position = keep; }
        }
    }
}
