using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Combat;
using GungeonRounds.Net;
using GungeonRounds.Shop;

namespace GungeonRounds.Arena
{
    // Money is vanilla's own: the pickup prefabs the dungeon's shared settings hand out,
    // fanned out around the drop point. Each fighter's full-value pickups per round are
    // bounded; anything past that pays a quarter.
    public static class MoneyDrops
    {
        /// <summary>
        /// Coins by coin id, which is the drop id times 32 plus the piece index, so an id depends
        /// only on the drop and the piece's place in it.
        /// </summary>
        private static readonly Dictionary<int, Coin> _coins = new Dictionary<int, Coin>();
        /// <summary>
        /// Scratch list reused by Tick, first for expired coins and then for each fighter's coins
        /// in reach. Removals wait until the loop over the dictionary is done, because changing a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<int> _drop = new List<int>();
        private static float _nextPitCheck = 0f;
        /// <summary>
        /// Starts at 1 and Clear never resets it, so drop ids, and the coin ids built from them,
        /// are not reused within a session.
        /// </summary>
        private static int _nextDrop = 1;

        private sealed class Coin
        {
            public int Id;
            public int Value;
            public GameObject Go;
            public tk2dBaseSprite Sprite;
            public float SpawnedAt;
            // Every proximity check and pickup distance is measured from the centre of the sprite.
            public Vector2 Pos => Sprite ? Sprite.WorldCenter : (Go ? (Vector2)Go.transform.position : Vector2.zero);
            /// <summary>
            /// Time the local fighter asked the host for this coin, or -1 when no grab is pending.
            /// Above zero, the coin is skipped by collection and by Nearest.
            /// </summary>
            public float PendingAt = -1f;
        }

        public static int Count => _coins.Count;

        // Host.
        public static void HostDrop(Vector2 pos, int value)
        {
            // Only the authority makes drops, and nothing drops in the last room. The id and
            // position used here are the ones sent through Sync.
            if (!NetSession.IsAuthority || value <= 0 || !MatchState.Active || MatchState.InLastRoom) return;
            // A drop over a pit or crumbling floor goes to the nearest safe tile; coins that
            // roll onto a pit later are caught by Tick.
            pos = SafeSpot(pos);
            int id = _nextDrop++;
            Spawn(id, pos, value);
            Sync.SendMoneyDrop(id, pos, value);
        }

