/*
 * Holds what the game tracks for one player slot: identity and ownership, the PlayerController
 * once the world exists, and per-round and whole-game statistics. It also holds cards, guns and
 * relics, gun and relic effect state, status effects and network replication values. Many
 * timestamps default to -99 so that time-since checks start out expired, and slot fields use -1
 * for none. Derived properties combine these fields with Time.time, MatchState and NetSession to
 * say whether the fighter has a body, can fight, is a ghost, is frozen, or is run by this machine.
 * ResetRound clears only round-scoped state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using GungeonRounds.Fx;
using GungeonRounds.Match;

namespace GungeonRounds.Fighters
{
    /// <summary>
    /// Plain reference type whose fields other code reads and writes directly; Faces.Blob, for
    /// example, writes FacingLeft every frame.
    /// </summary>
    public sealed class Fighter
    {
        public int Slot;
        public string Name;
        public string Look = "";        // character look
        public int ColorIndex = -1;     // locked picker color; -1 until chosen
        public float RollReloadAt;
        public int PickupMoneyRound;
        public int RoundGold;           // scoring: gold made this round
        public int RoundRelics;         // relics taken this round
        public int RoundMobs;           // mobs killed this round
        public int RoundKills;          // kills this round
        public int Bank;
        public int RoundWins;           // round victories in the current game
        public int KillsThisRound;
        /// <summary>
        /// Both arrays are indexed by killer slot and sized for slots 0 to 15. KillsBy spans the
        /// whole game, while KilledByRound is zeroed by ResetRound.
        /// </summary>
        public readonly int[] KillsBy = new int[16]; // player kill counts by killer slot
        public readonly int[] KilledByRound = new int[16]; // this round's player kills by killer slot
        public int TotalKills;          // player kills across the whole game
        public int Deaths;              // deaths across the whole game
        public int DeathsThisRound;     // deaths this round
        public int ShopVisits;
        public int Revenges;
        public int PitFalls;
        public int PitKills;
        public int BossDeaths;
        public int Spent;
        public int GoldDug;
        public int BountiesClaimed;
        public int ChestsOpened;
        public float PushTaken;
        public float PushAt;
        public int RiotShieldHits;
        public int Revives;
        public int LastStands;
        public int Taunts;
        public float RiotShieldDownUntil;
        public float RiotShieldLastHit = -99f;
        public int ReviverSlot = -1;    // who is helping us up right now
        public int TauntKind = -1;
        public float TauntAt = -99f;
        public bool HasTomb;
        public Vector2 TombPos;
        public float ReviveProgress;
        public int TauntLine;
        public readonly Dictionary<string, int> Cards = new Dictionary<string, int>();
        public readonly List<int> Guns = new List<int>();  // ordered pickup ids
        public readonly HashSet<string> Relics = new HashSet<string>();
        public int TabGun = -1;
        public string TabCard;
        public bool HasBounty;
        public bool HadBounty;
        public string[] RelicChoice;
        public float BlankCharges;
        public bool QuickReloadTried;
        public bool QuickReloadHit;
        public float HazardUntil;
        public int BountyClaimedBy = -1;
        public float DiedAt = -1f;
        public int KilledBy = -1;
        public Vector2 DiedPos;
        public int SpoilGun = -1;
        public float QuickReloadResultAt = -99f;
        public float InvulnUntil;
        public float RespawnAt = -1f;
        public float RespawnedAt = -99f;
        public int LastAttacker = -1;
        public float LastAttackTime = -99f;
        public float BossDamage;        // damage dealt to bosses
        public readonly BossPoints BossPts = new BossPoints();
        public bool ShopReady;
        public float ShopExtraS;
        public bool LoadedStage;
        public bool NeedsLoadout;
        public int Keys;
        public int FreeCards;
        public float LastDamagedAt = -99f;
        public float LastRollAt = -99f;
        public int LastShotFrame = -1;
        public float ShotBoost = 1f;
        public int ShotCounter;
        public int ShotFrameCount;
        public bool FacingLeft;         // sticky facing: keeps last side on a dead stop

        // Relic state.
        public float LastBeamEndAt = -99f;
        public float LastShotAt = -99f;
        public bool SecondWindUsed;
        public bool FeatherfallUsed;
        public float ShieldUntil;
        public float ShieldEndedAt = -99f;
        public float GhostUntil;
        public float FireSince = -1f;
        /// <summary>
        /// Gun ids gathered here are cleared by ResetRound each round.
        /// </summary>
        public readonly HashSet<int> DudGuns = new HashSet<int>();
        public float HitIframeUntil;
        public bool CapeUsed;
        public bool PhoenixUsed;
        public int BulletCounter;
        public int StandCounter;
        public int HotSwapLeft;

        // Novelty gun behaviours.
        public bool ShotLastExplode;
        public float SpinUp;
        public float NextRushAt;
        public float SentryAt;
        public bool WasReloading;
        public int PrismHits;
        public int BeastStacks;

        public int TwinCounter;
        public int ArmCounter;
        public float ChronoReadyAt;
        public readonly List<UnityEngine.Vector3> ChronoHist = new List<UnityEngine.Vector3>();
        public float StormAt;
        public float RansomBossAcc;

        // Status pipeline.
        public int BurnSlot = -1, ShockSlot = -1, ToxinSlot = -1;
        public float ExposedMult = 1f;
        public float Burn, Chill, Shock, Toxin;
        public float BurnAcc, ToxinAcc; // fractional tick damage
        public float LastBurnAt, LastChillAt, LastShockAt, LastToxinAt;
        public float FrozenUntil, ExposedUntil;
        public float ChillImmuneUntil;
        public byte ViewBurn, ViewChill, ViewShock, ViewToxin, ViewFlags;
        public float NextStatusSendAt;
        public float NextAimSendAt;
        public Vector2 NetTarget;
        public BotBrain Brain;
        public FighterCommand Cmd;

        // Replication.
        public Vector2 NetPos;
        public Vector2 NetVel;
        public float NetAim;
        public float NetTime;
        public readonly Net.SnapBuffer NetBuf = new Net.SnapBuffer();
        public bool WasRolling;
        public float NextStateAt;

        public bool NetFiring;          // held-fire state
        public float LastFiredAt = -99f;
        public short NetGun;            // equipped gun pickup id
        public Vector2 NetRollDir;
        public bool NetRollPlayed;      // we played the roll SFX ourselves for the current roll

        /// <summary>Round score: gold, relics, mobs and kills.</summary>
        public int RoundScore { get { return RoundGold + 30 * RoundRelics + 5 * RoundMobs + 25 * RoundKills; } }

        /// <summary>True while this fighter is eliminated, or dead during a boss stage.</summary>
        public bool IsGhost { get { return HasBody && (Eliminated || (Dead && MatchState.IsBossStage)); } }

        /// <summary>
        /// True until Time.time reaches FrozenUntil; ResetRound sets FrozenUntil to 0, which ends
        /// any freeze.
        /// </summary>
        public bool Frozen { get { return Time.time < FrozenUntil; } }

        /// <summary>Host runs AI and owns the canonical state; clients only apply snapshots.</summary>
        public bool IsMine { get { return Kind == FighterKind.Local || Kind == FighterKind.Bot && Net.NetSession.IsAuthority; } }
        /// <summary>This fighter is the human at this machine's keyboard.</summary>
        public bool IsLocalHuman { get { return Kind == FighterKind.Local; } }
        /// <summary>
        /// For IsMine, Local fighters are always run here and Bots only on the authority. Because
        /// &amp;&amp; binds tighter than ||, the Bot test and the authority test are evaluated
        /// together.
        /// </summary>
        public FighterKind Kind;
        public int OwnerPeer;
        public int Face;
        public Color Color;
        public int Nemesis = -1;
        public PlayerController Pc;     // null until the game world exists
        /// <summary>
        /// The bool cast is Unity's destroyed-object check, so a controller that was destroyed but
        /// is still referenced counts as no body.
        /// </summary>
        public bool HasBody { get { return Pc != null && (bool)Pc; } }
        /// <summary>
        /// ResetRound copies MaxHp into Hp, so MaxHp must already be set when a round is reset.
        /// </summary>
        public float Hp, MaxHp;
        public int Money;

        /// <summary>
        /// Requires a body and neither Dead nor Eliminated. A ghost is always Dead or Eliminated,
        /// so a ghost never passes this check.
        /// </summary>
        public bool CanFight { get { return HasBody && !Dead && !Eliminated; } }
        public bool Eliminated;
        public bool Dead;
        /// <summary>
        /// Returns the origin when there is no body; only HasBody tells that case apart from a
        /// fighter standing at zero.
        /// </summary>
        public UnityEngine.Vector2 Center { get { return HasBody ? ((GameActor)Pc).CenterPosition : UnityEngine.Vector2.zero; } }

        /// <summary>
        /// Stack count for a card id, or 0 for a card never taken.
        /// </summary>
        public int CardCount(string id)
        {
            int n; return Cards.TryGetValue(id, out n) ? n : 0;
        }

        /// <summary>
        /// Exact, case-sensitive match using the set's default string comparer.
        /// </summary>
        public bool HasRelic(string id) { return Relics.Contains(id); }

        /// <summary>
        /// Clears round scores, death and respawn times, the last attacker, statuses, shield and
        /// ghost timers and several once-per-round relic flags, then refills Hp. Bank, RoundWins,
        /// TotalKills, Deaths, KillsBy, Money, Keys, Cards, Guns, Relics and CapeUsed carry over.
        /// </summary>
        public void ResetRound()
        {
            RoundGold = 0;
            RoundRelics = 0;
            RoundMobs = 0;
            RoundKills = 0;
            Eliminated = false;
            Dead = false;
            DiedAt = -1f;
            RespawnAt = -1f;
            KillsThisRound = 0;
            DeathsThisRound = 0;
            // Zeroes this round's per-killer counts, while KillsBy keeps the game totals.
            Array.Clear(KilledByRound, 0, KilledByRound.Length);
            LastAttacker = -1;
            LastAttackTime = -99f;
            BossDamage = 0f;
            Hp = MaxHp;
            SecondWindUsed = false;
            FeatherfallUsed = false;
            QuickReloadTried = false;
            HasBounty = false;
            PhoenixUsed = false;
            ShieldUntil = 0f;
            GhostUntil = 0f;
            FrozenUntil = 0f;
            ExposedUntil = 0f;
            ChillImmuneUntil = 0f;
            Burn = Chill = Shock = Toxin = 0f;
            BurnSlot = ShockSlot = ToxinSlot = -1;
            LastDamagedAt = -99f;
            FireSince = -1f;
            DudGuns.Clear();
            // Drops buffered snapshots, so replication in the new round does not start from the
            // previous round's positions.
            NetBuf.Clear();
        }

        public float ReloadElapsed;
        public Gun ReloadGun;
        public bool ReloadWas;
        /// <summary>
        /// Debug text such as [2:P3/Bot] for slot 2, name P3 and kind Bot.
        /// </summary>
        public override string ToString() { return string.Format("[{0}:{1}/{2}]", Slot, Name, Kind); }
    }
}
