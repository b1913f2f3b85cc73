using System;
using System.Collections.Generic;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using UnityEngine;

namespace GungeonRounds.Shop
{
    // Shared stat math for the shop. Card stats pass through a soft knee
    // (linear up to the knee, a square-root bend past it), and the knee rises
    // a little each stage.
    public static class PowerCurve
    {
        // Stage band: one tier every three stages. While the shop is open the
        // coming stage counts.
        public static int Tier => Mathf.Max(0, (MatchState.Stage + (MatchState.Phase == Phase.Shop ? 1 : 0) - 1) / 3);

        // The same tier, continuous between bands.
        public static float TierF => Mathf.Max(0f, (float)(MatchState.Stage + (MatchState.Phase == Phase.Shop ? 1 : 0) - 1) / 3f);
        // Extra health per stage: +10 for every stage past the first.
        public static float StageHp => 10f * Mathf.Max(0, MatchState.Stage + (MatchState.Phase == Phase.Shop ? 1 : 0) - 1);


        // The soft knee for the current tier: rises by half the base knee per tier.
        public static float Knee(float baseKnee) { return Mathf.Max(0.0001f, baseKnee) * (1f + 0.5f * TierF); }
        /// <summary>
        /// Knee scaled by tier, then bent: baseKnee 0.5 at TierF 2 gives a knee of 1.
        /// </summary>
        public static float Curve(float s, float baseKnee) { return CurveAt(s, Knee(baseKnee)); }

        // The same curve with a floor on the knee.
        public static float Curve(float s, float baseKnee, float minKnee)
        { return CurveAt(s, Mathf.Max(Knee(baseKnee), minKnee)); }

        /// <summary>
        /// Continuous at the knee with slope 1 there, so the bend never jumps. Example: k = 0.5, s
        /// = 2 gives 0.5 + 0.5 * (2 - 1) / 0.5 = 1.5.
        /// </summary>
        static float CurveAt(float s, float k)
        {
            // Zero and negative input pass through unchanged.
            if (s <= 0f) return s;
            k = Mathf.Max(0.0001f, k);
            if (s <= k) return s;
            // Always 0.5, so the bend past the knee is a square root.
            float expo = Mathf.Clamp(0.5f, 0.05f, 1f);
            return k + k * (Mathf.Pow(s / k, expo) - 1f) / expo;
        }

        // Linear up to one copy's worth, logarithmic past it.
        public static float Soften(float s, float oneCopy)
        {
            if (s <= 0f) return s;
            float k = Mathf.Max(0.0001f, oneCopy);
            if (s <= k) return s;
            // Example: s at twice one copy gives k * (1 + ln 2), about 1.69k.
            return k + k * Mathf.Log(s / k);
        }

        // A count through the curve: at least 1 when raw is positive, never above raw rounded up.
        public static int Count(float raw, float baseKnee)
        { return raw <= 0f ? 0 : Mathf.Clamp(Mathf.RoundToInt(Curve(raw, baseKnee)), 1,
            Mathf.Max(1, Mathf.CeilToInt(raw))); }

        // Bonus for copies past the first.
        public static float Extra(int copies)
        { return copies > 1 ? Curve(copies - 1, 2f) : 0f; }

