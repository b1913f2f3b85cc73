using HarmonyLib;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;

namespace GungeonRounds.Match
{
    /// <summary>
    /// The leader's bounty: whoever has the most round wins is tagged. A fighter without a bounty of their
    /// own who takes a bounty holder down earns a free card in the next shop (more with the crown relic)
    /// and a cash purse from the gap between the two fighters. Part of that purse comes out of the victim's
    /// pocket.
    /// </summary>
    public static class Bounty
    {
        /// <summary>Tag the bounty holder(s): the fighters on the max round-wins score.</summary>
        public static void Assign()
        {
            // With max starting at 0 and the >= 1 test, nobody holds a bounty before someone wins
            // a round.
            int max = 0;
            foreach (var f in MatchState.Fighters) max = Mathf.Max(max, f.RoundWins);
            string names = "";
            foreach (var f in MatchState.Fighters)
            {
                // Ties share it: everyone on the max is tagged.
                f.HasBounty = max >= 1 && f.RoundWins == max;
                // HadBounty stays set after the bounty is claimed.
                f.HadBounty = f.HasBounty;
                f.BountyClaimedBy = -1;
                if (f.HasBounty) names += (names.Length > 0 ? " and " : "") + f.Name;
            }
            if (names.Length > 0) Hud.Toast($"BOUNTY on {names}: first to take them down gets a free card");
        }

        /// <summary>The claim purse for this victim/killer pair, in whole dollars: 15 per round win of gap
        /// plus 15% of the value gap (money plus spent), capped at 100. Zero when the gap isn't
        /// theirs.</summary>
        public static int GapPurse(Fighter victim, Fighter killer)
        {
            int winGap = Mathf.Max(0, victim.RoundWins - killer.RoundWins);
            int purseGap = Mathf.Max(0, victim.Money + victim.Spent - (killer.Money + killer.Spent));
            // Victim 3 wins and $400 held-plus-spent against killer 1 win and $200: 2 * 15 + 15%
            // of 200 = 30 + 30 = $60. Capped at $100, and $0 when the killer leads on both.
            return Mathf.Min(100, winGap * 15 + Mathf.RoundToInt(purseGap * 0.15f));
        }

        /// <summary>The part of the purse taken from the victim: half of it, at most what they have.</summary>
        public static int LeaderShare(Fighter victim, int purse)
        {
            // A $60 purse takes $30 from the victim, but only $20 if that is all they hold.
            return Mathf.Clamp(Mathf.RoundToInt(purse * 0.5f), 0, Mathf.Max(0, victim.Money));
        }

        /// <summary>When a bounty holder dies to another fighter who holds no bounty: mark it claimed and
        /// announce it. The host gives the killer the free cards and the purse, and takes the leader's share
        /// from the victim.</summary>
        public static void OnDeath(Fighter victim, Fighter killer)
        {
            // A self-kill, a missing killer, or a killer holding a bounty claims nothing.
            if (victim == null || !victim.HasBounty || killer == null || killer == victim || killer.HasBounty) return;
            // Cleared so only the first claimer is paid.
            victim.HasBounty = false;
            victim.BountyClaimedBy = killer.Slot;
            killer.BountiesClaimed++;
            Sfx.BountyClaimed();
            int picks = victim.HasRelic("crown")
                ? Mathf.RoundToInt(Relics.Value2("crown", 2f)) : 1;
            int gap = GapPurse(victim, killer);
            int share = LeaderShare(victim, gap);
            // The share is worked out before any money moves.
            var charge = gap > 0 ? (share > 0 ? $" and ${gap} (${share} out of {victim.Name}'s pocket)" : $" and ${gap}") : "";
            Hud.Toast(picks > 1
                ? $"{killer.Name} claimed the CROWN bounty on {victim.Name}: {picks} free cards next shop{charge}!"
                : $"{killer.Name} claimed the bounty on {victim.Name}: a free card next shop{charge}!");
            // The toast and the sound play on every peer; cards and money change only on the host.
            // The killer gets the full purse, and only the share comes out of the victim.
            if (NetSession.IsAuthority)
            {
                killer.FreeCards += picks;
                if (share > 0) Wallet.Earn(victim, -share, Wallet.Reason.Bounty);
                if (gap > 0) Wallet.Earn(killer, gap, Wallet.Reason.Bounty);
            }
        }

        /// <summary>World-space tag for a fighter's "name plate" while they carry the bounty.</summary>
        public static void DrawTag(Fighter f, Vector2 headGui, float s)
        {
            if (!f.HasBounty) return;
            float fs = West.Small;
            // Pulse swings between 0.5 and 1 about once a second, so the tag goes from pure red to
            // halfway toward gold.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 6f);
            West.Text(headGui.x, headGui.y - West.LineH(fs) - 2f * fs, "BOUNTY", fs, Color.Lerp(West.Red, West.Gold, 1f - pulse), TextAnchor.UpperCenter, 1f);
        }
    }
}
