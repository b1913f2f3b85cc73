/*
 * Runs the relic effects of a multiplayer arena round. A RelicState per Fighter, plus static lists
 * of delayed actions, allies, potions, decoys and bombs, holds all live effect state. Hook methods
 * called from outside the class change damage (OutMult, Incoming) or start effects (OnBlank,
 * OnRollStart, OnShot, OnKill, OnDeath). Tick then advances everything each frame: delayed actions
 * first, then each fighter, world objects, Zones and Cards2. Damage goes through Hurt, which acts
 * only on the attacker's own machine; monster control runs only on the network authority; visible
 * results travel as MsgRelic events that OnMsg replays. ResetRound or Clear must run between
 * rounds to empty the shared lists.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
using GungeonRounds.Shop;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// All state lives in static fields, so it stays shared across matches until ResetRound or
    /// Clear empties it.
    /// </summary>
    public static class Relics2
    {
        /// <summary>
        /// Each kind travels as the raw Kind byte of a MsgRelic, so every peer must map the same
        /// numbers. Kinds that OnMsg's switch does not handle go to Cards2.OnMsg.
        /// </summary>
        public enum Ev : byte
        {
            State = 1, Bolt = 2, Swap = 3, Dive = 4, Wail = 5, Crack = 6, Zone = 7,
            Ally = 8, Mount = 10, Sticky = 11, Grapple = 12, Flare = 13, Shock = 14, Rail = 15
        }

        /// <summary>
        /// Per-fighter state, created lazily by S. Entries are never removed here; ResetRound
        /// resets their fields in place.
        /// </summary>
        static readonly Dictionary<Fighter, RelicState> _st = new Dictionary<Fighter, RelicState>();
        /// <summary>
        /// Actions queued by Do; Tick runs and removes each one once Time.time reaches its At.
        /// </summary>
        static readonly List<Later> _later = new List<Later>();
        /// <summary>
        /// Monsters turned to a fighter's side. Filled only through MakeAlly, which runs on the
        /// authority from snake flute, necro tome and rodeo spurs.
        /// </summary>
        static readonly List<Ally> _allies = new List<Ally>();
        /// <summary>
        /// Waves ids of monsters shown as allies. On other peers this set is filled by Ev.Ally
        /// messages, which lets IsAlly answer there even though _allies stays empty.
        /// </summary>
        static readonly HashSet<int> _allyShown = new HashSet<int>();
        static readonly List<Potion> _potions = new List<Potion>();
        static readonly List<Decoy> _decoys = new List<Decoy>();
        static readonly List<Bomb> _bombs = new List<Bomb>();
        /// <summary>
        /// Monster mapped to the fighter whose siren song redirected it, so TickSiren can release
        /// it once it leaves range or the owner stops qualifying.
        /// </summary>
        static readonly Dictionary<AIActor, Fighter> _sirened = new Dictionary<AIActor, Fighter>();
        static readonly List<Vector3> _cracks = new List<Vector3>();
        /// <summary>
        /// Per killer, the necro raises that are scheduled but not yet spawned, so the raise cap in
        /// OnMonsterDied counts them before they exist.
        /// </summary>
        static readonly Dictionary<Fighter, int> _raising = new Dictionary<Fighter, int>();

        /// <summary>
        /// Do runs once Time.time reaches At.
        /// </summary>
        sealed class Later { public float At; public System.Action Do; }
        /// <summary>
        /// Id is the monster's Waves id, or -1 if it has none; an ally with -1 is never broadcast.
        /// Raised marks a necro spawn, which EndAlly erases rather than returning it to hostility.
        /// </summary>
        sealed class Ally { public AIActor A; public Fighter Owner; public float Until; public bool Raised; public int Id; }
        sealed class Potion { public Fighter Owner; public Vector2 Pos; public float Until; }
        sealed class Decoy { public Fighter Owner; public Vector2 Pos; public float Until; public GameObject Lure; }
        /// <summary>
        /// Dmg and R are fixed when the bomb is dropped, so later changes to the relic values do
        /// not affect a bomb already armed.
        /// </summary>
        sealed class Bomb { public Fighter Owner; public Vector2 Pos; public float At; public float Dmg, R; public Sprite Spr; }

        /// <summary>
        /// Next time the 0.2 s slow tick fires; Tick reads and advances it.
        /// </summary>
        static float _nextSlow;

        /// <summary>
        /// Get-or-create, so callers never see null for a non-null fighter; any fighter passed in
        /// gains an entry that lasts for the process.
        /// </summary>
        public static RelicState S(Fighter f)
        {
            RelicState s;
            if (!_st.TryGetValue(f, out s)) { s = new RelicState(); _st[f] = s; }
            return s;
        }
        /// <summary>
        /// Null-safe, so hooks can pass a missing fighter and simply get false.
        /// </summary>
        static bool Has(Fighter f, string id) { return f != null && f.HasRelic(id); }
        /// <summary>
        /// Thin wrappers over Relics.Value and Relics.Value2 with fb passed straight through; the
        /// second numbers in the calls below are those fb arguments.
        /// </summary>
        static float V(string id, float fb) { return Relics.Value(id, fb); }
        static float V2(string id, float fb) { return Relics.Value2(id, fb); }
        /// <summary>
        /// False in the duel countdown and during ceasefire, which makes Hurt return 0 and
        /// TickSiren stop claiming monsters.
        /// </summary>
        static bool Live { get { return MatchState.InRound && !MatchState.DuelCountdown && !Ceasefire.On; } }

        /// <summary>
        /// Resets per-life and per-round fields, including headhunter kills and the totem, turret,
        /// shadow, ghost and curse timers, then drops every world object through Clear.
        /// </summary>
        public static void ResetRound()
        {
            foreach (KeyValuePair<Fighter, RelicState> kv in _st)
            {
                RelicState s = kv.Value;
                s.ResetLife(); s.HeadKills = 0; s.RoundKills = 0; s.OutlawTimer = 0f;
                s.TotemUntil = 0; s.TurretUntil = 0; s.ShadowUntil = 0; s.GhostUntil = 0; s.CursedUntil = 0;
            }
            Clear();
        }

        /// <summary>
        /// Empties every list. Decoy lures are destroyed and allies are ended quietly, so no
        /// Ev.Ally messages go out. Siren targets are released, then Zones and Cards2 are cleared
        /// too. Because _later is cleared, queued bolts, bombs and raises scheduled before this
        /// never fire.
        /// </summary>
        public static void Clear()
        {
            _later.Clear(); _potions.Clear(); _bombs.Clear(); _cracks.Clear(); _raising.Clear();
            // Unity objects are destroyed explicitly, since clearing the list alone would leave
            // the invisible lure in the scene.
            foreach (Decoy d in _decoys) if (d.Lure != null) UnityEngine.Object.Destroy(d.Lure);
            _decoys.Clear();
            foreach (Ally al in _allies) EndAlly(al, true);
            _allies.Clear(); _allyShown.Clear();
            // kv.Key uses Unity's object truthiness, so monsters already destroyed are skipped
            // rather than touched.
            foreach (KeyValuePair<AIActor, Fighter> kv in _sirened) if (kv.Key) kv.Key.OverrideTarget = null;
            _sirened.Clear();
            Zones.Clear();
            Cards2.Clear();
        }

        // Replace relics that are no longer in the pool.
        public static void Sanitize(Fighter f)
        {
            // Iterates a copy because the loop removes from and adds to f.Relics. A replacement is
            // added after the copy was taken, so the loop does not check it again.
            foreach (string id in new List<string>(f.Relics))
            {
                if (Relics.Row(id) == null)
                {
                    f.Relics.Remove(id);
                    // The seed depends only on slot and stage. For example, slot 2 at stage 3
                    // gives 2 * 7919 + 3 = 15841, so the same fighter gets the same random
                    // sequence for a stage. If PickFor returns null, the relic is dropped with no
                    // replacement.
                    string alt = Relics.PickFor(f, new System.Random(f.Slot * 7919 + MatchState.Stage));
                    if (alt != null) f.Relics.Add(alt);
                }
            }
        }

        /// <summary>
        /// A delay of 0 still waits for the next Tick. Actions run in Tick, not at the call site,
        /// so any state they capture must still be valid later.
        /// </summary>
        static void Do(float delay, System.Action a) { _later.Add(new Later { At = Time.time + delay, Do = a }); }

        // Walk along a direction through floor cells; stop on a wall.
        public static Vector2 ClearLine(Vector2 from, Vector2 dir, float max)
        {
            // With no dungeon or a near-zero direction, the start point is returned unchanged.
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null || dir.sqrMagnitude < 0.0001f) return from;
            dir.Normalize();
            Vector2 last = from;
            // Samples every 0.25 units up to max. For example, max 7 gives up to 28 samples; the
            // result is the last accepted sample, not max itself.
            for (float t = 0.25f; t <= max; t += 0.25f)
            {
                Vector2 p = from + dir * t;
                IntVector2 cell = p.ToIntVector2();
                // A wall or out-of-bounds cell ends the walk, so the line never passes through
                // walls.
                if (!d.data.CheckInBounds(cell) || d.data[cell] == null || d.data[cell].type == CellType.WALL) break;
                // Only floor cells that will not crumble within 0.6 s are accepted. Other cell
                // types such as pits neither stop the walk nor count, so the result can land
                // beyond them.
                if (d.data[cell].type == CellType.FLOOR && (!Crumble.Running || Crumble.TimeUntilFall(cell, MatchState.Clock) > 0.6f)) last = p;
            }
            return last;
        }

        static bool Floor(Vector2 p)
        {
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || d.data == null) return false;
            IntVector2 c = p.ToIntVector2();
            // True only for an in-bounds, non-null cell of type FLOOR.
            return d.data.CheckInBounds(c) && d.data[c] != null && d.data[c].type == CellType.FLOOR;
        }

        // ---------------- shared combat helpers ----------------

        public static Vector2 Aim(Fighter f)
        {
            // Unit vector toward the aim point. When the aim point is within 0.1 units (squared
            // 0.01), the facing side is used instead, so the result is never zero.
            Vector2 to = BulletTag.AimPoint(f) - f.Center;
            return to.sqrMagnitude > 0.01f ? to.normalized : (f.FacingLeft ? Vector2.left : Vector2.right);
        }

        static bool EnemyOk(AIActor e)
        {
            // A valid target is alive, not harmless, and not an ally of anyone, so relic damage
            // never hits monsters turned by a relic.
            return e && e.healthHaver && e.healthHaver.IsAlive && !e.IsHarmlessEnemy && !IsAlly(e);
        }

        // Damage rivals and monsters in a radius. Returns hit count.
        public static int Hurt(Fighter a, Vector2 at, float r, float dmg, float push,
            float burn = 0f, float chill = 0f, float shock = 0f, float toxin = 0f,
            Fighter skip = null, HashSet<int> once = null)
        {
            // Acts only on the attacker's own machine and while Live, otherwise it returns 0.
            // Effects replayed on other peers therefore show particles but deal nothing.
            if (a == null || !a.IsMine || !Live) return 0;
            int n = 0;
            // Rivals are skipped in boss stages, so relic damage there reaches only monsters.
            if (!MatchState.IsBossStage)
            {
                foreach (Fighter v in MatchState.Fighters)
                {
                    if (v == a || v == skip || !v.CanFight) continue;
                    Vector2 c = PvpHits.BodyCenter(v);
                    // The target's body radius is added to r, so touching the edge of the body
                    // counts. Monsters below use the bare radius instead.
                    if ((c - at).sqrMagnitude > (r + PvpHits.BodyRadius(v)) * (r + PvpHits.BodyRadius(v))) continue;
                    // Fighters go into the shared once set as -1 - Slot (slot 0 becomes -1, slot 3
                    // becomes -4), next to monster instance IDs. One set can then dedupe both
                    // kinds across several Hurt calls.
                    if (once != null && !once.Add(-1 - v.Slot)) continue;
                    // When the target sits exactly on the centre, the push falls back to straight
                    // up, avoiding a zero vector.
                    Vector2 away = (c - at).sqrMagnitude > 0.001f ? (c - at).normalized : Vector2.up;
                    n++;
                    if (dmg > 0f) PvpHits.Direct(a, v, dmg, away * push, false, HitKind.Relic);
                    // Statuses are sent even when dmg is 0, which is how the hellfire drain
                    // applies burn alone.
                    if (burn + chill + shock + toxin > 0f) PvpHits.SendStatus(a, v, burn, chill, shock, toxin);
                }
            }
            // Iterates a copy because damage can kill monsters and change the enemy list mid-loop.
            foreach (AIActor e in new List<AIActor>(StaticReferenceManager.AllEnemies))
            {
                if (!EnemyOk(e)) continue;
                if ((e.CenterPosition - at).sqrMagnitude > r * r) continue;
                if (once != null && !once.Add(e.GetInstanceID())) continue;
                n++;
                // Monsters take 1.6 times the rival damage; for example, 40 becomes 64.
                if (dmg > 0f) PvpHits.DamageEnemy(e, a, dmg * 1.6f, false);
                // Shock, chill and knockback on monsters run only on the authority. Burn and toxin
                // reach rivals only, never monsters.
                if (NetSession.IsAuthority)
                {
                    if (shock > 0f) Status.ShockEnemy(e, a, shock);
                    if (chill > 0f) Status.ChillEnemy(e, chill);
                    // Knockback is 1.5 times the push, and bosses are never pushed.
                    if (push > 0f && e.knockbackDoer && !e.healthHaver.IsBoss)
                        e.knockbackDoer.ApplyKnockback((e.CenterPosition - at).normalized, push * 1.5f, false);
                }
            }
            return n;
        }

        /// <summary>
        /// The slot is 255 when no fighter is given. Unset positions go out as zero vectors.
        /// </summary>
        static void Send(Ev kind, Fighter f, byte a = 0, int b = 0, Vector2 p1 = default(Vector2), Vector2 p2 = default(Vector2), float fl = 0f)
        {
            Sync.SendRelic(new MsgRelic
            {
                Kind = (byte)kind, Slot = f != null ? (byte)f.Slot : (byte)255,
                A = a, B = b, P1 = p1, P2 = p2, F = fl
            });
        }

        static Fighter Nearest(Vector2 at, float r, Fighter except)
        {
            // In boss stages there are no rivals, so callers such as TargetNear fall back to
            // monsters.
            return MatchState.IsBossStage ? null : PvpHits.NearestFighter(at, r, except);
        }

        static AIActor NearestMonster(Vector2 at, float r)
        {
            // Starting the best distance at r squared means only monsters strictly closer than r
            // qualify. The result is null if none do.
            AIActor best = null;
            float br = r * r;
            foreach (AIActor e in StaticReferenceManager.AllEnemies)
            {
                if (!EnemyOk(e)) continue;
                float dd = (e.CenterPosition - at).sqrMagnitude;
                if (dd < br) { br = dd; best = e; }
            }
            return best;
        }

        // ---------------- the hooked events ----------------

        public static float OutMult(Fighter a, Fighter v, AIActor e, BulletTag tag)
        {
            // Multiplies factors together. For example, a demon (1.3) with gladiator helm and two
            // rivals near (1 + 0.1 * 2 = 1.2) gives 1.56 before the Cards2 factor.
            if (a == null) return 1f;
            float m = 1f; RelicState s = S(a);
            if (s.Demon) m *= V("hellfire_pact", 1.3f);
            // RivalsNear is capped at 3, so the helm adds at most 30% with the default 0.1.
            if (Has(a, "gladiator_helm")) m *= 1f + V("gladiator_helm", 0.1f) * RivalsNear(a, V2("gladiator_helm", 6f));
            if (Has(a, "lone_wolf") && RivalsNear(a, V2("lone_wolf", 10f)) == 0 && !MatchState.IsBossStage) m *= 1f + V("lone_wolf", 0.2f);
            if (Has(a, "sundown_poncho") && MatchState.InLastRoom) m *= 1f + V("sundown_poncho", 0.25f);
            if (v != null && Has(a, "predator_collar") && Status.ShownHpFrac(v) < V2("predator_collar", 0.4f)) m *= V("predator_collar", 1.15f);
            // Applies when any living fighter with the star is near the monster, not only the
            // attacker.
            if (e != null && SheriffNear(e.CenterPosition)) m *= V("sheriff_star", 1.25f);
            // Berserk adds a flat 10% that is not read from the relic table.
            if (Time.time < s.BerserkUntil) m *= 1.1f;
            return m * Cards2.OutMult(a, v, e, tag);
        }

        public static int RivalsNear(Fighter f, float r)
        {
            // Returns 0 in boss stages and for fighters without a body. Otherwise the count is
            // capped at 3.
            if (MatchState.IsBossStage || !f.HasBody) return 0;
            int n = 0;
            foreach (Fighter v in MatchState.Fighters)
                if (v != f && v.CanFight && (PvpHits.BodyCenter(v) - f.Center).sqrMagnitude < r * r) n++;
            return Mathf.Min(n, 3);
        }

        static bool SheriffNear(Vector2 at)
        {
            // Any living fighter with the star within its radius qualifies. The radius is 6 units
            // by default, compared squared.
            foreach (Fighter f in MatchState.Fighters)
                if (f.CanFight && f.HasRelic("sheriff_star") && (f.Center - at).sqrMagnitude < V2("sheriff_star", 6f) * V2("sheriff_star", 6f)) return true;
            return false;
        }

        /// <summary>
        /// Adds 0, 1 or 2 coins: one for a sheriff near the kill, one for a killer whose gun build
        /// has hunter.
        /// </summary>
        public static int MonsterMoneyBonus(AIActor a, Fighter killer)
        {
            int add = 0;
            if (a != null && SheriffNear(a.CenterPosition)) add++;
            if (killer != null && GunBuild.For(killer).Has("hunter")) add++;
            return add;
        }

        // ---------------- defence ----------------

        public static float Incoming(Fighter f, float dmg, int attacker, HitKind kind, bool direct, out bool ignore)
        {
            // Runs checks in order: roll immunity, mount shield, fall bypass, reductions, armour
            // pierce, curse, then the juggernaut cap. ignore is set only by the first two, which
            // also return 0.
            ignore = false;
            RelicState s = S(f);
            float now = Time.time;
            // Only direct hits taken mid-roll are negated, and only with vampire cloak or
            // grasshopper.
            if (direct && f.HasBody && f.Pc.IsDodgeRolling)
            {
                if (Has(f, "vampire_cloak") || Has(f, "grasshopper")) { ignore = true; return 0f; }
            }
            AIActor m;
            // While riding a live mount, a direct hit goes to the mount at 1.6 times the damage.
            // It is credited to the attacker, or to the rider when the attacker is unknown or is
            // the rider.
            if (direct && s.RideId >= 0 && now < s.RideUntil && Waves.Live.TryGetValue(s.RideId, out m) && m && m.healthHaver && m.healthHaver.IsAlive)
            {
                Fighter a = MatchState.BySlot(attacker);
                PvpHits.DamageEnemy(m, a != null && a != f ? a : f, dmg * 1.6f, false);
                Particles.Burst(m.CenterPosition, new Color(1f, 0.8f, 0.4f), 4, 3f, 0.2f, 0.08f, Particles.Shape.Spark);
                ignore = true;
                return 0f;
            }
            // Fall damage skips every reduction and the cap.
            if (kind == HitKind.Fall) return dmg;
            Fighter g = MatchState.BySlot(attacker);
            float mul = 1f;
            // The mech drop halves damage for its whole window; OnBlank sets MechUntil to 3.25 s
            // after the blank.
            if (now < s.MechUntil) mul *= 0.5f;
            if (s.Stone) mul *= V("stoneskin_idol", 0.4f);
            // The gladiator helm cuts 5% per nearby rival, at most 15%, since RivalsNear caps at
            // 3.
            if (Has(f, "gladiator_helm")) mul *= 1f - 0.05f * RivalsNear(f, V2("gladiator_helm", 6f));
            mul *= Cards2.IncomingCut(f, dmg, g, kind, direct);
            // Armour pierce removes a quarter of the reduction. For example, stone skin at 0.4
            // becomes 1 - 0.6 * 0.75 = 0.55.
            if (mul < 1f && g != null && GunBuild.For(g).Has("armor_pierce")) mul = 1f - (1f - mul) * 0.75f;
            dmg *= mul;
            // The curse multiplier comes after the reductions, so it scales the reduced damage.
            if (now < FighterRelicExt.Cursed(f)) dmg *= V("warlock_grimoire", 1.2f);
            // Caps one hit at a fraction of max HP. With MaxHp 100 and 0.2, a 35 hit becomes 20.
            if (Has(f, "juggernaut_plate") && f.MaxHp > 0f && dmg > f.MaxHp * V("juggernaut_plate", 0.2f))
            {
                dmg = f.MaxHp * V("juggernaut_plate", 0.2f);
                Particles.Burst(f.Center, new Color(0.7f, 0.8f, 0.95f), 6, 3f, 0.25f, 0.1f, Particles.Shape.Spark);
            }
            return dmg;
        }

        public static void AfterHit(Fighter f, float dmg, int attacker, HitKind kind, bool direct)
        {
            // Zero or negative damage triggers nothing.
            if (f == null || dmg <= 0f) return;
            RelicState s = S(f);
            // Rage builds only while not berserk. At the threshold (60 by default) it resets and
            // starts berserk, and SendState is forced so peers see it at once.
            if (Has(f, "berserker_axe") && Time.time >= s.BerserkUntil)
            {
                s.Rage += dmg;
                if (s.Rage >= V("berserker_axe", 60f))
                {
                    s.Rage = 0f; s.BerserkUntil = Time.time + V2("berserker_axe", 5f);
                    BerserkFx(f); SendState(f, true);
                }
            }
            // Fires once, while BansheeUsed stays set, when HP drops below 30% by default. The
            // wail visual plays locally and is sent; the Hurt only deals damage on the owner's
            // machine.
            if (Has(f, "banshee_veil") && !s.BansheeUsed && f.MaxHp > 0f && f.Hp > 0f
                && f.Hp / f.MaxHp < V2("banshee_veil", 0.3f))
            {
                s.BansheeUsed = true; Wail(f, f.Center); Send(Ev.Wail, f, 0, 0, f.Center);
                Hurt(f, f.Center, V("banshee_veil", 4f), 5f, 22f);
            }
            Cards2.AfterHit(f, dmg, attacker, kind, direct);
        }

        public static void OnHitRival(Fighter a, Fighter v, float dmg)
        {
            // The last rival hit and the time are kept for the falcon glove's target choice in
            // TickFighter.
            RelicState s = S(a); s.LastRival = v; s.LastRivalAt = Time.time;
            OnDealt(a, dmg);
        }

        public static void OnDealt(Fighter a, float dmg)
        {
            if (a == null || !a.IsMine) return;
            // Berserk lifesteal on the owner's machine only. It heals 20% of damage dealt, scaled
            // by HealMult and capped at MaxHp; for example, 30 damage heals 6 at HealMult 1.
            if (Time.time < S(a).BerserkUntil && a.MaxHp > 0f) a.Hp = Mathf.Min(a.MaxHp, a.Hp + dmg * 0.2f * Status.HealMult(a));
        }

        public static float MaxHpBonus(Fighter f)
        {
            float b = 0f;
            // The bonus is per head kill, up to the cap. With the defaults 10 and 5, it reaches at
            // most +50 max HP.
            if (Has(f, "headhunter_sash")) b += V("headhunter_sash", 10f) * Mathf.Min(S(f).HeadKills, Mathf.RoundToInt(V2("headhunter_sash", 5f)));
            return b;
        }

        public static float MaxHpMult(Fighter f) { return Cards2.MaxHpMult(f); }
        public static float RollDistanceMult(Fighter f) { return Has(f, "grasshopper") ? V("grasshopper", 2f) : 1f; }
        public static bool GlidesOverPits(Fighter f) { return Has(f, "grasshopper"); }
        /// <summary>
        /// Demon form scales the body by 1.25.
        /// </summary>
        public static float BodyScale(Fighter f) { return S(f).Demon ? 1.25f : 1f; }

        // ---------------- movement stats ----------------

        static void UpdateStats(Fighter f, RelicState s)
        {
            // Builds speed and fire-rate multipliers: additive bonuses first, then slows multiply.
            // For example, steed 0.6 plus lone wolf 0.2 gives 1.8, and a 0.3 slow makes it 1.26.
            float now = Time.time;
            float spd = 1f, rof = 1f;
            if (now < s.SteedUntil) spd += V2("phantom_steed", 0.6f);
            if (Has(f, "lone_wolf") && !MatchState.IsBossStage && RivalsNear(f, V2("lone_wolf", 10f)) == 0) spd += V("lone_wolf", 0.2f);
            if (now < s.TotemUntil && (f.Center - s.TotemPos).sqrMagnitude < 9f) rof += V2("shaman_totem", 0.25f);
            if (now < s.BerserkUntil) rof += 0.4f;
            if (Has(f, "sundown_poncho") && MatchState.InLastRoom) rof += V("sundown_poncho", 0.25f);
            // A slow never cuts more than 60%, however many stacks built up.
            if (now < s.SlowUntil) spd *= 1f - Mathf.Clamp(s.SlowAmount, 0f, 0.6f);
            if (Zones.InRivalWeb(f)) spd *= 1f - V("spider_brooch", 0.3f);
            Cards2.Stats(f, s, ref spd, ref rof);
            // Changes under 0.01 keep the current modifiers, so the game's stats are not rebuilt
            // on every slow tick.
            if (Mathf.Abs(spd - s.SpeedMult) < 0.01f && Mathf.Abs(rof - s.RofMult) < 0.01f) return;
            s.SpeedMult = spd; s.RofMult = rof;
            // The modifiers added last time are removed before the new ones go in, otherwise they
            // would stack each update.
            foreach (StatModifier m in s.Mods) f.Pc.ownerlessStatModifiers.Remove(m);
            s.Mods.Clear();
            // A multiplier within 0.01 of 1 adds no modifier at all.
            if (Mathf.Abs(spd - 1f) > 0.01f) s.Mods.Add(StatModifier.Create(PlayerStats.StatType.MovementSpeed, StatModifier.ModifyMethod.MULTIPLICATIVE, spd));
            if (Mathf.Abs(rof - 1f) > 0.01f) s.Mods.Add(StatModifier.Create(PlayerStats.StatType.RateOfFire, StatModifier.ModifyMethod.MULTIPLICATIVE, rof));
            f.Pc.ownerlessStatModifiers.AddRange(s.Mods);
            f.Pc.stats.RecalculateStats(f.Pc, false, false);
        }

        public static void AddSlow(Fighter f, float amount, float secs, int maxStacks)
        {
            RelicState s = S(f);
            // After the last slow expired, stacks restart from zero rather than carrying over.
            if (Time.time >= s.SlowUntil) { s.SlowStacks = 0; s.SlowAmount = 0f; }
            s.SlowStacks = Mathf.Min(maxStacks, s.SlowStacks + 1);
            // The strength grows with stacks and never drops within a window. With amount 0.1 and
            // maxStacks 3, it reads 0.1, 0.2, then 0.3 on every later hit.
            s.SlowAmount = Mathf.Max(s.SlowAmount, amount * s.SlowStacks);
            // Duration is extended, never shortened by a shorter slow.
            s.SlowUntil = Mathf.Max(s.SlowUntil, Time.time + secs);
            if (f.HasBody) Particles.Burst(f.Center + new Vector2(0, -0.3f), new Color(0.95f, 0.95f, 0.65f), 5, 2f, 0.3f, 0.08f, Particles.Shape.Dot);
        }

        // ---------------- blank triggers ----------------

        public static void OnBlank(Fighter f)
        {
            // Runs every blank relic owned by f on whichever machine calls it. Visuals appear
            // everywhere, while Hurt deals damage only where f is mine.
            if (f == null || !f.HasBody) return;
            RelicState s = S(f); float now = Time.time;
            Vector2 c = f.Center;
            s.LastBlankAt = now;

            if (Has(f, "snake_flute"))
            {
                float r = V("snake_flute", 4f);
                Particles.Burst(c, new Color(1f, 0.55f, 0.8f), 18, 5f, 0.7f, 0.12f, Particles.Shape.Note);
                // Only the authority converts monsters. Bosses and monsters outside r (4 units by
                // default) are left alone.
                if (NetSession.IsAuthority)
                    foreach (AIActor e in new List<AIActor>(StaticReferenceManager.AllEnemies))
                        if (EnemyOk(e) && !e.healthHaver.IsBoss && (e.CenterPosition - c).sqrMagnitude < r * r)
                            MakeAlly(e, f, V2("snake_flute", 8f), false);
            }
            if (Has(f, "phantom_steed")) { s.SteedUntil = now + V("phantom_steed", 4f); Sfx.JetStart(f.Pc.gameObject); }
            if (Has(f, "mech_helmet"))
            {
                // Visible warning before the drop lands.
                Vector2 at = c;
                Particles.Burst(at + new Vector2(0, 2.5f), new Color(0.7f, 0.75f, 0.85f), 10, 2f, 0.3f, 0.14f, Particles.Shape.Block, Vector2.down, 30f);
                // The drop lands 0.25 s later at the spot captured at blank time, even if the
                // fighter has moved.
                Do(0.25f, () =>
                {
                    Particles.Burst(at, new Color(0.85f, 0.85f, 0.9f), 30, 9f, 0.5f, 0.16f, Particles.Shape.Puff);
                    Particles.Burst(at, new Color(1f, 0.6f, 0.2f), 16, 7f, 0.35f, 0.1f, Particles.Shape.Spark);
                    Hud.WorldText(at + new Vector2(0, 1.6f), "MECH DROP!", new Color(0.8f, 0.85f, 1f), 1f, 24);
                    Sfx.KillBlast(f.HasBody ? f.Pc.gameObject : null);
                    Hurt(f, at, V2("mech_helmet", 3f), V("mech_helmet", 40f), 16f);
                });
                // The half-damage window covers the 0.25 s delay plus 3 s after impact.
                s.MechUntil = now + 0.25f + 3f;
            }
            if (Has(f, "engineer_belt"))
            {
                // The turret stays where the blank happened and first fires 0.4 s later.
                s.TurretUntil = now + V("engineer_belt", 8f); s.TurretPos = c; s.TurretNext = now + 0.4f;
                Particles.Burst(c, new Color(1f, 0.85f, 0.3f), 10, 3f, 0.4f, 0.1f, Particles.Shape.Spark);
            }
            if (Has(f, "pirate_hat"))
            {
                // Falls back to firing right when there is no gun.
                Vector2 fwd = f.Pc.CurrentGun != null ? BraveMathCollege.DegreesToVector(f.Pc.CurrentGun.CurrentAngle) : Vector2.right;
                float baseAng = fwd.ToAngle();
                // Fires two broadsides, at 90 degrees either side of the gun angle. With 4 shots
                // per side, the offsets (i - 1.5) * 9 give -13.5, -4.5, 4.5 and 13.5 degrees,
                // spaced 0.06 s apart.
                for (int side = -1; side <= 1; side += 2)
                    for (int i = 0; i < Mathf.RoundToInt(V2("pirate_hat", 4f)); i++)
                    {
                        // Copies of the loop variables, so each delayed shot keeps its own index
                        // and side. The base angle is fixed at blank time while the origin follows
                        // the fighter.
                        int ii = i, sd = side;
                        Do(0.06f * i, () =>
                        {
                            // Skips a queued shot when the fighter no longer has a body.
                            if (!f.HasBody) return;
                            float ang = baseAng + 90f * sd + (ii - 1.5f) * 9f;
                            // Each shot carries a quarter of the pirate hat damage value.
                            Projectile p = BulletFx.Echo(f, null, f.Center, ang, V("pirate_hat", 20f) * 0.25f, 11f, 9f, 18f, 2.2f);
                            if (p != null) BulletFx.Tint(p, new Color(0.25f, 0.25f, 0.3f), 9);
                            Particles.Burst(f.Center + BraveMathCollege.DegreesToVector(ang, 0.6f), new Color(0.85f, 0.85f, 0.85f), 5, 3f, 0.4f, 0.12f, Particles.Shape.Puff);
                        });
                    }
                Sfx.KillBlast(f.Pc.gameObject);
            }
            if (Has(f, "paladin_oath"))
            {
                Particles.Burst(c, new Color(1f, 0.92f, 0.55f), 34, 8f, 0.6f, 0.13f, Particles.Shape.Ring);
                Hud.WorldText(c + new Vector2(0, 1.5f), "SMITE!", new Color(1f, 0.92f, 0.55f), 0.8f, 22);
                Hurt(f, c, V2("paladin_oath", 3f), V("paladin_oath", 30f), 10f);
            }
            if (Has(f, "shaman_totem"))
            {
                // The totem always lasts 12 s, and its position is fixed. UpdateStats and OwnTick
                // read TotemPos for the 3-unit fire-rate and heal aura.
                s.TotemUntil = now + 12f; s.TotemPos = c;
                Particles.Burst(c, new Color(0.4f, 1f, 0.6f), 14, 3f, 0.6f, 0.1f, Particles.Shape.Dot, Vector2.up, 120f);
            }
            // Releases all stored souls, spread evenly from 90 degrees. For example, 4 souls fly
            // at 90, 180, 270 and 360 degrees, each homing, with a third of the lantern damage
            // value.
            if (Has(f, "soul_lantern") && s.Souls > 0)
            {
                int n = s.Souls; s.Souls = 0;
                for (int i = 0; i < n; i++)
                {
                    float ang = 360f * i / n + 90f;
                    Projectile p = BulletFx.Echo(f, null, c, ang, V("soul_lantern", 25f) / 3f, 9f, 14f, 2.0f, 1.3f);
                    if (p != null)
                    {
                        BulletFx.Tint(p, new Color(0.6f, 1f, 0.9f), 9);
                        BulletTag tag = p.GetComponent<BulletTag>();
                        if (tag != null) tag.HomeOn(2.5f);
                    }
                }
                Particles.Burst(c, new Color(0.6f, 1f, 0.9f), 16, 4f, 0.6f, 0.1f, Particles.Shape.Dot);
            }
            // NextWhirlHit is set to now so the first whirl hit lands on the next tick.
            if (Has(f, "windwalker")) { s.WhirlUntil = now + V("windwalker", 3f); s.NextWhirlHit = now; }
            // Curses every rival within a fixed 5 units for 4 s by default; Incoming then
            // multiplies damage to them while cursed.
            if (Has(f, "warlock_grimoire") && !MatchState.IsBossStage)
            {
                float r = 5f;
                foreach (Fighter v in MatchState.Fighters)
                {
                    if (v == f || !v.CanFight) continue;
                    if ((PvpHits.BodyCenter(v) - c).sqrMagnitude < r * r)
                    {
                        S(v).CursedUntil = now + V2("warlock_grimoire", 4f);
                        Particles.Lightning(c, PvpHits.BodyCenter(v), new Color(0.65f, 0.3f, 1f));
                        Hud.WorldText(PvpHits.BodyCenter(v) + new Vector2(0, 1.3f), "CURSED", new Color(0.7f, 0.4f, 1f), 0.9f, 20);
                    }
                }
                Particles.Burst(c, new Color(0.6f, 0.25f, 1f), 20, 5f, 0.5f, 0.1f, Particles.Shape.Ring);
            }
            // Leaves a shadow at the current spot, which TrySwap can spend before it expires.
            if (Has(f, "ninja_mark")) { s.ShadowPos = c; s.ShadowUntil = now + V("ninja_mark", 3f); }
            // Effects that move the fighter or need the aim direction run only on the owning
            // machine, then are broadcast.
            if (f.IsMine) OwnBlank(f, s, c);
            Cards2.OnBlank(f);
        }

        static void OwnBlank(Fighter f, RelicState s, Vector2 c)
        {
            Vector2 aim = Aim(f);
            if (Has(f, "thunderbird"))
            {
                // Dashes along the aim up to 7 units, stopping short of walls. Hits are sampled at
                // steps of 0.2 along the path with one shared once set, so each target is struck a
                // single time.
                Vector2 end = ClearLine(c, aim, V("thunderbird", 7f));
                HashSet<int> once = new HashSet<int>();
                for (float t = 0f; t <= 1f; t += 0.2f)
                    Hurt(f, Vector2.Lerp(c, end, t), 1.1f, V2("thunderbird", 20f), 4f, 0, 0, 40f, 0, null, once);
                // Teleports to the end point only after the damage samples, so the path is
                // measured from the start position.
                Respawn.Place(f, end);
                BoltFx(c, end); Send(Ev.Bolt, f, 0, 0, c, end);
            }
            // The crack runs locally and is sent with the same start and direction. Peers replay
            // the visual, but only this machine's Hurt deals damage.
            if (Has(f, "earthshaker")) { CrackFx(f, c, aim); Send(Ev.Crack, f, 0, 0, c, aim); }
        }

        // ---------------- ninja / rolls ----------------

        public static bool TrySwap(Fighter f)
        {
            // Needs the relic, an unexpired shadow and a body.
            RelicState s = S(f);
            if (!Has(f, "ninja_mark") || Time.time >= s.ShadowUntil || !f.HasBody) return false;
            Vector2 from = f.Center, to = s.ShadowPos;
            // The shadow is spent before the floor check, so a failed swap still uses it up.
            s.ShadowUntil = 0f;
            if (!Floor(to)) return false; // shadow spot is no longer floor; the shadow is still spent
            // Moves the fighter, plays the effect locally and sends Ev.Swap, so peers clear their
            // copy of the shadow.
            Respawn.Place(f, to); SwapFx(from, to); Send(Ev.Swap, f, 0, 0, from, to);
            return true;
        }

        public static void OnRollStart(Fighter f)
        {
            RelicState s = S(f);
            // BatHit is cleared here so the vampire cloak can bite each target once per roll.
            // Rolling lets TickFighter detect the roll's end.
            s.Rolling = true; s.BatHit.Clear(); s.RollFrom = f.Center; s.RollStart = Time.time; s.NextTrail = 0f;
            if (Has(f, "illusion_mirror"))
            {
                Decoy d = new Decoy { Owner = f, Pos = f.Center, Until = Time.time + V2("illusion_mirror", 2f) };
                // Only the authority spawns the invisible lure object; other peers keep a decoy
                // entry just to draw the ghost and set off the blast.
                if (NetSession.IsAuthority) d.Lure = Lure(d.Pos); // others only show the ghost
                _decoys.Add(d);
            }
            // The dynamite goes off 1.5 s after the roll starts by default, in TickWorld, at the
            // roll's start point.
            if (Has(f, "mad_bomber"))
                _bombs.Add(new Bomb { Owner = f, Pos = f.Center, At = Time.time + V2("mad_bomber", 1.5f), Dmg = V("mad_bomber", 35f), R = 2.2f, Spr = Art3.Dynamite });
            if (Has(f, "vampire_cloak")) Particles.Burst(f.Center, new Color(0.25f, 0.05f, 0.1f), 16, 4f, 0.5f, 0.12f, Particles.Shape.Block);
            Cards2.OnRollStart(f);
        }

        static void OnRollEnd(Fighter f, RelicState s)
        {
            // Called from TickFighter once Rolling is set but the player has stopped dodge
            // rolling.
            s.Rolling = false;
            // Thunder step has a 3 s cooldown by default, stored as the time it is ready again.
            if (Has(f, "thunder_step") && Time.time >= s.ThunderReady)
            {
                s.ThunderReady = Time.time + V2("thunder_step", 3f);
                Vector2 c = f.Center;
                Particles.Burst(c, new Color(0.75f, 0.85f, 1f), 20, 7f, 0.35f, 0.12f, Particles.Shape.Spark);
                for (int i = 0; i < 4; i++) Particles.Lightning(c, c + UnityEngine.Random.insideUnitCircle * 2f, new Color(0.8f, 0.9f, 1f));
                Sfx.ChainZap(f.Pc.gameObject);
                Hurt(f, c, 2f, V("thunder_step", 20f), 12f, 0, 0, 30f);
            }
            // Rodeo spurs: rolling into a monster mounts it.
            if (f.IsMine && Has(f, "rodeo_spurs") && s.RideId < 0)
            {
                AIActor m = NearestMonster(f.Center, 1.1f);
                int id;
                // Needs a non-boss monster within 1.1 units that has a Waves id, since the id is
                // what peers use to find the mount.
                if (m != null && !m.healthHaver.IsBoss && Waves.Ids.TryGetValue(m, out id))
                {
                    s.RideId = id; s.RideUntil = Time.time + V("rodeo_spurs", 4f);
                    // Ev.Mount is sent with A = 1 for mount, then applied locally through OnMount,
                    // which also makes it an ally on the authority.
                    Send(Ev.Mount, f, 1, id);
                    OnMount(f, id, true);
                }
            }
            Cards2.OnRollEnd(f);
        }

        // ---------------- gunslinger holster ----------------

        public static void OnShot(Fighter f, Projectile p)
        {
            // Echo shots are ignored, so the extra shots fired here never trigger another fan.
            if (f == null || p == null || BulletFx.InEcho) return;
            RelicState s = S(f);
            float now = Time.time;
            // Fires only after a pause of at least 1.5 s since the previous shot. That shot is
            // boosted by 1.5, and five echoes follow at 0.06 s intervals with a few degrees of
            // random spread.
            if (Has(f, "gunslinger_holster") && now - s.PrevShot >= V("gunslinger_holster", 1.5f) && f.HasBody && f.Pc.CurrentGun != null)
            {
                float mult = V2("gunslinger_holster", 1.5f);
                p.baseData.damage *= mult;
                // Echo damage is the boosted damage divided by the build's damage multiplier,
                // floored at 0.01 to avoid division by zero.
                float dmg = p.baseData.damage / Mathf.Max(0.01f, GunBuild.For(f).DamageMult);
                Hud.WorldText(f.Center + new Vector2(0, 1.3f), "FAN THE HAMMER!", new Color(1f, 0.8f, 0.4f), 0.7f, 20);
                for (int i = 1; i <= 5; i++)
                    Do(0.06f * i, () =>
                    {
                        if (f.HasBody && f.CanFight && f.Pc.CurrentGun != null)
                        {
                            Vector2 o = f.Pc.CurrentGun.barrelOffset ? (Vector2)f.Pc.CurrentGun.barrelOffset.position : f.Center;
                            BulletFx.Echo(f, null, o, f.Pc.CurrentGun.CurrentAngle + UnityEngine.Random.Range(-7f, 7f), dmg);
                        }
                    });
            }
            // Updated on every shot, boosted or not, so sustained fire never retriggers the fan.
            s.PrevShot = now;
        }

        // ---------------- kills ----------------

        public static void OnKill(Fighter killer, Vector2 at, Fighter victim, AIActor enemy)
        {
            if (killer == null) return;
            RelicState s = S(killer);
            // Killing one of your own allies grants no relic effect at all.
            if (enemy != null && IsAlly(enemy)) return; // your own allies never count as kills

            if (Has(killer, "soul_lantern"))
            {
                // Souls cap at 5 by default and are spent in OnBlank.
                s.Souls = Mathf.Min(Mathf.RoundToInt(V2("soul_lantern", 5f)), s.Souls + 1);
                Particles.One(at, (killer.Center - at).normalized * 6f, new Color(0.6f, 1f, 0.9f), 0.5f, 0.14f, Particles.Shape.Dot);
            }
            if (Has(killer, "starfall_pendant"))
            {
                Vector2 at2 = at;
                Particles.One(at2 + new Vector2(-3f, 9f), new Vector2(3f, -9f), new Color(1f, 0.95f, 0.6f), 1f, 0.3f, Particles.Shape.Star);
                // The star lands 1 s after the kill at the kill spot; only the killer's machine
                // deals the damage.
                Do(1f, () =>
                {
                    Particles.Burst(at2, new Color(1f, 0.95f, 0.6f), 30, 8f, 0.5f, 0.14f, Particles.Shape.Ring);
                    Particles.Burst(at2, Color.white, 12, 4f, 0.3f, 0.2f, Particles.Shape.Puff);
                    Sfx.KillBlast(killer.HasBody ? killer.Pc.gameObject : null);
                    Hurt(killer, at2, V2("starfall_pendant", 2.5f), V("starfall_pendant", 40f), 10f);
                });
            }
            // Potions exist on every machine where OnKill runs, but only the owner's machine heals
            // on pickup in OwnTick.
            if (Has(killer, "alchemist_satchel"))
                _potions.Add(new Potion { Owner = killer, Pos = at, Until = Time.time + 10f });
            // Only rival kills count toward RoundKills and the headhunter sash; monster kills and
            // self-kills do not.
            if (victim != null && victim != killer)
            {
                s.RoundKills++;
                if (Has(killer, "headhunter_sash") && s.HeadKills < Mathf.RoundToInt(V2("headhunter_sash", 5f)))
                {
                    s.HeadKills++; CardEffects.Apply(killer);
                    Hud.WorldText(killer.Center + new Vector2(0, 1.4f), "+" + Mathf.RoundToInt(V("headhunter_sash", 10f)) + " MAX HP",
                        new Color(0.95f, 0.9f, 0.75f), 0.9f, 20);
                }
            }
            Cards2.OnKill(killer, at, victim, enemy);
        }

        // Host: a monster killed by a fighter with the tome may rise as its ally.
        public static void OnMonsterDied(AIActor dead, Fighter killer)
        {
            // Only the authority raises, only for a killer holding the tome, never for allies, in
            // boss stages, or for bosses and sub-bosses.
            if (!NetSession.IsAuthority || dead == null || killer == null || !Has(killer, "necro_tome")) return;
            if (IsAlly(dead) || MatchState.IsBossStage) return;
            if (dead.healthHaver && (dead.healthHaver.IsBoss || dead.healthHaver.IsSubboss)) return;
            int pend;
            _raising.TryGetValue(killer, out pend);
            // The cap counts pending raises plus live raised allies. With a cap of 3, one pending
            // plus two alive blocks any further raise.
            int n = pend;
            foreach (Ally al in _allies) if (al.Owner == killer && al.Raised) n++;
            if (n >= Mathf.RoundToInt(V2("necro_tome", 3f))) return;
            string guid = dead.EnemyGuid; Vector2 at = dead.CenterPosition;
            // The pending count goes up before scheduling. The delayed action lowers it again,
            // floored at 0, so the cap holds during the 0.6 s wait.
            _raising[killer] = pend + 1;
            Do(0.6f, () =>
            {
                int p;
                if (_raising.TryGetValue(killer, out p)) _raising[killer] = Mathf.Max(0, p - 1);
                // Spawns a new monster of the same type at the death cell, then makes it a raised
                // ally for 10 s by default.
                AIActor a = Waves.SpawnHostGuid(guid, at.ToIntVector2());
                if (a != null) MakeAlly(a, killer, V("necro_tome", 10f), true);
            });
        }

        public static void OnDeath(Fighter f)
        {
            // Handles relic effects of a death: a ghost-rider spirit at the death spot, a
            // dismount, a life reset and a stats refresh.
            RelicState s = S(f);
            if (Has(f, "ghost_rider") && MatchState.InRound && f.HasBody)
            {
                // The ghost keeps shooting for 4 s by default, starting 0.3 s after death;
                // TickFighter runs it even while the fighter is dead.
                s.GhostUntil = Time.time + V("ghost_rider", 4f);
                s.GhostPos = f.Center; s.GhostNext = Time.time + 0.3f;
            }
            // A rider who dies is dismounted, which ends the mount's ally status on the authority.
            if (s.RideId >= 0) OnMount(f, s.RideId, false);
            s.ResetLife();
            UpdateStatsSafe(f, s);
        }

        static void UpdateStatsSafe(Fighter f, RelicState s)
        {
            // Needs a body, and any exception is swallowed so a death never fails over stats.
            if (!f.HasBody) return;
            try { UpdateStats(f, s); } catch { }
        }

        // ---------------- allies ----------------

        public static bool IsAlly(AIActor a)
        {
            // Checks the local ally list, which is filled on the authority, then the mirrored ids,
            // which is how other peers learn about allies.
            if (a == null) return false;
            foreach (Ally al in _allies) if (al.A == a) return true;
            int id;
            if (Waves.Ids.TryGetValue(a, out id) && _allyShown.Contains(id)) return true;
            return false;
        }

        static void MakeAlly(AIActor a, Fighter owner, float secs, bool raised)
        {
            // Converting a monster that is already an ally only extends its time, never shortens
            // it.
            foreach (Ally al in _allies)
                if (al.A == a) { al.Until = Mathf.Max(al.Until, Time.time + secs); return; }
            // Flips the monster to attack enemies and ignore players, and drops any siren
            // redirection.
            a.CanTargetEnemies = true;
            a.CanTargetPlayers = false;
            a.OverrideTarget = null;
            int id;
            int idn = Waves.Ids.TryGetValue(a, out id) ? id : -1;
            _allies.Add(new Ally { A = a, Owner = owner, Until = Time.time + secs, Raised = raised, Id = idn });
            AllyLook(a, true, raised);
            // Only allies with a Waves id are broadcast: A = 2 for raised, 1 for charmed, with the
            // duration in F.
            if (idn >= 0) { _allyShown.Add(idn); Send(Ev.Ally, owner, (byte)(raised ? 2 : 1), idn, default(Vector2), default(Vector2), secs); }
        }

        static void EndAlly(Ally al, bool quiet = false)
        {
            // Does nothing once the actor is destroyed, so ending an ally twice is harmless.
            if (!al.A) return;
            AllyLook(al.A, false, al.Raised);
            if (al.Id >= 0)
            {
                _allyShown.Remove(al.Id);
                // A quiet end, used by Clear, sends nothing because every peer clears its own
                // state.
                if (!quiet) Send(Ev.Ally, al.Owner, 0, al.Id); // everyone else drops the mirror
            }
            if (al.Raised)
            {
                Particles.Burst(al.A.CenterPosition, new Color(0.5f, 1f, 0.6f), 12, 3f, 0.5f, 0.12f, Particles.Shape.Puff);
                // Raised allies are erased, while charmed ones go back to hunting players.
                try { al.A.EraseFromExistence(true); } catch { }
            }
            else
            {
                al.A.CanTargetEnemies = false;
                al.A.CanTargetPlayers = true;
            }
        }

        /// <summary>
        /// Any error while setting the tint is swallowed; the tint is purely visual.
        /// </summary>
        static void AllyLook(AIActor a, bool on, bool raised)
        {
            // Colour tint only.
            try
            {
                if (on) a.RegisterOverrideColor(raised ? new Color(0.35f, 1f, 0.5f, 0.55f) : new Color(1f, 0.5f, 0.85f, 0.45f), "gr_ally");
                else a.DeregisterOverrideColor("gr_ally");
            }
            catch { }
        }

        static void TickAllies()
        {
            // Walks backwards so RemoveAt keeps the remaining indices valid.
            for (int i = _allies.Count - 1; i >= 0; i--)
            {
                Ally al = _allies[i];
                bool gone = !al.A || !al.A.healthHaver || !al.A.healthHaver.IsAlive;
                if (gone || Time.time >= al.Until)
                {
                    // A living ally past its time is ended normally. A dead one only drops its
                    // mirrored id locally, with no Ev.Ally message.
                    if (!gone) EndAlly(al); else if (al.Id >= 0) _allyShown.Remove(al.Id);
                    _allies.RemoveAt(i);
                }
            }
        }

        // ---------------- siren ----------------

        static float _nextSiren;
        static void TickSiren()
        {
            // Runs at most every 0.5 s, and only on the authority.
            if (!NetSession.IsAuthority || Time.time < _nextSiren) return;
            _nextSiren = Time.time + 0.5f;
            // release dead or out-of-range sirens
            List<AIActor> gone = null;
            foreach (KeyValuePair<AIActor, Fighter> kv in _sirened)
            {
                AIActor a = kv.Key; Fighter f = kv.Value;
                // A claim is kept only while the monster exists and the owner can fight and still
                // holds the relic. It also needs a non-boss stage and the monster within 7 units
                // of the owner (49 squared).
                bool ok = a && f.CanFight && f.HasRelic("siren_song") && !MatchState.IsBossStage
                    && (a.CenterPosition - f.Center).sqrMagnitude < 49f;
                // Released monsters lose their override, and the list is built lazily so the
                // dictionary is not changed while being enumerated.
                if (!ok) { if (a) a.OverrideTarget = null; (gone ?? (gone = new List<AIActor>())).Add(a); }
            }
            if (gone != null) foreach (AIActor a in gone) _sirened.Remove(a);
            // After the release pass, no new monsters are claimed in boss stages or outside Live.
            if (MatchState.IsBossStage || !Live) return;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.CanFight || !f.HasRelic("siren_song")) continue;
                float r = V("siren_song", 5f);
                foreach (AIActor e in StaticReferenceManager.AllEnemies)
                {
                    // Each monster can be claimed by only one siren at a time. Bosses are skipped.
                    if (!EnemyOk(e) || e.healthHaver.IsBoss || _sirened.ContainsKey(e)) continue;
                    if ((e.CenterPosition - f.Center).sqrMagnitude > r * r) continue;
                    // Aim it at the nearest other fighter.
                    Fighter v = PvpHits.NearestFighter(e.CenterPosition, 16f, f);
                    if (v == null || !v.HasBody || !v.Pc.specRigidbody) continue;
                    e.OverrideTarget = v.Pc.specRigidbody;
                    _sirened[e] = f;
                    Particles.One(e.CenterPosition + new Vector2(0, 0.8f), new Vector2(0, 1f), new Color(0.45f, 0.9f, 1f), 0.8f, 0.14f, Particles.Shape.Note);
                }
            }
        }

        static GameObject _lurePrefab;
        static bool _lureLooked;
        /// <summary>
        /// Finds the decoy prefab once by scanning pickups for a spawn item whose object carries a
        /// Decoy component. The result is cached, including a miss, so later calls return null at
        /// once.
        /// </summary>
        static GameObject Lure(Vector2 at)
        {
            try
            {
                if (!_lureLooked)
                {
                    _lureLooked = true;
                    foreach (PickupObject po in PickupObjectDatabase.Instance.Objects)
                    {
                        SpawnObjectPlayerItem s = po as SpawnObjectPlayerItem;
                        if (s != null && s.objectToSpawn != null && s.objectToSpawn.GetComponent<global::Decoy>() != null)
                        {
                            _lurePrefab = s.objectToSpawn; break;
                        }
                    }
                }
                if (_lurePrefab == null) return null;
                GameObject g = UnityEngine.Object.Instantiate(_lurePrefab, at, Quaternion.identity);
                // Invisible, and nothing collides with it.
                foreach (Renderer r in g.GetComponentsInChildren<Renderer>()) r.enabled = false;
                SpeculativeRigidbody b = g.GetComponent<SpeculativeRigidbody>();
                if (b != null) { b.CollideWithOthers = false; b.CollideWithTileMap = false; }
                return g;
            }
            catch (Exception e) { Plugin.Log.LogWarning("[relics] decoy: " + e.Message); return null; }
        }

        // ---------------- rodeo ----------------

        static void OnMount(Fighter f, int id, bool on)
        {
            // Clears or sets the ride fields on this machine, then changes ally status only on the
            // authority.
            RelicState s = S(f);
            if (!on) { s.RideId = -1; s.RideUntil = 0; }
            else
            {
                s.RideId = id; s.RideUntil = Time.time + V("rodeo_spurs", 4f);
                Hud.WorldText(f.Center + new Vector2(0, 1.5f), "YEEHAW!", new Color(1f, 0.75f, 0.3f), 1f, 24);
            }
            AIActor a;
            if (NetSession.IsAuthority && Waves.Live.TryGetValue(id, out a) && a)
            {
                // The mount becomes a charmed ally for the same 4 s as the ride.
                if (on) MakeAlly(a, f, V("rodeo_spurs", 4f), false);
                else
                    foreach (Ally al in _allies) if (al.A == a) al.Until = 0;
            }
        }

        // ---------------- state sync ----------------

        static void SendState(Fighter f, bool force)
        {
            // Flags: bit 0 for stone, bit 1 for berserk. For example, stone while berserk sends 3.
            RelicState s = S(f);
            byte flags = (byte)((s.Stone ? 1 : 0) | (Time.time < s.BerserkUntil ? 2 : 0));
            // Without force, a message goes out only when the flags changed or at least 1 s has
            // passed since the last one.
            if (!force && flags == s.SentFlags && Time.time < s.NextStateSend) return;
            s.SentFlags = flags; s.NextStateSend = Time.time + 1f;
            // F carries the remaining berserk seconds, not an absolute time, since clocks differ
            // between machines.
            Send(Ev.State, f, flags, s.RageStacks, default(Vector2), default(Vector2), Mathf.Max(0f, s.BerserkUntil - Time.time));
        }

        public static void OnMsg(MsgRelic m)
        {
            Fighter f = MatchState.BySlot(m.Slot);
            switch ((Ev)m.Kind)
            {
                case Ev.State:
                    // A fighter's own state is never overwritten by its echo.
                    if (f != null && !f.IsMine)
                    {
                        RelicState s = S(f);
                        bool was = Time.time < s.BerserkUntil;
                        s.Stone = (m.A & 1) != 0;
                        // The berserk end time is rebuilt on local time from the remaining
                        // seconds.
                        s.BerserkUntil = (m.A & 2) != 0 ? Time.time + m.F : 0f;
                        s.RageStacks = m.B;
                        // The berserk effect plays only on the rising edge, not on each repeat
                        // message.
                        if (!was && (m.A & 2) != 0) BerserkFx(f);
                    }
                    break;
                case Ev.Bolt: BoltFx(m.P1, m.P2); break;
                case Ev.Swap:
                    SwapFx(m.P1, m.P2);
                    // The shadow is spent for everyone, so no peer keeps drawing it.
                    if (f != null) S(f).ShadowUntil = 0f; // the shadow is spent for everyone
                    break;
                case Ev.Dive:
                    if (f != null) { RelicState s = S(f); s.HawkDive = m.P1; s.HawkDiveAt = Time.time; }
                    break;
                case Ev.Wail: if (f != null) Wail(f, m.P1); break;
                case Ev.Crack: if (f != null) CrackFx(f, m.P1, m.P2); break;
                // B carries a value scaled by 1000, so 2500 arrives as 2.5.
                case Ev.Zone: if (f != null) Zones.Add(f, (Zones.Kind)m.A, m.P1, m.F, m.B / 1000f, true, false); break;
                case Ev.Ally:
                    AIActor a;
                    // The authority owns the ally list, so only other peers mirror it. Unknown or
                    // destroyed ids are ignored.
                    if (!NetSession.IsAuthority && Waves.Live.TryGetValue(m.B, out a) && a)
                    {
                        if (m.A == 0) { _allyShown.Remove(m.B); AllyLook(a, false, false); }
                        else { _allyShown.Add(m.B); AllyLook(a, true, m.A == 2); }
                    }
                    break;
                case Ev.Mount:
                    if (f != null) OnMount(f, m.B, m.A == 1);
                    break;
                // Unhandled kinds belong to Cards2 and are passed on with the resolved fighter,
                // which may be null.
                default:
                    Cards2.OnMsg(m, f);
                    break;
            }
        }

        // For Cards2 to send its own relic messages through the same channel.
        public static void SendFromCards(Ev kind, Fighter f, byte a, int b, Vector2 p1, Vector2 p2, float fl)
        {
            // Lets Cards2 send through the same channel and Ev numbering without duplicating the
            // message layout.
            Send(kind, f, a, b, p1, p2, fl);
        }

        // ---------------- fx ----------------

        static void BerserkFx(Fighter f)
        {
            // Skipped for fighters without a body, so a remote state message for a dead fighter
            // shows nothing.
            if (!f.HasBody) return;
            Particles.Burst(f.Center, new Color(1f, 0.15f, 0.1f), 24, 6f, 0.5f, 0.14f, Particles.Shape.Star);
            Hud.WorldText(f.Center + new Vector2(0, 1.5f), "BERSERK!", new Color(1f, 0.25f, 0.15f), 1f, 26);
            Sfx.HeavyHurt(f.Pc.gameObject);
        }

        static void Wail(Fighter f, Vector2 at)
        {
            Particles.Burst(at, new Color(0.85f, 0.95f, 1f), 40, 10f, 0.5f, 0.12f, Particles.Shape.Puff);
            Hud.WorldText(at + new Vector2(0, 1.5f), "WAIL!", new Color(0.85f, 0.95f, 1f), 1f, 26);
            // Takes the position separately, so a remote replay can place the wail where it
            // happened.
            Sfx.GhostPhase(f.HasBody ? f.Pc.gameObject : null);
        }

        static void BoltFx(Vector2 a, Vector2 b)
        {
            // Two bolts in different colours are drawn over the same path.
            Particles.Lightning(a, b, new Color(1f, 0.95f, 0.5f));
            Particles.Lightning(a, b, new Color(0.8f, 0.9f, 1f));
            Particles.Burst(b, new Color(1f, 0.95f, 0.5f), 14, 5f, 0.3f, 0.1f, Particles.Shape.Spark);
            Sfx.ChainZap(null);
        }

        static void SwapFx(Vector2 a, Vector2 b)
        {
            Particles.Burst(a, new Color(0.3f, 0.3f, 0.4f), 16, 3f, 0.6f, 0.2f, Particles.Shape.Puff);
            Particles.Burst(b, new Color(0.3f, 0.3f, 0.4f), 16, 3f, 0.6f, 0.2f, Particles.Shape.Puff);
            Sfx.Blink(null);
        }

        static void CrackFx(Fighter f, Vector2 from, Vector2 dir)
        {
            // The crack runs up to 8 units by default along ClearLine, in segments no longer than
            // 0.6. For example, a 3-unit path gives ceil(3 / 0.6) = 5 segments and 6 points,
            // erupting 0.05 s apart.
            float max = V2("earthshaker", 8f);
            Vector2 end = ClearLine(from, dir, max);
            float total = Vector2.Distance(from, end);
            HashSet<int> once = new HashSet<int>();
            int segments = Mathf.Max(1, Mathf.CeilToInt(total / 0.6f));
            Sfx.KillBlast(f.HasBody ? f.Pc.gameObject : null);
            for (int i = 0; i <= segments; i++)
            {
                // Each point is computed before queuing, so every delayed action holds its own
                // position.
                Vector2 p = Vector2.Lerp(from, end, (float)i / segments);
                Do(0.05f * i, () =>
                {
                    Particles.Burst(p, new Color(0.6f, 0.45f, 0.3f), 6, 4f, 0.4f, 0.14f, Particles.Shape.Block, Vector2.up, 70f, 6f);
                    Particles.Burst(p, new Color(1f, 0.7f, 0.3f), 3, 2f, 0.25f, 0.08f, Particles.Shape.Spark);
                    // All segments share one once set, so each target takes the crack damage only
                    // once.
                    Hurt(f, p, 1f, V("earthshaker", 35f), 8f, 0, 0, 0, 0, null, once);
                });
            }
        }

        // ---------------- per-frame ----------------

        public static void Tick(float dt)
        {
            float now = Time.time;
            // Runs due actions in reverse. Each is removed before it runs, so an exception logs
            // and drops just that action. Actions queued while running are appended past the
            // current index and wait for a later frame.
            for (int i = _later.Count - 1; i >= 0; i--)
                if (now >= _later[i].At) { Later l = _later[i]; _later.RemoveAt(i); try { l.Do(); } catch (Exception e) { Plugin.Log.LogWarning("[relics2] " + e.Message); } }

            // Delayed actions run even outside a match; everything below needs one.
            if (!MatchState.Active) return;
            if (NetSession.IsAuthority) { TickAllies(); TickSiren(); }
            // The slow tick fires at most every 0.2 s and drives stat updates and state sends.
            bool slowTick = now >= _nextSlow;
            if (slowTick) _nextSlow = now + 0.2f;

            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.HasBody) continue;
                RelicState s = S(f);
                // Each fighter is ticked in its own try, so one failure does not stop the others.
                try { TickFighter(f, s, now, dt, slowTick); }
                catch (Exception e) { Plugin.Log.LogWarning("[relics2] " + f.Name + ": " + e.Message); }
            }

            try { TickWorld(now); } catch (Exception e) { Oops(e); }
            try { Zones.Tick(dt); } catch (Exception e) { Oops(e); }
            try { Cards2.Tick(dt); } catch (Exception e) { Oops(e); }
        }

        static int _oops;
        /// <summary>
        /// Logs only the first 20 exceptions for the whole process, since the counter is never
        /// reset.
        /// </summary>
        public static void Oops(Exception ex) { if (_oops++ < 20) Plugin.Log.LogWarning("[relics2] " + ex); }

        static void TickFighter(Fighter f, RelicState s, float now, float dt, bool slowTick)
        {
            // Most effects below need the fighter alive and the round Live. The ghost shots, mount
            // upkeep and slow-tick stats run regardless.
            bool alive = f.CanFight && !f.Dead;

            // Roll end is detected here by polling, not by an event.
            if (s.Rolling && !f.Pc.IsDodgeRolling) OnRollEnd(f, s);

            if (alive && Live)
            {
                Vector2 c = f.Center;
                // Counts as moving after more than 0.02 units since the last tick (0.0004
                // squared). Stone skin reads StillSince.
                bool moving = (c - s.LastPos).sqrMagnitude > 0.0004f;
                s.LastPos = c;
                if (moving || f.Pc.IsDodgeRolling) s.StillSince = now;
                // Rolling lays fire, ice or web every 0.12 s. Walking with the plague mask lays
                // toxin every 0.35 s instead.
                if (now >= s.NextTrail)
                {
                    if (f.Pc.IsDodgeRolling)
                    {
                        s.NextTrail = now + 0.12f;
                        if (Has(f, "pyromancer")) Zones.Add(f, Zones.Kind.Fire, c, 0.8f, V2("pyromancer", 3f), false, false);
                        if (Has(f, "frost_queen")) Zones.Add(f, Zones.Kind.Ice, c, 0.8f, V2("frost_queen", 3f), false, false);
                        if (Has(f, "spider_brooch")) Zones.Add(f, Zones.Kind.Web, c, 1f, V2("spider_brooch", 4f), false, false);
                    }
                    else if (moving && Has(f, "plague_mask"))
                    {
                        s.NextTrail = now + 0.35f;
                        Zones.Add(f, Zones.Kind.Toxic, c, 0.9f, V2("plague_mask", 2.5f), false, false);
                    }
                }

                if (f.IsMine) OwnTick(f, s, now, dt, c);

                // Hellfire pact: at low HP you turn into a demon and burn those near you.
                bool demon = Has(f, "hellfire_pact") && f.MaxHp > 0f && (f.Hp / f.MaxHp < V2("hellfire_pact", 0.3f) || (s.Demon && f.Hp / f.MaxHp < 0.5f));
                if (demon != s.Demon)
                {
                    s.Demon = demon;
                    // Cosmetics are refreshed only when the form changes.
                    Cosmetics.Refresh(f);
                    if (demon) { Particles.Burst(c, new Color(1f, 0.25f, 0.05f), 30, 7f, 0.6f, 0.14f, Particles.Shape.Ember, Vector2.up, 360f, -3f); Hud.WorldText(c + new Vector2(0, 1.6f), "HELLFIRE!", new Color(1f, 0.35f, 0.1f), 1.2f, 26); Sfx.PhoenixRise(f.Pc.gameObject); }
                }
                if (demon && f.IsMine && now >= s.NextDrain)
                {
                    s.NextDrain = now + 0.5f;
                    // Every 0.5 s the owner applies burn 8 within 1.8 units, with no direct
                    // damage.
                    Hurt(f, c, 1.8f, 0f, 0f, 8f);
                }

                // While whirling, nearby targets take 5 damage every 0.3 s.
                if (now < s.WhirlUntil && now >= s.NextWhirlHit)
                {
                    s.NextWhirlHit = now + 0.3f;
                    Hurt(f, c, V2("windwalker", 2f), 5f, 10f);
                }

                // steed: brush an enemy to run it down
                if (now < s.SteedUntil && f.IsMine)
                    foreach (AIActor e in StaticReferenceManager.AllEnemies)
                    {
                        if (!EnemyOk(e)) continue;
                        // A monster within about 0.95 units is trampled for 24, gated per enemy by
                        // Cards2.Ready with the slot, the key 40 and 0.5.
                        if ((e.CenterPosition - c).sqrMagnitude < 0.9f && Cards2.Ready(f.Slot, 40, e.GetInstanceID(), 0.5f))
                        {
                            PvpHits.DamageEnemy(e, f, 24f, false);
                            Particles.Burst(e.CenterPosition, new Color(0.7f, 0.9f, 1f), 6, 4f, 0.25f, 0.1f, Particles.Shape.Puff);
                        }
                    }

                if (f.IsMine && f.Pc.IsDodgeRolling && Has(f, "vampire_cloak"))
                {
                    // BatHit is cleared at each roll start, so each target is bitten once per
                    // roll. The owner heals 10 per bite by default, capped at MaxHp.
                    int n = Hurt(f, c, 1f, V("vampire_cloak", 10f), 0f, 0, 0, 0, 0, null, s.BatHit);
                    if (n > 0)
                    {
                        f.Hp = Mathf.Min(f.MaxHp, f.Hp + V("vampire_cloak", 10f) * n * Status.HealMult(f));
                        Particles.Burst(c, new Color(0.7f, 0.05f, 0.15f), 6, 3f, 0.3f, 0.08f, Particles.Shape.Dot);
                    }
                }

                if (Has(f, "walking_arsenal") && f.Pc.CurrentGun != null)
                {
                    int id = f.Pc.CurrentGun.PickupObjectId;
                    // Switching guns fires a volley of 3 echoes, with a 1 s cooldown by default. A
                    // stored LastGun of -2 skips the volley.
                    if (s.LastGun != -2 && id != s.LastGun && now >= s.NextVolley)
                    {
                        s.NextVolley = now + V2("walking_arsenal", 1f);
                        Projectile proto = BulletFx.ShotPrefab(f.Pc.CurrentGun);
                        // Each echo uses the current gun's base shot damage, or 5 when no prefab
                        // is found.
                        float d = proto != null ? proto.baseData.damage : 5f;
                        for (int i = 0; i < Mathf.RoundToInt(V("walking_arsenal", 3f)); i++)
                            Do(0.08f * i, () =>
                            {
                                if (f.HasBody && f.CanFight && f.Pc.CurrentGun != null)
                                    BulletFx.Echo(f, null, f.Center, f.Pc.CurrentGun.CurrentAngle + UnityEngine.Random.Range(-5f, 5f), d);
                            });
                    }
                    // The gun id is recorded every tick, so only a real change fires a volley.
                    s.LastGun = id;
                }

                if (now < s.TurretUntil && now >= s.TurretNext)
                {
                    // The turret fires every 0.45 s at the nearest rival or monster within 8
                    // units, and skips when there is none.
                    s.TurretNext = now + 0.45f;
                    Vector2 from = s.TurretPos + new Vector2(0, 0.35f);
                    Vector2? to = TargetNear(f, from, 8f);
                    if (to != null)
                    {
                        Projectile p = BulletFx.Echo(f, null, from, (to.Value - from).ToAngle(), 2.5f, 22f, 10f, 3f, 0.8f);
                        if (p != null) BulletFx.Tint(p, new Color(1f, 0.85f, 0.3f), 8);
                    }
                }

                if (Has(f, "falcon_glove") && now >= s.HawkNext)
                {
                    // The cooldown advances on every machine, so the hawk animation stays in step
                    // even where no dive is chosen.
                    s.HawkNext = now + V2("falcon_glove", 4f);
                    if (f.IsMine)
                    {
                        // Dive at the rival you last hit, else at the nearest monster.
                        Vector2? at = null;
                        // The last rival hit is preferred if it can fight and was hit within 12 s,
                        // outside boss stages and within 14 units (196 squared). Otherwise the
                        // nearest monster within 9 units is chosen.
                        Fighter rival = (s.LastRival != null && s.LastRival.CanFight && now - s.LastRivalAt < 12f
                            && !MatchState.IsBossStage && (PvpHits.BodyCenter(s.LastRival) - c).sqrMagnitude < 196f)
                            ? s.LastRival : null;
                        if (rival != null) at = PvpHits.BodyCenter(rival);
                        else
                        {
                            AIActor m = NearestMonster(c, 9f);
                            if (m != null) at = m.CenterPosition;
                        }
                        if (at != null)
                        {
                            s.HawkDive = at.Value; s.HawkDiveAt = now;
                            // The dive target is sent so peers animate it; the damage lands
                            // locally 0.35 s later.
                            Send(Ev.Dive, f, 0, 0, at.Value);
                            Vector2 hit = at.Value;
                            Do(0.35f, () => Hurt(f, hit, 0.9f, V("falcon_glove", 20f), 6f));
                        }
                    }
                }

                if (Has(f, "beast_whistle")) TickWolf(f, s, now, dt, c);

                if (Has(f, "outlaw_badge") && NetSession.IsAuthority && !MatchState.IsBossStage)
                {
                    // The bounty flag is set every tick while the relic is held, on the authority.
                    if (!f.HasBounty) f.HasBounty = true;
                    s.OutlawTimer += dt;
                    // Pays 6 coins every 20 s of holding the relic by default; the timer resets
                    // each round.
                    if (s.OutlawTimer >= V2("outlaw_badge", 20f))
                    {
                        s.OutlawTimer = 0f;
                        Wallet.Earn(f, Mathf.RoundToInt(V("outlaw_badge", 6f)), Wallet.Reason.Bounty);
                    }
                }
            }

            // Keeps shooting from the death spot every 0.25 s at half the gun's base damage, or
            // half of 6 without a prefab.
            if (now < s.GhostUntil && now >= s.GhostNext && f.Pc.CurrentGun != null)
            {
                s.GhostNext = now + 0.25f;
                Vector2? to = TargetNear(f, s.GhostPos, 9f);
                if (to != null)
                {
                    Projectile proto = BulletFx.ShotPrefab(f.Pc.CurrentGun);
                    float d = (proto != null ? proto.baseData.damage : 6f) * V2("ghost_rider", 0.5f);
                    Projectile p = BulletFx.Echo(f, null, s.GhostPos, (to.Value - s.GhostPos).ToAngle(), d);
                    if (p != null) BulletFx.Tint(p, new Color(0.6f, 0.95f, 1f), 9);
                }
            }

            // mount: ride along on it while it lives
            if (s.RideId >= 0)
            {
                AIActor m;
                // A rider is dismounted when dead, when the time is up, or when the mount is gone
                // or dead. Only the owner sends the message, but every machine clears its own
                // state.
                if (!alive || now >= s.RideUntil || !Waves.Live.TryGetValue(s.RideId, out m) || !m || !m.healthHaver || !m.healthHaver.IsAlive)
                {
                    if (f.IsMine) Send(Ev.Mount, f, 0, s.RideId);
                    OnMount(f, s.RideId, false);
                }
                else if (f.IsMine)
                {
                    // The owner is warped onto the mount each tick, slightly above its centre.
                    Respawn.Warp(f, m.CenterPosition + new Vector2(0f, 0.35f));
                }
            }

            if (slowTick)
            {
                UpdateStats(f, s);
                // State is also sent on the slow tick; SendState throttles it to changes or once
                // per second.
                if (f.IsMine) SendState(f, false);
            }
        }

        // Own-machine passive effects that don't need enemies.
        static void OwnTick(Fighter f, RelicState s, float now, float dt, Vector2 c)
        {
            // Stone skin turns on after standing still for 1 s by default, and off as soon as the
            // fighter moves.
            bool still = Has(f, "stoneskin_idol") && now - s.StillSince >= V2("stoneskin_idol", 1f);
            if (still != s.Stone)
            {
                s.Stone = still;
                if (still) Particles.Burst(c, new Color(0.65f, 0.65f, 0.6f), 14, 3f, 0.4f, 0.12f, Particles.Shape.Block);
                // Each stone toggle is forced out at once, since peers read Stone for the damage
                // cut.
                SendState(f, true);
            }

            // Heals 4 HP per second within 3 units of the totem by default, scaled by HealMult.
            if (now < s.TotemUntil && (c - s.TotemPos).sqrMagnitude < 9f && f.Hp < f.MaxHp)
                f.Hp = Mathf.Min(f.MaxHp, f.Hp + V("shaman_totem", 4f) * dt * Status.HealMult(f));

            // Only the owner's potions are checked. Pickup happens within about 0.84 units (0.7
            // squared), healing 10 and adding a 0.48 speed buff for 2 s.
            for (int i = _potions.Count - 1; i >= 0; i--)
            {
                Potion p = _potions[i];
                if (p.Owner != f) continue;
                if ((p.Pos - c).sqrMagnitude < 0.7f)
                {
                    _potions.RemoveAt(i);
                    f.Hp = Mathf.Min(f.MaxHp, f.Hp + V("alchemist_satchel", 10f) * Status.HealMult(f));
                    Buffs.Add(f, BuffKind.Speed, V2("alchemist_satchel", 0.3f) * 1.6f, 2f);
                    Particles.Burst(c, new Color(0.4f, 1f, 0.55f), 14, 3f, 0.5f, 0.1f, Particles.Shape.Dot, Vector2.up, 120f);
                    Sfx.CoinPickup(f.Pc.gameObject);
                }
            }
        }

        static Vector2? TargetNear(Fighter f, Vector2 from, float r)
        {
            // Rivals are never returned in boss stages, because Nearest yields null there.
            Fighter best = Nearest(from, r, f);
            AIActor m = NearestMonster(from, r);
            // When both are found, the closer one wins, compared by squared distance.
            if (best != null && m != null)
                return (((PvpHits.BodyCenter(best)) - from).sqrMagnitude < (m.CenterPosition - from).sqrMagnitude)
                    ? PvpHits.BodyCenter(best) : m.CenterPosition;
            if (best != null) return PvpHits.BodyCenter(best);
            if (m != null) return m.CenterPosition;
            return null;
        }

        static void TickWolf(Fighter f, RelicState s, float now, float dt, Vector2 c)
        {
            // The wolf first appears just behind and below the fighter.
            if (!s.WolfPlaced) { s.WolfPlaced = true; s.WolfPos = c + new Vector2(-0.8f, -0.3f); }
            Vector2? t = TargetNear(f, c, 5f);
            // It chases a target within 5 units; otherwise it heels to a spot behind the facing
            // side.
            Vector2 want = (t ?? c + new Vector2(f.FacingLeft ? 0.9f : -0.9f, -0.35f)) - s.WolfPos;
            // Chasing runs at 9 units/s. Heeling speed is 4 times the remaining distance, capped
            // at 12, so a wolf 2 units away moves at 8.
            float spd = t != null ? 9f : Mathf.Clamp(want.magnitude * 4f, 0f, 12f);
            if (want.magnitude > 0.05f) s.WolfPos += want.normalized * Mathf.Min(want.magnitude, spd * dt);
            // A wolf more than 10 units away (100 squared) snaps back to the fighter.
            if ((s.WolfPos - c).sqrMagnitude > 100f) s.WolfPos = c;
            // Bites every 0.5 s when within about 1.05 units of the target, for half the whistle
            // value, 6 by default.
            if (t != null && (t.Value - s.WolfPos).sqrMagnitude < 1.1f && now >= s.WolfNextBite)
            {
                s.WolfNextBite = now + 0.5f;
                Particles.Burst(t.Value, new Color(1f, 1f, 1f), 4, 3f, 0.2f, 0.08f, Particles.Shape.Spark);
                Hurt(f, t.Value, 0.6f, V("beast_whistle", 12f) * 0.5f, 3f);
            }
        }

        // ---------------- world objects ----------------

        static void TickWorld(float now)
        {
            // decoys
            for (int i = _decoys.Count - 1; i >= 0; i--)
            {
                Decoy d = _decoys[i];
                // An expired decoy bursts, dealing 20 by default within 1.5 units on the owner's
                // machine, and its lure is destroyed.
                if (now >= d.Until || d.Owner == null)
                {
                    _decoys.RemoveAt(i);
                    if (d.Lure != null) UnityEngine.Object.Destroy(d.Lure);
                    Particles.Burst(d.Pos, new Color(0.9f, 0.8f, 1f), 18, 5f, 0.4f, 0.12f, Particles.Shape.Ring);
                    if (d.Owner != null) Hurt(d.Owner, d.Pos, 1.5f, V("illusion_mirror", 20f), 8f);
                }
                else
                {
                    // Live decoys are drawn as a faint, bobbing copy of the owner's body.
                    Sprite body = Faces.BodySprite(d.Owner.Color);
                    if (body != null)
                        Particles.Frame(d.Pos + new Vector2(0, 0.15f * Mathf.Sin(now * 8f)), new Color(0.85f, 0.75f, 1f, 0.55f),
                            body.rect.width / 20f, Particles.Shape.Custom, body, 0, -0.05f, d.Owner.FacingLeft);
                }
            }

            // bombs
            for (int i = _bombs.Count - 1; i >= 0; i--)
            {
                Bomb b = _bombs[i];
                // The bomb explodes at its set time. Until then its sprite is drawn with random
                // sparks from the fuse.
                if (now >= b.At)
                {
                    _bombs.RemoveAt(i);
                    Particles.Burst(b.Pos, new Color(1f, 0.55f, 0.15f), 30, 8f, 0.45f, 0.16f, Particles.Shape.Star);
                    Particles.Burst(b.Pos, new Color(0.4f, 0.4f, 0.4f), 12, 3f, 0.7f, 0.25f, Particles.Shape.Puff);
                    Sfx.KillBlast(b.Owner.HasBody ? b.Owner.Pc.gameObject : null);
                    Hurt(b.Owner, b.Pos, b.R, b.Dmg, 12f);
                }
                else
                {
                    Particles.Frame(b.Pos, Color.white, b.Spr.rect.width / 20f, Particles.Shape.Custom, b.Spr, 0, -1.6f);
                    if (UnityEngine.Random.value < 0.5f)
                        Particles.One(b.Pos + new Vector2(0.06f, 0.15f), new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), 1f),
                            new Color(1f, 0.9f, 0.4f), 0.2f, 0.05f, Particles.Shape.Spark);
                }
            }

            // potions
            for (int i = _potions.Count - 1; i >= 0; i--)
            {
                Potion p = _potions[i];
                // Potions vanish after 10 s or when the owner is gone.
                if (now >= p.Until || p.Owner == null) { _potions.RemoveAt(i); continue; }
                // The owner's machine drives pickup. Others just drop the potion when the owner
                // stands on it, so it disappears everywhere.
                if (!p.Owner.IsMine && p.Owner.HasBody && (p.Owner.Center - p.Pos).sqrMagnitude < 0.7f) { _potions.RemoveAt(i); continue; } // the owner's machine drives pickups
                Particles.Frame(p.Pos + new Vector2(0, 0.08f * Mathf.Sin(now * 5f)), Color.white,
                    Art3.Potion.rect.width / 20f, Particles.Shape.Custom, Art3.Potion);
            }

            // ally hover particles
            foreach (int id in _allyShown)
            {
                // Hover particles use mirrored ids, so every peer shows them.
                AIActor a;
                if (Waves.Live.TryGetValue(id, out a) && a && UnityEngine.Random.value < 0.15f)
                    Particles.One(a.CenterPosition + new Vector2(0, 0.7f), new Vector2(0, 0.8f),
                        new Color(1f, 0.6f, 0.85f), 0.6f, 0.1f, Particles.Shape.Dot);
            }

            // relic sprites on everyone
            foreach (Fighter f in MatchState.Fighters)
            {
                // Draws each fighter's relic visuals. The low-HP skulls and chest markers further
                // down are drawn only for the local human player.
                if (!f.HasBody) continue;
                RelicState s = S(f);
                RelicLooks.Draw(f);
                if (now < s.TotemUntil)
                {
                    Particles.Frame(s.TotemPos + new Vector2(0, 0.25f), Color.white, Art3.Totem.rect.width / 20f, Particles.Shape.Custom, Art3.Totem, 0, -1.6f);
                    if (UnityEngine.Random.value < 0.25f)
                    {
                        Vector2 r = UnityEngine.Random.insideUnitCircle * 3f;
                        Particles.One(s.TotemPos + r, new Vector2(0, 0.5f), new Color(0.4f, 1f, 0.6f, 0.6f), 0.7f, 0.07f, Particles.Shape.Dot);
                    }
                }
                if (now < s.TurretUntil) Particles.Frame(s.TurretPos, Color.white, Art3.Turret.rect.width / 20f, Particles.Shape.Custom, Art3.Turret, 0, -1.6f);
                if (now < s.ShadowUntil)
                {
                    Sprite body = Faces.BodySprite(f.Color);
                    if (body != null)
                        Particles.Frame(s.ShadowPos, new Color(0.08f, 0.08f, 0.14f, 0.7f), body.rect.width / 20f, Particles.Shape.Custom, body, 0, -0.05f, f.FacingLeft);
                }
                if (now < s.GhostUntil)
                {
                    Sprite body = Faces.BodySprite(f.Color);
                    if (body != null)
                        Particles.Frame(s.GhostPos + new Vector2(0, 0.12f * Mathf.Sin(now * 4f)), new Color(0.6f, 0.95f, 1f, 0.5f),
                            body.rect.width / 20f, Particles.Shape.Custom, body, 0, -0.05f, f.FacingLeft);
                }
                if (f.CanFight && !f.Dead)
                {
                    if (now < s.SteedUntil) Particles.Frame(f.Center + new Vector2(0, -0.35f), new Color(1, 1, 1, 0.65f), Art3.Horse.rect.width / 20f, Particles.Shape.Custom, Art3.Horse, 0, 0.05f, f.FacingLeft);
                    if (now < s.WhirlUntil)
                        for (int i = 0; i < 3; i++)
                        {
                            float ang = now * 720f + i * 120f;
                            Particles.Frame(f.Center + BraveMathCollege.DegreesToVector(ang, 1.2f + 0.3f * i), new Color(0.8f, 1f, 0.95f, 0.6f), 0.18f, Particles.Shape.Puff);
                        }
                    // The flip depends on which side of the fighter the wolf is on.
                    if (Has(f, "beast_whistle") && s.WolfPlaced)
                        Particles.Frame(s.WolfPos, Color.white, Art3.Wolf(0).rect.width / 20f, Particles.Shape.Custom, Art3.Wolf(((int)(now * 8f))), 0, -1.6f, (s.WolfPos - f.Center).x > 0);
                    if (Has(f, "falcon_glove"))
                    {
                        // Hover at a shoulder; plunge toward the target after a cast.
                        Vector2 at;
                        float age = now - s.HawkDiveAt;
                        if (age < 0.7f)
                        {
                            // Triangle curve: k rises from 0 to 1 over 0.35 s, then falls back. At
                            // age 0.5, k = 1 - 0.15 / 0.35 ≈ 0.57.
                            float k = age < 0.35f ? age / 0.35f : 1f - (age - 0.35f) / 0.35f;
                            at = Vector2.Lerp(f.Center + new Vector2(0, 2f), s.HawkDive, k);
                        }
                        else at = f.Center + new Vector2(Mathf.Cos(now * 2f) * 1.4f, 2f + Mathf.Sin(now * 2f) * 0.4f);
                        Particles.Frame(at, Color.white, Art3.Hawk(0).rect.width / 20f, Particles.Shape.Custom, Art3.Hawk((int)(now * 6f)), 0, -2f);
                    }
                    if (s.Souls > 0)
                        for (int i = 0; i < s.Souls; i++)
                        {
                            // Souls orbit at 120 degrees per second, evenly spaced.
                            float ang = now * 120f + 360f * i / s.Souls;
                            Particles.Frame(f.Center + BraveMathCollege.DegreesToVector(ang, 0.9f) + new Vector2(0, 0.3f), new Color(1f, 1f, 1f, 0.75f), Art3.Soul.rect.width / 20f * 0.8f, Particles.Shape.Custom, Art3.Soul, 0, -1.6f);
                        }
                    // Cursed fighters throw off purple stars at random.
                    if (now < FighterRelicExt.Cursed(f) && UnityEngine.Random.value < 0.3f)
                        Particles.One(f.Center + UnityEngine.Random.insideUnitCircle * 0.5f, new Vector2(0, 0.7f), new Color(0.6f, 0.25f, 1f), 0.5f, 0.08f, Particles.Shape.Star);
                    if (Time.time < s.BerserkUntil && UnityEngine.Random.value < 0.5f)
                        Particles.One(f.Center + UnityEngine.Random.insideUnitCircle * 0.5f, new Vector2(0, 1.2f), new Color(1f, 0.15f, 0.1f), 0.4f, 0.09f, Particles.Shape.Ember);
                    if (s.Demon && UnityEngine.Random.value < 0.6f)
                        Particles.One(f.Center + UnityEngine.Random.insideUnitCircle * 0.8f, new Vector2(0, 1.6f), UnityEngine.Random.value < 0.5f ? new Color(1f, 0.35f, 0.05f) : new Color(1f, 0.75f, 0.2f), 0.45f, 0.1f, Particles.Shape.Ember);
                    // Stone skin drops grey flakes at random.
                    if (s.Stone && UnityEngine.Random.value < 0.1f)
                        Particles.One(f.Center + UnityEngine.Random.insideUnitCircle * 0.4f, new Vector2(0, -0.4f), new Color(0.65f, 0.65f, 0.6f), 0.5f, 0.07f, Particles.Shape.Block);
                    // Siren owners give off occasional note particles.
                    if (Has(f, "siren_song") && UnityEngine.Random.value < 0.06f)
                        Particles.One(f.Center + new Vector2(UnityEngine.Random.Range(-0.5f, 0.5f), 0.7f), new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), 0.9f),
                            new Color(0.45f, 0.9f, 1f), 0.9f, 0.12f, Particles.Shape.Note);
                    // Skull over rivals with low HP.
                    if (Has(f, "predator_collar") && f.IsLocalHuman && !MatchState.IsBossStage)
                        foreach (Fighter v in MatchState.Fighters)
                            if (v != f && v.CanFight && Status.ShownHpFrac(v) < V2("predator_collar", 0.4f))
                                Particles.Frame(PvpHits.BodyCenter(v) + new Vector2(0, 1.1f), new Color(1f, 0.25f, 0.2f, 0.85f), 0.3f, Particles.Shape.Custom, Art3.Skull, 0, -6f);
                    // Map marker over open chests.
                    if (Has(f, "treasure_map") && f.IsLocalHuman)
                        foreach (Vector2 ch in Chests.OpenChestPositions())
                            Particles.Frame(ch + new Vector2(0, 1.1f + 0.1f * Mathf.Sin(now * 4f)), new Color(1f, 0.25f, 0.2f, 0.9f), 0.35f, Particles.Shape.Custom, Art3.Map, 0, -6f);
                }
            }
        }
    }
}
