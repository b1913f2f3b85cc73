using System.Linq;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    // The rules of the relics that a round rests on.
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
    }
}
