/*
 * Turns a fighter's owned cards, relics, met synergies and ascensions into one GunBuild of effect
 * values, and builds gun shop offers, prices and the in-game loadout from data rows. GunBuild.For
 * computes a build the first time a fighter is asked for and returns that same instance until
 * Invalidate or InvalidateAll drops it, so code that changes a fighter's cards, relics or level
 * must invalidate first. Compute sums the card values, then adds relics, synergies and ascensions,
 * and finally shapes every sum through PowerCurve. GunShop reads builds for coupon prices and
 * projectile looks, and ApplyLoadout rebuilds the player's inventory from the fighter's gun list
 * before handing over to CardEffects.Apply.
 */
using System;
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Combat;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using UnityEngine;

namespace GungeonRounds.Shop
{
    // THE BUILD. A fighter's cards, synergies, relics and ascensions summed into one set of
    // effects, cached per fighter until invalidated.
    public sealed class GunBuild
    {
        // Summed per-card effects; multi-copy stacks diminish past their knee.
        public float Burn, Chill, Shock, Toxin, Grow, Homing, Guidance, RollDamage, BlankHeal, BlankShield, CritMult;
        /// <summary>
        /// The counts and "every N" intervals below are filled in from the summed rates by
        /// PowerCurve at the end of Compute.
        /// </summary>
        public int ExplodeEvery, CritEvery, Split, Chain, RollNova, BlankCharges, BlankNova, ProjFrom, SoundFrom;
        public bool RollReload;
        public int Burst, StunEvery, SingularityEvery;
        public float Execute, FirstShot, LastShot, PointBlank, Wave, Accel, Spinup, ReloadBoost, KillBlast, StatusBonus;
        public float SentryS, HpPerShot, Orbit;
        public float Vamp, BlankReflect, RollTeleport;
        public float AutoShieldS, Thorns, RollGhostS, PickupRadius, Interest, KillHeal, RushOnHit, FrontShield;
        public bool Phase, Boomerang, NoReload, Mirror, RollGlide;
        /// <summary>
        /// Copy counts of the cards that set each flag; Compute uses them to scale the flag's
        /// strength.
        /// </summary>
        public int MirrorN, PhaseN, BoomerangN, OrbitN, NoReloadN, RollReloadN;
        public int SpinN, WaveN, AccelN, GrowN, BurstN;
        public int FirstN, LastN, SwapN;
        public int Bounces, Pierce;
        public float RollReloadCd, InterestCap;
        /// <summary>
        /// Each Compute takes the next value of the static _serial, so a recomputed build can be
        /// told apart from the one it replaced.
        /// </summary>
        public int TotalCards, Serial;
        static int _serial;
        public int ExtraProjectiles, TotalExtra;
        public float BouncesAdd, Regen;

        // Copies per card effect key.
        public readonly Dictionary<string, int> FxN = new Dictionary<string, int>();
        /// <summary>
        /// Returns the summed copies of all cards sharing this effect key, or 0 when no owned card
        /// has it.
        /// </summary>
        public int Fx(string key) { int n; return FxN.TryGetValue(key, out n) ? n : 0; }
        /// <summary>
        /// Compute only adds a key for a card with a positive copy count and an Fx other than empty
        /// or "none".
        /// </summary>
        public bool Has(string key) { return FxN.ContainsKey(key); }
        public bool HasStatus { get { return Burn > 0 || Chill > 0 || Shock > 0 || Toxin > 0; } }

        static readonly string[] RarityOrder = { "common", "uncommon", "rare", "epic", "legendary" };
        public static int RarityRank(string r)
        {
            // Unknown or null rarities give -1 here and so rank 0, the same as common.
            int i = Array.IndexOf(RarityOrder, r);
            return i >= 0 ? i : 0;
        }

