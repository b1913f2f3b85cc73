/*
 * Decides which third-tier builds a fighter has reached by matching sheet rows against the
 * fighter's relics, guns and cards, and announces each newly reached one only once per fighter.
 * Check keeps a per-fighter set of announced ids that lasts until Reset clears it. Each new id
 * triggers a log line, a banner, a sound and particle bursts, and one cosmetics refresh follows.
 */
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat {
  // Ascensions: third-tier builds. Reaching one shows a banner for that player, plays a sound and
  // bursts particles on the player.
  public static class Ascensions {
    /// <summary>
    /// Ids already announced, per fighter. A fighter with no entry has seen nothing, and only Reset
    /// empties this.
    /// </summary>
    static readonly Dictionary<Fighter, HashSet<string>> _seen = new Dictionary<Fighter, HashSet<string>>();

    /// <summary>
    /// Each entry of Needs is an AND clause, and '|' separates ORed alternatives within it. For
    /// example "relic:x|gun:5" is met by that relic or by gun id 5. An empty Needs list is met by
    /// anyone.
    /// </summary>
    public static bool Meets(Fighter f, AscensionsRow a) {
      foreach (string need in a.Needs) {
        bool group = false;
        foreach (string alt in need.Split('|')) { if (Has(f, alt.Trim())) { group = true; break; } }
        if (!group) return false;
      }
      return true;
    }

    // Needs tokens are "relic:<id>", "gun:<id>", or a card id.
    static bool Has(Fighter f, string item) {
      if (item.StartsWith("relic:")) return f.HasRelic(item.Substring(6));
      // A gun token whose id is not an integer counts as not held rather than throwing.
      if (item.StartsWith("gun:")) { int g; return int.TryParse(item.Substring(4), out g) && f.Guns.Contains(g); }
      return f.CardCount(item) > 0;
    }

    public static List<AscensionsRow> For(Fighter f) {
      List<AscensionsRow> list = new List<AscensionsRow>();
      // Keeps sheet order and returns an empty list when nothing matches.
      foreach (AscensionsRow a in Sheets.Ascensions) if (Meets(f, a)) list.Add(a);
      return list;
    }

    public static AscensionsRow Row(string id) {
      foreach (AscensionsRow a in Sheets.Ascensions) if (a.Id == id) return a;
      // Null when no row has that id.
      return null;
    }

    // The banner shows once per ascension; a newly reached one refreshes the cosmetics.
    public static void Check(Fighter f) {
      HashSet<string> seen;
      if (!_seen.TryGetValue(f, out seen)) { seen = new HashSet<string>(); _seen[f] = seen; }
      bool fresh = false;
      foreach (AscensionsRow a in GunBuild.For(f).Ascensions) {
        // HashSet.Add returns false for an id already recorded, so repeated checks skip it.
        if (!seen.Add(a.Id)) continue;
        fresh = true;
        Plugin.Log.LogInfo("[ascension] " + f.Name + ": " + a.Name);
        Hud.AscensionBanner(f, a);
        // Without a body the sound gets null and the bursts below are skipped.
        Sfx.Ascend(f.HasBody ? f.Pc.gameObject : null);
        if (f.HasBody) {
          Color tint = Gfx.Hex(a.ColorHex);
          Particles.Burst(f.Center, tint, 46, 9f, 1.2f, 0.16f, Particles.Shape.Spark, Vector2.up, 360f,
                          -2f, 2f, true, -1.5f);
          Particles.Burst(f.Center, Color.white, 20, 5f, 0.8f, 0.2f, Particles.Shape.Dot, Vector2.up, 120f,
                          -3f, 1f, true, -1.5f);
        }
      }
      // Runs once after the loop, however many ascensions were newly reached.
      if (fresh) Cosmetics.Refresh(f);
    }

    public static void Reset() { _seen.Clear(); }
  }
}
