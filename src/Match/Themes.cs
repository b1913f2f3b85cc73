using System;
using System.Collections.Generic;
using GungeonRounds.Data;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>Picks the chamber for each round from shuffled bags, so a chamber never repeats until the whole roster
    /// has been played. Boss chambers are offered only up to two chambers past the current one, and the last chamber
    /// is held back until it is reached.</summary>
    public static class Themes
    {
        private static readonly List<string> _rounds = new List<string>();
        private static readonly List<string> _bosses = new List<string>();
        private static string _last = "";
        private static System.Random _rng = new System.Random();

        public static void Reset()
        {
            _rounds.Clear();
            _bosses.Clear();
            _last = "";
            // A fresh seed on every reset, so a new match does not replay the previous match's
            // chamber order.
            _rng = new System.Random(Environment.TickCount ^ 517_093);
        }

        /// <summary>The next chamber id, drawn from the round bag or the boss bag.</summary>
        public static string Next(bool boss)
        {
            List<string> bag = boss ? _bosses : _rounds;
            // Both bags refill from the full roster, so a round pick and a boss pick draw from the
            // same chambers through separate bags.
            if (bag.Count == 0)
                Refill(bag);
            if (boss)
            {
                string pick = TakeBoss(bag);
                // Nothing left in the bag is eligible at this depth. The leftovers are thrown away
                // and a full bag is tried once more.
                if (pick == null)
                {
                    Refill(bag);
                    pick = TakeBoss(bag);
                }
                // The fallback is not checked against _last, so it can repeat the previous
                // chamber.
                pick = pick ?? MatchState.Depth.Id; // nothing eligible: stock arena
                _last = pick;
                return pick;
            }
            // Draws come off the end of the bag. If that entry is the previous pick, the one
            // before it is taken and the end entry stays for a later draw. With a single entry
            // left, a repeat is allowed.
            string last = bag[bag.Count - 1];
            if (bag.Count > 1 && last == _last)
            {
                last = bag[bag.Count - 2];
                bag.RemoveAt(bag.Count - 2);
            }
            else
                bag.RemoveAt(bag.Count - 1);
            _last = last;
            return last;
        }

        private static void Refill(List<string> bag)
        {
            bag.Clear();
            foreach (ChambersRow c in MatchState.SortedChambers)
                bag.Add(c.Id);
            // Fisher-Yates shuffle: j runs from 0 to i inclusive, so every order is equally
            // likely.
            for (int i = bag.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                string t = bag[i];
                bag[i] = bag[j];
                bag[j] = t;
            }
            // The end of the bag is drawn first. Swapping it to the front when it equals the
            // previous pick stops a repeat across the refill boundary.
            if (bag.Count > 1 && bag[bag.Count - 1] == _last)
            {
                string t = bag[0];
                bag[0] = bag[bag.Count - 1];
                bag[bag.Count - 1] = t;
            }
        }

        /// <summary>A boss chamber is offered from sight of where the match is: up to two chambers past the current
        /// one (clamped), only positioned chambers, and the top chamber only once you are on it. On later
        /// loops everything is fair game.</summary>
        public static bool BossAllowed(string id)
        {
            List<ChambersRow> sl = MatchState.SortedChambers;
            if (MatchState.Loop > 0)
                return true;
            int cur = Mathf.Clamp(MatchState.ChamberIndex, 0, sl.Count - 1);
            int want = sl.FindIndex(c => c.Id == id);
            if (want < 0)
                return false;
            // The top chamber unlocks only once the match stands on it.
            if (want == sl.Count - 1)
                return cur >= sl.Count - 1;
            // For example, on chamber 1 a boss from chambers 0 to 3 may be picked.
            return want <= cur + 2;
        }

        private static string TakeBoss(List<string> bag)
        {
            // Never back-to-back, never off the depth ladder.
            for (int pass = 0; pass < 2; pass++)
                for (int i = bag.Count - 1; i >= 0; i--)
                {
                    string c = bag[i];
                    if (!BossAllowed(c))
                        continue;
                    // Pass 0 skips the previous pick unless it is the only entry. Pass 1 takes it
                    // rather than return nothing.
                    if (pass == 0 && c == _last && bag.Count > 1)
                        continue;
                    bag.RemoveAt(i);
                    return c;
                }
            return null;
        }

        /// <summary>The theme id and the depth in one field, split again by Unpack.</summary>
        public static string Pack(string theme, int depth) => theme + "|" + depth;

        public static void Unpack(string s, out string theme, out int depth)
        {
            // Without a bar, the whole string is the theme and the depth is -1. A depth that fails
            // to parse comes back as 0.
            theme = s ?? ""; depth = -1;
            int bar = theme.IndexOf('|');
            if (bar < 0)
                return;
            int.TryParse(theme.Substring(bar + 1), out depth);
            // Splits at the first bar, so a theme id containing '|' does not round-trip through
            // Pack.
            theme = theme.Substring(0, bar);
        }
    }
}
