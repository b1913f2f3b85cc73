/*
 * Checks the plug-in load that the shared game fixture performs. The test reads the log, the files
 * on disk and the scene, and starts nothing itself. Counting every type marked with HarmonyPatch
 * keeps the expected log line correct when patch classes are added or removed.
 */
using System.IO;
using System.Linq;
using GungeonRounds.Match;
using GungeonRounds.Net;
using HarmonyLib;
using Xunit;

namespace GungeonRounds.Tests
{
    [Collection("Game")]
    public class JobLoadTests
    {
        /// <summary>The loader starts the plug-in; folders, log file, config, every patch class, the components.</summary>
        [Fact]
        public void Load_AppliesEveryPatchClass_AndHangsTheComponents()
        {
            // Only the attribute on the type counts (inherit false), so a class whose patches sit
            // only on its methods is not counted.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.Contains($"Harmony: {patchClasses} patch classes applied, 0 failed", Game.Log.Since());
            Assert.True(File.Exists(Path.Combine(Game.Dir, "BepInEx", "config", Plugin.Guid + ".cfg")));
            Assert.True(File.Exists(Path.Combine(Plugin.DataDir, "gungeonrounds.log")));
            // The local directory must sit under the game's home folder.
            Assert.StartsWith(Game.Home, Plugin.LocalDir);
            var root = UnityEngine.GameObject.Find("GungeonRounds");
            Assert.NotNull(root.GetComponent<NetSession>());
            Assert.NotNull(root.GetComponent<MatchDirector>());
            Assert.NotNull(root.GetComponent<UI.Hud>());
            Assert.NotNull(root.GetComponent<UI.LobbyScreen>());
            Assert.NotNull(root.GetComponent<Shop.ShopScreen>());
        }
    }
}
