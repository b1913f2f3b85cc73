using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Net;
using UnityEngine;

namespace GungeonRounds.Combat
{
    // PvP hits travel as a claim: "player X hit you for this much damage". The receiver
    // applies it, so a modified client could send anything.
    //
    // So: (1) reject a "from" the wire didn't come from; (2) require shooting evidence;
    // (3) put a number on what a fighter's equipment can do, and keep the
    // rolling total under it - a clamped-but-plausible spam is still rejected.
    //
    // The budget lasts longer than the evidence windows on purpose: the sender batches
    // several seconds of damage into one ~12 Hz packet, and quantised status (burn stacks,
    // poison ticks) lands lumpy. Per message, a generous cap is what keeps the game smooth;
    // the rolling total is what keeps a modified client honest.
    public static class PvpGuard
    {
        /// <summary>
        /// The -1 values mean "never filled", so the first refill starts each pool full. RatesAt at
        /// -99 forces the rates to be computed on the first use.
        /// </summary>
        sealed class Budget
        {
            public float At;
            public float Rate;                 // damage/s this fighter's build can put out
            public float StatusRate;           // status power/s
            public float EnemyRate;            // enemy damage/s
            public float Dmg = -1f;
            public float Status = -1f;
            public float Enemy = -1f;
            public float RatesAt = -99f;
        }

        static readonly Dictionary<int, Budget> _budgets = new Dictionary<int, Budget>();
        static readonly Dictionary<long, float> _lastHit = new Dictionary<long, float>();   // (attacker,victim) -> when the victim was hit
        static float _nextLog;
        public static int Rejected, Capped;

        /// <summary>
        /// Real time, so pauses and time scaling don't stretch the windows or the refill.
        /// </summary>
        static float Now { get { return Time.realtimeSinceStartup; } }

        public static void Clear() { _budgets.Clear(); _lastHit.Clear(); }

        /// <summary>
        /// Each slot is masked to 8 bits. The key depends on order, so (attacker, victim) and
        /// (victim, attacker) are separate entries.
        /// </summary>
        static long Pair(int attacker, int victim) { return ((long)(attacker & 0xFF) << 8) | (uint)(victim & 0xFF); }

        /// Any lethal/PvP shot the fighter fires counts as "shooting".
        public static void Fired(Fighter f) { if (f != null) f.LastFiredAt = Now; }
        /// A PvP hit landed between these two. Kept briefly so the victim's next report isn't
        /// rejected.
        public static void Note(int attacker, int victim)
        {
            _lastHit[Pair(attacker, victim)] = Now;
            // Pruning only runs once more than 256 pairs are stored, and it drops pairs older than
            // 10 s.
            if (_lastHit.Count <= 256) return;
            _old.Clear();
            foreach (var kv in _lastHit) if (Now - kv.Value > 10f) _old.Add(kv.Key);
            foreach (var k in _old) _lastHit.Remove(k);
        }
        static bool HitRecently(int attacker, int victim, float window)
        {
            float t; return _lastHit.TryGetValue(Pair(attacker, victim), out t) && Now - t <= window;
        }

