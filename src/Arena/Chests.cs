using System;
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.UI;

namespace GungeonRounds.Arena
{
    // Relic chests: a few of Gungeon's own chests on open floor cells that fall mid-round,
    // kept away from the spawns where the floor allows it. While a match is running every
    // Chest.Interact goes through our key check instead, chests can't be damaged, and any
    // other Gungeon chest is swept away. Open one with a key (Keys, on the match HUD):
    // relics are random, and a fighter who already owns all the relics gets coins instead.
    public static class Chests
    {
        /// <summary>
        /// A relic id equal to this string would be paid out as coins.
        /// </summary>
        public const string CoinsPrize = "$";
        const int CoinsAmount = 40;

        static readonly List<Box> _boxes = new List<Box>();
        /// <summary>
        /// Seeded with 1 until the first Place.
        /// </summary>
        static System.Random _relicRng = new System.Random(1);
        static readonly List<Vector2> _openPos = new List<Vector2>();
        private sealed class Box
        {
            public int Id;
            public IntVector2 Cell;
            public Chest Chest;            // null when nothing spawned or it's gone - pos comes from the cell
            public RoomHandler Room;
            public Vector2 Pos => this.Chest ? ((BraveBehaviour)this.Chest).sprite.WorldCenter : this.Cell.ToCenterVector2();
            public bool Claimed;
            public float PendingAt = -1f;  // guest asked; host hasn't answered yet
        }
        static float _checkAt;
        static GameObject _sfxProxy;

        public static bool IsOurs(Chest c) => c != null && Find(c) != null;
        static Box Find(Chest c) { foreach (Box b in _boxes) if (b.Chest == c) return b; return null; }
        static Box ById(int id) { foreach (Box b in _boxes) if (b.Id == id) return b; return null; }

        // ---- Setup --------------------------------------------------------