        // Per-fire status stacks (10 damage = 1 stack, scaled by strength).
        public void StacksFor(float dmg, out float burn, out float chill, out float shock, out float toxin)
        {
            // Example: 25 damage with StatusPower 1.2 gives k = 3, so Burn 0.5 applies 1.5 burn
            // stacks.
            float k = dmg / 10f * StatusPower;
            burn = Burn * k; chill = Chill * k; shock = Shock * k; toxin = Toxin * k;
        }
        /// <summary>
        /// Neutral defaults; Compute overwrites every one of them.
        /// </summary>
        public float BlankRechargeMult = 1, ExplodePower = 1, StunPower = 1, SingularityPower = 1;
        public float ChainMult = 1, ReturnMult = 1, OrbitFling = 1, MirrorMult = 1, GrowMax = 1;
        public readonly Dictionary<string, List<CardsRow>> SlotParts = new Dictionary<string, List<CardsRow>>();
        /// <summary>
        /// Color.clear has alpha 0; Compute only sets a visible colour when at least one tint
        /// string parses.
        /// </summary>
        public Color Tint = Color.clear;
        public Color Trail = Color.clear;          // the gun's own trail
        public float DamageMult = 1f;              // product of the met synergies and ascensions
        public float StatusPower = 1f;             // soft strength multiplier from damage and fire rate
        public readonly List<SynergiesRow> Synergies = new List<SynergiesRow>();      // the ones met, for the HUD
        public readonly List<AscensionsRow> Ascensions = new List<AscensionsRow>();
        public float Armor = 1f, FireRateMult = 1f;
        /// <summary>
        /// Compute replaces an entry when the new card is at least as rare, so among equally rare
        /// cards the later one in iteration wins.
        /// </summary>
        public readonly Dictionary<string, CardsRow> Slots = new Dictionary<string, CardsRow>();  // one per cosmetic slot — the rarest

        /// <summary>
        /// Keyed by Fighter reference; entries stay until invalidated, and nothing here bounds the
        /// size.
        /// </summary>
        static readonly Dictionary<Fighter, GunBuild> _cache = new Dictionary<Fighter, GunBuild>();
        public static GunBuild For(Fighter f)
        {
            // A null fighter gets a fresh all-default build that is not cached.
            if (f == null) return new GunBuild();
            GunBuild b;
            if (!_cache.TryGetValue(f, out b)) { b = Compute(f); _cache[f] = b; }
            return b;
        }
        public static void Invalidate(Fighter f) { if (f != null) _cache.Remove(f); }
        public static void InvalidateAll() { _cache.Clear(); }

        // Sum of a stat plus its strongest single value, which sets the knee of the curve.
        struct Acc
        {
            public float Sum;
            public float One;
            /// <summary>
            /// Zero values and non-positive copy counts are ignored, so they never become the
            /// strongest single value.
            /// </summary>
            public void Add(float v, int n)
            {
                if (v == 0f || n <= 0) return;
                Sum += v * n;
                // One keeps the single value of greatest magnitude with its sign, regardless of
                // how many copies it came with.
                if (Mathf.Abs(v) > Mathf.Abs(One)) One = v;
            }
            public float Curved(float kneeCopies = 2f)
            {
                // Non-positive sums pass through unshaped; otherwise the knee is the strongest
                // single value times kneeCopies, e.g. strongest 0.5 with knee 2 gives Curve(sum,
                // 1.0).
                return Sum <= 0f ? Sum : PowerCurve.Curve(Sum, Mathf.Abs(One) * kneeCopies);
            }
        }

