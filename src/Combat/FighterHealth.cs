/*
 * Replaces the game's hit, fall and death handling for match fighters with the mod's own health
 * model. Harmony patches bracket each projectile's damage call so the router on
 * ApplyDamageDirectional knows which fighter fired. Enemy and boss hits are reshaped or reported
 * to the host, and fighter hits go to PVP handling or to Apply. Apply runs only on the peer that
 * owns the victim: it gates and reduces the damage, lowers Fighter.Hp, broadcasts the hit and
 * hands deaths to Respawn. Per-frame ticks add roll contact damage, roll-start effects and
 * regeneration, and ClearStage resets the shared per-stage state.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using GungeonRounds.Arena;
using GungeonRounds.Data;
using GungeonRounds.Fx;
using GungeonRounds.UI;
using GungeonRounds.Shop;
using GungeonRounds.Net;
using Dungeonator;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// Replaces Gungeon's damage and death model for match fighters. Hits are routed into our own
    /// HP pipeline. Dying, falling into a pit or a stray Die() call all go through our respawn
    /// flow instead of a game over.
    /// </summary>
    public static class FighterHealth
    {
        /// <summary>The projectile whose HandleDamage is running right now.</summary>
        public static Projectile CurrentProjectile;

        /// <summary>Attacker slot the router uses when no projectile is being handled.</summary>
        public static int ForcedAttacker = -1;

        /// <summary>
        /// Running totals that Apply raises for every applied hit whose attacker is a different
        /// fighter slot; ApplyRaw does not add to them.
        /// </summary>
        public static int PvpHitCount;
        public static float PvpDamage;

        /// <summary>
        /// Enemy HealthHaver to the slot that last damaged it, written by the router whenever an
        /// attacker slot is known and read through LastHitter.
        /// </summary>
        private static readonly Dictionary<HealthHaver, int> _lastHitter = new Dictionary<HealthHaver, int>();
        /// <summary>
        /// The newest blast is at the end and the list holds at most 32; RouteFighterHit walks it
        /// backwards to skip contact damage a blast already dealt.
        /// </summary>
        public static readonly List<Blast> RecentBlasts = new List<Blast>();
        /// <summary>
        /// Time of the last roll hit per attacker and victim pair, keyed as attacker slot × 16 +
        /// victim slot, so attacker 2 on victim 3 gives key 35.
        /// </summary>
        private static readonly Dictionary<long, float> _rollHits = new Dictionary<long, float>();
        /// <summary>
        /// Each owned fighter's roll state from the previous TickOwned, used to detect the frame a
        /// roll begins.
        /// </summary>
        private static readonly Dictionary<Fighter, bool> _wasRolling = new Dictionary<Fighter, bool>();

        /// <summary>
        /// Multiplier on enemy damage to fighters in RouteFighterHit, cached per stage.
        /// </summary>
        public static float BossDamageMult
        {
            get
            {
                // Outside boss stages the cache is neither read nor refreshed.
                if (!MatchState.IsBossStage) return 1f;
                // Recomputed once a stage, since ClearStage forgets it. With 4 fighters the base is 1 +
                // 0.1 × 3 = 1.3, before the toughness and tier factors.
                if (_bossDmgStage != MatchState.Stage)
                {
                    // Storing the stage first means the product below is computed once per stage
                    // unless ClearStage sets the marker back to -1.
                    _bossDmgStage = MatchState.Stage;
                    _bossDmg = (1f + 0.1f * Mathf.Max(0, MatchState.Fighters.Count - 1))
                               * Power.BossToughnessMult() * MatchState.BossTierDamageMult;
                }
                return _bossDmg;
            }
        }
        /// <summary>
        /// -1 matches no real stage, so the first read after ClearStage recomputes.
        /// </summary>
        static int _bossDmgStage = -1; static float _bossDmg = 1f;

        /// <summary>
        /// Time holds Time.time at recording; a fighter within Radius + 1.5 of Pos during the next
        /// 0.75 s takes no contact damage.
        /// </summary>
        public struct Blast
        {
            public Vector2 Pos;
            public int Slot;
            public float Dmg;
            public float Time;
            public float Radius;
        }

        /// <summary>
        /// CurrentProjectile is non-null only while HandleDamage runs, which is when the router
        /// below is reached for projectile hits.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "HandleDamage")]
        static class ProjectileDamageCtx
        {
            static void Prefix(Projectile __instance) { CurrentProjectile = __instance; }
            static void Postfix() { CurrentProjectile = null; }
        }

        // ---- the damage router ----

        [HarmonyPatch(typeof(HealthHaver), "ApplyDamageDirectional")]
        static class DamageRouter
        {
            /// <summary>
            /// Shared by Prefix and Postfix so at most five routing errors in total reach the log.
            /// </summary>
            static int _routeErrors;

            /// <summary>__state remembers the boss's health before the hit so Postfix can credit
            /// the damage actually dealt to the attacker.</summary>
            static bool Prefix(HealthHaver __instance, ref float damage, ref string damageSource, out float __state)
            {
                Hang.At = "DamageRouter";
                // -1 marks no boss snapshot, which makes Postfix do nothing.
                __state = -1f;
                if (!MatchState.Active) return true;
                // Later boss phases take no damage (erasure excepted).
                if (__instance.aiActor && damageSource != "Erasure" && BossDeaths.IsLaterPhase(__instance.aiActor)) return false;
                // Health before the hit, so Postfix can measure what the game actually removed
                // after every modifier.
                if (__instance.IsBoss) __state = __instance.GetCurrentHealth();
                // If routing throws, the game applies the damage itself rather than dropping the
                // hit.
                try { return Route(__instance, ref damage, ref damageSource); }
                catch (Exception e) { if (_routeErrors++ < 5) Plugin.Log.LogError("[damage] " + e); return true; }
            }

            /// <summary>
            /// Returns true to let the game apply the possibly changed damage, false to cancel it.
            /// </summary>
            static bool Route(HealthHaver __instance, ref float damage, ref string damageSource)
            {
                // Second-player damage sources are relabelled while no secondary player exists.
                if (damageSource == "secondaryplayer" || damageSource == "Player ID 1")
                { if (GameManager.Instance.SecondaryPlayer == null) damageSource = "gr_fighter"; }

                // When local enemy damage is allowed, no rewriting, crediting or reporting happens
                // at all.
                if (Sync.AllowLocalEnemyDamage) return true;
                var p = CurrentProjectile;
                // -1 means no fighter is responsible, such as a plain enemy shot.
                int attacker = p != null ? SlotOf(p.Owner) : ForcedAttacker;

                // A player controller's own health is never lowered by the game here; fighter hits
                // are settled by RouteFighterHit.
                var pc = __instance.gameActor as PlayerController;
                if (pc != null)
                {
                    var fighter = MatchState.ByPc(pc);
                    if (fighter == null) return true; // not one of our fighters: leave it to the game
                    RouteFighterHit(fighter, damage, p, attacker);
                    return false; // either way, their own healthHaver is never the thing that dies here
                }

                // ---- enemy or boss taking damage ----
                var att = MatchState.BySlot(attacker);
                // The beam tick runs before the ownership check, so beams from other peers still
                // reach OnEnemyTick.
                var beamTag = p != null ? p.GetComponent<BeamTag>() : null;
                if (beamTag != null && __instance.aiActor != null && att != null && PvpHits.ProcDepth == 0)
                    beamTag.OnEnemyTick(__instance.aiActor, att.IsMine);
                // Another peer's projectile: only a visual on this side, no damage.
                if (p != null && att != null && !att.IsMine)
                    return false;
                // Bosses and sub-bosses count alike for the multiplier and stun checks.
                var victim = __instance.aiActor;
                bool isBossy = __instance.IsBoss || __instance.IsSubboss;
                if (isBossy && p != null && att != null) BossScore.OnBossHit(att);
                // A fighter's projectiles deal +60% to non-boss enemies.
                if (p != null && att != null && !isBossy && PvpHits.ProcDepth == 0)
                    damage *= 1.6f;
                // With ProcDepth above zero the tag, beam and outgoing multipliers are all
                // skipped.
                var tag = p != null && PvpHits.ProcDepth == 0 ? p.GetComponent<BulletTag>() : null;
                if (tag != null && att != null && victim != null)
                {
                    // Health fraction before the hit, e.g. 30 of 120 gives 0.25; a maximum of zero
                    // reads as full health.
                    float hpPct = __instance.GetMaxHealth() > 0 ? __instance.GetCurrentHealth() / __instance.GetMaxHealth() : 1f;
                    damage *= tag.HitMult(hpPct, Status.EnemyHasStatus(victim));
                    // Only the authority stuns, for 0.6 × StunPower seconds, and never a boss; any
                    // stun error is swallowed.
                    if (tag.Stun && NetSession.IsAuthority && victim.behaviorSpeculator && !isBossy) try { victim.behaviorSpeculator.Stun(0.6f * tag.B.StunPower, true); } catch { }
                }
                else if (beamTag != null && att != null && victim != null && PvpHits.ProcDepth == 0)
                {
                    float hpPct = __instance.GetMaxHealth() > 0 ? __instance.GetCurrentHealth() / __instance.GetMaxHealth() : 1f;
                    damage *= beamTag.HitMult(hpPct, Status.EnemyHasStatus(victim), victim.CenterPosition, victim);
                }

                // outgoing power of the attacker against this enemy
                if (p != null && att != null && victim != null && PvpHits.ProcDepth == 0)
                {
                    // Allies return before the last hitter is recorded.
                    if (Relics2.IsAlly(victim)) return false;   // a fighter's ally takes no damage
                    damage *= Relics2.OutMult(att, null, victim, tag);
                }

                // Recorded before the guest branch, so guests keep their own last-hitter data too.
                if (attacker >= 0) _lastHitter[__instance] = attacker;

                // Guest side of the arena waves: the host owns these enemies, so report our own hit
                // instead of applying it locally.
                if (victim != null && !NetSession.IsAuthority && Waves.Ids.ContainsKey(victim))
                {
                    if (att != null && att.IsMine)
                    {
                        // Beam damage is batched through Queue, while other hits go to the host
                        // immediately with the wave id.
                        if (beamTag != null) beamTag.Queue(victim, damage);
                        else Sync.SendEnemyHit(Waves.Ids[victim], attacker, damage, false);
                    }
                    // Returning false on the guest, whoever the attacker, keeps host-owned wave
                    // enemies' health unchanged locally.
                    return false;
                }
                // Status effects are tracked only on the authority, matching who applies the
                // damage.
                if (victim != null && att != null && NetSession.IsAuthority && PvpHits.ProcDepth == 0)
                    Status.OnEnemyHit(victim, att, damage);
                return true;
            }

            /// <summary>
            /// CurrentProjectile is still set here, since HandleDamage's own Postfix runs after
            /// this method returns.
            /// </summary>
            static void Postfix(HealthHaver __instance, float __state)
            {
                if (!MatchState.Active || __state < 0f || !__instance.IsBoss) return;
                try
                {
                    var p = CurrentProjectile;
                    int attacker = p != null ? SlotOf(p.Owner) : ForcedAttacker;
                    // Credits only what was really removed, e.g. 500 before and 470 after credits
                    // 30; cancelled or zero hits credit nothing.
                    float dealt = __state - __instance.GetCurrentHealth();
                    if (attacker >= 0 && dealt > 0f) BossStage.AddDamage(attacker, dealt);
                }
                catch (Exception e) { if (_routeErrors++ < 5) Plugin.Log.LogError("[damage] boss: " + e); }
            }
        }

        /// <summary>
        /// -1 for a null HealthHaver or one never hit by a fighter.
        /// </summary>
        public static int LastHitter(HealthHaver hh) => hh != null && _lastHitter.TryGetValue(hh, out int s) ? s : -1;

        /// <summary>
        /// Clears per-stage state and forces BossDamageMult to recompute on its next boss-stage
        /// read.
        /// </summary>
        public static void ClearStage()
        {
            _lastHitter.Clear();
            RecentBlasts.Clear();
            _bossDmgStage = -1;
            Status.ClearEnemies();
            PowerCurve.ClearStage();
        }

        /// <summary>
        /// Sums one card column weighted by how many copies the fighter holds; card ids that do not
        /// resolve add nothing.
        /// </summary>
        public static float CardSum(Fighter f, Func<CardsRow, float> col)
        {
            float sum = 0f;
            foreach (var kv in f.Cards)
            {
                var card = CardEffects.Card(kv.Key);
                if (card != null) sum += col(card) * kv.Value;
            }
            return sum;
        }

        /// <summary>
        /// Positive and negative max-HP cards are pooled separately, along with the largest single
        /// card in each pool.
        /// </summary>
        public static float MaxHpFor(Fighter f)
        {
            float plus = 0f, plusTop = 0f, minus = 0f, minusTop = 0f;
            foreach (var kv in f.Cards)
            {
                var card = CardEffects.Card(kv.Key);
                // Zero-count, unknown and max-HP-neutral cards are skipped.
                if (card == null || kv.Value <= 0 || card.MaxHpAdd == 0f) continue;
                if (card.MaxHpAdd > 0f)
                {
                    plus += card.MaxHpAdd * kv.Value;
                    plusTop = Mathf.Max(plusTop, card.MaxHpAdd);
                }
                else
                {
                    // minus stays positive: a -10 card held twice adds 20, and minusTop becomes
                    // 10.
                    minus -= card.MaxHpAdd * kv.Value;
                    minusTop = Mathf.Max(minusTop, -card.MaxHpAdd);
                }
            }
            // Base 100, plus the curved gain with twice the biggest single card as its second
            // input, minus the softened loss, plus the stage bonus.
            float hp = 100f + PowerCurve.Curve(plus, plusTop * 2f) - PowerCurve.Soften(minus, minusTop) + PowerCurve.StageHp;
            if (f.HasRelic("devil_horns")) hp -= Relics.Value2("devil_horns", 20f);
            if (f.HasRelic("big_head")) hp += Relics.Value("big_head", 40f);
            if (f.HasRelic("crystal_heart")) hp += Relics.Value("crystal_heart", 50f);
            if (f.HasRelic("giants_belt")) hp += Relics.Value("giants_belt", 60f);
            if (f.HasRelic("mini_me")) hp -= 20f;
            // Flat relic bonus is added before the relic multiplier scales the total.
            hp = (hp + Relics2.MaxHpBonus(f)) * Relics2.MaxHpMult(f);
            // Whatever the cards and relics, max HP never drops below 20.
            return Mathf.Max(20f, hp);
        }

        /// <summary>
        /// -1 for actors that are not fighters.
        /// </summary>
        public static int SlotOf(GameActor a) => MatchState.ByActor(a)?.Slot ?? -1;

        /// <summary>
        /// Trimming from index 0 drops the oldest entry, keeping the list in time order for the
        /// backward scan in RouteFighterHit.
        /// </summary>
        public static void RecordBlast(Vector2 pos, int slot, float dmg, float radius)
        {
            RecentBlasts.Add(new Blast { Pos = pos, Slot = slot, Dmg = dmg, Time = Time.time, Radius = radius });
            if (RecentBlasts.Count > 32) RecentBlasts.RemoveAt(0);
        }

        // ---- the apply pipeline (the owning peer runs it; others get the hit via Sync) ----

        public static HitResult Apply(Fighter f, float dmg, int attacker, HitKind kind)
        {
            // Only the owning peer applies hits, and only to a living fighter during a round
            // outside the duel countdown.
            if (f == null || !f.IsMine || f.Dead || f.Eliminated || dmg <= 0f) return HitResult.Ignored;
            if (!MatchState.InRound || MatchState.DuelCountdown) return HitResult.Ignored;
            float now = Time.time;
            if (now < f.InvulnUntil) return HitResult.Ignored;
            // Burn, Fall and Toxin count as indirect: they skip i-frames, ghosting, shields,
            // exposure and PVP trimming.
            bool direct = kind != HitKind.Burn && kind != HitKind.Fall && kind != HitKind.Toxin;

            // PVP trimming applies to direct hits from other fighters outside boss stages
            bool pvpDirect = attacker >= 0 && attacker != f.Slot && direct && !MatchState.IsBossStage;
            // Trimming can bring damage to zero, which the next line ignores.
            if (pvpDirect) dmg = PowerCurve.TrimPvp(f, attacker, dmg);
            if (dmg <= 0f) return HitResult.Ignored;

            // Enemy bullets, contact and roll hits share a 0.12 s window, so a second one 0.05 s
            // after the first is ignored.
            if (direct && kind != HitKind.PlayerBullet && kind != HitKind.Relic && kind != HitKind.Shock)
            {
                if (now < f.HitIframeUntil) return HitResult.Ignored;
                f.HitIframeUntil = now + 0.12f;
            }
            if (direct && now < f.GhostUntil) return HitResult.Ignored;

            // A shield blocks before any reduction, so the full hit is stopped whatever its size.
            if (direct && now < f.ShieldUntil)
            {
                BlankDash.Block(f);
                BossScore.OnBlocked(f);
                return HitResult.Blocked;
            }
            // Falls skip the armour factors; other kinds multiply by iron skin and the build's
            // Armor.
            if (f.HasRelic("iron_skin") && kind != HitKind.Fall) dmg *= Relics.Value("iron_skin", 0.85f);
            if (kind != HitKind.Fall) dmg *= GunBuild.For(f).Armor;
            if (direct && now < f.ExposedUntil) dmg *= f.ExposedMult;
            if ((kind == HitKind.PlayerBullet || kind == HitKind.EnemyBullet) && f.HasRelic("prism_skin"))
            {
                // Every Nth bullet is refracted, N being the rounded relic value with a floor of
                // 2; a value of 4 blocks the 4th, 8th and so on.
                if (++f.PrismHits % Mathf.Max(2, Mathf.RoundToInt(Relics.Value("prism_skin", 4f))) == 0)
                { RelicFx.Refract(f, attacker); BossScore.OnBlocked(f); return HitResult.Blocked; }
            }

            // ---- expanded relic list, incoming modifiers ----
            bool thornsHit = false;
            // If relic code throws, damage keeps its value from before the call and thornsHit
            // stays false.
            try { dmg = Relics2.Incoming(f, dmg, attacker, kind, direct, out thornsHit); } catch (Exception e) { Relics2.Oops(e); }
            if (thornsHit) return HitResult.Ignored;

            // Recorded after every reduction, so the PVP record holds the damage actually taken.
            if (pvpDirect) PowerCurve.RecordPvp(f, attacker, dmg);

            f.Hp -= dmg;
            f.LastDamagedAt = now;
            try { Relics2.AfterHit(f, dmg, attacker, kind, direct); } catch (Exception e) { Relics2.Oops(e); }
            // Only rivals are remembered, for late kill credit here and for fall credit in
            // PitFall.
            if (attacker >= 0 && attacker != f.Slot) { f.LastAttacker = attacker; f.LastAttackTime = now; }

            // ---- death flow ----
            if (direct && f.HasRelic("ectoplasm") && f.Hp > 0f)
            {
                // Ghosting starts only on a hit the fighter survived.
                f.GhostUntil = now + Relics.Value("ectoplasm", 0.6f);
                if (f.HasBody) Sfx.GhostPhase(((BraveBehaviour)f.Pc).gameObject);
            }
            // Second wind runs first; phoenix is only reached when second wind has already been
            // spent or is not held.
            if (f.Hp <= 0f && kind != HitKind.Fall && f.HasRelic("second_wind") && !f.SecondWindUsed)
            {
                f.SecondWindUsed = true;
                f.Hp = 1f;
                f.InvulnUntil = now + Relics.Value("second_wind", 1.5f);
                if (f.HasBody) Sfx.SecondWind(((BraveBehaviour)f.Pc).gameObject);
                Hud.WorldText(f.Center + new Vector2(0f, 1.6f), "SECOND WIND", new Color(1f, 0.45f, 0.6f), 1.5f);
            }
            // Death below still follows unless PhoenixRise raised Hp above zero.
            if (f.Hp <= 0f && kind != HitKind.Fall && f.HasRelic("phoenix") && !f.PhoenixUsed)
            {
                f.PhoenixUsed = true;
                Relics.PhoenixRise(f);
            }

            if (attacker >= 0 && attacker != f.Slot)
            {
                PvpHitCount++;
                PvpDamage += dmg;
            }

            // Feedback, broadcast and the lifesteal epilogue all run before any death is handled.
            Feedback(f, dmg, kind, attacker);
            Sync.SendHit(f.Slot, attacker, dmg, kind);
            OnHitApplied(f.Slot, attacker, dmg);
            if (f.Hp <= 0f)
            {
                // Kill credit for late hits: a fighter who dies without an attacker within
                // 5 s of being hit by a rival credits that rival.
                int killer = attacker;
                // E.g. shot by slot 2 at 10 s, then a burn with no attacker kills at 13 s: slot 2
                // gets the kill.
                if (killer < 0 && now - f.LastAttackTime <= 5f) killer = f.LastAttacker;
                Plugin.Log.LogInfo($"[kill] {f.Name}: {kind} {dmg:0} from {(attacker < 0 ? "the arena" : MatchState.BySlot(attacker)?.Name)}");
                Respawn.Die(f, killer, fall: kind == HitKind.Fall);
            }
            return HitResult.Applied;
        }

        // ---- shared hit epilogue: ransom proc and lifesteal ----
        public static void OnHitApplied(int victim, int attacker, float dmg)
        {
            // Ransom runs on every peer for a rival's hit; lifesteal only on the attacker's own
            // peer, since that peer owns the attacker's HP.
            var att = MatchState.BySlot(attacker);
            if (att != null && attacker != victim && dmg > 0f) RelicFx.Ransom(att, 0f);
            if (att != null && att.IsMine && attacker != victim)
            {
                float leech = PowerCurve.Lifesteal(att);
                // E.g. 20 damage with 0.1 lifesteal and a heal multiplier of 1 heals 2, capped at
                // MaxHp.
                if (leech > 0f && !att.Dead) att.Hp = Mathf.Min(att.MaxHp, att.Hp + dmg * leech * Status.HealMult(att));
            }
        }

        /// <summary>Raw damage (beam locks) that skips every modifier: no i-frames, shields or
        /// relic reductions. Only the peer that owns the fighter applies it.</summary>
        public static void ApplyRaw(Fighter f, float dmg, int attacker)
        {
            // Unlike Apply there is no duel-countdown, invulnerability, i-frame or shield check.
            if (f == null || !f.IsMine || f.Dead || f.Eliminated || dmg <= 0f || !MatchState.InRound) return;
            float now = Time.time;
            f.Hp -= dmg;
            f.LastDamagedAt = now;
            if (attacker >= 0 && attacker != f.Slot) { f.LastAttacker = attacker; f.LastAttackTime = now; }
            // Reported as a Relic hit so watchers show it with the same kind.
            Feedback(f, dmg, HitKind.Relic, attacker);
            Sync.SendHit(f.Slot, attacker, dmg, HitKind.Relic);
            OnHitApplied(f.Slot, attacker, dmg);
            if (f.Hp <= 0f)
            {
                Plugin.Log.LogInfo($"[kill] {f.Name}: beam lock {dmg:0} from {(attacker < 0 ? "the knot" : MatchState.BySlot(attacker)?.Name)}");
                // The attacker is credited as given, without the 5 s late-hit fallback.
                Respawn.Die(f, attacker, fall: false);
            }
        }

        private static bool IsDot(HitKind k) => k == HitKind.Burn || k == HitKind.Toxin;

        // ---- shared feedback: flash, damage numbers, screen shake, sound/particles ----

        public static void Feedback(Fighter f, float dmg, HitKind kind, int attacker)
        {
            // Fighters without a body get no sound, flash, numbers or particles.
            if (!f.HasBody) return;
            bool dot = IsDot(kind);   // ticks: no hurt sound, no burst
            if (!dot)
            {
                // Hits of 25 or more play the heavy hurt sound.
                if (dmg >= 25f) Sfx.HeavyHurt(((BraveBehaviour)f.Pc).gameObject); else Sfx.Hurt(((BraveBehaviour)f.Pc).gameObject);
            }
            Faces.Flash(f, dot ? 0.4f : 1f);
            if (kind != HitKind.Fall) Hud.DamageNumber(f, dmg, kind, attacker);

            var src = MatchState.BySlot(attacker);
            if (!dot && kind != HitKind.Fall)
            {
                // Particles are pushed away from the attacker, or in a random direction when there
                // is no attacker body.
                Vector2 push = (src != null && src.HasBody) ? (f.Center - src.Center).normalized : UnityEngine.Random.insideUnitCircle.normalized;
                Color c = src != null ? Color.Lerp(src.Color, Color.white, 0.35f) : new Color(1f, 0.9f, 0.6f);
                // Block count is 4 + damage / 4 clamped to 5–16: 20 damage gives 9, 60 damage caps
                // at 16.
                Particles.Burst(f.Center + new Vector2(0f, 0.15f) - push * 0.3f, c, Mathf.Clamp(4 + (int)(dmg / 4f), 5, 16),
                    7f, 0.32f, 0.11f, Particles.Shape.Block, push, 110f, 6f, 3f, true, -1.5f);
                // Spark count is damage / 6 clamped to 2–8.
                Particles.Burst(f.Center + new Vector2(0f, 0.15f), new Color(1f, 0.25f, 0.2f),
                    Mathf.Clamp((int)(dmg / 6f), 2, 8), 4f, 0.4f, 0.08f, Particles.Shape.Spark, push, 160f, 9f, 2f, true, -1.5f);
            }
            if (f.IsLocalHuman && kind != HitKind.Fall)
            {
                Hud.Hurt(dmg, dot);
                // Shake strength is damage / 60 clamped to 0.3 at most; 6 damage gives 0.1, raised
                // to 0.12 for direct hits and left at 0.1 for ticks.
                if (GameManager.Instance.MainCameraController) GameManager.Instance.MainCameraController.DoScreenShake(
                    new ScreenShakeSettings(Mathf.Clamp(dmg / 60f, dot ? 0.04f : 0.12f, 0.3f), 8f, 0.08f, 0.12f),
                    f.Pc.specRigidbody.UnitCenter, false);
            }
        }

        // ---- centralized roll hits + regen ticks ----

        public static void TickRollHits()
        {
            // Each owned victim is checked against every other fighter dodge rolling within 0.9
            // units.
            if (MatchState.Phase != Match.Phase.Round) return;
            foreach (var victim in MatchState.Fighters)
            {
                if (!victim.IsMine || !victim.CanFight) continue;
                foreach (var att in MatchState.Fighters)
                {
                    if (att == victim || !att.CanFight || !att.Pc.IsDodgeRolling) continue;
                    if (Vector2.Distance(att.Center, victim.Center) > 0.9f) continue;
                    long key = att.Slot * 16L + victim.Slot;
                    // A pair hits at most once per 0.7 s however long the roll overlaps.
                    if (_rollHits.TryGetValue(key, out float t) && Time.time - t < 0.7f) continue;   // one tap per window
                    _rollHits[key] = Time.time;
                    var g = GunBuild.For(att);
                    const float rollBase = 8f;
                    // Base 8 plus the build's roll damage and any serpent or mantis blade bonus;
                    // Apply still trims and reduces it.
                    float raw = rollBase + g.RollDamage + (att.HasRelic("serpent") ? Relics.Value("serpent", 30f) : 0f)
                              + (att.HasRelic("mantis_blades") ? Relics.Value("mantis_blades", 15f) : 0f);
                    var r = Apply(victim, raw, att.Slot, HitKind.Roll);
                    // Serpent's status is added only when the roll hit was applied.
                    if (r == HitResult.Applied && att.HasRelic("serpent"))
                        Status.Add(victim, att.Slot, 0f, 0f, 0f, Relics.Value2("serpent", 40f));
                }
            }
        }

        public static void TickOwned()
        {
            foreach (var f in MatchState.Fighters)
            {
                if (!f.IsMine || !f.HasBody) continue;
                bool rolling = f.Pc.IsDodgeRolling;
                // A fighter with no stored state reads as not rolling, so a roll already under way
                // when first seen counts as a start.
                _wasRolling.TryGetValue(f, out bool was);
                _wasRolling[f] = rolling;
                if (rolling && !was && f.CanFight && MatchState.InRound) OnRollStart(f);

                var g = GunBuild.For(f);
                // guided shots: stream the local aim point at 15 Hz
                if (f.IsLocalHuman && g.Guidance > 0f && Time.time >= f.NextAimSendAt)
                {
                    // The next send is scheduled 1/15 s ahead, so aim updates go out at most 15
                    // times a second.
                    f.NextAimSendAt = Time.time + 1f / 15f;
                    Sync.SendAim(f, f.Pc.unadjustedAimPoint);
                }
            }
        }

        /// <summary>A fighter owned by this peer just started a dodge roll.</summary>
        static void OnRollStart(Fighter f)
        {
            // Relic hooks run before the build's roll effects; only the Relics2 call is guarded
            // against exceptions.
            Relics.OnRoll(f);
            try { Relics2.OnRollStart(f); } catch (Exception e) { Relics2.Oops(e); }
            var g = GunBuild.For(f);
            PartFx.OnRollStart(f, g);
            RelicFx.OnRollStart(f);
            // roll reload: a roll instantly reloads the current gun, on a cooldown
            var gun = f.Pc.CurrentGun;
            // Reload happens only with a partly spent clip, ammo left and the cooldown passed; the
            // cooldown restarts on use.
            if (g.RollReload && gun != null && gun.ClipShotsRemaining < gun.ClipCapacity
                && gun.ammo > 0 && Time.time >= f.RollReloadAt)
            {
                f.RollReloadAt = Time.time + g.RollReloadCd;
                gun.ForceImmediateReload();
                Sfx.QuickReload(((BraveBehaviour)f.Pc).gameObject);
            }
            if (g.RollNova > 0)
            {
                BulletFx.Nova(f, g.RollNova);
                // The nova is fired locally and announced so other peers show it.
                Sync.SendFx(f.Slot, GungeonRounds.Combat.Buffs.Fx.RollNova);
            }
        }

        /// <summary>
        /// dt is in seconds; rate is HP per second, e.g. 2 from cards plus 1 from the gun over 0.5
        /// s heals 1.5.
        /// </summary>
        public static void TickRegen(float dt)
        {
            if (!MatchState.InRound) return;
            foreach (var f in MatchState.Fighters)
            {
                if (!f.IsMine || f.Dead || f.Eliminated) continue;
                float rate = CardSum(f, c => c.RegenHpPerS) + GunBuild.For(f).Regen;
                // Halo's bonus applies only after its Value2 seconds without taking damage.
                if (f.HasRelic("halo") && Time.time - f.LastDamagedAt >= Relics.Value2("halo", 3f))
                    rate += Relics.Value("halo", 4f);   // flat HP/s once out of danger
                if (rate > 0f) f.Hp = Mathf.Min(f.MaxHp, f.Hp + rate * dt * Status.HealMult(f));
            }
        }

        /// <summary>
        /// Splits a fighter's hit by source: a player's projectile, an enemy projectile, or no
        /// projectile, treated as contact.
        /// </summary>
        private static void RouteFighterHit(Fighter f, float damage, Projectile proj, int attacker)
        {
            var owner = (proj != null ? proj.Owner : null) as PlayerController;
            if (owner != null)
            {
                // Every player-owned projectile ends in this branch; only the shooter's own peer
                // reports a PVP hit, and own shots or boss-stage shots apply nothing.
                var from = MatchState.ByPc(owner);
                // PVP: our own fighter's projectile reached another fighter
                if (from != null && from != f && from.IsMine && !MatchState.IsBossStage) { PvpHits.OnGungeonCollision(proj, from, f); return; }
            }
            else
            {
                // Enemy hits count only on the peer that owns the victim.
                if (!f.IsMine) return;

                // E.g. 12 with an enemy multiplier of 1 and a boss multiplier of 1.3 deals 15.6
                // before Apply's reductions.
                if (proj != null) { Apply(f, 12f * MatchState.EnemyDamageMult * BossDamageMult, -1, HitKind.EnemyBullet); return; }

                // a recent nearby blast already covers this hit
                for (int i = RecentBlasts.Count - 1; i >= 0; i--)
                {
                    var blast = RecentBlasts[i];
                    // Newest first, so the scan stops at the first blast older than 0.75 s.
                    if (Time.time - blast.Time > 0.75f) break;
                    if (Vector2.Distance(blast.Pos, f.Center) < blast.Radius + 1.5f) return;
                }
                // Contact damage is throttled to one tick per 0.6 s.
                if (Time.time < f.HazardUntil) return;   // one contact tick per 0.6 s
                f.HazardUntil = Time.time + 0.6f;
                Apply(f, 10f * MatchState.EnemyDamageMult * BossDamageMult, -1, HitKind.Contact);
            }
        }

        // ---- game only runs its death when we say so ----

        /// <summary>Re-enables PVP after each level load, except on boss stages.</summary>
        [HarmonyPatch(typeof(GameManager), "ClearPerLevelData")]
        static class PvpFlagAfterLoad
        {
            /// <summary>
            /// On boss stages the flag is left unchanged.
            /// </summary>
            static void Postfix() { if (MatchState.Active && !MatchState.IsBossStage) GameManager.PVP_ENABLED = true; }
        }

        // ---- the void: walking off an edge ----

        [HarmonyPatch(typeof(PlayerController), "Fall")]
        static class PitFall
        {
            /// <summary>
            /// Returning false skips the game's own fall.
            /// </summary>
            static bool Prefix(PlayerController __instance)
            {
                if (!MatchState.Active) return true;
                try { return Handle(__instance); }
                catch (Exception e)
                {
                    // Never let an exception here reach the game - the vanilla fall is skipped.
                    Plugin.Log.LogError("[fall] " + e);
                    return false;
                }
            }
            static bool Handle(PlayerController __instance)
            {
                Hang.At = "PitFall";
                var f = MatchState.ByPc(__instance);
                // Falls of other peers' fighters and of dead ones are skipped here; the owner's
                // Sync.SendHit covers them.
                if (f == null) return true;        // not one of ours - normal fall
                if (!f.IsMine || f.Dead || f.Eliminated) return false;
                // Outside live play a fall only returns the fighter to safety.
                if (!MatchState.InRound || MatchState.DuelCountdown) { Respawn.MoveToSafety(f); return false; }

                // Glide: wings, a gliding roll build or a relic that glides over pits carries a
                // fighter who is rolling (or just rolled) back to safety
                if (f.HasRelic("seraph_wings") || GungeonRounds.Shop.GunBuild.For(f).RollGlide || Relics2.GlidesOverPits(f))
                {
                    // Gliding saves only a fighter rolling now or within 1 s of the last roll.
                    if (__instance.IsDodgeRolling || Time.time - f.LastRollAt < 1f)
                    {
                        // The current velocity is passed on so the rescue keeps the fighter's
                        // momentum.
                        Respawn.MoveToSafety(f, __instance.specRigidbody ? __instance.specRigidbody.Velocity : Vector2.zero);
                        Sfx.WingFlap(((BraveBehaviour)__instance).gameObject);
                        Particles.Burst(f.Center, Color.white, 8, 3f, 0.6f, 0.12f, Particles.Shape.Dot, Vector2.up, 140f);
                        return false;
                    }
                }

                // Featherfall: a single rescue
                if (f.HasRelic("featherfall") && !f.FeatherfallUsed)
                {
                    // Marking it used first makes this a once-only rescue.
                    f.FeatherfallUsed = true;
                    Respawn.MoveToSafety(f);
                    f.InvulnUntil = Time.time + 1f;
                    Hud.WorldText(f.Center + new Vector2(0f, 1.6f), "FEATHERFALL", new Color(0.5f, 0.85f, 1f), 1.5f);
                    return false;
                }

                // No glide: a free fall. Credit a recent shooter (within 5 s).
                int killer = Time.time - f.LastAttackTime <= 5f ? f.LastAttacker : -1;
                // The cell and its crumble time only feed the log line below.
                var fallCell = f.Center.ToIntVector2(VectorConversions.Round);
                float leftAt = Crumble.TimeUntilFall(fallCell, MatchState.Clock);
                Plugin.Log.LogInfo($"[fall] {f.Name} at {f.Center} cell eta {leftAt:0.0} rolling={__instance.IsDodgeRolling}");
                Sfx.Fall(((BraveBehaviour)__instance).gameObject);
                f.Hp = 0f;
                // 999 tells watchers this is a lethal fall, whatever the fighter's HP.
                Sync.SendHit(f.Slot, killer, 999f, HitKind.Fall);   // every watcher plays the fall too
                Respawn.Die(f, killer, fall: true);
                return false;                                       // skip the game's own fall
            }
        }

        [HarmonyPatch(typeof(PlayerController), "Die")]
        static class NoGameOver
        {
            /// <summary>
            /// Runs for any direct call to the controller's death, whatever caused it.
            /// </summary>
            static bool Prefix(PlayerController __instance)
            {
                if (!MatchState.Active) return true;
                var f = MatchState.ByPc(__instance);
                if (f == null) return true;        // not ours: vanilla behavior
                // Anything that kills the player controller directly is healed and rerouted
                // through our own death flow.
                try
                {
                    // Real HP lives on the fighter, so the game-side health is refilled to keep
                    // the controller alive.
                    __instance.healthHaver.FullHeal();
                    // Only the owning peer starts a death, and never twice for a fighter already
                    // dead.
                    if (f.IsMine && !f.Dead) Respawn.Die(f, f.LastAttacker, false);
                }
                catch (Exception e) { Plugin.Log.LogError("[die] " + e); }
                return false;   // the game's own death sequence never runs
            }
        }
    }
}