        public static void Place(int seed, int fighters)
        {
            Clear();
            // Only the host draws relics (HostClaim), and guests receive the result by name.
            // Reseeding here makes the draws depend on the match seed.
            _relicRng = new System.Random(seed ^ 0x7E11C);
            Dungeonator.Dungeon floor = GameManager.Instance.Dungeon;
            int count = 3;
            // only cells that fall somewhere between ~35 s and ~80 s into the round
            var open = new List<IntVector2>();
            var spawnDist = new List<float>();   // distance to the nearest spawn point
            foreach (IntVector2 c in ArenaBuilder.FloorCells)
            {
                // Fall time is measured from a round clock of 0.
                float fall = Crumble.TimeUntilFall(c, 0f);
                if (fall < 35f || fall > 80f) continue;
                // Both this cell and the one to its right must be open fixed floor.
                if (!ArenaBuilder.IsOpenFixed(c) || !ArenaBuilder.IsOpenFixed(new IntVector2(c.x + 1, c.y))) continue;
                float nearest = float.MaxValue;
                foreach (Vector2 s in ArenaBuilder.SpawnPoints) nearest = Mathf.Min(nearest, (s - c.ToCenterVector2()).magnitude);
                open.Add(c);
                spawnDist.Add(nearest);
            }
            // keep them as far from the spawns as the floor allows while leaving enough choice
            var candidates = new List<IntVector2>();
            foreach (float minDist in new float[] { 18f, 12f, 7f, 0f })
            {
                candidates.Clear();
                for (int i = 0; i < open.Count; i++) if (spawnDist[i] >= minDist) candidates.Add(open[i]);
                // The spawn gap narrows from 18 to 0 until at least 18 candidates (count * 6)
                // pass. The last pass accepts every cell that fits.
                if (candidates.Count >= count * 6) break;
            }
            if (candidates.Count == 0)
            {
                Plugin.Log.LogInfo("[chests] no room for chests on this floor");
                return;
            }
            // chests keep apart like everything else - everyone gets their shot
            Rng rng = new Rng(seed ^ 0xc4e5);
            var cells = new List<IntVector2> { rng.Pick(candidates) };
            while (cells.Count < count)
            {
                IntVector2 best = candidates[0];
                float bd = -1f;
                // This is farthest-point picking over a stride. With 900 candidates the step is 3,
                // so about 300 cells are checked per pick.
                for (int i = 0; i < candidates.Count; i += Mathf.Max(1, candidates.Count / 300))
                {
                    float d = float.MaxValue;
                    foreach (IntVector2 o in cells) d = Mathf.Min(d, (candidates[i] - o).sqrMagnitude);
                    if (d > bd) { bd = d; best = candidates[i]; }
                }
                // Squared distance, so 64 means the best cell is under 8 units from a chest.
                // Placing stops there and fewer than three chests may appear.
                if (bd < 64f) break;   // the floor can't keep more apart than this
                cells.Add(best);
            }
            RewardManager rewards = GameManager.Instance.RewardManager;
            // Chest kinds are tried in order A, B, D. If none exists, boxes are still recorded
            // with no Chest and can never be opened.
            Chest a = rewards != null ? (rewards.A_Chest ?? rewards.B_Chest ?? rewards.D_Chest) : null;
            for (int i = 0; i < cells.Count; i++)
            {
                var b = new Box { Id = i, Cell = cells[i], Room = floor.data[cells[i]] != null ? floor.data[cells[i]].parentRoom : null };
                try
                {
                    if (a != null && b.Room != null)
                    {
                        b.Chest = Chest.Spawn(a, cells[i], b.Room, true);
                        if (b.Chest != null)
                        {
                            try { b.Chest.RegisterChestOnMinimap(b.Room); } catch { }
                        }
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[chests] spawn: " + e.Message); }
                // Every box is recorded, even when its spawn failed, so ids stay equal to list
                // indices. Host and guests must place from the same seed and floor for an id sent
                // over the network to name the same chest.
                _boxes.Add(b);
            }
            if (_boxes.Count > 0) PlayAt(Sfx.ChestSpawn, _boxes[0].Pos);
            Plugin.Log.LogInfo($"[chests] {_boxes.Count} chests placed");
        }

        public static void Clear()
        {
            foreach (Box b in _boxes) Remove(b, false);
            _boxes.Clear();
        }

        static void Remove(Box b, bool poof)
        {
            if (b.Chest == null) return;                 // nothing spawned
            try
            {
                if (poof) LootEngine.DoDefaultItemPoof(b.Pos, false, true);
                try { b.Chest.DeregisterChestOnMinimap(); } catch { }
                if (b.Room != null) { try { b.Room.DeregisterInteractable(b.Chest); } catch { } }
                UnityEngine.Object.Destroy(((Component)b.Chest).gameObject);
            }
            catch { }
            b.Chest = null;
        }

        // ---- Per-frame ----------------------------------------------------

        public static void Tick()
        {
            // Runs at most every 0.4 s.
            if (Time.time < _checkAt) return;
            _checkAt = Time.time + 0.4f;
            if (MatchState.Active) SweepForeign();      // Gungeon's chests are off-limits
            foreach (Box b in _boxes)
            {
                if (b.Chest == null) continue;         // nothing spawned or already gone
                // The chest goes with a poof when its cell falls in under 0.3 s.
                if (Crumble.IsWarnedOrFallen(b.Cell) && Crumble.TimeUntilFall(b.Cell, MatchState.Clock) < 0.3f) { Remove(b, true); continue; }  // ground's going
                // After 2 s with no answer from the host, the guest may try again.
                if (b.PendingAt > 0f && Time.time - b.PendingAt > 2f) b.PendingAt = -1f;   // host ignored it
            }
        }

        // Gungeon's own chests never belong in here - anything in the chest registry that
        // isn't one of ours is taken apart and destroyed.
        static void SweepForeign()
        {
            List<Chest> registry = StaticReferenceManager.AllChests;
            if (registry == null || registry.Count == 0) return;
            _foreign.Clear();
            foreach (Chest c in registry) if (c != null && Find(c) == null) _foreign.Add(c);
            foreach (Chest f in _foreign)
            {
                try
                {
                    // unhook it from its room, the minimap and every player on the way out
                    RoomHandler room = null;
                    try { room = ((BraveBehaviour)f).transform.position.GetAbsoluteRoom(); } catch { }
                    try { f.DeregisterChestOnMinimap(); } catch { }
                    if (room != null) { try { if (room.IsRegistered(f)) room.DeregisterInteractable(f); } catch { } }
                    foreach (PlayerController p in GameManager.Instance.AllPlayers)
                    {
                        if (p) { try { p.RemoveBrokenInteractable(f); } catch { } }
                    }
                    // Removal works from the _foreign copy, so taking items out of the live
                    // registry never changes the list being looped over.
                    registry.Remove(f);
                    // Only the first ten removals are logged.
                    if (++ForeignRemoved <= 10) Plugin.Log.LogInfo("[chests] removed one of Gungeon's own chests: " + ((UnityEngine.Object)f).name);
                    UnityEngine.Object.Destroy(((Component)f).gameObject);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[chests] removing a Gungeon chest: " + e.Message); }
            }
        }
        public static int ForeignRemoved;
        static readonly List<Chest> _foreign = new List<Chest>();

        static void LocalTry(Box b)
        {
            Fighter f = MatchState.Local;
            if (f == null || !f.CanFight || b.Claimed) return;
            // While a request is out, repeated interacts send nothing.
            if (b.PendingAt > 0f) return;
            if (f.Keys < 1) { Sfx.ChestNoKey(); Hud.Toast("You need a key - keys come back after a boss"); return; }
            if (NetSession.IsAuthority) { HostClaim(b.Id, f); }
            else
            {
                b.PendingAt = Time.time;
                Sync.SendChestTry(b.Id, f.Slot);
            }
        }

        // Is this fighter close enough to the box for the host to believe them? slack covers
        // a guest's position lagging behind.
        public static bool Near(int id, Fighter f, float slack)
        {
            Box b = ById(id);
            if (b == null || f == null || !f.HasBody) return false;
            // Reach is 3 units plus slack.
            return (b.Pos - f.Center).magnitude <= 3f + slack;
        }
        public static bool HostClaim(int id, Fighter f)
        {
            Box b = ById(id);
            // The host checks keys, ability to fight and claim state again, so a guest's stale
            // request fails and its pending state runs out in Tick.
            if (b == null || b.Claimed || b.Chest == null || f == null || f.Keys < 1 || !f.CanFight) return false;
            string relic = Combat.Relics.PickFor(f, _relicRng) ?? CoinsPrize;
            Open(id, f.Slot, relic);
            Sync.SendChestOpen(id, f.Slot, relic);
            return true;
        }

        public static void Open(int id, int slot, string relic)
        {
            Box b = ById(id);
            Fighter f = MatchState.BySlot(slot);
            if (b == null || f == null || b.Claimed) return;
            // Claimed is set before anything else, so a repeated open for the same id, local or
            // from the network, does nothing.
            b.Claimed = true; b.PendingAt = -1f;
            f.ChestsOpened++;
            // Keys never go below zero.
            f.Keys = Mathf.Max(0, f.Keys - 1);
            bool coins = relic == CoinsPrize;
            // Only relics gained during a round, before LastRoomAt, count toward RoundRelics.
            if (coins) Wallet.Earn(f, CoinsAmount, Wallet.Reason.Pickup); else { f.Relics.Add(relic); if (MatchState.Phase == Phase.Round && MatchState.Clock < MatchState.LastRoomAt) f.RoundRelics++; }
            RelicsRow row = coins ? null : Combat.Relics.Row(relic);
            if (b.Chest != null)
            {
                try
                {
                    // the game's open animation, then a poof where it sat
                    b.Chest.ForceUnlock();                  // keys need a PlayerController - we spend our own
                    b.Chest.pickedUp = true;
                    if (b.Room != null) b.Room.DeregisterInteractable(b.Chest);   // no longer a hand-out
                    try { b.Chest.DeregisterChestOnMinimap(); } catch { }
                    if (!string.IsNullOrEmpty(b.Chest.openAnimName)) ((BraveBehaviour)b.Chest).spriteAnimator.Play(b.Chest.openAnimName);   // lid flips
                }
                catch (Exception e) { Plugin.Log.LogWarning("[chests] open: " + e.Message); }
                LootEngine.DoDefaultItemPoof(b.Pos + new Vector2(0f, 0.6f), false, true);
            }
            PlayAt(Sfx.KeyUse, b.Pos); PlayAt(Sfx.ChestOpen, b.Pos);
            if (coins)
            {
                if (f.IsLocalHuman) { Sfx.RelicGet(); Hud.Toast("Every relic's yours already - the chest pays $" + CoinsAmount + " instead"); }
                Hud.WorldText(b.Pos + new Vector2(0f, 1.2f), "+$" + CoinsAmount, West.Gold, 2.5f, 18);
                return;
            }
            if (f.IsLocalHuman) { Sfx.RelicGet(); Hud.RelicBanner(relic); }
            else Hud.Toast(f.Name + " ascends: " + (row != null ? row.Name : relic));
            Hud.WorldText(b.Pos + new Vector2(0f, 1.2f), row != null ? row.Name : relic, row != null ? Gfx.Hex(row.ColorHex) : Color.white, 2.5f, 18);
            Combat.Relics.OnGained(f, relic);
            if (f.HasRelic("treasure_map")) Wallet.Earn(f, Mathf.RoundToInt(Combat.Relics.Value("treasure_map", 15f)), Wallet.Reason.Pickup);
            // One charge is added, capped at the max, and only on the peer for which IsMine holds.
            if (f.HasRelic("battery") && f.IsMine) f.BlankCharges = Mathf.Min(BlankDash.MaxCharges(f), f.BlankCharges + 1f);
        }

        // ---- Query + draw -------------------------------------------------

        public static List<Vector2> OpenChestPositions()
        {
            _openPos.Clear();
            foreach (Box b in _boxes) if (!b.Claimed && b.Chest != null) _openPos.Add(b.Pos);
            // The same list is reused on every call, so callers must not keep it.
            return _openPos;
        }

        public static bool NearestOpenable(Vector2 from, float range, out int id, out Vector2 pos)
        {
            id = -1; pos = Vector2.zero;
            float best = range * range;
            foreach (Box b in _boxes)
            {
                if (b.Claimed || b.Chest == null || b.PendingAt > 0f) continue;
                // A chest whose floor falls within 6 s is not offered.
                if (Crumble.TimeUntilFall(b.Cell, MatchState.Clock) < 6f) continue;
                float d = (b.Pos - from).sqrMagnitude;
                if (d < best) { best = d; id = b.Id; pos = b.Pos; }
            }
            return id >= 0;
        }

        public static void DrawPrompts(float s)
        {
            Fighter lp = MatchState.Local;
            if (lp == null || !lp.CanFight) return;
            foreach (Box b in _boxes)
            {
                // 25 is a 5-unit radius, squared.
                if (b.Chest == null || b.Claimed || (b.Pos - lp.Center).sqrMagnitude > 25f) continue;
                if (!Gfx.WorldToGui(b.Pos + new Vector2(0f, 1.1f), out Vector2 g)) continue;
                string pr = lp.Keys > 0 ? "OPEN: 1 KEY (you have " + lp.Keys + ")" : "NEED A KEY";
                West.Text(g.x, g.y - 22f * s, pr, West.Small, lp.Keys > 0 ? West.Gold : West.Red, TextAnchor.UpperCenter, 1f);
            }
        }

        static void PlayAt(Action<GameObject> play, Vector2 pos)
        {
            if (_sfxProxy == null) _sfxProxy = new GameObject("GR_ChestSfx");   // Play() reads transform.position.y for its channel priority
            // z takes the same value as y.
            _sfxProxy.transform.position = new Vector3(pos.x, pos.y, pos.y);
            play(_sfxProxy);
        }

        // ---- Harmony ------------------------------------------------------

        // While a match is running no chest goes through Gungeon's own Interact: ours go
        // through the key check, anything else is ignored.
        [HarmonyPatch(typeof(Chest), "Interact")]
        private static class ChestInteract
        {
            static bool Prefix(Chest __instance)
            {
                if (!MatchState.Active) return true;
                Box b = Find(__instance);
                if (b != null) LocalTry(b);
                // Returning false skips Gungeon's Interact for every chest during a match. Chests
                // that aren't ours do nothing at all.
                return false;
            }
        }

        // While a match is running no chest takes damage.
        [HarmonyPatch(typeof(MajorBreakable), "ApplyDamage")]
        private static class ChestUnbreakable
        {
            static bool Prefix(MajorBreakable __instance)
            {
                if (!MatchState.Active) return true;
                // Only objects carrying a Chest skip their damage.
                return __instance.GetComponent<Chest>() == null;
            }
        }
    }
}
