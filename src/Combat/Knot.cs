using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat {
    // The gun knot: six clashes between the same two fighters within a second weld them together
    // in a spinning knot. Bullets flying into it are swallowed and feed the arm that fired them.
    // Heave along with it on the beat (Reload: the beats come faster as the knot runs) to push it
    // away from you, or dodge roll within the first 1.5s to bail out at the cost of 60% max HP.
    // A third and a fourth gunner can join by firing into it. The host's copy of the knot is the
    // only one that decides anything.
    //  - the knot reaching a fighter ends it: that fighter drops to 5% HP, the strongest other arm
    //    gets the credit
    //  - when time runs out it bursts in the middle: everyone caught in it is thrown out and takes 10%
    public static class Knot {
        public static bool Active { get; private set; }
        public static Vector2 Pos { get { return Where; } }
        // set while a swallowed bullet is being destroyed
        public static bool Swallowing { get; private set; }
        public static int Locks;

        /// <summary>
        /// Clients rebuild the host clock as the time in the last move message plus local time
        /// since it arrived, so their beats line up without beat messages.
        /// </summary>
        public static float T { get { return NetSession.IsAuthority ? _t : _baseT + (Time.time - _stateAt); } }

        // message kinds
        private const byte MsgMove = 0, MsgHeaveAsk = 1, MsgHeaveGot = 2, MsgBailAsk = 3, MsgEnd = 4, MsgBailGot = 5;
        // outcomes
        private const byte OutcStrangled = 0, OutcTimedOut = 1, OutcDissolved = 2;
        // heave quality
        private const byte Good = 1, Perfect = 2, Mistimed = 3;

        private static byte _id;
        private static readonly List<Arm> _arms = new List<Arm>();
        private static int _target = -1, _lastBeatSeen = -1, _myHeaveBeat = -1;
        private static readonly Dictionary<long, Queue<float>> _pairs = new Dictionary<long, Queue<float>>();
        private static Vector2 _pos, _shown, _impulse;
        private static float _t, _baseT, _stateAt, _limit, _nextSend, _flareUntil;
        private static bool _myBailed;
        /// <summary>
        /// One modifier per fighter, kept so the same instance can be removed later.
        /// </summary>
        private static readonly Dictionary<Fighter, StatModifier> _slow = new Dictionary<Fighter, StatModifier>();
        private static int _botBeat = -1;

        private class Arm { public Fighter F; public float Recent, LastFed, Joined, MistimeUntil; public int LastHeaveBeat = -1; }

        public static bool InKnot(Fighter f) { return Active && f != null && FindArm(f) != null; }
        public static bool IsArm(Fighter f) { return Active && FindArm(f) != null; }
        private static Arm FindArm(Fighter f) {
            foreach (var a in _arms) if (a.F == f) return a;
            return null;
        }

        public static void Clear() {
            Active = false; _arms.Clear(); _pairs.Clear(); _impulse = Vector2.zero; _target = -1;
            _myHeaveBeat = -1; _myBailed = false; _lastBeatSeen = -1;
            // Forced, so any leftover slow is stripped from owned fighters.
            UpdateSlow(true);
        }

        // --- heave timing ---------------------------------------------------------------------
        // beats speed up over the fight (1s apart at first, 0.6s after four seconds). the host
        // keeps its own clock and the clients reconstruct the same times from the synced base
        // time, so no beat syncing is needed
        private static float Period(float t) { return Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(t / 4f)); }
        /// <summary>
        /// Beats start at t=1 and each is Period() after the last. This walks forward while the
        /// next beat is closer to t, so it returns the nearest one, past or future. For t=2.1 the
        /// beats are 1, 1.9, 2.71, and it returns index 1 at 1.9. The walk is capped at 64 steps.
        /// </summary>
        private static void NearestBeat(float t, out int idx, out float at) {
            at = 1f; idx = 0;
            while (true) {
                var next = at + Period(at);
                if (next > t + 2f || idx > 64) break;
                if (Mathf.Abs(next - t) >= Mathf.Abs(at - t)) break;
                at = next; idx++;
            }
        }
        private static float NextBeatAfter(float t) {
            float at = 1f; int g = 0;
            while (at < t && g++ < 64) at += Period(at);
            return at;
        }
        /// <summary>
        /// Counts beats at or before t, zero before t=1. BatsPassed(t)-1 matches the index from
        /// NearestBeat, so bot and player heaves share one beat numbering.
        /// </summary>
        private static int BeatsPassed(float t) {
            float at = 1f; int g = 0;
            while (at <= t && g < 64) { g++; at += Period(at); }
            return g;
        }

        // called on EVERY clash (authority only): six between the same pair within a second = a knot
        public static void OnClash(Fighter a, Fighter b, Vector2 at) {
            if (!NetSession.IsAuthority || Active || a == null || b == null) return;
            // Order-independent pair key: the lower slot goes in the high byte, so a-vs-b and
            // b-vs-a share one queue; slots 2 and 5 give (2<<8)|5 = 517. It relies on slots
            // fitting in 8 bits.
            long key = a.Slot < b.Slot
                ? (((long)a.Slot) << 8) | (uint)b.Slot
                : (((long)b.Slot) << 8) | (uint)a.Slot;
            Queue<float> q;
            if (!_pairs.TryGetValue(key, out q)) { q = new Queue<float>(); _pairs[key] = q; }
            float now = Time.time;
            while (q.Count > 0 && now - q.Peek() > 1f) q.Dequeue();
            q.Enqueue(now);
            // The queue is not cleared when either fighter can't fight, so the next clash once
            // both can may start the knot at once.
            if (q.Count < 6 || !a.CanFight || !b.CanFight || !a.HasBody || !b.HasBody) return;
            q.Clear();
            Start(a, b, at);
        }

        private static void Start(Fighter a, Fighter b, Vector2 at) {
            // The byte id wraps after 255. Clients use it only to tell the current knot from the
            // last one.
            Active = true; _id++; _pos = at; _shown = at; _t = 0f; _limit = 4f;
            _target = -1; _impulse = Vector2.zero;
            _arms.Clear();
            float now = Time.time;
            _arms.Add(new Arm { F = a, Joined = now, LastFed = now });
            _arms.Add(new Arm { F = b, Joined = now, LastFed = now });
            Locks++;
            Plugin.Log.LogInfo("[knot] " + a.Name + " and " + b.Name + " locked at " + at);
            Began();
            // Sent at once so clients get the roster and start the knot.
            Send(MsgMove, 255, 0);
        }

        private static void Began() {
            _myHeaveBeat = -1; _myBailed = false; _lastBeatSeen = -1;
            Fighter me = MatchState.Local;
            if (me != null && FindArm(me) != null)
                Hud.Banner("CLASH!", new Color(1f, 0.85f, 0.3f), 1.2f, "Press RELOAD on the beat to heave - dodge roll now to bail out");
            else Hud.WorldText(_pos + new Vector2(0f, 1.2f), "CLASH!", new Color(1f, 0.85f, 0.3f), 1.2f, 24);
            Particles.Burst(_pos, Color.white, 24, 8f, 0.4f, 0.14f, Particles.Shape.Spark);
            Sfx.RoundStart();
        }

        // --- per frame ------------------------------------------------------------------------
        public static void Tick(float dt) {
            if (!Active) return;
            if (!Clash.Live) { // the clash phase is over: the lock ends with it
                if (NetSession.IsAuthority) End(OutcDissolved, 255, -1); else Clear();
                return;
            }
            try {
                Swallow();
                if (NetSession.IsAuthority) HostStep(dt);
                else _shown = Vector2.Lerp(_shown, _pos, Mathf.Clamp01(dt * 12f));
                // HostStep may have ended the knot, and the arms are cleared by then.
                if (!Active) return; // the host's step ended it
                LocalInput();
                UpdateSlow(false);
                Draw();
            } catch (Exception e) { Plugin.Log.LogWarning("[knot] " + e.Message); }
        }

        private static Vector2 Where { get { return NetSession.IsAuthority ? _pos : _shown; } }

        // fighters' bullets that come within reach of the knot are pulled in and destroyed; on
        // the host they feed the arm of whoever fired them
        private static void Swallow() {
            Vector2 p = Where;
            // Compared squared, so no square root is taken per bullet.
            float r2 = 0.9f * 0.9f;
            ReadOnlyCollection<Projectile> live = StaticReferenceManager.AllProjectiles;
            // Walked from the end, so a removal from the list during the loop only shifts entries
            // already visited.
            for (int i = live.Count - 1; i >= 0; i--) {
                Projectile pr = live[i];
                if (!pr) continue;
                object o = pr.Owner;
                if (!(o is PlayerController)) continue;
                Vector2 at = pr.specRigidbody != null ? pr.specRigidbody.UnitCenter : (Vector2)pr.transform.position;
                if ((at - p).sqrMagnitude > r2) continue;
                BulletTag tag = pr.GetComponent<BulletTag>();
                if (tag == null || tag.F == null || tag.Satellite || tag.Unblockable
                    || pr.GetComponent<BeamController>() != null || pr.GetComponent<BlackHoleDoer>() != null) continue;
                // the knot eats what flies into it: it takes the hit, the bullet is gone
                if (NetSession.IsAuthority) Feed(tag.F, Clash.Weight(pr, tag));
                Ceasefire.Quiet(pr);
                // finally clears the flag even if destroying the bullet throws.
                Swallowing = true;
                try { pr.DieInAir(true, false, false, true); } catch { }
                finally { Swallowing = false; }
            }
        }

        public static void FeedBeam(Fighter f, float dmg) {
            if (Active && NetSession.IsAuthority && f != null) Feed(f, dmg);
        }

        // fire into the knot feeds the shooter's arm (square root of the damage); a fighter not yet
        // in it joins, up to four arms, each newcomer adding a second to the limit
        private static void Feed(Fighter f, float dmg) {
            Arm a = FindArm(f);
            float now = Time.time;
            if (a == null) {
                // A newcomer must be at least 3 units from the knot and there are at most four
                // arms. Each newcomer adds one second to the limit.
                if (_arms.Count >= 4 || !f.CanFight || !f.HasBody || Vector2.Distance(f.Center, _pos) < 3f) return;
                a = new Arm { F = f, Joined = now };
                _arms.Add(a);
                _limit++;
                Plugin.Log.LogInfo("[knot] " + f.Name + " joined the lock (" + _arms.Count + " arms)");
            }
            // The square root damps big hits: 16 damage feeds 4, 100 feeds 10.
            a.Recent += Mathf.Sqrt(Mathf.Max(0f, dmg));
            a.LastFed = now;
        }

        private static float Strength(Arm a, float now) {
            // Recent decays with a 0.5s time constant. A mistimed heave cuts strength to 30% for
            // 0.5s. Closeness scales it from x1 at 5 units or more up to x2 at the centre. Recent
            // 3 at distance 2.5 gives 6 * 1.5 = 9.
            float s = a.Recent / 0.5f;
            if (now < a.MistimeUntil) s *= 0.3f;
            float d = Vector2.Distance(a.F.Center, _pos);
            return s * (1f + Mathf.Clamp01((5f - d) / 5f));
        }

        private static void HostStep(float dt) {
            float now = Time.time;
            _t += dt;
            // Frame-rate independent decay: after 0.5s about 37% of Recent is left.
            float decay = Mathf.Exp(-dt / 0.5f);
            // Walked backward because arms are removed inside the loop.
            for (int i = _arms.Count - 1; i >= 0; i--) {
                Arm a = _arms[i];
                a.Recent *= decay;
                // an arm drops out when its fighter can't fight any more or has stopped firing
                // into the knot for a second
                bool gone = now - Mathf.Max(a.LastFed, a.Joined) > 1f;
                if (!a.F.CanFight || a.F.Dead || !a.F.HasBody || gone) {
                    Plugin.Log.LogInfo("[knot] " + a.F.Name + " dropped out (" + (gone ? "stopped firing into it" : "can't fight") + ")");
                    _arms.RemoveAt(i);
                }
            }
            if (_arms.Count < 2) {
                // 255 is the wire value for "no fighter".
                End(OutcDissolved, _arms.Count == 1 ? (byte)_arms[0].F.Slot : (byte)255, -1);
                return;
            }
            // where the arms pull: each arm pushes the knot away from itself by its strength
            Vector2 pull = Vector2.zero; float total = 0f;
            foreach (var a in _arms) {
                float s = Strength(a, now);
                Vector2 d = _pos - a.F.Center;
                if (d.sqrMagnitude > 0.0001f) pull += d.normalized * s;
                total += s;
            }
            // the knot then drifts toward the arm lying most along that pull
            Arm tug = null;
            if (total > 0.01f && pull.sqrMagnitude > 0.0001f) {
                Vector2 dir = pull.normalized;
                // Starting at 0.2 means an arm more than about 78 degrees off the pull direction
                // is never chosen, and then the knot doesn't drift this frame.
                float best = 0.2f;
                foreach (var a in _arms) {
                    Vector2 d = a.F.Center - _pos;
                    if (d.sqrMagnitude < 0.0001f) continue;
                    float dot = Vector2.Dot(dir, d.normalized);
                    if (dot > best) { best = dot; tug = a; }
                }
                if (tug != null) {
                    // Pulls that cancel shrink |pull| relative to total, so evenly matched
                    // opposing arms barely move it. Fully aligned pull moves it 5 units/s.
                    float firm = 5f * Mathf.Clamp01(pull.magnitude / total);
                    _pos += (tug.F.Center - _pos).normalized * firm * dt;
                }
            }
            _target = tug != null ? tug.F.Slot : -1;
            // heave impulses bleed into the position over a few frames
            Vector2 decayed = _impulse * Mathf.Clamp01(dt * 8f);
            _pos += decayed; _impulse -= decayed;
            BotHeaves();
            // the knot reached a fighter
            foreach (var a in _arms)
                if (Vector2.Distance(a.F.Center, _pos) < 1.3f) {
                    End(OutcStrangled, (byte)a.F.Slot, Strongest(a, now));
                    return;
                }
            if (_t >= _limit) { End(OutcTimedOut, 255, -1); return; }
            // unscaledTime keeps the send rate near 15 per second even when the time scale
            // changes.
            if (Time.unscaledTime >= _nextSend) {
                _nextSend = Time.unscaledTime + 1f / 15f;
                // provisional marker so clients show who the knot is being dragged toward
                Send(MsgMove, (byte)(_target >= 0 ? _target : 255), 0);
            }
        }

        private static int Strongest(Arm except, float now) {
            int best = -1; float bs = -1f;
            foreach (var a in _arms)
                if (a != except) { float s = Strength(a, now); if (s > bs) { bs = s; best = a.F.Slot; } }
            return best;
        }

        // automatic on-beat heaving for bot arms
        private static void BotHeaves() {
            int beat = BeatsPassed(_t) - 1;
            if (beat < 0 || beat == _botBeat) return;
            _botBeat = beat;
            string diff = MatchState.Settings != null ? MatchState.Settings.BotDifficulty : "normal";
            float pPerfect = diff == "hard" ? 0.7f : diff == "easy" ? 0.2f : 0.45f;
            float pMiss = diff == "hard" ? 0.05f : diff == "easy" ? 0.3f : 0.15f;
            foreach (var a in _arms.ToArray()) {
                // Only bots owned by this machine, the host, heave here.
                if (a.F.Kind == FighterKind.Bot && a.F.IsMine) {
                    float r = UnityEngine.Random.value;
                    // Hard gives 70% perfect, 25% good, 5% miss. Normal gives 45/40/15 and easy
                    // 20/50/30.
                    byte q = r < pPerfect ? Perfect : r < 1f - pMiss ? Good : Mistimed;
                    Heave(a.F, q, beat);
                }
            }
        }

        public static void Heave(Fighter f, byte quality, int beat) {
            if (!Active || !NetSession.IsAuthority || f == null) return;
            Arm a = FindArm(f);
            // Beats only move forward per arm, so a repeated or late ask for a beat already heaved
            // is ignored.
            if (a == null || beat <= a.LastHeaveBeat) return;
            a.LastHeaveBeat = beat;
            // A mistimed heave adds no impulse.
            if (quality == Mistimed) a.MistimeUntil = Time.time + 0.5f; // weakened for 0.5s
            else {
                Vector2 d = _pos - f.Center;
                // The impulse pushes the knot away from the heaver, 1.6 units for perfect and 0.8
                // for good, in total over the following frames.
                if (d.sqrMagnitude > 0.0001f) _impulse += d.normalized * (quality == Perfect ? 1.6f : 0.8f);
            }
            Send(MsgHeaveGot, (byte)f.Slot, quality);
            ShowHeave(f, quality);
        }

        // --- bail out -------------------------------------------------------------------------
        // the host's word. the bailer's own client has already applied the 60% maxHP hit;
        // here the arm is removed and the others are told who left
        public static void Bailed(Fighter f) {
            if (!Active || f == null) return;
            Arm a = FindArm(f);
            if (a == null) return;
            if (NetSession.IsAuthority) {
                _arms.Remove(a);
                Plugin.Log.LogInfo("[knot] " + f.Name + " bailed out");
                Send(MsgBailGot, (byte)f.Slot, 0);
            }
            Hud.WorldText(f.Center + new Vector2(0f, 1.4f), "BAILED", new Color(1f, 0.5f, 0.4f), 1f, 18);
            Particles.Burst(_pos, f.Color, 14, 6f, 0.35f, 0.12f, Particles.Shape.Spark);
        }

        // --- end ------------------------------------------------------------------------------
        private static void End(byte outcome, byte slot, int attacker) {
            // The mask is taken before Ended clears the arms, which would otherwise send an empty
            // mask.
            ushort arms = Mask();
            // The attacker slot travels in the float T field (-1 for none); the receiver rounds it
            // back.
            Send(MsgEnd, slot, outcome, attacker, arms);
            Ended(outcome, slot, attacker, arms, _pos);
        }

        private static void Ended(byte outcome, byte slot, int attacker, ushort mask, Vector2 at) {
            Active = false;
            Color gold = new Color(1f, 0.85f, 0.3f);
            Fighter winner = outcome == OutcStrangled ? MatchState.BySlot(slot) : null;
            if (outcome == OutcStrangled && winner != null) {
                Plugin.Log.LogInfo("[knot] the knot reached " + winner.Name);
                Hud.WorldText(winner.Center + new Vector2(0f, 1.6f), "OVERPOWERED!", new Color(1f, 0.35f, 0.3f), 1.6f, 26);
                Particles.Burst(at, Color.white, 50, 12f, 0.6f, 0.2f, Particles.Shape.TextFragment);
                Particles.Burst(at, winner.Color, 30, 9f, 0.5f, 0.16f, Particles.Shape.Spark);
            } else if (outcome == OutcTimedOut) {
                // time ran out: everyone inside it blows back out, beaten up a little
                Plugin.Log.LogInfo("[knot] timed out: burst in the middle");
                Hud.WorldText(at + new Vector2(0f, 1.2f), "BURST!", gold, 1.3f, 24);
                Particles.Burst(at, gold, 40, 10f, 0.5f, 0.18f, Particles.Shape.TextFragment);
            } else {
                // dissolving ends the lock quietly
                Particles.Burst(at, Color.white, 12, 4f, 0.3f, 0.1f, Particles.Shape.Spark);
            }
            if (outcome != OutcDissolved) {
                Sfx.MatchOver();
                foreach (var f in MatchState.Fighters) {
                    // One bit per slot in a ushort, so this works for slots 0 to 15.
                    bool caught = (mask & (1 << f.Slot)) != 0;
                    // Each machine hurts and knocks back only the fighters it owns, so every
                    // caught fighter is hit exactly once.
                    if (!f.IsMine || !caught || !f.HasBody || f.Dead) continue;
                    Vector2 away = f.Center - at;
                    try { f.Pc.knockbackDoer.ApplyKnockback(away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up, 30f, false); } catch { }
                    float max = Mathf.Max(1f, f.MaxHp);
                    if (outcome == OutcStrangled && f == winner) {
                        // HP 80 of max 100 takes 75. A fighter already at or below 5% takes
                        // nothing.
                        float dmg = f.Hp - max * 0.05f; // down to 5% of max HP
                        if (dmg > 0f) FighterHealth.ApplyRaw(f, dmg, attacker);
                    } else if (outcome == OutcTimedOut) FighterHealth.ApplyRaw(f, max * 0.1f, -1);
                }
            }
            _arms.Clear(); _impulse = Vector2.zero; UpdateSlow(true);
        }

        // --- local -----------------------------------------------------------------------------
        private static void LocalInput() {
            Fighter me = MatchState.Local;
            if (me == null || !me.HasBody || FindArm(me) == null) return;
            float t = T;
            // dodge rolling inside the first 1.5s = bailing out; after it, the lock has you
            if (!_myBailed && me.Pc.IsDodgeRolling && t < 1.5f) {
                _myBailed = true;
                int source = -1;
                // The bail damage is credited to the first other arm found.
                foreach (var a in _arms)
                    if (a.F != me) { source = a.F.Slot; break; }
                FighterHealth.ApplyRaw(me, Mathf.Max(1f, me.MaxHp) * 0.6f, source);
                if (NetSession.IsAuthority) Bailed(me);
                else { Send(MsgBailAsk, (byte)me.Slot, 0); _arms.Remove(FindArm(me)); Hud.WorldText(me.Center + new Vector2(0f, 1.4f), "BAILED", new Color(1f, 0.5f, 0.4f), 1f, 18); }
                return;
            }
            // reload = heave (guns with shots left in the clip can't reload inside a knot, see
            // NoReloadInKnot below)
            BraveInput input = BraveInput.GetInstanceForPlayer(me.Pc.PlayerIDX);
            if (input == null || input.ActiveActions == null || !input.ActiveActions.ReloadAction.WasPressed) return;
            int beat; float atT;
            NearestBeat(t, out beat, out atT);
            // Heaves are one per beat on this side too, before any message is sent.
            if (beat == _myHeaveBeat) return; // one heave per beat
            _myHeaveBeat = beat;
            float diff = Mathf.Abs(t - atT);
            // Within 0.1s of the beat is perfect, within 0.25s good, otherwise a miss that weakens
            // the arm.
            byte q = diff <= 0.1f ? Perfect : diff <= 0.25f ? Good : Mistimed;
            if (NetSession.IsAuthority) Heave(me, q, beat);
            else { Send(MsgHeaveAsk, (byte)me.Slot, q, beat); ShowHeave(me, q); }
        }

        private static void ShowHeave(Fighter f, byte q) {
            if (f == null) return;
            Vector2 p = Where;
            Fighter me = MatchState.Local;
            bool mine = f == me;
            if (q == Mistimed) { if (mine) Hud.WorldText(p + new Vector2(0f, 1.3f), "MISS", new Color(1f, 0.35f, 0.3f), 0.7f, 20); return; }
            Color c = q == Perfect ? new Color(1f, 0.85f, 0.3f) : Color.white;
            if (mine) Hud.WorldText(p + new Vector2(0f, 1.3f), q == Perfect ? "PERFECT!" : "GOOD", c, 0.8f, q == Perfect ? 24 : 20);
            Vector2 away = p - f.Center;
            Particles.Burst(p, f.Color, q == Perfect ? 26 : 12, q == Perfect ? 9f : 6f, 0.35f, 0.14f,
                Particles.Shape.Spark, away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up, 70f);
        }

        // locked fighters move at half speed (their OWN machine applies it to themselves)
        private static void UpdateSlow(bool force) {
            foreach (var f in MatchState.Fighters) {
                if (!f.IsMine || !f.HasBody) continue;
                bool inKnot = Active && FindArm(f) != null;
                StatModifier mod;
                _slow.TryGetValue(f, out mod);
                PlayerController pc = f.Pc;
                // Re-checks the list so a modifier removed by other code is added again.
                bool has = mod != null && pc.ownerlessStatModifiers.Contains(mod);
                // Stats are only touched on a change into or out of the knot, not every frame.
                if (inKnot == has) continue;
                if (inKnot) {
                    mod = StatModifier.Create(PlayerStats.StatType.MovementSpeed, StatModifier.ModifyMethod.MULTIPLICATIVE, 0.5f);
                    pc.ownerlessStatModifiers.Add(mod);
                    _slow[f] = mod;
                } else {
                    pc.ownerlessStatModifiers.Remove(mod);
                    _slow.Remove(f);
                }
                // The added or removed modifier has no effect on speed until stats are
                // recalculated.
                try { pc.stats.RecalculateStats(pc, false, false); } catch { }
            }
        }

        // a bot that is an arm of the knot aims at it and keeps firing
        public static void SteerBot(Fighter f) {
            if (!Active || f == null || FindArm(f) == null) return;
            f.Cmd.Aim = Where;
            f.Cmd.Fire = true;
        }

        // --- picture ----------------------------------------------------------------------------
        // a pulsing core flaring on every beat, a few orbiting dots and a jittery line to each
        // arm in its fighter's colour, and for the local arm a ring timing the next beat
        private static void Draw() {
            Vector2 p = Where;
            float t = T;
            float now = Time.time;
            int beat = BeatsPassed(t);
            // The first frame of a knot only records the beat count, so no flare fires at the
            // start.
            if (beat != _lastBeatSeen) { // every heave beat, for everyone
                if (_lastBeatSeen >= 0 && beat > _lastBeatSeen) {
                    _flareUntil = now + 0.14f;
                    Particles.Burst(p, Color.white, 10, 5f, 0.25f, 0.1f, Particles.Shape.Spark);
                    Sfx.CountdownTick();
                }
                _lastBeatSeen = beat;
            }
            bool flare = now < _flareUntil;
            Particles.Frame(p, Color.white, flare ? 0.95f : 0.6f + 0.06f * Mathf.Sin(now * 30f));
            int i = 0;
            foreach (var a in _arms) {
                Color c = a.F.Color;
                for (int k = 0; k < 3; k++) {
                    float ang = now * 420f + i * 47f + k * 120f;
                    Particles.Frame(p + BraveMathCollege.DegreesToVector(ang, 0.45f + 0.08f * Mathf.Sin(now * 20f + k)), c, 0.16f);
                }
                if (a.F.HasBody) {
                    Vector2 from = a.F.Center, d = p - from;
                    Vector2 perp = new Vector2(-d.y, d.x).normalized;
                    for (int k = 1; k < 10; k++) {
                        float fr = k / 10f;
                        Particles.Frame(from + d * fr + perp * UnityEngine.Random.Range(-0.15f, 0.15f), Color.Lerp(c, Color.white, 0.3f), 0.08f);
                    }
                }
                i++;
            }
            // a heave ring shrinking toward the next beat
            Fighter me = MatchState.Local;
            if (me != null && FindArm(me) != null) {
                // The gap is normalised over 0.8s, so the ring shrinks from radius 2.9 to 0.5 as
                // the beat arrives.
                float gap = Mathf.Clamp01((NextBeatAfter(t) - t) / 0.8f);
                float r = 0.5f + 2.4f * gap;
                Color warm = Color.Lerp(Color.white, me.Color, gap);
                for (int j = 0; j < 20; j++)
                    Particles.Frame(p + BraveMathCollege.DegreesToVector(j * 18f, r), warm, 0.11f);
            }
        }

        private static ushort Mask() { ushort m = 0; foreach (var a in _arms) m |= (ushort)(1 << a.F.Slot); return m; }

        private static void Send(byte kind, byte slot, byte a, float t = -1f, ushort arms = 0) {
            Sync.SendKnot(new MsgKnot { Kind = kind, Id = _id, Slot = slot, A = a,
                Pos = _pos, T = kind == MsgMove ? _t : t, Arms = kind == MsgMove ? Mask() : arms });
        }

        public static void OnMsg(MsgKnot m, bool fromHost) {
            switch (m.Kind) {
                case MsgMove:
                    if (fromHost && !NetSession.IsAuthority) {
                        // adopt the roster BEFORE the first frame
                        bool wasOff = !Active || m.Id != _id;
                        _id = m.Id; _pos = m.Pos; _baseT = m.T; _stateAt = Time.time;
                        _target = m.Slot == 255 ? -1 : m.Slot;
                        // Arms the host dropped go away and new ones are added with zeroed fields,
                        // which clients never read for strength.
                        _arms.RemoveAll(x => (m.Arms & (1 << x.F.Slot)) == 0);
                        foreach (var f in MatchState.Fighters)
                            if ((m.Arms & (1 << f.Slot)) != 0 && FindArm(f) == null)
                                _arms.Add(new Arm { F = f });
                        // Began runs after the roster is set so its check finds the local
                        // fighter's arm and shows the banner.
                        if (wasOff) { Active = true; _shown = m.Pos; Began(); }
                    }
                    break;
                case MsgHeaveAsk:
                    if (NetSession.IsAuthority && m.Id == _id)
                        Heave(MatchState.BySlot(m.Slot), m.A, Mathf.RoundToInt(m.T));
                    break;
                case MsgHeaveGot:
                    if (fromHost && !NetSession.IsAuthority && m.Id == _id) {
                        Fighter f = MatchState.BySlot(m.Slot);
                        if (f != MatchState.Local) ShowHeave(f, m.A); // local showed instantly
                    }
                    break;
                case MsgBailAsk:
                    if (NetSession.IsAuthority && m.Id == _id) Bailed(MatchState.BySlot(m.Slot));
                    break;
                case MsgEnd:
                    // The Active check ignores a repeated end for a knot already ended.
                    if (fromHost && !NetSession.IsAuthority && Active && m.Id == _id)
                        Ended(m.A, m.Slot, Mathf.RoundToInt(m.T), m.Arms, m.Pos);
                    break;
                case MsgBailGot:
                    if (fromHost && !NetSession.IsAuthority && m.Id == _id) {
                        Fighter f = MatchState.BySlot(m.Slot);
                        // Even for the local fighter, the arm is removed here in case it is still
                        // listed.
                        if (f != MatchState.Local) Bailed(f); // local showed it instantly
                        Arm a = FindArm(f);
                        if (a != null) _arms.Remove(a);
                    }
                    break;
            }
        }

        [HarmonyPatch(typeof(Gun), "Reload")]
        private static class NoReloadInKnot {
            private static bool Prefix(Gun __instance) {
                // only inside a running knot, and only while the clip still has shots in it
                if (!Knot.Active) return true;
                Fighter f = MatchState.ByPc(__instance.CurrentOwner as PlayerController);
                // Reload goes through for non-arms and empty clips. Otherwise it is blocked and
                // the reload press only counts as a heave.
                return f == null || Knot.FindArm(f) == null || __instance.ClipShotsRemaining <= 0;
            }
        }
    }
}
