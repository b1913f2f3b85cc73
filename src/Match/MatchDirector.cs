/*
 * Runs a multiplayer match on top of Gungeon as a phase machine. The phases are Loading,
 * Countdown, Round or Boss, RoundEnd, Shop, BossEnd and MatchEnd, stored in MatchState and
 * advanced from Update. The authority peer makes every decision in its Host* methods. Each of
 * those sends a Sync message and then calls the matching BeginStage, BeginCountdown or Apply*
 * method locally, so the host changes state through the same code it broadcasts. Stage loading
 * goes from BeginStage to the LoadWhenReady coroutine, then to Gungeon's level load, then to
 * OnLevelLoaded, which reports readiness. The _awaitingLevel flag ties these steps together, and
 * Update's Loading case times them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;

namespace GungeonRounds.Match
{
    /// <summary>
    /// Match state machine.
    /// </summary>
    public sealed class MatchDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake to the most recently woken director; other code reaches the director
        /// through this field.
        /// </summary>
        public static MatchDirector Instance;

        /// <summary>
        /// True from BeginStage until OnLevelLoaded, SoftReset or BackToLobby. While it is set,
        /// OnLevelLoaded accepts one level load, and the 60 s Loading timeout is active.
        /// </summary>
        private bool _awaitingLevel;
        /// <summary>
        /// Tracks whether the quake loop sound is playing, so that Update starts it only once per
        /// duel and StopQuake only stops a loop that was started.
        /// </summary>
        private bool _quakeOn;
        /// <summary>
        /// The GameManager whose level-loaded event already carries OnLevelLoaded. It is compared
        /// by reference so that each GameManager instance gets exactly one subscription.
        /// </summary>
        private GameManager _subscribedTo;
        /// <summary>
        /// Accumulates frame time on the authority during Round and Boss. Once it passes 2 s, the
        /// clock is broadcast and the timer restarts from zero.
        /// </summary>
        private float _syncTimer;
        private float _lastTick;
        /// <summary>
        /// Real seconds the countdown has spent held behind Gungeon's boss intro. It is capped at
        /// 25 s, and it is reset by BeginCountdown and at the very start of each countdown.
        /// </summary>
        private float _introWait;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Update calls this every frame, and BeginStage calls it too. The handler is therefore
        /// attached even if GameManager did not exist yet when this component woke, and it is
        /// attached again if GameManager is replaced.
        /// </summary>
        private void Subscribe()
        {
            // Returns early when there is no GameManager, or when this exact instance is already
            // subscribed. Repeated calls add no duplicate handlers to the same instance.
            if (!GameManager.HasInstance || _subscribedTo == GameManager.Instance) return;
            GameManager.Instance.OnNewLevelFullyLoaded += OnLevelLoaded;
            _subscribedTo = GameManager.Instance;
        }

        /// <summary>Host only. Builds up the match from the lobby's settings and starts the first stage.</summary>
        public void StartMatch(MatchSettings settings)
        {
            // Every peer's state is rebuilt from scratch before any fighter is added. The pool,
            // match state, synergies, ascensions and cached gun builds are reset first, so nothing
            // from a previous match leaks into the roster or the first stage.
            GunPool.Build();
            MatchState.Reset();
            MatchState.Settings = settings;
            MatchState.Active = true;
            Synergies.Reset();
            Ascensions.Reset();
            GunBuild.InvalidateAll();

            // Humans take slots in roster order, starting at 0. Slots are capped at 8, which keeps
            // every slot inside the bit masks built with 1 << Slot later on.
            var roster = NetSession.Instance.Roster();
            int slot = 0;
            foreach (var h in roster)
            {
                if (slot >= 8) break;
                FighterManager.Add(slot++, h.Name,
                    h.IsLocal ? FighterKind.Local : FighterKind.Remote, h.Peer, h.Face, h.Look, h.Color);
            }
            // Bots fill at most the slots the humans left free. If that still leaves fewer than
            // two fighters, bots are added to reach two. For example, one human with Bots = 0 gets
            // one bot, and an empty roster gets two bots.
            int bots = Mathf.Clamp(settings.Bots, 0, 8 - slot);
            if (slot + bots < 2) bots = 2 - slot; // never start a match with one person in it
            // Arguments are evaluated left to right. The slot and the bot name therefore use the
            // current slot value, and the last argument adds that same value to a random 0 to 999
            // before slot++ advances it for the next bot.
            for (int i = 0; i < bots; i++)
                FighterManager.Add(slot, FighterManager.BotNames[slot % FighterManager.BotNames.Length], FighterKind.Bot,
                    0, UnityEngine.Random.Range(0, 1000) + slot++);
            FighterManager.AssignColors();

            // Every fighter starts the economy at zero money and bank, with two keys, no relics
            // and no pending picks. Victory.ApplyCarry runs after this reset, so whatever it
            // applies is not overwritten by it.
            foreach (var f in MatchState.Fighters) { f.Money = 0; f.Bank = 0; f.Keys = 2; f.Relics.Clear(); f.FreeCards = 0; f.TabCard = null; f.TabGun = -1; f.RelicChoice = null; f.BossPts.Clear(); f.SpoilGun = -1; }
            Victory.ApplyCarry();
            Sync.SendRoster();
            Plugin.Log.LogInfo($"[match] start: {MatchState.Fighters.Count} fighters, mode {settings.Mode}, bots {bots} ({settings.BotDifficulty})");
            // The roster message is sent before the first stage is started, so peers receive the
            // fighter list ahead of the StartStage message.
            HostStartStage();
        }

        // -- host sequencing ------------------------------------------------

        private void HostStartStage()
        {
            // Called by StartMatch and by HostNextStage. UnityEngine.Random.Range excludes its int
            // maximum, so the seed lies in 1 to int.MaxValue - 1 and is never zero. The host sends
            // the stage parameters and then builds the same stage locally with identical
            // arguments, so both ends load from the same seed, chamber id and room count.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            int rooms = ArenaBuilder.RoomsFor(MatchState.Fighters.Count);
            bool boss = MatchState.IsBossStage;
            // The chamber id packs the chosen look together with the current chamber index.
            // BeginStage unpacks it on each end.
            string chId = Themes.Pack(Themes.Next(boss), MatchState.ChamberIndex);
            Sync.SendStartStage(MatchState.Stage, chId, seed, boss, rooms);
            BeginStage(MatchState.Stage, chId, seed, boss, rooms);
        }

        /// <summary>
        /// Sent once the Loading case sees every remote fighter ready, or after 45 s.
        /// BeginCountdown moves the phase out of Loading, so this runs once per stage.
        /// </summary>
        private void HostGo()
        {
            Sync.SendRoundGo(MatchState.Stage);
            BeginCountdown();
        }

        /// <summary>
        /// The round winner and a bit mask of best-haul fighters are computed once on the host,
        /// sent to peers, and applied locally with the same values.
        /// </summary>
        private void HostEndRound()
        {
            int winner = PickRoundWinner();
            // The best haul of the round earns a point as well.
            int best = 0, mask = 0;
            // Scores at zero never count. For example, round scores of 30, 50 and 50 in slots 0, 1
            // and 2 give best = 50 and mask = 0b110 = 6. If everyone scored 0, the mask stays 0
            // and nobody earns the extra point.
            foreach (var f in MatchState.Fighters) best = Mathf.Max(best, f.RoundScore);
            if (best > 0) foreach (var f in MatchState.Fighters) if (f.RoundScore == best) mask |= 1 << f.Slot;
            Sync.SendRoundEnd(winner, mask);
            ApplyRoundEnd(winner, mask);
        }

        /// <summary>
        /// The host sends the open-shop message tagged with the stage, then opens the shop locally
        /// through the same ApplyShopOpen.
        /// </summary>
        private void HostOpenShop()
        {
            Sync.SendShopOpen(MatchState.Stage);
            ApplyShopOpen();
        }

        /// <summary>
        /// Runs when the Shop phase empties out. It settles every fighter's pending boss pick and
        /// bank first, then advances to the next stage, or ends the match when the chamber list is
        /// exhausted outside Endless mode.
        /// </summary>
        private void HostNextStage()
        {
            // Anyone who went to sleep in the shop gets the safe pick, and whatever
            // is in their wallet above their bank goal goes in automatically.
            foreach (var f in MatchState.Fighters) BossScore.AutoPick(f);
            foreach (var f in MatchState.Fighters) Wallet.AutoBank(f);
            // Free cards do not carry into the next stage.
            foreach (var f in MatchState.Fighters) f.FreeCards = 0;
            // Read before Stage++ because IsBossStage is derived from the match state, and the
            // increment could change its value.
            bool wasBoss = MatchState.IsBossStage;
            MatchState.Stage++;
            if (wasBoss)
            {
                MatchState.ChamberIndex++;
                // After the last chamber's boss, a non-Endless match ends here without starting a
                // stage. Endless mode wraps to chamber 0 and counts another loop.
                if (MatchState.ChamberIndex >= MatchState.SortedChambers.Count)
                {
                    if (MatchState.Settings.Mode != MatchMode.Endless) { HostEndMatch(); return; }
                    MatchState.ChamberIndex = 0;
                    MatchState.Loop++;
                }
            }
            HostStartStage();
        }


        /// <summary>True when the boss stage ended with nobody left standing. There is no chest to claim that round.</summary>
        public static bool BossWiped => MatchState.IsBossStage && !MatchState.BossCleared;

        /// <summary>
        /// Called once from the Boss case when BossStage.Tick reports the fight over. Only a
        /// cleared fight pays out: every fighter keeps at least two keys and earns 60. The result
        /// and top slot are then sent and applied the same way on the host.
        /// </summary>
        private void HostEndBoss(bool cleared)
        {
            if (!cleared) Plugin.Log.LogInfo("[boss] the boss wiped everyone: the match is over");
            if (cleared)
            {
                // Everybody keeps fighting into the next chamber, with a fresh key ring.
                foreach (var f in MatchState.Fighters) { f.Keys = Mathf.Max(f.Keys, 2); Wallet.Earn(f, 60, Wallet.Reason.BossClear); }
                BossScore.HostReward(MatchState.Seed);
            }
            Sync.SendBossResult(cleared, BossStage.TopSlot());
            ApplyBossResult(cleared, BossStage.TopSlot());
        }

        /// <summary>
        /// Picks the match winner by most round wins, then most total kills, then most money.
        /// Comparisons are strict, so on a full tie the fighter earlier in the list keeps the win.
        /// </summary>
        private void HostEndMatch()
        {
            Fighter best = null;
            foreach (var f in MatchState.Fighters)
                if (best == null || f.RoundWins > best.RoundWins ||
                    (f.RoundWins == best.RoundWins && (f.TotalKills > best.TotalKills ||
                     (f.TotalKills == best.TotalKills && f.Money > best.Money)))) best = f;
            // A wiped boss means nobody won, and their chest was never opened.
            int winner = BossWiped ? -1 : best?.Slot ?? -1;
            // Awards are picked once, packed into a string, applied from that same string locally
            // and sent as-is, so every end applies the identical text.
            string awards = Awards.Pack(Awards.Pick());
            Awards.Apply(awards);
            Sync.SendMatchEnd(winner, awards);
            ApplyMatchEnd(winner);
        }

        /// <summary>
        /// Returns a slot, or -1 only when there are no fighters at all. Fighters count as standing
        /// when they are neither Eliminated nor Dead.
        /// </summary>
        private int PickRoundWinner()
        {
            // Last one standing. If several are still up, most health wins; if nobody
            // is, whoever went out last. A tie goes to whoever had more kills.
            Fighter alive = null;
            int aliveCount = 0;
            foreach (var f in MatchState.Fighters) if (!f.Eliminated && !f.Dead) { alive = f; aliveCount++; }
            // A sole survivor wins outright, whatever the health or kills.
            if (aliveCount == 1) return alive.Slot;

            Fighter best = null;
            foreach (var f in MatchState.Fighters)
            {
                // With two or more standing, only they compete, on current Hp. With nobody
                // standing, every fighter competes on DiedAt, so the higher value wins.
                if (aliveCount > 1 && (f.Eliminated || f.Dead)) continue;
                if (best == null) { best = f; continue; }
                float fd = aliveCount > 1 ? f.Hp : f.DiedAt;
                float bd = aliveCount > 1 ? best.Hp : best.DiedAt;
                // Values within Mathf.Approximately count as a tie, broken by more kills this
                // round. An exact tie in both keeps the earlier fighter. For example, two
                // survivors at 40 Hp with 1 and 3 kills give the win to the one with 3.
                if (fd > bd || (Mathf.Approximately(fd, bd) && f.KillsThisRound > best.KillsThisRound)) best = f;
            }
            return best?.Slot ?? -1;
        }

        // -- stage lifecycle (all peers) -----------------------------------

        /// <summary>Tears down the current floor and builds this stage's one. `chamberId` packs the look and the chamber index.</summary>
        public void BeginStage(int stage, string chamberId, int seed, bool boss, int rooms)
        {
            // Nothing from the last stage may still hold anyone frozen, or there to kill them.
            FinalShot.Stop();
            // Called on every peer with the host's stage parameters. It stops the effects of the
            // previous stage before anything of the new one is set up, and ends with the
            // background load coroutine.
            SlowMo.Stop();
            // Begin is immediately followed by End, so the stage starts with End as the last call
            // made to Ceasefire.
            Ceasefire.Begin("leaving the level");
            Ceasefire.End("new stage");
            Orbit.Clear();
            BlackHoles.Clear();
            // Times the teardown; its value is logged just before the background load starts.
            _stageSw.Reset(); _stageSw.Start();
            BossIntroWatchdog.Reset();
            BossReveal.Reset();
            FighterManager.CleanUpAfterCutscenes("the stage change");
            MatchState.Stage = stage;
            var chambers = MatchState.SortedChambers;
            Themes.Unpack(chamberId, out string look, out int idx);
            // A packed index is clamped into the sorted chamber list. Without an index, the
            // chamber is found by matching its Id against the look, and the last match in the list
            // wins.
            if (idx >= 0) MatchState.ChamberIndex = Mathf.Clamp(idx, 0, chambers.Count - 1);
            else { for (int i = 0; i < chambers.Count; i++) if (chambers[i].Id == look) MatchState.ChamberIndex = i; }
            MatchState.ThemeId = look;
            Plugin.Log.LogInfo($"[themes] stage {stage}: looks like {MatchState.Theme.Name}, difficulty of chamber {MatchState.ChamberIndex + 1} ({MatchState.Depth.Name})"
                + (boss ? $"; boss tier gap {MatchState.BossTierGap} (hp x{MatchState.BossTierHpMult:0.00}, damage x{MatchState.BossTierDamageMult:0.00}, speed x{MatchState.BossTierSpeed:0.00})" : ""));
            // Stored for OnLevelLoaded, which builds the floor from MatchState.Seed after Gungeon
            // finishes loading.
            MatchState.Seed = seed;

            // Nobody's gun or ability audio may drag over the next level.
            Sfx.CutAll();
            // Each body's sounds are stopped inside its own try, so one failing body does not stop
            // the rest of the loop.
            foreach (var f in MatchState.Fighters)
                if (f.HasBody) { try { AkSoundEngine.StopAll(f.Pc.gameObject); } catch { } }

            // The Loading phase and the zeroed timer start the 60 s and 90 s load timeouts and the
            // 45 s host wait in Update.
            MatchState.Phase = Phase.Loading;
            MatchState.PhaseTimer = 0;
            MatchState.Clock = 0;
            Crumble.Stop();
            Waves.Clear();
            MoneyDrops.Clear();
            Chests.Clear();
            FinalDuel.Reset();
            Particles.Clear();
            BulletEvo.Clear();
            CardEffects.ClearClones();
            Status.ClearEnemies();
            PartFx.Clear();
            ExplosiveCap.Clear();
            Knot.Clear();
            Relics2.Clear();
            BlackHoles.Clear();
            FighterHealth.ClearStage();
            NanGuard.Clear();
            FighterManager.DespawnExtras();

            foreach (var f in MatchState.Fighters)
            {
                // Cleared for every fighter. The host's Loading check waits until every remote
                // fighter has this set again for the new stage.
                f.LoadedStage = false;
                f.PickupMoneyRound = 0;
                f.RollReloadAt = 0;
            }

            // PvP is off on boss stages. Update turns it back on during non-boss combat if the
            // level load switched it off.
            GameManager.PVP_ENABLED = !boss;
            StopQuake();
            // Set before Subscribe, so the next level-loaded event is taken as this stage's floor.
            _awaitingLevel = true;
            Subscribe();

            Plugin.Log.LogInfo($"[arena] stage {stage}: cleared the last stage in {_stageSw.ElapsedMilliseconds} ms");
            // The dungeon prefab is read on another thread while Gungeon carries on,
            // and handed over once it has arrived.
            StartCoroutine(LoadWhenReady(MatchState.Chamber, boss, rooms, seed, stage));
        }

        /// <summary>Reads the dungeon off a background thread, then loads the floor.</summary>
        private System.Collections.IEnumerator LoadWhenReady(ChambersRow ch, bool boss, int rooms, int seed, int stage)
        {
            // Lowers Unity's background loading priority while reading and restores the saved
            // value afterwards. The rest of the game keeps running frame by frame while the bundle
            // and prefab arrive.
            var sw = Stopwatch.StartNew();
            int frame0 = Time.frameCount;
            var prio = Application.backgroundLoadingPriority;
            Application.backgroundLoadingPriority = ThreadPriority.Low;
            string name = ch.DungeonPrefab;
            // Gungeon keys its bundle cache by this lower-case path. The file is looked up under
            // StreamingAssets/Assets/ plus the same path.
            string path = "dungeons/" + name.ToLower();

            // The dungeon's asset bundle, if Gungeon has it loaded already.
            AssetBundle bundle = null;
            Dictionary<string, AssetBundle> loaded = null;
            try
            {
                ResourceManager.Init();
                // This is Gungeon's own cache dictionary, reached through a field ref. A bundle
                // stored here becomes visible to Gungeon's own loader.
                loaded = LoadedBundlesRef();
                loaded?.TryGetValue(path, out bundle);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[arena] preload: {e.Message}"); }
            // The bundle is loaded here only when the cache exists but lacks it. If reflection
            // failed and loaded is null, the preload is skipped and the stage still loads normally
            // below.
            if (bundle == null && loaded != null)
            {
                AssetBundleCreateRequest breq = null;
                try { breq = AssetBundle.LoadFromFileAsync(System.IO.Path.Combine(Application.streamingAssetsPath, System.IO.Path.Combine("Assets/", path))); }
                catch (Exception e) { Plugin.Log.LogWarning($"[arena] preload bundle: {e.Message}"); }
                while (breq != null && !breq.isDone && sw.Elapsed.TotalSeconds < 120) yield return null;
                // The bundle is registered only if nothing else added that key while the load was
                // running, so an existing cache entry is never overwritten.
                if (breq != null && breq.isDone && breq.assetBundle != null && !loaded.ContainsKey(path)) { bundle = breq.assetBundle; loaded[path] = bundle; }
            }
            long bundleMs = sw.ElapsedMilliseconds;

            if (bundle != null)
            {
                AssetBundleRequest req = null;
                try { req = bundle.LoadAssetAsync<GameObject>(name); }
                catch (Exception e) { Plugin.Log.LogWarning($"[arena] preload dungeon: {e.Message}"); }
                while (req != null && !req.isDone && sw.Elapsed.TotalSeconds < 150) yield return null;
                _preloaded = req != null ? req.asset : null;
            }

            Application.backgroundLoadingPriority = prio;
            Plugin.Log.LogInfo($"[arena] {name} read in the background: bundle {bundleMs} ms, dungeon {sw.ElapsedMilliseconds - bundleMs} ms, over {Time.frameCount - frame0} frames");
            // BeginStage may have started a newer stage, or the match may have ended, while this
            // was yielding. Either one changes the stage number or the active flag, and then this
            // older load is dropped.
            if (!MatchState.Active || MatchState.Stage != stage) yield break;    // the player left meanwhile

            var handTo = Stopwatch.StartNew();
            // Only now is Gungeon asked to load the floor. Its completion fires OnLevelLoaded
            // through the Subscribe handler.
            ArenaBuilder.LoadStage(ch, boss, rooms, seed);
            Plugin.Log.LogInfo($"[arena] stage {stage} handed to Gungeon in {handTo.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Holds a reference to the prefab read in the background, from LoadWhenReady until
        /// OnLevelLoaded clears it. While it is held, Resources.UnloadUnusedAssets cannot count the
        /// prefab as unused.
        /// </summary>
        private UnityEngine.Object _preloaded;
        /// <summary>
        /// A static field reference to ResourceManager's private LoadedBundles dictionary. Calling
        /// it returns the live dictionary, not a copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dictionary<string, AssetBundle>> LoadedBundlesRef =
            AccessTools.StaticFieldRefAccess<Dictionary<string, AssetBundle>>(AccessTools.Field(typeof(ResourceManager), "LoadedBundles"));

        /// <summary>The floor has been built by Gungeon. Set it up and say we're ready for this stage's clock.</summary>
        private void OnLevelLoaded()
        {
            // Ignores level loads that BeginStage did not request, such as menu loads, as well as
            // loads after the match ended. The flag is cleared before the try, so a second event
            // in the same stage is ignored and a failed setup does not trigger the 60 s load
            // timeout.
            if (!_awaitingLevel || !MatchState.Active) return;
            _awaitingLevel = false;
            _preloaded = null;
            try
            {
                ArenaBuilder.SetupFloor(MatchState.Seed, MatchState.Fighters.Count);
                // The host warms up the waves here, before anybody's clock is live.
                if (!MatchState.IsBossStage && NetSession.IsAuthority) Waves.Prewarm();
                GameManager.PVP_ENABLED = !MatchState.IsBossStage;
                FighterManager.SpawnBodies();
                FighterManager.SetFrozen(true);
                // Only this peer's own fighters are marked loaded here. The host's readiness check
                // looks only at remote fighters.
                foreach (var f in MatchState.Fighters) if (f.IsMine) f.LoadedStage = true;
                // The layout hash goes out with the ready message, so the floors built from the
                // shared seed can be compared across peers.
                Sync.SendStageReady(MatchState.Stage, ArenaBuilder.LayoutHash);
            }
            catch (Exception e) { Plugin.Log.LogError("[match] floor setup failed: " + e); }
        }

        /// <summary>Open the gates: 3-2-1-GO with everyone held still.</summary>
        public void BeginCountdown()
        {
            // HostGo calls this on the host, and it is public for other callers. It resets every
            // fighter to full health for the round. On non-boss stages it also places everyone at
            // spawns, leaves all fighters frozen, and starts either the boss fight setup or the
            // crumbling floor.
            FighterManager.CleanUpAfterCutscenes("the countdown");
            Ceasefire.Wipe("countdown");
            Relics2.ResetRound();
            foreach (var f in MatchState.Fighters) Relics2.Sanitize(f);
            MatchState.Phase = Phase.Countdown;
            MatchState.PhaseTimer = 0;
            MatchState.Clock = 0;
            // Resets the last announced second, so the first countdown tick (3) always plays a
            // sound.
            _lastCountdown = -1;
            _introWait = 0;
            foreach (var f in MatchState.Fighters)
            {
                f.ResetRound();
                // Max health is recomputed every round, because it depends on the fighter's
                // current state. Hp is then filled to that value.
                f.MaxHp = FighterHealth.MaxHpFor(f);
                f.Hp = f.MaxHp;
                if (f.HasBody) Respawn.ShowBody(f);
            }
            if (!MatchState.IsBossStage)
            {
                FighterManager.PlaceAtSpawns();
            }
            FighterManager.SetFrozen(true);
            BlankDash.FillAll();
            FinalDuel.Reset();
            if (MatchState.IsBossStage)
            {
                // No falling room here: the boss chamber has no floor to lose.
                Crumble.Stop();
                BossStage.Begin();
            }
            else Crumble.Init(MatchState.Seed, MatchState.Fighters.Count);
            Plugin.Log.LogInfo($"[hud] {MatchState.StageLabel}");
        }

        /// <summary>Host only, or the far end of the same call: turns the frozen countdown loose.</summary>
        public void BeginRound()
        {
            // Update's Countdown case calls this on any peer whose countdown reaches 3 s, host or
            // not. The phase change here keeps it from being called again in the same countdown.
            MatchState.Phase = MatchState.IsBossStage ? Phase.Boss : Phase.Round;
            MatchState.PhaseTimer = 0;
            MatchState.Clock = 0;
            Ceasefire.Wipe("round start");
            FighterManager.SetFrozen(false);
            if (!MatchState.IsBossStage)
            {
                // Waves and chest placement take the shared stage seed, so peers with the same
                // seed set up the same round. Boss stages start the boss patterns instead.
                Waves.Init(MatchState.Seed);
                Chests.Place(MatchState.Seed, MatchState.Fighters.Count);
                Bounty.Assign();
                Music.RoundStart();
            }
            else BossPatterns.Begin();
            Sfx.RoundStart();
        }

        /// <summary>
        /// The host calls this with its own result. The mask defaults to 0, meaning no best-haul
        /// points. Each masked fighter gains a round win, and the round winner gains one more plus
        /// 40 money (money only on the authority). A fighter can therefore earn two points in one
        /// round.
        /// </summary>
        public void ApplyRoundEnd(int winner, int goldMask = 0)
        {
            MatchState.LastGoldWinners.Clear();
            MatchState.LastGoldAmount = 0;
            foreach (var f in MatchState.Fighters)
                if ((goldMask & (1 << f.Slot)) != 0)
                {
                    f.RoundWins++;
                    MatchState.LastGoldWinners.Add(f.Slot);
                    // The amount shown for the best haul is the highest RoundScore among the
                    // masked fighters.
                    MatchState.LastGoldAmount = Mathf.Max(MatchState.LastGoldAmount, f.RoundScore);
                }
            if (MatchState.LastGoldWinners.Count > 0)
                Plugin.Log.LogInfo($"[round] best haul ({MatchState.LastGoldAmount}): {string.Join(", ", MatchState.LastGoldWinners.ConvertAll(sl => MatchState.BySlot(sl).Name).ToArray())} +1 point");
            MatchState.Phase = Phase.RoundEnd;
            MatchState.PhaseTimer = 0;
            MatchState.LastRoundWinner = winner;
            Ceasefire.Begin("round over");
            var w = MatchState.BySlot(winner);
            if (w != null)
            {
                w.RoundWins++;
                if (NetSession.IsAuthority) Wallet.Earn(w, 40, Wallet.Reason.RoundWin);
            }
            Waves.Clear();
            MoneyDrops.Clear();
            Chests.Clear();
            Showdown.End();
            Status.ClearEnemies();
            PartFx.Clear();
            ExplosiveCap.Clear();
            Knot.Clear();
            BlackHoles.Clear();
            // Bounties, status effects and shields are cleared for every fighter, so none carry
            // into the shop or the next round.
            foreach (var f in MatchState.Fighters) { f.HasBounty = false; Status.Clear(f); f.ShieldUntil = 0; }
            FighterManager.SetFrozen(true);
            // The quake loop started during a duel ends with the round.
            StopQuake();
            Sfx.RoundWin();
        }

        /// <summary>
        /// Every peer runs the same call. The shop seed is Seed + Stage * 101, so stage 2 of a
        /// seed-1000 stage gives 1202 for everyone.
        /// </summary>
        public void ApplyShopOpen()
        {
            MatchState.Phase = Phase.Shop;
            // Extra shop time starts at zero each shop. The Shop case closes the shop once nobody
            // is still shopping and 1.5 s have passed.
            MatchState.ShopExtraS = 0;
            MatchState.PhaseTimer = 0;
            Ceasefire.Wipe("shop open");
            FighterManager.SetFrozen(true);
            ShopLogic.Open(MatchState.Seed + MatchState.Stage * 101);
            Music.ShopOpen();
            // The floor is gone and its loose assets went with it. Between rounds there's
            // nobody to pay for the memory, so it gets freed now.
            FreeUnused();
        }

        /// <summary>Releases the floor between stages. Safe: Unity unloads only what nothing holds.</summary>
        private static void FreeUnused()
        {
            // Errors are logged as warnings and never propagate to ApplyShopOpen. The material
            // count is taken only when profiling is on.
            try
            {
                var sw = Stopwatch.StartNew();
                int mats = Prof.On ? Resources.FindObjectsOfTypeAll<Material>().Length : 0;
                // Unity starts this unload asynchronously and the call is not awaited. The garbage
                // collection runs right after it.
                Resources.UnloadUnusedAssets();
                System.GC.Collect();
                if (Prof.On) Plugin.Log.LogInfo($"[mem] shop cleanup: {mats} materials before, {sw.Elapsed.TotalMilliseconds:0} ms");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[mem] cleanup: {e.Message}"); }
        }

        /// <summary>
        /// Applies the boss result on this peer, holding everyone frozen and at ceasefire in
        /// BossEnd. Four seconds later, the BossEnd case decides between the shop and the match
        /// end.
        /// </summary>
        public void ApplyBossResult(bool cleared, int top)
        {
            MatchState.Phase = Phase.BossEnd;
            MatchState.PhaseTimer = 0;
            Ceasefire.Begin("boss fight over");
            MatchState.BossCleared = cleared;
            MatchState.BossTopSlot = top;
            FighterManager.SetFrozen(true);
            if (cleared)
            {
                Sfx.BossClear();
                foreach (var f in MatchState.Fighters) f.Keys = Mathf.Max(f.Keys, 2);
                Sfx.KeysRefill();
                Fighter topFighter = null;
                // The toast names the fighter whose boss placing is 0. If several match, the last
                // one in the list is named.
                foreach (var f in MatchState.Fighters) if (f.BossPts.Place == 0) topFighter = f;
                Hud.Toast(topFighter != null ? $"{topFighter.Name} topped the boss fight: +1 round win. Keys refilled to {2}" : $"Keys refilled: everyone has {2} again");
            }
            else
            {
                // Nothing to win, nothing to collect: clear Gungeon's boss bar and go quiet.
                ClearBossRoom();
                Sfx.MatchOver();
            }
        }

        /// <summary>Removes the boss and anything it summoned, and Gungeon's boss health bar.</summary>
        private static void ClearBossRoom()
        {
            // Iterates a copy of Gungeon's enemy list, so entries removed from the live list
            // during erasure cannot break the loop. Drops are disabled before erasing, so nothing
            // spills out. Each enemy is erased inside its own try, so one failure does not stop
            // the rest.
            foreach (var a in new List<AIActor>(StaticReferenceManager.AllEnemies))
            {
                if (!a) continue;
                try { a.CanDropCurrency = false; a.CanDropItems = false; a.EraseFromExistence(true); }
                catch { }
            }
            // The boss list is cleared along with the erased enemies.
            BossStage.Bosses.Clear();
            try { SilencerInstance.DestroyBulletsInRange(Vector2.zero, 9999f, true, true); }   // erases every bullet in the current room
            catch { }
            try
            {
                var ui = GameUIRoot.Instance;
                if (ui != null)
                {
                    // Each of Gungeon's three boss health bar controllers is checked for null on
                    // its own before it is disabled.
                    if (ui.bossController != null) ui.bossController.DisableBossHealth();
                    if (ui.bossController2 != null) ui.bossController2.DisableBossHealth();
                    if (ui.bossControllerSide != null) ui.bossControllerSide.DisableBossHealth();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[boss] clearing the boss bar: {e.Message}"); }
        }

        /// <summary>
        /// The victory sequence plays only when there is a winner and the match ended on a cleared
        /// boss stage. A wiped boss, or an end reached any other way, only freezes everyone and
        /// plays the match-over sound.
        /// </summary>
        public void ApplyMatchEnd(int winner)
        {
            MatchState.Phase = Phase.MatchEnd;
            MatchState.PhaseTimer = 0;
            Ceasefire.Begin("match over");
            MatchState.MatchWinner = winner;
            Waves.Clear();
            Crumble.Stop();
            FighterManager.SetFrozen(true);
            StopQuake();
            Sfx.MatchOver();
            if (winner >= 0 && MatchState.IsBossStage && MatchState.BossCleared) Victory.Begin(winner);
        }

        // -- after a boss run: another run, or back to the lobby -------------

        /// <summary>Host only, once the match is over: starts another run with the same setup.</summary>
        public void ContinueRun(string why)
        {
            // Runs only on the authority, only in the MatchEnd phase, and only while a match is
            // active. Settings are read before SoftReset, which calls MatchState.Reset, and are
            // then handed back to StartMatch.
            if (!MatchState.Active || MatchState.Phase != Phase.MatchEnd || !NetSession.IsAuthority) return;
            Plugin.Log.LogInfo($"[match] continue: {why}; {GungeonState()}");
            var settings = MatchState.Settings;
            SoftReset();
            StartMatch(settings);
        }

        /// <summary>Host only. Starts the match again with the same setup.</summary>
        public void Rematch(string why)
        {
            // Has the same guard and sequence as ContinueRun: the current settings are kept across
            // SoftReset and the match restarts through StartMatch.
            if (!MatchState.Active || MatchState.Phase != Phase.MatchEnd || !NetSession.IsAuthority) return;
            Plugin.Log.LogInfo($"[match] rematch: {why}; {GungeonState()}");
            var settings = MatchState.Settings;
            SoftReset();
            StartMatch(settings);
        }

        /// <summary>One line on everything a peer's Esc might act on. The diagnosis for a rematch that does nothing.</summary>
        public static string GungeonState()
        {
            // Any exception, for example with no GameManager, turns into a short "state unknown"
            // string, so callers can embed this in log lines without risk of throwing.
            try
            {
                var gm = GameManager.Instance;
                return $"timeScale {Time.timeScale:0.00}, loading {gm.IsLoadingLevel}, paused {gm.IsPaused}, " +
                       $"preventPausing {gm.PreventPausing}, bossIntro {GameManager.IsBossIntro}, foyer {gm.IsFoyer}, " +
                       $"primary {gm.PrimaryPlayer != null}";
            }
            catch (Exception e) { return $"state unknown ({e.Message})"; }
        }

        /// <summary>
        /// Puts Gungeon itself back into a state a new match works in: unpaused, no time multipliers,
        /// no boss intro, and no input overrides left on any player.
        /// </summary>
        private static void ResetGungeonState()
        {
            // All steps share a single try. A failure stops the remaining steps and is logged as a
            // warning instead of aborting the rematch.
            try
            {
                var gm = GameManager.Instance;
                if (gm.IsPaused) gm.ForceUnpause();             // paused time, pause menu and PreventPausing
                BraveTime.ClearAllMultipliers();                // slow motion from a boss death, a time clock or the pause menu
                GameManager.IsBossIntro = false;
                gm.PreventPausing = false;
                GameManager.PVP_ENABLED = false;
                ArenaBuilder.SetRunSeedQuiet(0);                // the shared seed is only right for the floor being locked in
                foreach (var pc in gm.AllPlayers)
                {
                    if (pc == null) continue;
                    // Every name a game feature gives an input override. A player whose overrides leak into the next floor is unable to fire.
                    foreach (var n in new[] { "BossIntro", "lich transition", "DraGunDeathController", "game complete", "metal gear death", "past" })
                        pc.ClearInputOverride(n);
                    // Full input is restored after the named overrides are cleared.
                    pc.CurrentInputState = PlayerInputState.AllInput;
                }
                // The boss fight hides the gun HUD, exit gun and radar; a toggle that never reruns comes back shown.
                GameUIRoot.Instance.ToggleLowerPanels(true, false, string.Empty);
                GameUIRoot.Instance.ShowCoreUI(string.Empty);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[match] rematch reset: {e.Message}"); }
        }

        /// <summary>
        /// Tears the match down in place without loading the main menu, so StartMatch can follow
        /// right after. Clearing _awaitingLevel makes a level-loaded event still in flight from the
        /// old match be ignored.
        /// </summary>
        public void SoftReset()
        {
            Victory.Stop();
            ResetGungeonState();
            Waves.Clear();
            Crumble.Stop();
            StopQuake();
            MoneyDrops.Clear();
            Chests.Clear();
            Buffs.ClearAll();
            Showdown.End();
            Particles.Clear();
            Status.ClearEnemies();
            Synergies.Reset();
            Ascensions.Reset();
            GunBuild.InvalidateAll();
            BossPatterns.End();
            BossScore.Unhook();
            Awards.Current.Clear();
            FinalShot.Stop();
            SlowMo.Stop();
            Revive.LastStander = null;
            Orbit.Clear();
            BlackHoles.Clear();
            Ceasefire.End("rematch");
            FighterManager.DespawnAll();
            MatchState.Reset();
            _awaitingLevel = false;
        }

        /// <summary>
        /// The full exit: the same teardown as SoftReset, plus forgetting the victory state,
        /// disabling PvP, resetting the run seed and loading Gungeon's main menu. The Gungeon steps
        /// run only when a GameManager exists. Update's load timeouts call this with their reason.
        /// </summary>
        public void BackToLobby(string why = "")
        {
            Plugin.Log.LogInfo($"[match] back to lobby{(string.IsNullOrEmpty(why) ? "" : ": " + why)}");
            Victory.Stop();
            Victory.Forget();
            Awards.Current.Clear();
            FinalShot.Stop();
            SlowMo.Stop();
            Revive.LastStander = null;
            Orbit.Clear();
            BlackHoles.Clear();
            Ceasefire.End("back to lobby");
            Waves.Clear();
            Crumble.Stop();
            StopQuake();
            MoneyDrops.Clear();
            Chests.Clear();
            Buffs.ClearAll();
            Showdown.End();
            Particles.Clear();
            Status.ClearEnemies();
            Synergies.Reset();
            GunBuild.InvalidateAll();
            BossPatterns.End();
            BossScore.Unhook();
            FighterManager.DespawnAll();
            MatchState.Reset();
            GameManager.PVP_ENABLED = false;
            _awaitingLevel = false;
            if (GameManager.HasInstance)
            {
                if (GameManager.Instance.IsPaused) GameManager.Instance.ForceUnpause();
                ArenaBuilder.SetRunSeedQuiet(0);
                GameManager.Instance.LoadMainMenu();
            }
        }

        /// <summary>
        /// Does nothing unless the quake loop is on, so calling it outside a duel is harmless.
        /// </summary>
        private void StopQuake()
        {
            if (!_quakeOn) return;
            Sfx.QuakeStop();
            _quakeOn = false;
        }

        /// <summary>
        /// Drives the whole match every frame. Some work runs even outside a match. The phase
        /// switch advances the match, with every decision gated on authority. Shared per-frame
        /// systems follow, then the dev keys. Each timed call is bracketed by Prof.T and Prof.Add
        /// under its own label.
        /// </summary>
        private void Update()
        {
            Subscribe();
            long t0 = Prof.T;
            GameSpeed.Tick(); // every frame, even outside a match
            Prof.Add("GameSpeed.Tick", t0);
            float dt = Time.deltaTime;
            // Outside a match only the subscription and the game speed tick run.
            if (!MatchState.Active) return;

            Arena.NoNpcs.Tick();           // kill whatever the next floor loads in
            BossIntroWatchdog.Tick();      // un-freeze IsBossIntro if Gungeon drops the status itself
            BossReveal.Tick();             // make any other boss wait for the round that is live

            // The phase clocks run in real seconds, not in Gungeon's scaled time.
            float realDt = GameSpeed.RealDelta(dt);
            // Each phase waits on this timer. Example: with real time used, a 4 s RoundEnd lasts 4
            // wall-clock seconds even if the game is slowed.
            MatchState.PhaseTimer += realDt;

            bool authority = NetSession.IsAuthority;

            switch (MatchState.Phase)
            {
                case Phase.Loading:
                    // Two ways to stall on a level load: the peer that cannot build its
                    // floor never announces readiness, and the host that loaded without a
                    // ready announcement never starts it. Both end in the lobby with the
                    // reason, rather than a match that never begins and cannot be reset.
                    if (_awaitingLevel && MatchState.PhaseTimer > 60)
                    {
                        Plugin.Log.LogWarning($"[match] stage {MatchState.Stage} never finished loading after 60 s; {GungeonState()}");
                        BackToLobby("the stage never finished loading");
                    }
                    else if (!authority && MatchState.PhaseTimer > 90)
                    {
                        Plugin.Log.LogWarning($"[match] stage {MatchState.Stage}: loaded, but the host never started it after 90 s");
                        BackToLobby("the host never started the stage");
                    }
                    else if (authority && !_awaitingLevel)
                    {
                        bool allReady = true;
                        foreach (var f in MatchState.Fighters)
                            if (f.Kind == FighterKind.Remote && !f.LoadedStage) allReady = false;
                        if (allReady || MatchState.PhaseTimer > 45f) HostGo();
                    }
                    break;

                case Phase.Countdown:
                    {
                        // Re-asserted every frame while the countdown runs.
                        long ts = Prof.T;
                        // Fighters are frozen again every frame, in case anything unfreezes them
                        // during the countdown.
                        FighterManager.SetFrozen(true);
                        Prof.Add("FighterManager.SetFrozen", ts);
                        // The countdown holds while Gungeon's boss intro is still on, for at most 25 s.
                        if (MatchState.PhaseTimer < 0.05f) _introWait = 0;
                        if (GameManager.IsBossIntro && _introWait < 25f)
                        {
                            _introWait += realDt;
                            MatchState.PhaseTimer = 0.06f;
                            _lastCountdown = -1;
                            if (_introWait >= 25f) Plugin.Log.LogWarning("[boss intro] the countdown waited 25 s on Gungeon's intro: starting the fight anyway");
                        }
                        else
                        {
                        // Rounds up the seconds left. For example, timer 0.2 gives 3, timer 1.2
                        // gives 2, timer 2.5 gives 1, and at 3 the value 0 plays no tick and the
                        // round begins.
                        int t = Mathf.CeilToInt(3f - MatchState.PhaseTimer);
                        if (t != _lastCountdown && t > 0) { _lastCountdown = t; Sfx.CountdownTick(); }
                        if (MatchState.PhaseTimer >= 3f) BeginRound();
                        }
                        break;
                    }

                case Phase.Round:
                    // The round clock runs on real seconds. Crumble, duel and wave timings are all
                    // driven by this value.
                    MatchState.Clock += realDt;

                    long s0 = Prof.T;
                    Crumble.Tick(MatchState.Clock);
                    Prof.Add("Crumble.Tick", s0);

                    FinalDuel.Tick(MatchState.Clock);

                    long s1 = Prof.T;
                    Waves.Tick(MatchState.Clock);     // bees
                    Prof.Add("Waves.Tick", s1);
                    long s2 = Prof.T;
                    Chests.Tick();           // chest coming up from the ground
                    Prof.Add("Chests.Tick", s2);
                    long s3 = Prof.T;
                    Respawn.Tick();
                    Prof.Add("Respawn.Tick", s3);
                    long s4 = Prof.T;
                    FighterHealth.TickRegen(dt);
                    Prof.Add("FighterHealth.TickRegen", s4);
                    long s5 = Prof.T;
                    FighterHealth.TickRollHits();
                    Prof.Add("FighterHealth.TickRollHits", s5);
                    long s6 = Prof.T;
                    Wallet.TickSurvival(dt);
                    Prof.Add("Wallet.TickSurvival", s6);
                    long s7 = Prof.T;
                    FighterHealth.TickOwned();
                    Prof.Add("FighterHealth.TickOwned", s7);
                    long s8 = Prof.T;
                    Status.Tick(dt);
                    Prof.Add("Status.Tick", s8);
                    long s9 = Prof.T;
                    PvpHits.Tick();
                    Prof.Add("PvpHits.Tick", s9);
                    long s10 = Prof.T;
                    Relics.Tick(dt);
                    Prof.Add("Relics.Tick", s10);
                    long s11 = Prof.T;
                    PartFx.Tick(dt);
                    Prof.Add("PartFx.Tick", s11);
                    long s12 = Prof.T;
                    BossPatterns.Unstick(Time.deltaTime);
                    Prof.Add("BossPatterns.Unstick", s12);
                    long s13 = Prof.T;
                    FighterManager.Tick(dt);
                    Prof.Add("FighterManager.Tick", s13);

                    // The quake loop starts on the first frame of a duel and runs until StopQuake.
                    if (MatchState.InDuel && !_quakeOn)
                    {
                        _quakeOn = true;
                        Sfx.QuakeLoop();
                    }

                    if (authority)
                    {
                        _syncTimer += dt;
                        // The host broadcasts the clock and the crumble progress about every 2 s.
                        // The timer counts frame time and restarts from zero after each send.
                        if (_syncTimer > 2f)
                        {
                            _syncTimer = 0;
                            Sync.SendClock(MatchState.Clock, Crumble.Fallen);
                        }

                        int alive = 0;
                        // This counts fighters not Eliminated, ignoring Dead. PickRoundWinner uses
                        // the stricter test.
                        foreach (var f in MatchState.Fighters) if (!f.Eliminated) alive++;
                        // Caps the round at 60 s past the duel's end time. For example, with
                        // DuelEndAt = 120 the round ends at Clock 180 at the latest.
                        bool outTime = MatchState.Clock > MatchState.DuelEndAt + 60f;
                        // HostEndRound moves the phase to RoundEnd, so the round ends only once.
                        if ((MatchState.InDuel && alive <= 1) || outTime)
                            HostEndRound();
                    }
                    break;

                case Phase.Boss:
                    MatchState.Clock += realDt;

                    long t0b = Prof.T;
                    Respawn.Tick();
                    Prof.Add("Respawn.Tick", t0b);
                    long t1 = Prof.T;
                    FighterHealth.TickRegen(dt);
                    Prof.Add("FighterHealth.TickRegen", t1);
                    long t2 = Prof.T;
                    FighterHealth.TickOwned();
                    Prof.Add("FighterHealth.TickOwned", t2);
                    long t3 = Prof.T;
                    Status.Tick(dt);
                    Prof.Add("Status.Tick", t3);
                    long t4 = Prof.T;
                    Relics.Tick(dt);
                    Prof.Add("Relics.Tick", t4);
                    long t5 = Prof.T;
                    PartFx.Tick(dt);
                    Prof.Add("PartFx.Tick", t5);
                    long t6 = Prof.T;
                    BossPatterns.Unstick(Time.deltaTime);
                    Prof.Add("BossPatterns.Unstick", t6);
                    long t7 = Prof.T;
                    FighterManager.Tick(dt);
                    Prof.Add("FighterManager.Tick", t7);
                    long t8 = Prof.T;
                    BossPatterns.Tick(realDt);
                    Prof.Add("BossPatterns.Tick", t8);
                    long t9 = Prof.T;
                    BossScore.Tick(dt);
                    Prof.Add("BossScore.Tick", t9);

                    if (authority)
                    {
                        _syncTimer += dt;
                        if (_syncTimer > 2f)
                        {
                            _syncTimer = 0;
                            Sync.SendClock(MatchState.Clock, 0);
                        }
                        // BossStage.Tick returns true once the fight is over and reports through
                        // cleared whether it was won. HostEndBoss then moves the phase to BossEnd.
                        if (BossStage.Tick(dt, out bool cleared)) HostEndBoss(cleared);
                    }
                    break;

                case Phase.RoundEnd:
                    // Four seconds to show the round result before the shop opens.
                    if (authority && MatchState.PhaseTimer >= 4f) HostOpenShop();
                    break;

                case Phase.Shop:
                    // The shop closes only when nobody is still shopping and at least 1.5 s have
                    // passed, so it never closes on the frame it opens.
                    if (authority && MatchState.StillShopping == 0 && MatchState.PhaseTimer > 1.5f) HostNextStage();
                    break;

                case Phase.BossEnd:
                    if (authority && MatchState.PhaseTimer >= 4f)
                    {
                        // A non-Endless match ends after the boss of the last chamber, and any
                        // wiped boss ends it too. For example, with 3 chambers, index 2 ends the
                        // match. Otherwise the shop opens, and HostNextStage then advances the
                        // chamber.
                        if ((MatchState.Settings.Mode != MatchMode.Endless && MatchState.ChamberIndex >= MatchState.SortedChambers.Count - 1) || !MatchState.BossCleared) HostEndMatch();
                        else HostOpenShop();
                    }
                    break;
            }

            // Keep PvP on during combat even if the level load turned it off.
            if (MatchState.InCombatPhase && !MatchState.IsBossStage && !GameManager.PVP_ENABLED)
                GameManager.PVP_ENABLED = true;

            // These systems tick in every phase while a match is active, after the phase logic for
            // this frame.
            long u0 = Prof.T;
            MoneyDrops.Tick();
            Prof.Add("MoneyDrops.Tick", u0);
            long u1 = Prof.T;
            Music.Tick();
            Prof.Add("Music.Tick", u1);
            long u2 = Prof.T;
            Sfx.Tick();
            Prof.Add("Sfx.Tick", u2);
            long u3 = Prof.T;
            Visibility.Tick();
            Prof.Add("Visibility.Tick", u3);
            long u4 = Prof.T;
            BlankDash.Tick(dt);
            Prof.Add("BlankDash.Tick", u4);
            long u5 = Prof.T;
            QuickReload.Tick();
            Prof.Add("QuickReload.Tick", u5);
            long u6 = Prof.T;
            Buffs.Tick();
            Sprint.Tick();
            Taunts.Tick();
            Ceasefire.Tick();
            BulletCap.Tick();
            ChargeTuning.Tick();
            // Works off the game's own frame delta.
            BlackHoles.Tick(BraveTime.DeltaTime);
            Revive.Tick(Time.deltaTime);
            SlowMo.Tick();
            FinalShot.Tick();
            Victory.Tick();
            Clash.Tick();
            Knot.Tick(BraveTime.DeltaTime);
            Relics2.Tick(BraveTime.DeltaTime);
            // This label covers the whole group from Buffs.Tick through Relics2.Tick, measured as
            // one block.
            Prof.Add("Buffs.Tick", u6);

            long u7 = Prof.T;
            FighterManager.Pump();
            Prof.Add("FighterManager.Pump", u7);
            long u8 = Prof.T;
            Wallet.MirrorToGungeon();         // keeps Gungeon's own coin pickups aimed at us
            Prof.Add("Wallet.MirrorToGungeon", u8);

            // Dev keys are read last, after the frame's phase logic.
            DevKeys();
        }

        /// <summary>
        /// Index of the last dev build preset used, shared across fighters. The first F3 press
        /// steps it from -1 to 0.
        /// </summary>
        private static int _devBuild = -1;
        /// <summary>
        /// The countdown second last announced with a tick sound. It is -1 when none has been
        /// announced yet.
        /// </summary>
        private int _lastCountdown = -1;
        /// <summary>
        /// Times the teardown at the start of BeginStage for the log line.
        /// </summary>
        private readonly Stopwatch _stageSw = new Stopwatch();

        /// <summary>
        /// Host only. F7, mid-round: jump the clock to the last room, which opens the arena's
        /// gates and lets the falling start. Makes the endgame testable in a minute rather than five.
        /// </summary>
        private void DevKeys()
        {
            // Active only with dev tools on and on the authority. F7 sets the clock to 109 and
            // broadcasts it at once, so peers jump too.
            if (!Plugin.DevTools.Value || !NetSession.IsAuthority) return;
            if (Input.GetKeyDown(KeyCode.F7) && MatchState.Phase == Phase.Round && MatchState.Clock < MatchState.LastRoomAt)
            {
                MatchState.Clock = 109f;
                Sync.SendClock(MatchState.Clock, Crumble.Fallen);
            }
            // F8: cash for yourself.
            if (Input.GetKeyDown(KeyCode.F8) && MatchState.Local != null)
                Wallet.Earn(MatchState.Local, 100, Wallet.Reason.Sync);

            // F9: end the round now.
            if (Input.GetKeyDown(KeyCode.F9) && MatchState.Phase == Phase.Round)
                HostEndRound();

            // F4: jump ahead to the run's boss.
            if (Input.GetKeyDown(KeyCode.F4) && MatchState.Phase == Phase.Round)
            {
                int runLen = 3;
                // Moves Stage to the last stage of its group of three, and HostEndRound then leads
                // through the shop to the next group's first stage. For example, stage 4 becomes
                // (4 / 3) * 3 + 3 - 1 = 5, logged as next stage 6. A stage already last in its
                // group stays unchanged.
                MatchState.Stage = (MatchState.Stage / runLen) * runLen + runLen - 1;
                Plugin.Log.LogInfo($"[dev] next stage is a boss: stage {MatchState.Stage + 1}");
                HostEndRound();   // the shop leads straight into the run's final stage
            }

            // F11: give yourself a random relic, to test the concepts.
            if (Input.GetKeyDown(KeyCode.F11) && MatchState.Local != null && MatchState.InRound && !NetSession.IsOnline)
            {
                var me = MatchState.Local;
                // Uses an unseeded System.Random, so each press can pick differently, and it only
                // works offline.
                string id = Relics.PickFor(me, new System.Random());
                if (id != null) { me.Relics.Add(id); Sfx.RelicGet(); Hud.RelicBanner(id); Relics.OnGained(me, id); }
            }

            // F5: dump the lights, the goop and the fighter's own bullets around the fighter.
            if (Input.GetKeyDown(KeyCode.F5) && MatchState.Local != null)
            {
                var me = MatchState.Local;
                Vector2 c = me.Center;
                int n = 0;
                // Shadow lights within 16 units are logged until the counter passes 40. The Brave
                // lights share the same counter and stop once it passes 80.
                foreach (var s in ShadowSystem.AllLights)
                {
                    if (!s || !s.gameObject.activeSelf || Vector2.Distance(s.transform.position, c) > 16f) continue;
                    if (n++ > 40) break;
                    Plugin.Log.LogInfo($"[lights] shadow {Path(s.transform)} at {(Vector2)s.transform.position} col {s.uLightColor} range {s.uLightRange:0.0} int {s.uLightIntensity:0.00}");
                }
                if (Pixelator.Instance != null)
                    foreach (var l in Pixelator.Instance.AdditionalBraveLights)
                    {
                        if (!l || !l.gameObject.activeSelf || Vector2.Distance(l.transform.position, c) > 16f) continue;
                        if (n++ > 80) break;
                        Plugin.Log.LogInfo($"[lights] brave {Path(l.transform)} at {(Vector2)l.transform.position} col {l.LightColor} r {l.LightRadius:0.0} int {l.LightIntensity:0.00}");
                    }
                Plugin.Log.LogInfo($"[lights] {n} lights within 16 of {c}; projectiles {StaticReferenceManager.AllProjectiles.Count}");
                LogTime();
                // Goop cells near the fighter, by kind.
                var goops = new Dictionary<string, int>();
                // Gungeon's goop map is keyed by grid cell. Cells are scaled by the grid size to
                // world units before the 16-unit distance check, then counted per goop definition
                // name.
                foreach (var kv in DeadlyDeadlyGoopManager.allGoopPositionMap)
                {
                    if (kv.Value == null) continue;
                    if (Vector2.Distance(kv.Key.ToVector2() * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE, c) > 16f) continue;
                    string gn = kv.Value.goopDefinition ? kv.Value.goopDefinition.name : "?";
                    goops.TryGetValue(gn, out int gc); goops[gn] = gc + 1;
                }
                foreach (var kv in goops) Plugin.Log.LogInfo($"[lights] goop {kv.Key}: {kv.Value} cells within 16");
                int shown = 0;
                foreach (var p in StaticReferenceManager.AllProjectiles)
                {
                    // At most two of the local fighter's own projectiles are dumped.
                    if (!p || p.Owner != MatchState.Local.Pc || shown >= 2) continue;
                    shown++;
                    // The projectile and every descendant object with what's on it.
                    var sb = new System.Text.StringBuilder("[lights] bullet " + p.name + " layer " + LayerMask.LayerToName(p.gameObject.layer)
                        + " shader " + (p.sprite && p.sprite.renderer ? p.sprite.renderer.sharedMaterial.shader.name : "-") + ":");
                    foreach (var comp in p.GetComponentsInChildren<Component>(true))
                        sb.Append(" ").Append(comp.gameObject == p.gameObject ? "" : comp.gameObject.name + ".").Append(comp.GetType().Name);
                    Plugin.Log.LogInfo(sb.ToString());
                    // every renderer in it
                    foreach (var r in p.GetComponentsInChildren<Renderer>(true))
                        Plugin.Log.LogInfo($"[lights]   renderer {r.gameObject.name} {r.GetType().Name} on={r.enabled} layer {LayerMask.LayerToName(r.gameObject.layer)} mat {(r.sharedMaterial ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-")}");
                }
            }

            // F3: cycle through build shapes on this peer.
            if (Input.GetKeyDown(KeyCode.F3) && MatchState.Local != null && MatchState.InRound) DevBuild(MatchState.Local);

            // F2: give this peer the next weapon family, with nothing bought on it.
            if (Input.GetKeyDown(KeyCode.F2) && MatchState.Local != null && MatchState.InRound) DevGun(MatchState.Local);

            // F6, offline only: grants each of the four listed cards at count 1 if the card exists
            // and the fighter has none, then reapplies card effects.
            if (Input.GetKeyDown(KeyCode.F6) && MatchState.Local != null && MatchState.InRound && !NetSession.IsOnline)
            {
                var me = MatchState.Local;
                // the bee build's four proof cards, without buying anything
                foreach (string id in new[] { "drift_propellant", "swarm_chamber", "puppeteer_chip", "hive_core" })
                    if (CardEffects.Card(id) != null && me.CardCount(id) == 0) me.Cards[id] = 1;
                CardEffects.Apply(me);
                Hud.Toast("DEV: bee build");
            }
        }

        /// <summary>
        /// While a match runs with one local player, Gungeon's update sees only the primary player,
        /// so the extra fighter bodies don't act on pause input.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), "InvariantUpdate")]
        private static class PauseInputPrimaryOnly
        {
            /// <summary>
            /// Holds the real player array between Prefix and Finalizer for a single
            /// InvariantUpdate call. Both methods set it back to null.
            /// </summary>
            private static PlayerController[] _saved;

            /// <summary>
            /// Access to GameManager's private player array, so it can be swapped for the duration
            /// of one call.
            /// </summary>
            private static readonly AccessTools.FieldRef<GameManager, PlayerController[]> PlayersRef =
                AccessTools.FieldRefAccess<GameManager, PlayerController[]>("m_players");

            /// <summary>
            /// Read only for the Esc diagnostics log.
            /// </summary>
            private static readonly AccessTools.FieldRef<GameManager, bool> PreventUnpauseRef =
                AccessTools.FieldRefAccess<GameManager, bool>("m_preventUnpausing");

            /// <summary>
            /// Caps the Esc diagnostics at six log lines per session.
            /// </summary>
            private static int _escLogs;

            /// <summary>
            /// Swaps the player array only when a match is active, a primary player exists, there
            /// is no secondary player, and the array holds two or more players. The original call
            /// then sees an array holding only the primary player.
            /// </summary>
            private static void Prefix(GameManager __instance)
            {
                _saved = null;
                if (Plugin.DevTools.Value && _escLogs < 6 && MatchState.Active && Input.GetKeyDown(KeyCode.Escape))
                {
                    _escLogs++;
                    var input = BraveInput.GetInstanceForPlayer(0);
                    Plugin.Log.LogInfo($"[pause] Esc: dungeon={__instance.Dungeon != null} prevent={PreventUnpauseRef(__instance)} loading={__instance.IsLoadingLevel} "
                        + $"mainMenu={Foyer.DoMainMenu} foyer={__instance.IsFoyer} paused={__instance.IsPaused} players={__instance.AllPlayers.Length} "
                        + $"pauseAction={(input != null && input.ActiveActions != null ? input.ActiveActions.PauseAction.WasPressed.ToString() : "no input")}");
                }
                if (!MatchState.Active || __instance.PrimaryPlayer == null || __instance.SecondaryPlayer != null) return;
                var m = PlayersRef(__instance);
                if (m == null || m.Length < 2) return;
                _saved = m;
                PlayersRef(__instance) = new[] { __instance.PrimaryPlayer };
            }

            /// <summary>
            /// Harmony runs the finalizer even when InvariantUpdate throws, so the saved array is
            /// always put back. Returning the incoming exception passes it on unchanged.
            /// </summary>
            private static Exception Finalizer(GameManager __instance, Exception __exception)
            {
                if (_saved != null) PlayersRef(__instance) = _saved;
                _saved = null;
                return __exception;
            }
        }

        /// <summary>
        /// No level name card on level change while a match runs.
        /// </summary>
        [HarmonyPatch(typeof(LevelNameUIManager), nameof(LevelNameUIManager.ShowLevelName))]
        private static class NoLevelNameCard
        {
            /// <summary>
            /// Returning false skips Gungeon's level name card for as long as a match is active.
            /// </summary>
            private static bool Prefix() => !MatchState.Active;
        }

        /// <summary>
        /// Online, with more than one human, the Gungeon pause menu stays shut: Esc opens the match menu
        /// (leave button) instead. Offline the stock menu stays.
        /// </summary>
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.Pause))]
        private static class OnlineNoPause
        {
            /// <summary>
            /// Harmony skips the original Pause when this returns false. That happens only when a
            /// match is active, online, with more than one human. The match menu is toggled
            /// instead.
            /// </summary>
            private static bool Prefix()
            {
                if (!MatchState.Active || !NetSession.IsOnline || NetSession.Instance.Humans.Count <= 1) return true;
                Hud.ToggleMenu();
                return false;
            }
        }

        /// <summary>The object's path in the hierarchy. Only for reading the logs.</summary>
        private static string Path(Transform t)
        {
            // Prepends parent names until the root is reached or the string reaches 160
            // characters. For example, a light under Room/Lamps gives "Room/Lamps/Light".
            string s = t.name;
            for (var p = t.parent; p != null && s.Length < 160; p = p.parent) s = p.name + "/" + s;
            return s;
        }



        /// <summary>
        /// Labels for the DevBuild presets, one per index. The last entry has no case in DevBuild's
        /// switch, so that preset is an empty card list.
        /// </summary>
        private static readonly string[] DevBuildNames =
        {
            "SPRAY (about 20 extra bullets)",
            "SPRAY (about 55)",
            "SPRAY (about 175)",
            "BEAM FORMS (every beam card)",
            "EVOLVED (22 cards)",
            "NO CARDS",
        };

        /// <summary>
        /// Gun ids cycled by F2 in this order. They are passed straight to Gungeon's pickup
        /// database.
        /// </summary>
        private static readonly int[] DevGuns =
        {
            394, 4, 2, 149, 6, 52, 14, 29, 60, 130, 53, 10, 7, 19, 32, 40, 54, 20, 87
        };
        /// <summary>
        /// Position in DevGuns. The first press steps from -1 to 0.
        /// </summary>
        private static int _devGun = -1;

        /// <summary>
        /// Replaces the fighter's guns with the single next gun in the cycle, applies the loadout
        /// and sends the shop state, so peers get the change. The name falls back to "#" plus the
        /// id when the database has no Gun for it.
        /// </summary>
        private static void DevGun(Fighter me)
        {
            _devGun = (_devGun + 1) % DevGuns.Length;
            int gun = DevGuns[_devGun];
            me.Guns.Clear();
            me.Guns.Add(gun);
            GunShop.ApplyLoadout(me);
            Sync.SendShopState(me);
            var g = PickupObjectDatabase.GetById(gun) as Gun;
            string name = g != null ? g.EncounterNameOrDisplayName : "#" + gun;
            Plugin.Log.LogInfo($"[dev] gun {gun} {name} theme {(g != null ? GunStyles.For(g).St.Theme.ToString() : "?")} beam {Power.Gun(gun).IsBeam}");
            Hud.Toast("DEV: " + name);
        }

        /// <summary>What Gungeon's clock layer is holding, trimmed: whether a time clock, ForceSlow or pause has the multiplier.</summary>
        public static void LogTime()
        {
            // Reads BraveTime's private source and multiplier lists by reflection and pairs them
            // by index. A source without a matching multiplier shows -1, and destroyed sources are
            // marked. Errors are logged as warnings, so this is safe to call from the F5 dump.
            try
            {
                var srcs = AccessTools.Field(typeof(BraveTime), "m_sources").GetValue(null) as List<GameObject>;
                var mults = AccessTools.Field(typeof(BraveTime), "m_multipliers").GetValue(null) as List<float>;
                var sb = new System.Text.StringBuilder($"[time] timeScale={Time.timeScale:0.###} dt={Time.deltaTime:0.####} brave={BraveTime.DeltaTime:0.####} bossIntro={GameManager.IsBossIntro} sources:");
                if (srcs != null)
                    for (int i = 0; i < srcs.Count; i++)
                        sb.Append($" {(srcs[i] ? srcs[i].name : "<destroyed>")}={(mults != null && i < mults.Count ? mults[i] : -1):0.###}");
                Plugin.Log.LogInfo(sb.ToString());

                // Every player-fired shot still alive: whether it moves, and what might be holding it.
                int moving = 0, held = 0;
                string frozen = "";
                foreach (var p in StaticReferenceManager.AllProjectiles)
                {
                    if (!p || !(p.Owner is PlayerController)) continue;
                    // A shot faster than 0.2 counts as moving. A shot without a rigidbody reports
                    // -1 and counts as still.
                    float v = p.specRigidbody ? p.specRigidbody.Velocity.magnitude : -1;
                    if (v > 0.2f) moving++; else held++;
                    // The length check runs before each append, so the detail string can end up
                    // one entry past 300 characters.
                    if (frozen.Length < 300)
                        frozen += $" [{p.name} v={v:0.0} spd={p.Speed:0.0} on={p.enabled} srb={p.specRigidbody && p.specRigidbody.enabled} manual={p.ManualControl}]";
                }
                Plugin.Log.LogInfo($"[time] fighter bullets moving={moving} still={held}{frozen}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[time] {e.Message}"); }
        }

        /// <summary>
        /// Steps to the next preset, clears every card, and adds only cards that exist. The last
        /// preset therefore leaves no cards. For example, preset 0 adds 12 + 6 + 6 + 2 + 3 + 4 = 33
        /// cards when all six exist.
        /// </summary>
        private static void DevBuild(Fighter me)
        {
            _devBuild = (_devBuild + 1) % DevBuildNames.Length;
            me.Cards.Clear();
            Action<string, int> add = (id, n) => { if (CardEffects.Card(id) != null) me.Cards[id] = me.CardCount(id) + n; };
            switch (_devBuild)
            {
                case 0: // spray: a couple of cards of everything
                    add("swarm_chamber", 12);
                    add("buckshot_choke", 6);
                    add("scattershot_drum", 6);
                    add("seeker_chip", 2);
                    add("splitter_chamber", 3);
                    add("combat_spurs", 4);
                    break;
                case 1: // a bigger spray
                    add("swarm_chamber", 200);
                    add("splitter_chamber", 2);
                    add("big_bore", 2);
                    break;
                case 2: // and the far end of it
                    add("swarm_chamber", 2000);
                    break;
                case 3: // every beam card
                    foreach (string id in new[] { "burst_trigger", "momentum_rounds", "orbital_ring", "serpent_barrel", "rocket_propellant", "boomerang_barrel",
                        "black_hole_core", "spin_motor", "first_strike_mag", "finisher_round", "hot_swap_mag", "phase_rounds", "det_cord", "lightning_rod", "lucky_seven", "stun_rounds" })
                        add(id, 1);
                    add("mirror_chamber", 2);
                    break;
                case 4: // evolved: every line at once, to see the whole tree
                    foreach (string id in new[] { "big_bore", "laser_sight", "extended_mag", "padded_stock", "tracer_rounds", "kinetic_muzzle", "hair_trigger",
                        "tesla_coil", "battery_pack", "coin_magnet", "leech_barrel", "seeker_chip", "big_iron", "incendiary_rounds", "rifled_barrel", "drill_bit",
                        "swarm_chamber", "rubber_rounds", "fang_charm", "dragons_breath" })
                        add(id, 1);
                    add("big_bore", 2);
                    break;
            }
            int count = 0;
            foreach (var kv in me.Cards) count += kv.Value;
            // The cached build is invalidated before the loadout is applied, so GunBuild.For
            // recomputes it from the new cards for the log line.
            GunBuild.Invalidate(me);
            GunShop.ApplyLoadout(me);
            Sync.SendShopState(me);
            var build = GunBuild.For(me);
            Plugin.Log.LogInfo($"[dev] build {DevBuildNames[_devBuild]}: {count} cards, extra bullets {build.TotalExtra}, burst {build.Burst}, split {build.Split}, crit every {build.CritEvery}, explode every {build.ExplodeEvery}, damage x{PowerCurve.Damage(me):0.00}, tier {PowerCurve.Tier}");
            Hud.Toast("DEV: " + DevBuildNames[_devBuild]);
        }
    }
}
