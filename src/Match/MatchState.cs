/*
 * Keeps the state of one match in static fields: the settings, the fighter list, the phase, the
 * stage and chamber depth, and the round clock. Read-only properties derive the timing windows,
 * boss scaling, shop deadlines and fighter lookups from those fields. Other code advances Clock
 * and PhaseTimer and assigns Phase, so every derived answer moves with them. MatchSettings
 * round-trips through a byte array, and FromBytes forces any decoded value back into the supported
 * ranges. Reset returns to a lobby start but leaves Settings, Seed, ShopExtraS and the gold fields
 * untouched.
 */
using System.Collections.Generic;
using GungeonRounds.Data;
using GungeonRounds.Fighters;
using GungeonRounds.Net;
using UnityEngine;

namespace GungeonRounds.Match
{
    public sealed class MatchSettings
    {
        public MatchMode Mode = MatchMode.Chambers;
        public int Bots = 3;
        public string BotDifficulty = "normal";
        public bool Pandora;

        /// <summary>
        /// Mode and Bots are each written as a single byte, so a bot count above 255 wraps. A null
        /// difficulty is written as "normal". The field order must match what FromBytes reads.
        /// </summary>
        public byte[] ToBytes()
        {
            var ms = new System.IO.MemoryStream();
            var w = new System.IO.BinaryWriter(ms);
            w.Write((byte)Mode);
            w.Write((byte)Bots);
            w.Write(BotDifficulty ?? "normal");
            w.Write(Pandora);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the fields back in ToBytes order. Pandora is read only if bytes remain, so a
        /// shorter payload leaves it false. After reading, an unknown mode falls back to Chambers
        /// and an unknown difficulty falls back to "normal".
        /// </summary>
        public static MatchSettings FromBytes(byte[] b)
        {
            var r = new PacketReader(b);
            var s = new MatchSettings();
            s.Mode = (MatchMode)r.ReadByte();
            s.Bots = r.ReadByte();
            s.BotDifficulty = r.Str(16);
            if (r.Left > 0) s.Pandora = r.ReadBoolean();
            if (s.Mode != MatchMode.Chambers && s.Mode != MatchMode.Endless) s.Mode = MatchMode.Chambers;
            // Mathf.Max(0, 7) is 7, so the bot count ends up in 0..7; a decoded 200 becomes 7.
            s.Bots = Mathf.Clamp(s.Bots, 0, Mathf.Max(0, 7));
            if (s.BotDifficulty != "easy" && s.BotDifficulty != "normal" && s.BotDifficulty != "hard") s.BotDifficulty = "normal";
            return s;
        }
    }

    /// <summary>The run.</summary>
    public static class MatchState
    {
        public static MatchSettings Settings = new MatchSettings();
        public static readonly List<Fighter> Fighters = new List<Fighter>();

        public static bool Active;
        private static Phase _phase = Phase.Lobby;

        public static Phase Phase
        {
            get { return _phase; }
            set
            {
                // Only an actual change logs anything, so assigning the current phase again is
                // silent. Entering Loading during a match also dumps memory and build logs.
                if (value != _phase)
                {
                    _phase = value;
                    if (Active) Plugin.Log.LogInfo("[match] phase " + value + " (stage " + Stage + ", clock " + Clock.ToString("0.0") + "s, alive " + AliveCountSafe() + ")");
                    if (Active && value == Phase.Loading) { Mem.Log(); FighterManager.LogBuilds(); }
                }
            }
        }
        public static int Stage = 1;            // every third stage is a boss
        public static int ChamberIndex;         // index into Sheets.Chambers (depth sorted)
        public static string ThemeId = "";      // chamber id; "" = same as depth
        public static int Loop;                 // endless mode loop counter
        public static int Seed;
        public static float Clock;              // seconds this round so far
        public static float PhaseTimer;         // seconds since phase entered
        public static int LastRoundWinner = -1;
        public static int LastGoldAmount;
        public static readonly List<int> LastGoldWinners = new List<int>();
        public static int MatchWinner = -1;
        public static bool BossCleared;
        public static int BossTopSlot = -1;

