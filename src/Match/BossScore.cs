using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using Random = System.Random;

namespace GungeonRounds.Match
{
    /// <summary>
    /// The boss phase's scoring. Everyone fights the same boss (BossStage). Points come from the fighter's
    /// share of the damage, dodges, blocks and time alive, and dying costs points. After the fight the host
    /// ranks the table, and each fighter picks a spoil: a relic, a gun or a card. A gun offer can also be
    /// sold for cash. The ranking and the spoils are the host's. Clients send their own counters
    /// (Sync.SendBossScore).
    /// </summary>
    public static class BossScore
    {
        /// <summary>Which kind of spoil a fighter chose.</summary>
        public enum Spoil : byte { None, Relic, Gun, Card, Money }

        /// <summary>
        /// One delegate per controller, kept so Unhook can remove the same instance; a fresh lambda
        /// would not unsubscribe.
        /// </summary>
        private static readonly Dictionary<PlayerController, Action<Projectile>> _dodgeHooks = new Dictionary<PlayerController, Action<Projectile>>();
        /// <summary>
        /// Projectile instance id to the Time.time it was counted, so one bullet counts as a dodge
        /// only once.
        /// </summary>
        private static readonly Dictionary<int, float> _dodged = new Dictionary<int, float>();
        /// <summary>
        /// Scratch list reused by the pruning pass, because a Dictionary can't be changed while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<int> _old = new List<int>();
        private static float _sendTimer;

        /// <summary>
        /// No points are counted outside the boss phase or during the boss intro.
        /// </summary>
        public static bool Counting => MatchState.Active && MatchState.Phase == Phase.Boss && !GameManager.IsBossIntro;

        public static void Begin()
        {
            foreach (var f in MatchState.Fighters) f.BossPts.Clear();
            _dodged.Clear();
            _sendTimer = 0f;
        }

        /// <summary>Each frame, for own fighters with a body: time alive and the dodge hook. Old dodge ids
        /// are pruned. Once a second the host computes the damage points and a client sends its own
        /// counters.</summary>
        public static void Tick(float dt)
        {
            if (!Counting) return;
            foreach (var f in MatchState.Fighters)
                if (f.IsMine && f.HasBody)
                {
                    // Time alive only runs while the fighter is neither dead nor eliminated.
                    if (!f.Dead && !f.Eliminated) f.BossPts.AliveS += dt;
                    // Called every frame but a no-op once the controller is hooked, so a body that
                    // appears later still gets hooked.
                    Hook(f);
                }
            // Pruning only starts above 64 ids. Ids counted within the last 2 seconds are kept, so
            // a bullet that fires the event again shortly after is still deduplicated.
            if (_dodged.Count > 64)
            {
                _old.Clear();
                foreach (var kv in _dodged) if (Time.time - kv.Value > 2f) _old.Add(kv.Key);
                foreach (var i in _old) _dodged.Remove(i);
            }

            // Once per second, not per frame: the host recomputes damage points and a client sends
            // its own counters.
            _sendTimer += dt;
            if (_sendTimer < 1f) return;
            _sendTimer = 0f;
            if (NetSession.IsAuthority) HostDamagePoints();
            else foreach (var f in MatchState.Fighters) if (f.IsMine) Sync.SendBossScore(f);
        }

        private static void Hook(Fighter f)
        {
            var pc = f.Pc;
            if (pc == null || _dodgeHooks.ContainsKey(pc)) return;
            // The closure captures this fighter, so a dodge is credited to the fighter whose
            // controller raised it.
            Action<Projectile> h = p => OnDodged(f, p);
            pc.OnDodgedProjectile += h;
            _dodgeHooks[pc] = h;
        }

        public static void Unhook()
        {
            // The Unity bool check skips controllers already destroyed; the map is cleared either
            // way.
            foreach (var kv in _dodgeHooks) if (kv.Key) kv.Key.OnDodgedProjectile -= kv.Value;
            _dodgeHooks.Clear();
        }

