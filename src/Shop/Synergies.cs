using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Shop
{
    // Card combos: the synergy rows a fighter's build holds, announced once each as they appear.
    public static class Synergies
    {
        public static void Reset() { _known.Clear(); }

        // Called after cards land. Announces only what's new: a banner for the local
        // player, a toast for everyone else.
        public static void Check(Fighter f)
        {
            if (f == null) return;
            HashSet<string> seen;
            // Each fighter keeps its own set of synergy ids that have already been announced. The
            // set lasts until Reset.
            if (!_known.TryGetValue(f, out seen)) _known[f] = seen = new HashSet<string>();
            foreach (SynergiesRow s in GunBuild.For(f).Synergies)
            {
                // Add returns false for an id already announced, so each synergy is announced at
                // most once per fighter.
                if (!seen.Add(s.Id)) continue;
                Color c = Gfx.Hex(s.ColorHex);
                if (f.IsLocalHuman) { Sfx.Synergy(null); Hud.Banner("SYNERGY: " + s.Name, c, 3f, s.Description); }
                else Hud.Toast(f.Name + " unlocked " + s.Name);
            }
        }

        public static string Describe(Fighter f)
        {
            List<SynergiesRow> rows = GunBuild.For(f).Synergies;
            // With no synergies this returns an empty string, not null.
            if (rows.Count == 0) return "";
            List<string> names = new List<string>();
            foreach (SynergiesRow s in rows) names.Add(s.Name);
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Keyed by Fighter reference. Entries are held until Reset clears them.
        /// </summary>
        static readonly Dictionary<Fighter, HashSet<string>> _known = new Dictionary<Fighter, HashSet<string>>();
    }
}
