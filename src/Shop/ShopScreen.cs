/*
 * Draws the between-round store with Unity's immediate-mode GUI and turns clicks into
 * ShopLogic.Act requests; money and stock are only read here. Each OnGUI pass reads the local
 * fighter's ShopOffer and lays out a row of card slots and a row of gun slots as slot-machine
 * reels. It then draws the tab, bank and ready button, then an inventory overlay, a closed-shop
 * overlay and the boss-spoils picker, in that order so later ones paint on top. Reel timing lives
 * in per-instance fields keyed to the stage and reroll counters, so a reroll restarts only its own
 * row. Card and gun draws record what the pointer is over, and the end of the pass reads that to
 * paint tooltips above the slots. Stat rows and card art sit in static caches shared by all
 * instances.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using UnityEngine;
using Gfx = GungeonRounds.UI.Gfx;

namespace GungeonRounds.Shop
{
    // The shop screen. Buying, selling, the tab and readiness are ShopLogic's;
    // this draws the store and sends the clicks.
    public sealed class ShopScreen : MonoBehaviour
    {
        /// <summary>
        /// Realtime at which the shop was first seen closed, or -1 while open; OnGUIInner passes
        /// Now minus this to ShopClosed.Draw as the overlay's age.
        /// </summary>
        private float _closedAt = -1f;
        /// <summary>
        /// Title-strip tint keyed by a card's Color field; DrawCard falls back to gray for any key
        /// not listed here and blends the chosen colour 62% toward leather.
        /// </summary>
        static readonly Dictionary<string, Color> CardColors = new Dictionary<string, Color>
        {
            {"offense", new Color(0.86f, 0.24f, 0.22f)},
            {"defense", new Color(0.24f, 0.52f, 0.92f)},
            {"utility", new Color(0.25f, 0.75f, 0.42f)},
            {"chaos", new Color(0.62f, 0.32f, 0.86f)},
        };
        /// <summary>
        /// Inventory overlay state. _invConfirm holds the key of the row waiting on a second click
        /// ("g" plus a gun id or "c" plus a card id), and _invConfirmAt holds when that first click
        /// came; _invTopGuns and _invTopCards are each list's first visible row.
        /// </summary>
        bool _invOpen;
        string _invConfirm;
        float _invConfirmAt;
        int _invTopGuns;
        int _invTopCards;

        /// <summary>
        /// Hover targets found while drawing this pass. DrawGun and DrawCard fill them, and
        /// OnGUIInner resets them before each row and reads them after both rows, so the tooltip is
        /// drawn last and sits above every slot. -1 and null mean nothing is hovered.
        /// </summary>
        int _hoverGun = -1;
        Rect _hoverAt;
        CardsRow _hoverCard;
        Rect _hoverCardAt;
        List<StatLine> _hoverCardLines;
        string _hoverCardDesc;
        /// <summary>
        /// True only while DrawSpoilsChoice runs; DrawCard then prices every card as free, and
        /// DrawGun swaps its price for a cash-instead button.
        /// </summary>
        bool _spoils;

        /// <summary>
        /// Static caches shared by every ShopScreen, keyed by card, build serial and held gun. A
        /// card's art and rows are built once per change of build or gun, not on every OnGUI event.
        /// Each cache is wiped whole once it passes 256 entries.
        /// </summary>
        static readonly Dictionary<ArtKey, ArtVal> _artCache = new Dictionary<ArtKey, ArtVal>();
        static readonly Dictionary<RowsKey, List<StatLine>> _rowsCache = new Dictionary<RowsKey, List<StatLine>>();

        /// <summary>
        /// Real time, so reel and jackpot timings keep running whatever Time.timeScale is set to.
        /// </summary>
        static float Now { get { return Time.realtimeSinceStartup; } }

        void Awake()
        {
            // With GUILayout off, Unity skips the Layout event for this behaviour, so OnGUI runs
            // only for input and repaint; everything here is placed with explicit Rects.
            useGUILayout = false;
        }

        // The reel is spinning while age is (0, SettleBase + SettleStep * i).
        // A reroll replays the whole set: it resets _settledCards and everyone's age.
        const float SettleBase = 0.55f;
        const float SettleStep = 0.20f;
        /// <summary>
        /// Start times of the current card and gun spins; -99 makes every slot read as long settled
        /// before the first TrackSpins.
        /// </summary>
        float _cardSpinAt = -99f, _gunSpinAt = -99f;
        /// <summary>
        /// Last stage and reroll counters seen; -1 makes the first pass look like a new stage.
        /// _rowErrors is static and counts failed stat-row builds, so only the first three are
        /// logged.
        /// </summary>
        int _seenCardRerolls = -1, _seenGunRerolls = -1, _seenStage = -1;
        static int _rowErrors;
        /// <summary>
        /// Slots whose stop sound and jackpot check already ran for the current spin; HashSet.Add
        /// returning false is what keeps each from firing twice.
        /// </summary>
        readonly HashSet<int> _settledCards = new HashSet<int>();
        readonly HashSet<int> _settledGuns = new HashSet<int>();
        /// <summary>
        /// Slot index mapped to the realtime its jackpot began, read for the flash and for the
        /// 2.2-second jackpot window.
        /// </summary>
        readonly Dictionary<int, float> _cardJackpot = new Dictionary<int, float>();
        readonly Dictionary<int, float> _gunJackpot = new Dictionary<int, float>();

        /// <summary>
        /// Slot i settles 0.55 + 0.2 * i seconds after its spin start: for three cards that is
        /// 0.55, 0.75 and 0.95 seconds, left to right.
        /// </summary>
        static bool Settled(float spinAt, int i) { return Now >= spinAt + SettleBase + SettleStep * i; }

        // New stage or a reroll: start the spin. Each slot settles on the clock, one after
        // another; a rare card or an S/A-tier gun hits the jackpot.
        void TrackSpins(ShopOffer o)
        {
            // The stage check runs first and copies the current reroll counters, so the two reroll
            // checks below see no change on the same pass and don't restart a spin or pull the
            // lever sound a second time.
            if (_seenStage != MatchState.Stage)
            {
                _seenStage = MatchState.Stage;
                _seenCardRerolls = o.CardRerolls; _seenGunRerolls = o.GunRerolls;
                // Guns start 0.15 seconds after cards so the two rows don't stop in step.
                _cardSpinAt = Now; _gunSpinAt = Now + 0.15f;
                _settledCards.Clear(); _settledGuns.Clear();
                _cardJackpot.Clear(); _gunJackpot.Clear();
                Sfx.LeverPull(); Sfx.SlotSpin();
            }
            // A card reroll restarts only the card reel; the gun reel keeps its own clock, and the
            // reverse holds below.
            if (o.CardRerolls != _seenCardRerolls)
            {
                _seenCardRerolls = o.CardRerolls; _cardSpinAt = Now;
                _settledCards.Clear(); _cardJackpot.Clear(); Sfx.LeverPull();
            }
            if (o.GunRerolls != _seenGunRerolls)
            {
                _seenGunRerolls = o.GunRerolls; _gunSpinAt = Now;
                _settledGuns.Clear(); _gunJackpot.Clear(); Sfx.LeverPull();
            }
            // Runs every pass. Each slot gets its stop sound and jackpot check on the first pass
            // after its settle time, and not again until its set is cleared by a new stage or
            // reroll.
            for (int i = 0; i < o.Cards.Length; i++)
                if (Settled(_cardSpinAt, i) && _settledCards.Add(i))
                {
                    Sfx.SlotStop();
                    var row = CardEffects.Card(o.Cards[i]);
                    // A card whose rarity has a GunBuild.RarityRank of 3 or higher counts as a
                    // jackpot; an unknown card id gives a null row and no jackpot.
                    if (row != null && GunBuild.RarityRank(row.Rarity) >= 3) { _cardJackpot[i] = Now; Sfx.Jackpot(); }
                }
            for (int i = 0; i < o.Guns.Length; i++)
                if (Settled(_gunSpinAt, i) && _settledGuns.Add(i))
                {
                    Sfx.SlotStop();
                    // A negative entry is an empty gun slot and is skipped; only rows of tier S or
                    // A hit the jackpot.
                    var gun = o.Guns[i] >= 0 ? GunShop.Row(o.Guns[i]) : null;
                    if (gun != null && (gun.Tier == "S" || gun.Tier == "A")) { _gunJackpot[i] = Now; Sfx.Jackpot(); }
                }
        }

        /// <summary>
        /// Seconds since slot i settled, negative while still spinning; it feeds SlotArt.Bounce for
        /// the landing bounce.
        /// </summary>
        static float SettledAge(float spinAt, int i) { return Now - (spinAt + SettleBase + SettleStep * i); }

        /// <summary>
        /// True while any slot's jackpot started less than 2.2 seconds ago; it drives the cabinet
        /// lights and the ticker.
        /// </summary>
        static bool AnyJackpot(Dictionary<int, float> d)
        {
            foreach (var kv in d) if (Now - kv.Value < 2.2f) return true;
            return false;
        }

        void OnGUI()
        {
            // Times the whole draw under "Shop.OnGUI"; the inner method reports its own pieces
            // with Prof.Sub.
            long t0 = Prof.T;
            OnGUIInner();
            Prof.Add("Shop.OnGUI", t0);
        }

        void OnGUIInner()
        {
            // Nothing is drawn outside the shop phase or without a local fighter. A missing offer
            // is allowed: the sign is still drawn, then a waiting message.
            if (!MatchState.Active || MatchState.Phase != Phase.Shop) return;
            Fighter local = MatchState.Local;
            if (local == null) return;
            ShopOffer o;
            // TryGetValue leaves o null until an offer exists for this fighter's slot.
            ShopLogic.Offers.TryGetValue(local.Slot, out o);

            // A lower GUI.depth draws above GUI from behaviours with a higher depth, so the store
            // covers other on-screen GUI.
            GUI.depth = -50;
            float scale = Gfx.Scale;
            float small = UI.West.Small;
            float big = UI.West.Big;

            // t and m are the profiler's start marks; each Prof.Sub call times the block since
            // they were last taken.
            long t = Prof.S, m = Prof.M;
            UI.West.Wall(new Rect(0, 0, Screen.width, Screen.height), big, 0.32f);
            Prof.Sub("Shop.Wall", t, m);
            Gfx.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.05f, 0.02f, 0.01f, 0.35f));
            t = Prof.S; m = Prof.M;

            // Closed once the shopping time is up.
            float left = MatchState.ShopTimeLeft;
            // Closed needs an offer, no time left, and more than half a second into the phase, so
            // the overlay doesn't show in the phase's first half second.
            bool closed = o != null && left <= 0f && MatchState.PhaseTimer > 0.5f;
            // _closedAt is taken only on the first closed pass and cleared whenever the shop is
            // open, so the overlay's animation age restarts each time it closes.
            if (closed && _closedAt < 0f) _closedAt = Now;
            if (!closed) _closedAt = -1f;

            var saveEnabled = GUI.enabled;
            // Closing the shop or having no offer also shuts the inventory overlay.
            if (closed || o == null) _invOpen = false;
            // Every store widget drawn from here to the restore below is disabled while the shop
            // is closed or the inventory covers it.
            GUI.enabled = !closed && !_invOpen;
            var headRect = new Rect(Mathf.Round(Screen.width / 2f - 130f * scale), Mathf.Round(24 * scale),
                260f * scale, 44f * scale);
            UI.West.Ropes(headRect, big);
            UI.West.Board(headRect, big, new Color(0.95f, 0.85f, 0.75f));
            // Fit picks a text size that keeps the title inside the board, less 8 units of margin
            // per side at the big size.
            float sf = UI.West.Fit("GENERAL STORE", headRect.width - 16f * big, big);
            UI.West.Text(headRect.center.x, headRect.center.y - UI.West.LineH(sf) / 2f, "GENERAL STORE", sf,
                UI.West.GoldHi, UI.West.Gold, UI.West.GoldLo, TextAnchor.UpperCenter);
            // Example: $120 held, $50 banked, a boss next and 29.2 seconds left reads "$120
            // (BANKED $50)   -   NEXT: BOSS STAGE   -   30S". The seconds round up, so the line
            // still reads 1S while any fraction remains.
            string sub = "$" + local.Money + (Wallet.Banked(local) > 0 ? "  (BANKED $" + Wallet.Banked(local) + ")" : "")
                + "   -   NEXT: " + NextLabel().ToUpperInvariant() + "   -   " + Mathf.CeilToInt(left) + "S";
            // One free card reads "1 FREE CARD"; more read the count, e.g. "3 FREE CARDS".
            if (local.FreeCards > 0)
                sub += "   -   " + (local.FreeCards > 1 ? local.FreeCards + " FREE CARDS" : "1 FREE CARD") + ": PICK ANY";
            UI.West.PaperLine(Screen.width / 2f, headRect.yMax + 2f * small, sub);
            Prof.Sub("Shop.Sign", t, m);

            // With no offer, only the sign, a waiting line and the cursor are drawn, and the pass
            // ends.
            if (o == null)
            {
                UI.West.Text(Screen.width / 2f, Screen.height / 2f, "WAITING FOR THE HOST...", big,
                    UI.West.Cream, TextAnchor.UpperCenter);
                Gfx.DrawCursor();
                return;
            }

            t = Prof.S; m = Prof.M;
            // This must run before any slot is drawn, because the settle times and jackpot tables
            // it updates decide whether each slot shows a reel or its item.
            TrackSpins(o);

            bool jackpotting = AnyJackpot(_cardJackpot) || AnyJackpot(_gunJackpot);
            SlotArt.Ticker(new Rect(Screen.width * 0.30f, Screen.height - 24f * scale, Screen.width * 0.40f, 19f * scale),
                scale, local.Name, jackpotting);

            // A pending relic choice means the boss-spoils picker is up. Slots are drawn
            // non-interactive, and lever, tab and ready clicks are dropped until the pick is made.
            bool choosing = local.RelicChoice != null;

            // ---- The cards ----
            float cardW = 236f * scale, cardH = 336f * scale, gap = 16f * scale;
            // Width of the card row; the extra 170 units in startX leave room for the lever on the
            // right. Example at scale 1 on a 1920 wide screen with three cards: rowW = 3 * 236 + 2
            // * 16 = 740 and startX = (1920 - 740 - 170) / 2 = 505.
            float rowW = cardW * o.Cards.Length + gap * (o.Cards.Length - 1);
            float startX = (Screen.width - rowW - 170f * scale) / 2f;
            float cardTop = 166f * scale;

            // The last slot settles last, so the row counts as spinning until that slot's time
            // passes.
            bool cardsSpinning = !Settled(_cardSpinAt, o.Cards.Length - 1);
            SlotArt.Cabinet(new Rect(startX - 18f * scale, cardTop - 30f * scale,
                rowW + 36f * scale, cardH + 48f * scale),
                "GUN PARTS", scale, cardsSpinning, AnyJackpot(_cardJackpot), 1);

            Prof.Sub("Shop.Ticker+Cabinet", t, m);
            // Cleared each pass; DrawCard sets it again only when the pointer is over a card with
            // hidden text.
            _hoverCard = null;
            t = Prof.S; m = Prof.M;
            for (int i = 0; i < o.Cards.Length; i++)
            {
                // The slot's own rect never moves. Only the drawn card is shifted by the bounce,
                // and the glass is drawn on the unshifted rect.
                var cr = new Rect(startX + i * (cardW + gap), cardTop, cardW, cardH);
                if (Settled(_cardSpinAt, i))
                {
                    // The slot settles with a bounce.
                    var cr2 = cr;
                    cr2.y += SlotArt.Bounce(SettledAge(_cardSpinAt, i), scale);
                    DrawCard(cr2, o.Cards[i], local, i, !choosing);
                }
                else DrawReel(cr, _cardSpinAt, i, true, local);
                // Glass goes over the slot after its contents, so it frames both the reel and the
                // settled item.
                SlotArt.Glass(cr, scale, Settled(_cardSpinAt, i));
            }
            Prof.Sub("Shop.Cards", t, m);

            // The lever stands gap plus 30 units right of the last card. It is 220 units tall,
            // split evenly above and below the middle of the cards.
            var spinR = new Rect(startX + rowW + gap + 30f * scale, cardTop + cardH / 2f - (110f * scale), 110f * scale, 220f * scale);
            t = Prof.S; m = Prof.M;
            // The fee comes from ShopLogic; a zero fee reads FREE SPIN, and the lever can be
            // pulled only when the player's money covers it.
            int cardFee = ShopLogic.CardFee(local, o);
            bool spinClicked = SlotArt.Lever(spinR, scale, cardsSpinning, _cardSpinAt,
                (cardFee == 0 ? "FREE SPIN" : "SPIN $" + cardFee) + "\n+10S", local.Money >= cardFee);
            // The lever still reports clicks during a relic choice, but the reroll is sent only
            // when no choice is pending.
            if (spinClicked && !choosing) ShopLogic.Act(local, ShopAct.RerollCards);
            Prof.Sub("Shop.Lever", t, m);

            // ---- The guns ----
            float gw = 300f * scale, gh = 204f * scale;
            // Reset before the gun row; DrawGun sets it to the hovered gun's pickup id.
            _hoverGun = -1;
            float gr = gw * o.Guns.Length + gap * (o.Guns.Length - 1);
            float gx = (Screen.width - gr - 170f * scale) / 2f;
            // The gun row sits 56 units below the card row and keeps the same room on the right
            // for its lever.
            float gy = cardTop + cardH + 56f * scale;
            bool gunsSpinning = !Settled(_gunSpinAt, o.Guns.Length - 1);
            t = Prof.S; m = Prof.M;
            SlotArt.Cabinet(new Rect(gx - 18f * scale, gy - 30f * scale, gr + 36f * scale, gh + 48f * scale),
                "GUNS", scale, gunsSpinning, AnyJackpot(_gunJackpot), 2);
            Prof.Sub("Shop.Ticker+Cabinet", t, m);
            t = Prof.S; m = Prof.M;
            for (int i = 0; i < o.Guns.Length; i++)
            {
                var gr2 = new Rect(gx + i * (gw + gap), gy, gw, gh);
                if (Settled(_gunSpinAt, i))
                {
                    var gr3 = gr2;
                    gr3.y += SlotArt.Bounce(SettledAge(_gunSpinAt, i), scale);
                    DrawGun(gr3, o.Guns[i], local, i, !choosing);
                }
                else DrawReel(gr2, _gunSpinAt, i, false, local);
                SlotArt.Glass(gr2, scale, Settled(_gunSpinAt, i));
            }
            Prof.Sub("Shop.Guns", t, m);
            t = Prof.S; m = Prof.M;
            // Unlike the card lever, the gun lever always shows its fee, even when that fee is
            // zero.
            if (SlotArt.Lever(new Rect(gx + gr + gap + 30f * scale, gy + gh / 2f - (88f * scale), 110f * scale, 176f * scale),
                scale, gunsSpinning, _gunSpinAt,
                "SPIN $" + o.GunRerollFee + "\n+10S", local.Money >= o.GunRerollFee)
                && !choosing) ShopLogic.Act(local, ShopAct.RerollGuns);
            Prof.Sub("Shop.Lever", t, m);

            // Jackpot flash over the winning slots.
            t = Prof.S; m = Prof.M;
            // Flashes are drawn after both rows and levers so they paint over them. They use the
            // slot's rect without the bounce, and an unknown card id flashes yellow.
            for (int i = 0; i < o.Cards.Length; i++)
            {
                float jStart;
                if (_cardJackpot.TryGetValue(i, out jStart))
                {
                    var cr = new Rect(startX + i * (cardW + gap), cardTop, cardW, cardH);
                    var row = CardEffects.Card(o.Cards[i]);
                    SlotArt.Jackpot(cr, Now - jStart, row != null ? GunAttachments.PartColor(row) : Color.yellow, scale);
                }
            }
            // Gun jackpots always flash the same gold.
            for (int i = 0; i < o.Guns.Length; i++)
            {
                float jStart;
                if (_gunJackpot.TryGetValue(i, out jStart))
                    SlotArt.Jackpot(new Rect(gx + i * (gw + gap), gy, gw, gh), Now - jStart,
                        new Color(1f, 0.75f, 0.2f), scale);
            }
            Prof.Sub("Shop.Jackpot", t, m);

            // ---- Bottom rail: what you've picked up, the big READY, your bank ----
            float bottomY = gy + gh + 22f * scale;
            t = Prof.S; m = Prof.M;
            // The rail starts 22 units under the gun row: the parts panel first, then the tab on
            // the left, the bank on the right and READY between them.
            GungeonRounds.Fx.GunAttachments.DrawPanel(new Rect(Screen.width / 2f - 560f * scale, bottomY, 1120f * scale, 96f * scale), local, scale);
            Prof.Sub("Shop.Panel", t, m);

            var ready = new Rect(Screen.width / 2f - 130f * scale, bottomY + 104f * scale, 260f * scale, 56f * scale);
            t = Prof.S; m = Prof.M;
            DrawTab(new Rect(Screen.width / 2f - 560f * scale, bottomY + 102f * scale, 410f * scale, 62f * scale), local, scale, !choosing);
            Prof.Sub("Shop.Tab", t, m);
            DrawBank(new Rect(Screen.width / 2f + 150f * scale, bottomY + 102f * scale, 410f * scale, 62f * scale), local, scale, !choosing);

            // Once the player is ready, the button gives way to a status line. Its wording depends
            // on whether StillShopping is above zero.
            if (local.ShopReady)
            {
                UI.West.LeatherLine(ready.center.x, ready.y + 4f * scale, "READY", small, new Color(0.6f, 1f, 0.6f), 1f,
                    MatchState.StillShopping > 0 ? "- YOU CAN STILL BUY UNTIL THE OTHERS ARE DONE" : "- WAITING FOR THE OTHERS",
                    UI.West.Cream);
            }
            else if (UI.West.Button(ready, "READY", big, new Color(0.65f, 1f, 0.6f), !choosing))
                ShopLogic.Act(local, ShopAct.Ready);

            t = Prof.S; m = Prof.M;
            // Tooltips are drawn after every slot and button so they sit on top, and are hidden
            // while the shop is closed or a relic choice is pending.
            if (_hoverGun >= 0 && !choosing && !closed) DrawGunTooltip(_hoverGun, _hoverAt, local, scale);
            if (_hoverCard != null && !choosing && !closed) DrawCardTooltip(_hoverCard, _hoverCardAt, _hoverCardLines, _hoverCardDesc, scale);
            Prof.Sub("Shop.GunTip", t, m);

            // GUI.enabled goes back to its value from the start of the pass. The inventory button
            // and overlay below therefore stay clickable after _invOpen disabled the store.
            GUI.enabled = saveEnabled;
            if (!closed)
            {
                var invBtn = new Rect(24f * scale, 24f * scale, 270f * scale, 44f * scale);
                // Toggling also drops any pending sell or remove confirmation.
                if (UI.West.Button(invBtn, _invOpen ? "CLOSE INVENTORY" : "MANAGE INVENTORY", small,
                    new Color(0.75f, 0.6f, 0.95f), !choosing))
                {
                    _invOpen = !_invOpen; _invConfirm = null; Sfx.UiBack();
                }
                // The overlay is drawn after the store so it paints over it.
                if (_invOpen && !choosing) DrawInventory(local, scale);
            }

            t = Prof.S; m = Prof.M;
            if (closed)
            {
                // The last argument tells the overlay whether this player is marked ready yet
                // still has time by ShopTimeLeftFor. When Draw returns true, the ready mark is
                // withdrawn with Unready.
                bool reopen = ShopClosed.Draw(scale, Now - _closedAt, MatchState.ShopTimeLeft,
                    MatchState.StillShopping, local.ShopReady && MatchState.ShopTimeLeftFor(local) > 0f);
                if (reopen) ShopLogic.Act(local, ShopAct.Unready);
            }
            Prof.Sub("Shop.Closed", t, m);

            // The spoils picker comes after the closed overlay, so only the cursor, drawn last, is
            // above it.
            if (choosing) DrawSpoilsChoice(local, scale);

            t = Prof.S; m = Prof.M;
            Gfx.DrawCursor();
            Prof.Sub("Shop.Cursor", t, m);
        }

        /// <summary>
        /// Full-screen inventory overlay: guns on the left with a sell button, owned card ids on
        /// the right with a remove button. Both act on two clicks. The first arms a SURE? state
        /// under that row's key, and a second click within three seconds sends the action to
        /// ShopLogic.
        /// </summary>
        void DrawInventory(Fighter local, float scale)
        {
            float small = UI.West.Small, big = UI.West.Big;
            Gfx.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.02f, 0.01f, 0f, 0.6f));
            // The box is at most 1120 by 660 units, shrinks to fit small screens, and sits 20
            // units below the screen's centre.
            float w = Mathf.Min(Screen.width - 40f * scale, 1120f * scale);
            float h = Mathf.Min(Screen.height - 110f * scale, 660f * scale);
            var box = new Rect(Mathf.Round((Screen.width - w) / 2f), Mathf.Round((Screen.height - h) / 2f + 20f * scale), w, h);
            UI.West.Board(box, big, new Color(0.9f, 0.76f, 0.6f));
            float f = UI.West.Fit("MANAGE INVENTORY", w - 60f * scale, big);
            UI.West.Text(box.center.x, box.y + 14f * scale, "MANAGE INVENTORY", f,
                UI.West.GoldHi, UI.West.Gold, UI.West.GoldLo, TextAnchor.UpperCenter);
            float top = box.y + 22f * scale + UI.West.LineH(f);
            UI.West.Ink(box.center.x, top, "GUNS SELL FOR HALF THEIR PRICE.  REMOVED GUN PARTS ARE GONE FOR GOOD.", small,
                UI.West.InkDark, TextAnchor.UpperCenter);
            top += UI.West.LineH(small) + 16f * scale;

            // Two equal columns; the 60 units are the 20-unit margins at each side and between
            // them.
            float half = (w - 60f * scale) / 2f;
            float rowH = 42f * scale;
            // The bottom 76 units of the box are kept for the DONE button.
            float listH = box.yMax - top - 76f * scale;
            var left = new Rect(box.x + 20f * scale, top, half, listH);
            var right = new Rect(left.xMax + 20f * scale, top, half, listH);

            // A confirmation older than three seconds lapses, so the next click on that row arms
            // it again instead of acting.
            if (!(_invConfirm != null && Now - _invConfirmAt < 3f)) _invConfirm = null;

            // ---- Guns ----
            UI.West.Ink(left.x + 4f * scale, left.y, "GUNS (" + local.Guns.Count + ")", small, UI.West.InkDark, TextAnchor.UpperLeft);
            var gunList = new Rect(left.x, left.y + UI.West.LineH(small) + 8f * scale, left.width, left.height - UI.West.LineH(small) - 8f * scale);
            Gfx.Fill(gunList, new Color(0.15f, 0.07f, 0.03f, 0.55f));
            // Number of rows that fit in the list, at least one; e.g. a 300-unit list with 42-unit
            // rows fits 7.
            int fitG = Mathf.Max(1, Mathf.FloorToInt(gunList.height / rowH));
            // Scroll runs before drawing, so a wheel event moves the list on the same pass. Its
            // clamp also pulls the top back in when a sale shortens the list.
            _invTopGuns = Scroll(gunList, _invTopGuns, local.Guns.Count, fitG);
            if (local.Guns.Count == 0)
                UI.West.Body(gunList.center.x, gunList.y + 12f * scale, "Only your trusty sidearm.", small,
                    UI.West.Cream, TextAnchor.UpperCenter);
            // Only rows from the scroll top through top + fit - 1 are drawn, so the list stays
            // inside its box.
            for (int i = _invTopGuns; i < local.Guns.Count && i < _invTopGuns + fitG; i++)
            {
                int id = local.Guns[i];
                var row = new Rect(gunList.x + 6f * scale, gunList.y + (i - _invTopGuns) * rowH + 4f * scale,
                    gunList.width - 12f * scale, rowH - 6f * scale);
                // Every second row gets a faint band, counted by list index. Since Scroll moves by
                // two rows, a row keeps its band while scrolling.
                if ((i & 1) == 0) Gfx.Fill(row, new Color(1f, 0.9f, 0.7f, 0.06f));
                var g = GunShop.Row(id);
                // The name comes from the shop table, else from the pickup database as a Gun, else
                // the id itself; only shop-table guns show a tier.
                string name = g != null ? g.Name : (PickupObjectDatabase.GetById(id) as Gun) is Gun gg ? gg.EncounterNameOrDisplayName : "Gun #" + id;
                UI.West.Body(row.x + 8f * scale, row.y + (row.height - UI.West.LineH(small)) / 2f,
                    name.ToUpperInvariant() + (g != null ? "   (" + g.Tier + ")" : ""), small, UI.West.Cream,
                    TextAnchor.UpperLeft, 1f, true);
                // The prefix keeps a gun id and a card id with the same text from sharing a
                // confirmation.
                string key = "g" + id;
                bool sure = _invConfirm == key;
                if (UI.West.Button(new Rect(row.xMax - 170f * scale, row.y, 170f * scale, row.height),
                    sure ? "SURE?" : "SELL $" + GunShop.SellValue(id), small,
                    sure ? new Color(1f, 0.45f, 0.35f) : new Color(1f, 0.85f, 0.4f)))
                {
                    // Selling sends the gun's pickup id, not its position in this list.
                    if (sure) { _invConfirm = null; ShopLogic.Act(local, ShopAct.SellGun, id); }
                    else { _invConfirm = key; _invConfirmAt = Now; Sfx.UiBack(); }
                }
            }

            // ---- Cards ----
            var owned = ShopLogic.OwnedCardIds(local);
            // The heading counts every copy, while the list has one row per distinct card id, with
            // an xN suffix for more than one.
            int count = 0;
            foreach (var c in owned) count += local.CardCount(c);
            UI.West.Ink(right.x + 4f * scale, right.y, "GUN PARTS (" + count + ")", small, UI.West.InkDark, TextAnchor.UpperLeft);
            var cardList = new Rect(right.x, right.y + UI.West.LineH(small) + 8f * scale, right.width, right.height - UI.West.LineH(small) - 8f * scale);
            Gfx.Fill(cardList, new Color(0.15f, 0.07f, 0.03f, 0.55f));
            int fitC = Mathf.Max(1, Mathf.FloorToInt(cardList.height / rowH));
            _invTopCards = Scroll(cardList, _invTopCards, owned.Count, fitC);
            if (owned.Count == 0)
                UI.West.Body(cardList.center.x, cardList.y + 12f * scale, "No gun parts yet.", small,
                    UI.West.Cream, TextAnchor.UpperCenter);
            for (int i = _invTopCards; i < owned.Count && i < _invTopCards + fitC; i++)
            {
                string cid = owned[i];
                var row = CardEffects.Card(cid);
                var r = new Rect(cardList.x + 6f * scale, cardList.y + (i - _invTopCards) * rowH + 4f * scale,
                    cardList.width - 12f * scale, rowH - 6f * scale);
                if ((i & 1) == 0) Gfx.Fill(r, new Color(1f, 0.9f, 0.7f, 0.06f));
                Color c = row != null ? GunAttachments.PartColor(row) : UI.West.Cream;
                Gfx.Fill(new Rect(r.x + 6f * scale, r.y + r.height / 2f - 6f * scale, 12f * scale, 12f * scale), c);
                int n = local.CardCount(cid);
                string name = (row != null ? row.Name : cid).ToUpperInvariant() + (n > 1 ? "  x" + n : "");
                UI.West.Body(r.x + 26f * scale, r.y + (r.height - UI.West.LineH(small)) / 2f, name, small,
                    UI.West.Cream, TextAnchor.UpperLeft, 1f, true);
                string key = "c" + cid;
                bool sure = _invConfirm == key;
                if (UI.West.Button(new Rect(r.xMax - 170f * scale, r.y, 170f * scale, r.height),
                    sure ? "SURE?" : "REMOVE 1", small, sure ? new Color(1f, 0.45f, 0.35f) : new Color(0.85f, 0.75f, 0.65f)))
                {
                    // Unlike selling, removal sends i, this card's index in the OwnedCardIds list,
                    // rather than the card id.
                    if (sure) { _invConfirm = null; ShopLogic.Act(local, ShopAct.DropCard, i); }
                    else { _invConfirm = key; _invConfirmAt = Now; Sfx.UiBack(); }
                }
            }

            // DONE closes the overlay the same way the toggle button does.
            if (UI.West.Button(new Rect(box.center.x - 130f * scale, box.yMax - 62f * scale, 260f * scale, 46f * scale),
                "DONE", small, new Color(0.65f, 1f, 0.6f)))
            {
                _invOpen = false; _invConfirm = null; Sfx.UiBack();
            }
        }

        // Scroll wheel over a list, counted in whole rows. Consumed, so the page behind doesn't.
        static int Scroll(Rect list, int top, int count, int fit)
        {
            // Each wheel notch moves two rows, down for a positive delta. The result is clamped to
            // 0 through count - fit, so 10 items with 6 fitting allow tops 0 to 4, and a list no
            // longer than fit stays at 0.
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && list.Contains(e.mousePosition))
            {
                top += e.delta.y > 0f ? 2 : -2;
                // Using the event marks it consumed, so GUI code later in this pass ignores it.
                e.Use();
            }
            return Mathf.Clamp(top, 0, Mathf.Max(0, count - fit));
        }

        // The bank: what's safe if you die, and how much over the cap is at risk.
        void DrawBank(Rect r, Fighter me, float s, bool interactive)
        {
            float small = UI.West.Small;
            UI.West.Board(r, small, new Color(0.6f, 0.45f, 0.3f));
            // Banked money is shown against Wallet.BankCap. The line below it names the amount
            // over the cap whenever AtRisk is above zero.
            int banked = Wallet.Banked(me), atRisk = Wallet.AtRisk(me);
            UI.West.Text(r.x + 16f * s, r.y + 8f * s, "BANK  $" + banked + " / $" + Wallet.BankCap,
                small, UI.West.GoldHi, UI.West.Gold, UI.West.GoldLo);
            string cap = atRisk > 0
                ? "safe if you die - $" + atRisk + " over the cap is at risk"
                : "safe if you die - next round's pickups are at risk";
            UI.West.Text(r.x + 16f * s, r.y + 8f * s + UI.West.LineH(small) + 2f * s, cap, small,
                UI.West.Cream, UI.West.Cream, UI.West.Cream);
        }

        // After a boss: each player picks a reward.
        void DrawSpoilsChoice(Fighter me, float scale)
        {
            // The flag is set around the inner draw and cleared in finally, so an exception there
            // can't leave later draws pricing as spoils.
            _spoils = true;
            try { DrawSpoilsInner(me, scale); }
            finally { _spoils = false; }
        }

        void DrawSpoilsInner(Fighter me, float scale)
        {
            float small = UI.West.Small, big = UI.West.Big;
            Gfx.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.04f, 0.02f, 0.01f, 0.72f));
            var head = UI.West.LeatherLine(Screen.width / 2f, Screen.height * 0.14f,
                "BOSS SPOILS", big * 2f, UI.West.Gold);
            // RelicChoice holds category steps recognised by BossScore.IsCategoryStep, or "g:"
            // plus a gun pickup id, "c:" plus a card id, or a bare relic id. The subtitle looks
            // only at the first entry.
            var offer = me.RelicChoice;
            bool stepOffer = BossScore.IsCategoryStep(offer);
            string sub = stepOffer ? "the boss is down: pick your reward - a relic, a gun or a card"
                : offer.Length > 0 && offer[0] != null && offer[0].StartsWith("g:") ? "pick your gun"
                : offer.Length > 0 && offer[0] != null && offer[0].StartsWith("c:") ? "pick your card"
                : "pick your relic";
            UI.West.Body(Screen.width / 2f, head.yMax + 4f * big, sub, small,
                UI.West.Cream, TextAnchor.UpperCenter, 1f, true);

            int n = offer.Length;
            // Category boxes are 220 units tall and item boxes 336, to hold a full card. Example
            // with three boxes at scale 1: total = 3 * 250 + 2 * 26 = 802, so they start 401 units
            // left of centre.
            float w = 250f * scale, h = stepOffer ? 220f * scale : 336f * scale;   // cards are taller
            float gap = 26f * scale;
            float total = n * w + (n - 1) * gap;
            float x0 = Screen.width / 2f - total / 2f;
            float y = Screen.height * 0.28f;
            // The box under the pointer is lifted 6 units.
            Vector2 mouse = Event.current.mousePosition;
            for (int i = 0; i < n; i++)
            {
                var offered = offer[i];
                var box = new Rect(x0 + i * (w + gap), y, w, h);
                if (box.Contains(mouse)) box.y -= 6f * scale;
                if (stepOffer)
                {
                    // A category step: relic, gun or card.
                    string noun = offered == BossScore.PickRelic ? "RELIC"
                        : offered == BossScore.PickGun ? "GUN"
                        : offered == BossScore.PickCard ? "CARD" : "RELIC";
                    // Any entry that isn't one of the three category picks, null included, reads
                    // as RELIC. A null entry also gets the every-relic line, a grey board and no
                    // CHOOSE button.
                    string flavor = offered == BossScore.PickRelic ? "one of three relics you don't have yet"
                        : offered == BossScore.PickGun ? "one of three guns for your belt"
                        : offered == BossScore.PickCard ? "one of three gun parts, free"
                        : "you have every relic";
                    UI.West.Board(box, big, offered != null ? new Color(0.85f, 0.7f, 0.5f) : new Color(0.45f, 0.42f, 0.4f));
                    float f = UI.West.Fit(noun, box.width - 30f * scale, Mathf.Round(5f * scale));
                    UI.West.Text(box.center.x, box.y + 30f * scale, noun, f,
                        UI.West.GoldHi, UI.West.Gold, UI.West.GoldLo, TextAnchor.UpperCenter);
                    UI.West.BodyWrap(new Rect(box.x + 18f * scale, box.y + 40f * scale + UI.West.LineH(f), box.width - 36f * scale, 60f * scale),
                        flavor, small, UI.West.Cream, TextAnchor.UpperCenter);
                    if (offered != null)
                    {
                        var go = new Rect(box.x + 30f * scale, box.yMax - 58f * scale, box.width - 60f * scale, 44f * scale);
                        // Choosing a category and taking an item both send PickRelic with the box
                        // index; ShopLogic reads it against the current offer.
                        if (UI.West.Button(go, "CHOOSE", big, new Color(0.75f, 1f, 0.65f), true))
                            ShopLogic.Act(me, ShopAct.PickRelic, i);
                    }
                }
                else if (offered != null && offered.StartsWith("c:"))
                {
                    // The bottom 56 units stay free for the TAKE IT button. With _spoils set,
                    // DrawCard prices the card as free.
                    var inner = new Rect(box.x, box.y, box.width, box.height - 56f * scale);
                    DrawCard(inner, offered.Substring(2), me, i, false);
                }
                else if (offered != null && offered.StartsWith("g:"))
                {
                    // A malformed id leaves gunId at 0. When the id has a shop row, DrawGun in
                    // spoils mode also draws an "OR $cash" button; without one it draws the SOLD
                    // board.
                    int gunId; int.TryParse(offered.Substring(2), out gunId);
                    var inner = new Rect(box.x, box.y, box.width, box.height - 56f * scale);
                    DrawGun(inner, gunId, me, i, false);
                }
                else if (offered != null)
                {
                    // A relic: icon, name and what it does, laid out to the width.
                    UI.West.Sheet(box, small);
                    // An unknown relic id leaves only the blank sheet and the TAKE IT button.
                    var rel = Relics.Row(offered);
                    if (rel != null)
                    {
                        Color c = Gfx.Hex(rel.ColorHex);
                        var sprite = Cosmetics.Icon(rel.Cosmetic);
                        var icon = new Rect(box.center.x - 48f * scale, box.y + 18f * scale, 96f * scale, 96f * scale);
                        Gfx.Fill(new Rect(icon.x - 3f * scale, icon.y - 3f * scale, icon.width + 6f * scale, icon.height + 6f * scale), new Color(0.3f, 0.18f, 0.08f));
                        // The backing square is a dark quarter of the relic colour, lifted
                        // slightly toward brown.
                        Gfx.Fill(icon, new Color(c.r * 0.25f + 0.1f, c.g * 0.25f + 0.08f, c.b * 0.25f + 0.06f));
                        if (sprite != null)
                        {
                            var sr = sprite.textureRect;
                            // Whole-number upscale to about 80% of the icon box: a 16 by 16 sprite
                            // at scale 1 gives floor(min(6, 6) * 0.8) = 4 and is drawn 64 units
                            // square.
                            float up = Mathf.Floor(Mathf.Min(icon.width / sr.width, icon.height / sr.height) * 0.8f);
                            Faces.DrawSprite(new Rect(icon.center.x - sr.width * up / 2f, icon.center.y - sr.height * up / 2f,
                                sr.width * up, sr.height * up), sprite);
                        }
                        float f = UI.West.Fit(rel.Name, box.width - 20f * scale, small + 1f);
                        UI.West.Ink(box.center.x, icon.yMax + 14f * scale, rel.Name.ToUpperInvariant(), f,
                            new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f), TextAnchor.UpperCenter);
                        UI.West.BodyWrap(new Rect(box.x + 14f * scale, icon.yMax + 24f * scale + UI.West.LineH(f),
                            box.width - 28f * scale, box.yMax - icon.yMax - 90f * scale),
                            rel.Description, small, new Color(0.23f, 0.11f, 0.05f), TextAnchor.UpperCenter);
                    }
                }
                // Every non-step entry gets TAKE IT. The test sits outside the branches, so the
                // button is drawn over card and gun boxes as well as relics.
                if (!stepOffer && offered != null && UI.West.Button(new Rect(box.x + 30f * scale, box.yMax - 50f * scale, box.width - 60f * scale, 44f * scale),
                    "TAKE IT", big, new Color(0.75f, 1f, 0.65f), true))
                    ShopLogic.Act(me, ShopAct.PickRelic, i);
            }
        }

        // A spinning reel: cells from the whole pool slide past, slowing, until the slot settles.
        void DrawReel(Rect r, float spinAt, int i, bool cards, Fighter me)
        {
            float scale = Gfx.Scale;
            Gfx.Fill(r, new Color(0.10f, 0.06f, 0.04f));
            // Speed starts at nine slot heights per second and eases down to 35% as the slot's
            // settle time nears. For slot 0 the window is 0.55 + 0 + 0.2 = 0.75 seconds: at 0.3
            // seconds the factor is 1.2 - 0.3 / 0.75 = 0.8, and at 0.6 seconds it is 0.4.
            float speed = r.height * 9f * Mathf.Clamp(1.2f - (Now - spinAt) / (SettleBase + SettleStep * i + SettleStep), 0.35f, 1f);
            // Travel is the distance scrolled so far. Each slot is offset by 0.37 of a height, so
            // neighbouring reels show different cells at the same moment.
            float travel = (Now - spinAt) * speed + i * r.height * 0.37f;
            // step counts whole cells passed and frac is how far into the next, so one cell at
            // frac and one a height above it cover the slot between them.
            int step = Mathf.FloorToInt(travel / r.height);
            float frac = travel - step * r.height;
            // BeginGroup makes the cell rects relative to the slot and clips anything outside it.
            GUI.BeginGroup(r);
            for (int k = -1; k <= 0; k++)
            {
                var cell = new Rect(0, frac + k * r.height, r.width, r.height);
                // The item index comes from step and slot, so a cell keeps its item as it slides
                // down and a new one enters from above. Abs keeps the modulo below non-negative.
                int pick = Mathf.Abs((step - k) * 7919 + i * 104729);
                // Reel cells draw pool items non-interactively, so they carry no buttons or hover.
                if (cards) DrawCard(cell, Sheets.Cards[pick % Sheets.Cards.Length].Id, me, i, false);
                else DrawGun(cell, GunPool.InPlay[pick % GunPool.InPlay.Count].PickupId, me, i, false);
            }
            GUI.EndGroup();
            // A shade over the top and bottom edges.
            Gfx.Fill(new Rect(r.x, r.y, r.width, 18f * scale), new Color(0, 0, 0, 0.55f));
            Gfx.Fill(new Rect(r.x, r.yMax - 18f * scale, r.width, 18f * scale), new Color(0, 0, 0, 0.55f));
        }

        static string NextLabel()
        {
            // Stages run two rounds then a boss: Stage 0 gives next 1, "Round 1"; Stage 1 gives
            // "Round 2"; Stage 2 gives next 3, "BOSS STAGE"; and Stage 3 starts over at "Round 1".
            int next = MatchState.Stage + 1;
            if (next % 3 != 0) return "Round " + ((next - 1) % 3 + 1);
            return "BOSS STAGE";
        }

        /// <summary>
        /// Draws one card, top to bottom: rarity rim, title strip, part and rarity line, art,
        /// blurb, stat rows, owned badge, and the price with a TAB button beside it. It serves shop
        /// slots, reel cells and spoils. Only interactive shop slots get buttons and hover, and an
        /// id with no card row draws a stamp instead.
        /// </summary>
        void DrawCard(Rect r, string id, Fighter me, int index, bool interactive)
        {
            float scale = Gfx.Scale;
            float px = UI.West.Small, big = UI.West.Big;
            var ink = new Color(0.23f, 0.11f, 0.05f);
            CardsRow c = CardEffects.Card(id);
            if (c == null)
            {
                // Bought or held: a stamp across an empty sheet.
                bool tabbed = interactive && TabbedHere(me, index);
                // The tab stamp is checked only for live shop slots; reels and spoils always stamp
                // SOLD.
                UI.West.Sheet(r, px, 0.5f);
                // The matrix is saved before the tilt and restored after, so nothing drawn later
                // is rotated.
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(-14f, r.center);
                string stamp = tabbed ? "ON THE TAB" : "SOLD";
                float sf = UI.West.Fit(stamp, r.width * 0.8f, big + 1f);
                float sw = UI.West.Measure(stamp, sf);
                var sr = new Rect(r.center.x - sw / 2f - 8f * px, r.center.y - UI.West.LineH(sf) / 2f - 6f * px,
                    sw + 16f * px, UI.West.LineH(sf) + 12f * px);
                Color stampInk = tabbed ? new Color(0.15f, 0.42f, 0.2f, 0.85f) : new Color(0.7f, 0.1f, 0.06f, 0.85f);
                Gfx.Fill(sr, stampInk);
                Gfx.Fill(new Rect(sr.x + px, sr.y + px, sr.width - 2f * px, sr.height - 2f * px), new Color(0.93f, 0.84f, 0.64f, 0.9f));
                UI.West.Ink(r.center.x, r.center.y - UI.West.LineH(sf) / 2f, stamp, sf, stampInk, TextAnchor.UpperCenter);
                GUI.matrix = saved;
                return;
            }

            Color family;
            // An unknown colour key tints gray, and an unknown rarity id paints the rim and kind
            // line from white.
            if (!CardColors.TryGetValue(c.Color, out family)) family = Color.gray;
            var rarity = System.Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
            Color rare = rarity != null ? Gfx.Hex(rarity.ColorHex) : Color.white;
            UI.West.Sheet(r, px);
            var edge = new Rect(r.x + 3f * px, r.y + 3f * px, r.width - 6f * px, r.height - 6f * px);
            // The rim is the rarity colour a quarter of the way toward ink, drawn as four px-thick
            // strips just inside the sheet's edge.
            Color rim = Color.Lerp(rare, ink, 0.25f);
            Gfx.Fill(new Rect(edge.x, edge.y, edge.width, px), rim);
            Gfx.Fill(new Rect(edge.x, edge.yMax - px, edge.width, px), rim);
            Gfx.Fill(new Rect(edge.x, edge.y, px, edge.height), rim);
            Gfx.Fill(new Rect(edge.xMax - px, edge.y, px, edge.height), rim);

            var title = new Rect(r.x + 6f * px, r.y + 6f * px, r.width - 12f * px, 30f * px);
            UI.West.Strip(title, px, 1f, Color.Lerp(family, UI.West.Leather, 0.62f));
            string name = c.Name.ToUpperInvariant();
            float nf = UI.West.Fit(name, title.width - 16f * px, big);
            UI.West.Text(title.center.x, title.center.y - UI.West.LineH(nf) / 2f, name, nf,
                UI.West.CreamHi, UI.West.Cream, UI.West.CreamLo, TextAnchor.UpperCenter);

            // Role "build" is tagged GAME CHANGER and "utility" UTILITY, others get no tag; the
            // boots part is shown as GEAR.
            string role = c.Role == "build" ? " - GAME CHANGER" : c.Role == "utility" ? " - UTILITY" : "";
            string part = c.Part == "boots" ? "GEAR" : c.Part.ToUpperInvariant();
            string kind = part + " - " + c.Rarity.ToUpperInvariant() + role;
            float kf = px;
            float kindH;
            Color kindInk = Color.Lerp(rare, ink, 0.45f);
            // The kind line stays on one line when it fits 20 px inside the card. kindH records
            // the height of the one or two lines, so the blurb starts below them.
            if (UI.West.Measure(kind, kf) <= r.width - 20f * px)
            {
                UI.West.Ink(r.center.x, title.yMax + 4f * px, kind, kf, kindInk, TextAnchor.UpperCenter);
                kindH = UI.West.LineH(kf);
            }
            else
            {
                // Too long for one line: the part above, the rarity under it.
                string rest = c.Rarity.ToUpperInvariant() + role;
                float rf = UI.West.Fit(rest, r.width - 20f * px, kf);
                UI.West.Ink(r.center.x, title.yMax + 4f * px, part, kf, kindInk, TextAnchor.UpperCenter);
                UI.West.Ink(r.center.x, title.yMax + 4f * px + UI.West.LineH(kf) + 3f * px, rest, rf, kindInk, TextAnchor.UpperCenter);
                kindH = UI.West.LineH(kf) + 3f * px + UI.West.LineH(rf);
            }

            long t = Prof.S, m = Prof.M;
            bool evolved;
            // The hover flag chooses the art: the evolved sprite can show only while there is a
            // fighter and the pointer is over this card.
            Sprite art = CardSprite(me, c, me != null && r.Contains(Event.current.mousePosition), out evolved);
            if (art != null)
            {
                var tr = art.textureRect;
                // The upscale is a whole number between 1 and 3 * scale. A 16-wide sprite at scale
                // 1 gives floor(64 / 16) = 4, capped to 3, so it draws 48 units wide.
                float up = Mathf.Max(1f, Mathf.Min(3f * scale, Mathf.Floor(64f * scale / tr.width)));
                // The art hangs off the title's right end, half above and half below its bottom
                // edge.
                var ar = new Rect(title.xMax - tr.width * up - 4f * scale, title.yMax - tr.height * up * 0.5f, tr.width * up, tr.height * up);
                Faces.DrawSprite(ar, art);
                // The tag is shown only with the evolved art, just under it.
                if (evolved)
                {
                    string tag = "YOUR NEW " + c.Part.ToUpperInvariant();
                    float tf = Mathf.Max(1f, px - 1f);
                    float tw = UI.West.Measure(tag, tf) + 6f * tf;
                    var tagR = new Rect(ar.xMax - tw, ar.yMax + 2f * scale, tw, UI.West.LineH(tf) + 4f * tf);
                    UI.West.Strip(tagR, tf, 1f, null);
                    UI.West.Text(tagR.center.x, tagR.y + 2f * tf, tag, tf, UI.West.Gold, TextAnchor.UpperCenter);
                }
            }
            Prof.Sub("Shop.Card.Art", t, m);

            float y = title.yMax + 4f * px + kindH + 6f * px;
            // Holding a beam swaps in the card's beam text, unless that text is empty or exactly
            // "same".
            string blurb = CardPreview.HoldsBeam(me) && !string.IsNullOrEmpty(c.BeamDesc) && c.BeamDesc != "same"
                ? c.BeamDesc : c.Description;
            var good = new Color(0.1f, 0.42f, 0.14f);
            var bad = new Color(0.62f, 0.12f, 0.08f);
            var plain = new Color(0.42f, 0.33f, 0.24f);
            t = Prof.S; m = Prof.M;
            List<StatLine> lines;
            // A failing stat-row build leaves the card with no rows instead of breaking the draw.
            // The static counter logs only the first three failures across all cards.
            try { lines = StatLines(me, c); }
            catch (System.Exception ex)
            {
                lines = new List<StatLine>();
                if (_rowErrors++ < 3) Plugin.Log.LogWarning("[shop] card rows " + c.Id + ": " + ex.Message);
            }
            Prof.Sub("Shop.Card.Rows", t, m);

            t = Prof.S; m = Prof.M;
            float textW = r.width - 20f * px;
            float bottom = r.yMax - 37f * px;
            // room is the text area between the kind line and the price row, which starts 37 px
            // above the card's bottom.
            float room = bottom - y - 4f * px;
            float tiny = Mathf.Max(1f, px - 1f);
            float rowPx = px, blurbPx = px;
            // Each stat row takes one body line plus px of spacing.
            System.Func<float, float> rowsH = size => lines.Count * (UI.West.BodyLineH(size) + px);
            int blurbLines = UI.West.BodyLines(blurb, textW, blurbPx).Count;
            // Shrink the blurb first, then the rows, until both fit.
            if (rowsH(rowPx) + blurbLines * UI.West.BodyLineH(blurbPx) > room)
            {
                // The blurb shrinks first, by one size, and its line count is measured again at
                // the smaller size.
                blurbPx = tiny;
                blurbLines = UI.West.BodyLines(blurb, textW, blurbPx).Count;
            }
            // The rows shrink too only if both still overflow. There is no later step, so any
            // remaining excess is cut below.
            if (rowsH(rowPx) + blurbLines * UI.West.BodyLineH(blurbPx) > room) rowPx = tiny;
            // The blurb keeps at least two lines of room even when the rows need more, then shows
            // as many whole lines as fit, at least one. Example: 6 blurb lines of 10 units in 40
            // units of room show 4 and set cut.
            float blurbRoom = Mathf.Max(2f * UI.West.BodyLineH(blurbPx), room - rowsH(rowPx));
            int shown = Mathf.Max(1, Mathf.Min(blurbLines, Mathf.FloorToInt(blurbRoom / UI.West.BodyLineH(blurbPx))));
            bool cut = shown < blurbLines;
            // DrawBlurb returns the height it drew, so the rows begin right under the visible
            // lines.
            float used = DrawBlurb(new Rect(r.x + 10f * px, y, textW, shown * UI.West.BodyLineH(blurbPx)), blurb, blurbPx, shown, ink);
            float rowY = y + used + 3f * px;
            Gfx.Fill(new Rect(r.x + 12f * px, rowY - 2f * px, r.width - 24f * px, px), new Color(0.45f, 0.3f, 0.15f, 0.5f));
            // Whole rows that fit between the divider and the price row, never negative.
            int fit = Mathf.Max(0, Mathf.FloorToInt((bottom - rowY) / (UI.West.BodyLineH(rowPx) + px)));
            // When not all rows fit, one is given up for the "+N more" line: 7 rows with room for
            // 5 draw 4 and read "+3 more - hover to read".
            int drawn = lines.Count <= fit ? lines.Count : Mathf.Max(0, fit - 1);
            for (int n = 0; n < drawn; n++)
            {
                var line = lines[n];
                float lf = rowPx;
                // A row whose name and value together overflow drops one size, once; the row still
                // advances by the height chosen above.
                if (UI.West.BodyMeasure(line.Name, lf) + UI.West.BodyMeasure(line.Value, lf) + px + 10f * px > textW && lf > 1f) lf--;
                UI.West.Body(r.x + 10f * px, rowY, line.Name, lf, ink, TextAnchor.UpperLeft);
                UI.West.Body(r.xMax - 10f * px, rowY, line.Bold, lf, line.Mood > 0 ? good : line.Mood < 0 ? bad : plain,
                    TextAnchor.UpperRight);
                rowY += UI.West.BodyLineH(rowPx) + px;
            }
            // Hover detail is offered only when something was hidden. The saved rows and blurb are
            // the ones drawn here, for DrawCardTooltip at the end of the pass.
            if (drawn < lines.Count || cut)
            {
                string more = drawn < lines.Count ? "+" + (lines.Count - drawn) + " more - hover to read" : "hover to read it all";
                UI.West.Body(r.center.x, rowY, more, tiny, plain, TextAnchor.UpperCenter);
                if (interactive && r.Contains(Event.current.mousePosition))
                {
                    _hoverCard = c;
                    _hoverCardAt = r;
                    _hoverCardLines = lines;
                    _hoverCardDesc = blurb;
                }
            }
            Prof.Sub("Shop.Card.Ink", t, m);

            // The xN badge in the title's corner counts copies this fighter already owns.
            int owned = me.CardCount(c.Id);
            if (owned > 0)
            {
                string badge = "x" + owned;
                float bf = Mathf.Max(1f, px - 1f);
                float bw = UI.West.Measure(badge, bf) + 6f * bf;
                var br = new Rect(title.x - 2f * px, title.y - 3f * px, bw, UI.West.LineH(bf) + 4f * bf);
                UI.West.Plate(br, bf, null, 1f);
                UI.West.Ink(br.center.x, br.y + 2f * bf, badge, bf, UI.West.InkDark, TextAnchor.UpperCenter);
            }

            // Free cards and spoils both make the price read FREE, and afford then holds whatever
            // the money.
            bool free = me.FreeCards > 0 || _spoils;
            int price = PowerCurve.PriceFor(me, c);
            bool afford = free || me.Money >= price;
            // Interactive slots leave 44 px at the left of the price row for the TAB button.
            var buy = interactive
                ? new Rect(r.x + 44f * px, r.yMax - 32f * px, r.width - 54f * px, 24f * px)
                : new Rect(r.x + 10f * px, r.yMax - 32f * px, r.width - 20f * px, 24f * px);
            string label = free ? "FREE" : "$" + price;
            if (!interactive)
            {
                // Non-interactive draws show only a price plate, greyed when the fighter can't
                // afford it.
                UI.West.Plate(buy, px, afford ? (Color?)null : new Color(0.5f, 0.5f, 0.5f), 1f);
                UI.West.Ink(buy.center.x, buy.center.y - UI.West.LineH(px + 1f) / 2f, label, px + 1f, UI.West.InkDark, TextAnchor.UpperCenter);
            }
            else if (UI.West.Button(buy, label, big,
                free ? new Color(0.4f, 1f, 0.4f) : afford ? UI.West.Brass : new Color(0.55f, 0.55f, 0.55f), afford, true))
                ShopLogic.Act(me, ShopAct.BuyCard, index);
            // BuyCard and Tab both send this slot's index, and TabbedHere checks cards against the
            // same index.
            if (interactive) TabButton(new Rect(r.x + 8f * px, r.yMax - 32f * px, 32f * px, 24f * px), me, index, scale);
        }

        /// <summary>
        /// A slot is on the tab when the offer's Tabbed value equals its index. Gun slots are
        /// passed as index + 10, so gun slot 0 is 10 and doesn't match card slot 0.
        /// </summary>
        static bool TabbedHere(Fighter me, int index)
        {
            ShopOffer o;
            return ShopLogic.Offers.TryGetValue(me.Slot, out o) && o.Tabbed == index;
        }

        /// <summary>
        /// The hint is drawn just above the button whenever the pointer is over it, sized to its
        /// text.
        /// </summary>
        static void TabButton(Rect r, Fighter me, int index, float s)
        {
            float px = UI.West.Small;
            if (UI.West.Button(r, "TAB", px, new Color(0.45f, 0.7f, 0.5f)))
                ShopLogic.Act(me, ShopAct.Tab, index);
            if (r.Contains(Event.current.mousePosition))
            {
                string tip = "put it on your tab: it waits for a later shop";
                float w = UI.West.BodyMeasure(tip, px) + 10f * px;
                var tr = new Rect(r.x, r.y - UI.West.BodyLineH(px) - 6f * px, w, UI.West.BodyLineH(px) + 4f * px);
                UI.West.Strip(tr, px, 0.95f, null);
                UI.West.Body(tr.x + 5f * px, tr.y + 2f * px, tip, px, UI.West.Cream, TextAnchor.UpperLeft, 1f, true);
            }
        }

        // The tab: one card or gun held back for a later shop.
        void DrawTab(Rect r, Fighter me, float s, bool interactive)
        {
            float small = UI.West.Small, big = UI.West.Big;
            UI.West.Board(r, big, new Color(0.85f, 0.75f, 0.65f));
            var inner = new Rect(r.x + 4f * big, r.y + 4f * big, r.width - 8f * big, r.height - 8f * big);
            Gfx.Fill(inner, new Color(0.12f, 0.18f, 0.13f));
            UI.West.Text(inner.x + 4f * small, inner.y + 3f * small, "ON THE TAB", small, UI.West.Cream, TextAnchor.UpperLeft);
            // A tabbed card is shown ahead of a tabbed gun, and TabGun below zero means no gun.
            // With neither, only the hint line is drawn.
            CardsRow card = CardEffects.Card(me.TabCard);
            GunsRow gun = me.TabGun >= 0 ? GunShop.Row(me.TabGun) : null;
            if (card == null && gun == null)
            {
                UI.West.Body(inner.x + 4f * small, inner.y + 4f * small + UI.West.LineH(small) + 3f * small,
                    "hit TAB on a card or gun to hold it for a later shop", small, new Color(0.85f, 0.9f, 0.82f), TextAnchor.UpperLeft);
                return;
            }
            var icon = new Rect(inner.x + 4f * small, inner.y + UI.West.LineH(small) + 5f * small, 40f * s,
                inner.height - UI.West.LineH(small) - 7f * small);
            string name;
            int price;
            Color tint;
            if (card != null)
            {
                name = card.Name;
                price = PowerCurve.PriceFor(me, card);
                var rarity = System.Array.Find(Sheets.Rarities, x => x.Id == card.Rarity);
                tint = rarity != null ? Gfx.Hex(rarity.ColorHex) : Color.white;
                var art = GunAttachments.CardArt(card, GunAttachments.StyleOf(me));
                if (art != null)
                {
                    var tr = art.textureRect;
                    // Here the art is scaled to fit the icon box, not snapped to a whole-number
                    // upscale as on the card slots.
                    float up = Mathf.Min(icon.width / tr.width, icon.height / tr.height);
                    Faces.DrawSprite(new Rect(icon.center.x - tr.width * up / 2f, icon.center.y - tr.height * up / 2f,
                        tr.width * up, tr.height * up), art);
                }
            }
            else
            {
                name = gun.Name;
                price = GunShop.PriceFor(me, gun);
                var tier = GunShop.Tier(gun.Tier);
                tint = tier != null ? Gfx.Hex(tier.ColorHex) : Color.white;
                Gfx.DrawGunIcon(icon, gun.PickupId);
            }
            float textX = icon.xMax + 6f * small;
            var buy = new Rect(r.xMax - 150f * s, r.y + 10f * s, 92f * s, r.height - 20f * s);
            float nf = UI.West.Fit(name, buy.x - textX - 6f * small, small);
            UI.West.Text(textX, inner.y + UI.West.LineH(small) + 8f * small, name, nf, tint, TextAnchor.UpperLeft);
            // Free cards apply only to a tabbed card; a tabbed gun always shows its price.
            bool free = card != null && me.FreeCards > 0;
            bool afford = free || me.Money >= price;
            // BuyTab and TrashTab carry no index: each fighter has a single tab.
            if (interactive && UI.West.Button(buy, free ? "FREE" : "BUY $" + price, small + 1f,
                free ? new Color(0.4f, 1f, 0.4f) : afford ? UI.West.Brass : new Color(0.55f, 0.55f, 0.55f), afford, true))
                ShopLogic.Act(me, ShopAct.BuyTab);
            var trash = new Rect(r.xMax - 50f * s, r.y + 10f * s, 40f * s, r.height - 20f * s);
            if (interactive && UI.West.Button(trash, "X", small + 1f, new Color(1f, 0.5f, 0.45f)))
                ShopLogic.Act(me, ShopAct.TrashTab);
            // The wipe hint shows on hover even when the buttons aren't interactive.
            if (trash.Contains(Event.current.mousePosition))
                UI.West.Body(trash.xMax, trash.y - UI.West.BodyLineH(small) - 2f * small, "wipe it off the tab", small,
                    new Color(1f, 0.8f, 0.7f), TextAnchor.UpperRight, 1f, true);
        }

        // A card's stat rows, cached per card, build and held gun.
        static List<StatLine> StatLines(Fighter me, CardsRow c)
        {
            // Rows depend on the held gun and the build, so both go into the key. No fighter or no
            // body gives gun -1, and no fighter gives serial 0.
            Gun held = me != null && me.HasBody ? me.Pc.CurrentGun : null;
            var key = new RowsKey
            {
                Id = c.Id,
                Serial = me != null ? GunBuild.For(me).Serial : 0,
                Gun = held != null ? held.PickupObjectId : -1
            };
            List<StatLine> rows;
            // A hit returns the cached list itself, shared by every card draw and tooltip that
            // uses the same key.
            if (_rowsCache.TryGetValue(key, out rows)) return rows;
            // Past 256 keys the whole cache is dropped at once.
            if (_rowsCache.Count > 256) _rowsCache.Clear();
            rows = BuildStatLines(me, c);
            // Bold is filled once, wrapping the value in <b> for rich text, and the cached rows
            // keep it.
            foreach (var row in rows) row.Bold = "<b>" + row.Value + "</b>";
            _rowsCache[key] = rows;
            return rows;
        }

        static List<StatLine> BuildStatLines(Fighter me, CardsRow c)
        {
            var rows = new List<StatLine>();
            foreach (var row in CardPreview.Rows(me, c))
                rows.Add(new StatLine { Name = row.Name, Value = row.Value, Mood = row.Mood });
            // A card that borrows another gun's projectile adds an Escort row naming that gun, but
            // only when the id resolves to a Gun.
            if (c.ProjFrom > 0)
            {
                var source = PickupObjectDatabase.GetById(c.ProjFrom) as Gun;
                if (source != null)
                    rows.Add(new StatLine
                    {
                        Name = CardPreview.HoldsBeam(me) ? "Escort along the beam" : "Escort",
                        Value = GunName(c.ProjFrom, source) + " rounds",
                        Good = true
                    });
            }
            // The last-bullet row is left out while a beam is held.
            if (c.LastShot > 0f && !CardPreview.HoldsBeam(me))
                rows.Add(new StatLine { Name = "Last bullet explodes", Value = "YES", Good = true });
            return rows;
        }

        static string GunName(int id, Gun g)
        {
            // Name order: the shop table, then the game's own name for the gun, then "#" and the
            // id.
            var row = GunShop.Row(id);
            if (row != null) return row.Name;
            string name = g.EncounterNameOrDisplayName;
            if (!string.IsNullOrEmpty(name)) return name;
            return "#" + id;
        }

        // The card's art; hovered, the part as it would look with this card added.
        static Sprite CardSprite(Fighter me, CardsRow c, bool hover, out bool evolved)
        {
            Gun held = me != null && me.HasBody ? me.Pc.CurrentGun : null;
            var key = new ArtKey
            {
                Id = c.Id,
                Gun = held != null ? held.PickupObjectId : -1,
                Serial = me != null ? GunBuild.For(me).Serial : 0,
                Hover = hover
            };
            ArtVal art;
            // Hover and plain art are cached under separate keys, so forging runs at most once per
            // card, build serial, gun and hover state.
            if (!_artCache.TryGetValue(key, out art))
            {
                if (_artCache.Count > 256) _artCache.Clear();
                var style = GunAttachments.StyleOf(me);
                art.S = GunAttachments.CardArt(c, style);
                // Evolved art is tried only on hover, and needs at least one gene already on that
                // part with room for another below MaxGenes. The card's gene is added and the part
                // forged; a null forge keeps the plain card art.
                if (hover && me != null)
                {
                    var genes = GunAttachments.Genes(me, c.Part);
                    if (genes.Count > 0 && genes.Count < GunAttachments.MaxGenes)
                    {
                        genes.Add(GunAttachments.GeneOf(c));
                        var forged = GunAttachments.Forge(c.Part, genes, style);
                        if (forged != null)
                        {
                            art.S = forged;
                            art.Evolved = true;
                        }
                    }
                }
                // The result is stored even when forging gave nothing, so the attempt isn't
                // repeated for this key.
                _artCache[key] = art;
            }
            evolved = art.Evolved;
            return art.S;
        }

        // Up to maxLines of wrapped text; a cut last line ends in "...". Returns the height used.
        static float DrawBlurb(Rect r, string text, float px, int maxLines, Color ink)
        {
            var lines = UI.West.BodyLines(text, r.width, px);
            // n is the number of lines drawn; when it is less than the wrapped count, the last
            // drawn line gets the ellipsis.
            int n = Mathf.Min(lines.Count, maxLines);
            float lh = UI.West.BodyLineH(px);
            float y = r.y;
            for (int i = 0; i < n; i++)
            {
                string line = lines[i];
                if (i == n - 1 && n < lines.Count)
                {
                    // Words are dropped from the end until the line plus "..." fits. A line with
                    // no space left to cut at empties, leaving just "...".
                    while (line.Length > 0 && UI.West.BodyMeasure(line + "...", px) > r.width)
                    {
                        int sp = line.LastIndexOf(' ');
                        line = sp > 0 ? line.Substring(0, sp) : "";
                    }
                    line += "...";
                }
                UI.West.Body(r.center.x, y, line, px, ink, TextAnchor.UpperCenter);
                y += lh;
            }
            // Returns n line heights, e.g. 3 lines at 10 units return 30.
            return y - r.y;
        }

        static void DrawCardTooltip(CardsRow c, Rect near, List<StatLine> rows, string desc, float s)
        {
            // With no card or no rows, nothing is drawn.
            if (c == null || rows == null) return;
            float px = UI.West.Small;
            float lh = UI.West.BodyLineH(px);
            float w = 210f * px;
            var ink = new Color(0.23f, 0.11f, 0.05f);
            var good = new Color(0.1f, 0.42f, 0.14f);
            var bad = new Color(0.62f, 0.12f, 0.08f);
            var plain = new Color(0.42f, 0.33f, 0.24f);
            var text = new List<string>(UI.West.BodyLines(desc ?? "", w - 14f * px, px));
            // Height is the 18 px name band, the wrapped description, a 5 px divider, then one row
            // per stat line, plus 6 px of foot.
            float h = 18f * px + text.Count * lh + 5f * px + rows.Count * (lh + px) + 6f * px;
            // The tooltip goes right of the card, flips to its left when it would pass the
            // screen's right edge, and its y is held 10 units inside the screen.
            float x = near.xMax + 10f * s;
            if (x + w > Screen.width - 10f * s) x = near.x - w - 10f * s;
            float y = Mathf.Clamp(near.y, 10f * s, Screen.height - h - 10f * s);
            var box = new Rect(x, y, w, h);
            UI.West.Sheet(box, px);
            UI.West.Ink(x + 7f * px, y + 5f * px, c.Name.ToUpperInvariant(), px, ink, TextAnchor.UpperLeft);
            float ty = y + 18f * px;
            foreach (var line in text)
            {
                UI.West.Body(x + 7f * px, ty, line, px, ink, TextAnchor.UpperLeft);
                ty += lh;
            }
            Gfx.Fill(new Rect(x + 7f * px, ty + 2f * px, w - 14f * px, px), new Color(0.45f, 0.3f, 0.15f, 0.5f));
            ty += 5f * px;
            foreach (var row in rows)
            {
                UI.West.Body(x + 7f * px, ty, row.Name, px, ink, TextAnchor.UpperLeft);
                UI.West.Body(box.xMax - 7f * px, ty, row.Bold, px, row.Mood > 0 ? good : row.Mood < 0 ? bad : plain,
                    TextAnchor.UpperRight);
                ty += lh + px;
            }
        }

        /// <summary>
        /// Draws one gun slot: name strip, icon, tier plate, stat lines, DPS with range, trait
        /// chips and the price row. A negative id, or one with no shop row, draws a SOLD or ON THE
        /// TAB board instead. Spoils mode replaces the price with a cash button and returns before
        /// the TAB button and hover.
        /// </summary>
        void DrawGun(Rect r, int pickupId, Fighter me, int index, bool interactive)
        {
            float scale = Gfx.Scale;
            float px = UI.West.Small, big = UI.West.Big;
            GunsRow g = pickupId >= 0 ? GunShop.Row(pickupId) : null;
            if (g == null)
            {
                // Gun slots are tabbed under index + 10, the same offset TabButton is given below.
                bool tabbed = interactive && TabbedHere(me, index + 10);
                UI.West.Board(r, big, new Color(0.45f, 0.4f, 0.38f), 0.6f);
                string stamp = tabbed ? "ON THE TAB" : "SOLD";
                float sf = UI.West.Fit(stamp, r.width * 0.7f, big);
                UI.West.Text(r.center.x, r.center.y - UI.West.LineH(sf) / 2f, stamp, sf,
                    tabbed ? new Color(0.6f, 0.9f, 0.6f) : new Color(0.75f, 0.7f, 0.65f), TextAnchor.UpperCenter);
                return;
            }
            var tier = GunShop.Tier(g.Tier);
            Color tierColor = tier != null ? Gfx.Hex(tier.ColorHex) : Color.white;
            var stats = Power.Gun(g.PickupId);
            UI.West.Board(r, big, new Color(0.52f, 0.4f, 0.32f));
            float nf = UI.West.Fit(g.Name, r.width - 22f * px, px + 1f);
            var title = new Rect(r.x + 5f * px, r.y + 5f * px, r.width - 10f * px, UI.West.LineH(nf) + 6f * px);
            UI.West.Strip(title, px, 1f, null);
            UI.West.Text(title.center.x, title.y + 3f * px, g.Name, nf,
                UI.West.CreamHi, UI.West.Cream, UI.West.CreamLo, TextAnchor.UpperCenter);
            float top = title.yMax + 4f * px;
            Gfx.DrawGunIcon(new Rect(r.x + 8f * px, top + 6f * px, r.width * 0.4f, 70f * scale), g.PickupId);
            var plate = new Rect(r.x + 7f * px, top, 36f * px, 12f * px);
            UI.West.Plate(plate, px, tierColor, 1f);
            UI.West.Ink(plate.center.x, plate.center.y - UI.West.LineH(px) / 2f, "TIER " + g.Tier, px, UI.West.InkDark, TextAnchor.UpperCenter);

            float sx = r.x + r.width * 0.47f, sw = r.width * 0.5f;
            var cream = new Color(0.98f, 0.93f, 0.8f);
            // Example: 12 damage, 6 bullets and 2.5 shots a second read "12 x6 dmg  -  2.5/s";
            // zero damage shows "-".
            string dmg = stats.Damage > 0f
                ? Num(stats.Damage) + (stats.Bullets > 1 ? " x" + stats.Bullets : "") + " dmg" : "-";
            string rate = stats.IsBeam ? "beam"
                : stats.Style == ProjectileModule.ShootStyle.Charged ? "charge " + stats.ChargeS.ToString("0.#") + "s"
                : stats.ShotsPerS.ToString("0.#") + "/s";
            // A clip of zero or less reads "never reloads".
            string clip = stats.IsBeam ? "continuous"
                : stats.Clip > 0 ? "clip " + stats.Clip + ", reload " + stats.Reload.ToString("0.#") + "s" : "never reloads";
            float sy = top;
            foreach (var line in new[] { dmg + "  -  " + rate, clip })
            {
                // Each line drops one size at a time until it fits the right-hand column, stopping
                // at size 1.
                float lf = px;
                while (lf > 1f && UI.West.BodyMeasure(line, lf) > sw) lf--;
                UI.West.Body(sx, sy, line, lf, cream, TextAnchor.UpperLeft, 1f, true);
                sy += UI.West.BodyLineH(lf);
            }
            sy += 2f * px;
            string dps = "DPS " + Mathf.RoundToInt(stats.Dps) + (stats.IsBeam ? "" : "   " + GunRanges.Label(g.PickupId));
            UI.West.Text(sx, sy, dps, UI.West.Fit(dps, sw, px), UI.West.GoldHi, UI.West.Gold, UI.West.GoldLo, TextAnchor.UpperLeft);

            // Trait chips, as many as fit on one line, four at most.
            float cx = r.x + 6f * px;
            // Chips start below the DPS line or below the icon, whichever is lower.
            float cy = Mathf.Max(sy + UI.West.LineH(px) + 6f * px, top + 76f * scale);
            int chips = 0;
            var traits = new List<string>(stats.Traits);
            // Beams get an extra chip at the front, so it is the first one shown.
            if (stats.IsBeam) traits.Insert(0, "BEAM: PARTS WORK IN TICKS");
            foreach (var trait in traits)
            {
                if (chips >= 4) break;
                float tf = px;
                float tw = UI.West.Measure(trait, tf) + 8f * px;
                // A chip that doesn't fit shrinks one size. If it still doesn't fit, the loop
                // stops, and later chips aren't tried even if they are shorter.
                if (cx + tw > r.xMax - 6f * px)
                {
                    tf = Mathf.Max(1f, px - 1f);
                    tw = UI.West.Measure(trait, tf) + 8f * px;
                }
                if (cx + tw > r.xMax - 6f * px) break;
                var chip = new Rect(cx, cy, tw, UI.West.LineH(tf) + 6f * px);
                UI.West.Strip(chip, px, 1f, Color.Lerp(trait == "NO BULLET PARTS" ? new Color(0.7f, 0.25f, 0.1f) : TraitColor(trait),
                    UI.West.Leather, 0.3f));
                UI.West.Text(chip.center.x, chip.y + 3f * px, trait, tf, UI.West.CreamHi, UI.West.Cream, UI.West.CreamLo, TextAnchor.UpperCenter);
                cx += tw + 3f * px;
                chips++;
            }

            // Affordability ignores free cards: guns are always paid for.
            bool afford = me.Money >= GunShop.PriceFor(me, g);
            var buy = new Rect(r.xMax - r.width * 0.42f - 8f * px, r.yMax - 28f * px, r.width * 0.42f, 22f * px);
            if (_spoils)
            {
                // A boss spoil: the gun can be taken as cash instead.
                int cash = BossScore.SpoilCash(g.PickupId);
                // Sends PickRelic with BossScore.CashIndex added to the box index, unlike TAKE IT,
                // which sends the plain index.
                if (UI.West.Button(buy, "OR $" + cash, big, UI.West.Brass, true, true))
                    ShopLogic.Act(me, ShopAct.PickRelic, BossScore.CashIndex + index);
                return;
            }
            if (!interactive)
            {
                UI.West.Plate(buy, px, afford ? (Color?)null : new Color(0.5f, 0.5f, 0.5f), 1f);
                UI.West.Ink(buy.center.x, buy.center.y - UI.West.LineH(px + 1f) / 2f, "$" + GunShop.PriceFor(me, g), px + 1f,
                    UI.West.InkDark, TextAnchor.UpperCenter);
                return;
            }
            if (UI.West.Button(buy, "$" + GunShop.PriceFor(me, g), big,
                afford ? UI.West.Brass : new Color(0.55f, 0.55f, 0.55f), afford, true))
                ShopLogic.Act(me, ShopAct.BuyGun, index);
            // TAB gets index + 10, which is how TabbedHere tells a gun slot from a card slot.
            TabButton(new Rect(r.x + 8f * px, r.yMax - 28f * px, 32f * px, 22f * px), me, index + 10, scale);
            // The hovered gun is recorded by pickup id, and DrawGunTooltip reads it at the end of
            // the pass.
            if (r.Contains(Event.current.mousePosition))
            {
                _hoverGun = g.PickupId;
                _hoverAt = r;
            }
        }

        static string Num(float v)
        {
            // Whole values print without a decimal, e.g. 12.0 as "12"; others keep one place, e.g.
            // 7.5 as "7.5".
            if (!Mathf.Approximately(v, Mathf.Round(v))) return v.ToString("0.#");
            return ((int)Mathf.Round(v)).ToString();
        }

        static Color TraitColor(string t)
        {
            // Prefix tests run in order and the first match wins; PELLET matches anywhere in the
            // trait. Anything unmatched gets slate gray.
            if (t.StartsWith("BURN")) return new Color(0.75f, 0.32f, 0.1f);
            if (t.StartsWith("FREEZ")) return new Color(0.2f, 0.5f, 0.75f);
            if (t.StartsWith("POISON")) return new Color(0.28f, 0.55f, 0.15f);
            if (t.StartsWith("ELECTRIC") || t.StartsWith("STUN") || t.StartsWith("CONCUSS")) return new Color(0.6f, 0.55f, 0.12f);
            if (t.StartsWith("EXPLODE")) return new Color(0.7f, 0.2f, 0.15f);
            if (t.Contains("PELLET") || t.StartsWith("BIG CLIP") || t.StartsWith("AUTO") || t.StartsWith("BURST"))
                return new Color(0.35f, 0.32f, 0.5f);
            if (t.StartsWith("BEAM") || t.StartsWith("CHARGE")) return new Color(0.5f, 0.25f, 0.6f);
            return new Color(0.3f, 0.35f, 0.4f);
        }

        static void DrawGunTooltip(int pickupId, Rect near, Fighter me, float s)
        {
            // Stats are fetched before the row check; with no shop row, nothing is drawn.
            var g = GunShop.Row(pickupId);
            var stats = Power.Gun(pickupId);
            if (g == null) return;
            var build = GunBuild.For(me);
            var facts = new List<string>();
            facts.Add("<b>Damage</b>  " + Num(stats.Damage) + " per bullet"
                + (stats.Bullets > 1 ? ", " + stats.Bullets + " bullets a shot" : ""));
            // Semi-automatic is spelled out; other shoot styles print their enum name in lower
            // case.
            string mode = stats.Style == ProjectileModule.ShootStyle.SemiAutomatic ? "semi-auto" : stats.Style.ToString().ToLowerInvariant();
            facts.Add(stats.IsBeam ? "<b>Fires</b>  a continuous beam"
                : string.Format("<b>Fire rate</b>  {0:0.#} shots/s ({1}{2})", stats.ShotsPerS, mode,
                    stats.ChargeS > 0f ? ", " + stats.ChargeS.ToString("0.#") + "s charge" : ""));
            if (!stats.IsBeam)
                facts.Add(stats.Clip > 0
                    ? string.Format("<b>Clip</b>  {0}     <b>Reload</b>  {1:0.#}s", stats.Clip, stats.Reload)
                    : "<b>Clip</b>  never reloads");
            // Shown only for bullets with speed; a range of 200 or more reads "long".
            if (stats.Speed > 0f)
                facts.Add(string.Format("<b>Bullet speed</b>  {0:0}     <b>Range</b>  {1}     <b>Spread</b>  {2:0}°",
                    stats.Speed, stats.Range >= 200f ? "long" : stats.Range.ToString("0"), stats.Spread));
            if (stats.Traits.Count > 0)
                facts.Add("<b>Special</b>  " + string.Join(", ", stats.Traits.ToArray()).ToLowerInvariant());
            facts.Add("<b>DPS</b>  " + Mathf.RoundToInt(stats.Dps));

            // How it plays with the parts already bought.
            int extra = Power.ExtraBullets(me);
            // Notes relate the gun to the current build. Example: 1 extra bullet on a 6-bullet gun
            // reads 12 bullets a shot, from 6 * (1 + 1).
            var notes = new List<string>();
            if (stats.IsBeam)
                notes.Add("<color=#9a4a10>A beam: every part takes its beam form (pulses, halos, sweeps, wells...). Each card says how.</color>");
            else
            {
                if (extra > 0 && stats.Bullets > 1)
                    notes.Add(string.Format("<color=#1e6b28>Your +{0} bullets are added to each of its {1}: {2} bullets a shot!</color>",
                        extra, stats.Bullets, stats.Bullets * (1 + extra)));
                else if (extra > 0)
                    notes.Add(string.Format("<color=#1e6b28>Fires {0} bullets a shot with your parts.</color>", 1 + extra));
                if (build.ProjFrom > 0)
                {
                    var from = GunShop.Row(build.ProjFrom);
                    notes.Add("<color=#7a5a10>Your parts make it fire " + (from != null ? from.Name : "borrowed") + " rounds.</color>");
                }
                // Status builds get the many-bullets note for multi-bullet guns or six shots a
                // second and up, otherwise the heavy-hits note at 15 damage a bullet or more.
                if (build.HasStatus && (stats.Bullets > 1 || stats.ShotsPerS >= 6f))
                    notes.Add("<color=#1d4f80>Lots of bullets: your Burn/Chill/Shock/Toxin build up fast.</color>");
                else if (build.HasStatus && stats.Damage >= 15f)
                    notes.Add(string.Format("<color=#1d4f80>Heavy hits: every bullet builds lots of your statuses (x{0:0.0}).</color>",
                        build.StatusPower));
                if (build.CritEvery > 0 && stats.ShotsPerS >= 6f)
                    notes.Add("<color=#7a5a10>Fast fire: your every-Nth crits come around quickly.</color>");
                if (stats.Style == ProjectileModule.ShootStyle.Charged)
                    notes.Add("Hold the trigger to charge, let go to fire.");
            }

            float px = UI.West.Small;
            float w = 225f * px;
            float lh = UI.West.BodyLineH(px);
            var ink = new Color(0.23f, 0.11f, 0.05f);
            var wrapped = new List<string>();
            foreach (var note in notes)
            {
                // Wrap the plain text, then put the note's colour back on every line.
                string bare = Regex.Replace(note, "<[^>]+>", "");
                // Tags are stripped before wrapping so they don't count toward line width. The
                // opening colour tag is put back on every line with its own close, since each line
                // is drawn as a separate string.
                string open = note.StartsWith("<color=") ? note.Substring(0, note.IndexOf('>') + 1) : "";
                foreach (var line in UI.West.BodyLines(bare, w - 14f * px, px))
                    wrapped.Add(open.Length > 0 ? open + line + "</color>" : line);
            }
            // Facts take one line each without wrapping; notes add their wrapped lines, plus 4 px
            // for the divider when there are any.
            float h = (facts.Count + wrapped.Count) * lh + 26f * px + (wrapped.Count > 0 ? 4f * px : 0f);
            float x = near.xMax + 10f * s;
            if (x + w > Screen.width - 10f * s) x = near.x - w - 10f * s;
            // The tooltip starts 30 units above the slot's top, held 10 units inside the screen.
            float y = Mathf.Clamp(near.y - 30f * s, 10f * s, Screen.height - h - 10f * s);
            var box = new Rect(x, y, w, h);
            var tier = GunShop.Tier(g.Tier);
            Color tierColor = tier != null ? Gfx.Hex(tier.ColorHex) : Color.white;
            UI.West.Sheet(box, px);
            UI.West.Ink(x + 7f * px, y + 5f * px, g.Name.ToUpperInvariant(), px, ink, TextAnchor.UpperLeft);
            var plate = new Rect(box.xMax - 40f * px, y + 3f * px, 34f * px, 11f * px);
            UI.West.Plate(plate, px, tierColor, 1f);
            float tf = Mathf.Max(1f, px - 1f);
            UI.West.Ink(plate.center.x, plate.center.y - UI.West.LineH(tf) / 2f, "TIER " + g.Tier, tf, UI.West.InkDark, TextAnchor.UpperCenter);
            float ty = y + 18f * px;
            foreach (var line in facts)
            {
                UI.West.Body(x + 7f * px, ty, line, px, ink, TextAnchor.UpperLeft);
                ty += lh;
            }
            if (wrapped.Count > 0)
            {
                Gfx.Fill(new Rect(x + 7f * px, ty + px, w - 14f * px, px), new Color(0.45f, 0.3f, 0.15f, 0.5f));
                ty += 4f * px;
            }
            foreach (var line in wrapped)
            {
                UI.West.Body(x + 7f * px, ty, line, px, ink, TextAnchor.UpperLeft);
                ty += lh;
            }
        }

        /// <summary>
        /// One stat row. Mood picks the colour: above zero good, below zero bad, zero plain. Bold
        /// is the value wrapped in &lt;b&gt;, filled once by StatLines.
        /// </summary>
        sealed class StatLine
        {
            public string Name;
            public string Value;
            public string Bold;
            public int Mood;
            /// <summary>
            /// Setting Good writes Mood as 1 or -1; there is no getter.
            /// </summary>
            public bool Good { set { Mood = value ? 1 : -1; } }
        }

        /// <summary>
        /// Cache key for CardSprite: card, held gun, build serial and hover.
        /// </summary>
        struct ArtKey : System.IEquatable<ArtKey>
        {
            public string Id;
            public int Gun;
            public int Serial;
            public bool Hover;

            public bool Equals(ArtKey o)
            {
                // Id is matched by reference, so a hit needs the same string instance, such as the
                // Id of the same CardsRow, while the hash uses the text.
                return Gun == o.Gun && Serial == o.Serial && Hover == o.Hover && ReferenceEquals(Id, o.Id);
            }

            public override bool Equals(object o) { return o is ArtKey && Equals((ArtKey)o); }

            public override int GetHashCode()
            {
                // The mixed fields are doubled and Hover adds 1, so the hover and plain keys for
                // the same card never share a hash.
                return (((Id != null ? Id.GetHashCode() : 0) * 397 ^ Gun) * 397 ^ Serial) * 2 + (Hover ? 1 : 0);
            }
        }

        struct RowsKey : System.IEquatable<RowsKey>
        {
            public string Id;
            public int Serial;
            public int Gun;

            public bool Equals(RowsKey o)
            {
                // Id is matched by reference here too, the same rule as in ArtKey.
                return Serial == o.Serial && Gun == o.Gun && ReferenceEquals(Id, o.Id);
            }

            public override bool Equals(object o) { return o is RowsKey && Equals((RowsKey)o); }

            public override int GetHashCode()
            {
                return ((Id != null ? Id.GetHashCode() : 0) * 397 ^ Serial) * 397 ^ Gun;
            }
        }

        /// <summary>
        /// Cached art result; a default value holds no sprite and is not evolved.
        /// </summary>
        struct ArtVal
        {
            public Sprite S;
            public bool Evolved;
        }
    }
}
