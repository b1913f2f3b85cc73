/*
 * Builds the merged gun list once. It copies the hand-tuned rows from Sheets.Guns, then scans
 * PickupObjectDatabase for every other Gun of quality D to S. Guns that WhyBlocked rejects, or
 * whose name is already taken, are skipped; each remaining gun gets a generated row priced at its
 * tier's hand-tuned median. From the merged list, Build derives per-tier weight scales and records
 * Blocked reasons and Auto ids. It waits until the database exists and runs once after that; if it
 * throws, the list becomes a copy of the hand-tuned rows. Pandora, read from MatchState.Settings,
 * decides whether InPlay and WeightScale use the merged list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GungeonRounds.Match;
using UnityEngine;

namespace GungeonRounds.Data
{
    public static class GunPool
    {
        /// <summary>
        /// Null until Build completes or falls back. Once set, Build returns at once, and Blocked,
        /// Auto and _scale keep their contents.
        /// </summary>
        private static List<GunsRow> _all;

        /// <summary>
        /// Before the database loads, each read returns a new copy of the hand-tuned rows instead
        /// of the merged list.
        /// </summary>
        public static IList<GunsRow> All { get { Build(); return _all ?? new List<GunsRow>(Sheets.Guns); } }
        public static bool Ready { get { return _all != null; } }
        public static bool Pandora { get { return MatchState.Settings != null && MatchState.Settings.Pandora; } }

        /// <summary>
        /// With Pandora off this is the Sheets.Guns array itself, not a copy, so it has a fixed
        /// size.
        /// </summary>
        public static IList<GunsRow> InPlay { get { return Pandora ? All : (IList<GunsRow>)Sheets.Guns; } }

        /// <summary>
        /// Maps each tier name to its hand-tuned count divided by its merged count; Build fills it.
        /// </summary>
        private static readonly Dictionary<string, float> _scale = new Dictionary<string, float>();
        /// <summary>
        /// Holds one readable line per rejected gun, in the form "#id name (tier): reason".
        /// </summary>
        public static readonly List<string> Blocked = new List<string>();
        public static readonly HashSet<int> Auto = new HashSet<int>();

        /// <summary>
        /// Returns 1 when Pandora is off, the tier is null, or the tier has no scale. Example: tier
        /// B with 10 hand-tuned guns and 40 in the merged pool gives 10 / 40 = 0.25.
        /// </summary>
        public static float WeightScale(string tier)
        {
            if (!Pandora) return 1f;
            Build();
            float s;
            return tier != null && _scale.TryGetValue(tier, out s) ? s : 1f;
        }

        /// <summary>
        /// A BlockNames entry must equal the whole lowercased name. A SpawnHints entry only needs
        /// to appear inside a lowercased component type name.
        /// </summary>
        private static readonly string[] BlockNames = { "casey", "blasphemy", "glass cannon", "camera" };
        private static readonly string[] SpawnHints = { "companion", "spawnactor", "summon", "turret", "becomemimic", "spawnenemy" };

        public static void Build()
        {
            if (_all != null || PickupObjectDatabase.Instance == null || PickupObjectDatabase.Instance.Objects == null) return;
            try
            {
                var all = new List<GunsRow>(Sheets.Guns);
                var known = new HashSet<int>();
                var prices = new Dictionary<string, List<int>>();
                var handTuned = new Dictionary<string, int>();
                // A single pass records the hand-tuned pickup ids, every price per tier and the
                // hand-tuned count per tier.
                foreach (var g in Sheets.Guns)
                {
                    known.Add(g.PickupId);
                    List<int> byTier;
                    if (!prices.TryGetValue(g.Tier, out byTier)) { byTier = new List<int>(); prices[g.Tier] = byTier; }
                    byTier.Add(g.Price);
                    int n; handTuned.TryGetValue(g.Tier, out n); handTuned[g.Tier] = n + 1;
                }
                var medianByTier = new Dictionary<string, int>();
                // Sorting and then taking index Count / 2 picks the upper middle value when the
                // count is even: prices 40, 60, 80, 100 give 80.
                foreach (var kv in prices) { kv.Value.Sort(); medianByTier[kv.Key] = kv.Value[kv.Value.Count / 2]; }

                Blocked.Clear();
                Auto.Clear();
                var names = new HashSet<string>();
                // The set starts with the hand-tuned names and grows as guns are accepted, so when
                // two database guns share a name only the first is kept.
                foreach (var g in Sheets.Guns) names.Add(g.Name.ToLowerInvariant());
                int hidden = 0;
                var objs = PickupObjectDatabase.Instance.Objects;
                for (int i = 0; i < objs.Count; i++)
                {
                    var gun = objs[i] as Gun;
                    // Non-gun pickups and ids that are already hand-tuned are skipped without a
                    // Blocked entry.
                    if (gun == null || known.Contains(gun.PickupObjectId)) continue;
                    string tier = TierOf(gun.quality);
                    // Qualities outside D to S are counted in hidden but are not listed in
                    // Blocked.
                    if (tier == null) { hidden++; continue; }
                    string nm = SafeName(gun);
                    string why = WhyBlocked(gun, nm);
                    // The name clash is checked only after WhyBlocked finds nothing, so each gun
                    // gets one reason at most.
                    if (why == null && names.Contains(nm.ToLowerInvariant())) why = "same name as a gun already in the pool";
                    if (why != null) { Blocked.Add("#" + gun.PickupObjectId + " " + (string.IsNullOrEmpty(nm) ? "(no name)" : nm) + " (" + tier + "): " + why); continue; }
                    names.Add(nm.ToLowerInvariant());
                    // A tier with no hand-tuned guns has no median, so its generated guns cost 60.
                    int price; all.Add(new GunsRow { Id = "gun_" + gun.PickupObjectId, PickupId = gun.PickupObjectId, Name = nm, Tier = tier,
                        Price = medianByTier.TryGetValue(tier, out price) ? price : 60, Verified = "auto" });
                    Auto.Add(gun.PickupObjectId);
                }

                // Example: tier C with 8 hand-tuned and 12 generated guns counts 20 here and gets
                // a scale of 0.4. A tier made only of generated guns has h = 0 and gets 1.
                var poolByTier = new Dictionary<string, int>();
                foreach (var g in all) { int n; poolByTier.TryGetValue(g.Tier, out n); poolByTier[g.Tier] = n + 1; }
                _scale.Clear();
                foreach (var kv in poolByTier)
                {
                    int h; handTuned.TryGetValue(kv.Key, out h);
                    _scale[kv.Key] = h > 0 && kv.Value > 0 ? h / (float)kv.Value : 1f;
                }

                _all = all;
                var sb = new StringBuilder(); foreach (var kv in poolByTier) sb.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
                Plugin.Log.LogInfo("[guns] pool: " + all.Count + " guns (" + Sheets.Guns.Length + " hand-tuned + " + Auto.Count + " from Gungeon), " + Blocked.Count + " blocked, " + hidden + " hidden/special entries skipped; tiers:" + sb);
                foreach (var b in Blocked) Plugin.Log.LogInfo("[guns] blocked " + b);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[guns] building the pool: " + ex); _all = new List<GunsRow>(Sheets.Guns); }
        }

        /// <summary>
        /// Only the five graded qualities map to a tier. Anything else returns null, and Build
        /// counts that gun as hidden.
        /// </summary>
        private static string TierOf(PickupObject.ItemQuality q)
        {
            switch (q)
            {
                case PickupObject.ItemQuality.D: return "D";
                case PickupObject.ItemQuality.C: return "C";
                case PickupObject.ItemQuality.B: return "B";
                case PickupObject.ItemQuality.A: return "A";
                case PickupObject.ItemQuality.S: return "S";
                default: return null;
            }
        }

        /// <summary>
        /// Returns the trimmed display name. It returns an empty string when the name is empty or
        /// reading it throws, so callers never get null.
        /// </summary>
        private static string SafeName(Gun gun)
        {
            try { string n = gun.EncounterNameOrDisplayName; return string.IsNullOrEmpty(n) ? "" : n.Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the first reason that applies, or null when the gun may join the pool. The
        /// checks run in this order: missing name, blocklist, sword, then projectiles.
        /// </summary>
        private static string WhyBlocked(Gun gun, string name)
        {
            if (string.IsNullOrEmpty(name) || name.StartsWith("#")) return "no player-facing name (an internal entry)";
            string lower = name.ToLowerInvariant();
            foreach (var b in BlockNames) if (lower == b) return "named blocklist";
            if (gun.IsHeroSword) return "melee sword";

            var mods = new List<ProjectileModule>();
            // When a volley is present it replaces the single module rather than adding to it.
            if (gun.Volley != null && gun.Volley.projectiles != null) mods.AddRange(gun.Volley.projectiles);
            else if (gun.singleModule != null) mods.Add(gun.singleModule);
            bool anyProj = false;
            foreach (var mod in mods)
            {
                if (mod == null) continue;
                var projs = new List<Projectile>();
                if (mod.projectiles != null) projs.AddRange(mod.projectiles);
                // Charge projectiles are inspected too, so a gun whose only shots are charged
                // still counts as firing.
                if (mod.chargeProjectiles != null) foreach (var cp in mod.chargeProjectiles) if (cp != null && cp.Projectile != null) projs.Add(cp.Projectile);
                foreach (var proj in projs)
                {
                    if (proj == null) continue;
                    anyProj = true;
                    // The first projectile with a charm effect, or with a component whose type
                    // name contains a spawn hint, rejects the gun.
                    if (proj.AppliesCharm) return "charms enemies (does nothing to players)";
                    foreach (var comp in proj.GetComponents<Component>())
                    {
                        if (comp == null) continue;
                        string cn = comp.GetType().Name.ToLowerInvariant();
                        foreach (var hint in SpawnHints) if (cn.Contains(hint)) return "its shots spawn helpers or creatures (" + comp.GetType().Name + ")";
                    }
                }
            }
            // This is reached when every module and projectile was null or missing.
            if (!anyProj) return "fires no projectiles";
            return null;
        }
    }
}