        static Budget BudgetFor(Fighter a)
        {
            Budget b;
            if (!_budgets.TryGetValue(a.Slot, out b)) { b = new Budget { At = Now }; _budgets[a.Slot] = b; }
            // The rates are recomputed at most once a second, because rating every gun on every
            // hit would be costly. The pools below refill on every call.
            if (Now - b.RatesAt > 1f)
            {
                b.RatesAt = Now;
                float dps = 0f;
                try
                {
                    dps = Power.DpsWith(a, 89);                                                 // the floor pistol
                    foreach (int id in a.Guns) dps = Mathf.Max(dps, Power.DpsWith(a, id));   // the best gun in their pocket
                    if (a.HasBody && a.Pc.CurrentGun != null)
                        dps = Mathf.Max(dps, Power.DpsWith(a, a.Pc.CurrentGun.PickupObjectId));   // the gun they're HOLDING
                }
                catch { dps = 60f; }
                // If the rating throws, the fallback is 60 dps.
                var build = Shop.GunBuild.For(a);
                // Per HIT, not per second: the sender can batch a few seconds of steady
                // damage into one ~12 Hz packet, and quantised status (burn stacks, poison
                // ticks) lands lumpy. These caps only have to stop a 100x forgery.
                b.Rate = dps * 3f * 3f + 40f + build.Thorns * 10f;
                // At 20 dps this is 20 * 1.6 * 3 + 40 = 136 per second.
                b.EnemyRate = dps * Mathf.Max(1f, 1.6f) * 3f + 40f;
                float st = build.Burn + build.Chill + build.Shock + build.Toxin;
                bool statusRelic = a.HasRelic("winters_breath") || a.HasRelic("storm_cloud");
                // With no status stats and neither relic, the status rate is 0, so every status
                // amount is scaled to nothing.
                b.StatusRate = (st > 0f || statusRelic) ? (60f + 2f * dps / 10f * Mathf.Max(1f, build.StatusPower) * st) : 0f;
            }
            // The refill gap is capped at 10 s, so a long idle period can't bank more than the
            // pool cap.
            float dt = Mathf.Clamp(Now - b.At, 0f, 10f); b.At = Now;
            // The pool caps are 2.5 s of rate plus slack. At a rate of 220, the damage pool holds
            // 220 * 2.5 + 160 = 710.
            float rDmg = b.Rate * 2.5f + 160f, rSt = b.StatusRate * 2.5f + (b.StatusRate > 0f ? 60f : 0f), rEn = b.EnemyRate * 2.5f + 160f;
            b.Dmg = b.Dmg < 0f ? rDmg : Mathf.Min(rDmg, b.Dmg + b.Rate * dt);
            b.Status = b.Status < 0f ? rSt : Mathf.Min(rSt, b.Status + b.StatusRate * dt);
            b.Enemy = b.Enemy < 0f ? rEn : Mathf.Min(rEn, b.Enemy + b.EnemyRate * dt);
            return b;
        }

        /// <summary>
        /// NaN, infinity and negative values become 0, so a forged value can't make the budget
        /// grow.
        /// </summary>
        static float Sane(float v, float max) { return (float.IsNaN(v) || float.IsInfinity(v) || v < 0f) ? 0f : Mathf.Min(v, max); }

