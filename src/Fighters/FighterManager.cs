using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using GungeonRounds.Arena;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;

namespace GungeonRounds.Fighters
{
    /// <summary>
    /// Owns the fighters, drives their inputs each frame, and applies the match's
    /// rules to the game: who moves, who fires, what the HUD shows.
    /// </summary>
    public static class FighterManager
    {
        const string BodyPrefab = "PlayerRogue";
        const int FallbackGunId = 89;

        public static readonly Color[] Palette = new Color[]
        {
            new Color(1.00f, 0.55f, 0.15f),   // orange
            new Color(0.25f, 0.60f, 1.00f),   // blue
            new Color(0.35f, 0.85f, 0.35f),   // green
            new Color(1.00f, 0.40f, 0.70f),   // pink
            new Color(1.00f, 0.88f, 0.25f),   // yellow
            new Color(0.65f, 0.40f, 1.00f),   // purple
            new Color(0.25f, 0.90f, 0.90f),   // cyan
            new Color(0.95f, 0.25f, 0.25f),   // red
            new Color(0.93f, 0.93f, 0.90f),   // bone
            new Color(0.62f, 0.42f, 0.26f),   // brown
            new Color(0.72f, 1.00f, 0.22f),   // lime
            new Color(0.22f, 0.30f, 0.72f),   // navy
        };

        /// <summary>
        /// The entries must stay in the same order as Palette, since both are read with one index.
        /// </summary>
        public static readonly string[] PaletteNames = new string[]
        {
            "ORANGE", "BLUE", "GREEN", "PINK", "YELLOW", "PURPLE",
            "CYAN", "RED", "BONE", "BROWN", "LIME", "NAVY"
        };

        public static readonly string[] BotNames = new string[]
        {
            "Bulleteer","Shellby","Kin Kong","Gatsby","Blobert","Rounds","Ammo Andy","Lead Ted"
        };

        public static bool ValidColor(int i) { return i >= 0 && i < Palette.Length; }

        /// <summary>
        /// Each of the twelve colors goes to one fighter only. Rows that ask for a
        /// color someone else has — or for a color that does not exist, such as -1 —
        /// fall back to the first free one.
        /// </summary>
        public static int[] ResolveColors(IList<int> wanted)
        {
            int[] got = new int[wanted.Count];
            bool[] used = new bool[Palette.Length];
            for (int i = 0; i < wanted.Count; i++)
            {
                int c = wanted[i];
                // The first row to ask for a color keeps it, and any later duplicate is sent to
                // the second pass.
                if (ValidColor(c) && !used[c]) { got[i] = c; used[c] = true; }
                else got[i] = -1;
            }
            // The second pass runs only after every valid, unclaimed request has been honoured, so
            // a bot placed earlier in the list can never take a color a later player asked for.
            // For example, wanted {2, 2, -1} gives {2, 0, 1}.
            for (int i = 0; i < got.Length; i++)
            {
                if (got[i] >= 0) continue;
                int free = 0;
                // If all twelve colors are already used, free stays 0, so with more than twelve
                // rows the extra rows all get color 0.
                for (int c = 0; c < Palette.Length; c++) if (!used[c]) { free = c; break; }
                got[i] = free; used[free] = true;
            }
            return got;
        }

        /// <summary>
        /// Give every fighter of the current match its color. Players keep the color
        /// they picked; bots take whatever colors are still free.
        /// </summary>
        public static void AssignColors()
        {
            List<int> wanted = new List<int>();
            // Bots ask for -1 so they never compete with a player's pick. The list keeps the order
            // of MatchState.Fighters because the results are matched back to fighters by index.
            foreach (Fighter f in MatchState.Fighters) wanted.Add(f.Kind == FighterKind.Bot ? -1 : f.ColorIndex);
            int[] got = ResolveColors(wanted);
            for (int i = 0; i < got.Length; i++) SetColor(MatchState.Fighters[i], got[i]);
        }

        /// <summary>Paint a fighter and remember the color it chose.</summary>
        public static void SetColor(Fighter f, int idx)
        {
            // An invalid index falls back to the slot's own color, so slot 13 gets palette entry
            // 1.
            f.ColorIndex = ValidColor(idx) ? idx : f.Slot % Palette.Length;
            f.Color = Palette[f.ColorIndex];
        }

