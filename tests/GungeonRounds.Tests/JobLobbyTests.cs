using System.IO;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>The title's saloon page, the face maker and the volume panel, through clicks.</summary>
    [Collection("Game")]
    public class JobLobbyTests
    {
        // Button centres on the 1920x1080 title, as LobbyScreen lays them out (see a `shot` of it).
        const float EndlessX = 1728, ModeY = 408, BotsPlusX = 1785, BotsY = 615;
        const float DesperadoX = 1760, GritY = 715, PandoraX = 1725, GunsY = 813;
        const float FaceMakerX = 290, FaceMakerY = 588;

        /// <summary>The house-rule buttons and the colour pick change the match settings.</summary>
        [Fact]
        public void TitleAndLobby_HouseRuleClicks_ChangeTheSettings()
        {
            Game.ToTitle();
            int color = Plugin.PlayerColor.Value;
            Game.Click(EndlessX, ModeY);
            Game.Click(BotsPlusX, BotsY);
            Game.Click(DesperadoX, GritY);
            Game.Click(PandoraX, GunsY);
            Game.Click(835, 845);   // the fourth colour of the palette row
            var set = MatchState.Settings;
            Assert.Equal(MatchMode.Endless, set.Mode);
            Assert.Equal(4, set.Bots);
            Assert.Equal("hard", set.BotDifficulty);
            Assert.True(set.Pandora);
            Assert.Equal(3, Plugin.PlayerColor.Value);
            Plugin.PlayerColor.Value = color;
        }

        /// <summary>RANDOMISE, COPY, select and DELETE in the face maker change faces.txt.</summary>
        [Fact]
        public void FaceMaker_RandomiseCopyDelete_SaveFacesFile()
        {
            Game.ToTitle();
            string file = Path.Combine(Plugin.LocalDir, "faces.txt");
            Game.Click(FaceMakerX, FaceMakerY);
            Assert.True(UI.FaceMaker.Open);
            int n0 = FaceBook.Slots.Count;
            string before = File.ReadAllText(file);
            Game.Click(481, 718);                    // RANDOMISE
            Assert.NotEqual(before, File.ReadAllText(file));
            Game.Click(1200, 815);                    // COPY: a second face, worn
            Assert.Equal(n0 + 1, File.ReadAllLines(file).Length - 1);
            Assert.Contains("selected=" + n0, File.ReadAllLines(file)[0]);
            Game.Click(1200, 866);                    // DELETE the worn copy
            Assert.Equal(n0, File.ReadAllLines(file).Length - 1);
            Game.Click(1430, 840);                    // DONE
            Assert.False(UI.FaceMaker.Open);
        }

        /// <summary>MUSIC + and SHAKE + step the game's option and the mod's config.</summary>
        [Fact]
        public void VolumePanel_PlusButtons_ChangeOptionAndConfig()
        {
            Game.ToTitle();
            float music = GameManager.Options.MusicVolume;
            int shake = Plugin.ScreenShake.Value;
            Game.Click(453, 791);                    // MUSIC +
            Game.Click(453, 891);                    // SHAKE +
            Assert.Equal(music + 10f, GameManager.Options.MusicVolume);
            Assert.Equal(shake + 10, Plugin.ScreenShake.Value);
            string cfg = File.ReadAllText(Path.Combine(Game.Dir, "BepInEx", "config", Plugin.Guid + ".cfg"));
            Assert.Contains("ScreenShake = " + (shake + 10), cfg);
            GameManager.Options.MusicVolume = music;
            Plugin.ScreenShake.Value = shake;
        }
    }
}