        // Multi-copy effects diminish past the knee so huge stacks don't run away.
        static GunBuild Compute(Fighter f)
        {
            Hang.At = "GunBuild.Compute";
            var b = new GunBuild { Serial = ++_serial };
            Color tintSum = Color.clear, trailSum = Color.clear; float tintW = 0, trailW = 0;
            // Start below the lowest rank so a card of any rarity, even common, can set the
            // projectile or sound source.
            int projFrom = -1, soundFrom = -1;
            Acc burn = default(Acc), chill = default(Acc), shock = default(Acc), toxin = default(Acc);
            Acc grow = default(Acc), homing = default(Acc), guidance = default(Acc), rollDmg = default(Acc);
            Acc blankHeal = default(Acc), blankShield = default(Acc), kill = default(Acc), kheal = default(Acc), thorns = default(Acc);
            Acc rush = default(Acc), fshield = default(Acc), accelA = default(Acc), spinA = default(Acc), waveA = default(Acc), orbitA = default(Acc);
            Acc reflA = default(Acc), teleA = default(Acc), ghostA = default(Acc), pickA = default(Acc), interA = default(Acc);
            float mSplit = 0, mChain = 0, burst = 0, mRollNova = 0, mBlankNova = 0, crit = 0;
            float rechd = 0, slow = 0, slowMax = 0;
            float execute = 0, firstV = 0, lateV = 0, pointBlank = 0, reload = 0, statusPow = 0;
            float explodeRate = 0, critRate = 0, stunRate = 0, sing = 0;
            float sentryW = 0, sentryW1 = 0, shieldW = 0, shieldW1 = 0, hpPow = 0;
            float pAdd = 0, mBounceAdd = 0, mPierceAdd = 0;
            int interN = 0;
            foreach (var kv in f.Cards)
            {
                var c = CardEffects.Card(kv.Key);
                // Unknown card ids and zero or negative counts add nothing, not even to
                // TotalCards.
                if (c == null || kv.Value <= 0) continue;
                int copies = kv.Value;   // how many of THIS card
                    b.TotalCards += copies;
                    // TryGetValue leaves curr at 0 for a new key, so this both creates and
                    // increments.
                    if (!string.IsNullOrEmpty(c.Fx) && c.Fx != "none") { int curr; b.FxN.TryGetValue(c.Fx, out curr); b.FxN[c.Fx] = curr + copies; }
                    burn.Add(c.Burn, copies); chill.Add(c.Chill, copies); shock.Add(c.Shock, copies); toxin.Add(c.Toxin, copies); grow.Add(c.Grow, copies);
                    homing.Add(c.Homing, copies); guidance.Add(c.Guidance, copies);
                    mSplit += c.Split * copies; mChain += c.Chain * copies;
                    pAdd += c.ExtraProjectiles * copies;
                    mBounceAdd += c.BouncesAdd * copies;
                    mPierceAdd += c.PierceAdd * copies;
                    rollDmg.Add(c.RollDamage, copies); mRollNova += c.RollNova * copies;
                    if (c.RollReload > 0) { b.RollReload = true; b.RollReloadN += copies; }
                    blankHeal.Add(c.BlankHeal, copies); blankShield.Add(c.BlankShield, copies); b.BlankCharges += c.BlankCharges * copies; mBlankNova += c.BlankNova * copies;
                    // A factor below 1 speeds the recharge and becomes extra rate, e.g. 0.5 gives
                    // 1/0.5 - 1 = 1 per copy; a factor of exactly 1 or at most 0 is ignored.
                    if (c.BlankRecharge > 0 && c.BlankRecharge < 1) rechd += (1f / c.BlankRecharge - 1f) * copies;
                    else if (c.BlankRecharge > 1)
                    {
                        // A factor above 1 slows the recharge; slowMax keeps the largest single
                        // slowdown so the later softening is relative to it.
                        slow += (c.BlankRecharge - 1f) * copies;
                        if (c.BlankRecharge - 1f > slowMax) slowMax = c.BlankRecharge - 1f;
                    }
                    // "Every N shots" is turned into a per-shot rate so cards add up, e.g. two
                    // copies of every 4 give 0.5; PowerCurve.Every turns it back into an interval.
                    if (c.ExplodeEvery > 0) explodeRate += (float)copies / c.ExplodeEvery;
                    if (c.CritEvery > 0) critRate += (float)copies / c.CritEvery;
                    int rr = RarityRank(c.Rarity);
                    // Strictly rarer cards take over, so among equally rare cards the first one
                    // met keeps the projectile.
                    if (c.ProjFrom > 0 && rr > projFrom) { projFrom = rr; b.ProjFrom = c.ProjFrom; }
                    if (c.SoundFrom > 0 && rr > soundFrom) { soundFrom = rr; b.SoundFrom = c.SoundFrom; }
                    Color tc;
                    // Tints are averaged weighted by copies; strings that fail to parse are
                    // skipped.
                    if (c.Tint != "none" && ColorUtility.TryParseHtmlString(c.Tint, out tc)) { tintSum += tc * copies; tintW += copies; }
                    if (c.Trail != "none" && ColorUtility.TryParseHtmlString(c.Trail, out tc)) { trailSum += tc * copies; trailW += copies; }
                    CardsRow prevSlot;
                    if (!b.Slots.TryGetValue(c.Part, out prevSlot) || RarityRank(c.Rarity) >= RarityRank(prevSlot.Rarity)) b.Slots[c.Part] = c;
                    List<CardsRow> partStack;
                    // Each distinct card is listed once per slot, however many copies are owned.
                    if (!b.SlotParts.TryGetValue(c.Part, out partStack)) { partStack = new List<CardsRow>(); b.SlotParts[c.Part] = partStack; }
                    partStack.Add(c);
                    if (c.Burst > 0) { burst += c.Burst * copies; b.BurstN += copies; }
                    if (c.StunEvery > 0) stunRate += (float)copies / c.StunEvery;
                    if (c.SingularityEvery > 0) sing += (float)copies / c.SingularityEvery;
                    execute += c.Execute * copies;
                    pointBlank += c.PointBlank * copies;
                    statusPow += c.StatusBonus * copies;
                    if (c.FirstShot > 0) { firstV += c.FirstShot * copies; b.FirstN += copies; }
                    if (c.LastShot > 0) { lateV += c.LastShot * copies; b.LastN += copies; }
                    if (c.ReloadBoost > 0) { reload += c.ReloadBoost * copies; b.SwapN += copies; }
                    // Wave and orbit feed the accumulator with a count of 1, so only the strongest
                    // single value matters and copies only raise WaveN and OrbitN.
                    if (c.Wave > 0) { waveA.Add(c.Wave, 1); b.WaveN += copies; }
                    if (c.Accel > 0) { accelA.Add(c.Accel, copies); b.AccelN += copies; }
                    if (c.Spinup > 0) { spinA.Add(c.Spinup, copies); b.SpinN += copies; }
                    if (c.Grow > 0) { b.GrowN += copies; }
                    kill.Add(c.KillBlast, copies);
                    crit += c.CritBonus * copies;
                    // SentryS is a period, so copies/period is a rate; two copies of 10 give
                    // sentryW 0.2 and sentryW1 0.1, shaped later into 1/(0.1 + Curve(0.1, 0.1)).
                    if (c.SentryS > 0) { sentryW += copies / c.SentryS; sentryW1 = Mathf.Max(sentryW1, 1f / c.SentryS); }
                    // Each card's value is divided by a term that grows with its copies rather
                    // than multiplied by them.
                    if (c.HpPerShot > 0) hpPow += c.HpPerShot / (1f + 0.5f * PowerCurve.Extra(copies));
                    if (c.Orbit > 0) { orbitA.Add(c.Orbit, 1); b.OrbitN += copies; }
                    b.Vamp += c.Vamp * copies; reflA.Add(c.BlankReflect, copies); teleA.Add(c.RollTeleport, copies);
                    if (c.AutoShieldS > 0) { shieldW += copies / c.AutoShieldS; shieldW1 = Mathf.Max(shieldW1, 1f / c.AutoShieldS); }
                    thorns.Add(c.Thorns, copies); ghostA.Add(c.RollGhostS, copies); pickA.Add(c.PickupRadius, copies);
                    // interN counts interest copies for the cap at the end; interA carries the
                    // values.
                    if (c.Interest > 0) { interN += copies; }
                    interA.Add(c.Interest, copies);
                    kheal.Add(c.KillHeal, copies);
                    rush.Add(c.RushOnHit, copies); fshield.Add(c.FrontShield, copies);
                    if (c.Phase > 0) { b.Phase = true; b.PhaseN += copies; }
                    if (c.Boomerang > 0) { b.Boomerang = true; b.BoomerangN += copies; }
                    if (c.NoReload > 0) { b.NoReload = true; b.NoReloadN += copies; }
                    if (c.Mirror > 0) { b.Mirror = true; b.MirrorN += copies; }
                    if (c.RollGlide > 0) b.RollGlide = true;
            }
            // Each slot's stack, rarest first.
            foreach (var sp in b.SlotParts) sp.Value.Sort((x, y) => RarityRank(y.Rarity).CompareTo(RarityRank(x.Rarity)));
            // Echo adds one crit per Value2 shots, default 4, never more often than every shot.
            if (f.HasRelic("echo")) critRate += 1f / Mathf.Max(1f, Relics.Value2("echo", 4f));
            // Relic homing goes straight into Sum without touching One; homing is shaped with a
            // fixed knee anyway.
            if (f.HasRelic("third_eye")) homing.Sum += 0.5f;
            if (f.HasRelic("hive_queen"))
            {
                // Relic and synergy projectiles collect in ExtraProjectiles and are merged with
                // card projectiles into TotalExtra.
                b.ExtraProjectiles++;
                homing.Sum += 0.5f;
                // Only used when no card picked a projectile source.
                if (b.ProjFrom == 0) b.ProjFrom = 14;
            }
            // Synergies: every card of the set must be owned.
            float stMul = 1f;
            foreach (var s in Data.Sheets.Synergies)
            {
                bool met = true;
                // A synergy is met when every listed card has a positive count; one with an empty
                // list is always met.
                foreach (var need in s.Cards) if (f.CardCount(need) <= 0) { met = false; break; }
                if (!met) continue;
                b.Synergies.Add(s);
                b.DamageMult *= s.Damage; b.ExtraProjectiles += s.ExtraProjectiles; stMul *= s.StatusMult;
                mChain += s.Chain; crit += s.CritMultAdd;
                if (s.ExplodeEvery > 0) explodeRate += 1f / s.ExplodeEvery;
                // Synergies override the card choice regardless of rarity, and a later met synergy
                // overrides an earlier one.
                if (s.ProjFrom > 0) b.ProjFrom = s.ProjFrom;
                if (s.SoundFrom > 0) b.SoundFrom = s.SoundFrom;
                Color tc;
                // Each met synergy tint weighs as much as two card copies.
                if (s.Tint != "none" && ColorUtility.TryParseHtmlString(s.Tint, out tc)) { tintSum += tc * 2f; tintW += 2f; }
            }
            // Ascensions: level-earned permanent effects.
            foreach (var a in Combat.Ascensions.For(f))
            {
                b.Ascensions.Add(a);
                b.DamageMult *= a.Damage; b.ExtraProjectiles += a.ExtraProjectiles; stMul *= a.StatusMult;
                mChain += a.Chain; crit += a.CritMultAdd;
                b.BouncesAdd += a.BouncesAdd; b.Regen += a.Regen; b.Armor *= a.Armor; b.FireRateMult *= a.FireRate;
                // Each ascension adds its roll damage once, so it also competes for the strongest
                // single value.
                rollDmg.Add(a.RollDamage, 1);
                if (a.SingularityEvery > 0) sing += 1f / a.SingularityEvery;
            }
            // The synergy and ascension status multiplier applies after the curve, so it is not
            // diminished.
            b.Burn = burn.Curved(2f) * stMul;
            b.Chill = chill.Curved(2f) * stMul;
            b.Shock = shock.Curved(2f) * stMul;
            b.Toxin = toxin.Curved(2f) * stMul;
            b.Homing = PowerCurve.Curve(homing.Sum, 1.50f);
            b.Guidance = PowerCurve.Curve(guidance.Sum, 1f);
            b.RollDamage = rollDmg.Curved(2f);
            b.BlankHeal = blankHeal.Curved(2f);
            b.BlankShield = blankShield.Curved(2f);
            b.KillBlast = kill.Curved(2f);
            b.KillHeal = kheal.Curved(2f);
            b.Thorns = thorns.Curved(2f);
            b.RushOnHit = rush.Curved(2f);
            // Slowing cards raise the numerator and speeding cards raise the denominator; with
            // neither, the multiplier stays 1.
            b.BlankRechargeMult = (1f + PowerCurve.Soften(slow, slowMax)) / (1f + PowerCurve.Curve(rechd, 1f));
            b.Accel = accelA.Curved(1f);
            b.Spinup = spinA.Curved(1f);
            // Strongest single wave value, raised as extra copies add up; it is 0 when no wave
            // card is owned.
            b.Wave = waveA.One * (1 + .35f * PowerCurve.Extra(b.WaveN));
            b.Orbit = orbitA.One; b.OrbitFling = 1f + .3f * PowerCurve.Extra(b.OrbitN);
            // MirrorMult only grows once more than three mirror copies are owned.
            b.ReturnMult = 1f + .3f * PowerCurve.Extra(b.BoomerangN); b.MirrorMult = b.MirrorN > 3 ? 1f + .25f * PowerCurve.Curve(b.MirrorN - 3, 2f) : 1f;
            b.BlankReflect = reflA.Curved(1f);
            b.RollTeleport = teleA.Curved(1f);
            b.RollGhostS = ghostA.Curved(1f);
            b.PickupRadius = pickA.Curved(1f);
            // Capped at 360 however many front shield cards stack.
            b.FrontShield = Mathf.Min(360f, fshield.Curved(1f));
            b.Interest = interA.Curved(2f);
            b.InterestCap = 30f * (1f + PowerCurve.Extra(interN));
            b.HpPerShot = hpPow;
            // The base cooldown of 3 shrinks as roll reload copies add up.
            b.RollReloadCd = 3f / (1f + .50f * PowerCurve.Extra(b.RollReloadN));
            // Left at 0 without sentry cards; otherwise the fastest single sentry counts in full
            // and the rest of the rate is curved against it.
            if (sentryW > 0) b.SentryS = 1f / (sentryW1 + PowerCurve.Curve(sentryW - sentryW1, sentryW1));
            if (shieldW > 0) b.AutoShieldS = 1f / (shieldW1 + PowerCurve.Curve(shieldW - shieldW1, shieldW1));
            b.Grow = grow.Curved(1f);
            b.GrowMax = b.GrowN > 0 ? 1f + PowerCurve.Curve(2 * b.GrowN, 2f) : 3f;
            // Card projectiles plus the relic, synergy and ascension ones; ExtraProjectiles itself
            // stays the non-card part.
            b.TotalExtra = PowerCurve.Count(pAdd + b.ExtraProjectiles, 2f);
            b.Bounces = PowerCurve.Count(mBounceAdd + b.BouncesAdd, 2f);
            b.Pierce = PowerCurve.Count(mPierceAdd + PowerCurve.Extra(b.PhaseN), 1f);
            b.Split = PowerCurve.Count(mSplit, 2f);
            // The chain count is capped at 6, and Limit reports a ChainMult for that cap.
            b.Chain = PowerCurve.Limit(PowerCurve.Count(mChain, 2f), 6, out b.ChainMult);
            b.Burst = PowerCurve.Count(burst, 2f); b.RollNova = PowerCurve.Count(mRollNova, 8f); b.BlankNova = PowerCurve.Count(mBlankNova, 8f);
            float critPower;
            // Each summed rate becomes an interval in shots, at least the given minimum, with a
            // power multiplier out for the rest.
            b.ExplodeEvery = PowerCurve.Every(explodeRate, 1, out b.ExplodePower);
            b.CritEvery = PowerCurve.Every(critRate, 1, out critPower);
            b.StunEvery = PowerCurve.Every(stunRate, 2, out b.StunPower);
            b.SingularityEvery = PowerCurve.Every(sing, 3, out b.SingularityPower);
            // Base crit multiplier 2 plus the curved bonus, times the power reported for the crit
            // interval.
            b.CritMult = (2f + PowerCurve.Curve(crit, 0.5f)) * critPower;
            b.Execute = PowerCurve.Curve(execute, 0.6f);
            b.PointBlank = PowerCurve.Curve(pointBlank, 0.6f);
            b.StatusBonus = PowerCurve.Curve(statusPow, 0.6f);
            b.FirstShot = PowerCurve.Curve(firstV, 2f); b.LastShot = PowerCurve.Curve(lateV, 2f); b.ReloadBoost = PowerCurve.Curve(reload, 2f);
            float fdmg = b.DamageMult * (f.HasRelic("devil_horns") ? Relics.Value("devil_horns", 1.25f) : 1f)
                       * PowerCurve.Damage(f);
            float fspd = PowerCurve.FireRate(f);
            // Damage is raised to 0.8 and the inverse of the fire rate value to 0.5, each floored
            // at 1; the fire rate value is floored at 0.05 to avoid division blow-up.
            float fpow = Mathf.Pow(Mathf.Max(1, fdmg), 0.8f) * Mathf.Pow(Mathf.Max(1f, 1f / Mathf.Max(.05f, fspd)), 0.5f);
            // Example: fdmg 2 and fspd 1 give fpow about 1.74, so StatusPower is 1 + Curve(0.74,
            // 1.5); at or below 1 it stays 1.
            b.StatusPower = 1f + PowerCurve.Curve(Mathf.Max(0f, fpow - 1f), 1.5f);
            // The averaged colour is forced opaque.
            if (tintW > 0) { b.Tint = tintSum / tintW; b.Tint.a = 1f; }
            if (trailW > 0) { b.Trail = trailSum / trailW; b.Trail.a = 1f; }
            return b;
        }
    }

