using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;

namespace GungeonRounds.Match
{
    /// <summary>
    /// The boss phase: a shared boss per battle that everyone fights. Each boss's health is scaled by the
    /// room's power (Power.BossHpMult) and the boss tier, and its DPS cap grows with it. Damage is tallied
    /// per slot and drives the scoring (BossScore). The battle ends when the bosses are down, when no boss
    /// turns up, when everyone is dead, or when the clock runs out.
    /// </summary>
    public static class BossStage
    {
        /// <summary>Slot -> damage dealt to the battle's boss (host-summed).</summary>
        public static readonly Dictionary<int, float> Damage = new Dictionary<int, float>();
        /// <summary>
        /// Set once the first boss is tracked. Until then, the clear check is the 25-second
        /// fallback.
        /// </summary>
        public static bool Started;
        /// <summary>The bosses tracked this battle, in the order they were found.</summary>
        public static readonly List<HealthHaver> Bosses = new List<HealthHaver>();
        /// <summary>Names for the boss line and the results ("X" or "X & Y").</summary>
        public static string BossName = "";
        /// <summary>The first live boss, or the first tracked one once all are down.</summary>
        public static HealthHaver Boss
        {
            get { foreach (var b in Bosses) if (b && b.IsAlive) return b; return Bosses.Count > 0 ? Bosses[0] : null; }
        }

        public static void Begin()
        {
            Damage.Clear();
            Bosses.Clear();
            BossName = "";
            Started = false;
            _noBossFor = 0f;
            _scanTimer = 0f;
            // SpoilGun -1 means no spoil gun.
            foreach (var f in MatchState.Fighters) { f.BossDamage = 0f; f.SpoilGun = -1; }
            BossScore.Begin();
        }

        public static void AddDamage(int slot, float dmg)
        {
            // A slot not in the map starts from 0.
            Damage.TryGetValue(slot, out float cur);
            Damage[slot] = cur + dmg;
            var f = MatchState.BySlot(slot);
            // BossDamage mirrors the running total, while Ransom gets only this hit's damage.
            if (f != null) { f.BossDamage = Damage[slot]; RelicFx.Ransom(f, dmg); }
            // Clients also forward each increment, so the host's tally covers every client.
            if (!NetSession.IsAuthority) Sync.SendBossDamage(slot, dmg);
        }

        private static readonly AccessTools.FieldRef<HealthHaver, float> DpsCapRef =
            AccessTools.FieldRefAccess<HealthHaver, float>("m_bossDpsCap");
        private static float _sendTimer, _noBossFor, _scanTimer;

        /// <summary>Track every boss in the room as it appears (not a subboss, alive, not a later phase),
        /// scale its health and DPS cap, and slow it down for the boss tier.</summary>
        public static void FindBoss()
        {
            foreach (var a in StaticReferenceManager.AllEnemies)
            {
                if (!a || !a.healthHaver || !a.healthHaver.IsBoss || a.healthHaver.IsSubboss || !a.healthHaver.IsAlive) continue;
                // Already-tracked bosses and later phases are skipped, so health is scaled only
                // once per boss.
                if (Bosses.Contains(a.healthHaver) || BossDeaths.IsLaterPhase(a)) continue;

                Bosses.Add(a.healthHaver);
                Started = true;
                // BossHpMult 1.5 and tier 1.2 give x1.8, so a 1000 HP boss becomes 1800.
                float mult = Power.BossHpMult() * MatchState.BossTierHpMult;
                // The 0.999 threshold leaves a tier speed of 1 alone despite float error.
                if (MatchState.BossTierSpeed < 0.999f) a.LocalTimeScale = MatchState.BossTierSpeed;
                float hp = a.healthHaver.GetMaxHealth() * mult;
                a.healthHaver.SetHealthMaximum(hp);
                // Current health is set to the new maximum, so the boss starts full.
                a.healthHaver.ForceSetCurrentHealth(hp);
                try
                {
                    float cap = DpsCapRef(a.healthHaver);
                    // A cap of 100 with x1.8 becomes 270; with x0.8 it becomes 150, since the
                    // multiplier is floored at 1. A cap of 0 is left alone.
                    if (cap > 0f) DpsCapRef(a.healthHaver) = cap * Mathf.Max(1f, mult) * 1.5f;
                }
                catch { }
                BossName = BossName.Length == 0 ? a.GetActorName() : BossName + " & " + a.GetActorName();
                Plugin.Log.LogInfo($"[boss] found {a.GetActorName()} hp={a.healthHaver.GetMaxHealth():0} (x{mult:0.00}; damage x{FighterHealth.BossDamageMult:0.00}; {Bosses.Count} in the room)");
            }
        }