        // Caps a count at `max` and hands back the overflow as a multiplier
        // (`mult` = want/max).
        public static int Limit(int want, int max, out float mult)
        {
            // A max of zero or below acts as 1, so the division below never sees zero.
            max = Mathf.Max(1, max);
            if (want <= max) { mult = 1f; return want; }
            // Example: want 12 with max 8 returns 8 and mult 1.5.
            mult = (float)want / max;
            return max;
        }
        // How many hits between triggers for a per-hit `rate`, never fewer than
        // `floor`. Rate beyond one trigger per `floor` hits comes back as
        // `potency`.
        public static int Every(float rate, int floor, out float potency)
        {
            potency = 1f;
            // Zero means the effect never triggers; potency stays 1.
            if (rate <= 0f) return 0;
            floor = Mathf.Max(1, floor);
            float curved = Curve(rate, 0.34f);
            // Example at tier 0: rate 0.5 curves to about 0.48, so one trigger every 2 hits.
            int every = Mathf.Max(floor, Mathf.RoundToInt(1f / Mathf.Max(0.0001f, curved)));
            // Only the rate above one trigger per floor hits raises potency. Rate 1 with floor 2
            // gives 1 + Curve(1, 1), which is 2 at tier 0.
            float extra = rate * floor - 1f;
            if (extra > 0f) potency = 1f + Curve(extra, 1f);
            return every;
        }
        /// <summary>
        /// Folds every held card's multiplier in `col` into one factor. A null fighter gets the
        /// neutral 1. With lowerIsBetter, gains push the result below 1.
        /// </summary>
        public static float Stat(Fighter f, Func<CardsRow, float> col, float knee, bool lowerIsBetter = false)
        {
            if (f == null) return 1f;
            float upsum = 0f, upmax = 0f, downsum = 0f, downmax = 0f;
            foreach (var kv in f.Cards)
            {
                var card = CardEffects.Card(kv.Key);
                if (card == null || kv.Value <= 0) continue;
                float raw = col(card);
                // Zero, negative and exactly-1 multipliers are skipped.
                if (raw <= 0f || Mathf.Approximately(raw, 1f)) continue;
                bool up = lowerIsBetter ? raw < 1f : raw > 1f;
                // Gains and losses both become a positive excess: 1.5 gives 0.5 and 0.8 gives
                // 0.25.
                float over = (up == lowerIsBetter) ? (1f / raw - 1f) : (raw - 1f);
                if (up) { upsum += kv.Value * over; upmax = Mathf.Max(upmax, over); }
                else { downsum += kv.Value * over; downmax = Mathf.Max(downmax, over); }
            }
            // Gains bend on the tiered curve (floored at the strongest single
            // card); losses soften past the strongest single card.
            float oneUp = 1f + Curve(upsum, knee, upmax);
            float oneDown = 1f + Soften(downsum, downmax);
            // Example for Damage at tier 0: one 1.5 card and two 0.8 cards give 1.5 / (1 +
            // Soften(0.5, 0.25)), about 1.5 / 1.42, or 1.05.
            return lowerIsBetter ? oneDown / oneUp : oneUp / oneDown;
        }
        public static float Damage(Fighter f) { return Stat(f, c => c.Damage, 0.5f); }
        public static float FireRate(Fighter f) { return Stat(f, c => c.RateOfFire, 0.4f); }
        public static float Reload(Fighter f) { return Stat(f, c => c.Reload, 0.4f, true); }
        public static float Clip(Fighter f) { return Stat(f, c => c.Clip, 0.6f); }
        public static float Speed(Fighter f) { return Stat(f, c => c.ProjectileSpeed, 0.5f); }
        public static float Range(Fighter f) { return Stat(f, c => c.Range, 0.5f); }
        public static float Spread(Fighter f) { return Stat(f, c => c.Accuracy, 0.6f, true); }
        public static float Size(Fighter f) { return Stat(f, c => c.BulletScale, 0.35f); }
        public static float Knockback(Fighter f) { return Stat(f, c => c.Knockback, 1f); }
        public static float Move(Fighter f) { return Stat(f, c => c.MoveSpeed, 0.2f); }
        public static float RollSpeed(Fighter f) { return Stat(f, c => c.RollSpeed, 0.25f); }
        public static float RollDistance(Fighter f) { return Stat(f, c => c.RollDistance, 0.25f); }
        public static int ExtraBullets(Fighter f) { return f == null ? 0 : GunBuild.For(f).TotalExtra; }

        // Extra bullets fill the spread first, up to twelve in total; whatever
        // is left over goes to the spray.
        public static int ModuleExtras(int baseCount, int extra)
        { return Mathf.Clamp(extra, 0, Mathf.Max(0, 12 - Mathf.Max(1, baseCount))); }
        /// <summary>
        /// Example: baseCount 5 with extra 10 gives 7 to the spread and 3 to the spray.
        /// </summary>
        public static int SprayExtras(int baseCount, int extra)
        { return Mathf.Max(0, extra - ModuleExtras(baseCount, extra)); }

