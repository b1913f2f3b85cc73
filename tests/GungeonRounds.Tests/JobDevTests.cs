using System.Diagnostics;
using System.IO;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>Dev tools, the autotest scenario and the second copy.</summary>
    [Collection("Game")]
    public class JobDevTests
    {
        /// <summary>With DevTools on, F6 starts a solo match, F8 pays, F7 jumps the clock, F10 saves a screenshot, and sync dumps are logged.</summary>
        [Fact]
        public void DevTools_FKeys_InASoloMatch()
        {
            Game.ToTitle();
            Game.DevTools = true;
            Game.Key(KeyCode.F6);
            Assert.True(MatchState.Active, "F6 on the title started no match");
            Play.ToFight();
            int mark = Game.Log.Mark, money = Play.Me.Money;
            Game.Key(KeyCode.F8);
            Assert.Equal(money + 100, Play.Me.Money);
            Game.Key(KeyCode.F7);
            Assert.True(MatchState.Clock >= 109f);
            string shots = Path.Combine(Plugin.DataDir, "shots");
            Game.Key(KeyCode.F10);
            Assert.True(Directory.Exists(shots) && Directory.GetFiles(shots, "gr_*.png").Length > 0, "F10 saved no screenshot");
            Assert.True(Game.Until(() => Game.Log.Has("[sync] t=", mark), 700), "no sync dump in a round with dev tools on");
            Game.ToTitle();
        }

        /// <summary>
        /// The host start (stubs/Host) in its own game folder, with XDG_DATA_HOME at dir/home, fed
        /// the script; returns when it quits.
        /// </summary>
        static void RunHost(string dir, string args, params string[] script)
        {
            string host = null;
            for (var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)); d != null && host == null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "Host", "bin", "Debug", "net48", "Host.exe");
                if (File.Exists(p)) host = p;
            }
            Assert.True(host != null, "stubs/Host is not built");
            var psi = new ProcessStartInfo("mono", "\"" + host + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir,
            };
            psi.EnvironmentVariables["GR_GAME_DIR"] = dir;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(dir, "home");
            using (var p = Process.Start(psi))
            {
                foreach (string line in script) p.StandardInput.WriteLine(line);
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
            }
        }

        /// <summary>With the trigger file in the game folder, the loaded mod plays a solo match by itself and writes its checks (and GunAudit its report).</summary>
        [Fact]
        public void AutoTest_TriggerFile_RunsTheScenarioAndWritesChecks()
        {
            string dir = Path.Combine(Game.Dir, "autotest"), data = Path.Combine(dir, "BepInEx", "GungeonRounds");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, AutoTest.Slug + ".json"), "{\"seed\": 7, \"run\": 1}");
            RunHost(dir, "", "wait 6000", "quit");
            string checks = File.ReadAllText(Path.Combine(data, AutoTest.Slug + ".checks.txt"));
            Assert.Contains("pass match-starts", checks);
            Assert.Contains("pass gun-parts", checks);
            Assert.Contains("pass bullets-evolve", checks);
            Assert.True(File.Exists(Path.Combine(data, "gunaudit.txt")));
        }

        /// <summary>The host start with -gr-second keeps its own log, saves (seeded from the shared ones) and faces.</summary>
        [Fact]
        public void SecondCopy_OwnLogSavesAndFaces()
        {
            string dir = Path.Combine(Game.Dir, "second"), home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(dir, "saves"));
            File.WriteAllText(Path.Combine(dir, "saves", "slot0.save"), "shared");
            RunHost(dir, "-gr-second", "wait 30", "quit");
            string data = Path.Combine(dir, "BepInEx", "GungeonRounds"), local = Path.Combine(home, "GungeonRounds");
            Assert.Contains("[dev] second copy: saves in", File.ReadAllText(Path.Combine(data, "gungeonrounds.2.log")));
            Assert.False(File.Exists(Path.Combine(data, "gungeonrounds.log")));
            Assert.Equal("shared", File.ReadAllText(Path.Combine(local, "second_copy_saves", "slot0.save")));
            Assert.True(File.Exists(Path.Combine(local, "faces_second_copy.txt")));
            Assert.False(File.Exists(Path.Combine(local, "faces.txt")));
            Assert.True(File.Exists(Path.Combine(local, "logs", "latest.2.log")));
        }
    }
}
