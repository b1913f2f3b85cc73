/*
 * Runs a one-time firing test of every gun in the pool on the authority's own bot during a live
 * round, then writes a text report. Each Tick for that bot advances a small state machine over a
 * sorted queue of gun ids: give the gun, hold fire, release, then judge it by bullets and beams
 * counted, Unity errors logged meanwhile and companion actors it spawned. After judging, the gun
 * is removed and the queue moves on. All state is static, so there is one audit per process, and
 * the version line that Finish writes stops Start from repeating it for the same version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Shop;

namespace GungeonRounds.Net
{
    public static class GunAudit
    {
        /// <summary>
        /// Read before and after each gun's test, and Judge counts the difference as beams fired,
        /// so only its change matters, not its absolute value.
        /// </summary>
        public static int BeamCount;

        public static bool Running { get; private set; }

        private static string FilePath { get { return Path.Combine(Plugin.DataDir, "gunaudit.txt"); } }

        /// <summary>
        /// _hooked keeps the log handler subscribed only once; _done stops every later Tick once
        /// the audit has finished or a report for this version already exists.
        /// </summary>
        private static bool _hooked, _done;
        private static List<int> _queue;
        /// <summary>
        /// _idx indexes _queue; _step is 0 while no gun is under test, 1 while firing and 2 while
        /// waiting after release.
        /// </summary>
        private static int _idx, _step;
        private static float _t;
        private static Gun _gun;
        /// <summary>
        /// Snapshots taken when a gun is given, so Judge measures only that gun's output.
        /// </summary>
        private static int _shots0, _beams0;
        private static int _errors;
        private static string _firstError;
        /// <summary>
        /// Instance IDs of the enemies that existed before the gun was given; any actor not in this
        /// set is a candidate helper.
        /// </summary>
        private static HashSet<int> _actors0;
        private static int _ok;
        private static readonly StringBuilder _report = new StringBuilder();
        private static readonly List<string> _flagged = new List<string>();
        private static readonly List<string> _plain = new List<string>();

        /// <summary>
        /// Judge runs only after both have elapsed, so a gun takes about 1.7 s when nothing
        /// interrupts it.
        /// </summary>
        private const float HoldS = 1.2f, ReleaseS = 0.5f;

        public static void Tick(Fighter f, float dt)
        {
            // Only the network authority runs the audit, and only while AutoTest is active.
            if (_done || !AutoTest.Active || !NetSession.IsAuthority) return;
            // Subject picks the first locally owned bot, and Ticks for every other fighter are
            // ignored.
            if (f == null || f != Subject()) return;

            // All of these must hold for a test to proceed: a live round outside the no-respawn
            // phase, a living fighter with a body, no ceasefire and a ready gun pool.
            bool ok = MatchState.Active && MatchState.Phase == Phase.Round && !MatchState.NoRespawnPhase
                      && f.HasBody && !f.Dead && !Combat.Ceasefire.On && GunPool.Ready;

            if (!Running)
            {
                // The audit waits until the round clock reaches 6 s before it starts.
                if (!ok || MatchState.Clock < 6f) return;
                if (!Start()) return;
            }
            // When the conditions lapse mid-run, Abort takes the gun away and resets the step
            // without advancing _idx, so the same gun is tested again from scratch later.
            if (!ok) { Abort(f); return; }

            // An exception in a step goes into the full report, and Next flags and skips that gun,
            // so a gun that throws cannot stall the queue.
            try { Step(f, dt); }
            catch (Exception e)
            {
                _report.AppendLine("  audit error on #" + Current + ": " + e.Message);
                Next(f, "audit error: " + e.Message);
            }
        }

        private static Fighter Subject()
        {
            foreach (Fighter b in MatchState.Fighters)
                if (b.Kind == FighterKind.Bot && b.IsMine) return b;
            return null;
        }

        /// <summary>
        /// -1 when no queue exists yet or every gun has been handled.
        /// </summary>
        private static int Current { get { return _queue == null || _idx >= _queue.Count ? -1 : _queue[_idx]; } }

        private static bool Start()
        {
            try
            {
                // Finish writes "version <v> " at the top, and the trailing space keeps 1.2 from
                // matching a report written for 1.2.1. If the read throws, the check is skipped
                // and the audit runs.
                if (File.Exists(FilePath) && File.ReadAllText(FilePath).Contains("version " + Plugin.Version + " "))
                { _done = true; Plugin.Log.LogInfo("[gunaudit] already done for " + Plugin.Version); return false; }
            }
            catch { }
            if (!_hooked) { _hooked = true; Application.logMessageReceived += OnLog; }
            // A sorted copy of the pool, so guns are tested and reported in ascending id order.
            _queue = new List<int>(GunPool.Auto);
            _queue.Sort();
            _idx = 0; _step = 0; _ok = 0; _flagged.Clear(); _plain.Clear(); _report.Length = 0;
            Running = true;
            Plugin.Log.LogInfo("[gunaudit] firing " + _queue.Count + " guns from Gungeon's pool, one at a time");
            return true;
        }

        private static void OnLog(string condition, string stack, LogType type)
        {
            // Counts only while a gun is firing or being waited on, so errors logged between guns
            // are charged to none of them.
            if (!Running || _step == 0) return;
            if (type == LogType.Error || type == LogType.Exception)
            { _errors++; if (_firstError == null) _firstError = (condition ?? "").Split('\n')[0]; }
        }

        private static void Step(Fighter f, float dt)
        {
            PlayerController pc = f.Pc;
            // Once _idx passes the end of the queue, the report is written instead.
            if (_idx >= _queue.Count) { Finish(f); return; }

            if (_step == 0)
            {
                // Setup falls straight through to equipping and firing in the same call.
                Gun src = PickupObjectDatabase.GetById(Current) as Gun;
                if (src == null) { Next(f, "not in the item database"); return; }
                _gun = pc.inventory.AddGunToInventory(src, true);
                if (_gun == null) { Next(f, "couldn't be given to the player"); return; }
                GunShop.MakeInfinite(_gun);
                _shots0 = f.BulletCounter; _beams0 = BeamCount;
                _errors = 0; _firstError = null;
                _actors0 = new HashSet<int>();
                foreach (AIActor a in StaticReferenceManager.AllEnemies) if (a) _actors0.Add(a.GetInstanceID());
                _t = 0; _step = 1;
            }

            if (_gun != null && pc.CurrentGun != _gun)
            {
                // ChangeGun takes a relative offset: with the test gun at index 3 and the held gun
                // at index 1, it is called with 2.
                int want = pc.inventory.AllGuns.IndexOf(_gun), now = pc.inventory.AllGuns.IndexOf(pc.CurrentGun);
                // If the gun has left the inventory, the step returns to 0, so on the next call
                // the gun is given again with fresh snapshots.
                if (want < 0) { _step = 0; return; }
                pc.inventory.ChangeGun(want - now, false, false);
            }

            _t += dt;
            // Fire is held only in step 1; step 2 keeps it released.
            f.Cmd.Fire = (_step == 1);

            // Returning here starts the release timer from zero instead of adding this tick's dt
            // to it.
            if (_step == 1 && _t >= HoldS) { _step = 2; _t = 0; return; }
            if (_step == 2 && _t >= ReleaseS) Judge(f);
        }

        private static void Judge(Fighter f)
        {
            int shots = f.BulletCounter - _shots0, beams = BeamCount - _beams0;

            int helpers = 0; string helperName = null;
            // Iterates a copy, so erasing actors inside the loop does not touch the collection
            // being enumerated.
            foreach (AIActor a in new List<AIActor>(StaticReferenceManager.AllEnemies))
            {
                if (!a || _actors0.Contains(a.GetInstanceID())) continue;
                // A new actor counts as a helper if the test player owns it as a companion, or if
                // it has any companion owner and is not a live wave enemy.
                bool owned = a.CompanionOwner == f.Pc || (!Arena.Waves.Live.ContainsKey(a.GetInstanceID()) && a.CompanionOwner != null);
                if (!owned) continue;
                // When several helpers spawn, only the last one's name is reported.
                helpers++; helperName = a.ActorName ?? a.name;
                try { a.EraseFromExistence(true); } catch { }
            }

            List<string> problems = new List<string>();
            // For example, no bullets, no beams and 2 logged errors give "fired nothing; 2
            // error(s): <first line>".
            if (shots == 0 && beams == 0) problems.Add("fired nothing");
            if (_errors > 0) problems.Add(_errors + " error(s): " + _firstError);
            if (helpers > 0) problems.Add("spawned " + helpers + " helper(s) (" + helperName + ")");

            Next(f, problems.Count == 0 ? null : string.Join("; ", problems.ToArray()), shots, beams);
        }

        /// <summary>
        /// Records the result for Current and always advances the queue; shots and beams default to
        /// 0 when a gun is flagged before it fired.
        /// </summary>
        private static void Next(Fighter f, string problem, int shots = 0, int beams = 0)
        {
            int id = Current;
            Gun src = PickupObjectDatabase.GetById(id) as Gun;
            string name = src != null ? src.EncounterNameOrDisplayName : "?";
            GunsRow row = GunShop.Row(id);
            string tier = row != null ? row.Tier : "?";

            string look = "?";
            try
            {
                GunStyles.Look L = GunStyles.For(id);
                look = L.St.Theme + (L.HasPixels ? "" : " (sprite unreadable)");
                // Guns with the Classic theme or an unreadable sprite are also listed in the
                // report's no-theme section.
                if (L.St.Theme == PartForge.Theme.Classic || !L.HasPixels) _plain.Add(string.Format("#{0} {1}: {2}", id, name, look));
            }
            catch { }
            // The report's tier field then reads "<tier>, <theme>", or "?" for any part that could
            // not be found.
            tier = tier + ", " + look;

            if (problem == null)
            {
                _ok++;
                _report.AppendLine(string.Format("  ok   #{0} {1} ({2}): {3} bullets{4}", id, name, tier, shots,
                    beams > 0 ? ", " + beams + " beam(s)" : ""));
            }
            else
            {
                _flagged.Add(string.Format("#{0} {1} ({2}): {3}", id, name, tier, problem));
                _report.AppendLine(string.Format("  FLAG #{0} {1} ({2}): {3}", id, name, tier, problem));
                Plugin.Log.LogInfo(string.Format("[gunaudit] FLAG #{0} {1} ({2}): {3}", id, name, tier, problem));
            }

            RemoveGun(f);
            f.Cmd.Fire = false;
            _idx++; _step = 0; _t = 0;
        }

        private static void RemoveGun(Fighter f)
        {
            try
            {
                // The gun is removed only while it is still held and the fighter has a body, but
                // _gun is cleared in every case.
                if (_gun != null && f.HasBody && f.Pc.inventory.AllGuns.Contains(_gun))
                    f.Pc.inventory.RemoveGunFromInventory(_gun);
            }
            catch { }
            _gun = null;
        }

        /// <summary>
        /// _idx is left unchanged, so the interrupted gun is the next one tested.
        /// </summary>
        private static void Abort(Fighter f) { if (_step != 0) { RemoveGun(f); _step = 0; } }

        private static void Finish(Fighter f)
        {
            // Setting _done means Tick does nothing more in this process.
            Running = false; _done = true;

            StringBuilder sb = new StringBuilder();
            // Start looks for this version text when it decides whether an audit has already run.
            sb.AppendLine("Enter the Rounds gun audit, version " + Plugin.Version + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine(string.Format("{0} guns from Gungeon fired: {1} ok, {2} flagged. Blocked before the test: {3}.",
                _queue.Count, _ok, _flagged.Count, GunPool.Blocked.Count));
            sb.AppendLine();
            sb.AppendLine("FLAGGED:");
            foreach (string s in _flagged) sb.AppendLine("  " + s);
            sb.AppendLine();
            sb.AppendLine("NO SPECIFIC THEME (plain Classic look, or the sprite couldn't be read):");
            foreach (string s in _plain) sb.AppendLine("  " + s);
            sb.AppendLine();
            sb.AppendLine("BLOCKED BY RULES:");
            foreach (string s in GunPool.Blocked) sb.AppendLine("  " + s);
            sb.AppendLine();
            sb.AppendLine("ALL:");
            sb.Append(_report);

            // A failed write is only logged; _done is already set, so the audit will not retry in
            // this process.
            try { File.WriteAllText(FilePath, sb.ToString()); }
            catch (Exception e) { Plugin.Log.LogWarning("[gunaudit] writing " + FilePath + ": " + e.Message); }

            Plugin.Log.LogInfo(string.Format("[gunaudit] done: {0} guns, {1} ok, {2} flagged - see gunaudit.txt",
                _queue.Count, _ok, _flagged.Count));
            // Any exception from ApplyLoadout is swallowed, so Finish always returns normally.
            try { GunShop.ApplyLoadout(f); } catch { }
        }
    }
}