        // Extra beams, capped at eight beams in total; the overflow comes back
        // as a damage multiplier.
        public static int BeamExtras(int extra, out float mult)
        {
            // The base beam counts toward the eight. Extra 10 gives 7 more beams and mult 11/8 =
            // 1.375.
            return Limit(1 + Mathf.Max(0, extra), 8, out mult) - 1;
        }

        // Card lifesteal plus gun and relic vamp through one soft curve, with
        // the knee floored at the strongest single card.
        public static float Lifesteal(Fighter f)
        {
            if (f == null) return 0f;
            // Peak only looks at cards held at least once; a missing card row is skipped.
            float peak = 0f;
            foreach (var kv in f.Cards)
            {
                var c = CardEffects.Card(kv.Key);
                if (c != null && kv.Value > 0) peak = Mathf.Max(peak, c.Lifesteal);
            }
            float sum = FighterHealth.CardSum(f, c => c.Lifesteal) + GunBuild.For(f).Vamp
                        + RelicFx.ExtraVamp(f);
            return Curve(sum, 0.15f, peak);
        }
        // Gun and relic vamp alone, on its own curve.
        public static float Leech(Fighter f)
        { return f == null ? 0f : Curve(GunBuild.For(f).Vamp + RelicFx.ExtraVamp(f), 0.06f); }
        public static int Bounces(Fighter f) { return f == null ? 0 : GunBuild.For(f).Bounces; }
        public static int Pierce(Fighter f) { return f == null ? 0 : GunBuild.For(f).Pierce; }

        // ============ Pricing ============
        // The shelf price with `owned` copies already held: +40% per copy.
        public static int Price(CardsRow c, int owned)
        {
            if (c == null) return 0;
            // A negative owned count counts as none. Base 100 with two owned gives 180.
            float p = c.Price * (1f + 0.4f * Mathf.Max(0, owned));
            return Mathf.RoundToInt(p);
        }
        public static int PriceFor(Fighter f, CardsRow c)
        {
            int n = f != null && c != null ? f.CardCount(c.Id) : 0;
            return Price(c, n);
        }

        // A card is available once the stage reaches its rarity's MinStage.
        public static bool Unlocked(CardsRow c, int stage)
        {
            if (c == null) return false;
            var r = Array.Find(Sheets.Rarities, x => x.Id == c.Rarity);
            // A rarity that is not in the sheet leaves the card unlocked.
            return r == null || stage >= r.MinStage;
        }

        // ============ Player vs player ============
        // One hit takes at most 35% of the victim's max health, and one attacker
        // takes at most 55% within half a second.
        public static float TrimPvp(Fighter v, int attacker, float dmg)
        {
            if (v == null || dmg <= 0f) return dmg;
            float maxHp = Mathf.Max(1f, v.MaxHp);
            float now = Time.time;
            // The per-hit cap comes first, then the window cap. With max health 100, 40 already
            // taken from this attacker leaves at most 15.
            dmg = Mathf.Min(dmg, maxHp * 0.35f);
            float recent = 0f;
            // Walks backwards so RemoveAt skips no entries. Expired hits from every pair are
            // pruned here.
            for (int i = _took.Count - 1; i >= 0; i--)
            {
                var t = _took[i];
                if (now - t.At > 0.5f) _took.RemoveAt(i);
                else if (t.Victim == v.Slot && t.Attacker == attacker) recent += t.Dmg;
            }
            // Only hits passed to RecordPvp count; this method records nothing itself.
            return Mathf.Min(dmg, Mathf.Max(0f, maxHp * 0.55f - recent));
        }
        public static void RecordPvp(Fighter v, int attacker, float dmg)
        {
            if (v != null && dmg > 0f)
                _took.Add(new Took { Victim = v.Slot, Attacker = attacker, At = Time.time, Dmg = dmg });
        }
        /// <summary>
        /// Empties the window between stages so old hits cannot cap new ones.
        /// </summary>
        public static void ClearStage() { _took.Clear(); }

        /// <summary>
        /// Shared by all victims and attackers; only TrimPvp prunes it.
        /// </summary>
        static readonly List<Took> _took = new List<Took>();
        struct Took
        {
            public int Victim;
            public int Attacker;
            public float At;
            public float Dmg;
        }
    }
}