        /// <summary>Hooks: a boss hit on a player, a status effect or burst (host-side), a dodged enemy
        /// bullet and a blocked one.</summary>
        public static void OnBossHit(Fighter f)
        {
            // Only the owner counts its hits; a client's counts reach the host through
            // Sync.SendBossScore.
            if (Counting && f != null && f.IsMine) f.BossPts.Hits++;
        }
        public static void OnBossStatus(Fighter f, bool burst)
        {
            // Status hits and bursts are counted only on the host.
            if (!Counting || f == null || !NetSession.IsAuthority) return;
            if (burst) f.BossPts.Bursts++;
            else f.BossPts.StatusHits++;
        }
        public static void OnDodged(Fighter f, Projectile p)
        {
            // Only bullets owned by an AIActor count, so fighters' own shots never score dodges.
            if (!Counting || f == null || !f.IsMine || p == null || !(p.Owner is AIActor)) return;
            int id = p.GetInstanceID();
            if (_dodged.ContainsKey(id)) return;
            _dodged[id] = Time.time;
            var pts = f.BossPts;
            pts.Dodges++;
            // The popup stops after the 30th dodge (30 * 4 = 120); the count keeps rising.
            if (f.IsLocalHuman && pts.Dodges * 4f <= 120f) Hud.WorldText(f.Center + new Vector2(0f, 1.6f), "DODGE +" + Mathf.RoundToInt(4f), new Color(0.75f, 0.95f, 1f), 0.6f, 16);
        }
        public static void OnBlocked(Fighter f)
        {
            if (Counting && f != null && f.IsMine) f.BossPts.Blocks++;
        }

        /// <summary>Dying costs 40 points plus a quarter of the fighter's lead over the lowest total. A
        /// client sends its counters right away.</summary>
        public static void OnDeath(Fighter f)
        {
            if (!Counting || f == null || !f.IsMine) return;
            // The lowest Total in the room. The int.MaxValue guard treats an empty room as a
            // lowest total of 0.
            int best = int.MaxValue;
            foreach (var g in MatchState.Fighters) best = Mathf.Min(best, g.BossPts.Total);
            float lead = Mathf.Max(0f, f.BossPts.Total - (best == int.MaxValue ? 0 : best));
            // Totals 200 and 80: the leader dying pays 40 + 0.25 * 120 = 70, and the lowest
            // fighter pays the flat 40.
            float cost = 40f + 0.25f * lead;
            f.BossPts.Deaths++;
            f.BossPts.Penalty += cost;
            if (f.IsLocalHuman) Hud.WorldText(f.Center + new Vector2(0f, 1.8f), "-" + Mathf.RoundToInt(cost) + " PTS", new Color(1f, 0.45f, 0.35f), 1.4f, 20);
            // Sent at once so the penalty doesn't wait for the once-a-second send.
            if (!NetSession.IsAuthority) Sync.SendBossScore(f);
        }

        /// <summary>Host-side: the damage points are 400 times the square root of the fighter's share of
        /// the room's total damage on the boss.</summary>
        public static void HostDamagePoints()
        {
            float all = 0f;
            // Negative tallies are clamped to 0. When the room total is 0, everyone's damage
            // points are 0 and no division happens.
            foreach (var kv in BossStage.Damage) all += Mathf.Max(0f, kv.Value);
            foreach (var f in MatchState.Fighters)
            {
                BossStage.Damage.TryGetValue(f.Slot, out var d);
                // The square root flattens the spread. With 900 and 100 damage, the shares 0.9 and
                // 0.1 give about 379 and 126 points.
                f.BossPts.DamagePts = all > 0f ? 400f * Mathf.Sqrt(Mathf.Max(0f, d) / all) : 0f;
            }
        }

        /// <summary>The fighters in order: by place once the host has placed all of them, otherwise by
        /// points and then by damage.</summary>
        public static List<Fighter> Standings()
        {
            var list = new List<Fighter>(MatchState.Fighters);
            // Place ordering is used only when the list isn't empty and every fighter has Place >=
            // 0; one unplaced fighter falls back to points.
            bool placed = list.Count > 0;
            foreach (var f in list) if (f.BossPts.Place < 0) { placed = false; break; }
            // Descending by Total, then by boss damage. List.Sort is not stable, so full ties come
            // out in no set order.
            list.Sort((a, b) =>
            {
                if (placed) return a.BossPts.Place.CompareTo(b.BossPts.Place);
                int c = b.BossPts.Total.CompareTo(a.BossPts.Total);
                return c != 0 ? c : b.BossDamage.CompareTo(a.BossDamage);
            });
            return list;
        }

        /// <summary>Host-side: score the room, rank it, give the winner a round win, and offer each fighter
        /// the spoil categories. The seed drives the spoil picks.</summary>
        public static void HostReward(int seed)
        {
            // Refreshes DamagePts before Standings sorts.
            HostDamagePoints();
            // Every second-step offer draws from this generator in the order the picks arrive, so
            // the same seed and pick order give the same offers.
            _spoilRng = new Random(seed ^ 0x5B011);
            var standings = Standings();
            for (int i = 0; i < standings.Count; i++)
            {
                var f = standings[i];
                // Once every fighter has a Place, later Standings calls return this order.
                f.BossPts.Place = i;
                f.BossPts.Reward = 0;
                f.BossPts.Lucky = false;
                // Only first place gets the round win.
                if (i == 0) f.RoundWins++;
                f.RelicChoice = Categories(f);
                // Each fighter's category step is sent as soon as it is set.
                Sync.SendShopState(f);
            }
        }

