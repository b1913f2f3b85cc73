using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Match
{
    // Money is mirrored into the player's ordinary currency counter. The authority mutates it;
    // every change is sent as an absolute value.
    public static class Wallet
    {
        public enum Reason : byte
        {
            EnemyKill, FighterKill, RoundWin, Survival, Death, Purchase, Reroll,
            BossTop, BossClear, Start, Sync, Pickup, Interest, Bounty, Catchup,
            BossPlace, Revenge, FirstShop, Sale,
        }

        // Earnings are boosted by the crown relic, except for start money and syncs.
        public static void Earn(Fighter f, int amount, Reason why)
        {
            if (f == null || amount == 0 || !NetSession.IsAuthority) return;
            // Only positive earnings are boosted, and a negative amount is applied as is. At 1.3,
            // 10 becomes 13 and 7 becomes 9 after rounding.
            if (amount > 0 && why != Reason.Sync && why != Reason.Start && f.HasRelic("crown"))
                amount = Mathf.RoundToInt(amount * Relics.Value("crown", 1.3f));
            Set(f, f.Money + amount, amount, why);
        }

        // Credits money back as a sale. Only ever a refund, never a charge.
        public static void Refund(Fighter f, int amount)
        {
            if (f != null && amount > 0 && NetSession.IsAuthority) Set(f, f.Money + amount, amount, Reason.Sale);
        }

        public static bool TrySpend(Fighter f, int amount, Reason why)
        {
            if (f == null || !NetSession.IsAuthority) return false;
            // A failed check changes nothing and sends nothing.
            if (f.Money < amount) return false;
            Set(f, f.Money - amount, -amount, why);
            return true;
        }

        // The bank line rises with each stage, capped.
        public static int BankCap { get { return Mathf.Min(250, 75 + 25 * Mathf.Max(0, MatchState.Stage - 1)); } }

        public static int Banked(Fighter f)
        {
            // Clamped to the purse, so it never counts more than is held, and a negative purse
            // counts as nothing.
            return f == null ? 0 : Mathf.Clamp(f.Bank, 0, Mathf.Max(0, f.Money));
        }

        public static int AtRisk(Fighter f)
        {
            return f == null ? 0 : Mathf.Max(0, f.Money - Banked(f));
        }

        // Locks in up to BankCap of the current purse.
        public static void AutoBank(Fighter f)
        {
            // With BankCap at 125 (stage 3), a purse of 300 banks 125 and a purse of 90 banks all
            // of it.
            if (f != null && NetSession.IsAuthority) f.Bank = Mathf.Min(f.Money, BankCap);
        }

        // Death takes a share of the unbanked money, halved for each repeated death.
        public static int LoseOnDeath(Fighter f, int repeats = 0)
        {
            if (f == null || !NetSession.IsAuthority) return 0;
            // Example: 200 at risk loses 70 on a first death, 35 on the next and 17 after that.
            // The clamp caps the divisor at 1024, and negative repeats count as none.
            int loss = Mathf.FloorToInt(AtRisk(f) * 0.35f / Mathf.Pow(2f, Mathf.Clamp(repeats, 0, 10)));
            if (loss > 0) Set(f, f.Money - loss, -loss, Reason.Death);
            return loss;
        }

        // Absolute set: applies locally, clamps the bank line, sends the new total and runs the
        // change reactions.
        public static void Set(Fighter f, int total, int delta, Reason why)
        {
            // Money is floored at zero, but the delta passed on is still the requested amount, so
            // popups and tallies see it unclamped.
            f.Money = Mathf.Max(0, total);
            f.Bank = Mathf.Min(f.Bank, f.Money); // spending below the line releases that much
            Sync.SendMoney(f.Slot, f.Money, delta, why);
            OnChanged(f, delta, why);
        }

        // Counts earned gold toward the round's totals while the round runs, but not after the last room.
        public static void Track(Fighter f, int delta, Reason why)
        {
            if (f == null || delta <= 0 || !MatchState.Active || MatchState.Phase != Phase.Round || MatchState.Clock >= MatchState.LastRoomAt)
                return;
            if (why == Reason.EnemyKill || why == Reason.FighterKill || why == Reason.Survival
                || why == Reason.Pickup || why == Reason.Bounty || why == Reason.Revenge)
            {
                f.RoundGold += delta;
                f.GoldDug += delta;
            }
        }

        // Everything that reacts to money travels through Set (locally, or as a received packet on
        // a client), so this is the one place those reactions live.
        public static void OnChanged(Fighter f, int delta, Reason why)
        {
            Track(f, delta, why);
            // Spending on purchases and rerolls is tallied; sales take it back.
            if (f != null && delta < 0 && (why == Reason.Purchase || why == Reason.Reroll)) f.Spent -= delta;
            // A sale takes twice its amount off the tally, floored at zero: Spent 40 with a 15
            // sale becomes 10.
            if (f != null && delta > 0 && why == Reason.Sale) f.Spent = Mathf.Max(0, f.Spent - delta * 2);
            if (f == null || !f.IsLocalHuman || delta == 0) return;
            Hud.MoneyPopup(delta, why);
            // Purchases and rerolls get a popup but no sound.
            if (why == Reason.Purchase || why == Reason.Reroll) return;
            if (delta < 0) Sfx.MoneyLost();
            else if (delta >= 25 || why == Reason.FighterKill || why == Reason.RoundWin || why == Reason.BossTop) Sfx.MoneyLarge();
            else Sfx.MoneySmall();
        }

        private static float _survivalTimer;

        // Pays every fighter still able to fight a small wage at a fixed interval; authority only.
        public static void TickSurvival(float dt)
        {
            // Leaving the round or losing authority resets the timer, so a partial interval never
            // carries into the next round.
            if (!NetSession.IsAuthority || MatchState.Phase != Phase.Round) { _survivalTimer = 0f; return; }
            _survivalTimer += dt;
            if (_survivalTimer < 10f) return;
            // Subtracting keeps the leftover time. A single 25-second tick pays once and keeps 15,
            // which pays on the next call.
            _survivalTimer -= 10f;
            foreach (Fighter f in MatchState.Fighters)
                if (f.CanFight) Earn(f, 2, Reason.Survival);
        }

        // Copies the local fighter's money and keys into the game's own consumables counter.
        public static void MirrorToGungeon()
        {
            Fighter local = MatchState.Local;
            if (local == null || !local.HasBody || local.Pc.carriedConsumables == null) return;
            if (local.Pc.carriedConsumables.Currency != local.Money) local.Pc.carriedConsumables.Currency = local.Money;
            if (local.Pc.carriedConsumables.KeyBullets != local.Keys) local.Pc.carriedConsumables.KeyBullets = local.Keys;
        }
    }
}