        public static Fighter Add(int slot, string name, FighterKind kind, int ownerPeer, int face,
                                  string look = "", int color = -1)
        {
            Fighter f = new Fighter
            {
                Slot = slot, Name = name, Kind = kind, OwnerPeer = ownerPeer,
                Face = face, Look = look ?? "", Color = Palette[slot % Palette.Length],
                MaxHp = 100f,
                Hp = 100f,
                Money = 0, Keys = 2
            };
            // ColorIndex keeps the requested value even when it is -1. Only Color falls back to
            // the slot's palette entry.
            f.ColorIndex = color;
            if (ValidColor(color)) f.Color = Palette[color];
            MatchState.Fighters.Add(f);
            return f;
        }

        /// <summary>Make sure every fighter has a body and a controller.</summary>
        public static void SpawnBodies()
        {
            GameManager gm = GameManager.Instance;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f.Kind == FighterKind.Me)
                {
                    f.Pc = gm.PrimaryPlayer;
                }
                else if (!f.HasBody)
                {
                    // Every other fighter gets a copy of the game's own player body.
                    GameObject go = UnityEngine.Object.Instantiate(
                        (GameObject)BraveResources.Load(BodyPrefab, ".prefab"),
                        Vector3.zero, Quaternion.identity);
                    go.SetActive(true);
                    PlayerController pc = go.GetComponent<PlayerController>();
                    pc.PlayerIDX = 1;
                    pc.ActorName = "GR Fighter " + f.Slot;
                    f.Pc = pc;
                }
                if (f.HasBody)
                {
                    // The body's own starting kit is dropped — the shop hands out the guns.
                    f.Pc.startingGunIds = new List<int>();
                    f.Pc.startingAlternateGunIds = new List<int>();
                    f.Pc.startingActiveItemIds.Clear();
                    f.Pc.startingPassiveItemIds.Clear();
                    if (f.Kind == FighterKind.Bot && f.Brain == null)
                        f.Brain = new BotBrain(f, BotProfile());
                }
            }
            // Controllers have to be registered before faces, stats and spawn placement are
            // applied in the loop below.
            gm.RefreshAllPlayers();   // so the game sees every controller
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f.HasBody)
                {
                    Faces.Attach(f);
                    f.NeedsLoadout = true;      // the game resets each body's stats as it awakes
                    f.MaxHp = FighterHealth.MaxHpFor(f);
                    f.ResetRound();
                    f.InvulnUntil = 0;           // Gungeon's respawn iframes would eat the first hits
                    Respawn.ShowBody(f);
                }
            }
            // Placement comes last, after every body has been reset and shown.
            PlaceAtSpawns();
        }

        /// <summary>
        /// Every frame: watch the control locks, keep other bodies out of the camera,
        /// hand out pending loadouts, and point idle guns.
        /// </summary>
        public static void Pump()
        {
            // The game can take the controls back at any moment, so the locks are
            // checked four times a second.
            if (Time.realtimeSinceStartup >= _lockWatchAt)
            {
                // Real time is used so the watch keeps running when the game's time scale is
                // slowed or stopped.
                _lockWatchAt = Time.realtimeSinceStartup + 0.25f;
                WatchInputLocks();
            }
            foreach (Fighter f in MatchState.Fighters)
            {
                // Only our own body steers the camera.
                if (f.Kind != FighterKind.Me && f.HasBody && !f.Pc.IgnoredByCamera && SetIgnoredByCamera != null)
                    SetIgnoredByCamera.Invoke(f.Pc, new object[] { true });

                if (f.NeedsLoadout && f.HasBody && f.Pc.inventory != null)
                {
                    // The flag is cleared before the loadout is applied, so a loadout that throws
                    // is not retried every frame. It waits until the body has an inventory.
                    f.NeedsLoadout = false;
                    GunShop.ApplyLoadout(f);
                }

                HoldGun(f);
            }
        }

        /// <summary>
        /// While a fighter is held still before a round, point its gun at the
        /// island's center instead of wherever it last looked.
        /// </summary>
        static void HoldGun(Fighter f)
        {
            // This only acts on bodies with input switched off, which SetFrozen does before a
            // round.
            if (!f.HasBody || f.Dead || f.Pc.CurrentGun == null || f.Pc.CurrentInputState != PlayerInputState.NoInput) return;
            if (MatchState.Phase != Phase.Loading && MatchState.Phase != Phase.Countdown) return;

            try
            {
                PlayerController pc = f.Pc;
                Vector2 c = pc.specRigidbody.UnitCenter;
                Vector2 d = ArenaBuilder.IslandCenter.ToCenterVector2() - c;
                // Within one unit of the center, or with a NaN direction, there is nothing
                // sensible to normalize, so the gun points right.
                if (d.sqrMagnitude < 1f || !NanGuard.Ok(d)) d = Vector2.right;
                Vector2 aim = c + d.normalized * 3f;
                pc.CurrentGun.HandleAimRotation(aim, false, 1f);
                // The controller's stored gun angle is set to match the rotation just applied.
                GunAngleRef(pc) = d.ToAngle();
                if (pc.CurrentGun.sprite) pc.CurrentGun.sprite.UpdateZDepth();
            }
            catch { }
        }

        /// <summary>Put every fighter with a body on its spawn.</summary>
        public static void PlaceAtSpawns()
        {
            List<Vector2> pts = ArenaBuilder.SpawnPoints;
            if (pts.Count == 0) return;

            foreach (Fighter f in MatchState.Fighters)
                if (f.HasBody) Respawn.Place(f, pts[f.Slot % pts.Count]);
        }

        public static void DespawnExtras()
        {
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f.Kind == FighterKind.Me || !f.HasBody) continue;
                // Card effects are dropped before the object is destroyed, while the controller
                // can still be passed in.
                CardEffects.Forget(f.Pc);
                UnityEngine.Object.Destroy(f.Pc.gameObject);
                f.Pc = null;
            }
            // Controllers are refreshed after the removals so the game's player list matches what
            // is left.
            if (GameManager.HasInstance) GameManager.Instance.RefreshAllPlayers();   // so the game loses the ones we removed
        }

        public static void DespawnAll()
        {
            // After DespawnExtras only our own body still has a controller, so only it is detached
            // here.
            DespawnExtras();
            foreach (Fighter f in MatchState.Fighters)
            {
                if (f.Pc)
                {
                    Faces.Detach(f);
                    CardEffects.Forget(f.Pc);
                }
            }
        }

        /// <summary>
        /// Lift Gungeon's control lock off a fighter's hands. Cutscenes and boss intros
        /// take it, and in a match nothing may be left to give it back.
        /// </summary>
        public static void ReleaseInputLocks(Fighter f, string when)
        {
            if (f == null || !f.HasBody) return;
            try
            {
                OverridableBool ob = DisableInputRef(f.Pc);
                if (ob == null || !ob.Value) return;

                string keys = "";
                try
                {
                    IList ov = OverridesRef(ob);
                    // The override keys are gathered for the log line only. A failure here does
                    // not stop the release.
                    if (ov != null) foreach (object o in ov) keys += (keys.Length > 0 ? "," : "") + (AccessTools.Field(o.GetType(), "key").GetValue(o) as string);
                }
                catch { }
                ob.ClearOverrides();

                // The 12-message cap is shared with the error log below and counts across the
                // whole session.
                if (_lockLogs++ < 12) Plugin.Log.LogWarning("[input] " + f.Name + ": released Gungeon's control lock (" + keys + ") at " + when);
            }
            catch (Exception e) { if (_lockLogs++ < 12) Plugin.Log.LogWarning("[input] release: " + e.Message); }
        }

        /// <summary>
        /// Undo whatever a cutscene may have left behind: end any boss kill cam still
        /// running, turn friction back on, clear slow motion held by destroyed objects,
        /// and give every body its controls and vulnerability back.
        /// </summary>
        public static void CleanUpAfterCutscenes(string when)
        {
            try
            {
                foreach (BossKillCam kc in UnityEngine.Object.FindObjectsOfType<BossKillCam>())
                {
                    if (kc == null) continue;
                    bool running = false;
                    // If the field cannot be read, the kill cam is treated as not running and left
                    // alone.
                    try { running = (bool)AccessTools.Field(typeof(BossKillCam), "m_isRunning").GetValue(kc); } catch { }
                    if (!running) continue;
                    try { AccessTools.Method(typeof(BossKillCam), "EndSequence").Invoke(kc, null);
                          Plugin.Log.LogWarning("[input] finished a boss kill cam still playing at " + when); }
                    catch (Exception e) { Plugin.Log.LogWarning("[input] kill cam end: " + e.Message); }
                }
                // The flag is reset even if no running kill cam was found.
                BossKillCam.BossDeathCamRunning = false;
                if (StickyFrictionManager.Instance != null) StickyFrictionManager.Instance.FrictionEnabled = true;

                var srcs = AccessTools.Field(typeof(BraveTime), "m_sources").GetValue(null) as List<GameObject>;
                if (srcs != null)
                    for (int i = srcs.Count - 1; i >= 0; i--)
                        if (srcs[i] == null) { BraveTime.ClearMultiplier(srcs[i]); Plugin.Log.LogWarning("[input] cleared slow motion left by a destroyed object at " + when); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[input] cutscene clean-up: " + e.Message); }

            foreach (Fighter f in MatchState.Fighters)
                if (f.HasBody)
                { ReleaseInputLocks(f, when); try { if (f.Pc.healthHaver) f.Pc.healthHaver.IsVulnerable = true; f.Pc.SuppressEffectUpdates = false; } catch { } }
        }

        /// <summary>
        /// While a round or a live boss fight is on (and no boss intro is playing),
        /// release any control lock on our own bodies and on remote ones.
        /// </summary>
        public static void WatchInputLocks()
        {
            if (!MatchState.Active || GameManager.IsBossIntro) return;
            // In the boss phase, locks are released only while a boss is still alive.
            if (MatchState.Phase != Phase.Round && (MatchState.Phase != Phase.Boss || !BossStage.AnyBossAlive())) return;

            foreach (Fighter f in MatchState.Fighters)
                if (f.IsMine || f.Kind == FighterKind.Remote) ReleaseInputLocks(f, "a fight (" + MatchState.Phase + ")");
        }

        public static void SetFrozen(bool frozen)
        {
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.HasBody) continue;
                if (frozen)
                {
                    f.Pc.CurrentInputState = PlayerInputState.NoInput;
                    if (f.Pc.CurrentGun) f.Pc.CurrentGun.CeaseAttack(false, null);
                    f.Pc.specRigidbody.Velocity = Vector2.zero;
                }
                else
                {
                    ReleaseInputLocks(f, "the round start");
                    // Ghosts get movement back but not their guns.
                    f.Pc.CurrentInputState = f.IsGhost ? PlayerInputState.OnlyMovement : PlayerInputState.AllInput;
                }
                // Runs on both freeze and unfreeze.
                if (f.IsLocalHuman) f.Pc.forceAimPoint = null;   // hand the aim back if we'd taken it
            }
        }

        static float _lockWatchAt;
        static int _lockLogs;

        /// <summary>
        /// Every tick: bots think (and so do we on autopilot), bots we own are steered
        /// and their guns audited, and every other body is moved from the network.
        /// </summary>
        public static void Tick(float dt)
        {
            NanGuard.Tick();

            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.HasBody) continue;
                if (f.Kind == FighterKind.Me)
                {
                    if (Plugin.Autopilot)
                    {
                        // The brain for our own body is created the first time autopilot is on.
                        if (f.Brain == null) f.Brain = new BotBrain(f, BotProfile());
                        f.Brain.Think(dt);
                    }
                }
                else if (f.Kind == FighterKind.Bot && f.IsMine && f.Brain != null)
                {
                    f.Brain.Think(dt);
                    Knot.SteerBot(f);
                    GunAudit.Tick(f, dt);
                }
                else Sync.DriveRemote(f, dt);
            }
        }

        /// <summary>
        /// Log each fighter's build: cards, relics, extra bullets per shot, damage and
        /// fire rate, walking speed, money and current gun.
        /// </summary>
        public static void LogBuilds()
        {
            try
            {
                foreach (Fighter f in MatchState.Fighters)
                {
                    int total = 0;
                    foreach (KeyValuePair<string, int> kv in f.Cards) total += kv.Value;
                    GunBuild gb = GunBuild.For(f);
                    string walk = f.HasBody ? f.Pc.stats.MovementSpeed.ToString("0.0") : "-";
                    string gun = f.HasBody && f.Pc.CurrentGun ? f.Pc.CurrentGun.EncounterNameOrDisplayName : "-";
                    Plugin.Log.LogInfo(string.Format("[build] {0} ({1}): {2} cards, {3} relics, +{4} bullets/shot, damage x{5:0.00}, fire rate x{6:0.00}, walk {7}, ${8}, gun {9}",
                        f.Name, f.Kind, total, f.Relics.Count,
                        gb.TotalExtra, PowerCurve.Damage(f), PowerCurve.FireRate(f),
                        walk, f.Money, gun));
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[build] " + e.Message); }
        }

        public static BotsRow BotProfile()
        {
            foreach (BotsRow r in Sheets.Bots) if (r.Id == MatchState.Settings.BotDifficulty) return r;
            // Unknown difficulty ids fall back to the first row, which must exist.
            return Sheets.Bots[0];
        }

        /// <summary>
        /// Turn a fighter's command into the game's input: aim, fire, reload, roll,
        /// and the direction to walk in.
        /// </summary>
        public static Vector2 Drive(Fighter f)
        {
            Hang.At = "FighterManager.Drive";
            PlayerController pc = f.Pc;
            FighterCommand cmd = f.Cmd;
            if (f.Dead || f.Eliminated || pc.CurrentInputState == PlayerInputState.NoInput)
            {
                StopFire(f);
                return Vector2.zero;
            }
            // A time scale below 0.01 counts as paused. Fire is released so no shot is queued up
            // for when time resumes.
            if (GameManager.IsBossIntro || Time.timeScale < 0.01f)
            {
                StopFire(f);
                return Vector2.zero;
            }
            // A NaN aim is replaced with a point one unit to the right of the body, so the gun
            // angle below stays finite.
            if (!NanGuard.Ok(cmd.Aim)) cmd.Aim = pc.specRigidbody.UnitCenter + Vector2.right;
            pc.forceAimPoint = cmd.Aim;

            if (pc.CurrentGun != null && pc.CurrentInputState != PlayerInputState.OnlyMovement)
            {
                pc.CurrentGun.HandleAimRotation(cmd.Aim, false, 1f);
                GunAngleRef(pc) = (cmd.Aim - pc.specRigidbody.UnitCenter).ToAngle();
                bool wasFiring;
                _wasFiring.TryGetValue(f, out wasFiring);
                // This runs every frame the gun can be aimed, so guns picked up mid-round also get
                // infinite ammo.
                if (!pc.CurrentGun.InfiniteAmmo) GunShop.MakeInfinite(pc.CurrentGun);

                // Only bots this client owns are audited for duds. Remote bots are judged by their
                // owner.
                if (cmd.Fire && f.Kind == FighterKind.Bot && f.IsMine && CheckDud(f, pc))
                {
                    StopFire(f);
                    return Vector2.zero;
                }
                if (!cmd.Fire) f.FireSince = -1f;

                if (cmd.Fire)
                {
                    Gun gun = pc.CurrentGun;
                    ProjectileModule.ShootStyle style = gun.DefaultModule == null
                        ? ProjectileModule.ShootStyle.Automatic : gun.DefaultModule.shootStyle;
                    float pressedAt;
                    _pressedAt.TryGetValue(f, out pressedAt);
                    // On the first frame the trigger is held, the attack starts and the press time
                    // is recorded. Semi-automatic and charged bots measure from this time. If no
                    // entry exists yet, pressedAt is 0.
                    if (!wasFiring)
                    {
                        gun.Attack(null, null);
                        _pressedAt[f] = Time.time;
                    }
                    else if (f.Kind == FighterKind.Bot && style == ProjectileModule.ShootStyle.SemiAutomatic)
                    {
                        // A semi-automatic gun wants its trigger pulled again.
                        if (Time.time - pressedAt >= 0.2f)
                        {
                            gun.CeaseAttack(false, null);
                            gun.Attack(null, null);
                            _pressedAt[f] = Time.time;
                        }
                    }
                    else if (f.Kind == FighterKind.Bot && style == ProjectileModule.ShootStyle.Charged && Time.time - pressedAt >= 1.1f)
                    {
                        // A charged gun fires on release.
                        gun.CeaseAttack(true, null);
                        gun.Attack(null, null);
                        _pressedAt[f] = Time.time;
                    }
                    else gun.ContinueAttack(true, null);
                    _wasFiring[f] = true;
                }
                else StopFire(f);

                if (cmd.Reload && !pc.CurrentGun.IsReloading) pc.CurrentGun.Reload();
            }

            if (cmd.Roll && !pc.IsDodgeRolling && cmd.RollDir.sqrMagnitude > 0.01f && !f.Frozen)
                pc.ForceStartDodgeRoll(cmd.RollDir.normalized);
            // Roll and reload are one-shot requests. They are cleared even when they were not
            // carried out, for example while already rolling or while only movement is allowed.
            f.Cmd.Roll = false;
            f.Cmd.Reload = false;
            // A frozen fighter still aims and fires above, but it neither rolls nor walks.
            if (f.Frozen) return Vector2.zero;

            Vector2 move = cmd.Move;
            // Only vectors longer than 1 are shortened, so a diagonal (1,1) becomes about
            // (0.71,0.71). Shorter input is kept for slower walking.
            if (move.sqrMagnitude > 1f) move.Normalize();
            return move;
        }

        /// <summary>
        /// A bot whose gun has fired nothing for 3s marks it as a dud and switches to
        /// another gun, or to the fallback gun, which it is handed if it lacks one.
        /// </summary>
        static bool CheckDud(Fighter f, PlayerController pc)
        {
            Gun gun = pc.CurrentGun;
            if (gun == null) return false;
            if (f.FireSince < 0f) f.FireSince = Time.time;
            // The 3s count starts from whichever is later, the first frame the trigger was held or
            // the last shot. If the trigger was held at 10.0 and the last shot landed at 11.5, the
            // gun counts as a dud at 14.5. Time spent reloading never counts.
            if (gun.IsReloading || Time.time - Mathf.Max(f.FireSince, f.LastShotAt) < 3f) return false;

            f.DudGuns.Add(gun.PickupObjectId);
            Plugin.Log.LogWarning(string.Format("[bots] {0}: {1} (#{2}) fired nothing for 3s, switching guns",
                f.Name, gun.EncounterNameOrDisplayName, gun.PickupObjectId));

            GunInventory inv = pc.inventory;
            Gun next = null;
            // No break here, so this picks the last usable gun in inventory order.
            foreach (Gun g in inv.AllGuns)
                if (g != null && g != gun && !f.DudGuns.Contains(g.PickupObjectId)) next = g;
            if (next == null)
                foreach (Gun g in inv.AllGuns)
                    if (g != null && g.PickupObjectId == FallbackGunId) next = g;
            if (next == null)
            {
                Gun fallback = PickupObjectDatabase.GetById(FallbackGunId) as Gun;
                if (fallback != null) next = inv.AddGunToInventory(fallback, true);
            }
            // If the only gun left is the one that just failed, no switch happens. The gun is
            // still marked as a dud and the timers are reset.
            if (next != null && next != gun)
            {
                // ChangeGun takes an offset from the current gun, not an absolute index. With the
                // current gun at 3 and the next at 1, it moves by -2.
                inv.ChangeGun(inv.AllGuns.IndexOf(next) - inv.AllGuns.IndexOf(gun), false, false);
                GunShop.MakeInfinite(next);
            }
            // Both timers restart so the replacement gets a full 3s before it can be judged.
            f.FireSince = Time.time;
            f.LastShotAt = Time.time;
            // Returning true makes Drive stop firing and stand still for this frame.
            return true;
        }

        static void StopFire(Fighter f)
        {
            f.FireSince = -1f;
            bool was;
            // The gun is told to stop only on the frame firing ends, not on every idle frame.
            if (_wasFiring.TryGetValue(f, out was) && was && f.Pc && f.Pc.CurrentGun)
                f.Pc.CurrentGun.CeaseAttack(true, null);
            _wasFiring[f] = false;
        }

        static readonly Dictionary<Fighter, bool> _wasFiring = new Dictionary<Fighter, bool>();
        static readonly Dictionary<Fighter, float> _pressedAt = new Dictionary<Fighter, float>();
        static readonly MethodInfo SetIgnoredByCamera = AccessTools.PropertySetter(typeof(PlayerController), "IgnoredByCamera");
        static readonly AccessTools.FieldRef<PlayerController, OverridableBool> DisableInputRef = AccessTools.FieldRefAccess<PlayerController, OverridableBool>("m_disableInput");
        static readonly AccessTools.FieldRef<OverridableBool, IList> OverridesRef = AccessTools.FieldRefAccess<OverridableBool, IList>("m_overrides");
        static readonly AccessTools.FieldRef<PlayerController, float> GunAngleRef = AccessTools.FieldRefAccess<PlayerController, float>("m_currentGunAngle");

        /// <summary>A secondary body with no partner counts as its own other player.</summary>
        [HarmonyPatch(typeof(GameManager), "GetOtherPlayer")]
        static class NoPartner
        {
            static void Postfix(PlayerController p, ref PlayerController __result)
            {
                // This applies only to bodies that are not the primary player. The primary
                // player's result is left unchanged.
                if (__result == null && MatchState.Active && p != null && !p.IsPrimaryPlayer) __result = p;
            }
        }

        /// <summary>During a match every body counts as in combat, so all move at the same speed.</summary>
        [HarmonyPatch(typeof(PlayerController), "IsInCombat", MethodType.Getter)]
        static class SameSpeedEverywhere
        {
            static void Postfix(ref bool __result)
            {
                if (MatchState.Active) __result = true;
            }
        }

        /// <summary>
        /// Every fighter but our own is driven by its command instead of the keyboard;
        /// our own body is too while autopilot is on.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "HandlePlayerInput")]
        static class ControlPatch
        {
            static bool Prefix(PlayerController __instance, ref Vector2 __result)
            {
                if (!MatchState.Active) return true;
                Fighter f = MatchState.ByPc(__instance);
                if (f == null) return true;
                // Without autopilot our own body keeps the game's keyboard and pad handling.
                if (f.Kind == FighterKind.Me && !Plugin.Autopilot) return true;
                __result = FighterManager.Drive(f);
                return false;
            }
        }

        /// <summary>
        /// The game's HUD is drawn for our own body only: updates meant for any other
        /// fighter's body are skipped.
        /// </summary>
        [HarmonyPatch]
        static class HudOnlyLocal
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                string[] names = { "AddPassiveItemToDock", "DisableCoopPlayerUI", "ReenableCoopPlayerUI",
                                   "UpdatePlayerBlankUI", "SetAmmoCountColor", "UpdateGunData", "UpdateItemData",
                                   "InformNeedsReload", "StartPlayerReloadBar", "TriggerMetalGearGunSelect",
                                   "UpdatePlayerHealthUI", "TransitionToGhostUI", "UpdateGhostUI" };
                // Names the game does not define are skipped, so a missing method does not stop
                // the patch.
                foreach (string n in names) { MethodBase m = AccessTools.Method(typeof(GameUIRoot), n); if (m != null) yield return m; }
            }

            static bool Prefix(object[] __args, System.Reflection.MethodBase __originalMethod)
            {
                if (!MatchState.Active) return true;

                // These methods take the player as an argument, not as the object.
                PlayerController pc = null;
                for (int i = 0; i < __args.Length; i++) { pc = __args[i] as PlayerController; if (pc != null) break; }
                if (pc == null) return true;

                Fighter f = MatchState.ByPc(pc);
                // Bodies that are not fighters in the match fall through to the game's normal
                // handling.
                if (f != null && f.Kind != FighterKind.Me) return false;
                return true;
            }
        }

        /// <summary>
        /// Without a real second player, hide every ammo and item panel but the first
        /// whenever the game toggles the lower panels.
        /// </summary>
        [HarmonyPatch(typeof(GameUIRoot), "ToggleLowerPanels")]
        static class OnlyLocalLowerPanels
        {
            static void Postfix(GameUIRoot __instance)
            {
                if (!MatchState.Active || GameManager.Instance.SecondaryPlayer != null) return;

                // Index 0, our own panel, is left alone.
                for (int i = 1; i < __instance.ammoControllers.Count; i++)
                {
                    GameUIAmmoController ammo = __instance.ammoControllers[i];
                    if (!ammo) continue;
                    dfPanel panel = ammo.GetComponent<dfPanel>();
                    if (panel) panel.IsVisible = false;
                    ammo.ToggleRenderers(false);
                    ammo.temporarilyPreventVisible = true;
                }
                for (int i = 1; i < __instance.itemControllers.Count; i++)
                {
                    GameUIItemController item = __instance.itemControllers[i];
                    if (!item) continue;
                    dfPanel panel = item.GetComponent<dfPanel>();
                    if (panel) panel.IsVisible = false;
                    item.ToggleRenderers(false);
                    item.temporarilyPreventVisible = true;
                }
            }
        }

        [HarmonyPatch(typeof(GameUIRoot), "UpdatePlayerHealthUI")]
        static class HideHearts
        {
            static bool Prefix(GameUIRoot __instance)
            {
                if (!MatchState.Active) return true;

                foreach (GameUIHeartController h in __instance.heartControllers)
                    if (h && h.gameObject.activeSelf) h.gameObject.SetActive(false);
                // During a match this skips the update for every player, so the HudOnlyLocal
                // filter on this method never lets it through.
                return false;   // Gungeon would redraw the row whenever a counter ticked
            }
        }
    }
}
