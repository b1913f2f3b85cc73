/*
 * Builds the shop's before/after preview of what taking a card would do to a fighter. Rows
 * snapshots the fighter's derived figures with Take, then raises the card's count by one. It
 * invalidates the GunBuild cache and snapshots again, and always restores the count and
 * invalidates once more. Compare turns the two snapshots into labelled rows through the Multi,
 * Num, Ticks, Secs and Note helpers, each giving a mood. Results live in a static cache keyed by
 * card id plus a Signature of the build, and Forget empties it. Rows briefly changes the fighter's
 * Cards dictionary, so nothing should read that fighter while a preview runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Combat;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;

namespace GungeonRounds.Shop
{
    /// <summary>
    /// "If you take this" in the shop: runs the fighter's numbers with the
    /// card TEMPORARILY added and lists every figure that changes.
    /// </summary>
    public static class CardPreview
    {
        /// <summary>
        /// One display line of the preview. Compare relies on the sign of Mood to order rows:
        /// losses, then gains, then neutral.
        /// </summary>
        public sealed class Row
        {
            public string Name;
            public string Value;
            public int Mood;      // +1 gain, -1 give up, 0 neutral
        }

        /// <summary>
        /// Flat copy of every figure Compare reads. Take fills each field from the fighter's
        /// current build, so two snapshots can be diffed field by field.
        /// </summary>
        sealed class Snap
        {
            public float Dmg;
            public float Rate;
            public float Reload;
            public float Clip;
            public float Speed;
            public float Range;
            public float Spread;
            public float Size;
            public float Knock;
            public float Move;
            public float RollSpd;
            public float RollDist;
            public float Hp;
            public float Regen;
            public float Life;
            public float Leech;
            public float CritMult;
            public float Burn;
            public float Chill;
            public float Shock;
            public float Toxin;
            public float First;
            public float Last;
            public float Swap;
            public float Execute;
            public float Close;
            public float Far;
            public float Status;
            public float Homing;
            public float Guidance;
            public float Grow;
            public float GrowMax;
            public float Armor;
            public float ExplodePower;
            public float StunPower;
            public float SingPower;
            public float ChainMult;
            public float MirrorMult;
            public float ReturnMult;
            public float OrbitFling;
            public float HpPerShot;
            public float RollReloadCd;
            public float SentryS;
            public float AutoShieldS;
            public float Spin;
            public float Wave;
            public float Accel;
            public float Interest;
            public float InterestCap;
            public float BlankRecharge;
            public float Blink;
            public float Smoke;
            public float Reach;
            public float Riot;
            public float KillBlast;
            public float KillHeal;
            public float Thorns;
            public float Rush;
            public float RollDamage;
            public float BlankHeal;
            public float BlankShield;
            public int Bullets;
            public int Bounces;
            public int Pierce;
            public int CritEvery;
            public int ExplodeEvery;
            public int StunEvery;
            public int SingEvery;
            public int Split;
            public int Chain;
            public int Burst;
            public int Blanks;
            public int Mirror;
            public int Halo;
            public int RollNova;
            public int BlankNova;
            public int PhaseN;
            public int BoomerangN;
            public int OrbitN;
            public int NoReloadN;
            public int RollReloadN;
            public int GlideN;
            public bool Beam;
            public bool NoReload;
            public bool OneShotClip;
            /// <summary>
            /// These two multipliers default to 1 and are only rewritten for beams, so a bullet
            /// gun's snapshots match here and Multi drops the row.
            /// </summary>
            public float VolleyMult = 1f;
            public float ReflectMult = 1f;
            /// <summary>
            /// Names of active synergies and ascensions; Compare reports names present after the
            /// card that were absent before.
            /// </summary>
            public readonly List<string> Synergies = new List<string>();
            public readonly List<string> Ascensions = new List<string>();
        }

        /// <summary>
        /// Maps "cardId|signature" to the finished rows. The same List instance is returned on
        /// every hit, so a caller that edits it changes what later calls see.
        /// </summary>
        static readonly Dictionary<string, List<Row>> _cache = new Dictionary<string, List<Row>>();

        public static List<Row> Rows(Fighter f, CardsRow c)
        {
            // Null input yields a fresh empty list that is not cached.
            if (f == null || c == null) return new List<Row>();
            // The signature is taken before the card is added, so the key describes the build as
            // it stands in the shop.
            string key = c.Id + "|" + Signature(f);
            List<Row> hit;
            if (_cache.TryGetValue(key, out hit)) return hit;
            // Once the cache holds more than 300 entries it is emptied entirely before the new
            // entry goes in, so it never holds more than 301.
            if (_cache.Count > 300) _cache.Clear();

            // The before-snapshot uses whatever GunBuild.For currently holds for this fighter.
            Snap before = Take(f);

            // Add it, read, remove it: the count and the build cache are put
            // back at the end.
            int owned = f.CardCount(c.Id);
            Snap after;
            try
            {
                // Example: owning 2 copies, the count becomes 3 for the after-snapshot; with none
                // owned it becomes 1.
                f.Cards[c.Id] = owned + 1;
                // Without this, GunBuild.For inside Take could return the build cached before the
                // extra copy, and both snapshots would match.
                GunBuild.Invalidate(f);
                after = Take(f);
            }
            finally
            {
                // Runs even if Take throws. Removing the key when none were owned keeps a stray
                // "id=0" entry out of Cards, which would change Signature and every later cache
                // key.
                if (owned > 0) f.Cards[c.Id] = owned; else f.Cards.Remove(c.Id);
                // Invalidating again makes later readers rebuild from the restored counts instead
                // of the build that held the extra copy.
                GunBuild.Invalidate(f);
            }

            List<Row> rows;
            // A failing Compare is logged and its empty result is cached like any other, so the
            // same card and build are not retried until the key changes or Forget runs.
            try { rows = Compare(c, before, after); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[shop] preview " + c.Id + ": " + e.Message);
                rows = new List<Row>();
            }
            _cache[key] = rows;
            return rows;
        }

        /// <summary>
        /// Concatenates every card id and count, the relics, the owned guns, the current PowerCurve
        /// tier and the held gun's id. A change to any of these produces a new cache key.
        /// </summary>
        static string Signature(Fighter f)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in f.Cards) sb.Append(kv.Key).Append('=').Append(kv.Value).Append(',');
            sb.Append("|r:");
            foreach (string r in f.Relics) sb.Append(r).Append(',');
            sb.Append("|g:");
            foreach (int g in f.Guns) sb.Append(g).Append(',');
            sb.Append("|t").Append(PowerCurve.Tier);
            sb.Append("|h").Append(GunId(f));
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the gun the body is actually holding; without a body it uses the last gun in the
        /// list, and with no guns a fixed fallback id.
        /// </summary>
        static int GunId(Fighter f)
        {
            if (f.HasBody && f.Pc.CurrentGun != null) return f.Pc.CurrentGun.PickupObjectId;
            if (f.Guns.Count <= 0) return 89;
            return f.Guns[f.Guns.Count - 1];
        }

        /// <summary>
        /// Reads every figure the preview shows from GunBuild, PowerCurve, FighterHealth and the
        /// gun's stats. Rows calls it once before and once after the card is added.
        /// </summary>
        static Snap Take(Fighter f)
        {
            GunBuild b = GunBuild.For(f);
            var s = new Snap();
            // Example: PowerCurve damage 10, the relic at its default 1.25 and a build DamageMult
            // of 1.2 give s.Dmg = 15.
            float dev = f.HasRelic("devil_horns") ? Relics.Value("devil_horns", 1.25f) : 1f;
            s.Dmg   = PowerCurve.Damage(f) * dev * b.DamageMult;
            s.Rate  = PowerCurve.FireRate(f) * b.FireRateMult;
            s.Reload = PowerCurve.Reload(f);
            s.Clip  = PowerCurve.Clip(f);
            s.Speed = PowerCurve.Speed(f);
            s.Range = PowerCurve.Range(f);
            s.Spread = PowerCurve.Spread(f);
            s.Size  = PowerCurve.Size(f);
            s.Knock = PowerCurve.Knockback(f);
            s.Move  = PowerCurve.Move(f);
            s.RollSpd  = PowerCurve.RollSpeed(f);
            s.RollDist = PowerCurve.RollDistance(f);
            s.Hp    = FighterHealth.MaxHpFor(f);
            s.Regen = FighterHealth.CardSum(f, c => c.RegenHpPerS) + b.Regen;
            s.Life  = PowerCurve.Lifesteal(f);
            s.Leech = PowerCurve.Leech(f);

            // Gun stats may be missing; then the snapshot treats it as a non-beam gun firing one
            // bullet per shot.
            Power.GunStats gs = Power.Gun(GunId(f));
            s.Beam = gs != null && gs.IsBeam;
            // Example: a gun firing 5 bullets with 2 extra projectiles from cards gives 7. For a
            // beam, BeamExtras turns the extras into extra beams and a volley multiplier instead.
            int perShot = gs == null ? 1 : Mathf.Max(1, gs.Bullets);
            // A beam carries one stream: its extra bullets count as a volley
            // multiplier instead.
            int bullets = perShot + b.TotalExtra;
            if (s.Beam)
            {
                bullets = PowerCurve.BeamExtras(b.TotalExtra, out s.VolleyMult) + 1;
            }
            s.Bullets = bullets;
            // For a beam, bounces past three are folded into ReflectMult next. Example: 5 bounces
            // show as 3 reflections and x1.30 beam damage.
            s.Bounces = PowerCurve.Bounces(f);
            s.Pierce  = PowerCurve.Pierce(f);
            // Past three reflections, each further bounce adds 15% beam damage.
            if (s.Beam && s.Bounces > 3) { s.ReflectMult = 1f + 0.15f * (s.Bounces - 3); s.Bounces = 3; }
            s.CritEvery = b.CritEvery;
            s.CritMult  = b.CritMult;
            s.ExplodeEvery = b.ExplodeEvery;
            s.ExplodePower = b.ExplodePower;
            s.StunEvery = b.StunEvery;
            s.StunPower = b.StunPower;
            s.SingEvery = b.SingularityEvery;
            s.SingPower = b.SingularityPower;
            s.Split = b.Split;
            s.Chain = b.Chain;
            s.ChainMult = b.ChainMult;
            // Each status amount is scaled by the build's StatusPower before being stored.
            s.Burn  = b.Burn * b.StatusPower;
            s.Chill = b.Chill * b.StatusPower;
            s.Shock = b.Shock * b.StatusPower;
            s.Toxin = b.Toxin * b.StatusPower;
            s.NoReload = b.NoReload;
            // True when the gun's base clip times the clip multiplier is under 2. Example: clip 1
            // at x1.5 gives 1.5, so the gun fires one shot per clip. A base clip of 0 never
            // counts.
            s.OneShotClip = gs != null && gs.Clip > 0 && gs.Clip * s.Clip < 2f;
            // First- and last-shot bonuses need a clip with a distinct start and end. Otherwise
            // they stay at 1, which Compare reports as having no effect.
            bool clipEndsApply = s.Beam || (!s.NoReload && !s.OneShotClip);
            s.First = clipEndsApply ? 1f + b.FirstShot : 1f;
            s.Last  = clipEndsApply ? 1f + b.LastShot : 1f;
            // The reload boost needs a reload (or a beam); unlike the clip ends, a one-shot clip
            // still benefits.
            s.Swap  = (s.Beam || (!s.NoReload)) ? 1f + b.ReloadBoost : 1f;
            s.Execute = 1f + b.Execute;
            s.Close   = 1f + b.PointBlank;
            s.Status  = 1f + b.StatusBonus;
            // Point blank costs half its bonus at long range, floored at 0.3. Example: 0.6 gives
            // Close 1.6 and Far 0.7; 2.0 would give 0 and is clamped to 0.3.
            s.Far     = Mathf.Max(0.3f, 1f - b.PointBlank * 0.5f);
            s.Homing    = b.Homing;
            s.Guidance  = b.Guidance;
            s.Grow      = b.Grow;
            // Without growth the ceiling is pinned to x1 so an unrelated build difference cannot
            // show a ceiling change.
            s.GrowMax   = b.Grow > 0f ? b.GrowMax : 1f;
            s.Burst     = b.Burst;
            s.Blanks    = b.BlankCharges;
            s.Armor     = b.Armor;
            // Stores how many angles MirrorAngles yields for the mirror count, not the count
            // itself; Dirs later reads this number.
            s.Mirror    = b.MirrorN > 0 ? CardEffects.MirrorAngles(b.MirrorN).Length : 0;
            s.MirrorMult= b.MirrorMult;
            s.ReturnMult= b.ReturnMult;
            s.OrbitFling= b.OrbitFling;
            s.Halo      = BeamTag.HaloMotes(b);
            s.PhaseN    = b.PhaseN;
            s.BoomerangN= b.BoomerangN;
            s.OrbitN    = b.OrbitN;
            s.NoReloadN = b.NoReloadN;
            s.RollReloadN = b.RollReloadN;
            // Glide is a flag stored as 0 or 1 so "first copy" checks in Compare can test it like
            // the other counts.
            s.GlideN    = b.RollGlide ? 1 : 0;
            s.HpPerShot = b.HpPerShot;
            // Zero when the roll-reload effect is off, which Secs prints as "never".
            s.RollReloadCd = b.RollReload ? b.RollReloadCd : 0f;
            s.SentryS   = b.SentryS;
            s.AutoShieldS = b.AutoShieldS;
            s.Spin      = b.Spinup;
            s.Wave      = b.Wave;
            s.Accel     = b.Accel;
            s.Interest  = b.Interest;
            // The cap is zeroed when there is no interest so it only appears alongside interest
            // itself.
            s.InterestCap = b.Interest > 0f ? b.InterestCap : 0f;
            s.BlankRecharge = b.BlankRechargeMult;
            s.Blink     = b.RollTeleport;
            s.Smoke     = b.RollGhostS;
            s.Reach     = b.PickupRadius;
            s.Riot      = b.FrontShield;
            s.KillBlast = b.KillBlast;
            s.KillHeal  = b.KillHeal;
            s.Thorns    = b.Thorns;
            s.Rush      = b.RushOnHit;
            s.RollDamage  = b.RollDamage;
            s.BlankHeal   = b.BlankHeal;
            s.BlankShield = b.BlankShield;
            s.RollNova    = b.RollNova;
            s.BlankNova   = b.BlankNova;
            foreach (SynergiesRow sy in b.Synergies) s.Synergies.Add(sy.Name);
            foreach (AscensionsRow asn in b.Ascensions) s.Ascensions.Add(asn.Name);
            return s;
        }

        /// <summary>
        /// a is the snapshot before the card and b is after it; beam wording follows the
        /// after-snapshot. A row appears when the values differ or when its "touches" flag says the
        /// card affects that figure.
        /// </summary>
        static List<Row> Compare(CardsRow c, Snap a, Snap b)
        {
            var rows = new List<Row>();
            bool beam = b.Beam;

            // Differences under 0.005 are neutral. Otherwise the mood is a gain when the change
            // goes the preferred way. Example: reload 1.2 to 1.0 with higher=false is +1.
            Func<float, float, bool, int> moodOf = (x, y, higher) =>
                Mathf.Abs(x - y) < 0.005f ? 0 : ((y > x) == higher ? +1 : -1);

            // A multiplier of exactly 1 means the card leaves that stat alone.
            Func<float, bool> keep = v => Mathf.Abs(v - 1f) > 0.001f;
            // Card multipliers equal to 1 within 0.001 don't force a row; the row still appears if
            // the number moved for another reason.
            Multi("Damage", a.Dmg, b.Dmg, true, keep(c.Damage), "0.00", rows, moodOf);
            Multi(beam ? "Beam power" : "Fire rate", a.Rate, b.Rate, true, keep(c.RateOfFire), "0.00", rows, moodOf);
            // Reload time and clip size are not shown for beams.
            if (!beam)
            {
                Multi("Reload time", a.Reload, b.Reload, false, keep(c.Reload), "0.00", rows, moodOf);
                Multi("Ammo per clip", a.Clip, b.Clip, true, keep(c.Clip), "0.00", rows, moodOf);
            }
            Num(beam ? "Beams" : "Bullets per shot", a.Bullets, b.Bullets, true,
                c.ExtraProjectiles != 0f, "", rows, moodOf);
            if (beam)
                Multi("Every beam (extra beams)", a.VolleyMult, b.VolleyMult, true, false, "0.00", rows, moodOf);
            Multi(beam ? "Beam speed" : "Bullet speed", a.Speed, b.Speed, true, keep(c.ProjectileSpeed), "0.00", rows, moodOf);
            Multi("Range", a.Range, b.Range, true, keep(c.Range), "0.00", rows, moodOf);
            Multi("Spread", a.Spread, b.Spread, false, keep(c.Accuracy), "0.00", rows, moodOf);
            Multi(beam ? "Beam width" : "Bullet size", a.Size, b.Size, true, keep(c.BulletScale), "0.00", rows, moodOf);
            Multi("Knockback", a.Knock, b.Knock, true, keep(c.Knockback), "0.00", rows, moodOf);
            Num("Max HP", a.Hp, b.Hp, true, c.MaxHpAdd != 0f, "", rows, moodOf);
            Num("HP / second", a.Regen, b.Regen, true, c.RegenHpPerS != 0f, "", rows, moodOf);
            // Stored as fractions and shown as percent, e.g. 0.05 reads "5%"; either lifesteal or
            // the vamp field forces the row.
            Num("Lifesteal (fighters)", a.Life * 100f, b.Life * 100f, true,
                c.Lifesteal != 0f || c.Vamp != 0f, "%", rows, moodOf);
            Num("Leech (every hit)", a.Leech * 100f, b.Leech * 100f, true, c.Vamp != 0f, "%", rows, moodOf);

            Num(beam ? "Reflections" : "Bounces", a.Bounces, b.Bounces, true,
                c.BouncesAdd != 0f, "", rows, moodOf);
            Multi("Beam damage (extra bounces)", a.ReflectMult, b.ReflectMult, true, false, "0.00", rows, moodOf);
            // Also forced when the card has Phase and the fighter already had a phase copy before
            // it.
            Num("Pierce", a.Pierce, b.Pierce, true, c.PierceAdd != 0f || (c.Phase > 0 && a.PhaseN > 0), "", rows, moodOf);
            Ticks(beam ? "Crit ticks" : "Crits", a.CritEvery, b.CritEvery, c.CritEvery > 0, 1, rows, moodOf);
            // Crit damage shows when the card touches crits or the multiplier moved by more than
            // 0.01.
            if (c.CritBonus > 0f || c.CritEvery > 0 || Mathf.Abs(a.CritMult - b.CritMult) > 0.01f)
                Multi("Crit damage", a.CritMult, b.CritMult, true, false, "0.0", rows, moodOf);
            // For beams the count is doubled for display, so ExplodeEvery 3 reads "every 6th".
            Ticks(beam ? "Blasts (beam ticks)" : "Explodes", a.ExplodeEvery, b.ExplodeEvery, c.ExplodeEvery > 0, beam ? 2 : 1, rows, moodOf);
            Multi("Blast size & damage", a.ExplodePower, b.ExplodePower, true, false, "0.00", rows, moodOf);
            Ticks(beam ? "Stuns (beam ticks)" : "Stuns", a.StunEvery, b.StunEvery, c.StunEvery > 0, beam ? 2 : 1, rows, moodOf);
            // The label notes the rival cap once the new stun power exceeds 2.5.
            Multi(b.StunPower > 2.5f ? "Concussion power (rivals: x2.5 at most)" : "Concussion power",
                a.StunPower, b.StunPower, true, false, "0.00", rows, moodOf);
            // A beam shows the vortex as a time interval: the count times VortexPerN seconds.
            if (beam)
                Secs("Vortex at the beam's end", a.SingEvery * BeamTag.VortexPerN, b.SingEvery * BeamTag.VortexPerN, c.SingularityEvery > 0, rows);
            else
                Ticks("Singularity", a.SingEvery, b.SingEvery, c.SingularityEvery > 0, 1, rows, moodOf);
            Multi(beam ? "Vortex pull & implosion" : "Singularity pull & damage", a.SingPower, b.SingPower, true, false, "0.00", rows, moodOf);
            Num(beam ? "Shards shed" : "Splits into", a.Split, b.Split, true, c.Split != 0, " shards", rows, moodOf);
            Num("Chain arcs", a.Chain, b.Chain, true, c.Chain != 0, "", rows, moodOf);
            Multi("Arc damage", a.ChainMult, b.ChainMult, true, false, "0.00", rows, moodOf);

            Num("Burn per 10 dmg", a.Burn, b.Burn, true, c.Burn != 0f, "", rows, moodOf);
            Num("Chill per 10 dmg", a.Chill, b.Chill, true, c.Chill != 0f, "", rows, moodOf);
            Num("Shock per 10 dmg", a.Shock, b.Shock, true, c.Shock != 0f, "", rows, moodOf);
            Num("Toxin per 10 dmg", a.Toxin, b.Toxin, true, c.Toxin != 0f, "", rows, moodOf);

            // The reason text follows the after-snapshot: no reload if the build never reloads,
            // otherwise a one-shot clip.
            string noPoint = b.NoReload ? "no effect: you never reload" : "no effect: one-shot clip";
            if (c.FirstShot > 0f)
            {
                // A clip-end bonus left at 1 means the card is wasted on this build, so it is
                // listed as a loss.
                if (b.First <= 1.001f) Note("1st bullet of clip", noPoint, -1, rows);
                else Multi(beam ? ("Ignition (first " + BeamTag.IgnitionS.ToString("0.#") + "s of a beam)") : "1st bullet of clip", a.First, b.First, true, true, "0.0", rows, moodOf);
            }
            if (c.LastShot > 0f)
            {
                if (b.Last <= 1.001f) Note("Last bullet of clip", noPoint, -1, rows);
                else Multi(beam ? "Let go: the beam's end blasts" : "Last bullet of clip", a.Last, b.Last, true, true, "0.0", rows, moodOf);
            }
            if (c.ReloadBoost > 0f)
            {
                // Shown as a loss when the build never reloads and the boost therefore does
                // nothing.
                if (b.Swap <= 1.001f) Note("Shots after reload", "no effect: you never reload", -1, rows);
                else Multi(beam ? ("Vented beam (rest " + BeamTag.VentRestS.ToString("0.#") + "s)") : "4 shots after reload", a.Swap, b.Swap, true, true, "0.0", rows, moodOf);
            }
            if (c.Execute > 0f) Multi("vs under 30% HP", a.Execute, b.Execute, true, true, "0.0", rows, moodOf);
            if (c.PointBlank > 0f)
            {
                Multi("Within 4 tiles", a.Close, b.Close, true, true, "0.0", rows, moodOf);
                Multi("Beyond 8 tiles", a.Far, b.Far, true, true, "0.0", rows, moodOf);
            }
            if (c.StatusBonus > 0f) Multi("vs Burn/Chill/...", a.Status, b.Status, true, true, "0.0", rows, moodOf);
            Num(beam ? ("Pulse surges every " + BeamTag.PulseEveryS.ToString("0.#") + "s") : "Burst rounds", a.Burst, b.Burst, true, c.Burst != 0, "", rows, moodOf);
            // Homing and guidance strengths are shown as word buckets rather than numbers; see
            // Strength.
            if (c.Homing > 0f) Note(beam ? "Beam bends to targets" : "Homing", Strength(a.Homing) + " → " + Strength(b.Homing), 1, rows);
            if (c.Guidance > 0f) Note(beam ? "Beam bends to targets" : "Steer to cursor", Strength(a.Guidance) + " → " + Strength(b.Guidance), 1, rows);
            if (c.Grow > 0f)
            {
                // Growth is shown per second as a percent; a beam's figure is also scaled by
                // FocusRate.
                Num(beam ? "Focus: damage / s on one target" : "Damage gain / s in flight", a.Grow * (beam ? BeamTag.FocusRate : 1f) * 100f, b.Grow * (beam ? BeamTag.FocusRate : 1f) * 100f, true, true, "%", rows, moodOf);
                Multi(beam ? "Focus ceiling" : "Growth ceiling", a.GrowMax, b.GrowMax, true, true, "0.0", rows, moodOf);
            }
            if (c.Mirror > 0)
            {
                if (beam) Num("Mirrored beams", a.Mirror, b.Mirror, true, true, "", rows, moodOf);
                else Note("Mirrored shots", Dirs(a.Mirror) + " → " + Dirs(b.Mirror), !beam && a.Mirror != b.Mirror ? 1 : 0, rows);
                Multi(beam ? "Mirrored beam damage" : "Mirrored shot damage", a.MirrorMult, b.MirrorMult, true, false, "0.00", rows, moodOf);
            }
            if (c.Orbit > 0f)
            {
                // The "circle you" note appears only for the first orbit copy; later copies
                // instead force the fling row.
                if (beam) Num("Halo motes around you", a.Halo, b.Halo, true, true, "", rows, moodOf);
                else if (a.OrbitN == 0) Note("Bullets circle you", c.Orbit.ToString("0.#") + "s, then fly", 1, rows);
                Multi(beam ? "Halo burn" : "Fling speed & damage", a.OrbitFling, b.OrbitFling, true, a.OrbitN > 0, "0.00", rows, moodOf);
            }
            if (c.Boomerang > 0)
            {
                // As with orbit, the first boomerang copy gets a note and later copies force the
                // return-damage row.
                if (a.BoomerangN == 0) Note(beam ? "A bead runs the beam and back" : "Bullets come back", beam ? ("every " + BeamTag.BeadEveryS.ToString("0.#") + "s") : "YES", 1, rows);
                Multi(beam ? "Bead damage on the way home" : "Damage on the way back", a.ReturnMult, b.ReturnMult, true, a.BoomerangN > 0, "0.00", rows, moodOf);
            }
            // Phase is a one-time unlock: only the first copy gets this note.
            if (c.Phase > 0 && a.PhaseN == 0) Note(beam ? "Beam ignores Deflector Fields" : "Bullets slip past shields", "YES", 1, rows);
            if (c.Wave > 0f) Num(beam ? "Beam sweeps" : "Bullets snake", a.Wave, b.Wave, true, true, "°", rows, moodOf);
            if (c.Accel > 0f)
            {
                // A beam shows reach as 1 + ReachPerAccel times the acceleration, e.g. before and
                // after the card's added acceleration.
                if (beam) Multi("Beam reach (held " + BeamTag.ReachTimeS.ToString("0") + "s)", 1f + BeamTag.ReachPerAccel * a.Accel, 1f + BeamTag.ReachPerAccel * b.Accel, true, true, "0.0", rows, moodOf);
                else Num("Speed gained / s in flight", a.Accel * 100f, b.Accel * 100f, true, true, "%", rows, moodOf);
            }
            if (c.Spinup > 0f)
                Num(beam ? "Power wind-up (held)" : "Fire-rate wind-up (held)", a.Spin * 100f, b.Spin * 100f, true, true, "%", rows, moodOf);
            // Only the first no-reload copy is announced.
            if (c.NoReload > 0 && a.NoReloadN == 0) Note("Reloads", "NEVER", 1, rows);
            if (c.HpPerShot > 0f)
                Num(beam ? ("HP every " + BeamTag.HpCostEveryS.ToString("0.##") + "s firing") : "HP per shot", a.HpPerShot, b.HpPerShot, false, true, "", rows, moodOf);

            // Shields hold back a fraction — less damage taken is a gain.
            if (Mathf.Abs(a.Armor - b.Armor) > 0.005f)
                Multi("Damage taken", a.Armor, b.Armor, false, true, "0.00", rows, moodOf);
            // Move and roll multipliers are shown as percents, e.g. 1.1 reads "110%".
            Num("Move speed", a.Move * 100f, b.Move * 100f, true, keep(c.MoveSpeed), "%", rows, moodOf);
            Num("Roll speed", a.RollSpd * 100f, b.RollSpd * 100f, true, keep(c.RollSpeed), "%", rows, moodOf);
            Num("Roll distance", a.RollDist * 100f, b.RollDist * 100f, true, keep(c.RollDistance), "%", rows, moodOf);
            if (c.RollReload > 0) Secs("Roll reloads your gun", a.RollReloadCd, b.RollReloadCd, true, rows);
            Num("Roll damage", a.RollDamage, b.RollDamage, true, c.RollDamage != 0f, "", rows, moodOf);
            Num("Roll ring", a.RollNova, b.RollNova, true, c.RollNova != 0, " shots", rows, moodOf);
            if (c.RollTeleport > 0f) Num("Roll = blink", a.Blink, b.Blink, true, true, " tiles", rows, moodOf);
            if (c.RollGhostS > 0f) Num("Smoke after a roll", a.Smoke, b.Smoke, true, true, "s", rows, moodOf);
            if (c.RollGlide > 0 && a.GlideN == 0) Note("Roll over pits", "YES", 1, rows);
            Num("Blank charges", a.Blanks, b.Blanks, true, c.BlankCharges != 0, "", rows, moodOf);
            if (keep(c.BlankRecharge)) Multi("Blank recharge time", a.BlankRecharge, b.BlankRecharge, false, true, "0.00", rows, moodOf);
            Num("Blank shield", a.BlankShield, b.BlankShield, true, c.BlankShield != 0f, "s", rows, moodOf);
            Num("Blank heal", a.BlankHeal, b.BlankHeal, true, c.BlankHeal != 0f, "", rows, moodOf);
            Num("Blank ring", a.BlankNova, b.BlankNova, true, c.BlankNova != 0, " shots", rows, moodOf);
            if (c.BlankReflect > 0f) Note("Blanks bat bullets back", "YES", 1, rows);
            if (c.SentryS > 0f) Secs("Sentry turret fires", a.SentryS, b.SentryS, true, rows);
            if (c.AutoShieldS > 0f) Secs("Shield after unhurt", a.AutoShieldS, b.AutoShieldS, true, rows);
            if (c.FrontShield > 0f) Num("Riot shield", a.Riot, b.Riot, true, true, "°", rows, moodOf);
            Num("Thorns", a.Thorns, b.Thorns, true, c.Thorns != 0f, "", rows, moodOf);
            Num("Kills explode", a.KillBlast, b.KillBlast, true, c.KillBlast != 0f, " dmg", rows, moodOf);
            Num("HP per kill", a.KillHeal, b.KillHeal, true, c.KillHeal != 0f, "", rows, moodOf);
            Num("Speed on hit", a.Rush * 100f, b.Rush * 100f, true, c.RushOnHit != 0f, "%", rows, moodOf);
            if (c.PickupRadius > 0f) Num("Money reach", a.Reach, b.Reach, true, true, " tiles", rows, moodOf);
            if (c.Interest > 0f)
            {
                Num("Interest per shop", a.Interest * 100f, b.Interest * 100f, true, true, "%", rows, moodOf);
                Num("Interest up to", a.InterestCap, b.InterestCap, true, true, "$", rows, moodOf);
            }

            // Each synergy or ascension the card would newly complete becomes a gain row in upper
            // case.
            foreach (string sy in b.Synergies)
                if (!a.Synergies.Contains(sy))
                    rows.Add(new Row { Name = "Completes", Value = sy.ToUpperInvariant(), Mood = 1 });
            foreach (string asn in b.Ascensions)
                if (!a.Ascensions.Contains(asn))
                    rows.Add(new Row { Name = "Ascends to", Value = asn.ToUpperInvariant(), Mood = 1 });

            // Losses first so they are not missed, then gains, neutral rows last.
            var ordered = new List<Row>();
            // Each group keeps the order the rows were built in.
            foreach (var r in rows) if (r.Mood < 0) ordered.Add(r);
            foreach (var r in rows) if (r.Mood > 0) ordered.Add(r);
            foreach (var r in rows) if (r.Mood == 0) ordered.Add(r);
            return ordered;
        }

        // "x1.00 → x1.25" style row.
        static void Multi(string name, float x, float y, bool higher, bool touches, string fmt,
            List<Row> rows, Func<float, float, bool, int> moodOf)
        {
            // Dropped only when the card doesn't claim the stat and the values match within 0.005.
            if (!touches && Mathf.Abs(x - y) < 0.005f) return;
            rows.Add(new Row { Name = name, Value = "x" + x.ToString(fmt) + " → x" + y.ToString(fmt), Mood = moodOf(x, y, higher) });
        }

        // Plain number row with an optional unit.
        static void Num(string name, float x, float y, bool higher, bool touches, string unit,
            List<Row> rows, Func<float, float, bool, int> moodOf)
        {
            if (!touches && Mathf.Abs(x - y) < 0.005f) return;
            rows.Add(new Row { Name = name, Value = Num(x) + unit + " → " + Num(y) + unit, Mood = moodOf(x, y, higher) });
        }

        // "Every n-th shot" row: a smaller non-zero count is a gain.
        static void Ticks(string name, int x, int y, bool touches, int scale,
            List<Row> rows, Func<float, float, bool, int> moodOf)
        {
            // Doesn't use moodOf. Going from never (0) to any rate, or to a smaller positive
            // count, is a gain; any other change is a loss. Example: 4 to 3 is a gain, 3 to 0 a
            // loss.
            if (!touches && x == y) return;
            int mood;
            if (x == y) mood = 0;
            else if (x == 0 || (y > 0 && y < x)) mood = 1;
            else mood = -1;
            Note(name, Every(x * scale) + " → " + Every(y * scale), mood, rows);
        }

        // Cooldown row in seconds: a shorter non-zero wait is a gain.
        static void Secs(string name, float x, float y, bool touches, List<Row> rows)
        {
            // Same rule as Ticks for seconds: gaining a cooldown from none, or shortening it, is a
            // gain. Example: 10s to 8s is +1.
            bool same = Mathf.Abs(x - y) < 0.005f;
            if (!touches && same) return;
            int mood;
            if (same) mood = 0;
            else if (x <= 0f || (y > 0f && y < x)) mood = 1;
            else mood = -1;
            rows.Add(new Row { Name = name, Value = Secs(x) + " → " + Secs(y), Mood = mood });
        }

        /// <summary>
        /// Adds a row with free text and a mood chosen by the caller.
        /// </summary>
        static void Note(string name, string value, int mood, List<Row> rows)
        {
            rows.Add(new Row { Name = name, Value = value, Mood = mood });
        }

        /// <summary>
        /// Values within 0.05 of a whole number print as that integer, e.g. 2.97 reads "3"; others
        /// keep one decimal, e.g. "2.5".
        /// </summary>
        static string Num(float v) =>
            Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? Mathf.RoundToInt(v).ToString() : v.ToString("0.#");

        /// <summary>
        /// Zero or less reads "never"; under a second keeps two decimals, e.g. "every 0.25s",
        /// otherwise one, e.g. "every 2.5s".
        /// </summary>
        static string Secs(float s) => s <= 0f ? "never" : ("every " + (s < 1f ? s.ToString("0.##") : s.ToString("0.#")) + "s");

        // 0 means never fires; anything else is a rate.
        static string Every(int n) => n <= 0 ? "never" : n == 3 ? "every 3rd" : n == 2 ? "every 2nd" : n == 1 ? "every shot" : "every " + n + "th";
        /// <summary>
        /// Buckets: 0 or less none, under 1 light, under 2 strong, under 3.5 fierce, above that
        /// relentless.
        /// </summary>
        static string Strength(float h) => h <= 0f ? "none" : h < 1f ? "light" : h < 2f ? "strong" : h < 3.5f ? "fierce" : "relentless";
        /// <summary>
        /// Any count other than 1 or 3 (and above 0) reads as the 8-way star.
        /// </summary>
        static string Dirs(int n) => n <= 0 ? "none" : n == 1 ? "back" : n == 3 ? "back + sides" : "8-way star";

        /// <summary>
        /// Uses the same gun choice as the preview; false for a null fighter or a gun without
        /// stats.
        /// </summary>
        public static bool HoldsBeam(Fighter f)
        {
            Power.GunStats gs = f != null ? Power.Gun(GunId(f)) : null;
            return gs != null && gs.IsBeam;
        }

        /// <summary>
        /// Besides the 300-entry reset, this is the only way to drop cached rows, e.g. when data
        /// that Signature does not encode has changed.
        /// </summary>
        public static void Forget() => _cache.Clear();
    }
}
