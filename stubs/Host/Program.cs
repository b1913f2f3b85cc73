// Stand-in for the game's executable start: boots the stand-in game, loads the mod through the loader, and runs frames from a script on standard input.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using Steamworks;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// host.exe [--mod PATH] [--realtime] [game arguments...] &lt; script. The game folder is
    /// GR_GAME_DIR when set, else the working directory. The script gives one command a line;
    /// frames run at 60 per second of game time, only while the script waits, and with --realtime
    /// no faster than 60 per real second, as the real host runs (two copies then keep pace).
    /// </summary>
    public static int Main(string[] args)
    {
        string mod = null;
        if (Array.IndexOf(args, "--realtime") >= 0) s_pace = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--mod") mod = Path.GetFullPath(args[i + 1]);
        if (mod == null) mod = FindMod();

        string gameDir = Environment.GetEnvironmentVariable("GR_GAME_DIR");
        if (!string.IsNullOrEmpty(gameDir))
        {
            // Made absolute first, so the loader's paths still find it from inside.
            gameDir = Path.GetFullPath(gameDir);
            Environment.SetEnvironmentVariable("GR_GAME_DIR", gameDir);
            Directory.CreateDirectory(gameDir);
            Directory.SetCurrentDirectory(gameDir);
        }

        SteamManager.Initialized = SteamAPI.Init();
        GameManager.BootTitle();
        Chainloader.LoadPlugins(mod);

        string line;
        int n = 0;
        while (!EngineLoop.QuitRequested && (line = Console.In.ReadLine()) != null)
        {
            n++;
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try
            {
                if (!Run(line)) break;
            }
            catch (Exception e)
            {
                Console.Out.WriteLine($"[Host] line {n} \"{line}\": {e.GetType().Name}: {e.Message}");
            }
        }

        if (!EngineLoop.QuitRequested) EngineLoop.Quit();
        SteamAPI.Shutdown();
        Console.Out.Flush();
        Environment.Exit(0);
        return 0;
    }

    /// <summary>The built mod: next to this exe, else src/bin/Debug/net48 above it.</summary>
    static string FindMod()
    {
        string here = AppDomain.CurrentDomain.BaseDirectory;
        string next = Path.Combine(here, "GungeonRounds.dll");
        if (File.Exists(next)) return next;
        for (var dir = new DirectoryInfo(here); dir != null; dir = dir.Parent)
        {
            string built = Path.Combine(dir.FullName, "src", "bin", "Debug", "net48", "GungeonRounds.dll");
            if (File.Exists(built)) return built;
        }
        return next;
    }

    static System.Diagnostics.Stopwatch s_pace;
    static double s_paced;

    static void Frame()
    {
        if (s_pace != null)
        {
            // The next frame is due 1/60 s after the last one; a copy that fell behind starts afresh.
            s_paced = Math.Max(s_paced + 1000.0 / 60, s_pace.ElapsedMilliseconds - 100);
            double ahead = s_paced - s_pace.ElapsedMilliseconds;
            if (ahead >= 1) System.Threading.Thread.Sleep((int)ahead);
        }
        if (SteamManager.Initialized) SteamAPI.RunCallbacks();
        EngineLoop.RunFrame();
    }

    /// <summary>Runs one script command; false on quit.</summary>
    static bool Run(string line)
    {
        string[] w = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var input = BraveInput.GetInstanceForPlayer(0);
        var act = input.ActiveActions;
        switch (w[0])
        {
            case "wait":
                for (int i = Int(w[1]); i > 0 && !EngineLoop.QuitRequested; i--) Frame();
                break;
            case "key": EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
            case "click": EngineLoop.Click(Num(w[1]), Num(w[2])); break;
            case "drag": EngineLoop.Drag(Num(w[1]), Num(w[2]), Num(w[3]), Num(w[4])); break;
            case "type": EngineLoop.Type(line.Substring(line.IndexOf(' ') + 1)); break;
            case "move": input.MoveVector = new Vector2(Num(w[1]), Num(w[2])); break;
            case "aim": input.AimPoint = new Vector2(Num(w[1]), Num(w[2])); break;
            case "fire":
                if (w[1] != "on" && w[1] != "off") throw new ArgumentException("fire on|off");
                act.ShootAction.SetPressed(w[1] == "on");
                break;
            case "roll": act.DodgeRollAction.Tap(); break;
            case "reload": act.ReloadAction.Tap(); break;
            case "blank": act.BlankAction.Tap(); break;
            case "interact": act.InteractAction.Tap(); break;
            case "taunt": act.DropItemAction.Tap(); break;
            case "map": act.MapAction.Tap(); break;
            case "pause": act.PauseAction.Tap(); break;
            case "shot": EngineLoop.SaveScreen(line.Substring(line.IndexOf(' ') + 1).Trim()); break;
            case "quit": return false;
            default: throw new ArgumentException("unknown command " + w[0]);
        }
        return true;
    }

    static int Int(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
