using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;

namespace GungeonRounds
{
    /// <summary>
    /// A log listener that writes to its OWN file, opened as FileShare.ReadWrite so it can still be read
    /// while the game runs.  Repeats of the same line (broken game code printing the same error every frame)
    /// are written 20 times, then one line per 1000 so the file can't be a hard drive eater.
    /// </summary>
    public sealed class FileLog : ILogListener
    {
        readonly StreamWriter _w;
        readonly Dictionary<string, int> _repeats = new Dictionary<string, int>();

        public static FileLog Instance;

        public FileLog(string path)
        {
            Instance = this;
            // FileMode.Create empties the file on every launch. AutoFlush puts each line on disk
            // at once, so it survives a hang or crash.
            _w = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            _w.WriteLine("Enter the Rounds" + " " + Plugin.Version + " log " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public void LogEvent(object sender, LogEventArgs e)
        {
            try
            {
                // Our own lines, and Unity's own errors and warnings.
                bool ours = e.Source != null && e.Source.SourceName == "Enter the Rounds";
                // From Unity only warnings and worse are kept; its info lines are dropped.
                bool unity = e.Source != null && e.Source.SourceName == "Unity Log"
                             && (e.Level & (LogLevel.Error | LogLevel.Fatal | LogLevel.Warning)) != 0;
                if (!ours && !unity) return;
                string text = e.Data != null ? e.Data.ToString() : "";
                // Only the first 300 characters decide a repeat, so two lines that differ after
                // that count as the same line.
                string key = text.Length > 300 ? text.Substring(0, 300) : text;
                lock (_repeats)
                {
                    // Past 5000 distinct keys every count starts again, so each repeating line
                    // gets another 20 full writes.
                    if (_repeats.Count > 5000) _repeats.Clear();
                    int n;
                    _repeats.TryGetValue(key, out n);
                    n = _repeats[key] = n + 1;
                    // Writes 1 through 20 go out; 21 through 999 are dropped; then 1000, 2000 and
                    // so on go out with a count.
                    if (n > 20 && n % 1000 != 0) return;
                    if (n > 20) text = "(repeated " + n + "x) " + text;
                    // e.Source is not null here, because ours or unity needed it.
                    _w.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + e.Level + ":" + e.Source.SourceName + "] " + text);
                }
            }
            catch { }
        }

        /// <summary>Our own lines, with timestamps, for anything that isn't a log SOURCE (the hang watch).</summary>
        public static void Raw(string level, string text)
        {
            FileLog inst = Instance;
            if (inst == null) return;
            try
            {
                // This takes the same lock as LogEvent, so a line from the hang thread never lands
                // in the middle of a game line.
                lock (inst._repeats)
                    inst._w.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + ":" + "Enter the Rounds" + "] " + text);
            }
            catch { }
        }

        public void Dispose()
        {
            try { _w.Dispose(); } catch { }
        }
    }
}
