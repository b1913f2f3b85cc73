/*
 * Turns gun prefab data into damage-per-second figures and scales them by each fighter's build to
 * rate offense, survivability and boss difficulty. Gun reads a pickup once through Read, which
 * fills a GunStats record with damage, fire rate, clip, status effects and trait labels, and keeps
 * it in a static cache. Dps combines those stats with multipliers. DpsWith feeds Dps the fighter's
 * build, Offense compares the fighter's best gun with pickup 89, and the Boss methods sum or
 * average fighter ratings over MatchState.Fighters.
 */
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using UnityEngine;

namespace GungeonRounds.Combat
{
    // Rates damage by what the guns actually do, read from the projectile prefabs once and cached.
    public static class Power
    {
        /// <summary>
        /// Keyed by pickup id and never cleared, so a partially filled result from a failed read
        /// stays cached as well.
        /// </summary>
        static readonly Dictionary<int, GunStats> _gunCache = new Dictionary<int, GunStats>();

        public sealed class GunStats
        {
            public int Id;
            public string Name;
            public float Damage;
            public float ShotsPerS;
            /// <summary>
            /// Defaults to 1 so that a gun whose volley is not read still counts as one projectile
            /// per shot.
            /// </summary>
            public int Bullets = 1;
            public int Clip;
            public float Reload;
            public float Speed;
            public float Range;
            public float Spread;
            public ProjectileModule.ShootStyle Style;
            public float ChargeS;
            public bool Fire, Poison, Freeze, Charm, Stun, Electric;
            public bool Explodes, Homing, Slow, Bleed;
            public int Pierce, Bounce;
            public readonly List<string> Traits = new List<string>();
            /// <summary>
            /// Baseline figure with every multiplier at 1 and no extra bullets, filled in once by
            /// Read.
            /// </summary>
            public float Dps;
            public bool IsBeam => Style == ProjectileModule.ShootStyle.Beam;
        }

        /// <summary>
        /// A cache hit returns the same instance to every caller, so changing its fields or its
        /// Traits list changes them for all users of that gun.
        /// </summary>
        public static GunStats Gun(int pickupId)
        {
            GunStats got;
            if (_gunCache.TryGetValue(pickupId, out got)) return got;
            got = Read(pickupId);
            _gunCache[pickupId] = got;
            return got;
        }

