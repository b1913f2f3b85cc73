/*
 * Holds one card as a flat set of public fields with no logic or validation. It has text for
 * identity and display, an int Price, float stat modifiers, integer counters and further behaviour
 * values. Any field that is never assigned keeps its default, 0 or null.
 */
using System;
using GungeonRounds.Fighters;
using GungeonRounds.Match;

namespace GungeonRounds.Data
{
    public sealed class CardsRow
    {
        public string Id;
        public string Name;
        public string Rarity;
        public string Part;
        public string Color;
        public int Price;
        public string Description;
        public string BeamDesc;

        /// <summary>
        /// Float stat values. Nothing here limits their sign or range, so negative values pass
        /// through unchanged.
        /// </summary>
        public float Damage;
        public float RateOfFire;
        public float Reload;
        public float Clip;
        public float ProjectileSpeed;
        public float Range;
        public float MoveSpeed;
        public float Accuracy;
        public float BulletScale;
        public float Knockback;
        public float RollSpeed;
        public float RollDistance;
        public float BlankRecharge;

        public float MaxHpAdd;
        public float BouncesAdd;
        public float PierceAdd;
        public float ExtraProjectiles;
        public float Homing;
        public float Guidance;
        public float Lifesteal;
        public float RegenHpPerS;
        public float Burn;
        public float Chill;
        public float Shock;
        public float Toxin;
        public float Grow;
        public float RollDamage;
        public float BlankHeal;
        public float BlankShield;

        /// <summary>
        /// These effects are stored as ints, unlike the float group above. ProjFrom and SoundFrom
        /// below are ints as well.
        /// </summary>
        public int ExplodeEvery;
        public int CritEvery;
        public int Split;
        public int Chain;
        public int RollReload;
        public int RollNova;
        public int BlankCharges;
        public int BlankNova;

        public int ProjFrom;
        public int SoundFrom;

        /// <summary>
        /// Tint and Trail are free text, null when not set.
        /// </summary>
        public string Tint;
        public string Trail;

        /// <summary>
        /// Role is text. The fields after it mix ints (Burst, StunEvery, Phase, Boomerang,
        /// NoReload, SingularityEvery, Mirror, RollGlide) with floats.
        /// </summary>
        public string Role;
        public int Burst;
        public float Execute;
        public float FirstShot;
        public float LastShot;
        public float PointBlank;
        public int StunEvery;

        public float Wave;
        public float Accel;
        public float Spinup;
        public float ReloadBoost;
        public float KillBlast;
        public int Phase;
        public float CritBonus;
        public float SentryS;
        public int Boomerang;

        public float StatusBonus;
        public float HpPerShot;
        public int NoReload;
        public float Orbit;
        public int SingularityEvery;
        public int Mirror;

        public float Vamp;
        public float BlankReflect;
        public float RollTeleport;
        public float AutoShieldS;
        public float Thorns;
        public float RollGhostS;
        public float PickupRadius;
        public float Interest;
        public float KillHeal;
        public float RushOnHit;
        public int RollGlide;
        public float FrontShield;

        /// <summary>
        /// Fx is a single string.
        /// </summary>
        public string Fx;

        /// <summary>
        /// Verified is free text, and every row type in this namespace has such a field. GunPool
        /// writes "auto" into the GunsRow version for the guns it generates.
        /// </summary>
        public string Verified;
    }
}