        /// <summary>The first step: which kind of spoil. No relic entry when there is no relic left to
        /// offer.</summary>
        private static string[] Categories(Fighter f)
        {
            // A throwaway Random(1) only tests whether any relic is left, so _spoilRng isn't
            // advanced. The null keeps the gun at index 1 and the card at 2.
            return new[] { RelicOptions(f, new Random(1)) != null ? PickRelic : null, PickGun, PickCard };
        }

        // ---------------------------------------------------------------- gun and card picks

        /// <summary>The entries of the first step.</summary>
        public const string PickRelic = "@relic", PickGun = "@gun", PickCard = "@card";

        /// <summary>Pick indexes from here on sell the gun offer at index - CashIndex for cash.</summary>
        public const int CashIndex = 100;

        /// <summary>True while the choice is still the first step.</summary>
        public static bool IsCategoryStep(string[] choice)
        {
            if (choice == null) return false;
            // Any "@" entry marks the first step. Second-step entries are "g:", "c:" or relic ids.
            foreach (var c in choice) if (c != null && c.StartsWith("@")) return true;
            return false;
        }

        /// <summary>Up to three relic ids the fighter doesn't carry yet, or null when there are none.</summary>
        private static string[] RelicOptions(Fighter f, Random rng)
        {
            var mine = new List<string>();
            foreach (var r in Sheets.Relics) if (!f.HasRelic(r.Id)) mine.Add(r.Id);
            if (mine.Count == 0) return null;
            var list = new List<string>();
            // Drawn without replacement; fewer than three candidates are all returned.
            while (list.Count < 3 && mine.Count > 0)
            {
                int i = rng.Next(mine.Count);
                list.Add(mine[i]);
                mine.RemoveAt(i);
            }
            return list.ToArray();
        }

        /// <summary>Which boss of the match this is, counting from one.</summary>
        private static int BossNumber => Mathf.Max(1, MatchState.Stage / 3);

        /// <summary>Up to three guns in play that the fighter doesn't own: one from the top tier if there
        /// is one, the rest from the middle tier, topped up from the lower tiers. The first boss uses one
        /// tier lower than the later ones. Starters are never offered.</summary>
        private static string[] GunOptions(Fighter f, Random rng)
        {
            bool early = BossNumber <= 1;
            string top = early ? "A" : "S";
            string mid = early ? "B" : "A";
            string[] low = early ? new[] { "C" } : new[] { "B", "C" };
            var tops = new List<GunsRow>();
            var rest = new List<GunsRow>();
            foreach (var g in GunPool.InPlay)
            {
                if (g.Tier == "starter" || f.Guns.Contains(g.PickupId)) continue;
                if (g.Tier == top) tops.Add(g);
                else if (g.Tier == mid) rest.Add(g);
            }
            var list = new List<string>();
            // At most one top-tier gun is guaranteed. The top-tier guns left over rejoin the pool
            // for the other slots.
            if (tops.Count > 0) { int i = rng.Next(tops.Count); list.Add("g:" + tops[i].PickupId); tops.RemoveAt(i); }
            rest.AddRange(tops);
            foreach (var tier in low)
            {
                // Lower tiers are added only while the pool is short of the open slots. After one
                // S pick with a single A gun, the B guns are added; C guns follow only if there is
                // still a shortfall.
                if (rest.Count >= 3 - list.Count) break;
                foreach (var g in GunPool.InPlay) if (g.Tier == tier && !f.Guns.Contains(g.PickupId)) rest.Add(g);
            }
            while (list.Count < 3 && rest.Count > 0)
            {
                int i = rng.Next(rest.Count);
                list.Add("g:" + rest[i].PickupId);
                rest.RemoveAt(i);
            }
            // Null makes HostPick reject this category and leave the first step open.
            return list.Count == 0 ? null : list.ToArray();
        }