    public static class GunShop
    {
        static Dictionary<int, GunsRow> _byPickup;
        static bool _byPickupFull;
        public static GunsRow Row(int pickupId)
        {
            // Built on first use, and rebuilt only on the first call after GunPool.Ready turns
            // true; until then the earlier map is reused.
            if (_byPickup == null || !_byPickupFull && GunPool.Ready)
            {
                _byPickup = new Dictionary<int, GunsRow>();   // the pool can grow until it is ready
                _byPickupFull = GunPool.Ready;
                // Rows sharing a PickupId overwrite each other, so the last one wins.
                foreach (var row in GunPool.All) _byPickup[row.PickupId] = row;
            }
            GunsRow r;
            return _byPickup.TryGetValue(pickupId, out r) ? r : null;
        }
        static Dictionary<string, GunTiersRow> _tiers;
        public static GunTiersRow Tier(string id)
        {
            if (_tiers == null)
            {
                _tiers = new Dictionary<string, GunTiersRow>();
                foreach (var row in Data.Sheets.GunTiers) _tiers[row.Id] = row;
            }
            GunTiersRow t;
            // A null id or one missing from the sheet gives null; the table is read once.
            return id != null && _tiers.TryGetValue(id, out t) ? t : null;
        }
        // Three-stage bands: early, mid, late.
        public static int Band(int stage)
        {
            // k is always 3: stages below 3 give band 0, 3 to 5 give band 1, and 6 or more give
            // band 2.
            int k = Mathf.Max(1, 3);
            return stage < k ? 0 : (stage < 2 * k ? 1 : 2);
        }