        /// <summary>
        /// Stages 3, 6 and 9 are boss stages; stages 1, 2, 4 and 5 are normal rounds.
        /// </summary>
        public static bool IsBossStage { get { return (Stage % 3) == 0; } }
        public static bool InRound { get { return Active && (Phase == Phase.Round || Phase == Phase.Boss); } }
        public static bool InCombatPhase { get { return Active && (Phase == Phase.Round || Phase == Phase.Boss || Phase == Phase.Countdown); } }
        // Respawns close once the last-room mark is reached.
        public static bool NoRespawnPhase { get { return Phase == Phase.Round && Clock >= LastRoomAt; } }
        public static float TimeLeft { get { return Mathf.Max(0f, LastRoomAt - Clock); } }
        // Gamemode clock: the last-room arena, then the duel, then overtime.
        public static float LastRoomAt { get { return 120f; } }
        /// <summary>
        /// With LastRoomAt at 120, the duel countdown runs from 120 to 130 s, the duel from 130 to
        /// 160 s, and overtime from 160 s on. InDuel stays true during overtime, because both
        /// checks only test that Clock is past their start.
        /// </summary>
        public static float DuelAt { get { return LastRoomAt + 10f; } }
        public static float DuelEndAt { get { return DuelAt + 30f; } }
        public static float DuelTimeLeft { get { return Mathf.Max(0f, DuelEndAt - Clock); } }
        public static bool InLastRoom { get { return Phase == Phase.Round && Clock >= LastRoomAt; } }
        public static bool DuelCountdown { get { return InLastRoom && Clock < DuelAt; } }
        public static bool InDuel { get { return InLastRoom && Clock >= DuelAt; } }
        public static bool Overtime { get { return Phase == Phase.Round && Clock >= DuelEndAt; } }
        /// <summary>
        /// A 10 s window, from 110 to 120 s, just before the last room opens.
        /// </summary>
        public static bool DuelWarning { get { return Phase == Phase.Round && Clock >= 110f && Clock < LastRoomAt; } }
        /// <summary>
        /// Gives the longest remaining shop time among non-bot fighters whose shop is still open,
        /// or 0 when there are none.
        /// </summary>
        public static float ShopTimeLeft
        {
            get
            {
                float best = 0f;
                foreach (Fighter f in Fighters)
                {
                    if (f.Kind == FighterKind.Bot || ShopClosedFor(f)) continue;
                    best = Mathf.Max(best, ShopTimeLeftFor(f));
                }
                return best;
            }
        }
        public static int StillShopping
        {
            // Counts the same fighters that ShopTimeLeft scans.
            get { int n = 0; foreach (Fighter f in Fighters) if (f.Kind != FighterKind.Bot && !ShopClosedFor(f)) n++; return n; }
        }
        public static ChambersRow Chamber { get { return Theme; } }
        /// <summary>
        /// A ThemeId that matches a chamber Id overrides the depth's own chamber. An empty or
        /// unknown id falls back to Depth.
        /// </summary>
        public static ChambersRow Theme
        {
            get
            {
                List<ChambersRow> s = SortedChambers;
                if (!string.IsNullOrEmpty(ThemeId)) foreach (ChambersRow r in s) if (r.Id == ThemeId) return r;
                return Depth;
            }
        }
        /// <summary>
        /// ChamberIndex is clamped into the sorted list, so an index past the end gives the deepest
        /// chamber. The list needs at least one row.
        /// </summary>
        public static ChambersRow Depth { get { List<ChambersRow> s = SortedChambers; return s[Mathf.Clamp(ChamberIndex, 0, s.Count - 1)]; } }
        // >0: boss fights in a harder theme than the depth (nerfed); <0: easier (buffed).
        public static int BossTierGap { get { return IsBossStage ? Theme.Order - Depth.Order : 0; } }
        /// <summary>
        /// For a gap of 2, HP is 0.84² ≈ 0.706; for a gap of -1, HP is 1.1.
        /// </summary>
        public static float BossTierHpMult
        {
            get { int g = BossTierGap; return g < 0 ? Mathf.Pow(1.1f, -g) : Mathf.Pow(0.84f, g); }
        }
        public static float BossTierDamageMult
        {
            // For a gap of 2, damage is 0.9² = 0.81; for a gap of -2, damage is 1.06² ≈ 1.124.
            get { int g = BossTierGap; return g < 0 ? Mathf.Pow(1.06f, -g) : Mathf.Pow(0.9f, g); }
        }
        public static float BossTierSpeed
        {
            // Only positive gaps slow the boss, by 4% per tier with a floor of 0.8 from gap 5 on.
            // A gap of 2 gives 0.92, and negative gaps keep full speed.
            get { int g = BossTierGap; return g > 0 ? Mathf.Max(0.8f, 1f - 0.04f * g) : 1f; }
        }
        private static List<ChambersRow> _sorted;
        public static List<ChambersRow> SortedChambers
        {
            get
            {
                // Built once on first use as a sorted copy of Sheets.Chambers, so later changes to
                // that sheet are not seen here.
                if (_sorted == null)
                {
                    _sorted = new List<ChambersRow>(Sheets.Chambers);
                    _sorted.Sort((a, b) => a.Order.CompareTo(b.Order));
                }
                return _sorted;
            }
        }
        /// <summary>
        /// Each endless loop compounds on the depth's multipliers: at Loop 2, HP is ×1.5625 and
        /// damage (the next line) is ×1.3225.
        /// </summary>
        public static float EnemyHpMult { get { return Depth.EnemyHpMult * Mathf.Pow(1.25f, Loop); } }
        public static float EnemyDamageMult { get { return Depth.EnemyDamageMult * Mathf.Pow(1.15f, Loop); } }

