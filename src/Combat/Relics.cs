/*
 * Looks up relic tuning rows and runs relic effects that fire on gain, kill, shot and roll. Row
 * builds an id-to-row cache from Sheets.Relics on first use, and Value and Value2 read each
 * relic's two tuning numbers with a fallback when the row is missing. Stand punches are queued
 * into the shared _punches list by OnShot and resolved later by Tick, which must run every frame;
 * Tick also drives the hive stings, timed per fighter in _nextSting. PhoenixRise revives a
 * fighter, damages everything close to it and plays the reborn effect.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Data;
using UnityEngine;

namespace GungeonRounds.Combat
{
    public static class Relics
    {
        /// <summary>
        /// Filled once on the first Row call, so rows added to Sheets.Relics afterwards are not
        /// seen; with duplicate ids the later row wins.
        /// </summary>
        static Dictionary<string, RelicsRow> _byId;

        public static RelicsRow Row(string id)
        {
            if (_byId == null)
            { _byId = new Dictionary<string, RelicsRow>(); foreach (var r in Sheets.Relics) _byId[r.Id] = r; }
            // A null id returns null before the lookup, since Dictionary rejects null keys.
            return id != null && _byId.TryGetValue(id, out var x) ? x : null;
        }
        public static float Value(string id, float fallback)
        { var r = Row(id); return r == null ? fallback : r.Value; }
        /// <summary>
        /// Zero counts as unset here, so a sheet cannot make Value2 zero: a row with Value2 0 and a
        /// fallback of 0.35 yields 0.35.
        /// </summary>
        public static float Value2(string id, float fallback)
        { var r = Row(id); return r == null || r.Value2 == 0f ? fallback : r.Value2; }

        /// <summary>
        /// Picks uniformly among relics the fighter does not own yet, and returns null once it owns
        /// all of them.
        /// </summary>
        public static string PickFor(Fighters.Fighter f, System.Random rng)
        {
            var ids = new List<string>();
            foreach (var r in Sheets.Relics) if (!f.HasRelic(r.Id)) ids.Add(r.Id);
            return ids.Count == 0 ? null : ids[rng.Next(ids.Count)];
        }

        public static void OnGained(Fighters.Fighter f, string id)
        {
            Shop.CardEffects.Apply(f);
            Fx.Cosmetics.Refresh(f);
            if (f.HasBody)
            {
                var r = Row(id);
                // An id with no row falls back to a white burst.
                Fx.Particles.Burst(f.Center, r != null ? UI.Gfx.Hex(r.ColorHex) : Color.white, 26, 6f, 0.9f, 0.14f,
                    Fx.Particles.Shape.Dot, Vector2.up, 360f, -2f, 1.5f, true);
                Sfx.RelicReveal(f.Pc.gameObject);
            }
        }

        public static void OnKill(Fighters.Fighter killer, Vector2 at, Fighters.Fighter victim = null, AIActor enemy = null)
        {
            PartFx.OnKill(killer, at);
            RelicFx.OnKill(killer);
            // Errors in Relics2 are logged and swallowed so that blood_rush below still applies.
            try { Relics2.OnKill(killer, at, victim, enemy); }
            catch (Exception ex) { Plugin.Log.LogWarning("[relics2] kill: " + ex.Message); }
            if (killer != null && killer.HasRelic("blood_rush"))
            {
                // Value is the duration and Value2 the bonus, so the defaults give +0.5 speed and
                // fire rate for 3 seconds.
                float dur = Value("blood_rush", 3f), amt = Value2("blood_rush", 0.5f);
                Buffs.Add(killer, BuffKind.Speed, amt, dur);
                Buffs.Add(killer, BuffKind.FireRate, amt, dur);
            }
        }

        public static void OnShot(Fighters.Fighter f, Projectile p)
        {
            // The MaxHp check avoids dividing by zero; at 30 of 100 hp the ratio is 0.3, below
            // 0.35, so damage is multiplied by 1.5.
            if (f.HasRelic("last_stand") && f.MaxHp > 0f && f.Hp / f.MaxHp < Value2("last_stand", 0.35f))
            {
                p.baseData.damage *= Value("last_stand", 1.5f);
                Fx.BulletFx.Tint(p, new Color(1f, 0.45f, 0.15f), 6);
            }
            // Boosts only the first shot fired within the window after a roll; OnRoll clears
            // CapeUsed so each roll grants one boosted shot.
            if (f.HasRelic("hero_cape") && !f.CapeUsed && Time.time - f.LastRollAt < Value2("hero_cape", 1.5f))
            {
                f.CapeUsed = true;
                p.baseData.damage *= Value("hero_cape", 1.5f);
                p.RuntimeUpdateScale(1.25f);
                Fx.BulletFx.Tint(p, new Color(1f, 0.2f, 0.25f), 6);
            }
            // Counted only on the owning client, so the barrage fires on shots 3, 6, 9 and so on.
            if (f.HasRelic("stand") && f.IsMine)
            {
                f.StandCounter++;
                if (f.StandCounter % 3 == 0) StandBarrage(f);
            }
        }

        public static void OnRoll(Fighters.Fighter f) { f.LastRollAt = Time.time; f.CapeUsed = false; }

        static void StandBarrage(Fighters.Fighter f)
        {
            float r = Value2("stand", 4.5f);
            // On boss stages other fighters are never targeted, only enemies.
            var tf = Match.MatchState.IsBossStage ? null : PvpHits.NearestFighter(f.Center, r, f);
            AIActor te = PvpHits.NearestEnemy(f.Center, r);
            // When both are in range the enemy is kept only if it is strictly closer; on a tie the
            // fighter wins.
            if (tf != null && te != null && (te.CenterPosition - f.Center).sqrMagnitude < (PvpHits.BodyCenter(tf) - f.Center).sqrMagnitude) tf = null;
            if (tf == null && te == null) return;
            // Three punches land 0.1 s apart; Te is cleared when a fighter is targeted, so each
            // punch hits one kind of target.
            for (int i = 0; i < 3; i++) _punches.Add(new Punch { A = f, Tf = tf, Te = tf == null ? te : null, At = Time.time + 0.10f * i, I = i });
            Vector2 aim = tf != null ? PvpHits.BodyCenter(tf) : te.CenterPosition;
            Fx.Cosmetics.StandLunge(f, aim);
            Net.Sync.SendFx(f.Slot, Buffs.Fx.StandPunch);
        }

        static readonly List<Punch> _punches = new List<Punch>();
        struct Punch { public Fighters.Fighter A, Tf; public AIActor Te; public float At; public int I; }

        public static void Tick(float dt)
        {
            RelicFx.Tick(dt);
            // Walking backwards lets RemoveAt drop due punches without skipping the next entry.
            for (int i = _punches.Count - 1; i >= 0; i--)
            {
                var hit = _punches[i];
                if (Time.time < hit.At) continue;
                _punches.RemoveAt(i);
                // A due punch is removed even if its attacker can no longer fight or its target
                // has died, so it is simply lost.
                if (hit.A == null || !hit.A.CanFight) continue;
                Vector2 to;
                if (hit.Tf != null && hit.Tf.CanFight)
                {
                    to = PvpHits.BodyCenter(hit.Tf);
                    PvpHits.Direct(hit.A, hit.Tf, Value("stand", 7f), (to - hit.A.Center).normalized * 6f, false, HitKind.Relic);
                }
                else if (hit.Te != null && hit.Te && hit.Te.healthHaver && hit.Te.healthHaver.IsAlive)
                {
                    to = hit.Te.CenterPosition;
                    // Enemies take 1.6 times the fighter damage, 11.2 with the default of 7.
                    PvpHits.DamageEnemy(hit.Te, hit.A, Value("stand", 7f) * 1.6f, false);
                }
                else continue;
                Fx.Particles.Burst(to, new Color(0.8f, 0.6f, 1f), 6, 5f, 0.25f, 0.12f, Fx.Particles.Shape.Dot, Vector2.zero, 360f, 0f, 2f, true);
                Sfx.StandPunch(hit.A.HasBody ? hit.A.Pc.gameObject : null);
                if (hit.I == 1) UI.Hud.WorldText(to + new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), 1f), "ORA!", new Color(0.85f, 0.65f, 1f), 0.6f, 20);
            }
            TickHive(dt);
        }

        static readonly Dictionary<Fighters.Fighter, float> _nextSting = new Dictionary<Fighters.Fighter, float>();
        static void TickHive(float dt)
        {
            // No stings outside a live round or during the duel countdown.
            if (!Match.MatchState.InRound || Match.MatchState.DuelCountdown) return;
            foreach (var f in Match.MatchState.Fighters)
            {
                if (!f.IsMine || !f.CanFight || !f.HasRelic("hive_queen")) continue;
                // A fighter with no entry reads 0, so its first sting comes at once.
                _nextSting.TryGetValue(f, out float nx);
                if (Time.time < nx) continue;
                // Stings every 0.5 s; unlike the stand barrage, a fighter in range is always
                // preferred over a closer enemy.
                _nextSting[f] = Time.time + 0.5f;
                float rng = Value2("hive_queen", 2.2f), dmg = Value("hive_queen", 6f);
                var tf = Match.MatchState.IsBossStage ? null : PvpHits.NearestFighter(f.Center, rng, f);
                AIActor te = PvpHits.NearestEnemy(f.Center, rng);
                if (tf != null)
                {
                    PvpHits.Direct(f, tf, dmg, Vector2.zero, false, HitKind.Relic);
                    Fx.Particles.Burst(PvpHits.BodyCenter(tf), new Color(1f, 0.85f, 0.1f), 4, 3f, 0.25f, 0.08f, Fx.Particles.Shape.Dot);
                    Sfx.BeeSting(f.Pc.gameObject);
                }
                else if (te != null)
                {
                    PvpHits.DamageEnemy(te, f, dmg, false);
                    Fx.Particles.Burst(te.CenterPosition, new Color(1f, 0.85f, 0.1f), 4, 3f, 0.25f, 0.08f, Fx.Particles.Shape.Dot);
                    Sfx.BeeSting(f.Pc.gameObject);
                }
            }
        }

        public static void PhoenixRise(Fighters.Fighter f)
        {
            // Revives to a share of max hp, 50 of 100 with the default, with 1.2 s of
            // invulnerability and burn and toxin cleared.
            f.Hp = f.MaxHp * Value("phoenix", 0.5f);
            f.InvulnUntil = Time.time + 1.2f;
            f.Burn = f.Toxin = 0f;
            float burst = Value2("phoenix", 30f);
            // Burst radius is a fixed 3 units; fighters hit are also pushed away along a knockback
            // vector of length 14.
            foreach (var o in Match.MatchState.Fighters)
                if (o != f && o.CanFight && Vector2.Distance(PvpHits.BodyCenter(o), f.Center) < 3f)
                    PvpHits.Direct(f, o, burst, (PvpHits.BodyCenter(o) - f.Center).normalized * 14f, false, HitKind.Relic);
            foreach (var e in StaticReferenceManager.AllEnemies)
                if (e && e.healthHaver && e.healthHaver.IsAlive && Vector2.Distance(e.CenterPosition, f.Center) < 3f)
                    PvpHits.DamageEnemy(e, f, burst);
            PhoenixEffect(f);
            Net.Sync.SendFx(f.Slot, Buffs.Fx.Phoenix);
        }

        /// <summary>
        /// Sound, particles and text only, and nothing when the fighter has no body; PhoenixRise
        /// plays it locally and also sends the Phoenix fx through Net.Sync.
        /// </summary>
        public static void PhoenixEffect(Fighters.Fighter f)
        {
            if (!f.HasBody) return;
            Sfx.PhoenixRise(f.Pc.gameObject);
            Fx.Particles.Burst(f.Center, new Color(1f, 0.55f, 0.1f), 40, 9f, 0.8f, 0.16f,
                Fx.Particles.Shape.Ember, Vector2.up, 360f, -3f, 2f, true);
            Fx.Particles.Burst(f.Center, new Color(1f, 0.9f, 0.3f), 20, 5f, 1.1f, 0.12f,
                Fx.Particles.Shape.Ember, Vector2.up, 90f, -4f, 1.0f, true);
            UI.Hud.WorldText(f.Center + new Vector2(0, 1.6f), "REBORN!", new Color(1f, 0.6f, 0.15f), 1.6f, 26);
        }
    }
}
