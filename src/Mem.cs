using System;
using UnityEngine;
using UnityEngine.Profiling;
using System.Text;

namespace GungeonRounds
{
    /// <summary>
    /// What the mod was HOLDING, from inside the game: the managed heap, Unity's own counters, the process
    /// as the OS sees it, and the counts of loaded textures, sprites and objects, in one log line.
    /// </summary>
    public static class Mem
    {
        /// <summary>
        /// Dividing by this and formatting with "0" gives whole MB, rounded to nearest.
        /// </summary>
        const double MB = 1024.0 * 1024.0;
        public static void Log()
        {
            try { Plugin.Log.LogInfo(Line()); } catch { }
        }
        // The process as the OS sees it.
        static string Proc()
        {
            using (var p = System.Diagnostics.Process.GetCurrentProcess())
                return ", process " + (p.PrivateMemorySize64 / MB).ToString("0") + " MB private / " + (p.WorkingSet64 / MB).ToString("0") + " MB in RAM";
        }

        static string Unity()
        {
            return ", mono heap " + (Profiler.GetMonoHeapSizeLong() / MB).ToString("0") + " MB, unity " + (Profiler.GetTotalAllocatedMemoryLong() / MB).ToString("0") + " MB";
        }

        static string Line()
        {
            var sb = new StringBuilder("[mem]");
            // Each part has its own try, so one failing counter drops only its own piece of the
            // line.
            try { sb.Append(" managed ").Append((GC.GetTotalMemory(false) / MB).ToString("0")).Append(" MB"); } catch { }
            try { sb.Append(Unity()); } catch { }
            try { sb.Append(Proc()); } catch { }
            try
            {
                // FindObjectsOfTypeAll also counts loaded assets and inactive objects; both calls
                // build full arrays, so this belongs in an occasional log, not in every frame.
                sb.Append(", textures ").Append(Resources.FindObjectsOfTypeAll<Texture2D>().Length)
                  .Append(", sprites ").Append(Resources.FindObjectsOfTypeAll<Sprite>().Length);
            }
            catch { }
            // FindObjectsOfType counts only active objects in loaded scenes.
            try { sb.Append(", objects ").Append(UnityEngine.Object.FindObjectsOfType<GameObject>().Length); } catch { }
            // realtimeSinceStartup is in seconds; dividing by 60 gives minutes.
            sb.Append(", up ").Append((Time.realtimeSinceStartup / 60f).ToString("0.0")).Append(" min");
            return sb.ToString();
        }
    }
}
