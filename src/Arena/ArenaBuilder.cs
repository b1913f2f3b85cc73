using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Dungeonator;
using GungeonRounds.Data;
using GungeonRounds.Match;
using GungeonRounds.Net;

namespace GungeonRounds.Arena
{
    /// <summary>
    /// Our own flow per round — "entrance -> encounter rooms" or the boss's own path — built
    /// on the stage's real flow and room tables, so the rooms are authentic but the layout is
    /// ours. Also prepares each built floor: cleared rooms, walkable cells and spawn points.
    /// </summary>
    public static class ArenaBuilder
    {
        /// <summary>
        /// Every flow built here is named with this prefix.
        /// </summary>
        public const string FlowPrefix = "GR_";

        public static DungeonFlow CurrentFlow;
        public static string CurrentFlowName;
        /// <summary>
        /// True from LoadStage until SetupFloor. While it is set, prerequisites pass and injection
        /// data isn't attached.
        /// </summary>
        public static bool GeneratingOurs;
        public static bool CurrentIsBoss;

        /// <summary>Open cells at the moment of setup.</summary>
        private static readonly HashSet<IntVector2> _openAtSetup = new HashSet<IntVector2>();
        /// <summary>
        /// Reads the set captured at setup, not live cell state. It is empty on boss floors.
        /// </summary>
        public static bool IsOpenFixed(IntVector2 c) { return _openAtSetup.Contains(c); }
        public static int OpenAtSetupHash;

        public static readonly List<IntVector2> FloorCells = new List<IntVector2>();
        public static readonly List<Vector2> SpawnPoints = new List<Vector2>();
        public static IntVector2 IslandCenter;
        public static int LayoutHash;
        /// <summary>
        /// -1 until a floor has been set up.
        /// </summary>
        public static int LayoutStage = -1;

        /// <summary>
        /// Private field reached by name; it has to match the game's field.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameManager, int> RunSeedRef = AccessTools.FieldRefAccess<GameManager, int>("m_currentRunSeed");

        /// <summary>
        /// How many encounter rooms a floor gets: four, plus one for every fighter beyond
        /// two, at most eleven.
        /// </summary>
        public static int RoomsFor(int fighters) { return Mathf.Clamp(4 + Mathf.Max(0, fighters - 2), 4, 11); }

        /// <summary>
        /// A minimal flow with one fallback room table and no restrictions or injections.
        /// </summary>
        private static DungeonFlow NewFlow(string name, GenericRoomTable table)
        {
            // Empty lists and no phantom table, so generation adds no rooms of its own to the
            // flow.
            var flow = ScriptableObject.CreateInstance<DungeonFlow>();
            flow.name = name;
            flow.fallbackRoomTable = table;
            flow.phantomRoomTable = null;
            flow.subtypeRestrictions = new List<DungeonFlowSubtypeRestriction>();
            flow.flowInjectionData = new List<ProceduralFlowModifierData>();
            flow.sharedInjectionData = new List<SharedInjectionData>();
            flow.Initialize();
            return flow;
        }

        private static DungeonFlowNode NewNode(DungeonFlow flow, string guid, PrototypeDungeonRoom.RoomCategory cat, PrototypeDungeonRoom exact = null, GenericRoomTable table = null)
        {
            var n = new DungeonFlowNode(flow);
            n.guidAsString = guid;
            n.nodeType = DungeonFlowNode.ControlNodeType.ROOM;
            n.roomCategory = cat;
            n.overrideExactRoom = exact;
            n.overrideRoomTable = table;
            // Mandatory with full chance, so every node is always placed.
            n.priority = DungeonFlowNode.NodePriority.MANDATORY;
            n.percentChance = 1f;
            n.forcedDoorType = DungeonFlowNode.ForcedDoorType.NONE;
            n.loopForcedDoorType = DungeonFlowNode.ForcedDoorType.NONE;
            // these come back null from JSON deserialization — CheckForRestrictions dereferences them
            n.chainRules = new List<ChainRule>();
            n.subchainIdentifiers = new List<string>();
            // Empty strings rather than null.
            n.loopTargetNodeGuid = string.Empty;
            n.parentNodeGuid = string.Empty;
            return n;
        }