        /// Apply the spam cap. Returns false to drop the hit. Mutates the message to the
        /// allowed amounts.
        public static bool Check(int peer, MsgPvpHit h, out string why)
        {
            why = null;
            var a = MatchState.BySlot(h.Attacker);          // the claimed attacker ...
            var v = MatchState.BySlot(h.Victim);
            // All rejections happen before BudgetFor, so a rejected hit never drains or refills
            // the pools.
            if (a == null || v == null || a == v) { why = "unknown fighter"; return Reject(); }
            if (a.Kind != FighterKind.Remote || a.OwnerPeer != peer) { why = "not the sender's own fighter"; return Reject(); }
            if (!MatchState.Active || MatchState.Phase != Match.Phase.Round || MatchState.DuelCountdown || MatchState.IsBossStage)
            { why = "no fighting right now"; return Reject(); }
            if (a.Eliminated || v.Eliminated) { why = "out of the round"; return Reject(); }
            if (!a.HasBody || !v.HasBody) { why = "no body"; return Reject(); }
            float d = Vector2.Distance(a.Center, v.Center);
            if (d > 40f) { why = "too far apart (" + d.ToString("0") + " tiles)"; return Reject(); }
            // A projectile hit needs the attacker to have fired lately. A direct hit (beams)
            // also passes if the victim hit back lately or the two stand within 6 tiles.
            bool projectile = (h.Flags & 2) == 0;
            var build = Shop.GunBuild.For(a);
            // Sentry builds always count as having fired.
            bool recentShot = (Now - a.LastFiredAt) <= 4f || build.SentryS > 0f;
            // This checks the reverse pair: the victim has hit this attacker within the last 2 s.
            bool mutual = HitRecently(h.Victim, h.Attacker, 2f);
            bool inFight = d <= 6f;
            if (projectile ? !recentShot : !(recentShot || mutual || inFight)) { why = "the attacker hasn't fired"; return Reject(); }

            var bg = BudgetFor(a);
            bool hadAny = false;

            // Damage: the channel that wrecks a match.
            float dmg = Sane(h.Dmg, 100000f);
            // Damage is spent from the pool before the empty-hit check below, and a capped hit
            // still uses up the whole remainder.
            if (dmg > bg.Dmg) { dmg = bg.Dmg; hadAny = true; }
            bg.Dmg -= dmg;

            // Status: several channels share ONE status allowance, split in proportion
            // to what was asked for - so it can't be multiplied by sending four at once.
            float bn = Sane(h.Burn, 250f), ch = Sane(h.Chill, 250f), sh = Sane(h.Shock, 250f), to = Sane(h.Toxin, 250f);
            float ask = bn + ch + sh + to;
            if (ask > bg.Status)
            {
                // For example, asking for 100 burn and 100 chill against 50 left gives f = 0.25,
                // so each becomes 25.
                float f = bg.Status > 0f ? bg.Status / ask : 0f;
                bn *= f; ch *= f; sh *= f; to *= f; ask *= f; hadAny = true;
            }
            bg.Status -= ask;

            // Knockback scales with the attacker's own knockback stat.
            float kb = 1f;
            // The multiplier is floored at 1, so a low stat never shrinks the 60 base push.
            try { if (a.HasBody) kb = Mathf.Max(1f, a.Pc.stats.GetStatValue(PlayerStats.StatType.KnockbackMultiplier)); } catch { }
            float maxPush = 60f * kb;
            Vector2 push = h.Push;
            if (float.IsNaN(push.x) || float.IsNaN(push.y) || float.IsInfinity(push.x) || float.IsInfinity(push.y)) push = Vector2.zero;
            if (push.magnitude > maxPush) { push = push.normalized * maxPush; hadAny = true; }

            // A remote Stun is accepted ONLY for a StunEvery build; everyone else drops
            // the bit, keeping the rest of the hit.
            byte flags = (byte)(h.Flags & 0x0F);
            // Only the low four flag bits are kept. Bit 2 marks a direct hit and bit 8 marks a
            // stun.
            if ((flags & 8) != 0 && build.StunEvery <= 0) { flags &= unchecked((byte)~8); hadAny = true; }

            // A hit with only a push or flags left after the caps is dropped.
            if (dmg <= 0f && ask <= 0f) { why = "nothing left after the caps"; return Reject(); }
            if (hadAny)
            {
                Capped++;
                Log(a, v, "capped (asked " + h.Dmg.ToString("0.#") + " damage, allowed " + dmg.ToString("0.#") + ")");
            }
            h.Dmg = dmg; h.Push = push; h.Burn = bn; h.Chill = ch; h.Shock = sh; h.Toxin = to; h.Flags = flags;
            // Recording the pair lets this victim's return fire pass the mutual check.
            Note(h.Attacker, h.Victim);
            return true;
        }

        /// Caps a fighter's damage to enemies by the same kind of rolling budget.
        public static float CapEnemyHit(Fighter a, float dmg)
        {
            if (a == null) return 0f;
            dmg = Sane(dmg, 100000f);
            // Enemy damage also counts as firing, so it satisfies the 4 s shot check for PvP hits.
            Fired(a);
            var bg = BudgetFor(a);
            if (dmg > bg.Enemy)
            {
                Capped++;
                Log(a, null, "enemy hits capped (asked " + dmg.ToString("0.#") + ", allowed " + bg.Enemy.ToString("0.#") + ")");
                dmg = bg.Enemy;
            }
            bg.Enemy -= dmg;
            return dmg;
        }

        static bool Reject() { Rejected++; return false; }

        static void Log(Fighter a, Fighter v, string what)
        {
            // Log and LogRejected share one timer, so they write at most one line every 5 s
            // between them.
            if (Now < _nextLog) return;
            _nextLog = Now + 5f;
            Plugin.Log.LogWarning("[pvp guard] " + (a != null ? a.Name : "?") + (v != null ? " -> " + v.Name : "") + ": " + what);
        }
        public static void LogRejected(int peer, MsgPvpHit h, string why)
        {
            if (Now < _nextLog) return;
            _nextLog = Now + 5f;
            var a = MatchState.BySlot(h.Attacker); var v = MatchState.BySlot(h.Victim);
            Plugin.Log.LogWarning("[pvp guard] dropped a hit from peer " + peer + " (" + (a != null ? a.Name : ("slot " + h.Attacker)) + " -> "
                + (v != null ? v.Name : ("slot " + h.Victim)) + "): " + why);
        }

        /// <summary>
        /// This list is reused by Note's pruning, so it doesn't allocate a new list each time.
        /// </summary>
        static readonly List<long> _old = new List<long>();
    }
}
