using System.Diagnostics;
using System.IO;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;
using Xunit;

namespace GungeonRounds.Tests
{
    /// <summary>Jobs 15-17: dev tools, the autotest scenario and the second copy.</summary>
    [Collection("Game")]
    public class JobDevTests
    {
        /// <summary>Job 15: with DevTools on, F6 starts a solo match, F8 pays, F7 jumps the clock, F10 saves a screenshot, and sync dumps are logged.</summary>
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

        /// <summary>Job 16: the trigger file makes the scenario run a solo match by itself and write its checks (and GunAudit its report).</summary>
        [Fact]
        public void AutoTest_TriggerFile_RunsTheScenarioAndWritesChecks()
        {
            Game.ToTitle();
            string checks = Path.Combine(Game.Dir, "autotest.checks.txt");
            File.WriteAllText(Path.Combine(Plugin.DataDir, AutoTest.Slug + ".json"),
                "{\"checks\": \"" + checks.Replace("\\", "\\\\") + "\", \"seed\": 7, \"run\": 1}");
            try
            {
                AutoTest.Init();                                         // what Plugin.Awake runs
                Assert.True(AutoTest.Active);
                string Checks() => File.Exists(checks) ? File.ReadAllText(checks) : "";
                Assert.True(Game.Until(() => Checks().Contains("pass match-starts") && Checks().Contains("bullets-evolve")
                                             && File.Exists(Path.Combine(Plugin.DataDir, "gunaudit.txt")), 6000),
                            "checks so far: " + Checks());
                Assert.Contains("pass gun-parts", Checks());
                Assert.Contains("pass bullets-evolve", Checks());
            }
            finally
            {
                // The scenario would start a match on every later title: switch it off again.
                typeof(AutoTest).GetProperty("Active").GetSetMethod(true).Invoke(null, new object[] { false });
                File.Delete(Path.Combine(Plugin.DataDir, AutoTest.Slug + ".json"));
            }
            Game.ToTitle();
        }

        /// <summary>Job 17: the host start with -gr-second keeps its own log, saves (seeded from the shared ones) and faces.</summary>
        [Fact]
        public void SecondCopy_OwnLogSavesAndFaces()
        {
            string host = null;
            for (var d = new DirectoryInfo(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)); d != null && host == null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "stubs", "Host", "bin", "Debug", "net48", "Host.exe");
                if (File.Exists(p)) host = p;
            }
            Assert.True(host != null, "stubs/Host is not built");
            string dir = Path.Combine(Game.Dir, "second"), home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(dir, "saves"));
            File.WriteAllText(Path.Combine(dir, "saves", "slot0.save"), "shared");

            var psi = new ProcessStartInfo("mono", "\"" + host + "\" -gr-second")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir,
            };
            psi.EnvironmentVariables["GR_GAME_DIR"] = dir;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("wait 30");
                p.StandardInput.WriteLine("quit");
                p.StandardInput.Close();
                p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
            }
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
