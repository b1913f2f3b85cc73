/*
 * Tracks four status meters (burn, chill, shock, toxin) on fighters owned by this client and turns
 * them into damage over time, freezes, shock discharges and a movement slow. It also mirrors the
 * meters to other clients as rounded bytes. Add raises the meters and Tick decays them and deals
 * damage. Send packs the meters and flags for Sync.SendStatus, and OnRemote stores received values
 * in the View fields that the Shown accessors read for fighters owned elsewhere. A second part,
 * run on the authority, puts game status effects on AI enemies and keeps its own shock meter per
 * enemy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.Net;
namespace GungeonRounds.Combat
{
    public static class Status
    {
        /// <summary>
        /// Holds the exact modifier instances UpdateSlow last added to each fighter, so that those
        /// same objects can be removed before new ones are added.
        /// </summary>
        static readonly Dictionary<Fighter, List<StatModifier>> _slowMods = new Dictionary<Fighter, List<StatModifier>>();
        /// <summary>
        /// Last slow fraction applied per fighter; a fighter with no entry reads as 0.
        /// </summary>
        static readonly Dictionary<Fighter, float> _slowShown = new Dictionary<Fighter, float>();
        /// <summary>
        /// One shared timer, so the slow is recalculated for all fighters at most once per 0.1 s.
        /// </summary>
        static float _nextSlowUpdate;
        /// <summary>
        /// Relic immunities zero their amount before the ownership check, and only the owning
        /// client of a fighter that can fight changes any meter. Each meter is capped at 250, e.g.
        /// burn 240 plus 30 gives 250. The attacker slot is kept so later damage is credited to it.
        /// </summary>
        public static void Add(Fighter f, int attacker, float burn, float chill, float shock, float toxin)
        {
            if (f != null && f.HasRelic("pyromancer")) burn = 0f;
            if (f != null && f.HasRelic("frost_queen")) chill = 0f;
            if (f != null && f.HasRelic("plague_mask")) toxin = 0f;
            if (f == null || !f.IsMine || !f.CanFight) return;
            float cap = 250f, now = Time.time;
            if (burn > 0f)
            {
                // The ignite sound plays only when burn starts from about zero, not on every added
                // stack.
                if (f.Burn <= 0.5f && f.HasBody) Sfx.BurnIgnite(f.Pc.gameObject);
                f.Burn = Mathf.Min(cap, f.Burn + burn); f.LastBurnAt = now; f.BurnSlot = attacker;
            }
            // Chill is ignored while frozen and during the immunity window Freeze sets, so a
            // fighter cannot be frozen again right after thawing.
            if (chill > 0f && now >= f.ChillImmuneUntil && !f.Frozen)
            {
                f.Chill = Mathf.Min(cap, f.Chill + chill); f.LastChillAt = now;
                if (f.Chill >= 100f) Freeze(f);
            }
            if (shock > 0f)
            {
                f.Shock = Mathf.Min(cap, f.Shock + shock); f.LastShockAt = now; f.ShockSlot = attacker;
                // At 100 the meter is emptied and a fixed 22 damage is dealt; e.g. 90 plus 15
                // triggers it, and the excess 5 is lost rather than carried over.
                if (f.Shock >= 100f)
                {
                    f.Shock = 0f;
                    if (f.HasBody)
                    {
                        Sfx.ShockDischarge(f.Pc.gameObject);
                        Particles.Burst(f.Center, new Color(0.7f, 0.95f, 1f), 18, 6f, 0.35f, 0.12f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                    }
                    UI.Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "ZAP!", new Color(0.7f, 0.95f, 1f), 0.9f);
                    FighterHealth.Apply(f, 22f, attacker, HitKind.Shock);
                }
            }
            if (toxin > 0f)
            {
                if (f.Toxin <= 0.5f && f.HasBody) Sfx.ToxinHit(f.Pc.gameObject);
                f.Toxin = Mathf.Min(cap, f.Toxin + toxin); f.LastToxinAt = now; f.ToxinSlot = attacker;
            }
            // Makes the next Tick send the new state right away instead of waiting for the 0.1 s
            // send interval.
            SendSoon(f);
        }
        /// <summary>
        /// Freezes for 1.1 s and blocks chill until 2.5 s after the freeze ends, 3.6 s from now.
        /// Velocity is zeroed, and a local human with full input loses movement but can still
        /// shoot.
        /// </summary>
        static void Freeze(Fighter f)
        {
            f.FrozenUntil = Time.time + 1.1f;
            f.ChillImmuneUntil = f.FrozenUntil + 2.5f;
            f.Chill = 0f;
            if (f.HasBody)
            {
                Sfx.Freeze(f.Pc.gameObject);
                f.Pc.specRigidbody.Velocity = Vector2.zero;
                // Only the full-input state is changed, so other input locks are left as they are.
                if (f.IsLocalHuman && f.Pc.CurrentInputState == PlayerInputState.AllInput) f.Pc.CurrentInputState = PlayerInputState.NoMovement;
                Particles.Burst(f.Center, new Color(0.75f, 0.95f, 1f), 14, 4f, 0.5f, 0.14f, Particles.Shape.Star, default, 360f, 0f, 2f, true, -1.5f);
            }
            UI.Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "FROZEN", new Color(0.7f, 0.92f, 1f), 0.9f);
            if (f.IsLocalHuman) UI.Hud.Toast("Frozen in place: you can still shoot. BLANK to break free!");
        }
        /// <summary>
        /// Ends a freeze early; returns false and does nothing if the fighter is not frozen, so the
        /// caller can tell whether anything broke.
        /// </summary>
        public static bool Thaw(Fighter f)
        {
            if (f == null || !f.Frozen) return false;
            f.FrozenUntil = 0f;
            UnlockControls(f);
            if (f.HasBody)
            {
                Particles.Burst(f.Center, new Color(0.85f, 0.97f, 1f), 18, 5f, 0.45f, 0.14f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                Sfx.Freeze(f.Pc.gameObject);
            }
            UI.Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "SHATTERED!", new Color(0.75f, 0.95f, 1f), 0.8f, 20);
            SendSoon(f);
            return true;
        }
        /// <summary>
        /// 1.5 with "medic" in the attacker build, halved while toxin is above 1; e.g. medic plus
        /// poison gives 0.75.
        /// </summary>
        public static float HealMult(Fighter f)
        {
            float m = Shop.GunBuild.For(f).Has("medic") ? 1.5f : 1f;
            return f.Toxin > 1f ? 0.5f * m : m;
        }
        /// <summary>
        /// Resets every meter, the freeze, the chill immunity and the View copies, and removes the
        /// slow at once without the Tick throttle. Controls are unlocked only if a freeze was
        /// recorded, so other input states are not touched.
        /// </summary>
        public static void Clear(Fighter f)
        {
            bool unfroze = f.FrozenUntil > 0f;
            f.Burn = f.Chill = f.Shock = f.Toxin = 0f;
            f.FrozenUntil = 0f;
            if (unfroze) UnlockControls(f);
            f.ChillImmuneUntil = 0f;
            f.ViewBurn = f.ViewChill = f.ViewShock = f.ViewToxin = 0; f.ViewFlags = 0;
            UpdateSlow(f, 0f);
        }
        /// <summary>
        /// Only restores input that a freeze could have locked (OnlyMovement or NoMovement), and
        /// only during a round or boss phase with no duel countdown running. This keeps locks set
        /// by other phases in place. Ghosts get dodge roll only.
        /// </summary>
        public static void UnlockControls(Fighter f)
        {
            if (f == null || !f.HasBody || !f.IsLocalHuman) return;
            if (f.Pc.CurrentInputState != PlayerInputState.OnlyMovement && f.Pc.CurrentInputState != PlayerInputState.NoMovement) return;
            if (MatchState.Phase != Phase.Round && MatchState.Phase != Phase.Boss) return;
            if (MatchState.DuelCountdown) return;
            f.Pc.CurrentInputState = f.IsGhost ? PlayerInputState.OnlyDodgeRoll : PlayerInputState.AllInput;
        }
        public static void Tick(float dt)
        {
            float now = Time.time;
            // Worked out once before the loop so every fighter has its slow updated on the same
            // frame.
            bool slowDue = now >= _nextSlowUpdate;
            if (slowDue) _nextSlowUpdate = now + 0.1f;
            foreach (Fighter f in MatchState.Fighters)
            {
                if (!f.IsMine) continue;
                if (!f.CanFight || !MatchState.InRound)
                {
                    // Outside active play, leftover status is cleared and sent once. If only the
                    // View copies still show something, they are sent again at the send rate; Send
                    // copies the zeroed meters into them, so this stops.
                    if (f.Burn + f.Chill + f.Shock + f.Toxin > 0f || f.FrozenUntil > 0f) { Clear(f); Send(f); }
                    else if (now >= f.NextStatusSendAt && (f.ViewFlags != 0 || f.ViewBurn + f.ViewChill + f.ViewShock + f.ViewToxin > 0)) Send(f);
                    continue;
                }
                if (f.Burn > 0f)
                {
                    // Burn deals 7% of its meter per second, e.g. 100 burn gives 7 hp/s. It drains
                    // at 35/s once no burn has been added for 1.5 s.
                    float dmg = f.Burn * 0.07f * dt;
                    Tick(f, dmg, f.BurnSlot, HitKind.Burn, ref f.BurnAcc);
                    if (now - f.LastBurnAt > 1.5f) f.Burn = Mathf.Max(0f, f.Burn - 35f * dt);
                }
                if (f.Toxin > 0f)
                {
                    // Toxin deals 4.5% per second, e.g. 100 toxin gives 4.5 hp/s. It drains
                    // slowly, at 8/s, only after 3 s without new toxin.
                    float dmg = f.Toxin * 0.045f * dt;
                    Tick(f, dmg, f.ToxinSlot, HitKind.Toxin, ref f.ToxinAcc);
                    if (now - f.LastToxinAt > 3f) f.Toxin = Mathf.Max(0f, f.Toxin - 8f * dt);
                }
                // Chill and shock deal no damage here; they only drain, at 25/s and 15/s, after
                // 1.5 s without new stacks.
                if (f.Chill > 0f && now - f.LastChillAt > 1.5f) f.Chill = Mathf.Max(0f, f.Chill - 25f * dt);
                if (f.Shock > 0f && now - f.LastShockAt > 1.5f) f.Shock = Mathf.Max(0f, f.Shock - 15f * dt);
                // Normal end of a freeze; unlike Thaw it plays no sound and sends nothing.
                if (f.FrozenUntil > 0f && now >= f.FrozenUntil)
                {
                    f.FrozenUntil = 0f;
                    UnlockControls(f);
                    if (f.HasBody) Particles.Burst(f.Center, new Color(0.8f, 0.95f, 1f), 10, 3f, 0.4f, 0.12f, Particles.Shape.Star, default, 360f, 0f, 2f, true, -1.5f);
                }
                // A frozen fighter is slowed 95%. Otherwise the slow scales with chill up to 55%;
                // e.g. 50 chill gives 0.275, so speed is multiplied by 0.725.
                if (slowDue) UpdateSlow(f, f.Frozen ? 0.95f : Mathf.Clamp01(f.Chill / 100f) * 0.55f);
                // Sends at most once per 0.1 s while any meter, shield, ghost or freeze is active,
                // or while the last sent values are not yet zero.
                if (now >= f.NextStatusSendAt && (f.Burn + f.Chill + f.Shock + f.Toxin > 0.5f || f.ShieldUntil > now || f.GhostUntil > now || f.FrozenUntil > 0f || f.ViewFlags != 0 || f.ViewBurn + f.ViewChill + f.ViewShock + f.ViewToxin > 0)) Send(f);
            }
        }
        /// <summary>
        /// Adds fractional damage to an accumulator and applies it only in whole points once it
        /// reaches 2, keeping the rest; e.g. 2.3 applies 2 and keeps 0.3.
        /// </summary>
        static void Tick(Fighter f, float dmg, int attacker, HitKind kind, ref float acc)
        {
            acc += dmg;
            if (acc >= 2f) { float whole = Mathf.Floor(acc); acc -= whole; FighterHealth.Apply(f, whole, attacker, kind); }
        }
        /// <summary>
        /// Changes under 0.02 are ignored to avoid recalculating stats for tiny chill changes. The
        /// old modifiers are removed, then a multiplicative speed modifier of 1 minus slow is added
        /// unless slow is about zero.
        /// </summary>
        static void UpdateSlow(Fighter f, float slow)
        {
            float shown; _slowShown.TryGetValue(f, out shown);
            if (Mathf.Abs(shown - slow) < 0.02f) return;
            _slowShown[f] = slow;
            if (!f.HasBody) return;
            List<StatModifier> old;
            if (_slowMods.TryGetValue(f, out old)) foreach (StatModifier m in old) f.Pc.ownerlessStatModifiers.Remove(m);
            var mods = new List<StatModifier>();
            if (slow > 0.01f) mods.Add(StatModifier.Create(PlayerStats.StatType.MovementSpeed, StatModifier.ModifyMethod.MULTIPLICATIVE, 1f - slow));
            f.Pc.ownerlessStatModifiers.AddRange(mods);
            _slowMods[f] = mods;
            f.Pc.stats.RecalculateStats(f.Pc, false, false);
        }
        /// <summary>
        /// Min keeps an earlier pending send from being pushed later.
        /// </summary>
        static void SendSoon(Fighter f) { f.NextStatusSendAt = Mathf.Min(f.NextStatusSendAt, Time.time); }
        /// <summary>
        /// Flag bits are 1 frozen, 2 shield and 4 ghost. The rounded values are also copied into
        /// this fighter's View fields, so Tick can tell what was last sent.
        /// </summary>
        static void Send(Fighter f)
        {
            float now = Time.time;
            f.NextStatusSendAt = now + 0.1f;
            byte flags = 0;
            if (f.Frozen) flags |= 1;
            if (f.ShieldUntil > now) flags |= 2;
            if (f.GhostUntil > now) flags |= 4;
            f.ViewBurn = B(f.Burn); f.ViewChill = B(f.Chill); f.ViewShock = B(f.Shock); f.ViewToxin = B(f.Toxin); f.ViewFlags = flags;
            Sync.SendStatus(f);
        }
        /// <summary>
        /// Rounds and clamps to 0..250, the same range as the meter cap, so it fits in a byte.
        /// </summary>
        static byte B(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 250); }
        /// <summary>
        /// Applies only to fighters owned elsewhere. The freeze sound plays only when the frozen
        /// flag turns on. While the shield flag is set, ShieldUntil is kept at least 0.3 s ahead,
        /// so the shield lapses if updates stop.
        /// </summary>
        public static void OnRemote(Fighter f, byte burn, byte chill, byte shock, byte toxin, byte flags)
        {
            if (f == null || f.IsMine) return;
            bool wasFrozen = (f.ViewFlags & 1) != 0, isFrozen = (flags & 1) != 0;
            bool wasShield = (f.ViewFlags & 2) != 0, isShield = (flags & 2) != 0;
            f.ViewBurn = burn; f.ViewChill = chill; f.ViewShock = shock; f.ViewToxin = toxin; f.ViewFlags = flags;
            if (isFrozen && !wasFrozen && f.HasBody) Sfx.Freeze(f.Pc.gameObject);
            if (!isShield && wasShield) f.ShieldUntil = 0f;
            if (isShield && f.ShieldUntil < Time.time) f.ShieldUntil = Time.time + 0.3f;
        }
        /// <summary>
        /// Owned fighters show live meters; the rest show the last received bytes.
        /// </summary>
        public static float ShownBurn(Fighter f) { return f.IsMine ? f.Burn : f.ViewBurn; }
        public static float ShownChill(Fighter f) { return f.IsMine ? f.Chill : f.ViewChill; }
        public static float ShownShock(Fighter f) { return f.IsMine ? f.Shock : f.ViewShock; }
        public static float ShownToxin(Fighter f) { return f.IsMine ? f.Toxin : f.ViewToxin; }
        public static bool ShownFrozen(Fighter f) { return f.IsMine ? f.Frozen : (f.ViewFlags & 1) != 0; }
        /// <summary>
        /// A fighter owned elsewhere counts as ghost if either the received flag or the local timer
        /// says so.
        /// </summary>
        public static bool ShownGhost(Fighter f) { return f.IsMine ? Time.time < f.GhostUntil : (f.ViewFlags & 4) != 0 || Time.time < f.GhostUntil; }
        /// <summary>
        /// Shock meter per enemy; entries are emptied only by ClearEnemies.
        /// </summary>
        static readonly Dictionary<AIActor, float> _enemyShock = new Dictionary<AIActor, float>();
        static readonly Dictionary<AIActor, float> _enemyMarked = new Dictionary<AIActor, float>();
        public static void ClearEnemies() { _enemyShock.Clear(); _enemyMarked.Clear(); }
        public static void MarkEnemy(AIActor a) { if (a) _enemyMarked[a] = Time.time + 3f; }
        /// <summary>
        /// True within 3 s of the last MarkEnemy, or while the game reports the enemy frozen or
        /// building up freeze.
        /// </summary>
        public static bool EnemyHasStatus(AIActor a)
        {
            if (!a) return false;
            float until;
            if (_enemyMarked.TryGetValue(a, out until) && Time.time < until) return true;
            return ((GameActor)a).IsFrozen || ((GameActor)a).FreezeAmount > 0f;
        }
        /// <summary>
        /// Gives 1 when MaxHp is zero or less, which avoids dividing by zero.
        /// </summary>
        public static float ShownHpFrac(Fighter f) { return f.MaxHp > 0f ? Mathf.Clamp01(f.Hp / f.MaxHp) : 1f; }
        /// <summary>
        /// Effect templates borrowed from gun projectiles and reused on enemies; any that were not
        /// found stay null, and callers then skip that effect.
        /// </summary>
        static GameActorHealthEffect _poison;
        static GameActorFireEffect _fire;
        static GameActorFreezeEffect _freeze;
        static bool _loaded;
        /// <summary>
        /// Runs once: _loaded is set before the scan, so a scan that finds nothing is not repeated.
        /// The first projectile found with each effect is kept, and the scan stops once all three
        /// are found.
        /// </summary>
        static void LoadEffects()
        {
            if (_loaded) return;
            _loaded = true;
            foreach (PickupObject o in PickupObjectDatabase.Instance.Objects)
            {
                var g = o as Gun;
                if (!g || g.DefaultModule == null || g.DefaultModule.projectiles == null) continue;
                foreach (Projectile p in g.DefaultModule.projectiles)
                {
                    if (!p) continue;
                    if (_poison == null && p.AppliesPoison && p.healthEffect != null) _poison = p.healthEffect;
                    if (_fire == null && p.AppliesFire && p.fireEffect != null) _fire = p.fireEffect;
                    if (_freeze == null && p.AppliesFreeze && p.freezeEffect != null) _freeze = p.freezeEffect;
                }
                if (_poison != null && _fire != null && _freeze != null) break;
            }
            Plugin.Log.LogInfo("[status] enemy effects: poison=" + (_poison != null) + " fire=" + (_fire != null) + " freeze=" + (_freeze != null));
        }
        /// <summary>
        /// Authority only. Chill is divided by the effect's FreezeAmount to get its strength; e.g.
        /// FreezeAmount 10 and chill 25 gives 2.5. Errors from ApplyEffect are ignored, and the
        /// enemy is marked either way.
        /// </summary>
        public static void ChillEnemy(AIActor a, float chill)
        {
            if (!NetSession.IsAuthority || a == null || !a || !a.healthHaver || !a.healthHaver.IsAlive || chill <= 0f) return;
            LoadEffects();
            try { if (_freeze != null && _freeze.FreezeAmount > 0f) a.ApplyEffect(_freeze, chill / _freeze.FreezeAmount); } catch { }
            MarkEnemy(a);
        }
        /// <summary>
        /// Uses the same 100 threshold and 22 damage as fighter shock, without the visual burst.
        /// </summary>
        public static void ShockEnemy(AIActor a, Fighter attacker, float shock)
        {
            if (!NetSession.IsAuthority || !a || !a.healthHaver || !a.healthHaver.IsAlive || shock <= 0f) return;
            float cur; _enemyShock.TryGetValue(a, out cur); cur += shock;
            if (cur >= 100f) { _enemyShock[a] = 0f; Sfx.ShockDischarge(a.gameObject); PvpHits.DamageEnemy(a, attacker, 22f); }
            else _enemyShock[a] = cur;
            MarkEnemy(a);
        }
        /// <summary>
        /// Stack amounts come from the attacker build. Fire and poison are applied at a fixed
        /// strength of 1 whatever the amount, chill is scaled as in ChillEnemy, and shock fills
        /// this class's own meter. For a boss, BossScore is told once per status hit and again with
        /// true on a discharge.
        /// </summary>
        public static void OnEnemyHit(AIActor a, Fighter attacker, float dmg)
        {
            if (!a || attacker == null || !a.healthHaver || !a.healthHaver.IsAlive) return;
            Shop.GunBuild b = Shop.GunBuild.For(attacker);
            if (!b.HasStatus) return;
            MarkEnemy(a);
            LoadEffects();
            float fire, chill, shock, toxin;
            b.StacksFor(dmg, out fire, out chill, out shock, out toxin);
            bool boss = a.healthHaver.IsBoss || a.healthHaver.IsSubboss;
            if (boss && fire + chill + shock + toxin > 0f) BossScore.OnBossStatus(attacker, false);
            try
            {
                if (fire > 0f && _fire != null) a.ApplyEffect(_fire, 1f);
                if (toxin > 0f && _poison != null) a.ApplyEffect(_poison, 1f);
                if (chill > 0f && _freeze != null && _freeze.FreezeAmount > 0f) a.ApplyEffect(_freeze, chill / _freeze.FreezeAmount);
            }
            catch (Exception e) { Plugin.Log.LogWarning("[status] enemy effect: " + e.Message); }
            if (shock <= 0f) return;
            float cur; _enemyShock.TryGetValue(a, out cur); cur += shock;
            if (cur >= 100f)
            {
                _enemyShock[a] = 0f;
                if (boss) BossScore.OnBossStatus(attacker, true);
                Particles.Burst(a.CenterPosition, new Color(0.7f, 0.95f, 1f), 14, 6f, 0.3f, 0.12f, Particles.Shape.Ring, default, 360f, 0f, 2f, true, -1.5f);
                Sfx.ShockDischarge(a.gameObject);
                PvpHits.DamageEnemy(a, attacker, 22f);
            }
            else _enemyShock[a] = cur;
        }
    }
}