        /// <summary>The dungeon prefab's first flow that has a first node.</summary>
        private static DungeonFlow SourceFlow(Dungeonator.Dungeon prefab)
        {
            // Null when the prefab didn't load or has no flow with a first node.
            if (prefab == null || prefab.PatternSettings == null || prefab.PatternSettings.flows == null) return null;
            foreach (var f in prefab.PatternSettings.flows)
                if (f != null && f.FirstNode != null) return f;
            return null;
        }

        /// <summary>The flow's fallback table, else the first table of one of its NORMAL nodes.</summary>
        private static GenericRoomTable TableOf(DungeonFlow src)
        {
            // Can return null; the flow then has no fallback table.
            if (src == null) return null;
            if (src.fallbackRoomTable) return src.fallbackRoomTable;
            foreach (var n in src.AllNodes)
                if (n.overrideRoomTable && n.roomCategory == PrototypeDungeonRoom.RoomCategory.NORMAL) return n.overrideRoomTable;
            return null;
        }

        /// <summary>An encounter flow: the stage's own entrance, then loops of generic encounter rooms.</summary>
        public static DungeonFlow BuildArenaFlow(ChambersRow ch, int rooms, int seed)
        {
            var src = SourceFlow(DungeonDatabase.GetOrLoadByName(ch.DungeonPrefab));
            if (src == null) throw new Exception("no source flow for " + ch.DungeonPrefab);
            // Room count is part of the name, so floors of different sizes from one stage don't
            // share a name.
            var flow = NewFlow(FlowPrefix + "Arena_" + ch.Id + "_" + rooms, TableOf(src));
            var srcFirst = src.FirstNode;
            var entrance = NewNode(flow, "gr-entrance", PrototypeDungeonRoom.RoomCategory.ENTRANCE, srcFirst.overrideExactRoom, srcFirst.overrideRoomTable);
            flow.AddNodeToFlow(entrance, null);
            flow.FirstNode = entrance;
            var rng = new Rng(seed);
            // an outer loop of at least three rooms, the rest as a second loop branching off its middle
            int outer = Mathf.Max(3, (rooms + 1) / 2);
            int inner = rooms - outer;
            DungeonFlowNode prev = entrance;
            DungeonFlowNode first = null;
            DungeonFlowNode mid = null;
            for (int i = 0; i < outer; i++)
            {
                var n = NewNode(flow, "gr-a" + i, PrototypeDungeonRoom.RoomCategory.NORMAL, null, null);
                flow.AddNodeToFlow(n, prev);
                if (i == 0) first = n;
                // With outer 4 the branch leaves from room index 2.
                if (i == outer / 2) mid = n;
                prev = n;
            }
            // Closes the outer loop from its last room back to the first.
            if (outer >= 3) flow.LoopConnectNodes(prev, first);
            if (inner > 0)
            {
                prev = mid ?? first;
                for (int i = 0; i < inner; i++)
                {
                    var n = NewNode(flow, "gr-b" + i, PrototypeDungeonRoom.RoomCategory.NORMAL, null, null);
                    flow.AddNodeToFlow(n, prev);
                    prev = n;
                }
                // A single inner room stays a dead end; two or more loop back to the first outer
                // room.
                if (inner >= 2) flow.LoopConnectNodes(prev, first);
            }
            Plugin.Log.LogInfo(string.Format("[arena] flow {0}: {1} rooms (loops {2}+{3}) table={4} seed={5} r={6}",
                ((UnityEngine.Object)flow).name, rooms, outer, inner, flow.fallbackRoomTable ? flow.fallbackRoomTable.name : "none", seed, rng.Next() % 10u));
            return flow;
        }

