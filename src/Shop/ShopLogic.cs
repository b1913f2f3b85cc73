/*
 * Runs the between-rounds shop: it builds a card-and-gun offer for each fighter, resolves
 * purchases, rerolls and tab moves, and serializes offers and owned gear for network peers. Open
 * resets state and, on the authority only, grants income, fills offers, lets bots shop and
 * broadcasts the results; joiners instead rebuild Offers through UnpackOffer. Player input goes
 * through Act, which on the authority calls Apply directly and otherwise forwards it to the host.
 * The shared _rng is drawn from by FillCards, EnsureAffordable and FillGuns in that order, so
 * changing the call order changes which items appear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;

namespace GungeonRounds.Shop
{
    public sealed class ShopOffer
    {
        /// <summary>
        /// A null entry marks an empty card slot, either never filled or already bought or tabbed.
        /// </summary>
        public readonly string[] Cards = new string[5];
        /// <summary>
        /// Gun pickup ids, with -1 marking an empty slot.
        /// </summary>
        public readonly int[] Guns = new int[3];
        public int CardRerolls, GunRerolls;
        // the slot the Q tab took from, -1 if nothing is on the tab or that slot was refilled
        public int Tabbed = -1;
        /// <summary>
        /// Fees grow linearly with the reroll count; after 2 card rerolls the next costs 15 + 10 *
        /// 2 = 35.
        /// </summary>
        public int CardRerollFee => Mathf.RoundToInt(15 + 10 * CardRerolls);
        public int GunRerollFee => Mathf.RoundToInt(20 + 15 * GunRerolls);
    }

    public static class ShopLogic
    {
        /// <summary>
        /// Keyed by fighter slot; Apply refuses any fighter whose slot has no entry here.
        /// </summary>
        public static readonly Dictionary<int, ShopOffer> Offers = new Dictionary<int, ShopOffer>();
        /// <summary>
        /// Reseeded in Open, so offers depend on the seed passed there and on how many draws
        /// happened since.
        /// </summary>
        static Rng _rng = new Rng(1);
        public static float OpenedAt;

        // true once every human fighter is ready
        public static bool AllHumansReady
        {
            get {
                // Bots are skipped, so a match with only bots counts as ready at once.
                foreach (var f in MatchState.Fighters)
                    if (f.Kind != FighterKind.Bot && !f.ShopReady) return false;
                return true;
            }
        }

        public static void Open(int seed)
        {
            // Offers from the previous shop are discarded before anything else so Apply cannot act
            // on stale slots.
            Offers.Clear();
            CardPreview.Forget();
            _rng = new Rng(seed ^ 0x5409);
            OpenedAt = Time.time;
            // Money plus spent is taken for everyone before any income is paid, so the catch-up
            // gap compares totals from before this visit's bonuses.
            int top = 0;
            var pre = new Dictionary<Fighter, int>();
            foreach (var f in MatchState.Fighters)
            {
                int v = f.Money + f.Spent; pre[f] = v;
                top = Mathf.Max(top, v);
            }
            foreach (var f in MatchState.Fighters)
            {
                // These per-visit resets run on every peer, while everything after the authority
                // check below runs only on the host.
                f.ShopVisits++;
                f.ShopReady = f.Kind == FighterKind.Bot;   // bots never wait
                f.ShopExtraS = 4f * GunBuild.For(f).Fx("pocket_watch");
                if (!NetSession.IsAuthority) continue;     // joiners receive the cards by packet
                var b = GunBuild.For(f);
                if (b.Interest > 0)
                {
                    // Interest is the floor of money times rate, then capped; with 130 money, a
                    // rate of 0.1 and a cap of 10, floor(13) is capped to 10.
                    int inc = Mathf.Min(Mathf.RoundToInt(b.InterestCap), Mathf.FloorToInt(f.Money * b.Interest));
                    if (inc > 0) Wallet.Earn(f, inc, Wallet.Reason.Interest);
                }
                // The first-visit bonus of 25 is granted only when ShopVisits has just become 1.
                if (f.ShopVisits == 1) Wallet.Earn(f, 25, Wallet.Reason.FirstShop);
                int gap = top - pre[f];
                // A fighter at least 20 behind the leader gets a quarter of the gap, capped at 80;
                // a gap of 100 gives 25, a gap of 400 gives 80, a gap of 19 gives nothing.
                if (gap >= 20) Wallet.Earn(f, Mathf.Min(80, Mathf.RoundToInt(gap * 0.25f)), Wallet.Reason.Catchup);
                var o = new ShopOffer();
                FillCards(f, o);
                // Cards are filled and checked for affordability before AutoBank runs and before
                // guns are drawn, which fixes the order of draws from _rng.
                EnsureAffordable(f, o);
                Wallet.AutoBank(f);
                FillGuns(f, o);
                Offers[f.Slot] = o;
            }
            // Bots shop only after every offer exists, and state is sent for all fighters after
            // that so packets include the bots' purchases.
            if (NetSession.IsAuthority)
            {
                foreach (var f in MatchState.Fighters)
                    if (f.Kind == FighterKind.Bot) Fighters.BotBrain.Shop(f);
                foreach (var f in MatchState.Fighters) Sync.SendShopState(f);
            }
            Sfx.ShopOpen();
        }

        public static void FillCards(Fighter f, ShopOffer o)
        {
            var taken = new HashSet<string>();
            int epics = 0;
            // Each slot rebuilds the weighted pool from scratch, so cards picked for earlier
            // slots, the fighter's tab card, locked cards and zero-weight rarities are left out.
            for (int s = 0; s < o.Cards.Length; s++)
            {
                var bag = new List<CardsRow>(); var ws = new List<float>();
                foreach (var c in Sheets.Cards)
                {
                    if (taken.Contains(c.Id) || c.Id == f.TabCard) continue;
                    if (!PowerCurve.Unlocked(c, MatchState.Stage)) continue;
                    var r = Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
                    float w = r == null ? 0 : GunShop.BandWeight(r.WeightEarly, r.WeightMid, r.WeightLate, MatchState.Stage);
                    if (w <= 0) continue;
                    bag.Add(c); ws.Add(w);
                }
                // A negative index is treated as no pick, which leaves the slot null.
                int at = _rng.Weighted(ws);
                o.Cards[s] = at < 0 ? null : bag[at].Id;
                // Rank 3 and above count against a limit of 1 such card per offer, or 2 from stage
                // 7 on; once the limit is hit every card of those ranks is added to taken, so
                // later slots cannot draw them.
                if (at >= 0) { taken.Add(bag[at].Id); if (GunBuild.RarityRank(bag[at].Rarity) >= 3 && ++epics >= (MatchState.Stage >= 7 ? 2 : 1)) foreach (var c in Sheets.Cards) if (GunBuild.RarityRank(c.Rarity) >= 3) taken.Add(c.Id); }
            }
        }

        // If no card on offer is affordable, the priciest one is swapped for a card
        // the wallet covers.
        public static void EnsureAffordable(Fighter f, ShopOffer o)
        {
            // Fighters holding free cards are skipped, since any card can be taken for nothing.
            if (f == null || o == null || o.Cards == null || o.Cards.Length == 0 || f.FreeCards > 0) return;
            int worst = -1, worstPrice = -1;
            var shown = new HashSet<string>();
            for (int i = 0; i < o.Cards.Length; i++)
            {
                var hit = Array.Find(Sheets.Cards, x => x.Id == o.Cards[i]);
                // An unknown or empty slot becomes the replacement target with the highest
                // possible price, though a later null slot takes over the target.
                if (hit == null) { worst = i; worstPrice = int.MaxValue; continue; }
                shown.Add(hit.Id);
                int price = PowerCurve.PriceFor(f, hit);
                // One affordable card is enough to leave the offer untouched.
                if (price <= f.Money) return;
                if (price > worstPrice) { worstPrice = price; worst = i; }
            }
            var bag = new List<CardsRow>(); var ws = new List<float>();
            foreach (var c in Sheets.Cards)
            {
                // The replacement pool leaves out cards already shown, the tab card and locked
                // cards, then keeps only cards priced within current money.
                if (shown.Contains(c.Id) || c.Id == f.TabCard || !PowerCurve.Unlocked(c, MatchState.Stage)) continue;
                if (PowerCurve.PriceFor(f, c) > f.Money) continue;
                var r = Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
                float w = r == null ? 0 : GunShop.BandWeight(r.WeightEarly, r.WeightMid, r.WeightLate, MatchState.Stage);
                if (w > 0) { bag.Add(c); ws.Add(w); }
            }
            int at = _rng.Weighted(ws);
            // If nothing affordable exists, the weighted draw returns a negative index and the
            // offer stays as it was.
            if (at >= 0 && worst >= 0)
            {
                Plugin.Log.LogInfo($"[shop] {f.Name} (${f.Money}) could afford nothing: {o.Cards[worst]} swapped for {bag[at].Id}");
                o.Cards[worst] = bag[at].Id;
            }
        }

        public static void FillGuns(Fighter f, ShopOffer o)
        {
            // The tabbed gun is counted as held alongside owned guns when asking GunShop for a new
            // gun offer.
            var held = new List<int>(f.Guns); if (f.TabGun >= 0) held.Add(f.TabGun);
            var g = GunShop.Offer(_rng, o.Guns.Length, MatchState.Stage, held);
            // Slots beyond what GunShop returned are set to -1 so they show as empty.
            for (int i = 0; i < o.Guns.Length; i++) o.Guns[i] = i < g.Count ? g[i] : -1;
        }

        // the host applies the action at once, a joiner sends it to the host
        public static void Act(Fighter f, ShopAct act, int index = 0)
        {
            if (f == null) return;
            if (NetSession.IsAuthority) Apply(f, act, index);
            else Net.Sync.SendShopAction(act, index);
        }

        // authoritative verdict
        public static bool Apply(Fighter f, ShopAct act, int index)
        {
            // Actions are rejected outside the shop phase or when the fighter has no offer.
            if (!(MatchState.Phase == Phase.Shop && Offers.TryGetValue(f.Slot, out var o))) return false;
            // Once a human's shop time runs out, only relic picks are still accepted; bots are
            // never timed out.
            if (f.Kind != FighterKind.Bot && MatchState.ShopTimeLeft <= 0f && act != ShopAct.PickRelic) {
                if (f.IsLocalHuman) Feedback(act, false);
                return false;
            }
            bool ok = false;
            switch (act)
            {
                case ShopAct.BuyCard:
                    if (index >= 0 && index < o.Cards.Length && o.Cards[index] != null)
                    {
                        var row = CardEffects.Card(o.Cards[index]);
                        bool free = f.FreeCards > 0;
                        // A free card uses up one FreeCards charge instead of money; with no
                        // charge, TrySpend decides and nothing changes if it fails.
                        if (row != null && (free || Wallet.TrySpend(f, PowerCurve.PriceFor(f, row), Wallet.Reason.Purchase)))
                        {
                            if (free) f.FreeCards--;
                            f.Cards[row.Id] = f.CardCount(row.Id) + 1;
                            o.Cards[index] = null;   // bought items leave the offer for good
                            ok = true;
                            // Stats are recomputed right after the count changes so the new card
                            // takes effect at once.
                            CardEffects.Apply(f);    // the stats count the moment you own it
                        }
                    }
                    break;
                case ShopAct.BuyGun:
                    if (index >= 0 && index < o.Guns.Length && o.Guns[index] >= 0)
                    {
                        var row = GunShop.Row(o.Guns[index]);
                        if (row != null && Wallet.TrySpend(f, GunShop.PriceFor(f, row), Wallet.Reason.Purchase))
                        { GunShop.AddOwned(f, row.PickupId); o.Guns[index] = -1; ok = true; GunShop.ApplyLoadout(f); }
                    }
                    break;
                case ShopAct.RerollCards:
                    // The fee is computed twice, once to see whether it is zero, once to charge
                    // it; a zero fee skips the wallet.
                    if (CardFee(f, o) == 0 || Wallet.TrySpend(f, CardFee(f, o), Wallet.Reason.Reroll))
                    { o.CardRerolls++; FillCards(f, o); if (o.Tabbed < 10) o.Tabbed = -1; ok = true; AddTime(f, 11.5f); }
                    break;
                case ShopAct.RerollGuns:
                    if (Wallet.TrySpend(f, o.GunRerollFee, Wallet.Reason.Reroll))
                    { o.GunRerolls++; FillGuns(f, o); if (o.Tabbed >= 10) o.Tabbed = -1; ok = true; AddTime(f, 11.5f); }
                    break;
                case ShopAct.Ready:
                    f.ShopReady = true;
                    ok = true;
                    break;
                case ShopAct.Unready:
                    // Un-readying works only while this fighter still has shop time left.
                    if (f.ShopReady && MatchState.ShopTimeLeftFor(f) > 0f) { f.ShopReady = false; ok = true; }
                    break;
                case ShopAct.Tab:
                    // Index 0–4 tabs a card slot; index 10 and up tabs gun slot index − 10, so 11
                    // is gun slot 1. Tabbing replaces whatever was on the tab and empties the
                    // offer slot.
                    if (index >= 0 && index < o.Cards.Length && o.Cards[index] != null)
                    { f.TabCard = o.Cards[index]; f.TabGun = -1; o.Cards[index] = null; o.Tabbed = index; ok = true; }
                    else if (index >= 10 && index - 10 < o.Guns.Length && o.Guns[index - 10] >= 0)
                    { f.TabGun = o.Guns[index - 10]; f.TabCard = null; o.Guns[index - 10] = -1; o.Tabbed = index; ok = true; }
                    break;
                case ShopAct.BuyTab:
                    // Buying from the tab follows the same rules as buying from the offer, with
                    // the card case checked before the gun case.
                    if (f.TabCard != null)
                    {
                        var row = CardEffects.Card(f.TabCard);
                        bool free = f.FreeCards > 0;
                        if (row != null && (free || Wallet.TrySpend(f, PowerCurve.PriceFor(f, row), Wallet.Reason.Purchase)))
                        { if (free) f.FreeCards--; f.Cards[row.Id] = f.CardCount(row.Id) + 1; f.TabCard = null; o.Tabbed = -1; ok = true; CardEffects.Apply(f); }
                    }
                    else if (f.TabGun >= 0)
                    {
                        var row = GunShop.Row(f.TabGun);
                        if (row != null && Wallet.TrySpend(f, GunShop.PriceFor(f, row), Wallet.Reason.Purchase))
                        { GunShop.AddOwned(f, row.PickupId); f.TabGun = -1; o.Tabbed = -1; ok = true; GunShop.ApplyLoadout(f); }
                    }
                    break;
                case ShopAct.TrashTab:
                    if (f.TabCard != null || f.TabGun >= 0) { f.TabCard = null; f.TabGun = -1; o.Tabbed = -1; ok = true; }
                    break;
                case ShopAct.PickRelic:
                    // When the pick clears RelicChoice for a human still in the shop, they get
                    // extra time equal to the phase timer, capped at 45 s.
                    ok = Match.BossScore.HostPick(f, index);
                    if (ok && f.RelicChoice == null && f.Kind != FighterKind.Bot && MatchState.Phase == Phase.Shop) { f.ShopExtraS += Mathf.Min(MatchState.PhaseTimer, 45f); Sync.SendShopTime(f); }
                    break;
                case ShopAct.SellGun:
                    // Here index is a gun id that must be owned, not an offer slot; the sale value
                    // is read before the gun is removed.
                    if (f.Guns.Contains(index))
                    {
                        int v = GunShop.SellValue(index);
                        f.Guns.Remove(index);
                        if (f.TabGun == index) f.TabGun = -1;
                        Wallet.Refund(f, v);
                        ok = true;
                        GunShop.ApplyLoadout(f);
                        Plugin.Log.LogInfo($"[shop] {f.Name} sold {GunShop.Row(index)?.Name ?? index.ToString()} for ${v}");
                    }
                    break;
                case ShopAct.DropCard:
                {
                    // index is a position in the sorted list from OwnedCardIds; one copy is
                    // removed, and the entry is deleted when the last copy goes.
                    string id = CardAt(f, index);
                    if (id != null) { int n = f.CardCount(id); if (n <= 1) f.Cards.Remove(id); else f.Cards[id] = n - 1; ok = true; CardEffects.Apply(f);
                        Plugin.Log.LogInfo($"[shop] {f.Name} removed a {id} gun part"); }
                    break;
                }
            }
            // Successful purchases add 5 s of shop time.
            if (ok && (act == ShopAct.BuyCard || act == ShopAct.BuyGun || act == ShopAct.BuyTab)) AddTime(f, 5);
            // State is sent even when the action failed, so the requester resyncs to the host's
            // view.
            Net.Sync.SendShopState(f);
            if (f.IsLocalHuman) Feedback(act, ok);
            return ok;
        }

        // gun-part cards in a stable order, the same on every peer without syncing it
        public static List<string> OwnedCardIds(Fighter f)
        {
            var ids = new List<string>();
            foreach (var kv in f.Cards) if (kv.Value > 0) ids.Add(kv.Key);
            // Ordinal sorting does not depend on culture, which keeps DropCard indices pointing at
            // the same card on every peer.
            ids.Sort(string.CompareOrdinal);
            return ids;
        }
        public static string CardAt(Fighter f, int index)
        {
            var ids = OwnedCardIds(f);
            return index >= 0 && index < ids.Count ? ids[index] : null;
        }

        // Lucky Clover makes the first reroll free; each Wishbone takes 5 off the fee.
        public static int CardFee(Fighter f, ShopOffer o)
        {
            // The clover makes a reroll free only while CardRerolls is 0.
            if (f != null && o.CardRerolls == 0 && f.HasRelic("lucky_clover")) return 0;
            int wb = f == null ? 0 : GunBuild.For(f).Fx("wishbone");
            // With 2 rerolls done and 2 wishbones the fee is 35 − 10 = 25; it never goes below 0.
            return Mathf.Max(0, o.CardRerollFee - 5 * wb);
        }

        static void AddTime(Fighter f, float s) {
            if (MatchState.ShopClosedFor(f)) return;
            // Extra shop time is capped at 90 s and is not added once this fighter's shop has
            // closed.
            f.ShopExtraS = Mathf.Min(90f, f.ShopExtraS + s);
            Net.Sync.SendShopTime(f);
        }

        public static void Feedback(ShopAct act, bool ok)
        {
            if (!ok) { Sfx.BuyFail(); return; }
            switch (act)
            {
                case ShopAct.RerollCards: case ShopAct.RerollGuns:
                    Sfx.Reroll();
                    break;
                case ShopAct.Ready:
                    Sfx.Ready();
                    break;
                case ShopAct.Tab:
                    Sfx.TabPut(null);
                    break;
                case ShopAct.TrashTab: case ShopAct.DropCard:
                    Sfx.UiBack();
                    break;
                case ShopAct.SellGun:
                    Sfx.Payout(null);
                    break;
                // Buys, tab purchases and every other action not listed above play the buy and
                // payout sounds together.
                default:
                    Sfx.Buy();
                    Sfx.Payout(null);
                    break;
            }
        }

        /// <summary>
        /// Layout: presence flag, card count and ids (null written as empty string), gun count and
        /// ids, reroll counts as bytes, Tabbed as a signed byte so −1 and 10–14 fit, then the ready
        /// flag.
        /// </summary>
        public static byte[] PackOffer(ShopOffer o, bool ready)
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            w.Write(o != null);
            if (o != null)
            {
                w.Write((byte)o.Cards.Length);
                foreach (var c in o.Cards) w.Write(c ?? "");
                w.Write((byte)o.Guns.Length);
                foreach (var g in o.Guns) w.Write(g);
                w.Write((byte)o.CardRerolls); w.Write((byte)o.GunRerolls);
                w.Write((sbyte)o.Tabbed);
            }
            w.Write(ready);
            return ms.ToArray();
        }
        public static void UnpackOffer(int slot, byte[] b, Fighter f)
        {
            var r = new Net.PacketReader(b);
            if (r.ReadBoolean())
            {
                var o = new ShopOffer();
                { int n = r.Count(r.ReadByte(), minBytesEach:1, max:16, "shop cards");
                    // Entries past the array length are still read, keeping the stream aligned for
                    // the fields that follow.
                    for (int i = 0; i < n; i++) { var id = r.ReadString(); if (i < o.Cards.Length) o.Cards[i] = id.Length == 0 ? null : id; }}
                { int n = r.Count(r.ReadByte(), minBytesEach:4, max:16, "shop guns");
                    for (int i = 0; i < n; i++) { var id = r.ReadInt32(); if (i < o.Guns.Length) o.Guns[i] = id; }}
                o.CardRerolls = r.ReadByte(); o.GunRerolls = r.ReadByte();
                o.Tabbed = r.ReadSByte();
                Offers[slot] = o;
            }
            // The ready flag is read only when a fighter is given.
            if (f != null) f.ShopReady = r.ReadBoolean();
        }

        /// <summary>
        /// Fields are written in a fixed order that UnpackOwned reads back one for one; counts are
        /// written as single bytes.
        /// </summary>
        public static byte[] PackOwned(Fighter f)
        {
            var ms = new MemoryStream(); var w = new BinaryWriter(ms);
            w.Write((byte)f.Cards.Count); foreach (var kv in f.Cards) { w.Write(kv.Key); w.Write(kv.Value); }
            w.Write((byte)f.Guns.Count); foreach (var g in f.Guns) w.Write(g);
            w.Write(f.RoundWins); w.Write(f.TotalKills);
            w.Write((byte)f.Keys); w.Write((byte)f.FreeCards);
            w.Write((byte)f.Relics.Count);
            foreach (var rid in f.Relics) w.Write(rid);
            w.Write(f.TabCard ?? ""); w.Write(f.TabGun);
            w.Write((byte)(f.RelicChoice != null ? f.RelicChoice.Length : 0));
            if (f.RelicChoice != null) foreach (var rid in f.RelicChoice) w.Write(rid ?? "");
            w.Write(f.Bank);
            return ms.ToArray();
        }
        public static void UnpackOwned(Fighter f, byte[] b)
        {
            // The whole buffer length is checked against an 8192-byte limit before any field is
            // read.
            var r = new Net.PacketReader(b); r.Count(b != null ? b.Length : 0, minBytesEach: 1, max: 8192, what: "owned");
            f.Cards.Clear();
            { int n = r.Count(r.ReadByte(), minBytesEach:5, max:255, "owned cards"); for (int i = 0; i < n; i++) { var id = r.ReadString(); f.Cards[id] = r.ReadInt32(); }}
            f.Guns.Clear();
            { int n = r.Count(r.ReadByte(), minBytesEach:4, max:255, "owned guns"); for (int i = 0; i < n; i++) f.Guns.Add(r.ReadInt32()); }
            f.RoundWins = r.ReadInt32(); f.TotalKills = r.ReadInt32();
            f.Keys = r.ReadByte(); f.FreeCards = r.ReadByte();
            f.Relics.Clear();
            { int n = r.Count(r.ReadByte(), minBytesEach:1, max:255, "owned relics"); for (int i = 0; i < n; i++) f.Relics.Add(r.ReadString()); }
            var tab = r.ReadString(); f.TabCard = tab.Length == 0 ? null : tab;
            f.TabGun = r.ReadInt32();
            { int n = r.Count(r.ReadByte(), minBytesEach:1, max:8, "relic choice"); if (n == 0) f.RelicChoice = null;
                else { f.RelicChoice = new string[n]; for (int i = 0; i < n; i++) { var id = r.ReadString(); f.RelicChoice[i] = id.Length == 0 ? null : id; } } }
            f.Bank = r.ReadInt32();
        }
    }
}
