/*
 * Holds two support utilities. Prof collects developer timing and allocation figures: callers take
 * a start mark from T, M or S and pass it to Add, Sub or Ms, which add to this frame's totals.
 * Samples fold into per-key worst-frame and summed figures when the first sample of a new frame
 * arrives. Report averages them over the frames since the previous report and then starts afresh.
 * Rng is a small xorshift generator whose rolls depend only on its seed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace GungeonRounds
{
    public static class Prof
    {
        static long _m0;
        static long _allAlloc;
        static readonly Stopwatch Sw = Stopwatch.StartNew();
        static readonly Dictionary<string, double> _frame = new Dictionary<string, double>(), _max = new Dictionary<string, double>(), _sum = new Dictionary<string, double>();
        static int _reportFrame = -1;
        public static bool On => Plugin.DevTools != null && Plugin.DevTools.Value;
        /// <summary>
        /// Reading T also stores the current heap size as the baseline for Add, so Add measures
        /// allocation since the most recent T read; a nested T read moves that baseline.
        /// </summary>
        public static long T { get { if (On) _m0 = System.GC.GetTotalMemory(false); return Sw.ElapsedTicks; } }
        public static long M => On ? System.GC.GetTotalMemory(false) : 0;
        public static long S => Sw.ElapsedTicks;
        /// <summary>
        /// Hang.Done is set before the On check, so the watchdog learns the last finished section
        /// even with dev tools off.
        /// </summary>
        public static void Add(string key, long t0)
        {
            Hang.Done = key;
            if (!On) return;
            if (Time.frameCount != _frameNo) Flush();
            double ms = (Sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
            _frame.TryGetValue(key, out double e); _frame[key] = e + ms;
            long da = System.GC.GetTotalMemory(false) - _m0;
            // Only heap growth is counted; a collection during the section makes the difference
            // negative and it is dropped.
            if (da > 0) { _alloc.TryGetValue(key, out long a); _alloc[key] = a + da; }
        }
        /// <summary>
        /// Same as Add but with an explicit memory baseline taken from M, so nested sections keep
        /// their own baselines.
        /// </summary>
        public static void Sub(string key, long t0, long m0)
        {
            if (!On) return;
            if (Time.frameCount != _frameNo) Flush();
            double ms = (Sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
            _frame.TryGetValue(key, out double e); _frame[key] = e + ms;
            long da = System.GC.GetTotalMemory(false) - m0;
            if (da > 0) { _alloc.TryGetValue(key, out long a); _alloc[key] = a + da; }
        }
        public static void Ms(string key, long t0)
        {
            if (!On) return;
            if (Time.frameCount != _frameNo) Flush();
            double ms = (Sw.ElapsedTicks - t0) * 1000.0 / Stopwatch.Frequency;
            _frame.TryGetValue(key, out double e); _frame[key] = e + ms;
        }
        /// <summary>
        /// Adds only the growth since the previous frame's reading; a drop after a collection is
        /// not counted. The first call just records the baseline, since _lastTotal starts at -1.
        /// </summary>
        public static void FrameMark()
        {
            if (!On) return;
            long t = System.GC.GetTotalMemory(false);
            if (_lastTotal >= 0 && t > _lastTotal) _allAlloc += t - _lastTotal;
            _lastTotal = t;
        }
        /// <summary>
        /// Runs lazily when the first sample of a new frame arrives, or from Report. It keeps each
        /// key's worst single-frame total in _max and adds the frame to _sum.
        /// </summary>
        static void Flush()
        {
            foreach (var kv in _frame)
            {
                _max.TryGetValue(kv.Key, out var m); if (kv.Value > m) _max[kv.Key] = kv.Value;
                _sum.TryGetValue(kv.Key, out var s); _sum[kv.Key] = s + kv.Value;
            }
            _frame.Clear();
            _frameNo = Time.frameCount;
        }
        static int _frameNo = -1;
        static int _gc0 = -1;
        static readonly Dictionary<string, long> _alloc = new Dictionary<string, long>();
        static readonly List<string> _akeys = new List<string>();
        static long _lastTotal = -1;
        /// <summary>
        /// Averages use the frames since the previous report. For example, reports at frames 100
        /// and 700 give n=600, so a key summing 1200 ms prints ~2.0; the first report uses n=1. It
        /// lists the nine slowest keys, the seven largest allocators in KB, and gen-0 collections
        /// since the last report, which the first report leaves out. All totals are then cleared.
        /// </summary>
        public static string Report()
        {
            Flush();
            _keys.Clear(); _keys.AddRange(_max.Keys);
            _keys.Sort((a, b) => _max[b].CompareTo(_max[a]));
            // average over the frames since the last report
            int n = Mathf.Max(1, _reportFrame < 0 ? 1 : Time.frameCount - _reportFrame);
            _reportFrame = Time.frameCount;
            var sb = new StringBuilder("[prof] worst-frame ms (~average):");
            for (int i = 0; i < _keys.Count && i < 9; i++)
            {
                _sum.TryGetValue(_keys[i], out var s);
                sb.Append(' ').Append(_keys[i]).Append('=').Append(_max[_keys[i]].ToString("0.0")).Append('~').Append((s / n).ToString("0.0"));
            }
            sb.Append(" | frames=").Append(n);
            _akeys.Clear(); _akeys.AddRange(_alloc.Keys);
            _akeys.Sort((a, b) => _alloc[b].CompareTo(_alloc[a]));
            sb.Append(" | alloc KB: all=").Append(_allAlloc >> 10);
            _allAlloc = 0;
            for (int i = 0; i < _akeys.Count && i < 7; i++) sb.Append(' ').Append(_akeys[i]).Append('=').Append(_alloc[_akeys[i]] >> 10);
            _alloc.Clear();
            int gc = System.GC.CollectionCount(0);
            if (_gc0 >= 0) sb.Append(" | gc=").Append(gc - _gc0);
            _gc0 = gc;
            _max.Clear();
            _sum.Clear();
            return sb.ToString();
        }
        static readonly List<string> _keys = new List<string>();
    }
    /// <summary>Deterministic xorshift RNG: the same seed always gives the same rolls.</summary>
    public sealed class Rng
    {
        uint _s;
        public Rng(int seed)
        {
            // A zero state would make xorshift return zero forever, so a seed that maps to zero is
            // replaced by 1. The state is then advanced twice before the first roll is handed out.
            _s = unchecked((uint)seed ^ 0x9E3779B9);
            if (_s == 0) _s = 1;
            Next(); Next();
        }
        public uint Next()
        {
            _s ^= _s << 13;
            _s ^= _s >> 17;
            _s ^= _s << 5;
            return _s;
        }
        /// <summary>
        /// The low 24 bits fit a float exactly, so dividing by 2^24 gives a value from 0 up to but
        /// not including 1.
        /// </summary>
        public float Value() => (Next() & 0xFFFFFF) / (float)0x1000000;
        /// <summary>
        /// When the range is empty or reversed, minInclusive comes back unchanged and no roll is
        /// used.
        /// </summary>
        public int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        public float Range(float a, float b) => a + (b - a) * Value();
        public T Pick<T>(IList<T> list) => list[Range(0, list.Count)];
        /// <summary>
        /// Fisher–Yates: each position from the end swaps with a random position at or before it.
        /// </summary>
        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Range(0, i + 1);
                T t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
        /// <summary>
        /// Non-positive weights are skipped, and -1 means none is positive. With weights {1, 0, 3},
        /// total is 4; a roll of 2.5 becomes 1.5 after index 0, skips index 1, and drops to -1.5 at
        /// index 2, which is returned.
        /// </summary>
        public int Weighted(IList<float> weights)
        {
            float total = 0;
            for (int i = 0; i < weights.Count; i++) if (weights[i] > 0) total += weights[i];
            if (total <= 0) return -1;
            float roll = Value() * total;
            for (int i = 0; i < weights.Count; i++)
            {
                if (weights[i] <= 0) continue;
                roll -= weights[i];
                if (roll <= 0) return i;
            }
            // If float rounding leaves the roll just above zero after every subtraction, the last
            // positive weight is chosen.
            for (int i = weights.Count - 1; i >= 0; i--) if (weights[i] > 0) return i;
            return -1;
        }
    }
}
