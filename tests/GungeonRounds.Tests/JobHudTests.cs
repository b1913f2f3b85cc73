using System.Linq;
using GungeonRounds.Match;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>The HUD in a match.</summary>
    [Collection("Game")]
    public class JobHudTests
    {
        static int Differ(UnityEngine.Color32[] a, UnityEngine.Color32[] b) =>
            Enumerable.Range(0, a.Length).Count(i => a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b);

        /// <summary>In a round the Hud draws over the screen (timer, scores, bars), and the pause input lets the round's slow motion go and draws the paused volume board.</summary>
        [Fact]
        public void Hud_DrawsInARound_AndPauseOpensThePauseBoard()
        {
            Game.ToTitle();
            Play.StartSolo();
            Play.ToFight();
            var hud = Plugin.Root.GetComponent<UI.Hud>();
            hud.enabled = false;
            Game.Frames(1);
            var bare = Game.Screen;
            hud.enabled = true;
            Game.Frames(1);
            Assert.True(Differ(bare, Game.Screen) > 5000, "the Hud drew (almost) nothing");

            Assert.True(GameSpeed.Current < 1f);
            BraveInput.GetInstanceForPlayer(0).ActiveActions.PauseAction.Tap();
            Game.Frames(2);
            Assert.Equal(1f, GameSpeed.Current);                        // the round's slow motion is let go
            hud.enabled = false;
            Game.Frames(1);
            bare = Game.Screen;
            hud.enabled = true;
            Game.Frames(1);
            Assert.True(Differ(bare, Game.Screen) > 5000, "no pause board over the paused round");
            Game.ToTitle();
        }
    }
}