        /// <summary>
        /// If the pickup is not a Gun or has no default module, this returns a record holding only
        /// Id, with ShotsPerS and Dps at 0. An exception partway through is logged and the stats
        /// read so far are returned.
        /// </summary>
        static GunStats Read(int pickupId)
        {
            var s = new GunStats { Id = pickupId };
            var g = PickupObjectDatabase.GetById(pickupId) as Gun;
            if (g == null) return s;
            try
            {
                s.Name = g.EncounterNameOrDisplayName;
                var mod = g.DefaultModule;
                if (mod == null) return s;
                s.Style = mod.shootStyle;
                s.Reload = Mathf.Max(0f, g.reloadTime);
                // A non-positive clip size becomes 0, and Dps then applies no reload penalty.
                s.Clip = mod.numberOfShotsInClip > 0 ? mod.numberOfShotsInClip : 0;
                s.Spread = mod.angleVariance;

                Projectile proj = (mod.projectiles != null && mod.projectiles.Count > 0) ? mod.projectiles[0] : null;
                // charge gun: the real shot is at the end (where the fire-delay also is)
                if (mod.shootStyle == ProjectileModule.ShootStyle.Charged && mod.chargeProjectiles != null && mod.chargeProjectiles.Count > 0)
                {
                    // The last charge level is used, and ChargeS takes its charge time.
                    var cp = mod.chargeProjectiles[mod.chargeProjectiles.Count - 1];
                    if (cp != null && cp.Projectile != null) { proj = cp.Projectile; s.ChargeS = cp.ChargeTime; }
                }

                // GuideThenMissile / etc: pellets live in Volley clones, not in module.projectiles
                int pell = 0; float pellDmg = 0f;
                var vol = g.Volley ?? g.RawSourceVolley;
                // Only volleys with two or more modules are counted as pellets, so a single-module
                // volley leaves pell at 0 and the module projectile decides the damage.
                if (vol != null && vol.projectiles != null && vol.projectiles.Count > 1)
                {
                    for (int i = 0; i < vol.projectiles.Count; i++)
                    {
                        var m = vol.projectiles[i];
                        if (m == null) continue;
                        // In a tiered volley only modules whose clone source index, or their own
                        // index when not a clone, is 0 are counted.
                        if (vol.ModulesAreTiers && (m.CloneSourceIndex >= 0 ? m.CloneSourceIndex : i) != 0) continue; // one tier = one shot
                        Projectile p = (m.projectiles != null && m.projectiles.Count > 0) ? m.projectiles[0] : (m.chargeProjectiles != null && m.chargeProjectiles.Count > 0 ? m.chargeProjectiles[m.chargeProjectiles.Count - 1].Projectile : null);
                        if (p == null) continue;
                        pell++; pellDmg += p.baseData.damage;
                    }
                }
                if (proj != null)
                {
                    // With two or more pellets the damage is their mean, e.g. pellets of 5, 5 and
                    // 8 give 6, and Bullets becomes 3, so one shot is worth 18.
                    s.Damage = pell > 1 ? pellDmg / pell : proj.baseData.damage;
                    s.Speed = proj.baseData.speed;
                    s.Range = proj.baseData.range;
                    s.Fire = proj.AppliesFire;
                    s.Poison = proj.AppliesPoison;
                    s.Freeze = proj.AppliesFreeze;
                    s.Charm = proj.AppliesCharm;
                    s.Stun = proj.AppliesStun;
                    s.Slow = proj.AppliesSpeedModifier;
                    s.Bleed = proj.AppliesBleed;
                    s.Electric = (proj.damageTypes & CoreDamageTypes.Electric) == CoreDamageTypes.Electric;
                    var em = proj.GetComponent<ExplosiveModifier>();
                    s.Explodes = em != null && em.doExplosion;
                    var pm = proj.GetComponent<PierceProjModifier>();
                    s.Pierce = pm != null ? pm.penetration : 0;
                    var bm = proj.GetComponent<BounceProjModifier>();
                    s.Bounce = bm != null ? bm.numberOfBounces : 0;
                    s.Homing = proj.GetComponent<HomingModifier>() != null;
                }
                // A pell count of 0 or 1 still gives one bullet.
                s.Bullets = Mathf.Max(1, pell);

                // shots per second straight off the clock
                s.ShotsPerS = ShotsPerSecond(mod, s.ChargeS);
                s.Dps = Dps(s, 1f, 1f, 1f, 1f, 0);
                Traits(s);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("[power] gun " + pickupId + ": " + e.Message); }
            return s;
        }

        /// <summary>
        /// The cooldown is floored at 0.02 s. Semi-auto with 0.1 s cooldown gives 1/0.16 = 6.25; a
        /// 3-shot burst with 0.05 s between shots and 0.3 s cooldown gives 3/(2*0.05+0.3) = 7.5; a
        /// charge of 1 s with 0.2 s cooldown gives about 0.83; automatic with 0.1 s gives 10.
        /// </summary>
        static float ShotsPerSecond(ProjectileModule mod, float charge)
        {
            float cd = Mathf.Max(0.02f, mod.cooldownTime);
            switch (mod.shootStyle)
            {
                case ProjectileModule.ShootStyle.SemiAutomatic:
                    return 1f / Mathf.Max(cd, 0.16f);                                 // normal min fire delay
                case ProjectileModule.ShootStyle.Burst:
                {
                    int shots = Mathf.Max(1, mod.burstShotCount);
                    float burst = (shots - 1) * Mathf.Max(0.02f, mod.burstCooldownTime) + Mathf.Max(cd, 0.16f);
                    return shots / burst;
                }
                case ProjectileModule.ShootStyle.Charged:      return 1f / (Mathf.Max(0.1f, charge) + cd);
                case ProjectileModule.ShootStyle.Beam:         return 1f;
                default:                                       return 1f / cd;        // automatic + everything else
            }
        }

