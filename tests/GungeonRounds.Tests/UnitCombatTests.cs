using System.Linq;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fx;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // The rules of the relics and clashes that a round rests on.
    [Collection("Game")]
    public class UnitCombatTests
    {
        /// <summary>One blast kills five monsters of a tome holder at once: only the tome's cap of three rise.</summary>
        [Fact]
        public void UnitTomeRaisesNoMoreThanItsCapFromOneBlast()
        {
            UnitSolo.Round();
            var me = UnitSolo.Me;
            me.Relics.Add("necro_tome");
            string guid = Sheets.Enemies[0].Guid;
            for (int i = 0; i < 5; i++)
                Relics2.OnMonsterDied(Waves.SpawnHostGuid(guid, me.Center.ToIntVector2()), me);
            Game.Frames(60);
            Assert.Equal(3, Waves.Live.Values.Count(a => a && Relics2.IsAlly(a)));
            Game.ToTitle();
        }
    
        /// <summary>Two opposing beams meet head-on and stop at the crossing: a bullet past it is out of reach of the cut beam.</summary>
        [Fact]
        public void UnitBeamCutShortByAnotherSparesABulletBeyondTheCut()
        {
            UnitSolo.Round();
            Assert.True(Game.Until(() => Clash.Live, 600));
            var me = UnitSolo.Me; var bot = UnitSolo.Bot;
            var at = me.Center + new Vector2(0f, 14f);
            var mine = UnitSolo.Beam(me, at + Vector2.left * 6f, Vector2.right, 12f);
            var theirs = UnitSolo.Beam(bot, at + Vector2.right * 6f, Vector2.left, 12f);
            var go = new GameObject("test bullet");
            try
            {
                Game.Frames(12);
                Assert.InRange(mine.GetComponent<BeamTag>().ClampLen, 5f, 7f);
                go.transform.position = at + Vector2.right * 3f;
                var p = go.AddComponent<Projectile>();
                p.ManualControl = true;
                p.baseData.damage = 5f;
                p.Direction = Vector2.left;
                p.Owner = bot.Pc;
                BulletFx.OnShot(bot, p);
                int burns = Clash.BeamBurns;
                Game.Frames(2);
                Assert.True(p, "burnt in the cut stretch");
                Assert.Equal(burns, Clash.BeamBurns);
            }
            finally { Object.DestroyImmediate(mine); Object.DestroyImmediate(theirs); Object.DestroyImmediate(go); }
            Game.ToTitle();
        }
    }
}
