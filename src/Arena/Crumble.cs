/*
 * Shrinks a fight arena over time by turning its floor cells into pit until only a compact final
 * room is left. Init takes the arena's floor cells, picks the final room and gives each cell a
 * fall time, then sorts the cells by that time. Outer cells take their time from a breadth-first
 * step distance mapped through the crumble sheet; final-room cells follow a shrinking circle. Tick
 * is fed the fight clock and moves two pointers through the sorted order in 0.5s batches, first
 * warning cells and then dropping them. FlushTiles later rebuilds tile indices and remeshes
 * tilemap chunks within a time budget, while the Overlay draws cracks and not-yet-remeshed holes.
 * Init must run before Tick has any effect, and Stop flushes queued tile work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dungeonator;
using GungeonRounds.Data;
using GungeonRounds.Match;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace GungeonRounds.Arena
{
    public static class Crumble
    {
        /// <summary>
        /// Both pointers index into _order and only move forward, so each cell is warned and
        /// dropped at most once per Init; the warn condition is looser than the fall condition, so
        /// _warnPtr never lags _fallPtr.
        /// </summary>
        private static int _warnPtr, _fallPtr;
        /// <summary>
        /// Fight-clock time at which the next 0.5s batch of warnings and falls may run.
        /// </summary>
        private static float _nextBatch;
        private static Overlay _overlay;
        /// <summary>
        /// Caps warning logs for per-cell tile index failures at five over the whole session.
        /// </summary>
        private static int _tileErrors;
        /// <summary>
        /// Set only at the end of Init when there is at least one floor cell, and cleared by Stop;
        /// Tick returns at once while it is false.
        /// </summary>
        public static bool Running;
        /// <summary>The final small room the fight ends in.</summary>
        public static RoomHandler FinalRoom;
        /// <summary>The final room's cell nearest to its centroid.</summary>
        public static IntVector2 FinalCenterCell;
        /// <summary>
        /// Largest distance from any final-room cell centre to FinalCenter; it stays 0 when no
        /// floor cell belongs to the final room.
        /// </summary>
        public static float FinalRadius;
        /// <summary>Object the crumble sounds are played from.</summary>
        private static GameObject _sfxProxy;

        /// <summary>
        /// Because _order is sorted by fall time, this is the number of cells whose fall time a
        /// processed batch has reached.
        /// </summary>
        public static int Fallen => _fallPtr; // prefix of _order already in _state==2
        public static Vector2 FinalCenter => FinalCenterCell.ToCenterVector2();
        /// <summary>
        /// Looks up the set Init fills with every floor cell whose parent room is FinalRoom.
        /// </summary>
        public static bool InFinalRoom(IntVector2 c) => _finalCells.Contains(c);
        /// <summary>Earliest time the tile-rebuild queue is drained again.
        /// Cells here have state FALLEN but the tile is still floor until
        /// the next rebuild.</summary>
        private static float _nextTilesAt;
        /// <summary>
        /// Fallen cells that are already pit in the cell data but whose tiles still wait for
        /// FlushTiles; the overlay draws them as holes.
        /// </summary>
        private static readonly List<IntVector2> _pendingTiles = new List<IntVector2>();
        /// <summary>
        /// Parallel arrays indexed by cell number: _cells holds the position, _fallAt the
        /// fight-clock second it drops, and _state 0 for intact, 1 for warned and 2 for fallen.
        /// </summary>
        private static IntVector2[] _cells = new IntVector2[0];
        private static float[] _fallAt = new float[0];
        private static byte[] _state = new byte[0];
        /// <summary>
        /// Cell numbers sorted by ascending _fallAt, which lets Tick advance with plain pointers
        /// instead of scanning every cell.
        /// </summary>
        private static int[] _order = new int[0];
        /// <summary>
        /// Maps a position back to its cell number; positions outside the arena are absent, and a
        /// duplicated position keeps its last number.
        /// </summary>
        private static readonly Dictionary<IntVector2, int> _index = new Dictionary<IntVector2, int>();
        private static readonly HashSet<IntVector2> _finalCells = new HashSet<IntVector2>();
        // Assembler + tilemap are private instance state of the Dungeon.
        private static readonly AccessTools.FieldRef<Dungeon, TK2DDungeonAssembler> AssemblerRef =
            AccessTools.FieldRefAccess<Dungeon, TK2DDungeonAssembler>("assembler");
        /// <summary>
        /// Reads the dungeon's private main tilemap, used for every cell whose room has no override
        /// tilemap.
        /// </summary>
        private static readonly AccessTools.FieldRef<Dungeon, tk2dTileMap> TilemapRef =
            AccessTools.FieldRefAccess<Dungeon, tk2dTileMap>("m_tilemap");
        /// <summary>
        /// Logging counters: partial chunked updates, their log throttle and full rebuilds.
        /// </summary>
        private static int _partialLog, _partials, _fulls;
        /// <summary>
        /// The room chunk table the cached room masks were built for, compared by reference only.
        /// </summary>
        private static object _maskFor;
        /// <summary>
        /// Per-layer room override chunks of the main tilemap, captured from the static
        /// SpriteChunk.s_roomChunks table.
        /// </summary>
        private static Dictionary<tk2dRuntime.TileMap.LayerInfo, List<tk2dRuntime.TileMap.SpriteChunk>> _mainChunks;
        /// <summary>
        /// Tilemap that _mainChunks belongs to; PlanChunks and RunJobs work only on this map.
        /// </summary>
        private static tk2dTileMap _mainMap;
        /// <summary>
        /// One queued remesh. X and Y are the chunk column and row for normal chunks; room chunks
        /// use their own start coordinates, so they are queued with 0,0.
        /// </summary>
        private struct ChunkJob
        {
            public tk2dRuntime.TileMap.SpriteChunk Ch;
            public int Layer, X, Y;
            public bool Room, Fresh;   // room override chunk | mesh object just created
        }
        /// <summary>
        /// Cached per-layer masks from RoomMask, valid while _maskFor still refers to _mainChunks.
        /// </summary>
        private static readonly Dictionary<tk2dRuntime.TileMap.LayerInfo, bool[]> _roomMask =
            new Dictionary<tk2dRuntime.TileMap.LayerInfo, bool[]>();
        /// <summary>
        /// Scratch mask of width*height entries, lent to a layer's preprocessedFlags for the
        /// duration of one chunk build.
        /// </summary>
        private static bool[] _flags = new bool[0];
        /// <summary>
        /// Scratch copy of a room chunk's sprite ids, taken before CreateOverrideChunk so they can
        /// be compared afterwards; it grows and never shrinks.
        /// </summary>
        private static int[] _ids = new int[0];
        /// <summary>
        /// Normal chunks hit by touched cells, keyed with the column in the high 32 bits and the
        /// row in the low 32 bits.
        /// </summary>
        private static readonly HashSet<long> _normalHit = new HashSet<long>();
        /// <summary>
        /// Job queue read from _jobHead; finished entries stay in the list until every job has run,
        /// and then the list is cleared at once.
        /// </summary>
        private static readonly List<ChunkJob> _jobs = new List<ChunkJob>();
        /// <summary>
        /// Chunks that currently have a pending job, so a chunk hit by many cells or several plans
        /// is queued only once.
        /// </summary>
        private static readonly HashSet<tk2dRuntime.TileMap.SpriteChunk> _queued =
            new HashSet<tk2dRuntime.TileMap.SpriteChunk>();
        private static int _jobHead, _jobsBuilt, _drains, _madeChunks;
        private static int _refuseLog, _chunkLog;
        /// <summary>
        /// Measures elapsed time inside RunJobs against its budget.
        /// </summary>
        private static readonly Stopwatch _jobSw = new Stopwatch();

        /// <summary>Cells of a non-procedural area without a prototype room
        /// report the default pit border instead of running the stock lookup.
        /// </summary>
        [HarmonyPatch(typeof(CellData), nameof(CellData.GetPitBorderType))]
        private static class PitBorderPatch
        {
            /// <summary>
            /// As a Harmony prefix, returning false skips the stock method and hands back __result,
            /// while returning true runs the stock lookup; cells with no parent area still take the
            /// stock path.
            /// </summary>
            private static bool Prefix(CellData __instance, ref PrototypeRoomPitEntry.PitBorderType __result)
            {
                var a = __instance.parentArea;
                if (a != null && !a.IsProceduralRoom && a.prototypeRoom == null)
                {
                    __result = default(PrototypeRoomPitEntry.PitBorderType);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Rebuilds all crumble state from ArenaBuilder.FloorCells. The seed makes the final-room
        /// pick and the timing jitter repeatable, and fighters sets the final room's minimum size.
        /// An empty floor list leaves the arrays empty and Running false.
        /// </summary>
        public static void Init(int seed, int fighters)
        {
            // Stop runs first, so tile work left over from the previous arena is flushed and the
            // old overlay destroyed before the arrays are replaced.
            Stop();
            var floors = ArenaBuilder.FloorCells;
            int n = floors.Count;
            _cells = floors.ToArray();
            _fallAt = new float[n];
            _state = new byte[n];
            _order = new int[n];
            _index.Clear(); _finalCells.Clear();
            FinalRoom = null;
            for (int i = 0; i < n; i++) _index[_cells[i]] = i;
            if (n == 0) return;

            var dungeon = GameManager.Instance.Dungeon;
            // XOR with a fixed constant gives crumble its own random stream, derived from the
            // match seed but separate from other uses of it.
            var rng = new Rng(seed ^ 0x77a1);
            // Open arena cells, grouped by the room they belong to.
            var roomCells = new Dictionary<RoomHandler, List<IntVector2>>();
            foreach (var c in _cells)
            {
                var d = dungeon.data[c];
                // Only cells ArenaBuilder.IsOpenFixed accepts count toward room size; a room with
                // no such cell is never a candidate.
                if (d != null && d.parentRoom != null && ArenaBuilder.IsOpenFixed(c))
                {
                    List<IntVector2> l;
                    if (!roomCells.TryGetValue(d.parentRoom, out l)) l = roomCells[d.parentRoom] = new List<IntVector2>();
                    l.Add(c);
                }
            }
            // A candidate final room holds ~12 open cells per fighter (at
            // least 60); the largest compact room is the fallback.
            int minFit = Mathf.Max(60, 12 * Mathf.Max(2, fighters));
            var fitEligible = new List<RoomHandler>();
            RoomHandler biggest = null; int biggestCount = -1;
            foreach (var room in dungeon.data.rooms)
            {
                // Rooms without open cells are skipped, as are procedural rooms and connector
                // prototype rooms.
                if (!roomCells.TryGetValue(room, out var cellsInRoom)) continue;
                if (room.area != null && (room.area.IsProceduralRoom ||
                    room.area.prototypeRoom != null && room.area.prototypeRoom.category == PrototypeDungeonRoom.RoomCategory.CONNECTOR)) continue;
                // Only compact rooms qualify: their cells must fill at least a
                // quarter of the circle around their centroid.
                var center = Vector2.zero;
                foreach (var c in cellsInRoom) center += c.ToCenterVector2();
                center /= cellsInRoom.Count;
                var radius = 1f;
                foreach (var c in cellsInRoom) radius = Mathf.Max(radius, Vector2.Distance(c.ToCenterVector2(), center));
                // Cell count over the area of the enclosing circle. A 10x10 room has a farthest
                // cell centre about 6.36 from its centroid, so 100/127 ≈ 0.79 passes; a 1x40 strip
                // gives 40/1195 ≈ 0.03 and fails. Because the radius starts at 1, a single cell
                // scores 1/π ≈ 0.32.
                float convex = cellsInRoom.Count / (Mathf.PI * radius * radius);
                if (convex < 0.25f) continue;
                if (cellsInRoom.Count > biggestCount) { biggestCount = cellsInRoom.Count; biggest = room; }
                if (cellsInRoom.Count >= minFit) fitEligible.Add(room);
            }
            // With no compact qualifying room, the fallback takes whichever room has the most open
            // cells; if no room has any, FinalRoom stays null.
            if (biggest == null)
                foreach (var room in dungeon.data.rooms)
                    if (roomCells.TryGetValue(room, out var l2) && l2.Count > biggestCount) { biggestCount = l2.Count; biggest = room; }
            // A random room that meets minFit is preferred; the largest compact room is used only
            // when none fits.
            FinalRoom = fitEligible.Count > 0 ? fitEligible[rng.Range(0, fitEligible.Count)] : biggest;
            var centroid = Vector2.zero; int k = 0;
            // _finalCells takes every floor cell of the final room, open or not, while the centre
            // search below considers only open cells.
            foreach (var c in _cells)
            {
                var d = dungeon.data[c];
                if (d != null && d.parentRoom == FinalRoom)
                {
                    _finalCells.Add(c); centroid += c.ToCenterVector2(); k++;
                }
            }
            // With no final-room floor cells, the target falls back to the first floor cell.
            var target = k > 0 ? centroid / k : _cells[0].ToCenterVector2();
            float best = float.MaxValue;
            FinalCenterCell = _cells[0];
            // Picking the nearest open final-room cell keeps the centre on a cell IsOpenFixed
            // accepted, even when the centroid itself lies outside the room's cells.
            if (FinalRoom != null && roomCells.TryGetValue(FinalRoom, out var fc))
                foreach (var c in fc)
                {
                    var v = c.ToCenterVector2() - target;
                    float s = v.sqrMagnitude;
                    if (s < best) { best = s; FinalCenterCell = c; }
                }
            // Exact footprint radius of the final room.
            FinalRadius = 0f;
            foreach (var c in _finalCells)
                FinalRadius = Mathf.Max(FinalRadius, Vector2.Distance(c.ToCenterVector2(), FinalCenter));
            ArenaBuilder.IslandCenter = FinalCenterCell;

            // Breadth-first steps from every final-room cell outward across
            // floor cells only.
            var steps = new Dictionary<IntVector2, int>();
            // All final-room cells start at step 0, so every other cell's step is its distance to
            // the nearest final-room cell. The search crosses any in-bounds FLOOR cell, and cells
            // it cannot reach get no entry.
            var q = new Queue<IntVector2>();
            foreach (var c in _finalCells) { steps[c] = 0; q.Enqueue(c); }
            var dirs = new[] { new IntVector2(1, 0), new IntVector2(-1, 0), new IntVector2(0, 1), new IntVector2(0, -1) };
            // Starting at 1 keeps the division by maxStep below from being a division by zero when
            // the final room has no floor neighbours.
            int maxStep = 1;
            while (q.Count > 0)
            {
                var c = q.Dequeue(); int s = steps[c];
                foreach (var dr in dirs)
                {
                    var next = new IntVector2(c.x + dr.x, c.y + dr.y);
                    if (steps.ContainsKey(next) || !dungeon.data.CheckInBounds(next)) continue;
                    var cd = dungeon.data[next];
                    if (cd == null || cd.type != CellType.FLOOR) continue; // floor cells only
                    steps[next] = s + 1; if (s + 1 > maxStep) maxStep = s + 1;
                    q.Enqueue(next);
                }
            }
            // One shared timing jitter per 3x3 block of cells.
            var islandNoise = new Dictionary<IntVector2, float>();
            for (int ci = 0; ci < n; ci++)
            {
                var c = _cells[ci];
                // Example: x = 7 gives floor(7/3) = 2 and x = -1 gives floor(-0.33) = -1, so
                // negative coordinates also group in threes instead of sharing block 0.
                var key = new IntVector2(Mathf.FloorToInt(c.x / 3f), Mathf.FloorToInt(c.y / 3f));
                float jitter;
                if (!islandNoise.TryGetValue(key, out jitter))
                    jitter = islandNoise[key] = rng.Range(-1.2f, 1.2f);
                if (_finalCells.Contains(c))
                {
                    // Final-room cells fall by their distance from the centre.
                    float dist = Vector2.Distance(c.ToCenterVector2(), FinalCenter) + jitter * 0.2f;
                    // The 0.2 factor limits the final-room distance shift to ±0.24 tiles.
                    _fallAt[ci] = CircleFallTime(dist);
                }
                else
                {
                    // Example: with maxStep 20, step 10 and jitter 0.5, pct is 0.525, giving
                    // TimeForPct(52.5). Unreachable cells get 100%, and the clamp keeps low or
                    // negative values at 0.1%.
                    float pct = steps.TryGetValue(c, out var st) ? (st + jitter) / maxStep : 1f;
                    _fallAt[ci] = TimeForPct(Mathf.Clamp(pct, 0.001f, 1f) * 100f);
                }
            }
            for (int i = 0; i < n; i++) _order[i] = i;
            // Array.Sort is not stable, so cells with equal fall times may come in any order; kept
            // centre cells with infinite times sort last and are never reached.
            Array.Sort(_order, (a, b) => _fallAt[a].CompareTo(_fallAt[b]));
            _warnPtr = 0; _fallPtr = 0; _nextBatch = 0f;
            // A fresh overlay object per Init; Stop destroys the previous one.
            _overlay = new GameObject("GR_CrumbleOverlay").AddComponent<Overlay>();
            Running = true;
            int open = 0;
            // Open cells are counted only for the log line below.
            foreach (var c in _cells) if (ArenaBuilder.IsOpen(dungeon, c)) open++;
            Plugin.Log.LogInfo($"[crumble] {fitEligible.Count} rooms fit; " +
                $"open cells now {open} (setup {ArenaBuilder.OpenAtSetupHash})");
            Plugin.Log.LogInfo($"[crumble] {n} cells, last room '{(FinalRoom != null ? FinalRoom.GetRoomName() : "?")}' " +
                $"{_finalCells.Count} cells r={FinalRadius:0.0}, farthest {maxStep} tiles, first fall {_fallAt[_order[0]]:0.0}s");
        }

        /// <summary>Circle radius at a clock: full until DuelAt, down to 3 by
        /// DuelEndAt, then down to 1.6 over the next 20s.</summary>
        public static float CircleRadiusAt(float clock)
        {
            // Example with FinalRadius 5.5, DuelAt 60 and DuelEndAt 90: clock 75 gives Lerp(6, 3,
            // 0.5) = 4.5, and clock 100 gives Lerp(3, 1.6, 0.5) = 2.3. Mathf.Lerp clamps its t, so
            // the radius stays 1.6 from clock 110 on. The 0.1 floor avoids dividing by zero when
            // both duel times are equal.
            float burnAt = MatchState.DuelAt, endAt = MatchState.DuelEndAt;
            float baseR = FinalRadius + 0.5f, duel = 3f, floor = 1.6f;
            if (clock <= burnAt) return baseR;
            if (clock <= endAt) return Mathf.Lerp(baseR, duel, (clock - burnAt) / Mathf.Max(0.1f, endAt - burnAt));
            return Mathf.Lerp(duel, floor, (clock - endAt) / Mathf.Max(0.1f, 20f));
        }

        /// <summary>Fall time of a final-room cell at distance r from the
        /// centre. Cells within 1.6 never fall.</summary>
        private static float CircleFallTime(float r)
        {
            // Inverts CircleRadiusAt so a cell drops about when the circle passes it. With baseR
            // 6, DuelAt 60 and DuelEndAt 90: r 6 falls at 60, r 4.5 at 75, and r 2.3 at 90 +
            // 20·0.5 = 100. Cells beyond baseR clamp to DuelAt, and the 0.5 floor guards rooms
            // whose baseR is near 3.
            float burnAt = MatchState.DuelAt, endAt = MatchState.DuelEndAt;
            float baseR = FinalRadius + 0.5f, duel = 3f, floor = 1.6f;
            if (r <= floor) return float.PositiveInfinity;   // center: kept intact
            if (r >= duel) return Mathf.Lerp(burnAt, endAt, Mathf.Clamp01((baseR - r) / Mathf.Max(0.5f, baseR - duel)));
            return endAt + 20f * Mathf.Clamp01((duel - r) / Mathf.Max(0.1f, duel - floor));
        }

        /// <summary>Fall time for a percentage, interpolated from the crumble sheet.</summary>
        public static float TimeForPct(float pct)
        {
            // Reads the sheet as rows of falling FloorPct and uses the first row i at or below
            // pct, blending toward row i-1. Example with rows (100%, 30s) and (50%, 60s): pct 75
            // gives frac (100-75)/(100-50) = 0.5, so 45s. A pct above the first row clamps to its
            // time, and one below every row returns the last row's time.
            var c = Sheets.Crumble;
            for (int i = 1; i < c.Length; i++)
                if (pct >= c[i].FloorPct)
                {
                    float a = c[i - 1].FloorPct, b = c[i].FloorPct;
                    // Equal neighbouring rows give a zero-width segment.
                    float frac = Mathf.Approximately(a, b) ? 1f : (a - pct) / (a - b);
                    return Mathf.Lerp(c[i - 1].AtS, c[i].AtS, Mathf.Clamp01(frac));
                }
            return c[c.Length - 1].AtS;
        }

        public static void Stop()
        {
            // Land any still-queued tile work before the arena is reused.
            FlushTiles(force: true);
            // Resets the pointers but keeps the arrays, so TimeUntilFall and IsWarnedOrFallen
            // still answer from the last arena until the next Init.
            Running = false; _warnPtr = 0;
            _fallPtr = 0;
            // Unity's overloaded truth test also treats an already-destroyed overlay as absent.
            if (_overlay) Object.Destroy(_overlay.gameObject);
            _overlay = null;
        }

        /// <summary>Seconds until `c` falls, for the danger map (-1 = fallen, ∞ = kept).</summary>
        public static float TimeUntilFall(IntVector2 c, float clock)
        {
            // Positions outside the arena, and kept centre cells with infinite fall time, report
            // infinity. A cell whose time has passed but whose batch has not run yet gets a
            // negative value other than -1.
            if (!_index.TryGetValue(c, out int i)) return float.PositiveInfinity;
            return _state[i] == 2 ? -1f : _fallAt[i] - clock;
        }

        public static bool IsWarnedOrFallen(IntVector2 c)
        {
            // True for both warned (1) and fallen (2) cells; unknown positions are false.
            return _index.TryGetValue(c, out int i) && _state[i] != 0;
        }

        /// <param name="clock">Elapsed fight time in seconds.</param>
        public static void Tick(float clock)
        {
            // FlushTiles runs on every call, even between batches, so queued chunk remeshes keep
            // draining each frame.
            if (!Running || _cells.Length == 0) return;
            FlushTiles(false);
            if (clock < _nextBatch) return;
            // Warnings and falls are processed in 0.5s batches.
            _nextBatch = clock + 0.5f;
            int nWarn = 0; Vector2 cWarn = Vector2.zero;
            // Cells are warned 1.6s before their fall time. Example: a cell due at 30s is warned
            // in the first batch at clock 28.4 or later. Batching can make this up to 0.5s late,
            // and a cell whose time has already passed is warned and dropped in the same batch.
            while (_warnPtr < _order.Length && _fallAt[_order[_warnPtr]] - 1.6f <= clock)
            {
                int i = _order[_warnPtr++];
                if (_state[i] != 0) continue;
                _state[i] = 1; nWarn++;
                cWarn += _cells[i].ToCenterVector2();
            }
            if (nWarn > 0 && _overlay) _overlay.Dirty = true; // cracks up now
            // One warning sound per batch, played at the average position of the newly warned
            // cells.
            if (nWarn > 0) PlayAt(Sfx.CrumbleWarn, cWarn / nWarn);
            var fell = new List<IntVector2>();
            while (_fallPtr < _order.Length && _fallAt[_order[_fallPtr]] <= clock)
            {
                int i = _order[_fallPtr++];
                if (_state[i] == 2) continue;
                _state[i] = 2; fell.Add(_cells[i]);
            }
            if (fell.Count <= 0) return;
            // The floor becomes pit immediately; the tile rebuild is queued
            // for the next flush.
            MarkPits(fell);
            // These cells stay drawn as holes until FlushTiles has rebuilt their tiles.
            _pendingTiles.AddRange(fell);
            if (_overlay) _overlay.Dirty = true; // crack → hole
            Vector2 cFell = Vector2.zero;
            foreach (var f in fell) cFell += f.ToCenterVector2();
            PlayAt(Sfx.CrumbleFall, cFell / fell.Count);
        }

        /// <summary>Plays a crumble sound from the shared proxy object placed
        /// at `pos` (z follows y).</summary>
        private static void PlayAt(System.Action<GameObject> play, Vector2 pos)
        {
            // The proxy is created on first use and shared by every crumble sound, moved before
            // each play; Stop does not remove it.
            if (_sfxProxy == null) _sfxProxy = new GameObject("GR_CrumbleSfx");
            _sfxProxy.transform.position = new Vector3(pos.x, pos.y, pos.y);
            play(_sfxProxy);
        }

        /// <summary>Drains the tile-rebuild queue every 2s, when 900 cells are
        /// pending, or always when forced; then runs queued chunk remeshes
        /// within a time budget.</summary>
        public static void FlushTiles(bool force)
        {
            if (_pendingTiles.Count > 0 &&
                (force || Time.realtimeSinceStartup >= _nextTilesAt || _pendingTiles.Count >= 900))
            {
                // Real time rather than the fight clock sets the 2-second cadence, so the drain
                // interval follows wall time.
                _nextTilesAt = Time.realtimeSinceStartup + Mathf.Max(0.5f, 2f);
                // A rebuild exception is only logged; the cells still move to _inFlight and leave
                // the pending list.
                try { RebuildTiles(_pendingTiles); }
                catch (Exception e) { Plugin.Log.LogWarning($"[crumble] tiles: {e.Message}"); }
                // Moving the cells to _inFlight keeps them drawn as holes while their chunk jobs
                // run over the next frames.
                _inFlight.AddRange(_pendingTiles);
                _pendingTiles.Clear();
                if (_overlay) _overlay.Dirty = true; // holes draw from here on
            }
            // Cells stay in _inFlight (and drawn as holes) until every queued
            // chunk remesh has run.
            if (_jobHead < _jobs.Count)
            {
                long t0 = Prof.T;
                // Unforced calls get 3 ms of remeshing per frame; a forced call drains every job.
                RunJobs(force ? float.MaxValue : Mathf.Max(0.5f, 3f));
                Prof.Add("Crumble.Jobs", t0);
            }
            // While jobs remain, _inFlight is kept so the holes stay covered until the chunks show
            // the pit.
            if (_jobHead < _jobs.Count) return;
            _jobs.Clear(); _jobHead = 0;
            if (_inFlight.Count > 0) { _inFlight.Clear(); if (_overlay) _overlay.Dirty = true; }
        }

        /// <summary>Turns the cells' floor into pit at once and flags their
        /// rooms as dirty for the pathfinder.</summary>
        public static void MarkPits(List<IntVector2> cells)
        {
            // Only FLOOR cells change, so walls and cells that are already pit are left alone and
            // a repeated call does nothing more. Each affected room is flagged once, and only when
            // a pathfinder exists.
            var dungeon = GameManager.Instance.Dungeon;
            var dirtied = new HashSet<RoomHandler>();
            foreach (var c in cells)
            {
                var d = dungeon.data[c];
                if (d != null && d.type == CellType.FLOOR)
                {
                    d.type = CellType.PIT;
                    // Clearing fallingPrevented lets whatever stands on the new pit fall in.
                    d.fallingPrevented = false;
                    if (d.parentRoom != null) dirtied.Add(d.parentRoom);
                }
            }
            foreach (var r in dirtied)
                if (Pathfinding.Pathfinder.Instance != null)
                    Pathfinding.Pathfinder.Instance.FlagRoomAsDirty(r);
        }

        public static void ConvertToPits(List<IntVector2> cells)
        {
            // This path does not touch _state, so the overlay, Tick and TimeUntilFall do not see
            // these cells as fallen.
            MarkPits(cells);
            RebuildTiles(cells);
            // The unlimited budget also drains any jobs queued earlier by Tick's flushes.
            RunJobs(float.MaxValue); // a direct pit conversion must be complete on this frame
        }

        /// <summary>
        /// Scratch sets reused across RebuildTiles calls to avoid allocation.
        /// </summary>
        private static readonly HashSet<tk2dTileMap> _maps = new HashSet<tk2dTileMap>();
        private static readonly HashSet<IntVector2> _touched = new HashSet<IntVector2>();
        private static readonly HashSet<RoomHandler> _rooms = new HashSet<RoomHandler>();

        /// <summary>Rebuilds the tile indices around the fallen cells, then
        /// remeshes each touched tilemap: override tilemaps fully, the main
        /// one chunk by chunk, or fully when chunk planning fails.</summary>
        private static void RebuildTiles(List<IntVector2> cells)
        {
            // Example neighbourhood: a fallen cell at (10,10) touches x 9..11 and y 8..13, 18
            // cells in all; overlapping neighbourhoods share entries in the set.
            var dungeon = GameManager.Instance.Dungeon;
            var builder = AssemblerRef(dungeon);
            // Every touched tilemap, not just the main one: rooms with an
            // override tilemap keep their tiles there.
            _maps.Clear(); _touched.Clear(); _rooms.Clear();
            // Neighbourhood whose tiles depend on a fallen cell: one column on
            // either side, two rows below and three above.
            foreach (var c in cells)
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -2; oy <= 3; oy++)
                        _touched.Add(new IntVector2(c.x + ox, c.y + oy));
            try
            {
                long t0 = Prof.T;
                foreach (var c in _touched)
                {
                    if (!dungeon.data.CheckInBounds(c)) continue;
                    var cell = dungeon.data[c];
                    if (cell == null) continue;
                    var room = cell.parentRoom;
                    if (room != null) _rooms.Add(room);
                    // Each cell's tiles live in its room's override tilemap if there is one, and
                    // otherwise in the main tilemap.
                    var m = room != null && room.OverrideTilemap != null ? room.OverrideTilemap : TilemapRef(dungeon);
                    _maps.Add(m);
                    // Let the assembler build this cell again.
                    cell.hasBeenGenerated = false;
                    try
                    {
                        // Clearing then rebuilding the indices lets the new pit type pick its
                        // tiles. A failure is logged, at most five times in all, and the remaining
                        // cells carry on.
                        builder.ClearTileIndicesForCell(dungeon, m, c.x, c.y);
                        builder.BuildTileIndicesForCell(dungeon, m, c.x, c.y);
                    }
                    catch (Exception e)
                    {
                        if (_tileErrors++ < 5)
                            Plugin.Log.LogWarning($"[crumble] tile {c}: {e.Message}");
                    }
                    // Drop the cached physics tile so it is recomputed.
                    cell.HasCachedPhysicsTile = false;
                    cell.CachedPhysicsTile = null;
                }
                Prof.Add("Crumble.Indices", t0);
                foreach (var m in _maps)
                {
                    if (m == null) continue;
                    long tr = Prof.T;
                    // An override tilemap takes a full rebuild; the main
                    // tilemap's room chunk table is kept intact meanwhile.
                    if (m != dungeon.MainTilemap)
                    {
                        var keep = tk2dRuntime.TileMap.SpriteChunk.s_roomChunks;
                        dungeon.RebuildTilemap(m); // override tilemap: its few chunks
                        tk2dRuntime.TileMap.SpriteChunk.s_roomChunks = keep;
                        Prof.Add("Crumble.Other", tr);
                        continue;
                    }
                    // True means chunk jobs were queued and RunJobs will remesh them over later
                    // frames; false falls through to a full rebuild.
                    bool tk2dChunked = PlanChunks(m, _rooms, _touched);
                    Prof.Add("Crumble.Plan", tr);
                    if (tk2dChunked) continue;
                    tr = Prof.T;
                    // Before the queue is dropped, normal chunks still waiting for a remesh are
                    // marked Dirty again, so their pending state is not lost with the jobs.
                    for (int i = _jobHead; i < _jobs.Count; i++)
                        if (!_jobs[i].Room && _jobs[i].Ch != null) _jobs[i].Ch.Dirty = true;
                    _jobs.Clear(); _jobHead = 0; _queued.Clear();
                    // Old room chunk objects are destroyed just before the full rebuild makes new
                    // ones.
                    DropRoomChunks(dungeon);
                    dungeon.RebuildTilemap(m);
                    // The rebuild leaves a new room chunk table; capturing it changes the
                    // reference, which makes RoomMask drop its cached masks on the next call.
                    _mainChunks = tk2dRuntime.TileMap.SpriteChunk.s_roomChunks;
                    _mainMap = m;
                    Prof.Add("Crumble.Full", tr);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[crumble] rebuild: {e}"); }
        }

        /// <summary>Per-layer mask of the cells covered by room override
        /// chunks, cached until the room chunk table changes.</summary>
        private static bool[] RoomMask(tk2dTileMap map, tk2dRuntime.TileMap.LayerInfo info,
            List<tk2dRuntime.TileMap.SpriteChunk> rc)
        {
            // A new room chunk table invalidates every cached mask at once.
            if (!ReferenceEquals(_maskFor, _mainChunks)) { _roomMask.Clear(); _maskFor = _mainChunks; }
            int cellCount = map.width * map.height;
            bool[] m;
            // The length check also discards a cached mask when the map's size has changed.
            if (_roomMask.TryGetValue(info, out m) && m.Length == cellCount) return m;
            m = new bool[cellCount];
            if (rc != null)
                foreach (var ch in rc)
                    if (ch != null && ch.roomReference != null && !ch.IsEmpty)
                    {
                        var r = ch.roomReference;
                        for (int y = ch.startY; y < ch.endY; y++)
                            for (int x = ch.startX; x < ch.endX; x++)
                            {
                                // Row-major index into the map. Example at width 200: cell (5,3)
                                // is entry 605. Each cell of the chunk's range is marked only if
                                // the room contains it after removing the layer's override offset.
                                int ci = y * map.width + x;
                                if (ci >= 0 && ci < cellCount && !m[ci] &&
                                    r.ContainsPosition(new IntVector2(x - info.overrideChunkXOffset, y - info.overrideChunkYOffset)))
                                    m[ci] = true;
                            }
                    }
            _roomMask[info] = m;
            return m;
        }

        private static void Queue(tk2dRuntime.TileMap.SpriteChunk ch, int layer, bool room, bool fresh, int x, int y)
        {
            // HashSet.Add returns false for a chunk that already has a job, so the job list keeps
            // one entry per chunk.
            if (_queued.Add(ch))
                _jobs.Add(new ChunkJob { Ch = ch, Layer = layer, Room = room, Fresh = fresh, X = x, Y = y });
        }

        /// <summary>Queues the remesh of every changed room override chunk of
        /// the touched rooms and of every dirty normal chunk hit by a touched
        /// cell outside the room chunks. Returns false when a full rebuild is
        /// needed instead.</summary>
        private static bool PlanChunks(tk2dTileMap map, HashSet<RoomHandler> rooms, HashSet<IntVector2> touched)
        {
            // Falls back to a full rebuild when the map has no data, or when no room chunk table
            // has been captured for this very map.
            if (map == null || map.data == null || map.Layers == null) return false;
            if (tk2dRuntime.TileMap.SpriteChunk.s_roomChunks != null &&
                tk2dRuntime.TileMap.SpriteChunk.s_roomChunks.Count > 0)
            { _mainChunks = tk2dRuntime.TileMap.SpriteChunk.s_roomChunks; _mainMap = map; }
            if (_mainChunks == null || _mainMap != map) return false;
            int mw = map.width, mh = map.height;
            int room = 0, unchanged = 0, normal = 0, jobBase = _jobs.Count;
            for (int li = 0; li < map.data.NumLayers && li < map.Layers.Length; li++)
            {
                var layer = map.Layers[li];
                var info = map.data.Layers[li];
                if (layer == null || layer.IsEmpty) continue;
                // Cells on these two layers are always remeshed, never skipped as unchanged.
                bool overlay = info.name == "Pit Layer" || info.name == "AOandShadows";
                List<tk2dRuntime.TileMap.SpriteChunk> rc;
                _mainChunks.TryGetValue(info, out rc);
                bool madeChunk = false;
                if (rc != null)
                    foreach (var ch in rc)
                    {
                        // Only room chunks of rooms containing a touched cell are considered.
                        if (ch == null || ch.roomReference == null || !rooms.Contains(ch.roomReference)) continue;
                        int n = ch.spriteIds != null ? ch.spriteIds.Length : 0;
                        if (_ids.Length < n) _ids = new int[n];
                        if (n > 0) Array.Copy(ch.spriteIds, _ids, n);
                        layer.CreateOverrideChunk(ch);
                        // A chunk left empty has its mesh cleared and needs no job.
                        if (ch.IsEmpty) { if (ch.mesh != null) ch.mesh.Clear(); continue; }
                        bool fresh = false;
                        if (ch.gameObject == null)
                        {
                            // A chunk with no object and no tiles is skipped; one that has tiles
                            // gets its data created, and a missing object afterwards aborts to a
                            // full rebuild.
                            if (!HasTiles(ch)) continue;
                            tk2dRuntime.TileMap.BuilderUtil.CreateOverrideChunkData(ch, map, li, ch.roomReference.area.PrototypeRoomName);
                            if (ch.gameObject == null) return Refuse("room chunk without a mesh object", info, ch.startX, ch.startY);
                            fresh = madeChunk = true;
                        }
                        // An existing chunk whose sprite ids did not change needs no remesh.
                        bool sameIds = !fresh && !overlay && ch.mesh != null && ch.spriteIds.Length == n;
                        if (sameIds) for (int i = 0; i < n; i++) if (_ids[i] != ch.spriteIds[i]) { sameIds = false; break; }
                        if (sameIds) { unchanged++; continue; }
                        Queue(ch, li, true, fresh, 0, 0);
                        room++;
                    }
                // A newly created room chunk changes the cells this layer covers, so its cached
                // mask is dropped and rebuilt below.
                if (madeChunk) _roomMask.Remove(info);
                var flags = RoomMask(map, info, rc);
                _normalHit.Clear();
                // Each touched cell hits the normal chunk containing it unless a room chunk covers
                // it; layers with an override offset are also checked at the shifted position.
                foreach (var c in touched)
                {
                    Hit(flags, mw, mh, layer, c.x, c.y);
                    if (info.overrideChunkXOffset != 0 || info.overrideChunkYOffset != 0)
                        Hit(flags, mw, mh, layer, c.x + info.overrideChunkXOffset, c.y + info.overrideChunkYOffset);
                }
                if (_normalHit.Count > 0)
                    for (int cy = 0; cy < layer.numRows; cy++)
                        for (int cx = 0; cx < layer.numColumns; cx++)
                        {
                            var ch = layer.GetChunk(cx, cy);
                            // Only chunks that are both Dirty and hit get a job; the key packing
                            // matches Hit.
                            if (ch == null || !ch.Dirty || !_normalHit.Contains((long)cx << 32 | (uint)cy)) continue;
                            // Chunks that are empty, irrelevant to gameplay or on layers that skip
                            // mesh generation get their mesh cleared instead of a job.
                            if (ch.IsEmpty || ch.IrrelevantToGameplay || info.skipMeshGeneration)
                            {
                                if (ch.mesh != null) ch.mesh.Clear();
                                continue;
                            }
                            bool fresh = false;
                            if (ch.gameObject == null)
                            {
                                if (!HasTiles(ch)) continue;
                                if (!MakeChunkObject(map, layer, info, ch, cx, cy))
                                    return Refuse("chunk without a mesh object", info, cx, cy);
                                fresh = true;
                            }
                            Queue(ch, li, false, fresh, cx, cy); normal++;
                        }
                layer.ClearDirtyFlag();
            }
            _partials++;
            // Logs the first three partial updates and then every 25th, resetting the build and
            // drain counters whenever a line is written.
            if (_partialLog++ < 3 || _partials % 25 == 0)
                Plugin.Log.LogInfo($"[crumble] tile update #{_partials}: {room} room chunks " +
                    $"({unchanged} unchanged), {normal} other chunks " +
                    $"({_madeChunks} new so far), {rooms.Count} rooms, {_jobs.Count - jobBase} queued; " +
                    $"{_jobsBuilt} remeshed in {_drains} frames since last; full rebuilds so far {_fulls}");
            if (_partialLog <= 3 || _partials % 25 == 0) { _jobsBuilt = 0; _drains = 0; }
            return true;
        }

        /// <summary>Remeshes queued chunks until the budget (ms) is spent.
        /// Normal chunks skip the cells covered by room chunks.</summary>
        private static void RunJobs(float budgetMs)
        {
            var map = _mainMap;
            // Without a captured main map the queue cannot run, so it is dropped.
            if (map == null || map.data == null || _mainChunks == null)
            { _jobs.Clear(); _jobHead = 0; _queued.Clear(); return; }
            _jobSw.Reset(); _jobSw.Start();
            int cellCount = map.width * map.height;
            if (_flags.Length != cellCount) _flags = new bool[cellCount];
            bool colors = map.ColorChannel != null && !map.ColorChannel.IsEmpty;
            // The builder's cell offsets come from the tilemap's rounded world position and are
            // reset to 0 in the finally block.
            tk2dRuntime.TileMap.RenderMeshBuilder.CurrentCellXOffset = Mathf.RoundToInt(map.renderData.transform.position.x);
            tk2dRuntime.TileMap.RenderMeshBuilder.CurrentCellYOffset = Mathf.RoundToInt(map.renderData.transform.position.y);
            tk2dRuntime.TileMap.LayerInfo preLi = null;
            try
            {
                _drains++;
                while (_jobHead < _jobs.Count)
                {
                    var job = _jobs[_jobHead++];
                    // Removing the chunk from _queued first lets it be queued again, even when the
                    // job is skipped.
                    var ch = job.Ch; _queued.Remove(ch);
                    if (ch == null || ch.gameObject == null || job.Layer >= map.Layers.Length) continue;
                    var layer = map.Layers[job.Layer];
                    var info = map.data.Layers[job.Layer];
                    preLi = info;
                    if (job.Room)
                    {
                        layer.CreateOverrideChunk(ch);
                        // Room chunks build with an empty mask, while normal chunks take the room
                        // mask so cells already drawn by room chunks are skipped.
                        Array.Clear(_flags, 0, cellCount);
                    }
                    else { List<tk2dRuntime.TileMap.SpriteChunk> rc; _mainChunks.TryGetValue(info, out rc); Array.Copy(RoomMask(map, info, rc), _flags, cellCount); }
                    info.preprocessedFlags = _flags;
                    ch.mesh?.Clear();
                    if (!ch.IsEmpty)
                    {
                        bool withColors = colors && info.useColor;
                        // Example: a normal chunk in column 2 of a layer with divX 32 starts at
                        // cell x 64; room chunks start at their own startX and startY.
                        int baseX = job.Room ? ch.startX : job.X * layer.divX;
                        int baseY = job.Room ? ch.startY : job.Y * layer.divY;
                        // New chunk objects are built directly; existing ones go through
                        // BuildKeepingPlace so their position is restored.
                        if (job.Fresh)
                            ChunkBuilder.Build(map, ch, withColors, true, baseX, baseY, info);
                        else BuildKeepingPlace(map, ch, withColors, baseX, baseY, info);
                        if (!job.Room && ch.mesh != null) map.TouchMesh(ch.mesh);
                    }
                    info.preprocessedFlags = null;
                    _jobsBuilt++;
                    // The budget is checked after each job, so every call runs at least one job
                    // and one slow build can run past the budget.
                    if (_jobSw.Elapsed.TotalMilliseconds >= budgetMs) break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[crumble] remesh: {e.Message}"); }
            finally
            {
                tk2dRuntime.TileMap.RenderMeshBuilder.CurrentCellXOffset = 0; tk2dRuntime.TileMap.RenderMeshBuilder.CurrentCellYOffset = 0;
                // A throw mid-build must not leak the mask past this drain.
                if (preLi != null && preLi.preprocessedFlags == _flags) preLi.preprocessedFlags = null;
            }
        }

        /// <summary>Creates the mesh object of a chunk that has none yet,
        /// under the layer's object.</summary>
        private static bool MakeChunkObject(tk2dTileMap map, tk2dRuntime.TileMap.Layer layer, tk2dRuntime.TileMap.LayerInfo info,
            tk2dRuntime.TileMap.SpriteChunk ch, int x, int y)
        {
            // Without a layer object there is no parent for the chunk, and the caller aborts to a
            // full rebuild.
            if (layer.gameObject == null) return false;
            var go = tk2dUtil.CreateGameObject("Chunk " + y + " " + x);
            go.transform.parent = layer.gameObject.transform;
            var mf = tk2dUtil.AddComponent<MeshFilter>(go);
            var r = tk2dUtil.AddComponent<MeshRenderer>(go);
            ch.gameObject = go;
            ch.mesh = tk2dUtil.CreateMesh();
            mf.mesh = ch.mesh;
            // Example: with tile size 1 and partition size 32, chunk column 2 sits at local x 64.
            go.transform.localPosition = new Vector3(map.data.tileSize.x * (x * map.partitionSizeX), map.data.tileSize.y * (y * map.partitionSizeY), 0f);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.layer = info.unityLayer;
            if (map.data.useSortingLayers) { r.sortingLayerName = info.sortingLayerName; r.sortingOrder = info.sortingOrder; }
            _madeChunks++;
            return true;
        }

        private static readonly List<IntVector2> _inFlight = new List<IntVector2>();
        /// <summary>Logs why the chunked path cannot be used; the caller then
        /// does a full tilemap rebuild.</summary>
        private static bool Refuse(string why, tk2dRuntime.TileMap.LayerInfo info, int x, int y)
        {
            // Only the first six refusals are logged.
            if (_refuseLog++ < 6)
                Plugin.Log.LogInfo($"[crumble] full rebuild needed: {why} ({info.name} {x},{y})");
            return false;
        }

        /// <summary>
        /// True as soon as any raw id decodes to a tile index of 0 or more; a chunk with no id
        /// array has no tiles.
        /// </summary>
        private static bool HasTiles(tk2dRuntime.TileMap.SpriteChunk ch)
        {
            var ids = ch.spriteIds;
            if (ids == null) return false;
            for (int i = 0; i < ids.Length; i++)
                if (tk2dRuntime.TileMap.BuilderUtil.GetTileFromRawTile(ids[i]) >= 0) return true;
            return false;
        }

        private static void Hit(bool[] mask, int W, int H, tk2dRuntime.TileMap.Layer layer, int x, int y)
        {
            // Out-of-bounds cells and cells covered by room chunks hit nothing. Example: with divX
            // 32, cell x 70 lands in column 2.
            if (x < 0 || y < 0 || x >= W || y >= H || mask[y * W + x]) return;
            _normalHit.Add((long)(x / layer.divX) << 32 | (uint)(y / layer.divY));
        }

        /// <summary>Builds the chunk's mesh and restores the chunk object's
        /// position afterwards.</summary>
        private static void BuildKeepingPlace(tk2dTileMap map, tk2dRuntime.TileMap.SpriteChunk ch,
            bool useColor, int baseX, int baseY, tk2dRuntime.TileMap.LayerInfo info)
        {
            var tr = ch.gameObject.transform;
            var keep = tr.position;
            ChunkBuilder.Build(map, ch, useColor, true, baseX, baseY, info);
            tr.position = keep;
        }

        private static readonly List<GameObject> _oldChunks = new List<GameObject>();
        /// <summary>Destroys every room's "Chunk_" child objects and their
        /// meshes, right before a full tilemap rebuild.</summary>
        private static void DropRoomChunks(Dungeon d)
        {
            _oldChunks.Clear();
            // Collects the objects first and destroys them afterwards, so the child lists are not
            // changed while they are being walked.
            foreach (var r in d.data.rooms)
            {
                var src = r?.hierarchyParent;
                if (src == null) continue; // not built yet
                for (int i = 0; i < src.childCount; i++)
                {
                    var child = src.GetChild(i);
                    if (child.name.StartsWith("Chunk_")) _oldChunks.Add(child.gameObject);
                }
            }
            foreach (var ch in _oldChunks)
            {
                var mf = ch.GetComponent<MeshFilter>();
                // Meshes are separate Unity objects that destroying their GameObject does not
                // free, so each one is destroyed explicitly.
                if (mf != null && mf.sharedMesh != null) Object.Destroy(mf.sharedMesh);
                Object.Destroy(ch);
            }
            _fulls++;
            // Logs the first three full rebuilds and then every tenth.
            if (_chunkLog++ < 3 || _fulls % 10 == 0)
                Plugin.Log.LogInfo($"[crumble] full tilemap rebuild #{_fulls}: dropped {_oldChunks.Count} old room chunks");
            _oldChunks.Clear();
        }

        /// <summary>Crack overlay: one quad per warned cell and per fallen
        /// cell whose tiles are not remeshed yet.</summary>
        private sealed class Overlay : MonoBehaviour
        {
            private Mesh _mesh;
            private Material _mat;
            // Geometry is rewritten only when the state changes.
            public bool Dirty = true;
            private readonly List<Color> _cols = new List<Color>();
            private readonly List<Vector3> _verts = new List<Vector3>();
            private readonly List<int> _tris = new List<int>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly HashSet<IntVector2> _holeSet = new HashSet<IntVector2>();
            private static readonly Vector2[] Corners =
            {
                Vector2.zero, Vector2.right, Vector2.one, Vector2.up
            };
            /// <summary>
            /// Also serves as a marker: UpdateInner tells hole vertices apart by comparing colours
            /// with it.
            /// </summary>
            private static readonly Color HoleTint = new Color(0.02f, 0.015f, 0.03f, 1f);
            /// <summary>Single texel UV that fallen cells are drawn with.</summary>
            private static readonly Vector2 HoleUv = new Vector2(0.46875f, 0.53125f);

            private static Texture2D CrackTexture()
            {
                // 16x16, point filtered: a dotted dark red border and four
                // jittered dark crack arms with an orange rim above them.
                var tex = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.hideFlags = HideFlags.HideAndDontSave;
                var px = new Color[256];
                var t = new Color(0, 0, 0, 0);
                for (int i = 0; i < px.Length; i++) px[i] = t;
                var red = new Color(0.55f, 0.08f, 0.04f, 1f);
                // Every other pixel is set, which makes the border dotted; the top and right edges
                // are offset by one. Pixel index is 16·row + column.
                for (int i = 0; i < 16; i += 2)
                {
                    px[    0 + i] = red;       // bottom row
                    px[16 * 15 + i + 1] = red; // top row
                    px[16 * i] = red;           // left edge
                    px[16 * (i + 1) + 15] = red; // right edge
                }
                var blk = new Color(0.10f, 0.02f, 0.02f, 1f);
                var orange = new Color(1f, 0.42f, 0.18f, 1f);
                // A fixed seed gives the same crack pattern every time the texture is made.
                var rnd = new System.Random(4242);
                var dirs = new[,] { { 1, 1 }, { -1, 0 }, { 0, -1 }, { 1, -1 } };
                for (int arm = 0; arm < 4; arm++)
                {
                    // The four arms start at (7,8), (8,8), (7,7) and (8,7), around the texture
                    // centre.
                    int cx = 7 + (arm & 1), cy = 8 - (arm >> 1);
                    for (int step = 0; step < 9; step++)
                    {
                        // Each arm stops before the outer ring, so crack pixels stay within rows
                        // and columns 1 to 14.
                        if (cx < 1 || cy < 1 || cx >= 15 || cy >= 15) break;
                        px[16 * cy + cx] = blk;
                        // The orange rim goes on the pixel above unless it is already crack; a
                        // later arm can still paint crack over it.
                        if (px[16 * (cy + 1) + cx] != blk) px[16 * (cy + 1) + cx] = orange;
                        int jx = dirs[arm, 0], jy = dirs[arm, 1];
                        // One step in three, an axis-aligned direction gains a random ±1 on its
                        // other axis; the diagonal arm never changes.
                        if (rnd.Next(3) == 0)
                        {
                            if (jx == 0) jx = rnd.Next(2) * 2 - 1;
                            else if (jy == 0) jy = rnd.Next(2) * 2 - 1;
                        }
                        cx += jx; cy += jy;
                    }
                }
                tex.SetPixels(px);
                tex.Apply();
                return tex;
            }

            private void Awake()
            {
                _mesh = new Mesh(); _mesh.MarkDynamic();
                var mf = gameObject.AddComponent<MeshFilter>();
                mf.mesh = _mesh;
                var mr = gameObject.AddComponent<MeshRenderer>();
                // Falls back to the Sprites/Default shader when the tk2d vertex-colour shader is
                // not found.
                var sh = Shader.Find("tk2d/BlendVertexColor") ?? Shader.Find("Sprites/Default");
                _mat = new Material(sh) { mainTexture = CrackTexture() };
                mr.material = _mat;
                // Kept at the world origin because the vertices are written in world cell
                // coordinates.
                transform.position = Vector3.zero;
            }

            private void Update()
            {
                long prof = Prof.T;
                UpdateInner();
                Prof.Add("CrumbleOverlay.Update", prof);
            }

            private void UpdateInner()
            {
                // Geometry is rebuilt only when marked Dirty, but colours are rewritten every
                // frame to animate the pulse.
                if (Dirty) Rebuild();
                if (_cols.Count == 0) return;
                // Warning cells pulse between a reddish tint and white;
                // holes keep their dark tint.
                float s = 0.5f + 0.5f * Mathf.Sin(Time.time * 12f);
                var warn = new Color(0.65f + 0.35f * s, 0.55f + 0.45f * s, 0.55f + 0.45f * s, 1f);
                for (int i = 0; i < _cols.Count; i++)
                    if (_cols[i] != HoleTint) _cols[i] = warn;
                _mesh.SetColors(_cols);
            }

            private void Rebuild()
            {
                Dirty = false;
                var verts = _verts; verts.Clear();   // persistent lists: no
                var cols = _cols; cols.Clear();      // per-state-change
                var tris = _tris; tris.Clear();      // allocations
                var uv = _uv; uv.Clear();
                var corners = Corners;
                _holeSet.Clear();
                // Holes are fallen cells still listed in _pendingTiles or _inFlight; once
                // FlushTiles clears both, they leave the overlay and the rebuilt tiles show the
                // pit.
                foreach (var c in Crumble._pendingTiles) _holeSet.Add(c);
                foreach (var c in Crumble._inFlight) _holeSet.Add(c);
                for (int i = 0; i < Crumble._cells.Length; i++)
                {
                    // Warned cells, and fallen cells still waiting for their remesh.
                    bool hole = Crumble._state[i] == 2 && _holeSet.Contains(Crumble._cells[i]);
                    if (Crumble._state[i] != 1 && !hole) continue;
                    var c = Crumble._cells[i];
                    int b = verts.Count;
                    // Depth follows the row with a 1.4 offset, the same z-follows-y scheme PlayAt
                    // uses.
                    verts.Add(new Vector3(c.x, c.y, c.y + 1.4f));
                    verts.Add(new Vector3(c.x + 1, c.y, c.y + 1.4f));
                    verts.Add(new Vector3(c.x + 1, c.y + 1, c.y + 1.4f));
                    verts.Add(new Vector3(c.x, c.y + 1, c.y + 1.4f));
                    for (int k = 0; k < 4; k++) cols.Add(hole ? HoleTint : Color.white);
                    if (hole)
                    {
                        for (int k = 0; k < 4; k++) uv.Add(HoleUv);
                    }
                    else
                    {
                        // The crack texture, rotated per cell by (x*7+y*13) & 3.
                        int ti = ((c.x * 7) + (c.y * 13)) & 3;
                        for (int k = 0; k < 4; k++) uv.Add(corners[(k + ti) & 3]);
                    }
                    // Two clockwise triangles per quad, which Unity treats as front-facing.
                    tris.Add(b); tris.Add(b + 2); tris.Add(b + 1);
                    tris.Add(b); tris.Add(b + 3); tris.Add(b + 2);
                }
                // Clearing first keeps old triangle indices from pointing past a shorter new
                // vertex list.
                _mesh.Clear();
                _mesh.SetVertices(verts);
                _mesh.SetColors(cols);
                _mesh.SetUVs(0, uv);
                _mesh.SetTriangles(tris, 0);
                _mesh.RecalculateBounds();
            }
        }
    }
}