        // damage x bullets x (shots/s) x fire factor, where fire factor folds in reload + magazine
        public static float Dps(GunStats st, float dmgMult, float rateMult, float reloadMult, float clipMult, int extraBullets)
        {
            // A gun with no fire rate, which includes any unread gun, rates 0.
            if (st == null || st.ShotsPerS <= 0f) return 0f;
            float beamShare = 1f;
            // Beams turn extra bullets into a count and a damage share through
            // PowerCurve.BeamExtras. Other styles clamp negative extras to 0.
            int extras = st.IsBeam ? Shop.PowerCurve.BeamExtras(extraBullets, out beamShare) : Mathf.Max(0, extraBullets);
            // Each extra bullet counts as 0.85 of a full one.
            float perShot = st.Damage * dmgMult * beamShare * (st.Bullets + extras * 0.85f);
            // The fire-rate multiplier is floored at 0.1 so a debuff can never stop or reverse
            // fire.
            float shotsPerS = st.ShotsPerS * Mathf.Max(0.1f, rateMult);
            // A beam's "damage" is per second already
            if (st.IsBeam) return perShot * Mathf.Max(0.1f, rateMult);
            float dps = perShot * shotsPerS;
            // Example: 10 damage at 5 shots/s is 50; a 10-round clip empties in 2 s, and with a 1
            // s reload the result is 50*2/3, about 33.3.
            if (st.Clip > 0 && st.Reload > 0f)
            {
                // The scaled clip is kept at one shot or more.
                float mag = Mathf.Max(1f, st.Clip * clipMult) / shotsPerS;
                float rel = st.Reload * reloadMult;
                dps *= mag / (mag + rel);                       // share of time spent firing, not reloading
            }
            return dps;
        }

        /// <summary>
        /// Appends tags and does not clear the list, so it relies on being called once per cached
        /// record. Semi-automatic guns get no fire-mode tag.
        /// </summary>
        static void Traits(GunStats st)
        {
            var t = st.Traits;
            if (st.IsBeam) t.Add("BEAM");
            else if (st.Style == ProjectileModule.ShootStyle.Charged) t.Add("CHARGE " + st.ChargeS.ToString("0.#") + "s");
            else if (st.Style == ProjectileModule.ShootStyle.Automatic) t.Add("AUTO");
            else if (st.Style == ProjectileModule.ShootStyle.Burst) t.Add("BURST");
            if (st.Bullets > 1) t.Add(st.Bullets + " PELLETS");
            if (st.Explodes) t.Add("EXPLODES");
            if (st.Fire) t.Add("BURNS");
            if (st.Poison) t.Add("POISONS");
            if (st.Freeze) t.Add("FREEZES");
            if (st.Electric) t.Add("ELECTRIC");
            if (st.Charm) t.Add("CHARMS");
            if (st.Stun) t.Add("CONCUSSIVE");
            if (st.Slow) t.Add("SLOWS");
            if (st.Bleed) t.Add("BLEEDS");
            if (st.Homing) t.Add("HOMING");
            if (st.Pierce > 0) t.Add("PIERCES");
            if (st.Bounce > 0) t.Add("BOUNCES");
            // The speed tags exclude each other, and a speed of 0 gets neither.
            if (st.Speed >= 35f) t.Add("FAST SHOTS");
            else if (st.Speed > 0f && st.Speed <= 10f) t.Add("SLOW SHOTS");
            if (st.Clip >= 40) t.Add("BIG CLIP");
            if (st.Spread >= 15f && st.Bullets == 1) t.Add("WILD SPREAD");
            // Needs tight spread and a speed of 20 or more, and is never given to beams.
            if (st.Spread <= 2f && st.Speed >= 20f && !st.IsBeam) t.Add("ACCURATE");
        }

        // === fighter-level multipliers ===
        public static float DamageMult(Fighter f)
        {
            // The power curve, the gun build and the devil_horns relic multiply together.
            float m = Shop.PowerCurve.Damage(f);
            m *= Shop.GunBuild.For(f).DamageMult;
            if (f.HasRelic("devil_horns")) m *= Relics.Value("devil_horns", 1.25f);
            return m;
        }
        /// <summary>
        /// Each card's column value is raised to the number of copies held, e.g. 1.1 held twice
        /// gives 1.21. Unknown card ids are skipped.
        /// </summary>
        public static float CardMult(Fighter f, System.Func<CardsRow, float> col)
        {
            float m = 1f;
            foreach (var kv in f.Cards)
            {
                var c = Shop.CardEffects.Card(kv.Key);
                if (c != null) m *= Mathf.Pow(col(c), kv.Value);
            }
            return m;
        }
        public static int ExtraBullets(Fighter f) { return Shop.PowerCurve.ExtraBullets(f); }

