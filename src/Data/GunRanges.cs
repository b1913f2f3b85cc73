/*
 * Gives each gun a range, where zero or less means infinite. ForPickup resolves a pickup id once
 * and caches the result. Hand-tuned guns look up their row Id in the Ranges table, falling back to
 * 15; other guns are judged by name and then by gun class. For and Reach start from the gun a
 * fighter holds, and Reach scales it by the player's RangeMultiplier stat. Label turns the base
 * range into display text.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Fighters;

namespace GungeonRounds.Data
{
    public static class GunRanges
    {
        /// <summary>
        /// IsInfinite treats any value at or below zero as infinite, so the 0f entries for
        /// sniper_rifle and composite_gun are infinite.
        /// </summary>
        public const float Infinite = 0f;
        public const float Default = 15f;

        /// <summary>
        /// Keyed by GunsRow.Id, not by pickup id. A hand-tuned gun missing from this table gets
        /// Default.
        /// </summary>
        private static readonly Dictionary<string, float> Ranges = new Dictionary<string, float>
        {
            { "rogue_special", 14f }, { "regular_shotgun", 8f }, { "machine_pistol", 11f }, { "38_special", 15f },
            { "dueling_pistol", 20f }, { "crossbow", 22f }, { "flare_gun", 14f }, { "wind_up_gun", 12f },
            { "flash_ray", 18f }, { "phoenix", 13f }, { "nail_gun", 10f }, { "m1911", 15f },
            { "colt_1851", 17f }, { "thompson_sub_machinegun", 13f }, { "winchester", 24f }, { "hegemony_carbine", 18f },
            { "trank_gun", 18f }, { "sniper_rifle", 0f }, { "laser_rifle", 22f }, { "elephant_gun", 12f },
            { "shadess_revolver", 16f }, { "siren", 12f }, { "crestfaller", 14f }, { "barrel", 10f },
            { "bundle_of_wands", 14f }, { "magnum", 20f }, { "ak_47", 18f }, { "void_marshal", 16f },
            { "hegemony_rifle", 22f }, { "grenade_launcher", 14f }, { "rpg", 26f }, { "bee_hive", 11f },
            { "shotbow", 12f }, { "big_iron", 22f }, { "jolter", 9f }, { "rattler", 15f },
            { "excaliber", 13f }, { "mine_cutter", 8f }, { "hyper_light_blaster", 20f }, { "shock_rifle", 20f },
            { "smileys_revolver", 17f }, { "face_melter", 10f }, { "thunderclap", 18f }, { "m16", 22f },
            { "dragunfire", 11f }, { "old_goldie", 9f }, { "glacier", 18f }, { "snakemaker", 14f },
            { "serious_cannon", 24f }, { "bullet_bore", 20f }, { "vulcan_cannon", 16f }, { "patriot", 17f },
            { "yari_launcher", 24f }, { "gilded_hydra", 9f }, { "fightsabre", 6f }, { "composite_gun", 0f }
        };

        /// <summary>
        /// Entries are never removed. The first result for a pickup id stays, including a Default
        /// from a failed lookup.
        /// </summary>
        private static readonly Dictionary<int, float> _byPickup = new Dictionary<int, float>();

        public static float ForPickup(int pickupId)
        {
            float memo;
            if (_byPickup.TryGetValue(pickupId, out memo)) return memo;
            float r = Default;
            bool known = false;
            // The first hand-tuned row with a matching PickupId decides the range.
            foreach (var g in Sheets.Guns)
            {
                if (g.PickupId != pickupId) continue;
                float v; r = Ranges.TryGetValue(g.Id, out v) ? v : Default;
                known = true;
                break;
            }
            if (!known) r = ByClass(PickupObjectDatabase.GetById(pickupId) as Gun);
            _byPickup[pickupId] = r;
            return r;
        }

        /// <summary>
        /// The name test runs before the class switch, so any gun whose name contains "sniper" or
        /// "railgun" gets 30 whatever its class. A null gun or an unlisted class gets Default.
        /// </summary>
        private static float ByClass(Gun gun)
        {
            if (gun == null) return Default;
            string n = ((gun.EncounterNameOrDisplayName ?? "").ToLowerInvariant());
            if (n.Contains("sniper") || n.Contains("railgun")) return 30f;
            switch (gun.gunClass)
            {
                case GunClass.SHOTGUN: return 9f;
                case GunClass.BEAM: return 12f;
                case GunClass.PISTOL: return 15f;
                case GunClass.FULLAUTO: return 14f;
                case GunClass.RIFLE: return 22f;
                case GunClass.CHARM: return 20f;
                case GunClass.EXPLOSIVE: return 18f;
                case GunClass.FIRE: return 10f;
                case GunClass.ICE: return 14f;
                case GunClass.POISON: return 12f;
                case GunClass.SILLY: return 13f;
                case GunClass.SHITTY: return 12f;
                default: return Default;
            }
        }

        /// <summary>
        /// Returns Default when the fighter is null, has no body, or holds no gun.
        /// </summary>
        public static float For(Fighter f)
        {
            var gun = f != null && f.HasBody ? f.Pc.CurrentGun : null;
            return gun != null ? ForPickup(gun.PickupObjectId) : Default;
        }

        /// <summary>
        /// Infinite ranges are returned unchanged. Example: base 15 with a multiplier of 4 is
        /// clamped to 3 and gives 45; a multiplier of 0.1 becomes 0.3 and gives 4.5. If reading the
        /// stat throws, the multiplier stays 1.
        /// </summary>
        public static float Reach(Fighter f)
        {
            float baseRange = For(f);
            if (IsInfinite(baseRange) || f == null || !f.HasBody) return baseRange;
            float mult = 1f;
            try { mult = f.Pc.stats.GetStatValue(PlayerStats.StatType.RangeMultiplier); } catch { }
            return baseRange * UnityEngine.Mathf.Clamp(mult, 0.3f, 3f);
        }

        public static bool IsInfinite(float range) { return range <= 0f; }

        /// <summary>
        /// Uses the unscaled range, whatever the holder's stats: 22 gives "RANGE 22" and 0 gives
        /// "INFINITE RANGE".
        /// </summary>
        public static string Label(int pickupId)
        {
            float r = ForPickup(pickupId);
            return IsInfinite(r) ? "INFINITE RANGE" : "RANGE " + UnityEngine.Mathf.RoundToInt(r);
        }
    }
}
