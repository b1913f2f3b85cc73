using System.Linq;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>A solo match from PLAY VS AI through rounds, shop, boss, match end and the endless loop.</summary>
    [Collection("Game")]
    public class JobMatchTests
    {
        /// <summary>PLAY VS AI builds stage 1 from a chamber; four fighters with bodies count down.</summary>
        [Fact]
        public void SoloMatch_PlayVsAi_BuildsStageAndCountsDown()
        {
            Game.ToTitle();
            Play.StartSolo();
            Assert.Equal(1, MatchState.Stage);
            Assert.Equal(4, MatchState.Fighters.Count);                 // you and the default three bots
            Assert.All(MatchState.Fighters, f => Assert.True(f.HasBody));
            Assert.Equal(FighterKind.Local, Play.Me.Kind);
            Assert.False(GameManager.Instance.Dungeon == null);
            Play.ToFight();
            Assert.Equal(Phase.Round, MatchState.Phase);
            Game.ToTitle();
        }

        /// <summary>Bots fight (PvP hits land), then the round ends with a winner who scores it.</summary>
        [Fact]
        public void Round_BotsFight_AndTheRoundHasAWinner()
        {
            Game.ToTitle();
            Play.StartSolo();
            Play.ToFight();
            int hits = FighterHealth.PvpHitCount;
            Assert.True(Game.Until(() => FighterHealth.PvpHitCount > hits, 3600), "no PvP hit in a minute of round");
            Game.DevTools = true;
            Game.Key(KeyCode.F9);                                        // the dev tools' end-the-round key
            Assert.Equal(Phase.RoundEnd, MatchState.Phase);
            var winner = MatchState.BySlot(MatchState.LastRoundWinner);
            Assert.NotNull(winner);
            Assert.True(winner.RoundWins >= 1);
            Game.ToTitle();
        }

        /// <summary>A player holding a key at a chest presses interact; the chest opens through the mod's key check.</summary>
        [Fact]
        public void Chest_InteractWithAKey_OpensIt()
        {
            Game.ToTitle();
            Play.StartSolo();
            Play.ToFight();
            Assert.True(Game.Until(() => Chests.OpenChestPositions().Count > 0, 120), "no chest placed");
            var me = Play.Me;
            int keys = me.Keys, opened = me.ChestsOpened;
            me.Pc.WarpToPoint(Chests.OpenChestPositions()[0]);
            BraveInput.GetInstanceForPlayer(0).ActiveActions.InteractAction.Tap();
            Game.Frames(2);
            Assert.Equal(opened + 1, me.ChestsOpened);
            Assert.Equal(keys - 1, me.Keys);
            Game.ToTitle();
        }

        /// <summary>The shop opens with offers; a bought card costs money and joins the fighter; bots shop.</summary>
        [Fact]
        public void Shop_BuyCard_SpendsMoneyAndBotsShop()
        {
            Game.ToTitle();
            Play.StartSolo();
            Play.ToFight();
            Game.DevTools = true;
            Game.Key(KeyCode.F9);
            Play.Reach(Phase.Shop, 600);
            var me = Play.Me;
            var offer = ShopLogic.Offers[me.Slot];
            int i = System.Array.FindIndex(offer.Cards, id => id != null && PowerCurve.PriceFor(me, CardEffects.Card(id)) <= me.Money);
            Assert.True(i >= 0, "nothing affordable on offer");
            string card = offer.Cards[i];
            int price = PowerCurve.PriceFor(me, CardEffects.Card(card)), money = me.Money;
            ShopLogic.Act(me, ShopAct.BuyCard, i);
            Assert.Equal(money - price, me.Money);
            Assert.Equal(1, me.CardCount(card));
            Assert.Contains(MatchState.Fighters, f => f.Kind == FighterKind.Bot && f.Spent > 0);
            ShopLogic.Act(me, ShopAct.Ready);
            Play.Reach(Phase.Countdown, 600);                            // every fighter ready: on to stage 2
            Assert.Equal(2, MatchState.Stage);
            Game.ToTitle();
        }

        /// <summary>PANDORA'S BOX adds the item database's guns to the shop's pool; BALANCED plays the sheet's alone.</summary>
        [Fact]
        public void Shop_PandorasBox_PoolHoldsMoreThanTheSheet()
        {
            Game.ToTitle();
            MatchState.Settings.Pandora = true;
            Play.StartSolo();
            Assert.True(GunPool.InPlay.Count > Sheets.Guns.Length, GunPool.InPlay.Count + " guns in Pandora's pool");
            MatchState.Settings.Pandora = false;
            Assert.Equal(Sheets.Guns.Length, GunPool.InPlay.Count);
            Game.ToTitle();
        }

        /// <summary>
        /// Stage 3 is a boss stage whose boss is found and whose fall is a cleared boss result;
        /// after the last chamber's boss the match ends with awards; the vote for the lobby goes
        /// back to the title.
        /// </summary>
        [Fact]
        public void BossStageAndMatchEnd_AwardsThenVoteForLobby()
        {
            Game.ToTitle();
            Play.StartSolo();
            Play.ToFight();
            Play.SkipToBossRound();
            Play.ThroughShop();
            Assert.Equal(3, MatchState.Stage);
            Assert.True(MatchState.IsBossStage);
            Assert.Equal(Phase.Boss, MatchState.Phase);
            int mark = Game.Log.Mark;
            MatchState.ChamberIndex = MatchState.SortedChambers.Count - 1;   // as if the run had reached the last chamber
            Assert.True(Game.Until(() => BossStage.Started, 300));
            Vector2 boss = BossStage.Boss.specRigidbody.UnitCenter;
            Play.KillBoss();
            Assert.True(Game.Log.Has("[boss] found", mark));
            Assert.True(MatchState.BossCleared);
            Play.Reach(Phase.MatchEnd, 600);
            Assert.True(MatchState.MatchWinner >= 0);
            Assert.NotEmpty(Awards.Current);
            Assert.True(Victory.On);
            Assert.True(Vector2.Distance(GameManager.Instance.MainCameraController.OverridePosition, boss) < 1f, "the black hole opened away from the boss");
            Assert.True(Game.Until(() => Victory.CinematicDone, 900));
            mark = Game.Log.Mark;
            Victory.Cast(Victory.Choice.Lobby);
            Assert.True(Game.Until(() => !MatchState.Active && Game.OnTitle, 600), "the lobby vote never went back to the title");
            Assert.True(Game.Log.Has("[victory] vote decided: Lobby", mark));
        }

        /// <summary>In endless mode the last chamber's boss leads back to chamber 0 with the loop counter up.</summary>
        [Fact]
        public void Endless_AfterTheLastChamber_LoopsWithHarderEnemies()
        {
            Game.ToTitle();
            MatchState.Settings.Mode = MatchMode.Endless;
            Play.StartSolo();
            Play.ToFight();
            float hp0 = MatchState.EnemyHpMult;
            Play.SkipToBossRound();
            Play.ThroughShop();
            MatchState.ChamberIndex = MatchState.SortedChambers.Count - 1;
            Play.KillBoss();
            Play.ThroughShop();                                          // the boss end opens the shop; then stage 4
            Assert.Equal(4, MatchState.Stage);
            Assert.Equal(0, MatchState.ChamberIndex);
            Assert.Equal(1, MatchState.Loop);
            Assert.True(MatchState.EnemyHpMult > hp0);
            Game.ToTitle();
        }

        /// <summary>A rematch from the match end starts again on the same bodies, each with one shadow.</summary>
        [Fact]
        public void Rematch_StartsAgainWithOneShadowPerBody()
        {
            Game.ToTitle();
            Play.StartSolo();
            MatchState.Phase = Phase.MatchEnd;
            MatchDirector.Instance.Rematch("test");
            Play.Reach(Phase.Countdown, 600);
            Assert.All(MatchState.Fighters, f => Assert.Single(f.Pc.GetComponentsInChildren<SpriteRenderer>().Where(r => r.name == "GR_BlobShadow")));
            Game.ToTitle();
        }
    }
}
