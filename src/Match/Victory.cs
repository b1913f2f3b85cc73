/*
 * Runs the end-of-match sequence after the final boss falls, then a vote on what happens next.
 * Tick samples the boss position during the boss phase. Begin records each fighter's start and
 * pins the camera on the boss's last spot, and Animate plus DrawCinematic then drive three stages
 * (pull, hold, reveal) off real time since Begin. After the cinematic the host tallies the
 * per-slot votes in HostCount and broadcasts the choice; OnDecided records it and snapshots owned
 * items on Continue, and Tick calls Act once 1.6 s later. ApplyCarry restores that snapshot into
 * the next run and then drops it.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Match
{
    /// <summary>When the final boss falls, every gunslinger is pulled into a black hole where the boss stood, and the
    /// winner walks back out of it - after that everyone votes on what is next. The host decides the vote once every
    /// voter is in, or when time runs out with at least one vote cast.</summary>
    public static class Victory
    {
        /// <summary>
        /// The numeric values matter: HostCount uses them as indices into a four-slot tally, and
        /// DrawVote maps button i to (Choice)(i + 1), so None must stay 0 and the three options
        /// must stay in this order.
        /// </summary>
        public enum Choice : byte { None, Continue, Restart, Lobby }

        /// <summary>
        /// Pull runs from 0 to 2.8 s, hold from 2.8 to 3.6 s, and the reveal takes everything after
        /// that.
        /// </summary>
        private const float PullS = 2.8f, HoldS = 0.8f, RevealS = 3.4f;
        /// <summary>
        /// Voting opens only once T reaches this mark, and ResultsDelay exposes the same value to
        /// callers.
        /// </summary>
        public const float CinematicS = 7f;
        /// <summary>
        /// Measured from the end of the cinematic, so with at least one vote the tally closes once
        /// T passes 52 s.
        /// </summary>
        private const float VoteS = 45f; // the host decides without the stragglers, so a deserter can never hang the run

        public static bool On { get; private set; }
        /// <summary>
        /// Uses the real-time clock, so time scaling does not slow the cinematic; the 999 returned
        /// while off makes every stage and timeout test read as already finished.
        /// </summary>
        public static float T => On ? Time.realtimeSinceStartup - _startedAt : 999f;
        public static bool CinematicDone => !On || T >= CinematicS;
        public static float ResultsDelay => On ? CinematicS : 0f;

        /// <summary>While the last boss is still up, remember where it stands so the black hole can open there.</summary>
        public static void Tick()
        {
            // Sampled every frame while the boss lives; after it dies the last sample stays,
            // because _haveBoss is cleared only by Stop.
            if (MatchState.Active && MatchState.Phase == Phase.Boss)
            {
                HealthHaver b = BossStage.Boss;
                if (b && b.IsAlive && (bool)b.specRigidbody)
                {
                    _lastBoss = b.specRigidbody.UnitCenter;
                    _haveBoss = true;
                }
            }
            // Everything below runs only while the cinematic is on.
            if (!On)
                return;
            // A failure in the animation is logged, so vote counting and acting still run this
            // frame.
            try { Animate(); }
            catch (Exception e) { Plugin.Log.LogWarning("[victory] " + e.Message); }
            HostCount();
            // The 1.6 s delay lets the decided banner show before the run changes, and _acted
            // ensures Act fires once per decision.
            if (_decided != Choice.None && !_acted && Time.realtimeSinceStartup - _decidedAt > 1.6f)
            {
                _acted = true;
                Act(_decided);
            }
        }

        public static void Begin(int winner)
        {
            // Read before Stop, because Stop clears _haveBoss; _lastBoss itself survives.
            bool hadBoss = _haveBoss;
            // Restores sprites and camera from any earlier cinematic and empties the per-fighter
            // tables and votes.
            Stop();
            On = true;
            _startedAt = Time.realtimeSinceStartup;
            _winner = winner;
            _votes.Clear();
            _decided = Choice.None;
            _decidedAt = -1f;
            _acted = false;
            _swallowed = false;
            _revealed = false;
            Vector2 sum = Vector2.zero;
            int n = 0;
            // Only fighters with a body take part: _from keeps their starting center and _offset
            // the gap between transform and rigidbody center, so Place can later position them by
            // center.
            foreach (Fighter f in MatchState.Fighters)
                if (f.HasBody)
                {
                    Respawn.ShowBody(f);
                    PlayerController pc = f.Pc;
                    _from[f] = pc.specRigidbody.UnitCenter;
                    _offset[f] = pc.transform.position - (Vector3)pc.specRigidbody.UnitCenter;
                    sum += pc.specRigidbody.UnitCenter;
                    n++;
                }
            // Without a boss sample the hole opens at the fighters' average, e.g. bodies at (0,0)
            // and (4,2) give (2,1); with no bodies it falls back to the origin.
            _center = hadBoss ? _lastBoss : (n > 0 ? sum / n : Vector2.zero);
            // Camera failures are swallowed so the cinematic still plays.
            try
            {
                CameraController cam = GameManager.Instance.MainCameraController;
                cam.StopTrackingPlayer();
                cam.SetManualControl(true, true);
                cam.OverridePosition = _center.ToVector3ZUp();
            }
            catch { }
            // The winner slot may match no fighter, in which case the log reads "nobody".
            Fighter win = MatchState.BySlot(_winner);
            Plugin.Log.LogInfo("[victory] the final boss is down: black hole at " + _center +
                               ", winner " + (win != null ? win.Name : "nobody"));
        }

        public static void Stop()
        {
            // Sprite and camera state is restored only if a cinematic was running, but the fields
            // below are reset either way; _carry is not touched, so a Continue snapshot outlives
            // Stop.
            if (On)
            {
                foreach (Fighter f in MatchState.Fighters)
                    if (f.HasBody)
                    {
                        try
                        {
                            f.Pc.sprite.scale = Vector3.one;
                            f.Pc.ToggleGunRenderers(true, "gr_victory");
                            f.Pc.ToggleHandRenderers(true, "gr_victory");
                        }
                        catch { }
                    }
                try
                {
                    CameraController cam = GameManager.Instance.MainCameraController;
                    cam.SetManualControl(false, true);
                    cam.StartTrackingPlayer();
                }
                catch { }
            }
            On = false;
            _from.Clear();
            _offset.Clear();
            _votes.Clear();
            _decided = Choice.None;
            _haveBoss = false;
        }

        /// <summary>Drops whatever was packed to carry into the next run.</summary>
        public static void Forget()
        {
            _carry = null;
        }

        /// <summary>
        /// A fighter with no stored offset gets a zero offset from TryGetValue, and the existing z
        /// of the transform is kept.
        /// </summary>
        private static void Place(Fighter f, Vector2 c, float scale)
        {
            PlayerController pc = f.Pc;
            Vector3 off;
            _offset.TryGetValue(f, out off);
            pc.transform.position = new Vector3(c.x + off.x, c.y + off.y, pc.transform.position.z);
            pc.specRigidbody.Reinitialize();
            pc.sprite.scale = new Vector3(scale, scale, 1f);
        }

        private static void Animate()
        {
            float t = T;
            float now = Time.realtimeSinceStartup;
            // Easing with u squared starts slow and speeds up. At t = 1.4 s, u = 0.5 and pull =
            // 0.25: the fighter sits at 75% of its start distance, turned 135 degrees (540 x
            // 0.25), at scale 0.7875; even slots spin one way and odd slots the other.
            if (t < PullS)
            {
                float u = Mathf.Clamp01(t / PullS);
                float pull = u * u;
                foreach (KeyValuePair<Fighter, Vector3> kv in _from)
                {
                    Fighter f = kv.Key;
                    if (!f.HasBody)
                        continue;
                    Vector2 start = kv.Value;
                    Vector2 toC = start - _center;
                    float spin = pull * 540f * (f.Slot % 2 == 0 ? 1f : -1f);
                    Vector2 at = _center + (Vector2)(Quaternion.Euler(0f, 0f, spin) * (toC * (1f - pull)));
                    Place(f, at, Mathf.Lerp(1f, 0.15f, pull));
                    // Guns and hands vanish once pull passes 0.25 (t = 1.4 s), and faces once it
                    // passes 0.6 (about t = 2.17 s).
                    if (pull > 0.25f)
                    {
                        f.Pc.ToggleGunRenderers(false, "gr_victory");
                        f.Pc.ToggleHandRenderers(false, "gr_victory");
                    }
                    if (pull > 0.6f)
                        Faces.SetVisible(f, false);
                }
                // The radius grows over HoldS rather than PullS, so it reaches 3.2 at t = 0.8 s
                // and stays there for the rest of the pull.
                Hole(Mathf.Lerp(0.6f, 3.2f, Mathf.Clamp01(t / HoldS)), t);
            }
            else if (t < PullS + HoldS)
            {
                // Runs once: every body is hidden and its scale reset, and the match-over sound
                // plays.
                if (!_swallowed)
                {
                    _swallowed = true;
                    foreach (Fighter f in MatchState.Fighters)
                        if (f.HasBody)
                        {
                            Respawn.HideBody(f);
                            f.Pc.sprite.scale = Vector3.one;
                        }
                    Sfx.MatchOver();
                }
                // The hole shrinks from 3.2 to 0.2 across the hold.
                Hole(Mathf.Lerp(3.2f, 0.2f, (t - PullS) / HoldS), t);
            }
            else
            {
                // The reveal bursts and the winner's placement at small scale happen on the first
                // reveal frame only.
                Fighter f = MatchState.BySlot(_winner);
                if (!_revealed)
                {
                    _revealed = true;
                    Particles.Burst(_center, new Color(1f, 0.85f, 0.3f), 60, 9f, 1.4f, 0.22f, Particles.Shape.Star);
                    Particles.Burst(_center, f != null ? f.Color : Color.white, 40, 6f, 1.2f, 0.18f, Particles.Shape.Ring);
                    if (f != null && f.HasBody)
                    {
                        Place(f, _center, 0.2f);
                        Respawn.ShowBody(f);
                        f.Pc.ToggleGunRenderers(true, "gr_victory");
                        f.Pc.ToggleHandRenderers(true, "gr_victory");
                    }
                }
                if (f != null && f.HasBody)
                {
                    // u counts seconds into the reveal: the winner pops from 0.2 to 1.35 in 0.35 s
                    // and settles to 1 by 0.75 s, e.g. u = 0.55 gives 1.175.
                    float u = t - PullS - HoldS;
                    float s = u < 0.35f ? Mathf.Lerp(0.2f, 1.35f, u / 0.35f) : Mathf.Lerp(1.35f, 1f, Mathf.Clamp01((u - 0.35f) / 0.4f));
                    f.Pc.sprite.scale = new Vector3(s, s, 1f);
                    // Sparkles come at most every 0.06 s; _nextFx is the same throttle Hole uses,
                    // which is safe because the two never run in the same stage.
                    if (now >= _nextFx)
                    {
                        _nextFx = now + 0.06f;
                        Vector2 p = UnityEngine.Random.insideUnitCircle;
                        Particles.One(f.Center + p.normalized * 1.3f, p.normalized * 1.5f + Vector2.up * 1.5f,
                            UnityEngine.Random.value < 0.5f ? new Color(1f, 0.85f, 0.3f) : f.Color, 0.9f, 0.12f, Particles.Shape.Star);
                    }
                }
            }
        }

        /// <summary>The black hole: concentric rings of particles spinning around the spot, with sparks falling in.</summary>
        private static void Hole(float radius, float t)
        {
            // Three rings at 0.35, 0.65 and 0.95 of the radius, with 14, 22 and 30 dots turning at
            // 260, 190 and 120 degrees per second; only the outer ring shifts between orange and
            // purple, the inner two stay near black.
            Color dark = new Color(0.02f, 0f, 0.05f);
            for (int ring = 0; ring < 3; ring++)
            {
                float r = radius * (0.35f + 0.3f * ring);
                int n = 14 + ring * 8;
                for (int i = 0; i < n; i++)
                {
                    float a = 360f / n * i + t * (260f - ring * 70f);
                    Vector2 pos = _center + BraveMathCollege.DegreesToVector(a, r);
                    Color c = ring == 2
                        ? Color.Lerp(new Color(1f, 0.55f, 0.15f), new Color(0.7f, 0.25f, 1f), 0.5f + 0.5f * Mathf.Sin(a * 0.05f + t * 4f))
                        : dark;
                    Particles.Frame(pos, c, ring == 2 ? 0.2f : 0.55f - 0.1f * ring, Particles.Shape.Dot);
                }
            }
            // A black core covering 70% of the radius sits over the rings.
            Particles.Frame(_center, Color.black, radius * 0.7f, Particles.Shape.Dot);
            float now = Time.realtimeSinceStartup;
            // Every 0.02 s three sparks start outside the hole at 2.2 radii plus 2 and fly inward
            // with a sideways component, so they curl in.
            if (now >= _nextFx)
            {
                _nextFx = now + 0.02f;
                for (int i = 0; i < 3; i++)
                {
                    Vector2 d = UnityEngine.Random.insideUnitCircle.normalized;
                    Particles.One(_center + d * (radius * 2.2f + 2f), -d * 11f + new Vector2(-d.y, d.x) * 4f,
                        UnityEngine.Random.value < 0.5f ? new Color(0.65f, 0.3f, 1f) : new Color(1f, 0.6f, 0.2f), 0.35f, 0.1f, Particles.Shape.Spark);
                }
            }
        }

        private static int _winner = -1;
        private static float _startedAt;
        private static Vector2 _center;
        private static Vector2 _lastBoss;
        private static bool _haveBoss;
        /// <summary>
        /// Values are Vector3 although Begin stores rigidbody centers, so only x and y are read
        /// back.
        /// </summary>
        private static readonly Dictionary<Fighter, Vector3> _from = new Dictionary<Fighter, Vector3>();
        private static readonly Dictionary<Fighter, Vector3> _offset = new Dictionary<Fighter, Vector3>();
        private static bool _swallowed, _revealed;
        private static float _nextFx;

        /// <summary>
        /// Keyed by slot; OnVote accepts any slot, but tallies only count slots held by non-bot
        /// fighters.
        /// </summary>
        private static readonly Dictionary<int, Choice> _votes = new Dictionary<int, Choice>();
        private static Choice _decided = Choice.None;
        private static float _decidedAt = -1f;
        private static bool _acted;

        public static Choice VoteOf(int slot) => _votes.TryGetValue(slot, out Choice c) ? c : Choice.None;
        public static Choice Decided => _decided;

        /// <summary>
        /// Ignored without a local fighter or after a decision; the local vote is stored first and
        /// then sent, and a later click simply overwrites it.
        /// </summary>
        public static void Cast(Choice c)
        {
            Fighter me = MatchState.Local;
            if (me == null || _decided != Choice.None)
                return;
            _votes[me.Slot] = c;
            Net.Sync.SendVote(me.Slot, c, false);
        }

        /// <summary>
        /// Votes arriving while the cinematic is off or after the decision are dropped.
        /// </summary>
        public static void OnVote(int slot, Choice c)
        {
            if (On && _decided == Choice.None)
                _votes[slot] = c;
        }

        /// <summary>
        /// The first decision wins and later ones are ignored. On Continue the snapshot is taken
        /// here, before Act starts the new run.
        /// </summary>
        public static void OnDecided(Choice c)
        {
            if (_decided != Choice.None)
                return;
            _decided = c;
            _decidedAt = Time.realtimeSinceStartup;
            Plugin.Log.LogInfo("[victory] vote decided: " + c);
            if (c == Choice.Continue)
                Snapshot();
        }

        /// <summary>Every fighter that is not a bot has a vote; the closing tally takes the most votes, ties going to continue.</summary>
        private static List<Fighter> Voters()
        {
            List<Fighter> v = new List<Fighter>();
            foreach (Fighter f in MatchState.Fighters)
                if (f.Kind != FighterKind.Bot)
                    v.Add(f);
            return v;
        }

        private static void HostCount()
        {
            // Only the authority tallies, and only once the cinematic has finished.
            if (!Net.NetSession.IsAuthority || _decided != Choice.None || !CinematicDone)
                return;
            List<Fighter> voters = Voters();
            int cast = 0;
            int[] tally = new int[4];
            foreach (Fighter f in voters)
            {
                Choice c = VoteOf(f.Slot);
                if (c == Choice.None)
                    continue;
                cast++;
                tally[(int)c]++;
            }
            // Closes when every voter has voted, or when time is up with at least one vote; with
            // no votes cast neither holds and the vote stays open.
            bool all = voters.Count > 0 && cast >= voters.Count;
            bool timeUp = T - CinematicS > VoteS && cast > 0;
            if (!all && !timeUp)
                return;
            // Only a strictly larger count replaces the leader, so Continue wins ties, and Restart
            // beats Lobby on a tie, e.g. counts 1, 2, 2 pick Restart.
            Choice best = Choice.Continue;
            for (int c = (int)Choice.Restart; c <= (int)Choice.Lobby; c++)
                if (tally[c] > tally[(int)best])
                    best = (Choice)c;
            Plugin.Log.LogInfo("[victory] votes: continue " + tally[(int)Choice.Continue] + ", restart " + tally[(int)Choice.Restart]
                               + ", lobby " + tally[(int)Choice.Lobby] + " (" + cast + "/" + voters.Count + (all ? "" : ", time up") + ") -> " + best);
            // Slot 255 with the flag set carries the decision to peers, and the host applies it to
            // itself directly through OnDecided.
            Net.Sync.SendVote(255, best, true);
            OnDecided(best);
        }

        /// <summary>
        /// Continue and Restart only start on the authority, while Lobby runs on every peer;
        /// Restart and Lobby also discard any snapshot.
        /// </summary>
        private static void Act(Choice c)
        {
            switch (c)
            {
                case Choice.Continue:
                    if (Net.NetSession.IsAuthority)
                        MatchDirector.Instance.ContinueRun("the posse voted to continue");
                    break;
                case Choice.Restart:
                    _carry = null;
                    if (Net.NetSession.IsAuthority)
                        MatchDirector.Instance.Rematch("the posse voted to restart");
                    break;
                case Choice.Lobby:
                    _carry = null;
                    MatchDirector.Instance.BackToLobby("the posse voted for the lobby");
                    break;
            }
        }

        /// <summary>What each gunslinger owns, packed by slot when the posse votes to continue.</summary>
        private static Dictionary<int, byte[]> _carry;
        /// <summary>
        /// Covers every fighter, bots included; a fighter whose packing fails is logged and left
        /// out, while the rest are still packed.
        /// </summary>
        private static void Snapshot()
        {
            _carry = new Dictionary<int, byte[]>();
            foreach (Fighter f in MatchState.Fighters)
                try { _carry[f.Slot] = ShopLogic.PackOwned(f); }
                catch (Exception e) { Plugin.Log.LogWarning("[victory] carry " + f.Name + ": " + e.Message); }
        }

        /// <summary>Hands every gunslinger their packed belongings back and resets the rest of their match state
        /// (wins, kills, money, bank, free cards, relic choice, keys) for the new run.</summary>
        public static void ApplyCarry()
        {
            // Does nothing without a snapshot, skips fighters whose slot has no entry, and clears
            // the snapshot afterwards so it is applied once.
            if (_carry == null)
                return;
            int n = 0;
            foreach (Fighter f in MatchState.Fighters)
            {
                byte[] blob;
                if (!_carry.TryGetValue(f.Slot, out blob))
                    continue;
                try
                {
                    ShopLogic.UnpackOwned(f, blob);
                    f.RoundWins = 0;
                    f.TotalKills = 0;
                    f.Money = 0;
                    f.Bank = 0;
                    f.FreeCards = 0;
                    f.RelicChoice = null;
                    f.Keys = 2;
                    f.NeedsLoadout = true;
                    GunBuild.Invalidate(f);
                    n++;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[victory] carry into " + f.Name + ": " + e.Message); }
            }
            _carry = null;
            Plugin.Log.LogInfo("[victory] continue: " + n + " gunslinger(s) keep their cards, relics and guns");
        }

        /// <summary>The closing cinematic's screen pass: the darkening while the hole swallows everyone, then a flash
        /// and the winner's name.</summary>
        public static void DrawCinematic(float s)
        {
            // Overlay darkness goes from 0 to 0.45 over the pull, jumps to 0.6 during the hold,
            // then eases to 0.35 over the first second of the reveal.
            float t = T;
            float big = West.Big, small = West.Small;
            float dark = t < PullS ? Mathf.Lerp(0f, 0.45f, t / PullS) : (t < PullS + HoldS ? 0.6f : Mathf.Lerp(0.6f, 0.35f, (t - PullS - HoldS) / 1f));
            Gfx.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0.02f, dark));
            if (t < PullS + HoldS)
            {
                // The title fades in between 0.4 s and 1.0 s.
                float u = Mathf.Clamp01((t - 0.4f) / 0.6f);
                West.Text(Screen.width / 2f, Screen.height * 0.12f, "THE GUNGEON CLOSES", big * 1.6f, West.Cream, TextAnchor.UpperCenter, u);
                return;
            }
            {
                // A white flash fades out over the first 0.25 s of the reveal, and the headline
                // and name fade in from 0.3 to 0.8 s.
                float u = t - PullS - HoldS;
                if (u < 0.25f)
                    Gfx.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(1f, 1f, 1f, 1f - u / 0.25f));
                Fighter f = MatchState.BySlot(_winner);
                float a = Mathf.Clamp01((u - 0.3f) / 0.5f);
                West.Text(Screen.width / 2f, Screen.height * 0.1f, "THE LAST GUNSLINGER STANDING", big, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter, a);
                if (f != null)
                    West.Text(Screen.width / 2f, Screen.height * 0.1f + West.LineH(big) + 8f * small, f.Name.ToUpperInvariant(), big * 3f, f.Color, TextAnchor.UpperCenter, a);
            }
        }

        /// <summary>The vote row: three choices with their captions and counts, or the outcome once it is decided.
        /// Returns the y below what was drawn.</summary>
        public static float DrawVote(float y, float s)
        {
            float big = West.Big, small = West.Small;
            float cx = Screen.width / 2f;
            // Once decided, a single banner replaces the buttons and the row takes a fixed 70 x s
            // height.
            if (_decided != Choice.None)
            {
                string banner = _decided == Choice.Continue ? "CONTINUING THE RUN - KEEPING EVERY UPGRADE"
                              : _decided == Choice.Restart ? "RESTARTING FROM SCRATCH"
                              : "BACK TO THE LOBBY";
                West.Text(cx, y + 10f * s, banner, big, West.GoldHi, West.Gold, West.GoldLo, TextAnchor.UpperCenter, 1f);
                return y + 70f * s;
            }
            Fighter local = MatchState.Local;
            Choice mine = local != null ? VoteOf(local.Slot) : Choice.None;
            string[] names = { "CONTINUE", "RESTART", "LOBBY" };
            string[] captions = { "new run, keep all upgrades", "new run, start from nothing", "leave the match" };
            float bw = 210f * s, gap = 14f * s, bh = 56f * s;
            // Centers three 210 x s buttons with two 14 x s gaps; at s = 1 the row is 658 wide, so
            // it starts 329 left of center.
            float x0 = cx - (bw * 3f + gap * 2f) / 2f;
            List<Fighter> voters = Voters();

            for (int i = 0; i < 3; i++)
            {
                Choice c = (Choice)(i + 1);
                Rect b = new Rect(x0 + (bw + gap) * i, y, bw, bh);
                bool on = mine == c;
                Color col = on ? new Color(0.75f, 1f, 0.6f) : i == 0 ? West.Gold : new Color(0.85f, 0.8f, 0.75f);
                // Buttons are inactive without a local fighter, and the local fighter's current
                // pick is drawn in green.
                if (West.Button(b, names[i], big, col, local != null, i == 0))
                    Cast(c);

                int votes = 0;
                foreach (Fighter f in voters)
                    if (VoteOf(f.Slot) == c)
                        votes++;
                West.Body(b.center.x, b.yMax + 4f * s, captions[i] + (votes > 0 ? "  -  " + votes + " vote" + (votes > 1 ? "s" : "") : ""), small, West.Cream, TextAnchor.UpperCenter, 0.9f, true);
            }

            int cast = 0;
            foreach (Fighter f in voters)
                if (VoteOf(f.Slot) != Choice.None)
                    cast++;
            // Counts down the 45 s window from the end of the cinematic; the countdown shows only
            // while some but not all voters have voted.
            float left = Mathf.Max(0f, VoteS - (T - CinematicS));
            string tally = cast == 0
                ? "everyone votes - the most votes wins"
                : cast + "/" + voters.Count + " voted" + (cast < voters.Count ? "  -  closes in " + Mathf.CeilToInt(left) + " s" : "");
            West.Body(cx, y + bh + West.LineH(small) + 10f * s, tally, small, West.Cream, TextAnchor.UpperCenter, 0.8f, true);
            return y + bh + 2f * West.LineH(small) + 16f * s;
        }
    }
}
