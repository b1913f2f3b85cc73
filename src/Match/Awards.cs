/*
 * Ranks the fighters in MatchState against a fixed table of award definitions and picks a few
 * winners, then turns them into one text block and back. Pick scores each definition across all
 * fighters, drops ties and scores under the threshold, and limits both the total and how many
 * awards one fighter may hold. Pack flattens the result to Title|Slot|Line rows. Apply parses such
 * a block into Current, clearing it first, so Current holds only the last applied set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GungeonRounds.Fighters;
using UnityEngine;

namespace GungeonRounds.Match
{
    // The after-match superlatives: per-fighter match stats ranked, each with a
    // line of copy. Unearned awards are skipped, not handed around.
    public static class Awards
    {
        public const float RevealGap = 1.1f;

        /// <summary>
        /// One chosen superlative: its title, the winner's Slot, and the finished line of copy
        /// already filled in with their score.
        /// </summary>
        public sealed class Award { public string Title; public int Slot; public string Line; }

        sealed class Def
        {
            public string Title;
            public int Min;                  // earned threshold
            public Func<Fighter, int> Score;
            public Func<Fighter, int, string> Line;
            public bool Lowest;              // lowest score wins and the threshold is skipped
        }

        /// <summary>
        /// Pick walks this array top to bottom in each pass, so when the cap runs out the later
        /// entries are the ones left out. A Min of 0 still needs a score of at least 1, except for
        /// Lowest entries.
        /// </summary>
        static readonly Def[] Defs = {
            new Def { Title = "GUARDIAN ANGEL", Min = 2, Score = f => f.Revives,
                Line = (f, n) => "picked up " + n + " fallen teammates" },
            new Def { Title = "SHOWBOAT", Min = 4, Score = f => f.Taunts,
                Line = (f, n) => "taunted " + n + " times. Read the room." },
            new Def { Title = "PIT ENTHUSIAST", Min = 2, Score = f => f.PitFalls,
                Line = (f, n) => "jumped into " + n + " pits all by themselves" },
            new Def { Title = "THIS IS SPARTA", Min = 1, Score = f => f.PitKills,
                Line = (f, n) => "kicked " + n + (n == 1 ? " rival" : " rivals") + " into the abyss" },
            new Def { Title = "PUNCHING BAG", Min = 3, Score = MaxKilledBy,
                Line = (f, n) => "killed " + n + " times by " + NameOf(TopKiller(f)) },
            new Def { Title = "PACIFIST", Min = 0, Score = f => (f.TotalKills == 0 && AnyKills()) ? 1 : 0,
                Line = (f, n) => "didn't kill a single gunslinger" },
            new Def { Title = "BOSS SNACK", Min = 2, Score = f => f.BossDeaths,
                Line = (f, n) => "the boss ate them " + n + " times" },
            new Def { Title = "EVERYONE'S NEMESIS", Min = 2, Score = NemesisOf,
                Line = (f, n) => "the nemesis of " + n + " gunslingers" },
            new Def { Title = "VENGEFUL", Min = 1, Score = f => f.Revenges,
                Line = (f, n) => "got REVENGE " + n + (n == 1 ? " time" : " times") },
            new Def { Title = "BIG SPENDER", Min = 100, Score = f => f.Spent,
                Line = (f, n) => "blew $" + n + " in the shop" },
            new Def { Title = "PIGGY BANK", Min = 30, Score = f => f.Bank,
                Line = (f, n) => "left $" + n + " sitting in the bank" },
            new Def { Title = "BOUNTY HUNTER", Min = 1, Score = f => f.BountiesClaimed,
                Line = (f, n) => "cashed in " + n + (n == 1 ? " bounty" : " bounties") },
            new Def { Title = "TREASURE HUNTER", Min = 2, Score = f => f.ChestsOpened,
                Line = (f, n) => "cracked open " + n + " chests" },
            new Def { Title = "GOLD DIGGER", Min = 50, Score = f => f.GoldDug,
                Line = (f, n) => "dug up $" + n + " of gold" },
            new Def { Title = "LONE GUNSLINGER", Min = 2, Score = f => f.LastStands,
                Line = (f, n) => "made " + n + " last stands" },
            new Def { Title = "TRIGGER HAPPY", Min = 3, Score = f => f.TotalKills,
                Line = (f, n) => n + " gunslingers gunned down" },
            new Def { Title = "CANNON FODDER", Min = 3, Score = f => f.Deaths,
                Line = (f, n) => "died " + n + " times and kept coming" },
            new Def { Title = "CHEAPSKATE", Min = 0, Score = f => f.Spent, Lowest = true,
                Line = (f, n) => n == 0 ? "never spent a single coin" : "spent only $" + n + " all match" },
        };

        /// <summary>
        /// The most deaths this fighter took from any single killer; 0 when KillsBy is empty or all
        /// zero.
        /// </summary>
        static int MaxKilledBy(Fighter f) { int m = 0; for (int i = 0; i < f.KillsBy.Length; i++) m = Mathf.Max(m, f.KillsBy[i]); return m; }
        /// <summary>
        /// Returns the index of the first entry with the largest count, and NameOf treats it as a
        /// slot; stays -1 when every entry is 0. PUNCHING BAG needs a maximum of at least 3, so its
        /// line only calls this when a killer exists.
        /// </summary>
        static int TopKiller(Fighter f) { int w = -1, m = 0; for (int i = 0; i < f.KillsBy.Length; i++) if (f.KillsBy[i] > m) { w = i; m = f.KillsBy[i]; } return w; }
        /// <summary>
        /// Counts the other fighters whose Nemesis is this fighter's slot.
        /// </summary>
        static int NemesisOf(Fighter f) { int n = 0; foreach (var o in MatchState.Fighters) if (o != f && o.Nemesis == f.Slot) n++; return n; }
        /// <summary>
        /// PACIFIST uses this so that zero kills only scores 1 when some other fighter did kill.
        /// </summary>
        static bool AnyKills() { foreach (var f in MatchState.Fighters) if (f.TotalKills > 0) return true; return false; }
        public static string NameOf(int slot) { var f = MatchState.BySlot(slot); return f == null ? "someone" : f.Name; }

        public static readonly List<Award> Current = new List<Award>();

        public static List<Award> Pick()
        {
            var list = new List<Award>();
            var fs = MatchState.Fighters;
            if (fs.Count == 0) return list;
            // Cap by player count too: up to 4, fewer for small matches.
            int cap = Mathf.Min(4, Mathf.Max(2, fs.Count));
            var awarded = new HashSet<int>();    // one superlative max per player
            var taken = new HashSet<string>();   // no duplicate award titles
            // Two passes so no superlative goes unwon while early, strict thresholds
            // spend the whole cap: earn everyone ONE first, then let second titles in.
            for (int pass = 0; pass < 2 && list.Count < cap; pass++)
            {
                foreach (var d in Defs)
                {
                    if (list.Count >= cap) break;
                    if (taken.Contains(d.Title)) continue;
                    Fighter best = null; int bestN = 0; bool tie = false;
                    foreach (var f in fs)
                    {
                        int n = d.Score(f);
                        // The first fighter seeds best. A strictly better score takes over and
                        // clears tie, and an equal score sets tie. Scores 3, 3, 5 give 5 with no
                        // tie. Scores 5, 3, 5 leave the tie standing, so nobody gets the award.
                        if (best == null || (d.Lowest ? n < bestN : n > bestN)) { best = f; bestN = n; tie = false; }
                        else if (n == bestN) tie = true;
                    }
                    if (best == null || tie) continue;
                    // The threshold is max(1, Min), so PACIFIST with Min 0 still needs its score
                    // of 1.
                    if (!d.Lowest && bestN < Mathf.Max(1, d.Min)) continue;
                    if (d.Lowest && fs.Count < 2) continue;     // nobody to tie against
                    // In the first pass a fighter who already holds an award is skipped, and the
                    // title stays free for the second pass, where the same leader can take it as a
                    // second award.
                    if (pass == 0 && awarded.Contains(best.Slot)) continue;
                    taken.Add(d.Title); awarded.Add(best.Slot);
                    list.Add(new Award { Title = d.Title, Slot = best.Slot, Line = d.Line(best, bestN) });
                }
            }
            return list;
        }

        // One line per award: Title|Slot|Line.
        public static string Pack(List<Award> list)
        {
            var sb = new StringBuilder();
            foreach (var a in list)
            {
                if (sb.Length > 0) sb.Append('\n');
                // Pipes are stripped from the title and line, and newlines in the line become
                // spaces, because Apply splits rows on '\n' and fields on '|'.
                sb.Append(a.Title.Replace("|", "")).Append('|').Append(a.Slot).Append('|').Append(a.Line.Replace("|", "").Replace("\n", " "));
            }
            return sb.ToString();
        }

        public static void Apply(string packed)
        {
            Current.Clear();
            if (string.IsNullOrEmpty(packed)) return;
            foreach (var line in packed.Split('\n'))
            {
                var p = line.Split('|');
                // Rows that don't have exactly three fields, or whose slot isn't numeric, are
                // skipped. At most six awards are kept.
                if (p.Length == 3 && int.TryParse(p[1], out int slot) && Current.Count < 6)
                    Current.Add(new Award { Title = p[0], Slot = slot, Line = p[2] });
            }
            foreach (var a in Current) Plugin.Log.LogInfo("[awards] " + a.Title + ": " + NameOf(a.Slot) + " - " + a.Line);
        }
    }
}
