using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GungeonRounds.Match;
using GungeonRounds.Net;
using Steamworks;
using UnityEngine;
using Xunit;

// One game per process: every test shares it, so none may run alongside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GungeonRounds.Tests
{
    /// <summary>The xunit collection every test that needs the loaded game belongs to: [Collection("Game")].</summary>
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Boots the game once for the collection (see <see cref="Game.Boot"/>).</summary>
    public sealed class GameFixture
    {
        public GameFixture() { Game.Boot(); }
    }

    /// <summary>Collects every logged line from every source, as the loader's listeners get them.</summary>
    public sealed class LogCapture : ILogListener
    {
        readonly List<string> _lines = new List<string>();

        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (_lines) _lines.Add(e.Data?.ToString() ?? "");
        }

        /// <summary>The number of lines so far: pass it to <see cref="Since"/> to see only later lines.</summary>
        public int Mark { get { lock (_lines) return _lines.Count; } }

        /// <summary>Every line from the mark on (all lines with 0).</summary>
        public List<string> Since(int mark = 0)
        {
            lock (_lines) return _lines.Skip(Math.Min(mark, _lines.Count)).ToList();
        }

        /// <summary>The lines from the mark on containing the text.</summary>
        public List<string> Find(string text, int mark = 0) => Since(mark).Where(l => l.Contains(text)).ToList();

        public bool Has(string text, int mark = 0) => Since(mark).Any(l => l.Contains(text));

        public void Dispose() { }
    }

    /// <summary>
    /// The one game of this process, booted as the host start (stubs/Host/Program.cs) boots it, in a
    /// fresh temporary game folder, with helpers that drive it as the host's script does.
    /// </summary>
    public static class Game
    {
        static readonly object s_lock = new object();
        static bool s_booted;

        /// <summary>Every logged line since the boot (the loader's and the mod's).</summary>
        public static readonly LogCapture Log = new LogCapture();

        /// <summary>The game folder (GR_GAME_DIR, also the working directory): BepInEx/, config, saves.</summary>
        public static string Dir { get; private set; }

        /// <summary>Where the mod's LocalApplicationData folder lands (XDG_DATA_HOME points here).</summary>
        public static string Home { get; private set; }

        /// <summary>
        /// Once per process: a fresh temporary game folder (GR_GAME_DIR and the working directory,
        /// XDG_DATA_HOME under it so faces, join.properties and latest.log are the test's own),
        /// Steam initialised, the title booted and the loader run on the built GungeonRounds.dll.
        /// </summary>
        public static void Boot()
        {
            lock (s_lock)
            {
                if (s_booted) return;
                s_booted = true;
                Dir = Path.Combine(Path.GetTempPath(), "gr-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(Dir);
                Home = Path.Combine(Dir, "home");
                Directory.CreateDirectory(Home);
                Environment.SetEnvironmentVariable("GR_GAME_DIR", Dir);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
                Directory.SetCurrentDirectory(Dir);

                BepInEx.Logging.Logger.Listeners.Add(Log);
                SteamManager.Initialized = SteamAPI.Init();
                GameManager.BootTitle();
                BepInEx.Bootstrap.Chainloader.LoadPlugins(typeof(Plugin).Assembly.Location);
                Frames(5);
            }
        }

        /// <summary>Runs n frames of 1/60 s, as the host does while its script waits.</summary>
        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                if (SteamManager.Initialized) SteamAPI.RunCallbacks();
                EngineLoop.RunFrame();
            }
        }

        /// <summary>Runs frames until the condition holds (checked before each frame); true if it did within maxFrames.</summary>
        public static bool Until(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                Frames(1);
            }
            return done();
        }

        /// <summary>A click at GUI coordinates (1920x1080, top-left origin), then <paramref name="frames"/> frames (the click lands in the first).</summary>
        public static void Click(float x, float y, int frames = 2)
        {
            EngineLoop.Click(x, y);
            Frames(frames);
        }

        /// <summary>A key press, then <paramref name="frames"/> frames (the key is down in the first).</summary>
        public static void Key(KeyCode k, int frames = 2)
        {
            EngineLoop.PressKey(k);
            Frames(frames);
        }

        /// <summary>Typed text, then <paramref name="frames"/> frames.</summary>
        public static void Type(string text, int frames = 2)
        {
            EngineLoop.Type(text);
            Frames(frames);
        }

        /// <summary>The dev tools switch in the config ([Dev] DevTools), as a player sets it.</summary>
        public static bool DevTools
        {
            get => Plugin.DevTools.Value;
            set => Plugin.DevTools.Value = value;
        }

        /// <summary>The title scene with nothing loading and no player: where the lobby draws.</summary>
        public static bool OnTitle => UI.LobbyScreen.OnTitleScreen;

        /// <summary>
        /// Back to a clean title: a running match ends through the mod's own BackToLobby (which
        /// loads the main menu), any online session is left, input is released, dev tools are off
        /// and the house rules are back at their defaults.
        /// </summary>
        public static void ToTitle()
        {
            var input = BraveInput.GetInstanceForPlayer(0);
            input.MoveVector = Vector2.zero;
            input.ActiveActions.ShootAction.SetPressed(false);
            if (MatchState.Active) MatchDirector.Instance.BackToLobby("test");
            if (NetSession.IsOnline || NetSession.IsConnecting || NetSession.Instance.Transport != null) NetSession.Instance.Leave();
            if (UI.FaceMaker.Open) UI.FaceMaker.Close();
            if (!Until(() => OnTitle && !MatchState.Active, 600))
                throw new InvalidOperationException("ToTitle: the title never came back: " + MatchDirector.GungeonState());
            DevTools = false;
            MatchState.Settings = new MatchSettings();
            Frames(2);
        }

        /// <summary>The screen buffer of the last frame's Repaint (1920x1080 RGBA, bottom row first).</summary>
        public static Color32[] Screen
        {
            get
            {
                var tex = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
                var px = tex.GetPixels32();
                UnityEngine.Object.Destroy(tex);
                return px;
            }
        }

        /// <summary>Saves the screen as a PNG (for looking at while writing tests).</summary>
        public static void Shot(string path) => EngineLoop.SaveScreen(path);
    }
}