        /// <summary>Up to three cards that aren't common and are unlocked at this stage (PowerCurve),
        /// weighted by their rarity's GunShop.BandWeight. At most one of rarity rank 3 or higher.</summary>
        private static string[] CardOptions(Fighter f, Random rng)
        {
            var pool = new List<CardsRow>();
            var weight = new List<float>();
            foreach (var c in Sheets.Cards)
            {
                if (c.Rarity == "common" || !PowerCurve.Unlocked(c, MatchState.Stage)) continue;
                var r = System.Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
                // A rarity missing from Sheets.Rarities gets weight 0, and its cards are skipped.
                float w = r == null ? 0f : GunShop.BandWeight(r.WeightEarly, r.WeightMid, r.WeightLate, MatchState.Stage);
                if (w <= 0f) continue;
                pool.Add(c);
                weight.Add(w);
            }
            var list = new List<string>();
            bool big = false;
            while (list.Count < 3 && pool.Count > 0)
            {
                float total = 0f;
                foreach (float w in weight) total += w;
                // Weighted roll. With weights 3 and 1 the total is 4: a roll of 2.5 lands on index
                // 0, and 3.5 passes it to index 1.
                double roll = rng.NextDouble() * total;
                int i = 0;
                // The loop stops before the last index, which is the fallback if float rounding
                // leaves the roll above 0.
                for (; i < weight.Count - 1; i++) { roll -= weight[i]; if (roll <= 0.0) break; }
                var pick = pool[i];
                // Removed before the rank check, so a second rank-3 card is discarded for good.
                // The pool shrinks on every pass, so the loop always ends.
                pool.RemoveAt(i);
                weight.RemoveAt(i);
                if (GunBuild.RarityRank(pick.Rarity) >= 3) { if (big) continue; big = true; }
                list.Add("c:" + pick.Id);
            }
            return list.Count == 0 ? null : list.ToArray();
        }

        // ---------------------------------------------------------------- picking a place

        /// <summary>Host-side: consume a pick. An index from CashIndex on sells that gun offer for its sell
        /// value; a @ entry opens that category's second step in RelicChoice; a gun entry adds the gun
        /// (SpoilGun names it, and a fighter with a body gets the loadout applied now); a card entry adds
        /// the card and reapplies the card effects; anything else is a relic the fighter doesn't have
        /// yet.</summary>
        public static bool HostPick(Fighter f, int index)
        {
            if (f == null || f.RelicChoice == null) return false;
            // Cash instead of a gun offer.
            if (index >= CashIndex && index - CashIndex < f.RelicChoice.Length)
            {
                string entry = f.RelicChoice[index - CashIndex];
                if (entry == null || !entry.StartsWith("g:") || !int.TryParse(entry.Substring(2), out int pid)) return false;
                int pay = SpoilCash(pid);
                // The choice is cleared before paying, so one offer can't be cashed twice.
                f.RelicChoice = null;
                Wallet.Earn(f, pay, Wallet.Reason.BossPlace);
                Plugin.Log.LogInfo($"[spoils] {f.Name} took ${pay} instead of the {Shop.GunShop.Row(pid)?.Name ?? entry}");
                return true;
            }
            // A null slot, such as a missing relic category, is rejected.
            if (index < 0 || index >= f.RelicChoice.Length || f.RelicChoice[index] == null) return false;
            string id = f.RelicChoice[index];
            if (id.StartsWith("@"))
            {
                string[] next = id == PickRelic ? RelicOptions(f, _spoilRng) : id == PickGun ? GunOptions(f, _spoilRng) : CardOptions(f, _spoilRng);
                // With nothing to offer, the choice is left as it was so another category can be
                // picked.
                if (next == null) return false;
                f.RelicChoice = next;
                f.BossPts.Reward = id == PickRelic ? (byte)Spoil.Relic : id == PickGun ? (byte)Spoil.Gun : (byte)Spoil.Card;
                Plugin.Log.LogInfo($"[spoils] {f.Name} chose {id.Substring(1)}s: {string.Join(", ", next)}");
                return true;
            }
            if (id.StartsWith("g:"))
            {
                if (!int.TryParse(id.Substring(2), out int pid)) return false;
                // Cleared before the grant, so the gun can't be taken twice.
                f.RelicChoice = null;
                Shop.GunShop.AddOwned(f, pid);
                f.SpoilGun = pid;
                if (f.HasBody) Shop.GunShop.ApplyLoadout(f);             // already in the fight: swap it in
                var row = Shop.GunShop.Row(pid);
                Plugin.Log.LogInfo($"[spoils] {f.Name} took the {(row != null ? row.Name : id)}");
                return true;
            }
            if (id.StartsWith("c:"))
            {
                string card = id.Substring(2);
                // An unknown card is rejected before the choice is cleared, so the fighter can
                // pick again.
                if (Shop.CardEffects.Card(card) == null) return false;
                f.RelicChoice = null;
                // Cards stack: each pick adds one to the count.
                f.Cards[card] = f.CardCount(card) + 1;
                Shop.CardEffects.Apply(f);
                Plugin.Log.LogInfo($"[spoils] {f.Name} took {Shop.CardEffects.Card(card).Name}");
                return true;
            }
            // An already-held relic returns false and leaves the choice open.
            if (f.HasRelic(id)) return false;
            f.RelicChoice = null;
            f.Relics.Add(id);
            Relics.OnGained(f, id);
            if (f.IsLocalHuman)
            {
                Sfx.RelicGet();
                Hud.RelicBanner(id);
            }
            var row2 = Relics.Row(id);
            Plugin.Log.LogInfo($"[spoils] {f.Name} took {(row2 != null ? row2.Name : id)}");
            return true;
        }

