using System.Collections.Generic;
using UnityEngine;

namespace GungeonRounds.Combat
{
    /// <summary>
    /// Runtime state of one fighter's relics.
    /// </summary>
    public sealed class RelicState
    {
        // Swift Boots roll
        public bool Rolling;
        public Vector2 RollFrom;
        public float RollStart;
        public float NextTrail;

        // Crystal Shard
        public Vector2 LastPos;
        public float StillSince;
        public bool Stone;

        // Soul Furnace / Banshee
        public float Rage;
        public float BerserkUntil;
        public bool BansheeUsed;

        // Demon Pact
        public bool Demon;

        // Iron Mech / Steed
        public float MechUntil, SteedUntil;

        // Whirlwind
        public float WhirlUntil, NextWhirlHit;

        // Warding Totem
        public float TotemUntil;
        public Vector2 TotemPos;

        // Sentry Turret
        public float TurretUntil;
        public Vector2 TurretPos;
        public float TurretNext;

        // Shadow Cloak
        public Vector2 ShadowPos;
        public float ShadowUntil;

        // Reaper's Scythe / Demon Soul
        public int Souls;

        // Cursed Coins
        public float CursedUntil;

        // Lightning Rod
        public float ThunderReady;

        // Wolf Hound
        public Vector2 WolfPos;
        public bool WolfPlaced;
        public float WolfNextBite;

        // Dragon Hawk
        public Vector2 HawkPos;
        public float HawkNext;
        public Vector2 HawkDive;
        /// <summary>
        /// Timestamps of -99 make "time since" checks read as long ago before the first event.
        /// </summary>
        public float HawkDiveAt = -99f;
        public Fighters.Fighter LastRival;
        public float LastRivalAt = -99f;
        public float PrevShot = -99f;
        public int LastGun = -2;

        // Headhunter / Outlaw
        public int HeadKills, RoundKills;

        // Vortex Core: the player currently riding us
        public int RideId = -1;
        public float RideUntil;

        // Bola / Taser
        public float SlowUntil, SlowAmount;
        public int SlowStacks;
        public int RageStacks;
        public float DreamReady;
        public float ShockStockReady;
        public float TaserUntil;
        public float RocketNext;
        public float BolaReady, SolarReady, RailReady;
        public int ShotN;
        public float LastBlankAt = -99f;
        public readonly HashSet<int> BatHit = new HashSet<int>();
        public readonly HashSet<int> TaserHit = new HashSet<int>();
        public float OutlawTimer, NextVolley;

        public float GhostUntil;
        public Vector2 GhostPos;
        public float GhostNext;

        public float NextHeal;          // réfrigérateur: prochain tick de soin
        public float HealBudget;        // réfrigérateur: soin cumulé ce round

        public float BloodNext;         // vampirisme: prochain tick de dégâts
        public float BloodBudget;       // vampirisme: dégâts infligés à l'autre ce round

        public float NextDrain;         // batterie: prochain prélèvement

        /// <summary>
        /// 1 means the speed or fire rate is unchanged.
        /// </summary>
        public float SpeedMult = 1f, RofMult = 1f;
        public readonly List<StatModifier> Mods = new List<StatModifier>();

        // -------- Sync --------
        public byte SentFlags;
        public float NextStateSend;

        // Called once per life. Souls are not reset here.
        public void ResetLife()
        {
            Rage = 0f; BerserkUntil = 0f; BansheeUsed = false;
            Demon = false; Stone = false; RageStacks = 0;
            RideId = -1; RideUntil = 0f; SlowUntil = 0f; SlowStacks = 0;
            WolfPlaced = false;
            MechUntil = SteedUntil = 0f; WhirlUntil = 0f; TaserUntil = 0f;
        }
    }
}