        public static void Spawn(int dropId, Vector2 pos, int value)
        {
            var d = GameManager.Instance != null ? GameManager.Instance.Dungeon : null;
            if (d == null || d.sharedSettingsPrefab == null || value <= 0) return;
            List<GameObject> casings;
            try { casings = d.sharedSettingsPrefab.GetCurrencyToDrop(value, false, false); }
            catch (Exception e) { Plugin.Log.LogWarning($"[money] casings: {e.Message}"); return; }
            // At most 31 pieces per drop; the value of any pieces beyond that goes into the last one.
            int pieces = Mathf.Min(casings.Count, 31);
            // Pieces are spaced evenly around a full circle; for example, 4 pieces land 90° apart.
            // The Max keeps the step finite for an empty list.
            float step = 360f / Mathf.Max(1, pieces);
            // Each drop opens its fan at a different angle.
            float spin = (dropId * 47) % 360;
            for (int i = 0; i < pieces; i++)
            {
                var casing = casings[i];
                if (casing == null) continue;
                var pu = casing.GetComponent<CurrencyPickup>();
                // A casing without a CurrencyPickup counts as 1.
                int pieceValue = pu ? pu.currencyValue : 1;
                // For example, with 35 casings the 31st piece also carries the value of the four
                // casings past it.
                if (i == pieces - 1 && casings.Count > pieces)
                    for (int leftover = pieces; leftover < casings.Count; leftover++)
                    {
                        var extra = casings[leftover] ? casings[leftover].GetComponent<CurrencyPickup>() : null;
                        pieceValue += extra ? extra.currencyValue : 1;
                    }
                try
                {
                    // Vanilla pickup and the magnet are switched off so only Tick collects the
                    // coin; the debris drifts out without rotating or falling into pits.
                    var go = SpawnManager.SpawnDebris(casing, pos.ToVector3ZUp(pos.y), Quaternion.identity);
                    var coinPickup = go.GetComponent<CurrencyPickup>();
                    if (coinPickup) coinPickup.PreventPickup = true;
                    var magnet = go.GetComponent<PickupMover>();
                    if (magnet) magnet.enabled = false;
                    var drift = go.GetComponent<DebrisObject>() ?? go.AddComponent<DebrisObject>();
                    drift.shouldUseSRBMotion = true;
                    drift.angularVelocity = 0f;
                    drift.Priority = EphemeralObject.EphemeralPriority.Critical;
                    drift.canRotate = false;
                    drift.PreventFallingInPits = true;
                    // A lone piece gets a short push so it lands near the drop point. Several
                    // pieces spread out at angle spin + step × i.
                    Vector3 push = Quaternion.Euler(0f, 0f, spin + step * i) * Vector3.up * (pieces == 1 ? 0.6f : 2f);
                    drift.Trigger(push.WithZ(4f), 0.05f, 1f);
                    // i never exceeds 30, so dropId × 32 + i stays inside this drop's block of
                    // ids; drop 3, piece 5 is coin 101.
                    _coins[dropId * 32 + i] = new Coin { Id = dropId * 32 + i, Value = pieceValue, Go = go, Sprite = go.GetComponentInChildren<tk2dBaseSprite>(), SpawnedAt = Time.time };
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[money] spawn: {e.Message}"); }
            }
            PlayAt(Sfx.CoinDrop, pos);
        }

        // Whether the coin is within the fighter's pickup reach, plus some slack.
        public static bool Near(int coinId, Fighter f, float slack)
        {
            if (f == null || !f.HasBody || !_coins.TryGetValue(coinId, out var c)) return false;
            // Reach is the lodestone relic value (default 4), or 0.9 without it, whichever is
            // larger compared with the gun's pickup radius. Tick computes the same reach, so keep
            // the two in step.
            float reach = Mathf.Max(f.HasRelic("lodestone") ? Relics.Value("lodestone", 4f) : 0.9f, GunBuild.For(f).PickupRadius);
            return (c.Pos - f.Center).magnitude <= reach + slack;
        }

        public static bool HostTake(int coinId, Fighter f)
        {
            if (f == null || !_coins.TryGetValue(coinId, out var c)) return false;
            // Midas scales the value before the limit applies. The result is rounded and never
            // drops below 1.
            int amount = Mathf.Max(1, Mathf.RoundToInt(c.Value * (f.HasRelic("midas") ? Relics.Value("midas", 1.5f) : 1f)));
            // Up to the per-round limit a pickup pays in full; the rest pays a quarter.
            int full = Mathf.Clamp(150 - f.PickupMoneyRound, 0, amount);
            // The round total grows by the whole amount, before any reduction.
            f.PickupMoneyRound += amount;
            // For example, with 145 already collected and 20 picked up, 5 pays in full and 15 ×
            // 0.25 = 3.75 rounds to 4, so 9 is earned. The Max keeps a small piece past the limit
            // at 1.
            amount = Mathf.Max(1, full + Mathf.RoundToInt((amount - full) * 0.25f));
            Wallet.Earn(f, amount, Wallet.Reason.Pickup);
            // The coin is removed before the message goes out, so a second HostTake for the same
            // id returns false and pays nothing.
            Taken(coinId, f.Slot);
            Sync.SendMoneyTaken(coinId, f.Slot, amount);
            return true;
        }

        public static void Taken(int coinId, int slot)
        {
            // An id already removed, whether expired or taken, is ignored.
            if (!_coins.TryGetValue(coinId, out var c)) return;
            _coins.Remove(coinId);
            var f = MatchState.BySlot(slot);
            if (c.Go)
            {
                if (f != null && f.HasBody && f.IsLocalHuman) Sfx.CoinPickup(f.Pc.gameObject);
                else PlayAt(Sfx.CoinPickup, c.Pos);
                // Flies to whoever took it.
                var fly = c.Go.AddComponent<FlyToFighter>();
                // With no fighter for the slot, Target is null and the coin stays put until
                // FlyToFighter destroys it.
                fly.Target = f;
            }
        }

        public static void Clear()
        {
            foreach (var c in _coins.Values) if (c.Go) UnityEngine.Object.Destroy(c.Go);
            _coins.Clear();
        }

        // Coins lying for more than 45 seconds vanish, and one that has rolled over a pit or
        // crumbling floor is moved to a safe tile. Then each local fighter collects what is
        // within reach.
        public static void Tick()
        {
            if (_coins.Count == 0) return;
            _drop.Clear();
            // Pit checks run at most four times a second. Expiry and grab timeouts are checked on
            // every call.
            bool checkPit = Time.time >= _nextPitCheck;
            if (checkPit) _nextPitCheck = Time.time + 0.25f;
            foreach (var c in _coins.Values)
            {
                // A coin whose object was destroyed elsewhere leaves the table too.
                if (!c.Go || Time.time - c.SpawnedAt > 45f) { _drop.Add(c.Id); continue; }
                // Coins still settling are left alone for 0.6 s.
                if (checkPit && Time.time - c.SpawnedAt > 0.6f && OverPit(c.Pos))
                {
                    var safe = SafeSpot(c.Pos);
                    LootEngine.DoDefaultItemPoof(c.Pos, false, true);
                    // The debris is switched off before the move so its motion does not carry the
                    // coin back. The coin is placed a quarter tile down and left of the tile
                    // centre, with its z kept.
                    var db = c.Go.GetComponent<DebrisObject>();
                    if (db) db.enabled = false;
                    c.Go.transform.position = new Vector3(safe.x - 0.25f, safe.y - 0.25f, c.Go.transform.position.z);
                    if (c.Sprite) c.Sprite.UpdateZDepth();
                    continue;
                }
                // A grab that was not confirmed within 1.5 s shows the coin again.
                if (c.PendingAt > 0f && Time.time - c.PendingAt > 1.5f) { c.PendingAt = -1f; SetVisible(c, true); }
            }
            foreach (int id in _drop)
            {
                // An expired coin vanishes with a poof.
                if (_coins.TryGetValue(id, out var gone) && gone.Go) LootEngine.DoDefaultItemPoof(gone.Pos, false, true);
                // gone is null when the id was already removed.
                if (gone != null && gone.Go) UnityEngine.Object.Destroy(gone.Go);
                _coins.Remove(id);
            }
            // Each fighter on their own machine collects what is under their own feet, and the host answers.
            if (!MatchState.InRound || MatchState.DuelCountdown) return;
            foreach (var f in MatchState.Fighters)
            {
                if (!f.IsMine || !f.CanFight) continue;
                float reach = Mathf.Max(f.HasRelic("lodestone") ? Relics.Value("lodestone", 4f) : 0.9f, GunBuild.For(f).PickupRadius);
                Vector2 p = f.Center;
                _drop.Clear();
                foreach (var c in _coins.Values)
                    if (c.PendingAt <= 0f && Time.time - c.SpawnedAt >= 0.4f && (c.Pos - p).sqrMagnitude <= reach * reach) _drop.Add(c.Id);
                foreach (int id in _drop)
                {
                    // HostTake removes the coin at once, which is why ids are gathered before any
                    // are taken.
                    if (NetSession.IsAuthority) HostTake(id, f);
                    else if (_coins.TryGetValue(id, out var c))
                    {
                        // Gone for us the instant we ask, before the host has said a word.
                        c.PendingAt = Time.time;
                        SetVisible(c, false);
                        Sync.SendMoneyGrab(id, f.Slot);
                    }
                }
            }
        }

        // The nearest visible coin within range.
        public static bool Nearest(Vector2 from, float range, out Vector2 pos)
        {
            pos = Vector2.zero;
            float best = range * range;
            bool found = false;
            foreach (var c in _coins.Values)
            {
                if (!c.Go || c.PendingAt > 0f) continue;
                float d = (c.Pos - from).sqrMagnitude;
                // Strict less-than, so a coin exactly at range is not found.
                if (d < best) { best = d; pos = c.Pos; found = true; }
            }
            return found;
        }

        private static bool OverPit(Vector2 p)
        {
            var d = GameManager.Instance != null ? GameManager.Instance.Dungeon : null;
            if (d == null) return false;
            IntVector2 c = p.ToIntVector2();
            // A tile out of bounds or without a cell counts as a pit.
            if (!d.data.CheckInBounds(c) || d.data[c] == null) return true;
            // So does floor that falls within 0.3 s.
            return d.data[c].type != CellType.FLOOR || Crumble.TimeUntilFall(c, MatchState.Clock) <= 0.3f;
        }

        public static Vector2 SafeSpot(Vector2 at)
        {
            var d = GameManager.Instance != null ? GameManager.Instance.Dungeon : null;
            if (d == null) return at;
            IntVector2 c = at.ToIntVector2();
            // Rings are square, reaching up to 10 tiles out. The first free tile in dx-then-dy
            // order wins, so ties go to the lower x.
            for (int ring = 0; ring <= 10; ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        if (Mathf.Abs(dx) != ring && Mathf.Abs(dy) != ring) continue;
                        IntVector2 q = new IntVector2(c.x + dx, c.y + dy);
                        // Occupied floor is skipped as well.
                        if (!d.data.CheckInBounds(q) || d.data[q] == null || d.data[q].type != CellType.FLOOR || d.data[q].isOccupied) continue;
                        // Tiles falling within 6 s are skipped, but only while crumbling runs.
                        if (Crumble.Running && Crumble.TimeUntilFall(q, MatchState.Clock) < 6f) continue;
                        // Ring 0 keeps the exact position. Any other ring gives the tile centre.
                        return ring == 0 ? at : q.ToCenterVector2();
                    }
            // If nothing is found within 10 rings, the original position is returned.
            return at;
        }

        // Where a fighter's money drops: where they stand unless they fell or it is not floor,
        // otherwise the nearest floor tile that is not about to crumble.
        public static bool DropSpot(Fighter f, bool fell, out Vector2 pos)
        {
            pos = f.Center;
            // A loaded dungeon is expected here.
            var d = GameManager.Instance.Dungeon;
            IntVector2 c = pos.ToIntVector2();
            // A fighter standing on floor keeps the exact spot, even if that floor is crumbling.
            if (!fell && d.data.CheckInBounds(c) && d.data[c] != null && d.data[c].type == CellType.FLOOR) return true;
            // The search starts at ring 1, reaches 8 rings, and skips tiles falling within 4 s
            // whether or not crumbling runs. Occupied tiles are allowed.
            for (int ring = 1; ring <= 8; ring++)
                for (int dx = -ring; dx <= ring; dx++)
                    for (int dy = -ring; dy <= ring; dy++)
                    {
                        if (Mathf.Abs(dx) != ring && Mathf.Abs(dy) != ring) continue;
                        IntVector2 q = new IntVector2(c.x + dx, c.y + dy);
                        if (!d.data.CheckInBounds(q) || d.data[q] == null || d.data[q].type != CellType.FLOOR) continue;
                        if (Crumble.TimeUntilFall(q, MatchState.Clock) < 4f) continue;
                        pos = q.ToCenterVector2();
                        return true;
                    }
            // On false, pos stays at the fighter's centre.
            return false;
        }

        private static void SetVisible(Coin c, bool v)
        {
            if (!c.Go) return;
            foreach (var r in c.Go.GetComponentsInChildren<Renderer>()) r.enabled = v;
        }

        // Sfx plays through a transform, so the sound comes from wherever the coin is.
        private static void PlayAt(Action<GameObject> play, Vector2 pos)
        {
            // One proxy is made on first use and shared by every money sound.
            if (_sfxProxy == null) _sfxProxy = new GameObject("GR_MoneySfx");
            // z follows y, as in the coins' spawn position.
            _sfxProxy.transform.position = new Vector3(pos.x, pos.y, pos.y);
            play(_sfxProxy);
        }
        private static GameObject _sfxProxy;

        private sealed class FlyToFighter : MonoBehaviour
        {
            public Fighter Target;
            private float _t;
            private void Start()
            {
                // Debris motion and physics are switched off so only Update moves the coin.
                var db = GetComponent<DebrisObject>(); if (db) db.enabled = false;
                var body = GetComponent<SpeculativeRigidbody>(); if (body) body.enabled = false;
                // Shown again, in case a pending grab had hidden it.
                foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = true;
            }
            private void Update()
            {
                long prof = Prof.T;
                UpdateInner();
                Prof.Add("Money.Update", prof);
            }
            private void UpdateInner()
            {
                _t += Time.deltaTime;
                if (Target != null && Target.HasBody)
                    transform.position = Vector3.MoveTowards(transform.position, (Vector3)(Target.Center - new Vector2(0.3f, 0.3f)) + new Vector3(0, 0, transform.position.z), 18f * Time.deltaTime);
                // It is destroyed after 0.25 s whether or not it arrived.
                if (_t > 0.25f) Destroy(gameObject);
            }
        }
    }
}