        /// <summary>What selling a gun offer pays: the shop's sell value of the gun.</summary>
        public static int SpoilCash(int pickupId) { return Shop.GunShop.SellValue(pickupId); }

        /// <summary>Host-side: pick at random among the open entries, for up to three steps, until the
        /// choice is settled. A choice with nothing open, or a pick that fails, is dropped.</summary>
        public static void AutoPick(Fighter f)
        {
            // A category step plus an item step need two passes; the third is spare. A failed pick
            // clears the choice, which ends the loop.
            for (int tries = 0; tries < 3 && f != null && f.RelicChoice != null; tries++)
            {
                var open = new List<int>();
                for (int i = 0; i < f.RelicChoice.Length; i++) if (f.RelicChoice[i] != null) open.Add(i);
                // Uses UnityEngine.Random, not _spoilRng, so auto-picks don't follow the seed.
                if (open.Count == 0 || !Shop.ShopLogic.Apply(f, Shop.ShopAct.PickRelic, open[UnityEngine.Random.Range(0, open.Count)])) f.RelicChoice = null;
            }
        }

        /// <summary>What a place in the boss fight earns.</summary>
        public static string SpoilText(Fighter f)
        {
            return "PICKS A RELIC, GUN OR CARD";
        }

        // ---------------------------------------------------------------- numbers

        /// <summary>This fighter's own boss counters, in the wire's layout.</summary>
        public static byte[] PackOwner(Fighter f)
        {
            using (var ms = new System.IO.MemoryStream())
            using (var w = new System.IO.BinaryWriter(ms))
            {
                f.BossPts.WriteOwner(w);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The read goes into a throwaway first, so a short or malformed packet throws before
        /// anything is copied and the fighter's counters stay as they were. Host-side fields such
        /// as DamagePts and Place are never touched.
        /// </summary>
        public static void UnpackOwner(Fighter f, byte[] b)
        {
            if (f == null || b == null) return;
            try
            {
                // Through a throwaway: only the owner's counters are copied over.
                var tmp = new BossPoints();
                tmp.ReadOwner(new PacketReader(b));
                f.BossPts.Hits = tmp.Hits;
                f.BossPts.Dodges = tmp.Dodges;
                f.BossPts.Blocks = tmp.Blocks;
                f.BossPts.Deaths = tmp.Deaths;
                f.BossPts.AliveS = tmp.AliveS;
                f.BossPts.Penalty = tmp.Penalty;
            }
            catch { }
        }

        /// <summary>Every fighter's points and spoil gun, for the boss frame.</summary>
        public static void WriteTable(System.IO.BinaryWriter w)
        {
            // The count and each slot go out as one byte, so they must fit in 0 to 255.
            w.Write((byte)MatchState.Fighters.Count);
            // Per fighter: slot byte, WriteAll, then SpoilGun as an int. ReadTable reads in this
            // order.
            foreach (var f in MatchState.Fighters) { w.Write((byte)f.Slot); f.BossPts.WriteAll(w); w.Write(f.SpoilGun); }
        }

        public static void ReadTable(System.IO.BinaryReader r)
        {
            int n = r.ReadByte();
            // Bounds-gated like everything else in a packet.
            if (r is PacketReader pr) pr.Count(n, 30, 32, "boss points");
            for (int i = 0; i < n; i++)
            {
                // An unknown slot is still read into a throwaway, so the stream stays aligned for
                // the next entry.
                var f = MatchState.BySlot(r.ReadByte());
                (f?.BossPts ?? new BossPoints()).ReadAll(r, f?.IsMine ?? false);
                int spoil = r.ReadInt32();
                if (f != null) f.SpoilGun = spoil;
            }
        }

        /// <summary>
        /// Seed 1 until HostReward reseeds it.
        /// </summary>
        private static Random _spoilRng = new Random(1);
    }
}