        // early→mid over the first stages, then mid→late
        public static float BandWeight(float early, float mid, float late, int stage)
        {
            // Stage 1 or lower gives early, stage 4 gives mid and stage 7 or later gives late,
            // with linear blends in between.
            float t = Mathf.Max(0, (stage - 1) / 3f);
            return t <= 1f ? Mathf.Lerp(early, mid, t) : Mathf.Lerp(mid, late, Mathf.Min(1, t - 1));
        }
        // weighted, no duplicates; at most one A or S gun per offer, S only from stage 5, A from stage 3.
        public static List<int> Offer(Rng rng, int count, int stage, ICollection<int> exclude)
        {
            List<int> ids = new List<int>();
            // A null exclude list is treated as empty.
            if (exclude == null) { exclude = new int[0]; }
            var taken = new HashSet<int>(exclude);
            // Set once an A or S gun is picked, after which both tiers are skipped for the rest of
            // this offer.
            bool elite = false;
            for (int i = 0; i < count; ++i)
            {
                var pool = new List<GunsRow>();
                var wts = new List<float>();
                foreach (var r in GunPool.InPlay)
                {
                    // S guns are only offered from stage 5 and A guns from stage 3.
                    if ((r.Tier == "A" || r.Tier == "S") && (elite || stage < (r.Tier == "S" ? 5 : 3))) continue;
                    if (r.Tier == "starter" || taken.Contains(r.PickupId)) continue;
                    var t = Tier(r.Tier);
                    // A tier missing from the sheet gets weight 0 and is never offered.
                    float wgt = t == null ? 0 : BandWeight(t.WeightEarly, t.WeightMid, t.WeightLate, stage)
                              * GunPool.WeightScale(r.Tier);
                    if (wgt <= 0) continue;
                    pool.Add(r); wts.Add(wgt);
                }
                int i2 = rng.Weighted(wts);
                // A negative index ends the offer early, so the list can hold fewer than count
                // ids.
                if (i2 < 0) break;
                // Marking the pick as taken keeps it out of the following draws.
                ids.Add(pool[i2].PickupId); taken.Add(pool[i2].PickupId);
                if (pool[i2].Tier == "A" || pool[i2].Tier == "S") elite = true;
            }
            return ids;
        }
        // coupons take 15% off per copy, down to half price.
        public static int PriceFor(Fighter f, GunsRow row)
        {
            if (row == null) return 0;
            int k = f != null ? GunBuild.For(f).Fx("coupon") : 0;
            if (k <= 0) return row.Price;
            // Example: price 100 with two coupons gives 70, with four the discount stops at half,
            // 50; never below 1.
            return Mathf.Max(1, Mathf.RoundToInt(row.Price * Mathf.Max(0.5f, 1f - 0.15f * k)));
        }
        public static int SellValue(int pickupId)
        {
            GunsRow r = Row(pickupId);
            // Unknown guns sell for 10; otherwise integer half price, e.g. 15 gives 7, never below
            // 1.
            return r == null ? 10 : Mathf.Max(1, r.Price / 2);
        }
        // the newest gun goes last, so it is the one held.
        public static void AddOwned(Fighter f, int pickupId)
        {
            // Removing first keeps a gun from appearing twice and moves it to the end of the list.
            f.Guns.Remove(pickupId);
            f.Guns.Add(pickupId);
        }
        // no empty bag: infinite ammo, refilled, charge tuned.
        public static void MakeInfinite(Gun g)
        {
            if (g == null) return;
            g.InfiniteAmmo = true;
            // Refills to AdjustedMaxAmmo so the gun starts full.
            g.ammo = g.AdjustedMaxAmmo;
            ChargeTuning.Apply(g);
        }
        public static void ApplyLoadout(Fighter f)
        {
            if (!f.HasBody) return;
            PlayerController pc = f.Pc;
            try
            {
                // Clears all items and guns so the inventory matches the fighter's list exactly.
                pc.RemoveAllActiveItems();
                pc.RemoveAllPassiveItems();
                pc.inventory.DestroyAllGuns();
                // Pickup 89 is always added first, ahead of the owned guns.
                Gun first = PickupObjectDatabase.GetById(89) as Gun;   // always in the bag
                if (first != null) pc.inventory.AddGunToInventory(first, true);
                Gun held = null;
                foreach (int gid in f.Guns)
                {
                    Gun g = PickupObjectDatabase.GetById(gid) as Gun;
                    // held ends as the last owned gun that resolved, which is the newest one
                    // AddOwned put last.
                    if (g != null) held = pc.inventory.AddGunToInventory(g, true);
                }
                foreach (Gun g in pc.inventory.AllGuns) { MakeInfinite(g); BulletLooks.Prewarm(g); }
                GunBuild b = GunBuild.For(f);
                if (b.ProjFrom > 0) BulletLooks.OfGun(b.ProjFrom);
                // ChangeGun takes an offset, so the difference between the two indexes moves from
                // the current gun to the held one.
                if (held != null) pc.inventory.ChangeGun(pc.inventory.AllGuns.IndexOf(held) - pc.inventory.AllGuns.IndexOf(pc.CurrentGun), false, false);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[guns] loadout " + f + ": " + ex.Message); }
            // Runs outside the try, so card effects are applied even when building the loadout
            // failed; failures are only logged as a warning with the message.
            CardEffects.Apply(f);
        }
    }
}