        public static Fighter Local
        {
            // Returns the first fighter of kind Local, or null when there is none.
            get { for (int i = 0; i < Fighters.Count; i++) if (Fighters[i].Kind == FighterKind.Local) return Fighters[i]; return null; }
        }
        public static int LivingCount
        {
            get { int n = 0; foreach (Fighter f in Fighters) if (!f.Eliminated) n++; return n; }
        }

        public static string StageLabel
        {
            get
            {
                string loop = Settings.Mode == MatchMode.Endless ? "Endless loop " + (Loop + 1) + " - " : "";
                // Round numbers restart every three stages: stage 4 is "Round 1", stage 5 is
                // "Round 2", and stage 6 is the BOSS. Endless mode shows Loop + 1.
                return loop + (IsBossStage ? Chamber.Name + " - BOSS" : Chamber.Name + " - Round " + ((Stage - 1) % 3 + 1));
            }
        }

        private static int AliveCountSafe()
        {
            int n = 0; foreach (Fighter f in Fighters) if (!f.Eliminated) n++; return n;
        }

        /// <summary>
        /// The base is 25 s plus the global and per-fighter extras. A non-bot fighter with a
        /// pending RelicChoice during Shop gets 45 s of PhaseTimer before its countdown starts, and
        /// that result is not clamped, so it can drop below zero. With no extras and PhaseTimer at
        /// 50: the relic case gives 25 - 5 = 20, and the normal case gives max(0, 25 - 50) = 0.
        /// </summary>
        public static float ShopTimeLeftFor(Fighter f)
        {
            if (f != null && f.RelicChoice != null && f.Kind != FighterKind.Bot && Phase == Phase.Shop)
                return 25f + ShopExtraS + f.ShopExtraS - Mathf.Max(0f, PhaseTimer - 45f);
            return Mathf.Max(0f, 25f + ShopExtraS + (f != null ? f.ShopExtraS : 0f) - PhaseTimer);
        }
        public static float ShopExtraS;
        /// <summary>
        /// The shop counts as closed for a null fighter, for a fighter marked ready, or once the
        /// fighter's time reaches zero or less.
        /// </summary>
        public static bool ShopClosedFor(Fighter f) { return f == null || f.ShopReady || ShopTimeLeftFor(f) <= 0f; }

        /// <summary>
        /// Returns the first fighter in the given slot, or null.
        /// </summary>
        public static Fighter BySlot(int slot)
        {
            for (int i = 0; i < Fighters.Count; i++) if (Fighters[i].Slot == slot) return Fighters[i];
            return null;
        }
        public static Fighter ByPc(PlayerController pc)
        {
            if (pc == null) return null;
            for (int i = 0; i < Fighters.Count; i++) if (Fighters[i].Pc == pc) return Fighters[i];
            return null;
        }
        /// <summary>
        /// An actor that is not a PlayerController casts to null, which gives null.
        /// </summary>
        public static Fighter ByActor(GameActor a) { return ByPc(a as PlayerController); }

        public static void Reset()
        {
            // Active is cleared before Phase is set, so the reset to Lobby writes no phase log.
            Active = false;
            Phase = Phase.Lobby;
            Fighters.Clear();
            Stage = 1;
            ChamberIndex = 0;
            ThemeId = "";
            Themes.Reset();
            Loop = 0;
            Clock = 0f;
            PhaseTimer = 0f;
            LastRoundWinner = -1;
            MatchWinner = -1;
            BossCleared = false;
            BossTopSlot = -1;
        }
    }
}
