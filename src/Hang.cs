using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace GungeonRounds
{
    /// <summary>
    /// Watches for frames that never finish, from OUTSIDE the game: a background thread that never touches
    /// Unity at all - it only compares the time of the game's last finished frame to "now", and writes to
    /// our own log file directly, so a stall reaches the disk even while the main thread is stuck.
    /// </summary>
    public static class Hang
    {
        static readonly Stopwatch Sw = Stopwatch.StartNew();
        /// <summary>
        /// A long is written and read through Interlocked, because a 64-bit field can't be volatile
        /// and a plain access may tear on a 32-bit runtime.
        /// </summary>
        static long _beat;
        /// <summary>
        /// Written only by the main thread; the watch thread only reads it.
        /// </summary>
        static volatile int _frame;
        /// <summary>Set around match phases so a stall in the menu/loading isn't called "in a match".</summary>
        public static volatile bool InMatch;
        public static volatile string At = "start", Done = "";
        public static volatile bool Focused = true;
        static Thread _thread;

        public static void Start()
        {
            if (_thread != null) return;
            // Start from NOW, not from zero: the first frames after launch can take many seconds while
            // plugins load, and that is no stall.
            Interlocked.Exchange(ref _beat, Sw.ElapsedTicks);
            _thread = new Thread(Watch) { IsBackground = true, Name = "GR_HangWatch", Priority = System.Threading.ThreadPriority.BelowNormal };
            _thread.Start();
        }

        /// <summary>Called from the game's Update, every frame.</summary>
        public static void Beat(int frame)
        {
            // The Stopwatch always moves forward, so a change to the system clock never looks like
            // a stall or hides one.
            Interlocked.Exchange(ref _beat, Sw.ElapsedTicks);
            _frame = frame;
        }

        static void Watch()
        {
            // Nothing may EVER kill this thread: a dead watch looks exactly like a healthy game, so every
            // error is swallowed and the watch goes on.
            double seen = 0;
            int stallFrame = -1;
            double nextReport = 0;
            string where = "";
            bool background = false, inMatch = false;
            for (; ; )
            {
                try
                {
                    // A stall is seen up to half a second late, and every gap below is measured
                    // with that step.
                    Thread.Sleep(500);
                    long b = Interlocked.Read(ref _beat);
                    // Ticks divided by ticks per second gives seconds.
                    double gap = (double)(Sw.ElapsedTicks - b) / Stopwatch.Frequency;
                    // One stall is ONE event: reported once it passes four seconds, then at ten seconds and
                    // every ten seconds after.  Where it was is taken when the stalled frame is first seen.
                    if (gap > 4d)
                    {
                        // A change of frame number while the gap is still over four seconds means
                        // a new stall, with its own place and focus.
                        if (stallFrame != _frame)
                        {
                            stallFrame = _frame;
                            nextReport = 0d;
                            where = At + " / after " + Done;
                            // Focus is read once, at the start of the stall. A stall that began in
                            // the background is never reported while it lasts; only one Info line
                            // is written when it ends.
                            background = !Focused;
                            // Whether a match ran is kept from the start too, so its end reads the same.
                            inMatch = InMatch;
                        }
                        if (!background && gap >= nextReport)
                        {
                            string line = "[hang] the game has not finished a frame for " + gap.ToString("0.0")
                                + "s (frame " + _frame + ") - in: " + At + " - last finished job: " + Done + SafeProcMem();
                            if (InMatch) FileLog.Raw("Warning", line);
                            else FileLog.Raw("Info", line + " (not in a match: loading?)");
                            // Example: reported at 4.5 s, then when the gap reaches 10 s, 20 s, 30
                            // s and so on.
                            nextReport = nextReport == 0d ? 10d : nextReport + 10d;
                        }
                        // seen holds the last gap measured, up to half a second short of the real
                        // one.
                        seen = gap;
                    }
                    else if (seen > 0)
                    {
                        if (background)
                            FileLog.Raw("Info", "[hang] back after " + seen.ToString("0.0") + "s with the window in the background (the game sleeps there)");
                        else if (inMatch)
                            FileLog.Raw("Warning", "[hang] the game came back after about " + seen.ToString("0.0") + "s (it was in: " + where + ")");
                        else
                            FileLog.Raw("Info", "[hang] a " + seen.ToString("0.0") + "s frame outside a match (it was in: " + where + ")");
                        seen = 0;
                        // Reset so the next stall takes its own place and focus again.
                        stallFrame = -1;
                    }
                }
                catch { }
            }
        }

        static string SafeProcMem()
        {
            try { return ProcMem(); } catch { return ""; }
        }

        /// <summary>What the process holds, as the OS sees it (cheap enough for a stall line).</summary>
        static string ProcMem()
        {
            try
            {
                using (var p = System.Diagnostics.Process.GetCurrentProcess())
                    return " (process " + (p.PrivateMemorySize64 >> 20) + " MB private, " + (p.WorkingSet64 >> 20) + " MB in RAM)";
            }
            catch { return ""; }
        }
    }
}
