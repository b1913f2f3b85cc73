// Stand-in for the plug-in loader's chainloader (BepInEx.Bootstrap): loads a plug-in assembly and starts its plug-ins.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static GameObject _manager;
        static ManualLogSource _log;

        /// <summary>
        /// Loads the assembly at dllPath and adds each [BepInPlugin] class in it to the loader's
        /// object, so its Awake runs. The first call also sets up the console listener and the
        /// "Unity Log" source that carries the engine's log.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(string dllPath)
        {
            if (_manager == null)
            {
                Logging.Logger.Listeners.Add(new ConsoleLogListener());
                _log = new ManualLogSource("BepInEx");
                var unityLog = new ManualLogSource("Unity Log");
                Application.logMessageReceived += (condition, stack, type) =>
                    unityLog.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, condition);
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }

            var loaded = new List<BaseUnityPlugin>();
            var asm = Assembly.LoadFrom(dllPath);
            foreach (var type in asm.GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.IsAbstract) continue;
                var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (meta == null) continue;
                _log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                loaded.Add((BaseUnityPlugin)_manager.AddComponent(type));
            }
            _log.LogInfo($"Chainloader startup complete: {loaded.Count} plugin(s) loaded");
            return loaded;
        }
    }
}
