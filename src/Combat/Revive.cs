using System;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// In a boss fight a downed fighter leaves a tombstone where they fell. The count to get back up
    /// runs on its own; living fighters standing on the tomb speed it up, and the downed fighter comes
    /// back at the helper's spot. With nobody on the tomb the fighter comes back at a safe spot.
    /// The result is decided by whoever owns the dead body and is applied locally, then sent over the
    /// net as a sync.RESPAWN that everyone sees.
    /// </summary>
    public static class Revive
    {
        const float TimeToRescue = 8f;
        const float HelpRadius = 1.6f;

        /// <summary>The last fighter standing this frame, if any.</summary>
        public static Fighter LastStander;

        public static bool Downed(Fighter f)
        {
            return f != null && f.HasTomb && f.Dead && !f.Eliminated && MatchState.Phase == Phase.Boss;
        }

        /// <summary>
        /// Advances every downed fighter's rescue.
        /// </summary>
        public static void Tick(float dt)
        {
            // Progress is not touched here; the first boss tick resets it for anyone not downed.
            if (!MatchState.Active || MatchState.Phase != Phase.Boss) { LastStander = null; return; }

            foreach (Fighter victim in MatchState.Fighters)
            {
                // A fighter that is not downed starts from zero the next time they go down.
                if (!Downed(victim)) { victim.ReviveProgress = 0f; continue; }

                Fighter helper = Helper(victim, out int helpers);
                // bodies on the tomb speed the count up, and each extra body a little more
                float rate = 1f / TimeToRescue;
                if (helpers > 0)
                {
                    // One helper gives 1/3 per second (3 s from empty), two give 0.5 (2 s), three
                    // give 2/3 (1.5 s). The Max keeps the rate from ever falling below the solo
                    // 1/8. Progress already made carries over, so a tomb at half on the solo count
                    // needs only 1.5 s more with one helper.
                    rate = Mathf.Max(rate, (1f + (helpers - 1) * 0.5f) / 3f);
                    // helper is never null here: the first fighter counted always beats the
                    // starting best distance. ReviverSlot is cleared only in OnRespawn, so it
                    // stays set after the helper walks off.
                    victim.ReviverSlot = helper.Slot;
                }

                // Capped at 1, so a client that does not own the body holds at full until the
                // owner's respawn arrives.
                victim.ReviveProgress = Mathf.Min(1f, victim.ReviveProgress + dt * rate);

                // The finisher is whoever owns the dead body decides (consistent across both clients).
                if (victim.IsMine && victim.ReviveProgress >= 1f)
                {
                    Vector2 at;
                    if (helper != null) { at = helper.Center; }
                    else if (!Respawn.FindSafeSpot(victim, out at)) { continue; }   // nowhere to stand yet — count stays full
                    Respawn.DoRespawn(victim, at);
                    // Sends the same spot used locally, so every client places the fighter in one
                    // place.
                    Net.Sync.SendRespawn(victim.Slot, at);
                }
            }
            // Last stand is only checked during an active boss fight.
            TickLastStand();
        }

        /// <summary>Nearest living fighter close enough to be counted as helping on this tomb.</summary>
        static Fighter Helper(Fighter f, out int helpers)
        {
            Fighter best = null;
            helpers = 0;
            // Starting at the radius squared means a fighter exactly on the edge still counts and
            // can be chosen.
            float bestD = HelpRadius * HelpRadius;
            foreach (var o in MatchState.Fighters)
            {
                if (ReferenceEquals(o, f) || o.Dead || o.Eliminated || !o.HasBody) continue;
                float d = (o.Center - f.TombPos).sqrMagnitude;
                if (d > HelpRadius * HelpRadius) continue;
                helpers++;
                // On equal distance the later fighter in the list wins.
                if (d > bestD) continue;
                bestD = d;
                best = o;
            }
            return best;
        }

        /// <summary>
        /// Uses the solo rate only, so helpers are not counted. Progress 0.5 shows 4 s even when
        /// one helper would finish in 1.5 s.
        /// </summary>
        public static float SecondsLeft(Fighter f) { return Mathf.Max(0f, (1f - f.ReviveProgress) * TimeToRescue); }

        /// <summary>
        /// Called when a fighter respawns: if someone is helping on the tomb and the fighter comes
        /// back close to it, the revive is credited to them. The tomb is cleared either way.
        /// </summary>
        public static void OnRespawn(Fighter f, Vector2 pos)
        {
            int helpers;
            var rescuer = MatchState.Phase == Phase.Boss && f.HasTomb && f.ReviverSlot >= 0 ? Helper(f, out helpers) : null;
            // The respawn must land within 2.6 units of the tomb. A respawn at the helper's spot,
            // within 1.6, passes with a unit to spare, while a safe spot farther away gets no
            // credit.
            if (rescuer != null && (pos - f.TombPos).sqrMagnitude <= (HelpRadius + 1f) * (HelpRadius + 1f))
            {
                rescuer.Revives++;
                if (ReferenceEquals(MatchState.Local, f)) Hud.Banner("REVIVED", West.Gold, 1.8f, rescuer.Name.ToUpperInvariant() + " PICKED YOU UP");
                else Hud.Toast(rescuer.Name + " revived " + f.Name + "!");
                if (f.HasBody)
                {
                    Hud.WorldText(f.Center + new Vector2(0f, 1.6f), "REVIVED!", West.GoldHi, 1.6f, 20);
                    Sfx.SecondWind(f.Pc.gameObject);
                }
                Plugin.Log.LogInfo("[revive] " + rescuer.Name + " revived " + f.Name);
            }
            // Cleared whether or not anyone was credited, so nothing carries over to the next
            // death.
            f.ReviveProgress = 0f; f.ReviverSlot = -1; f.HasTomb = false;
        }

        // ---- last stand: last body standing with a fight still going -----------------------------

        static float _announcedAt = -99f;

        /// <summary>Last body standing in an active boss fight: banner, slow-mo, a moment of safety.</summary>
        static void TickLastStand()
        {
            int alive = 0;
            Fighter last = null;
            foreach (var f in MatchState.Fighters)
            {
                if (f.Dead || f.Eliminated || !f.HasBody) continue;
                alive++;
                last = f;
            }
            // Needs at least two fighters in the match, so a solo run never gets a last stand, and
            // none starts during the boss intro.
            Fighter who = alive == 1 && MatchState.Fighters.Count >= 2 && !GameManager.IsBossIntro ? last : null;
            // Acts only when the last stander changes, not every frame.
            if (who == LastStander) return;
            LastStander = who;
            if (who == null) return;
            // Heals elsewhere can bounce someone out of LAST STAND and back — one announcement per 15 seconds.
            if (who == _announcedFor && Time.realtimeSinceStartup - _announcedAt < 15f) return;
            _announcedFor = who;
            // Real time, so slow-mo does not stretch the 15 s window.
            _announcedAt = Time.realtimeSinceStartup;

            var local = MatchState.Local;
            Hud.Banner("LAST STAND", West.Red, 2.6f, ReferenceEquals(local, who) ? "IT'S ALL ON YOU" : "IT'S ALL ON " + who.Name.ToUpperInvariant());
            Fx.SlowMo.Start(0.35f, 1.1f);
            Sfx.Overtime();
            if (who.IsMine)
            {
                // Only the owner writes invulnerability. Max never shortens a longer window
                // already running.
                who.InvulnUntil = Mathf.Max(who.InvulnUntil, Time.time + 1.5f);   // nothing lands the moment you're alone
            }
            // Counted on each client that shows the announcement.
            who.LastStands++;
            Plugin.Log.LogInfo("[revive] last stand: " + who.Name);
        }
        static Fighter _announcedFor = null;

        /// <summary>Nearest tomb of another downed fighter with time left on it.</summary>
        public static bool NearestTomb(Fighter me, Vector2 from, float range, out Vector2 pos)
        {
            pos = Vector2.zero;
            float best = range * range;
            bool found = false;
            foreach (var o in MatchState.Fighters)
            {
                // Skips tombs with under 1.5 s left on the solo count, which is progress above
                // 0.8125.
                if (ReferenceEquals(o, me) || !Downed(o) || SecondsLeft(o) < 1.5f) continue;
                float d = (o.TombPos - from).sqrMagnitude;
                // The strict compare means a tomb exactly at range is not found; on ties the first
                // in the list is kept.
                if (d < best) { best = d; pos = o.TombPos; found = true; }
            }
            return found;
        }

        public static void Draw(float s)
        {
            if (!MatchState.Active || MatchState.Phase != Phase.Boss) return;
            float u = West.Small;
            var local = MatchState.Local;
            foreach (var f in MatchState.Fighters)
            {
                Vector2 g;
                if (!Downed(f) || !UI.Gfx.WorldToGui(f.TombPos, out g)) continue;

                float tw = 12f * u, th = 15f * u;
                Rect tomb = new Rect(Mathf.Round(g.x - tw / 2f), Mathf.Round(g.y - th), tw, th);
                // The dark frame sticks out one unit left, right and above, but not below the
                // slab.
                UI.Gfx.Fill(new Rect(tomb.x - u, tomb.y - u, tomb.width + 2 * u, tomb.height + u), new Color(0.12f, 0.1f, 0.1f, 0.9f));
                UI.Gfx.Fill(tomb, new Color(0.62f, 0.62f, 0.66f, 0.95f));                      // slab
                UI.Gfx.Fill(new Rect(tomb.x, tomb.y, tomb.width, 3f * u), new Color(0.75f, 0.75f, 0.8f, 0.95f));  // rounded top light
                West.Ink(tomb.center.x, tomb.y + 4f * u, "RIP", Mathf.Max(1f, u - 1f), new Color(0.2f, 0.2f, 0.24f), TextAnchor.UpperCenter);
                West.Text(g.x, tomb.yMax + 2f * u, f.Name, u, f.Color, TextAnchor.UpperCenter);

                float bw = 30f * u;
                Rect bar = new Rect(Mathf.Round(g.x - bw / 2f), tomb.y - 7f * u, bw, 4f * u);
                float p = Mathf.Clamp01(f.ReviveProgress);
                bool helping = Helper(f, out int ticking) != null;
                UI.Gfx.Fill(new Rect(bar.x - u, bar.y - u, bar.width + 2 * u, bar.height + 2 * u), new Color(0f, 0f, 0f, 0.7f));
                UI.Gfx.Fill(new Rect(bar.x, bar.y, bar.width * p, bar.height),
                                          helping ? new Color(0.45f, 0.95f, 0.45f, 1f) : new Color(0.85f, 0.8f, 0.65f, 1f));

                float rowY = bar.y - West.LineH(u) - u;
                if (helping)
                {
                    West.Text(g.x, rowY, "REVIVING", u, new Color(0.6f, 1f, 0.6f), TextAnchor.UpperCenter);
                }
                else if (local == null || ReferenceEquals(local, f) || local.Dead || !local.HasBody
                         || (local.Center - f.TombPos).sqrMagnitude >= (HelpRadius + 1.4f) * (HelpRadius + 1.4f))
                {
                    // Rounds up, so 3.2 s shows 4. This shows to the downed player, to a dead or
                    // bodiless local player, and to anyone 3 units or more from the tomb.
                    West.Text(g.x, rowY, Mathf.CeilToInt(SecondsLeft(f)).ToString(), u, West.Cream, TextAnchor.UpperCenter);
                }
                else
                {
                    // Reached when the local player is within 3 units and nobody stands within
                    // 1.6.
                    West.Text(g.x, rowY, "STAND HERE TO REVIVE", u, West.GoldHi, TextAnchor.UpperCenter);
                }
            }

            // last stand nametag
            if (LastStander != null && LastStander.HasBody && UI.Gfx.WorldToGui(LastStander.Center + new Vector2(0f, -1.1f), out Vector2 ls))
            {
                // Pulse swings between 0.4 and 1.0, one cycle about every 1.05 s.
                float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 6f);
                West.Text(ls.x, ls.y, "LAST STAND", u, Color.Lerp(West.RedLo, West.Red, pulse), TextAnchor.UpperCenter);
            }
        }
    }
}