        /// <summary>
        /// The boss floor: the run's own path from the entrance to the boss room, keeping the
        /// boss and the exact special rooms on the way; ordinary, reward and secret rooms are left out.
        /// </summary>
        public static DungeonFlow BuildBossFlow(ChambersRow ch)
        {
            // Throws when the stage has no usable source flow.
            var src = SourceFlow(DungeonDatabase.GetOrLoadByName(ch.DungeonPrefab));
            if (src == null) throw new Exception("no source flow for " + ch.DungeonPrefab);
            DungeonFlowNode src_boss = null;
            foreach (var n in src.AllNodes)
                if (n.roomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) { src_boss = n; break; }
            // the chain from the boss up to the flow root
            var chain = new List<DungeonFlowNode>();
            // Walks parent guids up from the boss. Inserting at the front leaves the root at index
            // 0.
            for (var b = src_boss; b != null; b = string.IsNullOrEmpty(b.parentNodeGuid) ? null : src.GetNodeFromGuid(b.parentNodeGuid))
                chain.Insert(0, b);
            foreach (var c in chain)
                Plugin.Log.LogInfo("[arena] boss chain node " + c.roomCategory + " exact=" + (c.overrideExactRoom ? c.overrideExactRoom.name : "-") + " table=" + (c.overrideRoomTable ? c.overrideRoomTable.name : "-"));
            var srcFirst = src.FirstNode;
            var flow = NewFlow(FlowPrefix + "Boss_" + ch.Id, TableOf(src));
            var entrance = NewNode(flow, "gr-entrance", PrototypeDungeonRoom.RoomCategory.ENTRANCE, srcFirst.overrideExactRoom, srcFirst.overrideRoomTable);
            flow.AddNodeToFlow(entrance, null);
            flow.FirstNode = entrance;
            var prev = entrance;
            int bn = 0;
            // Starts at 1: our entrance takes the root's place.
            for (int i = 1; i < chain.Count; i++)
            {
                var c = chain[i];
                bool keep = c == src_boss
                    || (c.overrideExactRoom
                        && c.roomCategory != PrototypeDungeonRoom.RoomCategory.NORMAL
                        && c.roomCategory != PrototypeDungeonRoom.RoomCategory.REWARD
                        && c.roomCategory != PrototypeDungeonRoom.RoomCategory.SECRET);
                if (!keep) continue;
                var n = NewNode(flow, "gr-boss" + bn, c.roomCategory, c.overrideExactRoom, c.overrideRoomTable);
                // The source's forced door type is copied onto the kept room.
                n.forcedDoorType = c.forcedDoorType;
                flow.AddNodeToFlow(n, prev);
                prev = n;
                bn++;
            }
            // No boss node in the source: a generic boss room from the fallback table follows the
            // entrance.
            if (chain.Count == 0)
            {
                var boss = NewNode(flow, "gr-boss", PrototypeDungeonRoom.RoomCategory.BOSS, null, null);
                flow.AddNodeToFlow(boss, prev);
            }
            return flow;
        }

        /// <summary>
        /// Load a stage's arena: builds our flow, then has the game load it with the stage's
        /// dungeon prefab and scene, prereqs bypassed, injections off.
        /// </summary>
        public static void LoadStage(ChambersRow ch, bool boss, int rooms, int seed)
        {
            var gm = GameManager.Instance;
            CurrentIsBoss = boss;
            // Boss floors ignore rooms and seed.
            CurrentFlow = boss ? BuildBossFlow(ch) : BuildArenaFlow(ch, rooms, seed);
            CurrentFlowName = ((UnityEngine.Object)CurrentFlow).name;
            // Set before the load so the prerequisite and injection patches are active during
            // generation.
            GeneratingOurs = true;
            // take the title menu down and keep the foyer and its intro out of the way
            var menu = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (menu)
            {
                try { menu.DisableMainMenu(); }
                catch (Exception e) { Plugin.Log.LogWarning("[arena] title: " + e.Message); }
            }
            Foyer.DoIntroSequence = false;
            Foyer.DoMainMenu = false;
            gm.IsFoyer = false;
            gm.IsSelectingCharacter = false;
            GameManager.IsReturningToBreach = false;
            // a full bootstrap only when there is no player yet (the first round)
            if (gm.PrimaryPlayer == null)
            {
                GameManager.SKIP_FOYER = true;
                gm.ClearPerLevelData();
                gm.ClearPlayers();
                // the sound bank has to be loaded before the character spawns
                uint bank = 1;
                AkSoundEngine.LoadBank("SFX.bnk", -1, ref bank);
                GameManager.PlayerPrefabForNewGame = (GameObject)BraveResources.Load("PlayerRogue", ".prefab");
                GameStatsManager.Instance.BeginNewSession(GameManager.PlayerPrefabForNewGame.GetComponent<PlayerController>());
            }
            gm.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
            gm.CurrentGameMode = GameManager.GameMode.NORMAL;
            // Set before the load so generation runs with this round's seed.
            SetRunSeedQuiet(seed);
            Plugin.Log.LogInfo("[arena] loading " + CurrentFlowName + " prefab=" + ch.DungeonPrefab + " scene=" + ch.Scene + " seed=" + seed);
            // The lookup by name goes through FlowDbPatch, which returns CurrentFlow.
            gm.LoadCustomFlowForDebug(CurrentFlowName, ch.DungeonPrefab, ch.Scene);
        }

