/*
 * Bootstraps the mod under BepInEx and runs its per-frame developer diagnostics. Awake creates the
 * data and local folders, adds a log file, binds the config, applies every Harmony patch class in
 * the assembly, and copies dev settings for network simulation and autopilot into their static
 * homes. It then parks the match, network, HUD, lobby and shop components on one root object that
 * survives scene loads. Update feeds the hang watchdog and profiler every frame. With dev tools
 * on, it logs a status line about every ten seconds, plus memory and material-ownership dumps
 * during rounds. A copy launched with "-gr-second" keeps its own log, saves and small window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace GungeonRounds
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "privera.entertherounds";
        public const string Name = "Enter the Rounds";
        public const string Version = "0.6.31";

        /// <summary>
        /// Read once when the type initialises, so the flag holds for the whole run.
        /// </summary>
        public static readonly bool SecondCopy = Array.IndexOf(Environment.GetCommandLineArgs(), "-gr-second") >= 0;

        public static Plugin Instance;
        public static ManualLogSource Log;
        public static string DataDir;
        public static string LocalDir;
        public static ConfigEntry<bool> DevTools;
        public static bool Autopilot;
        public static ConfigEntry<string> PlayerName;
        public static ConfigEntry<int> PlayerColor;
        public static ConfigEntry<int> ScreenShake;
        public static GameObject Root;
        float _windowCheck;
        float _syncLogAt;
        int _memN;
        int _hitches;
        float _hitch;
        int _shotN;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            DataDir = System.IO.Path.Combine(Paths.BepInExRootPath, "GungeonRounds");
            Directory.CreateDirectory(DataDir);
            LocalDir = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "GungeonRounds");
            Directory.CreateDirectory(LocalDir);
            // Each copy gets its own log file so two copies on one PC never write the same file. A
            // failure here is swallowed so that logging problems cannot stop the plugin from
            // loading.
            try { BepInEx.Logging.Logger.Listeners.Add(new FileLog(System.IO.Path.Combine(DataDir, SecondCopy ? "gungeonrounds.2.log" : "gungeonrounds.log"))); } catch { }
            // This runs before the root components are created, so they already see the redirected
            // save path.
            if (SecondCopy)
                // saves and logs are this instance's own
                SecondCopySetup();

            DevTools = Config.Bind("Dev", "DevTools", false, "Developer hotkeys (F6 solo test, F7 skip round, F8 money).");
            PlayerName = Config.Bind("Player", "Name", "", "Name shown to other players (blank = Steam name).");
            ScreenShake = Config.Bind("Player", "ScreenShake", 40, "Screen shake in a match, 0-100 (set in the lobby or the pause menu).");
            PlayerColor = Config.Bind("Player", "Color", -1, "Your gunslinger's colour (an index into the lobby's palette; -1 = whatever's free). Picked in the lobby.");

            var harmony = new Harmony(Guid);
            int applied = 0, failed = 0;
            // Each patch class is applied on its own, so one throwing patch is logged and counted
            // while the rest still load.
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); applied++; }
                catch (Exception e) { failed++; Log.LogError($"Patch {type.FullName} failed: {e.Message}"); }
            }
            Log.LogInfo($"Harmony: {applied} patch classes applied, {failed} failed");

            // bad-network simulation on the local transport, only with dev tools on
            var simLat = Config.Bind("Dev", "NetSimLatencyMs", 0, "Developer: the local test link (two copies on one PC) delays every packet this copy receives by this many ms.");
            var simJit = Config.Bind("Dev", "NetSimJitterMs", 0, "Developer: and up to this many ms more at random (packets can arrive out of order).");
            var simLoss = Config.Bind("Dev", "NetSimLossPct", 0, "Developer: and drops this percentage of them.");
            // Without dev tools the transport's simulation fields are left untouched, so the
            // configured values have no effect.
            if (DevTools.Value)
            {
                UdpTransport.SimLatencyMs = simLat.Value;
                UdpTransport.SimJitterMs = simJit.Value;
                UdpTransport.SimLossPct = simLoss.Value;
            }
            // The check reads the transport's fields, not the config, so the line is logged only
            // when simulation is really active.
            if (UdpTransport.SimLatencyMs + UdpTransport.SimJitterMs + UdpTransport.SimLossPct > 0)
                Log.LogInfo($"[net] dev: simulating a bad link: {simLat.Value} ms + up to {simJit.Value} ms, {simLoss.Value}% lost");

            // autopilot: the AI plays this copy's fighter, so a match plays itself
            var auto = Config.Bind("Dev", "Autopilot", "", "Developer: the AI plays this copy's own fighter in a match: \"second\" (only the second copy), \"both\", or blank (off). For testing online play with two copies.");
            // Only "both", or "second" on the second copy, turns autopilot on; any other text,
            // including case variants, leaves it off.
            if (DevTools.Value)
                Autopilot = auto.Value == "both" || (auto.Value == "second" && SecondCopy);
            if (Autopilot) Log.LogInfo("[dev] autopilot: the AI plays this copy's fighter");
            var allocProbe = Config.Bind("Dev", "AllocProbe", false, "Developer: measure what allocates memory every frame (slow start).");
            if (DevTools.Value && allocProbe.Value)
                try { AllocProbe.Install(harmony); } catch (Exception e) { Log.LogWarning($"[alloc] {e.Message}"); }

            // Every component added below lives on this one object, and DontDestroyOnLoad keeps
            // them alive across scene changes.
            Root = new GameObject("GungeonRounds");
            UnityEngine.Object.DontDestroyOnLoad(Root);
            Root.AddComponent<NetSession>();
            Root.AddComponent<MatchDirector>();
            Root.AddComponent<UI.Hud>();
            Root.AddComponent<UI.LobbyScreen>();
            Root.AddComponent<Shop.ShopScreen>();
            Hang.Start();
            AutoTest.Init();
            Log.LogInfo($"{Name} {Version} loaded. Data: {DataDir}");
        }

        // second copy: its own save folder, seeded from the shared one
        static void SecondCopySetup()
        {
            try
            {
                string shared = SaveManager.SavePath;
                string own = System.IO.Path.Combine(LocalDir, "second_copy_saves");
                Directory.CreateDirectory(own);
                // Seeding happens only while the own folder is empty, so later runs keep the
                // second copy's progress instead of recopying the shared saves.
                if (Directory.GetFiles(own).Length == 0 && Directory.Exists(shared))
                    foreach (var f in Directory.GetFiles(shared))
                        File.Copy(f, System.IO.Path.Combine(own, System.IO.Path.GetFileName(f)), true);
                // This is reached only after the copy succeeds; if anything above throws, the
                // catch logs it and the shared save path stays in use.
                SaveManager.SavePath = own;
                Log.LogInfo($"[dev] second copy: saves in {own}");
            }
            catch (Exception e) { Log.LogError($"[dev] second copy saves: {e.Message}"); }
        }

        void OnApplicationFocus(bool focused) => Hang.Focused = focused;

        void Update()
        {
            // Runs first in the frame so the watchdog sees a beat even when later steps in Update
            // stall.
            Hang.Beat(Time.frameCount);
            Hang.At = "frame start";
            Hang.InMatch = MatchState.Active && MatchState.Phase != Phase.Loading;
            AutoTest.Tick();
            Prof.FrameMark();
            // _hitch keeps the worst frame time and _hitches counts frames over 50 ms. Both are
            // reset only when a sync dump is written, so they cover about ten seconds; a 0.08 s
            // frame shows as worst=80ms.
            float dt = Time.unscaledDeltaTime;
            if (dt > _hitch) _hitch = dt;
            if (dt > 0.05f) _hitches++;

            // Every two seconds the second copy is forced back to a 1280x720 window if it was
            // maximised or resized.
            if (SecondCopy && Time.unscaledTime > _windowCheck) // keep the second copy a small window
            { _windowCheck = Time.unscaledTime + 2f; if (Screen.fullScreen || Screen.width != 1280) Screen.SetResolution(1280, 720, false); }

            if (DevTools.Value && Input.GetKeyDown(KeyCode.F10)) StartCoroutine(Capture());

            // Outside rounds and boss fights, this logs the phase or "menu", the profiler report
            // and the heap in MB (shifted by 20 bits) every ten seconds. It shares _syncLogAt with
            // the dump below, and their phase conditions never overlap.
            if (DevTools.Value && (!MatchState.Active || (MatchState.Phase != Phase.Round && MatchState.Phase != Phase.Boss)))
                if (Time.unscaledTime > _syncLogAt) { _syncLogAt = Time.unscaledTime + 10f; Log.LogInfo($"[{(MatchState.Active ? MatchState.Phase.ToString() : "menu")}] {Prof.Report()} heap={System.GC.GetTotalMemory(false) >> 20}MB"); if (AllocProbe.Installed) Log.LogInfo(AllocProbe.Report()); }

            if (DevTools.Value && MatchState.Active && (MatchState.Phase == Phase.Round || MatchState.Phase == Phase.Boss) && Time.unscaledTime > _syncLogAt) // sync dump: match counters and each fighter's position
            {
                _syncLogAt = Time.unscaledTime + 10f;
                // The fps figure uses the smoothed delta, and Mathf.Max keeps it from dividing by
                // zero on a zero delta.
                var l = new System.Text.StringBuilder($"[sync] t={MatchState.Clock:0.0} enemies={Arena.Waves.Live.Count} fallen={Arena.Crumble.Fallen} pvp={Combat.FighterHealth.PvpHitCount}/{Combat.FighterHealth.PvpDamage:0} coins={Arena.MoneyDrops.Count} proj={StaticReferenceManager.AllProjectiles.Count} mem={System.GC.GetTotalMemory(false) >> 20}/{UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong() >> 20}MB fps={1f/Mathf.Max(0.001f,Time.smoothDeltaTime):0} worst={_hitch*1000:0}ms hitches={_hitches}");
                _hitch = 0f; _hitches = 0;
                foreach (var f in MatchState.Fighters)
                {
                    l.Append(" | ").Append(f.Slot).Append(' ').Append(f.Name);
                    if (f.HasBody) l.Append(" @").Append(f.Center.x.ToString("0.0")).Append(',').Append(f.Center.y.ToString("0.0"));
                    else l.Append(" nobody");
                    l.Append(" hp").Append(f.Hp.ToString("0")).Append(f.Dead ? " dead" : "").Append(" $").Append(f.Money);
                }
                Log.LogInfo(l.ToString());
                Log.LogInfo(Prof.Report());
                if (AllocProbe.Installed) Log.LogInfo(AllocProbe.Report());
                // _memN counts dumps from zero, so the first dump and every third one after it,
                // about every 30 seconds, also scan all loaded objects, which is costly.
                if (_memN++ % 3 == 0)
                { // texture/mesh/go leaks
                    Log.LogInfo($"[mem] tex={Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Length} mat={Resources.FindObjectsOfTypeAll(typeof(Material)).Length} go={Resources.FindObjectsOfTypeAll(typeof(GameObject)).Length} sprite={Resources.FindObjectsOfTypeAll(typeof(Sprite)).Length} mesh={Resources.FindObjectsOfTypeAll(typeof(Mesh)).Length} gfx={UI.Gfx.CacheCount} px={Fx.PixelArt.CacheCount} mono={UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong() >> 20}MB reserved={UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong() >> 20}MB" + TopNames(typeof(Material)) + TopNames(typeof(Mesh)));
                    // who still holds the instanced materials
                    Log.LogInfo("[mem] instanced materials held by: " + MatOwners());
                }
                // The second copy saves a screenshot on every other dump, about every 20 seconds.
                if (SecondCopy && _shotN++ % 2 == 0) StartCoroutine(Capture());
            }
        }

        /// <summary>
        /// Unity appends "(Instance)" to materials copied per renderer, so only those are examined.
        /// The first pass walks active renderers and credits each distinct material once, to the
        /// first matching owner: projectile, enemy, player, debris, or else the root object's name
        /// cut to 24 characters. The second pass walks every loaded material. Instanced ones no
        /// renderer held are grouped by shader and texture name, keeping the last 60 characters.
        /// The result lists the counts, the top five unheld groups and the top six owners.
        /// </summary>
        static string MatOwners()
        {
            var held = new HashSet<Material>();
            var ownBy = new Dictionary<string, int>();
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                foreach (var m in r.sharedMaterials)
                    if (m && m.name.EndsWith("(Instance)") && held.Add(m))
                    {
                        string owner = r.GetComponentInParent<Projectile>() ? "bullet"
                            : r.GetComponentInParent<AIActor>() ? "enemy"
                            : r.GetComponentInParent<PlayerController>() ? "player"
                            : r.GetComponentInParent<DebrisObject>() ? "debris"
                            : r.transform.root.name;
                        if (owner.Length > 24) owner = owner.Substring(0, 24);
                        ownBy.TryGetValue(owner, out int n); ownBy[owner] = n + 1;
                    }
            // the unheld ones are a leak; what are they
            int unheld = 0; var unheldWho = new Dictionary<string, int>();
            foreach (Material m in Resources.FindObjectsOfTypeAll(typeof(Material)))
                if (m.name.EndsWith("(Instance)"))
                {
                    unheld++;
                    if (!held.Contains(m))
                    {
                        string who = (m.shader ? m.shader.name : "?") + "/" + (m.mainTexture ? m.mainTexture.name : "-");
                        if (who.Length > 60) who = who.Substring(who.Length - 60);
                        unheldWho.TryGetValue(who, out int n); unheldWho[who] = n + 1;
                    }
                }
            var s = new System.Text.StringBuilder();
            // unheld counts every instanced material in memory, so subtracting held leaves the
            // ones no active renderer uses.
            s.Append("unheld=").Append(unheld - held.Count).Append(" held=").Append(held.Count);
            var ux = new List<KeyValuePair<string, int>>(unheldWho);
            ux.Sort((a, b) => b.Value.CompareTo(a.Value));
            s.Append(" | unheld:");
            for (int i = 0; i < ux.Count && i < 5; i++) s.Append(' ').Append(ux[i].Key).Append('=').Append(ux[i].Value);
            var ho = new List<KeyValuePair<string, int>>(ownBy);
            ho.Sort((a, b) => b.Value.CompareTo(a.Value));
            s.Append(" | held by:");
            for (int i = 0; i < ho.Count && i < 6; i++) s.Append(' ').Append(ho[i].Key).Append('=').Append(ho[i].Value);
            return s.ToString();
        }
        /// <summary>
        /// Counts every loaded object of the type by name and lists the five most common, names
        /// clipped to 40 characters. For example, " Material[Glow=12; Floor=3]" separates the
        /// entries with "; " after each of the first four.
        /// </summary>
        static string TopNames(Type t)
        {
            var n = new Dictionary<string, int>();
            foreach (var o in Resources.FindObjectsOfTypeAll(t))
            {
                string k = o.name;
                n.TryGetValue(k, out int c); n[k] = c + 1;
            }
            var l = new List<KeyValuePair<string, int>>(n);
            l.Sort((a, b) => b.Value.CompareTo(a.Value));
            var s = new System.Text.StringBuilder(" " + t.Name + "[");
            for (int i = 0; i < l.Count && i < 5; i++) s.Append(l[i].Key.Length > 40 ? l[i].Key.Substring(0, 40) : l[i].Key).Append('=').Append(l[i].Value).Append(i < 4 ? "; " : "");
            return s.Append(']').ToString();
        }

        IEnumerator Capture()
        {
            // Waiting for the end of the frame lets rendering finish, so ReadPixels copies the
            // complete image rather than a partly drawn buffer.
            yield return new WaitForEndOfFrame();
            try
            {
                string dir = System.IO.Path.Combine(DataDir, "shots");
                Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, (SecondCopy ? "client_" : "gr_") + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
                // The texture is destroyed after encoding so a screenshot leaves no Texture2D
                // behind.
                UnityEngine.Object.Destroy(tex);
                Log.LogInfo($"[dev] screenshot {path}");
            }
            catch (Exception e) { Log.LogWarning($"[dev] screenshot: {e.Message}"); }
        }
    }
}