        // What this fighter does with the given gun, build included. Used for offense rating.
        public static float DpsWith(Fighter f, int gunId)
        {
            var st = Gun(gunId);
            // Without a fighter the cached baseline is returned.
            if (f == null) return st.Dps;
            var build = Shop.GunBuild.For(f);
            float v = Dps(st, DamageMult(f), Shop.PowerCurve.FireRate(f), Shop.PowerCurve.Reload(f), Shop.PowerCurve.Clip(f), ExtraBullets(f));
            // Spreads the crit over its interval: CritMult 2 every 4 shots gives 1.25.
            if (build.CritEvery > 0) v *= 1f + (build.CritMult - 1f) / build.CritEvery;
            // An explosion every N shots adds 0.6/N, so every 3 shots gives 1.2.
            if (build.ExplodeEvery > 0) v *= 1f + 0.6f / build.ExplodeEvery;
            if (build.HasStatus) v *= 1.15f;
            // Split 2 gives 1 + 0.25*2*0.4 = 1.2; Chain 2 below gives 1 + 0.3*2*0.5 = 1.3.
            if (build.Split > 0) v *= 1f + 0.25f * build.Split * 0.4f;
            if (build.Chain > 0) v *= 1f + 0.3f * build.Chain * 0.5f;
            return v;
        }

        /// How much damage this fighter can put out vs the plain starter pistol.
        public static float Offense(Fighter f)
        {
            // Floored at 1 so the ratio can't blow up if the pistol rates 0.
            float baseD = Mathf.Max(1f, Gun(89).Dps);                                   // Regular Old Gun is the neutral floor pistol.
            float d = DpsWith(f, 89);
            // The result is the best of the pistol and every gun the fighter owns.
            foreach (int id in f.Guns) d = Mathf.Max(d, DpsWith(f, id));                 // plus their spares
            return d / baseD;
        }
        /// How long this fighter survives.
        public static float Toughness(Fighter f)
        {
            // Max HP measured against 100 plus the stage HP bonus, then raised by lifesteal and
            // card regen. iron_skin divides by its value, so the default 0.85 gives about 1.18
            // times. The result is floored at 0.5.
            float ehp = FighterHealth.MaxHpFor(f) / Mathf.Max(1f, 100f + Shop.PowerCurve.StageHp);
            ehp *= 1f + Shop.PowerCurve.Lifesteal(f) * 1.5f + FighterHealth.CardSum(f, c => c.RegenHpPerS) * 0.08f;
            if (f.HasRelic("iron_skin")) ehp /= Relics.Value("iron_skin", 0.85f);
            return Mathf.Max(0.5f, ehp);
        }

        /// Boss HP multiplier for the current lobby. Each player's offense, damped by
        /// a 0.7 power and clamped to 1..30, is summed.
        public static float BossHpMult()
        {
            float off = 0f; int n = 0;
            // Each fighter adds their offense, taken as at least 1, raised to 0.7 and clamped to
            // 1..30. Offenses 1 and 8 add 1 + 4.29 = 5.29.
            foreach (var f in MatchState.Fighters) { n++; off += Mathf.Clamp(Mathf.Pow(Mathf.Max(1f, Offense(f)), 0.7f), 1f, 30f); }
            // With no fighters this is 0.75; the example above gives 0.75 + 0.45*5.29, about 3.13.
            return 0.75f + 0.45f * Mathf.Max(1f, off) * (n > 0 ? 1f : 0f);
        }
        public static float BossToughnessMult()
        {
            float sum = 0f; int n = 0;
            foreach (var f in MatchState.Fighters) { sum += Toughness(f); n++; }
            if (n == 0) return 1f;
            // The square root of mean toughness, clamped to 1..1.5, e.g. a mean of 1.69 gives 1.3.
            return Mathf.Clamp(Mathf.Sqrt(sum / n), 1f, 1.5f);
        }
        public static float BossThreat()
        {
            float th = 0f; int n = 0;
            // Each fighter adds the square root of offense times toughness. The mean is clamped to
            // 1..1.8, and 1 is returned with no fighters.
            foreach (var f in MatchState.Fighters) { th += Mathf.Sqrt(Mathf.Max(1f, Offense(f)) * Toughness(f)); n++; }
            return n > 0 ? Mathf.Clamp(th / n, 1f, 1.8f) : 1f;
        }
    }
}