namespace GungeonRounds.Tests
{
    using GungeonRounds.Fighters;
    using GungeonRounds.Shop;

    /// <summary>
    /// Steps through a solo match the way a player gets there: the lobby's PLAY VS AI button,
    /// the dev keys (F4 boss, F9 end round) with dev tools on, the shop's own actions.
    /// Each returns when the match reached the phase, or throws with where it stood.
    /// </summary>
    public static class Play
    {
        /// <summary>PLAY VS AI on the title's saloon page (its rect: 290, 330 at 1920x1080).</summary>
        public const float PlayX = 290, PlayY = 330;

        public static Fighter Me => MatchState.Local;

        /// <summary>Clicks PLAY VS AI on a clean title, then runs until the countdown of stage 1.</summary>
        public static void StartSolo()
        {
            Game.Click(PlayX, PlayY);
            Reach(Phase.Countdown, 600);
        }

        /// <summary>Runs frames until the phase (of an active match) is reached.</summary>
        public static void Reach(Phase phase, int maxFrames)
        {
            if (!Game.Until(() => MatchState.Active && MatchState.Phase == phase, maxFrames))
                throw new Xunit.Sdk.XunitException($"never reached {phase}: active {MatchState.Active}, phase {MatchState.Phase}, stage {MatchState.Stage}; {MatchDirector.GungeonState()}");
        }

        /// <summary>From a countdown (or before it), on to the live round or boss fight.</summary>
        public static void ToFight()
        {
            Phase want = MatchState.IsBossStage ? Phase.Boss : Phase.Round;
            Reach(want, 900);
        }

        /// <summary>In a round with dev tools on: F4 makes the next stage the run's boss and ends the round.</summary>
        public static void SkipToBossRound()
        {
            Game.DevTools = true;
            Game.Key(KeyCode.F4);
            Reach(Phase.RoundEnd, 10);
        }

        /// <summary>From a round end or boss end, through the shop (the local fighter readies) into the next stage's fight.</summary>
        public static void ThroughShop()
        {
            Reach(Phase.Shop, 900);
            ShopLogic.Act(Me, ShopAct.Ready);
            Reach(Phase.Countdown, 900);
            ToFight();
        }

        /// <summary>In a boss fight: every tracked boss takes a killing hit; runs until the boss result.</summary>
        public static void KillBoss()
        {
            if (!Game.Until(() => BossStage.Started, 300)) throw new Xunit.Sdk.XunitException("no boss was found");
            foreach (var b in BossStage.Bosses.ToArray())
                if (b) b.ApplyDamage(b.GetMaxHealth() * 10f, Vector2.zero, "test", CoreDamageTypes.None, DamageCategory.Unstoppable, true, null, true);
            Reach(Phase.BossEnd, 600);
        }
    }
}
