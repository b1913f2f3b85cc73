using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace GungeonRounds
{
    /// <summary>
    /// "Which method allocates all the memory?" answers itself with a profiler.  We don't have one, so we
    /// patch the Unity message methods (Update, OnGUI and the like) of every MonoBehaviour in the game's and
    /// the mod's assemblies with a prefix and a postfix that measure how many bytes the garbage collector had
    /// to hand out in between, add them up per method, and report the twelve worst on demand.  The watching
    /// costs a read of the heap size around every call of every patched method, so this is a deep-dive tool
    /// to turn on, not a default.
    /// </summary>
    internal static class AllocProbe
    {
        public static bool Installed;
        static readonly Dictionary<MethodBase, long> Bytes = new Dictionary<MethodBase, long>();
        static readonly Dictionary<MethodBase, int> Calls = new Dictionary<MethodBase, int>();

        public static void Install(Harmony h)
        {
            var pre = new HarmonyMethod(typeof(AllocProbe).GetMethod(nameof(Pre), BindingFlags.Static | BindingFlags.NonPublic));
            var post = new HarmonyMethod(typeof(AllocProbe).GetMethod(nameof(Post), BindingFlags.Static | BindingFlags.NonPublic));
            // Each name listed here is a method that gets patched on every MonoBehaviour type that
            // declares one.
            var messages = new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI", "OnWillRenderObject",
                               "OnPreRender", "OnPostRender", "OnRenderImage", "OnPreCull" };
            int patched = 0, failed = 0;
            var seen = new List<Assembly>();
            foreach (var a in new[] { typeof(PlayerController).Assembly, typeof(dfControl).Assembly, typeof(Plugin).Assembly })
                if (!seen.Contains(a)) seen.Add(a);
            foreach (var asm in seen)
            {
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    // An open generic type has no concrete methods for Harmony to patch.
                    if (t == null || t.IsGenericTypeDefinition || t.ContainsGenericParameters) continue;
                    if (!typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(t)) continue;
                    foreach (var name in messages)
                    {
                        MethodInfo m = null;
                        try
                        {
                            // DeclaredOnly patches an inherited method once, on the type that
                            // declares it, so its bytes are counted under that type and not again
                            // for each subclass.
                            foreach (var x in t.GetMethods(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public))
                                if (x.Name == name && !x.IsAbstract && !x.IsGenericMethodDefinition) { m = x; break; }
                            // A method with no IL body has nothing to patch, so it is not counted
                            // as patched or failed.
                            if (m == null || m.GetMethodBody() == null) continue;
                            // Any method Harmony refuses lands in the catch and counts as skipped;
                            // the loop goes on to the next name.
                            h.Patch(m, prefix: pre, postfix: post);
                            patched++;
                        }
                        catch { failed++; }
                    }
                }
            }
            Installed = true;
            Plugin.Log.LogInfo("[alloc] probing " + patched + " methods (" + failed + " skipped)");
        }

        static void Pre(out long __state)
        {
            // false means no collection is forced, so this only reads the heap size and costs
            // little.
            __state = GC.GetTotalMemory(false);
        }

        static void Post(MethodBase __originalMethod, long __state)
        {
            // A collection during the call makes d zero or negative, so those bytes are lost. A
            // patched method called from inside another is also counted in the outer method's
            // total.
            long d = GC.GetTotalMemory(false) - __state;
            int c;
            Calls.TryGetValue(__originalMethod, out c);
            // Calls counts every call, including ones that allocated nothing, so the (xN) in the
            // report is the true call count.
            Calls[__originalMethod] = c + 1;
            if (d > 0)
            {
                long b;
                Bytes.TryGetValue(__originalMethod, out b);
                Bytes[__originalMethod] = b + d;
            }
        }

        /// <summary>Returns the worst methods and resets the counters.</summary>
        public static string Report()
        {
            var pairs = new List<KeyValuePair<MethodBase, long>>(Bytes);
            // Sorted largest first, so the first twelve entries are the worst.
            pairs.Sort(delegate (KeyValuePair<MethodBase, long> a, KeyValuePair<MethodBase, long> b) { return b.Value.CompareTo(a.Value); });
            var sb = new StringBuilder("[alloc] top KB:");
            long total = 0;
            foreach (var p in pairs) total += p.Value;
            // Bytes shift down to whole KB, rounding down: 5000 bytes shows as 4.
            sb.Append(" sum=").Append(total >> 10);
            for (int i = 0; i < pairs.Count && i < 12; i++)
            {
                var m = pairs[i].Key;
                int c;
                Calls.TryGetValue(m, out c);
                sb.Append(' ').Append(m.DeclaringType.Name).Append('.').Append(m.Name)
                  .Append('=').Append(pairs[i].Value >> 10).Append("(x").Append(c).Append(')');
            }
            // Each report covers only the time since the previous one.
            Bytes.Clear(); Calls.Clear();
            return sb.ToString();
        }
    }
}
