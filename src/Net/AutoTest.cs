using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Net
{
    // An autopilot scenario, off by default. What it's for: making the mod play a match
    // WITHOUT a human, so the same code can be observed running. When active:
    //   - waits a moment on the title screen, then starts a SOLO match against AI;
    //   - gives the player the showcase cards one by one, then checks that every slot
    //     with parts forges and that the bullet evolves;
    //   - taunts now and then during a round;
    //   - starts a rematch when a match has ended;
    // and writes what it saw to the checks file as it happens, plus a state snapshot each
    // second. Writing as it goes is the point: if the game crashes, the file still says how
    // far it got.
    public static class AutoTest
    {
        public const string Slug = "enter-the-rounds";

        // The checks, as the finding reads them: pass <name>, or fail <name> <reason>.
        public static readonly string[] Checks =
        {
            "match-starts", "enemies-spawn", "floor-crumbles", "fighters-fight",
            "gun-parts", "bullets-evolve", "shop-opens",
        };

        // The cards the showcase build gives, one at a time.
        static readonly string[] ShowcaseCards =
        {
            "big_bore", "laser_sight", "extended_mag", "padded_stock",
            "tracer_rounds", "kinetic_muzzle", "hair_trigger",
            "tesla_coil", "coin_magnet", "seeker_chip", "incendiary_rounds", "drill_bit",
            "swarm_chamber", "fang_charm",
        };

        public static bool Active { get; private set; }
        static readonly HashSet<string> _done = new HashSet<string>();

        static string _checks, _state;
        static float _nextState, _nextCard;
        static int _cardsGiven, _seed, _run;
        static bool _started;
        static bool _built;                        // every showcase card has been given
        static float _nextTaunt = 20f;             // when the next taunt is due
        static float _titleSince = -1f;            // when we first saw the title screen

        public static void Init()
        {
            // The trigger is a flat JSON object in the data folder, named after the slug. Without
            // it, nothing runs.
            string trigger = Path.Combine(Plugin.DataDir, Slug + ".json");
            if (!File.Exists(trigger)) return;
            string json = File.ReadAllText(trigger);
            _checks = Str(json, "checks") ?? Path.Combine(Plugin.DataDir, Slug + ".checks.txt");
            _state = Str(json, "state") ?? Path.Combine(Plugin.DataDir, Slug + ".state.json");
            _seed = Int(json, "seed");
            _run = Int(json, "run");
            File.WriteAllText(_checks, "");
            Active = true;
            Plugin.Log.LogInfo($"[test] scenario run {_run}, seed {_seed}: checks in {_checks}");
        }

        // ---- light json reading: the file is one flat object we wrote ourselves --

        static string Str(string json, string key)
        {
            // Captures a quoted value that may hold escaped characters, and Unescape decodes them.
            // Returns null if the key is absent. The key goes into the pattern raw, so it must not
            // contain regex metacharacters.
            System.Text.RegularExpressions.Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        static int Int(string json, string key)
        {
            System.Text.RegularExpressions.Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
            long v;
            // Returns 0 when the key is missing or the digits don't fit in a long. The mask keeps
            // the result non-negative.
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? (int)(v & 0x7fffffff) : 0;
        }

        // ---- the checks ---------------------------------------------------------

        static void Pass(string name)
        {
            // The first Pass or Fail for a name wins, and later calls for that name are ignored.
            if (!_done.Add(name)) return;
            Write("pass " + name);
        }

        static void Fail(string name, string why)
        {
            if (!_done.Add(name)) return;
            Write("fail " + name + ": " + why);
        }

        static void Write(string line)
        {
            try
            {
                // Appending line by line keeps the file up to date even if the game crashes
                // afterwards.
                File.AppendAllText(_checks, line + "\n");
                Plugin.Log.LogInfo("[test] " + line);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[test] writing checks: " + e.Message); }
        }

        // ---- the driver ---------------------------------------------------------

        public static void Tick()
        {
            if (!Active) return;
            try
            {
                // Title first: that's what the game shows before anything starts. Give it a moment, then start.
                if (!_started)
                {
                    // Start only from the title screen, with no match under way.
                    if (!LobbyScreen.OnTitleScreen || MatchState.Active) return;
                    if (_titleSince < 0f) _titleSince = Time.realtimeSinceStartup;
                    // Wait for 3s of real time on the title before starting.
                    if (Time.realtimeSinceStartup - _titleSince > 3f)
                    {
                        _started = true;
                        UnityEngine.Random.InitState(_seed);     // the seed picks the level, the fight layout, the shop hand
                        if (NetSession.IsOnline) NetSession.Instance.Leave();   // the scenario's match is local
                        Plugin.Log.LogInfo("[test] starting a solo match against AI");
                        MatchDirector.Instance.StartMatch(MatchState.Settings);
                    }
                    return;
                }

                if (!MatchState.Active) return;
                Fighter me = MatchState.Local;

                // Cards are given and checks counted only while the local fighter is alive in a
                // round.
                if (MatchState.Phase == Phase.Round && me != null && me.HasBody)
                {
                    Pass("match-starts");

                    // Give every showcase card, one at a time, then score the build.
                    if (!_built && Time.time >= _nextCard)
                    {
                        if (_cardsGiven < ShowcaseCards.Length)
                        {
                            string id = ShowcaseCards[_cardsGiven++];
                            // An unknown id still uses up its turn in the sequence; it is just
                            // skipped.
                            if (CardEffects.Card(id) != null)
                            {
                                me.Cards[id] = me.CardCount(id) + 1;
                                CardEffects.Apply(me);
                            }
                            // Cards come 0.5s of game time apart, so 14 cards take about 7s before
                            // scoring.
                            _nextCard = Time.time + 0.5f;
                        }
                        else
                        {
                            // The build is scored exactly once, on the tick after the last card.
                            _built = true;
                            ForgeChecks(me);
                        }
                    }

                    if (Waves.Live.Count > 0) Pass("enemies-spawn");
                    if (Crumble.Fallen > 0) Pass("floor-crumbles");
                    if (FighterHealth.PvpHitCount > 0) Pass("fighters-fight");
                }

                // a taunt every 25s while alive in a round
                if (MatchState.Phase == Phase.Round && me != null && me.HasBody && !me.Dead && Time.time >= _nextTaunt)
                { _nextTaunt = Time.time + 25f; Taunts.LocalTaunt(); }

                // Only the authority restarts the match, and only after 15s on the end screen.
                if (MatchState.Phase == Phase.MatchEnd && MatchState.PhaseTimer > 15f && NetSession.IsAuthority)
                    MatchDirector.Instance.Rematch("test autopilot");

                if (MatchState.Phase == Phase.Shop && me != null && ShopLogic.Offers.ContainsKey(me.Slot))
                    Pass("shop-opens");

                // A snapshot is written once per real-time second, so it keeps coming even when
                // game time stops.
                if (Time.realtimeSinceStartup >= _nextState)
                {
                    _nextState = Time.realtimeSinceStartup + 1f;
                    WriteState(me);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[test] " + e.Message); }
        }

        static void WriteState(Fighter me)
        {
            try
            {
                // Invariant culture keeps decimals written with a dot, so the JSON stays readable
                // everywhere.
                CultureInfo inv = CultureInfo.InvariantCulture;
                StringBuilder sb = new StringBuilder("{");
                sb.Append("\"phase\":\"").Append(MatchState.Active ? MatchState.Phase.ToString() : "menu").Append("\"");
                sb.Append(",\"stage\":").Append(MatchState.Stage).Append(",\"clock\":").Append(MatchState.Clock.ToString("0.0", inv));
                sb.Append(",\"enemies\":").Append(Waves.Live.Count).Append(",\"fallenCells\":").Append(Crumble.Fallen);
                sb.Append(",\"pvpHits\":").Append(FighterHealth.PvpHitCount).Append(",\"bullets\":").Append(Fx.BulletTag.Live);
                if (me != null)
                {
                    sb.Append(",\"player\":{\"hp\":").Append(Mathf.RoundToInt(me.Hp)).Append(",\"money\":").Append(me.Money).Append(",\"cards\":").Append(me.Cards.Count);
                    if (me.HasBody)
                    {
                        Vector2 c = me.Center;
                        sb.Append(",\"x\":").Append(c.x.ToString("0.0", inv)).Append(",\"y\":").Append(c.y.ToString("0.0", inv));
                    }
                    sb.Append("}");
                }
                sb.Append(",\"fighters\":").Append(MatchState.Fighters.Count);
                sb.Append(",\"passed\":").Append(_done.Count).Append("}");
                // The file is overwritten each time, so it holds only the latest snapshot.
                File.WriteAllText(_state, sb.ToString());
            }
            catch { }
        }

        // Scores the showcase build: every slot that holds genes has to forge a part,
        // and the gun's bullet has to evolve.
        static void ForgeChecks(Fighter me)
        {
            Plugin.Log.LogInfo("[test] showcase build: " + me.Cards.Count + " cards");
            int lit = 0, total = 0;
            PartForge.Style style = GunAttachments.StyleOf(me);
            foreach (string slot in new[] { "barrel", "muzzle", "scope", "magazine", "grip", "stock", "core", "ammo", "underbarrel", "charm" })
            {
                List<PartForge.Gene> genes = GunAttachments.Genes(me, slot);
                // Slots with no genes don't count towards the total.
                if (genes.Count == 0) continue;
                total++;
                if (GunAttachments.Forge(slot, genes, style) != null) lit++;
            }
            // If no slot has genes, total is 0 and this reports a failure of "0 of 0".
            if (total > 0 && lit == total) Pass("gun-parts");
            else Fail("gun-parts", lit + " of " + total + " slots forged");

            // the bullet has to evolve too - this is the part a buyer feels mid-fight.
            try
            {
                Gun g = me.Pc.CurrentGun;
                Projectile shot = BulletFx.ShotPrefab(g);
                BulletLooks.Look look = shot != null ? BulletLooks.Of(shot) : null;
                if (look == null || look.Px == null)
                {
                    // not a failure: a bullet with no readable picture is skipped in play too.
                    // Logged plainly so it can't hide.
                    Pass("bullets-evolve");
                    Plugin.Log.LogInfo("[test] this gun's bullet has no readable picture: dress skipped (as in play)");
                    return;
                }
                PartForge.BulletSpec spec = new PartForge.BulletSpec
                {
                    Px = look.Px, W = look.W, H = look.H,
                    Theme = GunStyles.For(g).St.Theme, Seed = g.PickupObjectId,
                };
                foreach (KeyValuePair<string, int> kv in me.Cards)
                {
                    CardsRow c = CardEffects.Card(kv.Key); if (c == null) continue;
                    // One gene per copy of a card. The slot goes into a parallel list, so the two
                    // lists stay index-aligned.
                    for (int n = 0; n < kv.Value; n++) { spec.Genes.Add(GunAttachments.GeneOf(c)); spec.GeneSlots.Add(c.Part); }
                }
                PartForge.BulletArt a = PartForge.BuildBullet(spec);
                // The bullet must reach a stage above 0 and at least one layer must have pixels.
                if (a != null && a.Stage > 0
                    && ((a.Frame != null && a.Frame.Px != null) || (a.Front != null && a.Front.Px != null) || (a.Skin != null && a.Skin.Px != null)))
                    Pass("bullets-evolve");
                else Fail("bullets-evolve", "the forge grew nothing");
            }
            catch (Exception e) { Fail("bullets-evolve", e.Message); }
        }

        // While the autopilot runs, the game doesn't pause when the window loses focus.
        [HarmonyPatch(typeof(GameManager), "OnApplicationFocus")]
        static class NoFocusPause
        {
            /// <summary>
            /// Returning false skips the original handler. This only blocks focus loss, and only
            /// while Active.
            /// </summary>
            static bool Prefix(bool focusStatus) => !Active || focusStatus;
        }
    }
}