        public static bool AnyBossAlive()
        {
            // A destroyed boss fails the Unity bool check and counts as not alive.
            foreach (var b in Bosses) if (b && b.IsAlive && !b.IsDead) return true;
            return false;
        }


        /// <summary>Negative net ids name boss attributions.</summary>
        public static int NetId(int i) { return -i; }

        /// <summary>True when the battle is over: cleared, nobody left to play it, or out of time.</summary>
        public static bool Tick(float dt, out bool cleared)
        {
            cleared = false;
            _scanTimer -= dt;
            // The timer starts at 0, so the first tick scans at once; after that, every half
            // second.
            if (_scanTimer <= 0f) { _scanTimer = 0.5f; FindBoss(); }
            // No boss turned up in time: move on as if cleared.
            if (!Started && MatchState.Clock > 25f && !GameManager.IsBossIntro)
            {
                Plugin.Log.LogWarning($"[boss] no boss turned up in {MatchState.Theme.Name}'s boss room after 25 s - moving on");
                cleared = true;
                return true;
            }
            if (Started)
            {
                // No live boss for a moment and a half is the boss being over.
                _noBossFor = AnyBossAlive() ? 0f : _noBossFor + dt;
                if (_noBossFor > 1.5f) { cleared = true; return true; }
            }
            bool alive = false;
            foreach (var h in MatchState.Fighters) if (!h.Dead && !h.Eliminated) { alive = true; break; }
            // Everyone dead or out of time ends the battle without clearing it.
            if (!alive) return true;                      // everyone died
            if (MatchState.Clock > 300f) return true;     // boss fights never run away with the clock
            return false;
        }

        public static int TopSlot()
        {
            int best = -1;
            float bestDmg = 0f;
            // Only strictly positive damage counts, so with no damage the result is -1. A tie
            // keeps the first slot enumerated.
            foreach (var kv in Damage) if (kv.Value > bestDmg) { bestDmg = kv.Value; best = kv.Key; }
            return best;                                  // -1 = nobody
        }

        /// <summary>The room's stake in this fight, for clients to mirror: the damage per slot, the points
        /// table (BossScore.WriteTable) and each boss's current and max health.</summary>
        public static byte[] PackDamage()
        {
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms))
            {
                // The slot count and each slot go out as one byte.
                w.Write((byte)Damage.Count);
                foreach (var kv in Damage) { w.Write((byte)kv.Key); w.Write(kv.Value); }
                // The points table sits between the damage and the boss health. UnpackDamage reads
                // the three in this order.
                BossScore.WriteTable(w);
                // The tracked bosses in order, with a count byte first.
                w.Write((byte)Bosses.Count);
                // A destroyed boss sends 0 and 0, which clients skip.
                foreach (var b in Bosses) { w.Write(b ? b.GetCurrentHealth() : 0f); w.Write(b ? b.GetMaxHealth() : 0f); }
                return ms.ToArray();
            }
        }

        public static void UnpackDamage(byte[] b)
        {
            var r = new PacketReader(b);
            // The host's map replaces the local one outright.
            Damage.Clear();
            // Bounds-gated like the rest of a packet's readers.
            int n = r.Count(r.ReadByte(), 5, 32, "boss damage");
            for (int i = 0; i < n; i++)
            {
                int slot = r.ReadByte();
                float d = r.ReadSingle();
                Damage[slot] = d;
                var f = MatchState.BySlot(slot);
                if (f != null) f.BossDamage = d;
            }
            // The points table rides behind the damage line; a frame may end before it.
            if (r.BaseStream.Position < r.BaseStream.Length) BossScore.ReadTable(r);

            // The bosses' health rides behind that. Clients take the host's numbers where they differ by
            // more than a rounding, and leave bosses they haven't tracked yet alone.
            if (r.BaseStream.Position >= r.BaseStream.Length || NetSession.IsAuthority) return;
            int bn = r.Count(r.ReadByte(), 8, 16, "boss health");
            // Entries are matched by position in Bosses, so both sides must have found the bosses
            // in the same order. Untracked entries are still read to keep the stream aligned.
            for (int i = 0; i < bn; i++)
            {
                float hp = r.ReadSingle(), max = r.ReadSingle();
                if (i >= Bosses.Count) continue;                 // not tracked here yet
                var hh = Bosses[i];
                if (hh == null || !hh.IsAlive || hp <= 0f || max <= 0f) continue;
                try
                {
                    // Gaps of up to 1 on max and 0.5 on current are left alone, so rounding never
                    // resets the bar.
                    if (Mathf.Abs(hh.GetMaxHealth() - max) > 1f) hh.SetHealthMaximum(max);
                    if (Mathf.Abs(hh.GetCurrentHealth() - hp) > 0.5f) hh.ForceSetCurrentHealth(hp);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[boss] health sync: {e.Message}"); }
            }
        }
    }
}