        public static void SetRunSeedQuiet(int seed)
        {
            // writes the run seed field directly
            if (GameManager.HasInstance) RunSeedRef(GameManager.Instance) = seed;
        }

        /// <summary>
        /// Post-build setup: encounter rooms emptied of enemies, the layout hash, the walkable
        /// cells and the open set, the spawn points, and the revealed map.
        /// </summary>
        public static void SetupFloor(int seed, int fighters)
        {
            // Cleared first, so the prerequisite and injection patches stop applying from here on.
            GeneratingOurs = false;
            var d = GameManager.Instance.Dungeon;

            FloorCells.Clear();
            SpawnPoints.Clear();
            _openAtSetup.Clear();
            OpenAtSetupHash = 0;
            int gi = 17;
            foreach (var rr in d.data.rooms)
            {
                // Depends on room order, base positions and names. Integer overflow wraps rather
                // than throwing.
                gi = gi * 31 + rr.area.basePosition.x * 7 + rr.area.basePosition.y * 13 + (rr.GetRoomName() ?? "").GetHashCode();
                if (!CurrentIsBoss)
                {
                    try
                    {
                        // clear the room's own enemies and reinforcements
                        var foes = rr.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                        // Copied into a new list before erasing, so erasing doesn't change the
                        // collection being iterated.
                        if (foes != null) foreach (var f in new List<AIActor>(foes)) if (f) f.EraseFromExistence(true);
                        rr.ClearReinforcementLayers();
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[arena] clearing room: " + e.Message); }
                }
            }
            LayoutHash = gi;
            LayoutStage = Match.MatchState.Stage;
            // Runs after LayoutHash and LayoutStage hold this floor's values.
            Sync.CheckFloors();
            // On boss floors FloorCells and the open set stay empty, and IslandCenter keeps the
            // previous floor's value.
            if (!CurrentIsBoss)
            {
                for (int x = 0; x < d.data.Width; x++) for (int y = 0; y < d.data.Height; y++)
                {
                    var cd = d.data.cellData[x][y];
                    if (cd == null || cd.type != CellType.FLOOR || cd.parentRoom == null || cd.isOccupied) continue;
                    FloorCells.Add(new IntVector2(x, y));
                }
                IslandCenter = FindIslandCenter(d);
                // the open set at setup
                int oh = 17;
                // Order follows FloorCells, x outer and y inner, so the same cells always give the
                // same hash.
                foreach (var c in FloorCells) if (IsOpen(d, c)) { _openAtSetup.Add(c); oh = oh * 31 + c.x * 7919 + c.y; }
                OpenAtSetupHash = oh;
            }
            // At least two points even for fewer fighters.
            ChooseSpawnPoints(d, seed, Mathf.Max(2, fighters));
            RevealArena(d);
            NoNpcs.Schedule();
            Plugin.Log.LogInfo("[arena] floor ready: rooms=" + d.data.rooms.Count + " cells=" + FloorCells.Count + " spawns=" + SpawnPoints.Count + " hash=" + LayoutHash + " open=" + _openAtSetup.Count + "/" + OpenAtSetupHash);
        }

        // every room not yet seen is marked visited, and the minimap is revealed
        private static void RevealArena(Dungeonator.Dungeon d)
        {
            foreach (var room in d.data.rooms)
            {
                try
                {
                    // Rooms already visited keep their status.
                    if (room.visibility == RoomHandler.VisibilityStatus.OBSCURED
                        || room.visibility == RoomHandler.VisibilityStatus.REOBSCURED)
                        room.visibility = RoomHandler.VisibilityStatus.VISITED;
                }
                catch (Exception e) { Plugin.Log.LogWarning("[arena] reveal room: " + e.Message); }
            }
            try { Visibility.RevealMinimap(); }
            catch (Exception e) { Plugin.Log.LogWarning("[arena] reveal minimap: " + e.Message); }
        }

        /// <summary>
        /// The floor cell nearest the centre of the hub room: the non-entrance room whose
        /// centre is closest to all the other rooms combined.
        /// </summary>
        private static IntVector2 FindIslandCenter(Dungeonator.Dungeon d)
        {
            RoomHandler hub = null;
            float hubDist = float.MaxValue;
            foreach (var rr in d.data.rooms)
            {
                // Entrances can't be the hub, but they still count in every other room's distance
                // sum.
                if (rr.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE) continue;
                float dist = 0f;
                UnityEngine.Vector2 c0 = rr.GetCenterCell().ToVector2();
                foreach (var o in d.data.rooms) dist += UnityEngine.Vector2.Distance(c0, o.GetCenterCell().ToVector2());
                if (dist < hubDist) { hubDist = dist; hub = rr; }
            }
            // Only entrance rooms: the middle floor cell, or zero when there are no floor cells.
            if (hub == null) return FloorCells.Count > 0 ? FloorCells[FloorCells.Count / 2] : IntVector2.Zero;
            // the hub's floor cell nearest its own centre, so it is a cell you can stand on
            var hubCenter = hub.GetCenterCell();
            IntVector2 best = hubCenter;
            float bd = float.MaxValue;
            // With no floor cells the hub's centre is returned even if you can't stand on it.
            foreach (var c in FloorCells)
            {
                float dd = (c - hubCenter).sqrMagnitude;
                if (dd < bd) { bd = dd; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Boss floors spawn inside the boss room, on the cells nearest the entrance; other
        /// floors on the open cells of the encounter rooms. Farthest-point sampling spreads
        /// the fighters apart.
        /// </summary>
        private static void ChooseSpawnPoints(Dungeonator.Dungeon d, int seed, int count)
        {
            var cells = new List<IntVector2>();
            if (CurrentIsBoss)
            {
                Dungeonator.RoomHandler bossRoom = null, lrRoom = null;
                foreach (var r in d.data.rooms)
                {
                    // If there are several of a kind, the last one in the room list wins.
                    if (r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS) bossRoom = r;
                    else if (r.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.ENTRANCE) lrRoom = r;
                }
                var arena = bossRoom ?? lrRoom;
                if (arena != null)
                {
                    foreach (var c in arena.Cells)
                        if (IsOpen(d, c)) cells.Add(c);
                    // keep the boss room cells nearest the entrance
                    if (bossRoom != null && lrRoom != null && cells.Count > 0)
                    {
                        UnityEngine.Vector2 door = lrRoom.GetCenterCell().ToVector2();
                        cells.Sort((a, b) => (a.ToVector2() - door).sqrMagnitude.CompareTo((b.ToVector2() - door).sqrMagnitude));
                        // Keeps max(40, count*10) cells nearest the entrance centre: 40 for 2
                        // fighters, 60 for 6.
                        int keep = Mathf.Min(cells.Count, Mathf.Max(40, count * 10));
                        cells.RemoveRange(keep, cells.Count - keep);
                    }
                }
                Plugin.Log.LogInfo("[arena] boss spawns: " + (bossRoom != null ? "inside the boss room" : "entrance") + " (" + cells.Count + " spots)");
            }
            else
            {
                // only open cells of the encounter (NORMAL) rooms
                foreach (var c in FloorCells)
                {
                    var cd = d.data[c];
                    if (cd.parentRoom != null && cd.parentRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.NORMAL && IsOpen(d, c)) cells.Add(c);
                }
            }
            // FloorCells is empty on boss floors, so there this adds nothing.
            if (cells.Count == 0) cells.AddRange(FloorCells); // last resort
            // With no cells at all, SpawnPoints stays empty.
            if (cells.Count == 0) return;
            // The same seed and cell order give every client the same picks.
            var rng = new Rng(seed ^ 0x5151);
            var picked = new List<IntVector2> { rng.Pick(cells) };
            while (picked.Count < count)
            {
                IntVector2 best = cells[0];
                float bd = -1f;
                // Scores at most about 400 candidates per pick: 2000 cells means every 5th cell.
                for (int i = 0; i < cells.Count; i += Mathf.Max(1, cells.Count / 400))
                {
                    float m = float.MaxValue;
                    foreach (var p in picked) m = Mathf.Min(m, (cells[i] - p).sqrMagnitude);
                    // The cell whose nearest pick is farthest away wins. Once every candidate has
                    // been picked, points start to repeat.
                    if (m > bd) { bd = m; best = cells[i]; }
                }
                picked.Add(best);
            }
            // Cell centres, not corners.
            foreach (var p in picked) SpawnPoints.Add(p.ToCenterVector2());
        }

        /// <summary>3x3 walkable, unoccupied: spawn-safe AND patch-safe (every cell the blockade reopens comes from this test at setup).</summary>
        public static bool IsOpen(Dungeonator.Dungeon d, IntVector2 c)
        {
            // A cell on the map edge is never open, because a neighbour falls out of bounds.
            for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
            {
                var t = new IntVector2(c.x + dx, c.y + dy);
                if (!d.data.CheckInBounds(t)) return false;
                var cd = d.data[t];
                if (cd == null || cd.type != CellType.FLOOR || cd.isOccupied) return false;
            }
            return true;
        }

        /// <summary>Hands the game our own flow when it looks it up by name.</summary>
        [HarmonyPatch(typeof(FlowDatabase), "GetOrLoadByName")]
        private static class FlowDbPatch
        {
            static bool Prefix(string name, ref DungeonFlow __result)
            {
                // Returning false skips the game's lookup; any other name goes to the game's own
                // lookup.
                if (name != null && CurrentFlow != null && name == CurrentFlowName) { __result = CurrentFlow; return false; }
                return true;
            }
        }

        // Our flows carry no injection data; skip the rebuild during ours.
        [HarmonyPatch(typeof(Dungeonator.LoopFlowBuilder), "AttachPregeneratedInjectionData")]
        private static class NoInjectionPatch
        {
            /// <summary>
            /// Only skipped while our flow is generating.
            /// </summary>
            static bool Prefix() { return !GeneratingOurs; }
        }

        /// <summary>
        /// Only the parameterless overload is patched.
        /// </summary>
        [HarmonyPatch(typeof(DungeonPrerequisite), "CheckConditionsFulfilled", new Type[0])]
        private static class PrereqPatch
        {
            static bool Prefix(ref bool __result)
            {
                if (!GeneratingOurs) return true;
                __result = true;
                return false;
            }
        }

        /// <summary>Rooms don't seal during a match, except on boss floors.</summary>
        [HarmonyPatch(typeof(Dungeonator.RoomHandler), "SealRoom")]
        private static class NoSealPatch
        {
            /// <summary>
            /// Outside a match the game seals rooms as usual.
            /// </summary>
            static bool Prefix() { return !Match.MatchState.Active || CurrentIsBoss; }
        }

        [HarmonyPatch(typeof(Dungeonator.RoomHandler), "HandleRoomClearReward")]
        private static class NoRewardPatch
        {
            /// <summary>
            /// No room-clear rewards anywhere during a match, boss floors included.
            /// </summary>
            static bool Prefix() { return !Match.MatchState.Active; }
        }
    }
}
