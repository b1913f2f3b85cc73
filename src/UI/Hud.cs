/*
 * Draws the in-match heads-up display through Unity's immediate-mode OnGUI. Other game code calls
 * the public static methods here, which only store text, a fighter or a relic id together with a
 * timestamp in static fields or short capped lists. Each GUI pass, OnGUIInner reads those stamps,
 * fades or skips entries by age, and paints panels in a fixed order. The clock is drawn first so
 * the duel warning and the toast can stack under it through _topStack, and the map is drawn before
 * the scoreboard, whose bottom edge then anchors the kill feed. The match phase decides what
 * appears: the shop and loading phases return early, a showdown replaces the top HUD, and the boss
 * and match-end phases add their own boards. Damage floaters run on scaled game time (Time.time),
 * while most other timers use realtimeSinceStartup, which Time.timeScale does not affect.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;

namespace GungeonRounds.UI
{
    /// Every on-screen element of a match: damage floaters, name tags and HP
    /// bars over fighters, the top clock, the scoreboard, the money popups,
    /// vignettes, banners, the kill feed, the boss board and spoils, the
    /// results screen and the pause menu. OnGUI only.
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// One kill-feed or money entry. At is the realtimeSinceStartup value when it was added,
        /// and drawing code compares it with the current time to fade it and drop it. Only money
        /// popups fill in Color; feed lines are drawn in a fixed cream colour.
        /// </summary>
        private struct Line { public string Text; public float At; public Color Color; }
        /// <summary>
        /// Kill feed lines, oldest first. Feed caps the list at five by removing index 0. DrawFeed
        /// skips lines older than 7 seconds, but they stay in the list until newer lines push them
        /// out.
        /// </summary>
        private static readonly List<Line> _feed = new List<Line>();
        /// <summary>
        /// Money popups, oldest first and capped at five like the feed. DrawMoney hides any that
        /// are older than 2.5 seconds.
        /// </summary>
        private static readonly List<Line> _money = new List<Line>();
        /// <summary>
        /// Current toast text. A newer toast simply overwrites it.
        /// </summary>
        private static string _toast;
        /// <summary>
        /// Starting at -99 makes the toast age huge before the first Toast call, so the 4-second
        /// visibility check fails and nothing is drawn.
        /// </summary>
        private static float _toastAt = -99f;
        /// <summary>
        /// Whether the pause menu card is open. ToggleMenu flips it, and both menu buttons clear
        /// it.
        /// </summary>
        private static bool _menu;

        // Damage floaters: one number above whoever's hit. Burn/toxin tick
        // damage doesn't spray a number every half second - it grows ONE
        // number per fighter.
        private struct Floater { public Vector2 Pos; public string Text; public Color Color; public float At, Life;
            /// <summary>
            /// Victim is the hit fighter's slot and Group the hit group computed in DamageNumber;
            /// WorldText stores -1 in both. Value is the running damage total, and Text is always
            /// that total rounded, so merged hits display their sum.
            /// </summary>
            public int Size; public int Victim; public int Group; public float Value; }
        /// <summary>
        /// Shared by WorldText and DamageNumber. Both cap it at 48 entries by discarding the
        /// oldest, and DrawFloaters removes entries whose Life has run out.
        /// </summary>
        private static readonly List<Floater> _floaters = new List<Floater>();
        /// <summary>
        /// With useGUILayout off, Unity skips the layout pass for this OnGUI; everything here draws
        /// with absolute rects, not GUILayout.
        /// </summary>
        private void Awake() { useGUILayout = false; }

        /// <summary>
        /// The toast stays visible for 4 real seconds. Its alpha is Clamp01(4 - age), so it stays
        /// fully opaque for 3 seconds and then fades out; at an age of 3.5 the alpha is 0.5. Every
        /// toast is also written to the log.
        /// </summary>
        public static void Toast(string text) { _toast = text; _toastAt = Time.realtimeSinceStartup; Plugin.Log.LogInfo("[hud] " + text); }

        public static void WorldText(Vector2 pos, string text, Color color, float life, int size = 18)
        {
            // A free-floating number or word at a fixed world position. Life is measured in game
            // seconds, and Victim and Group of -1 keep it apart from the per-fighter merge logic
            // in DamageNumber.
            _floaters.Add(new Floater { Pos = pos, Text = text, Color = color, At = Time.time, Life = life, Size = size, Victim = -1, Group = -1 });
            // The count can exceed 48 by at most one before this trim, so a single RemoveAt(0)
            // brings it back to the cap.
            if (_floaters.Count > 48) _floaters.RemoveAt(0);
        }

        /// The new damage number. `f` is the fighter getting hit. `kind` groups
        /// hits so tick damage stacks into one number per fighter instead of a
        /// stream of numbers (burn orange, shock yellow, toxin green).
        public static void DamageNumber(Fighter f, float dmg, HitKind kind, int attacker = -1)
        {
            // No number is shown for a fighter without a body or for zero or negative damage.
            if (f == null || !f.HasBody || dmg <= 0f) return;
            // Only burn and toxin count as tick damage. They get the longer merge window, the
            // smaller size curve, the shorter life and the extra sideways offset.
            bool tick = kind == HitKind.Burn || kind == HitKind.Toxin;
            // Burn and toxin use their own enum value as the group, shock uses 8, and every other
            // kind uses 0. As a result, all direct hits on one fighter share a group and can merge
            // with each other, but not with a burn or toxin number.
            int group = tick ? (int)kind : (kind == HitKind.Shock ? 8 : 0);
            var local = MatchState.Local;
            // hits on you are red, your own hits gold, anyone else's plain white.
            Color c;
            switch (kind)
            {
                case HitKind.Shock: c = new Color(1f, 0.95f, 0.45f); break;
                case HitKind.Toxin: c = new Color(0.55f, 1f, 0.35f); break;
                case HitKind.Burn: c = new Color(1.0f, 0.55f, 0.15f); break;
                default:
                    // Direct hits are red when the victim is the local human, gold when the
                    // attacker slot matches the local fighter's slot, and white otherwise. An
                    // attacker of -1 (unknown) never matches, so those hits are white unless they
                    // land on you.
                    c = f.IsLocalHuman ? new Color(1f, 0.28f, 0.22f)
                        : (local != null && attacker == local.Slot) ? new Color(1f, 0.84f, 0.2f) : Color.white;
                    break;
            }
            // Merge window in game seconds, measured from the last time the existing number was
            // refreshed. Because a merge resets At, ticks arriving less than 0.7 seconds apart
            // keep feeding one number for as long as they continue.
            float merge = tick ? 0.7f : 0.35f;
            // tick damage piles into one number per victim; sprays too, so a
            // three-pellet shotgun blast reads as one chunk instead of three.
            for (int i = _floaters.Count - 1; i >= 0; i--)
            {
                var ex = _floaters[i];
                // A floater matches only if it belongs to the same victim slot, has the same
                // group, and was refreshed within the merge window; otherwise the search
                // continues.
                if (ex.Victim != f.Slot || ex.Group != group || Time.time - ex.At > merge) continue;
                ex.Value += dmg;
                // The shown text is the rounded running total. For example, hits of 4.4 and 4.4
                // display 9, not 8.
                ex.Text = Mathf.RoundToInt(ex.Value).ToString();
                // The size is recomputed from the new total, so a merged number grows as damage
                // piles up.
                ex.Size = NumberSize(ex.Value, tick);
                // Resetting At restarts the floater's life and also its upward drift in
                // DrawFloaters, so a merged number drops back to its spawn height and holds there
                // while hits keep coming.
                ex.At = Time.time;
                // The colour follows the latest hit. For direct hits this means the last attacker
                // decides between gold and white.
                ex.Color = c;
                // Floater is a struct, so the edited copy must be written back into the list or
                // the change is lost.
                _floaters[i] = ex;
                return;
            }
            // each new number pops off to either side a little so a burst (three
            // pellets, a burn pip AND a hit at once) never stacks into mush.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // The offset is 0.75 to 1.05 world units sideways and 0 to 0.3 up.
            var off = new Vector2(side * UnityEngine.Random.Range(0.75f, 1.05f), UnityEngine.Random.Range(0f, 0.3f));
            // The number spawns 1.05 units above the fighter's centre plus the random offset. Tick
            // numbers move a further 0.4 units to the same side. Ticks live 0.8 seconds and direct
            // hits 0.95.
            _floaters.Add(new Floater {
                Pos = f.Center + new Vector2(tick ? side * 0.4f : 0f, 1.05f) + off,
                Text = Mathf.RoundToInt(dmg).ToString(), Color = c,
                At = Time.time, Life = tick ? 0.8f : 0.95f,
                Size = NumberSize(dmg, tick), Victim = f.Slot, Group = group, Value = dmg });
            // Same single-step cap as WorldText.
            if (_floaters.Count > 48) _floaters.RemoveAt(0);
        }

        /// <summary>
        /// Size units are later divided by 9 in DrawFloaters. Tick numbers start at 15 and grow by
        /// one per 8 damage, capped at 23. Direct hits start at 20 and add 0.4 per damage, capped
        /// at 46. For example, a 25-damage hit gives 20 + 10 = 30, a 100-damage hit is capped at
        /// 46, and 40 total burn gives 15 + 5 = 20.
        /// </summary>
        private static int NumberSize(float v, bool dot) =>
            dot ? 15 + Mathf.Min(8, (int)(v / 8f)) : 20 + Mathf.Min(26, (int)(v * 0.4f));
        /// <summary>
        /// The banner's headline and its optional paper sub-line. Banner replaces both each time it
        /// is called.
        /// </summary>
        private static string _banner, _bannerSub;
        private static Color _bannerColor;
        /// <summary>
        /// Banner start time (real seconds) and its lifetime in seconds. The -99 start keeps it
        /// hidden before the first call.
        /// </summary>
        private static float _bannerAt = -99f, _bannerLife;
        /// <summary>
        /// Time and strength of the last hurt flash, read by DrawVignette.
        /// </summary>
        private static float _hurtAt = -99f, _hurtAmt;
        /// <summary>
        /// Time of the last hit marker and whether it was a crit or a kill. These set its colour,
        /// length and duration.
        /// </summary>
        private static float _hmAt = -99f; private static bool _hmCrit, _hmKill;
        /// <summary>
        /// Relic id and time for the acquisition card drawn by DrawRelicBanner.
        /// </summary>
        private static string _relicId; private static float _relicAt = -99f;
        /// <summary>
        /// Ascension row and time for the local player's full-screen card.
        /// </summary>
        private static AscensionsRow _asc; private static float _ascAt = -99f;
        /// <summary>
        /// Last good blank-slot layout read from the game's HUD, kept by BlankSlot for frames when
        /// its sprites are missing.
        /// </summary>
        private static Rect _lastBlank; private static float _lastStep; private static bool _haveBlank;
        /// <summary>
        /// Clock board geometry that DrawTimer writes each frame before DrawDuelWarning and the
        /// in-fight toast read it. _topStack is reset to 0 in OnGUIInner and then raised by the
        /// clock and the duel ribbon. In phases where DrawTimer returns early, the other three keep
        /// their last values.
        /// </summary>
        private static float _clockBottom, _topStack, _clockRight, _clockTop;
        /// <summary>
        /// Set on every fight frame. It lets the next frame outside a match restore the dungeon map
        /// once.
        /// </summary>
        private static bool _mapHidden;
        /// <summary>
        /// Bottom and right edges of the scoreboard from the latest DrawScores call, used to hang
        /// the kill feed underneath it.
        /// </summary>
        private static float _scoresBottom, _scoresRight;
        /// <summary>
        /// How many award cards have already played their sound on this results screen.
        /// </summary>
        private static int _awardsShown;

        public static void Banner(string text, Color color, float life, string sub = null)
        {
            // The banner's life is counted in real seconds, so it keeps fading on schedule
            // regardless of Time.timeScale.
            _banner = text; _bannerSub = sub; _bannerColor = color; _bannerAt = Time.realtimeSinceStartup; _bannerLife = life;
            Plugin.Log.LogInfo("[hud] " + text + (sub != null ? " - " + sub : ""));
        }

        /// The red swell when YOU take a hit. DoT ticks are small and frequent,
        /// so they only ever swell the edges a little.
        public static void Hurt(float dmg, bool dot)
        {
            // Hit damage is divided by 30 and clamped between 0.35 and 1; damage over time is
            // divided by 40 and clamped between 0.12 and 0.3. For example, a 15-damage hit gives
            // 0.5, a 60-damage hit gives 1, and a 4-damage tick gives 0.12.
            float amt = dot ? Mathf.Clamp(dmg / 40f, 0.12f, 0.3f) : Mathf.Clamp(dmg / 30f, 0.35f, 1f);
            // Within 0.4 seconds of the last flash the stronger value is kept, so a small tick
            // just after a big hit does not dim a flash that is still showing.
            if (Time.realtimeSinceStartup - _hurtAt < 0.4f) amt = Mathf.Max(amt, _hurtAmt);
            _hurtAt = Time.realtimeSinceStartup; _hurtAmt = amt;
        }

        /// The confirm flash over the crosshair. Kills are bigger and get a
        /// real "tink" so there's no mistaking one.
        public static void HitMarker(bool crit, bool kill)
        {
            // Every call restarts the marker, and a later plain hit replaces an ongoing kill
            // marker's size and colour.
            _hmAt = Time.realtimeSinceStartup; _hmCrit = crit; _hmKill = kill;
            if (kill) Sfx.KillConfirm(null);
        }

        public static void RelicBanner(string id)
        {
            // Only the id and time are stored. DrawRelicBanner looks up the row again on every
            // frame it draws.
            _relicId = id; _relicAt = Time.realtimeSinceStartup;
            // The row is looked up here only to add its description to the log line. A missing row
            // still starts the card timer, but DrawRelicBanner then draws nothing.
            var r = Relics.Row(id);
            Plugin.Log.LogInfo("[hud] relic " + id + (r != null ? " - " + r.Description : ""));
        }

        public static void ToggleMenu() { _menu = !_menu; }

        /// The local player gets the full takeover card, anyone else a banner,
        /// and everyone gets a line in the feed so nobody is ever missed.
        public static void AscensionBanner(Fighter f, AscensionsRow a)
        {
            // Without a fighter or a row there is nothing to show, so no banner and no feed line
            // are produced.
            if (f == null || a == null) return;
            // Only the local human gets the full-screen card. Any other fighter's ascension uses
            // the shared banner for 3 seconds, with the ascension name as its sub-line.
            if (f.IsLocalHuman) { _asc = a; _ascAt = Time.realtimeSinceStartup; }
            else Banner($"{f.Name.ToUpperInvariant()} ASCENDED", Gfx.Hex(a.ColorHex), 3f, a.Name);
            // Feed puts the victim's coloured name in front of this custom text. TrimStart lets
            // ColorHex work with or without a leading '#'.
            Feed(f, null, false, false, "<color=#" + a.ColorHex.TrimStart('#') + ">ascended: " + a.Name + "</color>");
        }

        private static void DrawAscension(float s, float now)
        {
            // Nothing is drawn until the first local ascension has been stored.
            if (_asc == null) return;
            float age = now - _ascAt;
            // The card lasts 4.6 real seconds. _asc is not cleared, so the age check alone hides
            // it afterwards.
            if (age > 4.6f) return;
            Color ac = Gfx.Hex(_asc.ColorHex);
            // appear rises from 0 to 1 over the first 0.25 seconds, and hold falls from 1 to 0
            // over the last 0.6. For example, at an age of 4.3 seconds, hold is 0.3 / 0.6 = 0.5.
            float appear = Mathf.Clamp01(age / 0.25f), hold = Mathf.Clamp01((4.6f - age) / 0.6f);
            float env = appear * hold;                                  // 0.25 in -> hold -> fade out
            float w = Screen.width, h = Screen.height, cx = w / 2f, cy = h * 0.42f;
            // The whole screen gets a dark wash at a quarter of the ascension colour, with opacity
            // 0.35 scaled by the envelope.
            Gfx.Fill(new Rect(0, 0, w, h), new Color(ac.r * 0.25f, ac.g * 0.25f, ac.b * 0.25f, 0.35f * env));
            // RotateAroundPivot changes GUI.matrix, so the matrix and colour are saved here and
            // restored after the rays are drawn.
            var prev = GUI.color; var oldMat = GUI.matrix;
            GUI.color = new Color(ac.r, ac.g, ac.b, 0.75f * env);
            // The ray size breathes by plus or minus 10 percent around 620 scaled pixels.
            float size = 620f * s * (1f + 0.1f * Mathf.Sin(age * 2.5f));
            // The outer rays turn at 22 degrees per second about the card centre.
            GUIUtility.RotateAroundPivot(age * 22f, new Vector2(cx, cy));
            GUI.DrawTexture(new Rect(cx - size / 2, cy - size / 2, size, size), Fx.PixelArt.Rays());
            // The matrix is restored before the second rotation; otherwise the inner layer's turn
            // would add to the outer layer's.
            GUI.matrix = oldMat;
            // The inner, smaller white rays turn the other way at 14 degrees per second, giving a
            // counter-rotating pair.
            GUIUtility.RotateAroundPivot(-age * 14f, new Vector2(cx, cy));
            GUI.color = new Color(1, 1, 1, 0.35f * env);
            GUI.DrawTexture(new Rect(cx - size * 0.35f, cy - size * 0.35f, size * 0.7f, size * 0.7f), Fx.PixelArt.Rays());
            GUI.matrix = oldMat; GUI.color = prev;
            // pulse starts at 1.8 and falls to about 1 by 0.35 seconds. While it is above 1.05,
            // for roughly the first 0.33 seconds, the name is drawn one Big size larger as a
            // pop-in.
            float pulse = age < 0.35f ? 1.8f - age * 2.3f : 1f;
            float big = West.Big, small = West.Small;
            West.Text(cx, cy - 92f * s, "A S C E N S I O N", small + 1, West.CreamHi, West.Cream, West.CreamLo,
                TextAnchor.UpperCenter, env);
            var nameR = West.LeatherLine(cx, cy - 60f * s, _asc.Name, big * 2f + (pulse > 1.05f ? big : 0f),
                Gfx.Hex(_asc.ColorHex), env);
            // The description is wrapped into the middle half of the screen, just under the name
            // ribbon's rect.
            West.BodyWrap(new Rect(w * 0.25f, nameR.yMax + 6f * big, w * 0.5f, 90f * s),
                _asc.Description, small, West.Cream,
                TextAnchor.UpperCenter, env, true);
        }

        /// One line onto the kill feed: kills, falls, and custom notes such as
        /// ascensions.
        public static void Feed(Fighter victim, Fighter killer, bool fall, bool final, string custom = null)
        {
            // The victim name is bold, uppercase and tinted. A null victim shows as "?".
            string vn = Colored(victim);
            // A custom note overrides all kill wording. When there is no killer or the killer is
            // the victim, the line reads as a pit fall, a boss kill on boss stages, or being
            // gunned down. Otherwise it credits the killer with either a knock into a pit or a
            // shot.
            string line = custom != null ? vn + " " + custom
                : killer == null || killer == victim
                    ? (fall ? $"{vn} fell into a pit"
                            : MatchState.IsBossStage ? $"{vn} fell to the boss" : $"{vn} was gunned down")
                    : (fall ? $"{Colored(killer)} knocked {vn} into a pit" : $"{Colored(killer)} shot {vn}");
            // The final flag appends a red OUT tag for the fighter's last elimination.
            if (final) line += " <b><color=#ff5a3c>OUT</color></b>";
            _feed.Add(new Line { Text = line, At = Time.realtimeSinceStartup });
            // Only the five newest lines are kept.
            if (_feed.Count > 5) _feed.RemoveAt(0);
        }

        /// Every money change pops up beside the balance so the Wallet's ledger
        /// is visible.
        public static void MoneyPopup(int delta, Wallet.Reason why)
        {
            // Each known wallet reason maps to a short label. Any other reason gets an empty
            // label, and then no label is appended.
            string label = why == Wallet.Reason.Interest ? "interest" : why == Wallet.Reason.Sale ? "sold"
                : why == Wallet.Reason.BossPlace ? "boss spoils" : why == Wallet.Reason.Catchup ? "catch-up"
                : why == Wallet.Reason.Bounty ? "bounty purse" : why == Wallet.Reason.Revenge ? "REVENGE"
                : why == Wallet.Reason.FirstShop ? "starting purse" : why == Wallet.Reason.Pickup ? "pickup"
                : why == Wallet.Reason.Survival ? "alive" : why == Wallet.Reason.BossClear ? "boss down"
                : why == Wallet.Reason.BossTop ? "top boss damage" : why == Wallet.Reason.Death ? "death"
                : why == Wallet.Reason.RoundWin ? "round win" : why == Wallet.Reason.FighterKill ? "player kill"
                : why == Wallet.Reason.EnemyKill ? "kill" : "";
            // The sign and colour come from delta: a positive delta reads like "+$25  kill" in
            // gold, and anything else like "-$10  death" in red, using the absolute value.
            _money.Add(new Line { Text = (delta > 0 ? "+$" : "-$") + Mathf.Abs(delta) + (label.Length > 0 ? "  " + label : ""),
                At = Time.realtimeSinceStartup, Color = delta > 0 ? new Color(1f, 0.9f, 0.35f) : new Color(1f, 0.4f, 0.35f) });
            // Kept to the five newest popups.
            if (_money.Count > 5) _money.RemoveAt(0);
        }

        /// <summary>
        /// Removes every angle-bracket tag, so rich-text markup in toasts and money lines is drawn
        /// as plain text. Null becomes an empty string.
        /// </summary>
        private static string StripTags(string t) => Regex.Replace(t ?? "", "<[^>]+>", "");
        /// <summary>
        /// The fighter's colour is blended 15 percent toward white so the name stays readable on
        /// the dark strips. The colour is written as an RGB hex code inside a rich-text colour tag.
        /// </summary>
        private static string Colored(Fighter f) => f != null
            ? $"<b><color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(f.Color, Color.white, 0.15f))}>{f.Name.ToUpperInvariant()}</color></b>" : "?";

        /// <summary>
        /// Prof samples the cost of the whole HUD pass under one label.
        /// </summary>
        private void OnGUI() { long t0 = Prof.T; OnGUIInner(); Prof.Add("Hud.OnGUI", t0); }
        private void OnGUIInner()
        {
            // Real time drives the toast, banners, flashes and feed; floaters use Time.time
            // instead.
            float now = Time.realtimeSinceStartup;
            float s = Gfx.Scale;
            // outside a fight the toast sits near the top; during one it goes
            // under the clock stack further down.
            bool toast = !string.IsNullOrEmpty(_toast) && now - _toastAt < 4f;
            // Outside a fight, or during the shop or loading phases, the toast is drawn here near
            // the top. During a fight it is drawn further down, below the clock stack.
            if (toast && (!MatchState.Active || MatchState.Phase == Phase.Shop || MatchState.Phase == Phase.Loading))
            {
                // A lower GUI.depth paints over scripts with a higher depth; the fight HUD below
                // uses -10.
                GUI.depth = -60;   // in front of the rest of the GUI
                // The toast is stripped of tags and uses the same 4-second fade as in Toast.
                PaperLine(StripTags(_toast), Screen.height * 0.115f, Mathf.Clamp01(4f - (now - _toastAt)));
            }

            if (!MatchState.Active)
            {
                // back in the Keep: stop drawing the arena HUD, and give the
                // dungeon map its corner back.
                if (_mapHidden) { Map.HideGungeonMap(false); _mapHidden = false; }
                // Outside a match, nothing but the toast is drawn.
                return;
            }
            // While the game is paused, only the volume panel shows, with no HUD behind it.
            if (GameManager.HasInstance && GameManager.Instance.IsPaused) { VolumePanel.DrawPaused(); return; }
            if (GameManager.IsBossIntro) return;      // while the boss' own intro card is up
            if (MatchState.Phase == Phase.Shop || MatchState.Phase == Phase.Loading)
            {
                // loading goes through the leather ribbon so it reads like ours.
                if (MatchState.Phase == Phase.Loading)
                {
                    // Loading draws the stage label at 44 percent of the screen height, with
                    // animated dots below it.
                    float p = West.Big;
                    LeatherLine(MatchState.StageLabel, Screen.height * 0.44f, p * 2, West.Gold);
                    // The dot count cycles 1, 2, 3 twice a second. For example, at now = 10.6,
                    // (int)21.2 % 3 = 0, which gives one dot.
                    West.Text(Screen.width / 2f, Screen.height * 0.44f + West.LineH(p * 2) + 16f * p,
                        "SADDLING UP" + new string('.', 1 + (int)(now * 2) % 3), West.Small, West.Cream,
                        TextAnchor.UpperCenter);
                }
                // The shop phase draws no arena HUD at all.
                return;
            }
            // Marking the map as hidden here is what lets the out-of-match branch restore the
            // dungeon map exactly once.
            GUI.depth = -10; _mapHidden = true;
            // In-world elements are drawn first (vignette, HP bars, markers, floaters, prompts),
            // so every screen panel after them paints on top.
            DrawVignette(s, now);
            DrawHpBars(s);
            BossMarker.Draw(s, now);
            DrawFloaters(s);
            Chests.DrawPrompts(s);
            Sprint.DrawTag(s);
            Revive.Draw(s);
            Taunts.Draw(s);

            // During a showdown its own screen replaces the clock, scores, feed and banners, but
            // the hit marker still shows.
            if (Showdown.Showing) { Showdown.OnGUI(s); DrawHitMarker(s, now); return; }

            // _topStack is cleared every frame, so a stale duel ribbon position never pushes the
            // toast down.
            _topStack = 0f;
            DrawTimer(s);
            DrawDuelWarning(s);
            // The toast sits under whatever the clock and duel warning stacked up, but never
            // higher than 12 percent of the screen height.
            if (toast) PaperLine(StripTags(_toast), Mathf.Max(_topStack, Screen.height * 0.12f) + 3f * West.Small,
                Mathf.Clamp01(4f - (now - _toastAt)));
            // The map's rect decides the scoreboard's width and position; an empty rect sends the
            // board to the top-right corner.
            Rect map = Map.Draw(s);
            DrawScores(s, map);
            DrawMoney(s, now);
            DrawBlankDial(s);
            DrawRelics(s);
            // The feed must come after DrawScores because it reads _scoresBottom and _scoresRight.
            DrawFeed(s, now);
            DrawSplash(s);
            DrawBanner(s, now);
            DrawRelicBanner(s, now);
            DrawAscension(s, now);
            // The hit marker is drawn after the banners and cards, so it paints over them.
            DrawHitMarker(s, now);

            // The boss board shows during the boss fight and its end card.
            if (MatchState.Phase == Phase.Boss || MatchState.Phase == Phase.BossEnd) DrawBossBoard(s);
            if (MatchState.Phase == Phase.MatchEnd) DrawMatchEnd(s);
            // The pause menu is drawn last, so it sits over everything else from this HUD.
            if (_menu) DrawMenu(s);
        }

        // --- in-world tags ----------------------------------------------------

        // HP bar, status meters and name tag over every living fighter.
        private static void DrawHpBars(float s)
        {
            float hs = West.Small;
            foreach (var f in MatchState.Fighters)
            {
                // Dead, eliminated and bodiless fighters get no tag.
                if (!f.HasBody || f.Dead || f.Eliminated) continue;
                // over the HEAD, not the feet.
                if (!Gfx.WorldToGui(f.Center + new Vector2(0f, 1.15f), out Vector2 head)) continue;
                // The bar is 34 by 6 units of the small scale, with its bottom edge on the head
                // point and its x rounded to whole pixels.
                float bw = 34f * hs, bh = 6f * hs;
                var r = new Rect(Mathf.Round(head.x - bw / 2f), Mathf.Round(head.y - bh), bw, bh);
                // A MaxHp of zero gives an empty bar instead of a division by zero.
                float frac = f.MaxHp > 0f ? Mathf.Clamp01(f.Hp / f.MaxHp) : 0f;
                // The bar shows invulnerability only while it ends within 6 seconds; longer
                // invulnerability is not flagged.
                bool iframes = Time.time < f.InvulnUntil && f.InvulnUntil - Time.time < 6f;
                West.HpBar(r, hs, frac, Time.time < f.ShieldUntil, iframes);
                // Status meters stack down from 3 scaled pixels below the bar.
                DrawStatus(f, new Vector2(r.x, r.yMax + 3f * s), r.width, s);
                // The name sits 10 small units above the bar. The bounty and nemesis tags share
                // one anchor just above the name.
                float ty = r.y - 10f * hs;
                West.Text(head.x, ty, f.Name, hs, f.Color, TextAnchor.UpperCenter);
                Bounty.DrawTag(f, new Vector2(head.x, ty - 2f * hs), s);
                Nemesis.DrawTag(f, new Vector2(head.x, ty - 2f * hs), s);
                // The quick-reload bar is anchored just under the HP bar at the head's x.
                QuickReload.DrawBar(f, new Vector2(head.x, r.yMax + 6f * s), s);
            }
        }

        private static void DrawFloaters(float s)
        {
            // The loop walks backwards so RemoveAt does not skip the next entry.
            for (int i = _floaters.Count - 1; i >= 0; i--)
            {
                Floater f = _floaters[i];
                float age = Time.time - f.At;
                // Expired floaters are removed here; this is the only place they leave the list
                // apart from the 48 cap.
                if (age > f.Life) { _floaters.RemoveAt(i); continue; }
                // Numbers rise 0.9 world units per game second. One that does not map to a GUI
                // point is skipped this frame but kept.
                if (!Gfx.WorldToGui(f.Pos + new Vector2(0f, age * 0.9f), out Vector2 pt))
                    continue;
                // Alpha stays at 1 for the first half of the life and then falls linearly to 0.
                // For example, with Life 0.95 and age 0.7, alpha is 0.25 / 0.475, about 0.53.
                float a = Mathf.Clamp01((f.Life - age) / (f.Life * 0.5f));
                // The font is Size / 9 times the GUI scale, rounded with a minimum of 2, plus 1
                // during the first 0.1 seconds as a pop. For example, Size 30 at scale 1 gives 3 +
                // 1 = 4.
                float font = Mathf.Max(2f, Mathf.Round((f.Size / 9f) * s)) +
                    (age < 0.1f ? 1f : 0f);
                // Shifting up half a line height centres the text vertically on the point.
                West.Text(pt.x, pt.y - (West.LineH(font) / 2f), f.Text, font, f.Color,
                    TextAnchor.UpperCenter, a);
            }
        }

        // Little meters under the HP bar for what's burning / chilling /
        // shocking / poisoning someone; frozen shows as a full pale bar.
        private static void DrawStatus(Fighter f, Vector2 at, float width, float s)
        {
            float burn = Status.ShownBurn(f), chill = Status.ShownChill(f), shock = Status.ShownShock(f),
                  toxin = Status.ShownToxin(f);
            bool frozen = Status.ShownFrozen(f);
            float bh = 4f * s; float y = at.y;
            // Each meter that draws moves y down by its height plus 1, so only active meters take
            // up space and they stack without gaps.
            void Meter(float v, float full, Color c)
            {
                // Values below 1 draw nothing.
                if (v < 1f) return;
                Gfx.Fill(new Rect(at.x, y, width, bh), new Color(0f, 0f, 0f, 0.7f));
                // The fill is the value over full, clamped. A burn of 60 against a full value of
                // 120 fills half the bar, and anything above full just shows a full bar.
                Gfx.Fill(new Rect(at.x, y, width * Mathf.Clamp01(v / full), bh), c);
                y += bh + 1f;
            }
            // Burn and toxin fill at 120, chill and shock at 100.
            Meter(burn, 120f, new Color(1f, 0.5f, 0.1f));
            // Frozen replaces the chill meter with a solid pale bar, whatever the chill value.
            if (frozen) { Gfx.Fill(new Rect(at.x, y, width, bh), new Color(0.75f, 0.95f, 1f)); y += bh + 1f; }
            else Meter(chill, 100f, new Color(0.45f, 0.8f, 1f));
            Meter(shock, 100f, new Color(1f, 0.92f, 0.3f));
            Meter(toxin, 120f, new Color(0.45f, 1f, 0.3f));
        }

        // --- screen-space flourishes -------------------------------------------

        private static void DrawVignette(float s, float now)
        {
            var local = MatchState.Local;
            // The hurt flash decays linearly from its stored strength to 0 over 0.45 real seconds.
            float a = _hurtAmt * Mathf.Clamp01(1f - (now - _hurtAt) / 0.45f);
            float low = 0f;
            // Below 30 percent HP, a red pulse of 0.25 plus or minus 0.15 is scaled by how far
            // under 30 percent the fighter is. At 15 percent HP the scale is 0.5, giving 0.05 to
            // 0.2; at 0 HP it is 0.1 to 0.4.
            if (local != null && local.CanFight && local.MaxHp > 0f && local.Hp / local.MaxHp < 0.3f)
                low = (0.25f + 0.15f * Mathf.Sin(now * 6f)) * (1f - (local.Hp / local.MaxHp) / 0.3f);
            // The larger of the hurt flash and the low-HP pulse is used, not their sum, so alpha
            // stays within range.
            float alpha = Mathf.Max(a, low);
            // Near-zero alpha skips the full-screen texture entirely.
            if (alpha <= 0.01f) return;
            var prev = GUI.color;
            GUI.color = new Color(0.9f, 0.05f, 0.05f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Fx.PixelArt.Vignette());
            GUI.color = prev;
        }

        private static void DrawHitMarker(float s, float now)
        {
            // A normal marker lasts 0.18 real seconds; a kill marker lasts 2.2 times longer, 0.396
            // seconds.
            float len = 0.18f * (_hmKill ? 2.2f : 1f);
            float age = now - _hmAt;
            if (age > len) return;
            // the crosshair sits at the MOUSE, not the screen middle.
            var m = Input.mousePosition;
            // Input.mousePosition has a bottom-left origin, while GUI coordinates start at the top
            // left, so y is flipped.
            var c = new Vector2(m.x, Screen.height - m.y);
            // e runs from 1 at the hit down to 0 at the end and drives alpha, reach and gap.
            float e = 1f - age / len;
            // The stroke length is 11, 14 or 18 scaled pixels for hit, crit or kill, starting 40
            // percent longer and shrinking back.
            float reach = (_hmKill ? 18f : _hmCrit ? 14f : 11f) * s * (1f + 0.4f * e);
            // The gap from the cursor grows from 6 to 9 scaled pixels as the marker fades, so the
            // strokes drift outward.
            float gap = 6f * s * (1f + 0.5f * (1f - e));
            float thick = (_hmKill ? 4f : 3f) * s;
            var col = _hmKill ? new Color(1f, 0.2f, 0.15f, e) : _hmCrit ? new Color(1f, 0.85f, 0.2f, e) : new Color(1f, 1f, 1f, e);
            var old = GUI.matrix;
            // Rotations of 45, 135, 225 and 315 degrees about the cursor turn the single
            // horizontal stroke into an X.
            for (int i = 0; i < 4; i++)            // one stroke, rotated 4 ways
            {
                GUI.matrix = old; GUIUtility.RotateAroundPivot(45f + 90f * i, c);
                // outline first so a white stroke still shows on a white battlefield
                Gfx.Fill(new Rect(c.x + gap + 1f, c.y - thick / 2 + 1f, reach, thick), new Color(0f, 0f, 0f, e * 0.7f));
                Gfx.Fill(new Rect(c.x + gap, c.y - thick / 2, reach, thick), col);
            }
            // Restoring the matrix keeps later GUI calls unrotated.
            GUI.matrix = old;
        }

        /// The final duel is this close: a watch beside the clock, the
        /// countdown on a leather line under it, and while more than 7 seconds
        /// remain a paper note that everyone is pulled in.
        private static void DrawDuelWarning(float s)
        {
            if (!MatchState.DuelWarning) return;
            // For example, a Clock of 112.3 gives pullIn = 7.7, left = 8 and frac = 0.7.
            float pullIn = 120f - MatchState.Clock;        // time until everyone is pulled in
            int left = Mathf.CeilToInt(pullIn);
            float frac = pullIn - Mathf.Floor(pullIn);     // how far through the current second
            float fs = West.Small;
            // watch face blinking between red and dark each half second
            Color watchCol = Mathf.Repeat(Time.time, 1f) < 0.5f ? West.RedLo : new Color(0.15f, 0.07f, 0.03f);
            // The watch sits just right of the clock board, using the geometry DrawTimer stored
            // this frame. Its fill is (10 - left) / 10, so it reads 0.2 with 8 seconds left and
            // 0.9 with 1 second left.
            West.Watch(new Vector2(_clockRight + 16f * fs, _clockTop + 22f * fs), fs, (10f - left) / 10f, watchCol, 1f);
            // This uses the same half-second phase as the watch blink, so the ribbon turns red
            // together with the dark watch face.
            bool urgent = Mathf.Repeat(Time.time, 1f) < 0.5f;
            // Because pullIn counts down, a frac above 0.85 covers the first 0.15 seconds after
            // each new number appears; that is when the text gets one size bigger.
            float px = fs + (frac > 0.85f ? 1f : 0f);   // punch near each whole-second tick
            // The countdown ribbon sits just under the clock's paper line, and _topStack moves
            // down past it so the toast goes lower still.
            _topStack = LeatherLine("FINAL DUEL IN", _clockBottom + 2f * fs, px, urgent ? West.Red : West.Gold,
                rest: left.ToString(), restCol: West.CreamHi).yMax + 2f * fs;
            // Above 7 seconds left, a paper note explains the pull-in, and the stack grows once
            // more.
            if (left > 7) _topStack = PaperLine("EVERYONE STILL STANDING IS PULLED INTO THE LAST ROOM",
                _topStack, 1f).yMax + 2f * fs;
        }

        private static void DrawBanner(float s, float now)
        {
            if (string.IsNullOrEmpty(_banner)) return;
            float age = now - _bannerAt;
            // Once its life has passed the banner stays stored but is no longer drawn.
            if (age > _bannerLife) return;
            // The banner fades out over its last half second: with 0.3 seconds left, alpha is 0.6.
            float fade = Mathf.Clamp01((_bannerLife - age) * 2f);
            float big = West.Big;
            // During the first 0.12 seconds the banner is one Big size larger as a pop-in.
            float px = big * 2f + (age < 0.12f ? big : 0f);
            var r = LeatherLine(_banner, Mathf.Round(Screen.height * 0.26f), px, _bannerColor, fade);
            // The sub-line hangs 3 Big units under the ribbon and uses the same fade.
            if (!string.IsNullOrEmpty(_bannerSub)) PaperLine(_bannerSub, r.yMax + 3f * big, fade);
        }

        // --- the clock ----------------------------------------------------------

        private static void DrawTimer(float s)
        {
            string sub = MatchState.StageLabel;
            // Default cream colours and a white wash are used. Overtime, the duel and the last
            // seconds of a round swap them for gold or red.
            Color face = West.CreamHi, lip = West.Cream, @base = West.CreamLo, wash = Color.white;
            string clock;
            if (MatchState.Phase == Phase.Round || MatchState.Phase == Phase.Countdown)
            {
                // During the countdown the clock shows a fixed 2:00.
                if (MatchState.Phase == Phase.Countdown) clock = Clock(120f);
                else if (MatchState.Overtime) { clock = "OVERTIME"; face = West.GoldHi; lip = West.Gold; @base = West.GoldLo; sub = "LAST ONE STANDING WINS"; wash = new Color(1f, 0.7f, 0.6f); }
                else if (MatchState.InDuel) { clock = Clock(MatchState.DuelTimeLeft); face = West.RedHi; lip = West.Red; @base = West.RedLo; wash = new Color(1f, 0.62f, 0.55f); sub = "THE FINAL DUEL - NO RESPAWNS"; }
                else { float t = MatchState.TimeLeft; clock = Clock(t); if (t <= 10f && Mathf.Repeat(Time.time, 0.5f) < 0.25f) { face = West.RedHi; lip = West.Red; @base = West.RedLo; } }
            }
            else if (MatchState.Phase == Phase.Boss)
            {
                // The boss stage counts down from 300 seconds of Clock, and int casts floor the
                // minutes and seconds. For example, a Clock of 75.4 leaves 224.6 and shows "BOSS
                // 3:44".
                float t = Mathf.Max(0f, 300f - MatchState.Clock);
                clock = $"BOSS {(int)t / 60}:{(int)t % 60:00}";
                face = West.GoldHi; lip = West.Gold; @base = West.GoldLo;
                sub = "WORK TOGETHER - BOSS POINTS DECIDE THE SPOILS";
            }
            else return;

            float pad = West.Big;                  // ribbon + frame as ONE piece so they never disagree
            float big = pad * 2f;
            // Labels of five characters or fewer are measured at least as wide as "0:00", so a
            // plain countdown's board keeps a constant minimum width. Longer labels such as
            // OVERTIME set their own width.
            float over = Mathf.Max(West.Measure(clock, big), clock.Length <= 5 ? West.Measure("0:00", big) : 0f);
            // The board is the label width plus 20 padding units, centred, with its top 10 units
            // down.
            var r = new Rect(Mathf.Round(Screen.width / 2f - (over + 20f * pad) / 2f), 10f * pad,
                over + 20f * pad, West.LineH(big) + 14f * pad);
            West.Ropes(r, pad);
            West.Board(r, pad, wash);
            West.Text(Screen.width / 2f, r.y + 7f * pad, clock, big, face, lip, @base, TextAnchor.UpperCenter);
            // The sub-line overlaps the board's lower edge by 2 units. Its bottom plus 3 units
            // becomes the point other elements stack under.
            _clockBottom = PaperLine(sub, r.yMax - 2f * pad, 1f).yMax + 3f * pad;
            _clockRight = r.xMax; _clockTop = r.y;
            _topStack = _clockBottom;
        }

        /// A paper line (the scoreboard's skin) - what isn't "the news".
        private static Rect PaperLine(string text, float y, float alpha) =>
            West.PaperLine(Screen.width / 2f, y, text, alpha);
        /// The leather news ribbon, centered; `rest` is always paper.
        private static Rect LeatherLine(string text, float y, float px, Color c, float alpha = 1f,
            string rest = null, Color restCol = default) =>
            West.LeatherLine(Screen.width / 2f, y, text, px, c, alpha, rest, restCol);

        /// <summary>
        /// Seconds round up, so 0.2 seconds still shows 0:01 and negative values show 0:00. For
        /// example, 75.2 becomes 76, which shows "1:16".
        /// </summary>
        private static string Clock(float t) { int s = Mathf.CeilToInt(Mathf.Max(0f, t)); return $"{s / 60}:{s % 60:00}"; }

        // --- the scoreboard + everything beside it ------------------------------

        private static string ScoreName(Fighter f) => f.Name.Length > 11 ? f.Name.Substring(0, 10) + "." : f.Name;

        private static void DrawScores(float s, Rect map)
        {
            float small = West.Small;
            float big = West.Big;
            // Row height is one small line plus 5 small units.
            float rowH = West.LineH(small) + (5f * small);
            var order = new System.Collections.Generic.List<Fighter>(MatchState.Fighters);
            // Most round wins first, with total kills breaking ties. The same ordering is used on
            // the results screen.
            order.Sort(delegate(Fighter a, Fighter b)
            {
                // round wins first, then total kills
                return b.RoundWins == a.RoundWins
                    ? b.TotalKills.CompareTo(a.TotalKills)
                    : b.RoundWins.CompareTo(a.RoundWins);
            });

            // Wide enough for each row's name and points, two spaces apart, and the wins column:
            // the name starts 16 small pixels in, and the points end 22 small pixels plus the
            // wins column short of the right edge.
            float need = 0f;
            foreach (Fighter f in order)
                need = Mathf.Max(need, West.Measure(ScoreName(f), small) + West.Measure(f.RoundScore + " pts", small));
            // The board is at least 100 small units wide, at least as wide as the map, and wide
            // enough for the longest name-plus-points pair and the wins column.
            float w = Mathf.Max(Mathf.Max(100f * small, map.width), need + West.Measure("888", small) + (46f * small));
            // With a visible map, the board's right edge lines up with the map's; otherwise it
            // sits 18 scaled pixels from the screen's right edge.
            float right = map.width > 0 ? map.xMax : Screen.width - (18f * s);
            float top = Mathf.Round(map.height > 0 ? map.yMax + (6f * s) : 18f * s);
            // The height covers the header plus one row per fighter, plus 14 small units of
            // padding.
            var rect = new Rect(Mathf.Round(right - w), top, w,
                14f * small + (rowH * (order.Count + 1)));
            West.Board(rect, big, new Color(0.8f, 0.75f, 0.72f), 0.92f);
            float x0 = rect.x + (8f * small);
            float y = rect.y + (6f * small);
            West.Text(rect.center.x, y, "ROUND WINS", small, West.GoldHi, West.Gold,
                West.GoldLo, TextAnchor.UpperCenter);
            y += rowH + (2f * small);
            foreach (Fighter f in order)
            {
                // An outlined colour swatch marks each fighter's row.
                Gfx.Fill(new Rect(x0 - small, y - small, 7f * small,
                    7f * small + (2f * small)), West.Outline);
                Gfx.Fill(new Rect(x0, y, 5f * small, 7f * small), f.Color);
                string nm = ScoreName(f);
                // Eliminated fighters are greyed, the local human is gold, and everyone else is
                // cream.
                West.Text(x0 + (8f * small), y, nm, small,
                    f.Eliminated ? new Color(0.6f, 0.58f, 0.55f)
                        : f.IsLocalHuman ? West.GoldHi : West.Cream, TextAnchor.UpperLeft);
                // A bounty star sits just left of the wins column.
                if (f.HasBounty)
                    West.Text(rect.xMax - (8f * small) - West.Measure("88", small) -
                        (6f * small), y, "*", small, West.GoldHi, West.Gold,
                        West.GoldLo, TextAnchor.UpperRight);
                West.Text(rect.xMax - (8f * small), y, f.RoundWins.ToString(), small,
                    West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperRight);
                // this round's score, while a regular round runs
                if (MatchState.Phase == Phase.Round && !MatchState.IsBossStage &&
                    f.RoundScore > 0)
                    West.Text(rect.xMax - (8f * small) - West.Measure("888", small) -
                        (14f * small), y, f.RoundScore + " pts", small,
                        new Color(0.95f, 0.8f, 0.35f, 0.85f), TextAnchor.UpperRight);
                y += rowH;
            }
            // These edges tell DrawFeed where to start the kill feed on this frame.
            _scoresBottom = rect.yMax;
            _scoresRight = rect.xMax;
        }

        // --- money + feed ---------------------------------------------------------

        private static void DrawMoney(float s, float now)
        {
            var local = MatchState.Local;
            // Without a local fighter no money readout is drawn.
            if (local == null) return;
            float big = West.Big, small = West.Small;
            // The balance sits at 30 percent of the screen height on the left edge.
            West.Text(20 * s, Screen.height * 0.30f, $"${local.Money}", big + 1f,
                West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperLeft);
            float y = Screen.height * 0.30f + West.LineH(big + 1f) + 4f * small;
            int banked = Wallet.Banked(local);
            // The banked amount is hidden in the shop and when it is zero.
            if (banked > 0 && MatchState.Phase != Phase.Shop)
            {
                West.Text(20 * s, y, $"${banked} banked", small, West.Cream, West.Cream, West.Cream, TextAnchor.UpperLeft);
                y += West.LineH(small) + 2 * small;
            }
            // Popups are listed newest first under the balance. Expired ones are skipped and take
            // no space.
            for (int i = _money.Count - 1; i >= 0; i--)
            {
                float age = now - _money[i].At;
                if (age > 2.5f) continue;
                // A popup is fully opaque until 1.5 seconds old and then fades over its last
                // second.
                West.Text(20 * s, y, StripTags(_money[i].Text), small, _money[i].Color, TextAnchor.UpperLeft, Mathf.Clamp01(2.5f - age));
                y += West.LineH(small) + 3f * small;
            }
        }

        // --- blank charges ---------------------------------------------------
        //
        // The game's own blank row shows the charges you have; every vacant
        // slot gets a dial here, and the one recharging sweeps round as it
        // fills, with the seconds left under it.
        private static void DrawBlankDial(float s)
        {
            var local = MatchState.Local;
            // Dials show only for the local fighter during a round.
            if (local == null || !MatchState.InRound) return;
            int max = BlankDash.MaxCharges(local);
            float charges = local.BlankCharges;
            // The tiny bias keeps float noise such as 2.9999997 from counting as only 2 whole
            // charges.
            int have = Mathf.FloorToInt(charges + 0.001f);
            // With every charge full, or without a readable slot layout, no dial is drawn.
            if (have >= max || !BlankSlot(out var first, out float step)) return;   // full: the game's own full blanks show

            // frac is the progress of the charge currently refilling.
            float frac = Mathf.Clamp01(charges - have);
            // The time left is the remaining fraction times the recharge seconds, divided by game
            // speed floored at 0.3. For example, with frac 0.25, 8 seconds per charge and speed 1,
            // 6 seconds remain; at speed 2, 3 seconds remain.
            float rechargeIn = (1f - frac) * BlankDash.RechargeS(local) / Mathf.Max(0.3f, GameSpeed.Current);
            // One dial per empty slot, from the first empty one up to the maximum.
            for (int k = have; k < max; k++)   // vacant slots, all of them - filled ones show the game's own blanks
            {
                // Slot k is placed k steps to the right of the first slot on the game's blank row.
                var r = new Rect(first.x + step * k, first.y, first.width, first.height);
                // The dial is a square 5 percent larger than the slot's longer side, centred on
                // it.
                float size = Mathf.Max(r.width, r.height) * 1.05f;
                var dial = new Rect(r.center.x - size / 2f, r.center.y - size / 2f, size, size);
                var prev = GUI.color;
                GUI.color = new Color(0.05f, 0.1f, 0.2f, 0.55f);
                GUI.DrawTexture(dial, Fx.PixelArt.Disc());
                // Only the first empty slot fills, with a pie wipe and a bright ring. The rest
                // show a faint ring.
                if (k == have)                 // the one climbing: a wipe on the charging dot
                {
                    GUI.color = new Color(0.45f, 0.85f, 1f, 0.85f);
                    GUI.DrawTexture(dial, Fx.PixelArt.Pie(frac));
                    GUI.color = new Color(1f, 1f, 1f, 0.9f);
                    GUI.DrawTexture(dial, Fx.PixelArt.Ring());
                    GUI.color = prev;
                    // The seconds label is hidden below 0.5 seconds and rounded up, so 0.6 shows
                    // "1S".
                    if (rechargeIn >= 0.5f)
                        West.Text(dial.center.x, dial.yMax + 1f * s, Mathf.CeilToInt(rechargeIn) + "S",
                            Mathf.Max(1f, West.Small - 1f), new Color(0.75f, 0.95f, 1f), TextAnchor.UpperCenter);
                }
                else
                {
                    GUI.color = new Color(1f, 1f, 1f, 0.3f);
                    GUI.DrawTexture(dial, Fx.PixelArt.Ring());
                }
                GUI.color = prev;
            }
        }

        /// The first blank slot on the game's own HUD and the step between
        /// slots. The last good layout, then the panel itself, are the
        /// fallbacks.
        private static bool BlankSlot(out Rect first, out float step)
        {
            // Both outputs are zeroed first so every early return leaves them defined.
            first = default; step = 0f;
            var ui = GameUIRoot.HasInstance ? GameUIRoot.Instance : null;
            // Without a HUD root, or without a first blank controller, there is nothing to align
            // to.
            if (ui == null || ui.blankControllers == null || ui.blankControllers.Count == 0
                || ui.blankControllers[0] == null) return false;
            var ctl = ui.blankControllers[0];
            // Any exception while reading the game's HUD returns false, which hides the dials for
            // that frame.
            try
            {
                var sprites = ctl.extantBlanks;
                // When the blank sprites exist, the first sprite's screen rect is used. The step
                // is measured to the second sprite, or estimated as 1.2 widths when there is only
                // one.
                if (sprites != null && sprites.Count > 0 && sprites[0] != null)
                {
                    first = sprites[0].GetScreenRect();
                    step = sprites.Count > 1 && sprites[1] != null
                        ? sprites[1].GetScreenRect().x - first.x : first.width * 1.2f;
                    _lastBlank = first; _lastStep = step; _haveBlank = true;
                    // Even a rect 1 pixel wide or less replaces the cache, but it returns false as
                    // not laid out yet.
                    return first.width > 1f;
                }
                // With no sprites, for example after every charge is spent, the last cached layout
                // is reused.
                if (_haveBlank) { first = _lastBlank; step = _lastStep; return true; }
                // first thing after joining: the game hasn't laid out yet - borrow
                // size/anchor from its own panel.
                var pan = ctl.Panel;
                if (pan == null) return false;
                var pr = pan.GetScreenRect();
                // The panel fallback is a square slot the panel's height, at least 20 pixels, with
                // a step of 1.2 slots.
                float d = Mathf.Max(20f, pr.height);
                first = new Rect(pr.x, pr.y, d, d);
                step = d * 1.2f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scales the sprite's texture rect so its longer side fills r's width minus pad on each
        /// side, keeps the aspect ratio and centres it. Only r.width is read, and both callers pass
        /// square rects. For example, a 30-pixel rect with pad 0.12 and a 32x16 sprite gives 22.8
        /// by 11.4.
        /// </summary>
        private static Rect Fit(Rect r, Sprite sp, float pad)
        {
            var tr = sp.textureRect;
            float f = r.width * (1f - pad * 2f) / Mathf.Max(tr.width, tr.height);
            float w = tr.width * f, h = tr.height * f;
            return new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h);
        }

        // --- relic HUD: the icon row along the left edge ----------------------
        private static void DrawRelics(float s)
        {
            var local = MatchState.Local;
            // Nothing is drawn for a missing local fighter or an empty relic list.
            if (local == null || local.Relics.Count == 0) return;
            float size = 30f * s, gap = 6f * s, x0 = Screen.width * 0.038f, y = Screen.height * 0.545f,   // left edge, below the money
                  x = x0;
            string hover = null; Rect hoverRect = default;
            // Outside an event the mouse point is (-1, -1), which no icon rect contains.
            var mp = Event.current != null ? Event.current.mousePosition : new Vector2(-1, -1);
            foreach (var id in local.Relics)
            {
                // A relic without a row is still drawn, as a white box with no tooltip.
                var row = Relics.Row(id);
                var col = row != null ? Gfx.Hex(row.ColorHex) : Color.white;
                var r = new Rect(x, y, size, size);
                bool hot = r.Contains(mp);
                // A hovered icon gets a darker fill and a 2-pixel border in the relic colour.
                GUI.Box(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), GUIContent.none,
                    Gfx.Box(Gfx.Rounded(new Color(0f, 0f, 0f, hot ? 0.85f : 0.6f), col, 6, hot ? 2 : 1), 6));
                var ic = Fx.Cosmetics.Icon(row != null ? row.Cosmetic : null);
                // A relic with no icon sprite shows a colour square at 44 percent of the slot.
                if (ic != null) Faces.DrawSprite(Fit(r, ic, 0.12f), ic);   // the weapon, not a box
                else Gfx.Fill(new Rect(r.center.x - size * 0.22f, r.center.y - size * 0.22f, size * 0.44f, size * 0.44f), col);
                // If rects overlapped, the last icon under the mouse would win.
                if (hot) { hover = id; hoverRect = r; }
                x += size + gap;
                // The row wraps once x passes nine steps from the left, so each row holds ten
                // icons.
                if (x > x0 + 9f * (size + gap)) { x = x0; y += size + gap; }
            }
            // The tooltip is drawn after all icons so it paints over the rows below the hovered
            // one.
            if (hover != null) DrawRelicTooltip(hover, new Vector2(hoverRect.x, hoverRect.yMax + 8f * s), s);
        }

        private static void DrawRelicTooltip(string id, Vector2 at, float s)
        {
            var row = Relics.Row(id);
            // An id without a row gets no tooltip.
            if (row == null) return;
            float font = West.Small;
            float w = 170f * font;
            // The wrapped line count sets the sheet height, so long descriptions grow the box
            // downward.
            int lines = West.BodyLines(row.Description, w - 12f * font, font).Count;
            var box = new Rect(at.x, at.y, w, 18f * font + lines * West.BodyLineH(font));
            West.Sheet(box, font);
            var col = Gfx.Hex(row.ColorHex);
            // The name is inked in the relic colour darkened to 55 percent so it reads on paper.
            West.Ink(box.x + 6f * font, box.y + 5f * font, row.Name.ToUpperInvariant(), font,
                     new Color(col.r * 0.55f, col.g * 0.55f, col.b * 0.55f));
            West.BodyWrap(new Rect(box.x + 6f * font, box.y + 15f * font, w - 12f * font, box.height),
                          row.Description, font, new Color(0.23f, 0.11f, 0.05f));
        }

        /// The acquisition moment - a burst in the relic's colour, its icon
        /// swelling in, then the evolution count, name and description.
        private static void DrawRelicBanner(float s, float now)
        {
            if (_relicId == null) return;
            float e = now - _relicAt;
            // The card lasts 3.6 real seconds. _relicId stays set, and the age check hides it
            // afterwards.
            if (e > 3.6f) return;
            var row = Relics.Row(_relicId); if (row == null) return;
            var col = Gfx.Hex(row.ColorHex);
            // The card fades in over 0.2 seconds and out over the last 0.5.
            float fade = Mathf.Clamp01(e / 0.2f) * Mathf.Clamp01((3.6f - e) / 0.5f);
            float cx = Screen.width / 2f, cy = Screen.height * 0.62f;
            var prev = GUI.color; var oldMat = GUI.matrix;
            GUI.color = new Color(col.r, col.g, col.b, 0.55f * fade);
            // The burst breathes by plus or minus 15 percent and turns at 30 degrees per second.
            float burst = 360f * s * (1f + 0.15f * Mathf.Sin(e * 3f));
            GUIUtility.RotateAroundPivot(e * 30f, new Vector2(cx, cy));
            GUI.DrawTexture(new Rect(cx - burst / 2, cy - burst / 2, burst, burst), Fx.PixelArt.Rays());
            GUI.matrix = oldMat;
            GUI.color = new Color(1f, 1f, 1f, fade);
            // The icon starts at 1.6 times its size and settles to full size at 0.25 seconds.
            float pulse = e < 0.25f ? 1.6f - e * 2.4f : 1f;
            float sz = 96f * s * pulse;
            var ic = Fx.Cosmetics.Icon(row.Cosmetic);
            var ir = new Rect(cx - sz / 2, cy - sz / 2, sz, sz);
            // Without an icon sprite, a colour square half the icon size is drawn instead.
            if (ic != null) Faces.DrawSprite(Fit(ir, ic, 0f), ic); else Gfx.Fill(new Rect(cx - sz * 0.25f, cy - sz * 0.25f, sz * 0.5f, sz * 0.5f), col);
            GUI.color = prev;
            // The evolution number is the local fighter's current relic count, or 1 when there is
            // no local fighter.
            int rl = MatchState.Local?.Relics.Count ?? 1;
            float rp = West.Big;
            West.Text(cx, cy + 56f * s, "EVOLUTION " + rl, West.Small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter, fade);
            // The name ribbon sits under the evolution line, and the description wraps under the
            // ribbon in the middle half of the screen.
            var nameR = West.LeatherLine(cx, cy + 56f * s + West.LineH(West.Small) + 4f * rp,
                row.Name, rp * 2f, col, fade);
            West.BodyWrap(new Rect(Screen.width * 0.25f, nameR.yMax + 6f * rp, Screen.width * 0.5f, 80f * s),
                row.Description, West.Small, West.Cream, TextAnchor.UpperCenter, fade, true);
        }

        private static void DrawFeed(float s, float now)
        {
            // The feed starts 6 scaled pixels below the scoreboard drawn this frame.
            float font = West.Small; float y = _scoresBottom + 6f * s;
            // Before any scoreboard has been drawn, the feed uses a fixed 18-pixel right margin.
            float right = _scoresRight > 0 ? _scoresRight : Screen.width - 18f * s;
            // Lines are drawn oldest first, top to bottom. Expired lines take no space, so the
            // live ones close up.
            foreach (var l in _feed)
            {
                float age = now - l.At;
                if (age > 7f) continue;
                // A line is fully opaque until 6 seconds old and then fades over its last second.
                float a = Mathf.Clamp01(7f - age);
                // A new line slides in from up to 30 scaled pixels to the right during its first
                // 0.15 seconds.
                float push = age < 0.15f ? (1f - age / 0.15f) * 30f * s : 0f;
                float w = West.BodyWidth(l.Text, font);
                // Each strip is sized to the line's width, so lines keep their right edges
                // aligned.
                var r = new Rect(Mathf.Round(right - w - 10f * font + push), Mathf.Round(y),
                                 w + 10f * font, West.BodyLineH(font) + 3f * font);
                West.Strip(r, font, 0.82f * a);
                West.Body(r.x + 5f * font, r.y + 2f * font, l.Text, font, West.Cream, TextAnchor.UpperLeft, a, true);
                y += r.height + 2f * font;
            }
        }

        /// Countdown and round-end splashes around the screen center.
        private static void DrawSplash(float s)
        {
            float big = West.Big;
            if (MatchState.Phase == Phase.Countdown)
            {
                // t counts down from 3 across the countdown. For example, a PhaseTimer of 0.4
                // gives t = 2.6 and shows 3.
                float t = 3f - MatchState.PhaseTimer;
                int beat = Mathf.CeilToInt(t);
                var c = new Vector2(Screen.width / 2f, Screen.height * 0.4f);
                if (beat > 0)
                {
                    // e is the time since the current number appeared, times 6, so the star spins
                    // from 25 degrees to rest within the first sixth of a second.
                    float e = Mathf.Clamp01((beat - t) * 6f);
                    West.Star(c, Mathf.Round(big * 1.5f), 1f, (1f - e) * 25f);
                    float fs = big * 2f;
                    West.Text(c.x, c.y - (West.LineH(fs) / 2f), beat.ToString(), fs,
                        new Color(0.45f, 0.25f, 0.08f), new Color(0.27f, 0.13f, 0.05f),
                        new Color(0.18f, 0.08f, 0.03f), TextAnchor.UpperCenter, 1f,
                        new Color(1f, 0.93f, 0.62f));
                }
                else LeatherLine("GO!", c.y - (12f * big), big * 3f, West.Gold);
            }
            else if (MatchState.Phase == Phase.RoundEnd)
            {
                // A winner slot that matches no fighter falls through to "NOBODY WINS THE DUEL".
                Fighter win = MatchState.BySlot(MatchState.LastRoundWinner);
                float y0 = Mathf.Round(Screen.height * 0.33f);
                if (win != null) LeatherLine(win.Name, y0, big * 2f, win.Color,
                    rest: "WINS THE DUEL  +1", restCol: West.Gold);
                else LeatherLine("NOBODY WINS THE DUEL", y0, big * 2f, West.Cream);
                if (MatchState.LastGoldWinners.Count > 0)
                {
                    Fighter g = MatchState.BySlot(MatchState.LastGoldWinners[0]);
                    // A single best-haul winner is named in their colour; several are shown as a
                    // count with TIED in gold.
                    string who = MatchState.LastGoldWinners.Count == 1 && g != null
                        ? g.Name : MatchState.LastGoldWinners.Count + " TIED";
                    LeatherLine(who, y0 + West.LineH(big * 2f) + (big * 10f), big * 1.4f,
                        MatchState.LastGoldWinners.Count == 1 && g != null ? g.Color : West.GoldHi,
                        rest: "BEST HAUL (" + MatchState.LastGoldAmount + " PTS)  +1",
                        restCol: West.Gold);
                }
            }
            else if (MatchState.Phase == Phase.BossEnd)
            {
                float afterCard;
                // The end card's bottom edge decides where the spoils sheet or the loss line goes.
                if (MatchState.BossCleared)
                    afterCard = LeatherLine("BOSS DEFEATED", Mathf.Round(Screen.height * 0.22f),
                        big * 2f, West.Gold).yMax;
                else
                    afterCard = LeatherLine("THE BOSS WINS", Mathf.Round(Screen.height * 0.22f),
                        big * 2f, West.Red).yMax;
                // Spoils show only after a cleared boss; a wipe shows that the match is over
                // instead.
                if (MatchState.BossCleared)
                    DrawSpoils(new Vector2(Screen.width / 2f, afterCard + (4f * big)), s);
                else LeatherLine("THE POSSE FELL", afterCard + (6f * big), big * 1.2f,
                    West.GoldHi, rest: "THE MATCH IS OVER", restCol: West.Gold);
            }
        }

        // --- boss stage -----------------------------------------------------------

        /// Boss point standings down the left side, with the local player's
        /// breakdown on a paper sheet under it.
        private static void DrawBossBoard(float s)
        {
            float small = West.Small, big = West.Big;
            float rowH = West.LineH(small) + 7f * small;
            // BossScore decides both the order of the rows and which fighters appear.
            List<Fighter> order = BossScore.Standings();
            var rect = new Rect(Mathf.Round(16f * s), Mathf.Round(Screen.height * 0.42f), 104f * small,
                14f * small + rowH * (order.Count + 1));
            West.Board(rect, big, new Color(0.8f, 0.75f, 0.72f), 0.92f);
            float x0 = rect.x + 8f * small, y = rect.y + 6f * small;
            West.Text(rect.center.x, y, "BOSS POINTS", small, West.GoldHi, West.Gold, West.GoldLo,
                TextAnchor.UpperCenter);
            y += rowH;
            // Starting at 1 means the bar division never divides by zero, and all-zero scores give
            // empty bars.
            float most = 1f;
            foreach (var f in order) most = Mathf.Max(most, f.BossPts.Total);
            float barW = rect.width - 16f * small;
            for (int i = 0; i < order.Count; i++)
            {
                var f = order[i];
                // Rank plus a name cut to 7 characters and a dot when it is longer than 8.
                string nm = (i + 1) + " " + (f.Name.Length > 8 ? f.Name.Substring(0, 7) + "." : f.Name);
                West.Text(x0, y, nm, small, f.IsLocalHuman ? West.GoldHi : f.Color, TextAnchor.UpperLeft, 1f);
                West.Text(rect.xMax - 8f * small, y, f.BossPts.Total.ToString(), small,
                    West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperRight);
                Gfx.Fill(new Rect(x0 - small, y + 8f * small, barW + 2f * small, 3f * small), West.Outline);
                // Each bar is proportional to the leader's total; 50 against a top of 200 fills a
                // quarter.
                Gfx.Fill(new Rect(x0, y + 9f * small, Mathf.Round(barW * f.BossPts.Total / most), small), f.Color);
                y += rowH;
            }

            var local = MatchState.Local;
            // The personal breakdown sheet needs a local fighter; without one only the standings
            // show.
            if (local == null) return;
            var pts = local.BossPts;
            var sheet = new Rect(rect.x + 4f * small, rect.yMax + 4f * small, rect.width - 8f * small, 0f);
            string[] lines =
            {
                "damage share  " + Mathf.RoundToInt(pts.DamagePts),
                "bullets landed  " + Mathf.RoundToInt(pts.HitPts),
                "dodges & blocks  " + Mathf.RoundToInt(pts.DodgePts + pts.BlockPts),
                "burn/chill/shock  " + Mathf.RoundToInt(pts.StatusPts),
                "staying alive  " + Mathf.RoundToInt(pts.AlivePts),
                pts.Penalty > 0f ? "<color=#a8221a>deaths  -" + Mathf.RoundToInt(pts.Penalty) + "</color>" : null,
            };
            int shown = 0;
            foreach (var l in lines) if (l != null) shown++;
            // The sheet text is one size smaller than the board, unless that would leave a size of
            // 1 or less.
            float font = small - 1f > 1f ? small - 1f : small;
            float lineH = West.BodyLineH(font);
            // The sheet height fits exactly the shown lines plus 8 small units.
            sheet.height = shown * lineH + 8f * small;
            West.Sheet(sheet, small, 0.95f);
            float ly = sheet.y + 4f * small;
            foreach (var l in lines)
            {
                if (l == null) continue;
                West.Body(sheet.x + 4f * small, ly, l, font, new Color(0.23f, 0.11f, 0.05f), TextAnchor.UpperLeft, 1f, false);
                ly += lineH;
            }
        }

        /// The spoils sheet after a cleared boss: place, name, points and
        /// what each place earned.
        private static void DrawSpoils(Vector2 top, float s)
        {
            float small = West.Small;
            // The spoils use the same standings order as the boss board, so rank i here is the
            // same fighter as row i there.
            List<Fighter> order = BossScore.Standings();
            float rowH = West.LineH(small) + 8f * small;
            float w = 300f * small;
            // The sheet is centred on top.x, with the header plus one row per fighter.
            var rect = new Rect(Mathf.Round(top.x - w / 2f), Mathf.Round(top.y), w, 16f * small + rowH * (order.Count + 1));
            West.Sheet(rect, small);
            var ink = new Color(0.23f, 0.11f, 0.05f);
            West.Ink(rect.center.x, rect.y + 6f * small, "THE SPOILS", small + 1f, ink, TextAnchor.UpperCenter);
            float y = rect.y + 8f * small + rowH;
            string[] places = { "1ST", "2ND", "3RD" };
            for (int i = 0; i < order.Count; i++)
            {
                var f = order[i];
                // The first three places use fixed labels; later ones are the number plus TH.
                string place = i < 3 ? places[i] : (i + 1) + "TH";
                West.Ink(rect.x + 8f * small, y, place, small, ink, TextAnchor.UpperLeft);
                West.Ink(rect.x + 34f * small, y, f.Name.ToUpperInvariant(), small,
                    new Color(f.Color.r * 0.6f, f.Color.g * 0.6f, f.Color.b * 0.6f), TextAnchor.UpperLeft);
                West.Ink(rect.x + 120f * small, y, f.BossPts.Total + " PTS", small, ink, TextAnchor.UpperLeft);
                // The first place always adds "+1 ROUND WIN", and a lucky result adds "LUCKY!".
                string spoil = BossScore.SpoilText(f) + (f.BossPts.Lucky ? "  LUCKY!" : "") + (i == 0 ? "  +1 ROUND WIN" : "");
                // The spoil text shrinks to fit between 160 small units from the left and the
                // right margin.
                float fs = West.Fit(spoil, rect.xMax - 8f * small - (rect.x + 160f * small), small, 1f);
                // A shrunk font is centred vertically within the normal row line. First place is
                // inked in red.
                West.Ink(rect.xMax - 8f * small, y + (West.LineH(small) - West.LineH(fs)) / 2f, spoil, fs,
                    i == 0 ? new Color(0.62f, 0.12f, 0.06f) : ink, TextAnchor.UpperRight);
                Gfx.Fill(new Rect(rect.x + 6f * small, y + West.LineH(small) + 3f * small, rect.width - 12f * small, small),
                    new Color(0.55f, 0.4f, 0.22f, 0.4f));
                y += rowH;
            }
        }

        // --- results + menu -------------------------------------------------------

        private static void DrawMatchEnd(float s)
        {
            // While the victory cinematic runs, it replaces the whole results screen.
            if (Victory.On && !Victory.CinematicDone) { Victory.DrawCinematic(s); return; }
            Gfx.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.05f, 0.03f, 0.02f, 0.78f));
            float big = West.Big, small = West.Small;
            // A wipe means there is no match winner and the boss wiped the posse.
            bool wiped = MatchState.MatchWinner < 0 && MatchDirector.BossWiped;
            var winner = MatchState.BySlot(MatchState.MatchWinner);
            // With awards to show, the header starts higher, at 7 percent instead of 13, to leave
            // room for the cards.
            float y0 = Screen.height * (Awards.Current.Count > 0 ? 0.07f : 0.13f);
            Rect head = wiped ? LeatherLine("THE BOSS WINS", y0, big * 3f, West.Red, rest: "EVERYONE LOSES", restCol: West.Gold)
                : winner != null ? LeatherLine(winner.Name, y0, big * 3f, winner.Color, rest: "WINS THE MATCH", restCol: West.Gold)
                : LeatherLine("MATCH OVER", y0, big * 3f, West.Gold);
            string sub = wiped ? "The boss wiped the whole posse. Band together and try again."
                : MatchState.Settings.Mode == MatchMode.Endless ? $"Survived {MatchState.Loop} endless loop(s)."
                : "All chambers cleared.";
            West.Body(Screen.width / 2f, head.yMax + 6f * big, sub, small, West.Cream, TextAnchor.UpperCenter, 1f, true);
            float y = head.yMax + 6f * big + West.LineH(small) + 10f * big;
            // DrawAwards returns the y under the cards, so the board follows them. Without awards
            // the board sits a fixed gap under the header.
            if (Awards.Current.Count > 0) y = DrawAwards(y, s) + 8f * big;
            else y = head.yMax + 22f * big;

            var order = new List<Fighter>(MatchState.Fighters);
            // This is the same ranking as the in-fight scoreboard: wins, then kills.
            order.Sort((a, b) => b.RoundWins == a.RoundWins ? b.TotalKills.CompareTo(a.TotalKills) : b.RoundWins.CompareTo(a.RoundWins));
            float rowH = West.LineH(small) + 8f * small;
            float w = 220f * small;
            var board = new Rect(Mathf.Round(Screen.width / 2f - w / 2f), Mathf.Round(y), w, 16f * small + rowH * (order.Count + 1));
            West.Board(board, big, new Color(0.8f, 0.75f, 0.72f), 0.95f);
            float ry = board.y + 7f * small;
            West.Text(board.x + 10f * small, ry, "GUNSLINGER", small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperLeft);
            West.Text(board.x + 120f * small, ry, "WINS", small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperLeft);
            West.Text(board.x + 150f * small, ry, "KILLS", small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperLeft);
            West.Text(board.xMax - 10f * small, ry, "MONEY", small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperRight);
            ry += rowH;
            foreach (var f in order)
            {
                West.Text(board.x + 10f * small, ry, f.Name, small, f.Color, TextAnchor.UpperLeft, 1f);
                West.Text(board.x + 120f * small, ry, f.RoundWins.ToString(), small, West.Cream, TextAnchor.UpperLeft, 1f);
                West.Text(board.x + 150f * small, ry, f.TotalKills.ToString(), small, West.Cream, TextAnchor.UpperLeft, 1f);
                West.Text(board.xMax - 10f * small, ry, "$" + f.Money, small, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperRight);
                ry += rowH;
            }

            // The buttons sit under the board, but never closer than 64 scaled pixels to the
            // bottom of the screen.
            float by = Mathf.Min(board.yMax + 16f * s, Screen.height - 64f * s);
            // In victory mode a vote replaces the buttons.
            if (Victory.On) { Victory.DrawVote(Mathf.Min(by, Screen.height - 110f * s), s); return; }
            var lobbyCol = new Color(0.85f, 0.8f, 0.75f);
            // Only the authority can start a rematch; others get the lobby button and a note.
            if (NetSession.IsAuthority)
            {
                if (West.Button(new Rect(Screen.width / 2f - 230f * s, by, 220f * s, 56f * s), wiped ? "TRY AGAIN" : "PLAY AGAIN",
                        big, West.Gold, true, true))
                    MatchDirector.Instance.Rematch("from the results screen");
                if (West.Button(new Rect(Screen.width / 2f + 10f * s, by, 220f * s, 56f * s), "BACK TO LOBBY",
                        big, lobbyCol, true, false))
                    MatchDirector.Instance.BackToLobby("match over");
            }
            else
            {
                if (West.Button(new Rect(Screen.width / 2f - 110f * s, by, 220f * s, 56f * s), "BACK TO LOBBY",
                        big, lobbyCol, true, false))
                    MatchDirector.Instance.BackToLobby("match over");
                West.Body(Screen.width / 2f, by + 60f * s, "the host can start a rematch", small, West.Cream,
                    TextAnchor.UpperCenter, 0.8f, true);
            }
        }

        /// The award cards, dealt out one at a time with a pop; returns the
        /// y below them.
        private static float DrawAwards(float y, float s)
        {
            float small = West.Small;
            List<Awards.Award> list = Awards.Current;
            // Only called when the list is non-empty, so n is at least 1 in the width divisions.
            int n = list.Count;
            float gap = 8f * small;
            // Cards are at most 150 small units wide, narrower when n cards plus gaps would exceed
            // 94 percent of the screen width.
            float w = Mathf.Min(150f * small, (Screen.width * 0.94f - gap * (n - 1)) / n);
            float titlePx = small + 1f;
            float h = 10f * small + West.LineH(titlePx) + 2f * (West.LineH(small) + 4f * small) + 6f * small;
            float x0 = Screen.width / 2f - (w * n + gap * (n - 1)) / 2f;
            // t is the time since the results delay ended, and it drives the dealing schedule.
            float t = MatchState.PhaseTimer - Victory.ResultsDelay;
            int shown = 0;
            var ink = new Color(0.23f, 0.11f, 0.05f);
            for (int i = 0; i < n; i++)
            {
                // Card i is due at 1.2 + 1.1 times i seconds, and the loop stops at the first card
                // not yet due. For example, at t = 3.0 cards 0 and 1 show, and card 2 waits until
                // 3.4.
                float at = 1.2f + i * 1.1f;
                if (t < at) break;
                shown++;
                // Each card takes 0.25 seconds to land. Its scale bulges to 1.12 halfway through
                // and returns to 1.
                float e = Mathf.Clamp01((t - at) / 0.25f);
                float pop = 1f + 0.12f * Mathf.Sin(e * Mathf.PI);
                var award = list[i];
                var f = MatchState.BySlot(award.Slot);
                // The card also slides down 10 small units into place as it lands.
                var r = new Rect(Mathf.Round(x0 + i * (w + gap)), Mathf.Round(y - (1f - e) * 10f * small), w, h);
                var card = new Rect(r.center.x - r.width * pop / 2f, r.center.y - r.height * pop / 2f, r.width * pop, r.height * pop);
                West.Sheet(card, small);
                float cy = card.y + 6f * small;
                West.Ink(card.center.x, cy, award.Title, West.Fit(award.Title, card.width - 10f * small, titlePx, 1f),
                    new Color(0.62f, 0.12f, 0.06f), TextAnchor.UpperCenter);
                cy += West.LineH(titlePx) + 4f * small;
                // A fighter no longer in the match is named through Awards.NameOf and inked plain.
                string who = f != null ? f.Name.ToUpperInvariant() : Awards.NameOf(award.Slot).ToUpperInvariant();
                Color whoCol = f != null ? new Color(f.Color.r * 0.6f, f.Color.g * 0.6f, f.Color.b * 0.6f) : ink;
                West.Ink(card.center.x, cy, who, West.Fit(who, card.width - 10f * small, small, 1f), whoCol, TextAnchor.UpperCenter);
                cy += West.LineH(small) + 4f * small;
                West.Ink(card.center.x, cy, award.Line, West.Fit(award.Line, card.width - 10f * small, small, 1f), ink,
                    TextAnchor.UpperCenter);
            }
            // one click per card as it lands, counted on the repaint pass only
            if (Event.current != null && Event.current.type == EventType.Repaint)
            {
                // Early in the schedule the counter resets, so a new results screen clicks from
                // the first card again.
                if (t < 0.5f) _awardsShown = 0;
                // Jumping ahead several cards at once still plays only one click.
                if (shown > _awardsShown) { _awardsShown = shown; Sfx.SlotStop(); }
            }
            return y + h;
        }

        private static void DrawMenu(float s)
        {
            float big = West.Big, small = West.Small;
            // The menu is a fixed 420 by 250 scaled card centred on the screen.
            var r = new Rect(Mathf.Round(Screen.width / 2f - 210f * s), Mathf.Round(Screen.height / 2f - 130f * s), 420f * s, 250f * s);
            West.Board(r, big, new Color(0.8f, 0.75f, 0.72f), 0.97f);
            West.Text(r.center.x, r.y + 14f * s, "MENU", small + 1f, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter);
            West.Body(r.center.x, r.y + 14f * s + West.LineH(small + 1f) + 6f * small, "the game keeps running online",
                small, West.Cream, TextAnchor.UpperCenter, 1f, true);
            // Resume only closes the card and plays the back sound.
            if (West.Button(new Rect(r.x + 60f * s, r.y + 88f * s, r.width - 120f * s, 56f * s), "RESUME", big,
                    new Color(0.85f, 0.8f, 0.75f), true, false))
            {
                _menu = false;
                Sfx.UiBack();
            }
            // Leaving closes the menu, leaves the network session, then returns to the lobby, in
            // that order.
            if (West.Button(new Rect(r.x + 60f * s, r.y + 160f * s, r.width - 120f * s, 56f * s), "LEAVE MATCH", big,
                    new Color(1f, 0.55f, 0.5f), true, false))
            {
                _menu = false;
                NetSession.Instance.Leave();
                MatchDirector.Instance.BackToLobby("left the match from the menu");
            }
        }
    }
}
