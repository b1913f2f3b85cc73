/*
 * Counts, for each victim, how often each other slot has killed them, and names as nemesis the
 * living slot with the most kills, at least two. Killing your own nemesis is a revenge: the tally
 * is cleared, a new nemesis is picked, the event is announced, and the authority pays 30. OnDeath
 * is called once per death and uses Pick for both the killer and the victim. DrawTag reads those
 * Nemesis fields to label heads from the local player's view. On boss stages deaths are only
 * counted.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>Nemesis and prey. The fighter with the most kills on someone becomes their nemesis (shown for
    /// everyone); killing your own nemesis is a revenge (money bonus + fanfare).</summary>
    public static class Nemesis
    {
        /// <summary>
        /// Slots outside 0..15 never touch the KillsBy tallies, and Pick scans exactly these
        /// indexes.
        /// </summary>
        public const int MaxSlots = 16;

        /// <summary>Tallies a death, pays out a revenge and picks the victim's nemesis.</summary>
        public static void OnDeath(Fighter victim, Fighter killer, bool fall)
        {
            if (victim == null || !MatchState.Active) return;
            // A null killer or a self-kill is not a player kill.
            bool byPlayer = killer != null && killer != victim;
            // Boss stage: deaths are tallied, no revenge web
            if (MatchState.IsBossStage) { victim.BossDeaths++; }
            else if (fall && !byPlayer) victim.PitFalls++;
            // Self-kills, environment deaths, boss-stage deaths and out-of-range slots stop here,
            // before any KillsBy index is used.
            if (!byPlayer || MatchState.IsBossStage || victim.Slot < 0 || victim.Slot >= MaxSlots || killer.Slot < 0 || killer.Slot >= MaxSlots) return;
            if (fall) killer.PitKills++;
            // Revenge is checked before this death is tallied, against the killer's own current
            // nemesis.
            if (killer.Nemesis == victim.Slot)
            {
                killer.Revenges++;
                // This clears the count of kills the victim has on the killer, so the victim no
                // longer qualifies through old kills.
                killer.KillsBy[victim.Slot] = 0;                 // reset the vendetta
                killer.Nemesis = Pick(killer);                   // find a new worst enemy
                Fighter local = MatchState.Local;
                if (local == killer)
                {
                    Hud.Banner("REVENGE!", West.Red, 2.6f, "you paid back " + victim.Name.ToUpperInvariant() + "  +$" + 30);
                    Sfx.BountyClaimed();
                }
                else if (local == victim) Hud.Banner(killer.Name.ToUpperInvariant() + " GOT REVENGE", West.Red, 2.4f, "they paid you back");
                else Hud.Toast(killer.Name + " got REVENGE on " + victim.Name + "!");
                if (killer.HasBody) Hud.WorldText(killer.Center + new Vector2(0f, 1.6f), "REVENGE!", West.Red, 2.0f, 22);
                Plugin.Log.LogInfo("[nemesis] " + killer.Name + " got revenge on " + victim.Name);
                // Only the authority pays out; other peers show the banners only.
                if (NetSession.IsAuthority) Wallet.Earn(killer, 30, Wallet.Reason.Revenge);
            }
            // The tally is updated after the revenge handling, then the victim's nemesis is picked
            // again.
            victim.KillsBy[killer.Slot]++;
            int old = victim.Nemesis;
            victim.Nemesis = Pick(victim);
            // Announced only when the nemesis changes to this killer, not on every further kill.
            if (victim.Nemesis == killer.Slot && old != killer.Slot)
            {
                Fighter local = MatchState.Local;
                if (local == victim) Hud.Banner(killer.Name.ToUpperInvariant() + " IS YOUR NEMESIS", West.Red, 2.8f, "kill them for REVENGE (+$" + 30 + ")");
                else if (local == killer) Hud.Banner("YOU ARE " + victim.Name.ToUpperInvariant() + "'S NEMESIS", West.Gold, 2.4f, "watch your back");
                else Hud.Toast(killer.Name + " is now " + victim.Name + "'s NEMESIS");
                Plugin.Log.LogInfo("[nemesis] " + killer.Name + " is now " + victim.Name + "'s nemesis (" + victim.KillsBy[killer.Slot] + " kills)");
            }
        }

        private static int Pick(Fighter f)
        {
            // Starting kills at 1 means a slot needs at least two kills. The current nemesis is
            // kept while it still has two or more, and a challenger must beat it strictly, so ties
            // keep the incumbent. Example: with KillsBy[3] and KillsBy[5] both at 2 and no nemesis
            // yet, slot 3 wins because slot 5 is not greater. Empty slots are skipped, and -1
            // means no nemesis.
            int best = -1, kills = 1;
            if (f.Nemesis >= 0 && f.Nemesis < MaxSlots && f.KillsBy[f.Nemesis] >= 2) { best = f.Nemesis; kills = f.KillsBy[best]; }
            for (int i = 0; i < MaxSlots; i++)
            {
                if (i == f.Slot) continue;
                if (f.KillsBy[i] > kills && MatchState.BySlot(i) != null) { best = i; kills = f.KillsBy[i]; }
            }
            return best;
        }

        public static void DrawTag(Fighter f, Vector2 headGui, float s)
        {
            Fighter local = MatchState.Local;
            if (local == null || f == local) return;
            float tagSize = West.Small;
            // The tag sits one line above the head anchor and moves up a further line when the
            // fighter has a bounty.
            float top = headGui.y - West.LineH(tagSize) - 2f * tagSize - (f.HasBounty ? West.LineH(tagSize) + 2f * tagSize : 0f);
            // If both tags apply, NEMESIS wins over PREY.
            if (local.Nemesis == f.Slot)
            {
                // The pulse swings between 0.4 and 1.0, so the colour never fully reaches RedLo.
                float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 5f);
                West.Text(headGui.x, top, "NEMESIS", tagSize, Color.Lerp(West.RedLo, West.Red, pulse), TextAnchor.UpperCenter, 1f);
            }
            else if (f.Nemesis == local.Slot)
            {
                West.Text(headGui.x, top, "PREY", tagSize, new Color(0.95f, 0.85f, 0.5f, 0.85f), TextAnchor.UpperCenter, 1f);
            }
        }
    }
}
