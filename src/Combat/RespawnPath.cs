/*
 * Picks a respawn cell by walking distance. Build turns the pool into a compact grid of walkable
 * cells, and DistancesFrom runs Dijkstra over it. Pick runs that from the killer, from each other
 * fighter and from the death spot, scores every candidate that passes its limits, and draws one
 * cell from the best-scoring few. The grid, heap and candidate buffers are static and reused, so
 * IndexOf, NearestCell and DistancesFrom read whatever grid the last Build produced.
 * LastKillerPath and LastNearestPath keep the numbers of the latest pick for logging.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using GungeonRounds.Arena;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using UnityEngine;

namespace GungeonRounds.Combat
{
    // Where the dead Gungeoneer's body comes back, scored on walking distance over the
    // arena's floor cells instead of straight-line distance, so walls and pits count.
    //
    // The grid holds only floor cells that won't crumble within half a second; a candidate
    // must also be open and stay standing for a while before it is scored.
    public static class RespawnPath
    {
        /// <summary>
        /// Approximately the square root of 2.
        /// </summary>
        const float Diag = 1.41421f;   // cost of a diagonal step
        /// <summary>
        /// Marks a cell no path reached. Later code tests it by equality.
        /// </summary>
        const float Unreached = float.MaxValue;
        /// <summary>
        /// A separate generator, with its seed XORed so it differs from Respawn's.
        /// </summary>
        static readonly Rng _rng = new Rng(Environment.TickCount ^ 24301);

        // ------------------------------------------------------------------
        // the walkable grid (reused across calls)
        // ------------------------------------------------------------------
        static IntVector2 _min;          // world-space, inclusive
        /// <summary>
        /// The pool's bounding box with one extra cell on every side.
        /// </summary>
        static int _w, _h;
        /// <summary>
        /// Indexed by x + y * _w relative to _min.
        /// </summary>
        static int[] _idx;               // -1 or index into _cells
        static IntVector2[] _cells = new IntVector2[0];
        /// <summary>
        /// Number of valid entries in _cells. The array itself may be longer, left over from an
        /// earlier, larger build.
        /// </summary>
        static int _n;

        // diagnostics
        public static float LastKillerPath, LastNearestPath;

        // floor cells that won't fall within half a second
        static bool Walkable(Dungeon d, IntVector2 c, float clock)
        {
            // The bounds check comes before the cell lookup.
            if (!d.data.CheckInBounds(c)) return false;
            CellData cell = d.data[c];
            if (cell == null || cell.type != CellType.FLOOR) return false;
            return Crumble.TimeUntilFall(c, clock) > 0.5f;   // not a tile about to go
        }

        /// <summary>
        /// The box spans the whole pool, walkable or not, padded by one. A pool with x from 10 to
        /// 14 gives _min.x = 9 and _w = 7. This needs a non-empty pool, which Pick checks before
        /// calling.
        /// </summary>
        internal static void Build(Dungeon d, List<IntVector2> pool, float clock)
        {
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
            foreach (IntVector2 c in pool)
            {
                if (c.x < x0) x0 = c.x; if (c.y < y0) y0 = c.y;
                if (c.x > x1) x1 = c.x; if (c.y > y1) y1 = c.y;
            }
            _min = new IntVector2(x0 - 1, y0 - 1);
            _w = (x1 - x0) + 3; _h = (y1 - y0) + 3;
            int sz = _w * _h;
            // Both buffers only ever grow. The used part of _idx is reset to -1 on every build.
            if (_idx == null || _idx.Length < sz) _idx = new int[sz];
            for (int i = 0; i < sz; i++) _idx[i] = -1;
            if (_cells.Length < pool.Count) _cells = new IntVector2[pool.Count];
            _n = 0;
            foreach (IntVector2 c in pool)
            {
                if (!Walkable(d, c, clock)) continue;
                int k = (c.x - _min.x) + (c.y - _min.y) * _w;
                if (_idx[k] >= 0) continue;                    // duplicate cell in the pool
                // Indices follow the pool's order.
                _idx[k] = _n; _cells[_n++] = c;
            }
        }

        /// <summary>
        /// Returns -1 outside the box and for cells that are not walkable.
        /// </summary>
        internal static int IndexOf(IntVector2 c)
        {
            int x = c.x - _min.x, y = c.y - _min.y;
            if (x < 0 || y < 0 || x >= _w || y >= _h) return -1;
            return _idx[x + y * _w];
        }

        /// <summary>
        /// Tries the exact cell first, then squares of radius 1 to 4. It stops after the first
        /// radius that finds a cell, and keeps the one at the smallest squared offset. It returns
        /// -1 if nothing lies within 4, and DistancesFrom(-1) then reports every cell as unreached.
        /// </summary>
        internal static int NearestCell(Vector2 p)
        {
            IntVector2 c = p.ToIntVector2();
            int i = IndexOf(c);
            if (i >= 0) return i;
            float best = Unreached;
            for (int r = 1; r <= 4 && i < 0; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                    {
                        int j = IndexOf(new IntVector2(c.x + dx, c.y + dy));
                        if (j < 0) continue;
                        float d = dx * dx + dy * dy;
                        if (d < best) { best = d; i = j; }
                    }
            return i;
        }

        // ------------------------------------------------------------------
        // Dijkstra from one cell (costs are 1 and sqrt2)
        //
        // Diagonal steps do not corner-cut: both orthogonal neighbours of a
        // diagonal have to be walkable too. Without it paths would slip
        // through wall corners.
        // ------------------------------------------------------------------
        static readonly int[] DX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        static readonly int[] DY = { 0, 0, 1, -1, 1, -1, 1, -1 };

        /// <summary>
        /// Allocates a fresh array of length _n. It uses lazy deletion: a cell may sit in the heap
        /// several times, and outdated entries are skipped when popped.
        /// </summary>
        public static float[] DistancesFrom(int src)
        {
            float[] dist = new float[_n];
            for (int i = 0; i < _n; i++) dist[i] = Unreached;
            if (src < 0) return dist;

            // binary heap keyed on distance
            _hn = 0;
            dist[src] = 0;
            Push(src, 0);
            while (_hn > 0)
            {
                float g; int i = Pop(out g);
                // A popped key larger than the stored distance is an outdated entry.
                if (g > dist[i]) continue;
                IntVector2 c = _cells[i];
                for (int k = 0; k < 8; k++)
                {
                    IntVector2 n = new IntVector2(c.x + DX[k], c.y + DY[k]);
                    int j = IndexOf(n);
                    if (j < 0) continue;
                    // corner-cutting rule
                    if (k >= 4 && (IndexOf(new IntVector2(c.x + DX[k], c.y)) < 0
                                || IndexOf(new IntVector2(c.x, c.y + DY[k])) < 0)) continue;
                    // The first four directions are straight steps costing 1, the last four
                    // diagonals. Two steps right and one diagonal cost 1 + 1 + 1.41421 = 3.41421.
                    float ng = g + (k < 4 ? 1f : Diag);
                    if (ng < dist[j]) { dist[j] = ng; Push(j, ng); }
                }
            }
            return dist;
        }

        // binary min-heap on cell index, key in parallel arrays
        static int _hn; static int[] _heap = new int[0]; static float[] _heapKey = new float[0];
        /// <summary>
        /// When full, both arrays grow to twice the count plus 64. The new key then sifts up past
        /// larger parents.
        /// </summary>
        static void Push(int i, float k)
        {
            if (_hn == _heap.Length) { System.Array.Resize(ref _heap, _hn * 2 + 64); System.Array.Resize(ref _heapKey, _hn * 2 + 64); }
            int p = _hn++;
            while (p > 0) { int pp = (p - 1) >> 1; if (_heapKey[pp] <= k) break; _heap[p] = _heap[pp]; _heapKey[p] = _heapKey[pp]; p = pp; }
            _heap[p] = i; _heapKey[p] = k;
        }
        static int Pop(out float k)
        {
            // Needs a non-empty heap, which DistancesFrom guarantees by looping only while _hn >
            // 0. The last entry fills the root's hole and sifts down.
            int root = _heap[0]; k = _heapKey[0]; int last = _heap[--_hn]; float lk = _heapKey[_hn]; int p = 0;
            while (true)
            {
                int l = p * 2 + 1, r = l + 1;
                if (l >= _hn) break;
                int m = (r < _hn && _heapKey[r] < _heapKey[l]) ? r : l;
                if (_heapKey[m] >= lk) break;
                _heap[p] = _heap[m]; _heapKey[p] = _heapKey[m]; p = m;
            }
            // When the heap has just emptied there is no slot left to write.
            if (_hn > 0) { _heap[p] = last; _heapKey[p] = lk; }
            return root;
        }

        // ------------------------------------------------------------------
        // the pick
        // ------------------------------------------------------------------

        struct Cand { public int I; public float Score, Nearest, Killer; }
        /// <summary>
        /// Cleared and refilled on each scoring attempt.
        /// </summary>
        static readonly List<Cand> _cands = new List<Cand>();

        // Returns false without a dungeon or pool, or with fewer than 8 walkable cells.
        public static bool Pick(Fighter f, List<IntVector2> pool, out Vector2 pos)
        {
            // On every false return, pos is the fighter's own centre.
            pos = f.Center;
            Dungeon d = GameManager.Instance.Dungeon;
            if (d == null || pool == null || pool.Count == 0) return false;
            float clock = MatchState.Clock;
            Build(d, pool, clock);
            // With fewer than 8 walkable cells this returns false, and FindSafeSpot moves on to
            // random sampling.
            if (_n < 8) return false;
            Fighter killer = MatchState.BySlot(f.KilledBy);
            // The killer is ignored if it is the victim, cannot fight or has no body.
            if (killer == f || killer != null && (!killer.CanFight || !killer.HasBody)) killer = null;

            float[] fromKiller = killer == null ? null : DistancesFrom(NearestCell(killer.Center));
            // single-source walk from each other fighter, O(fighters x cells log cells).
            var fromOthers = new List<float[]>();
            foreach (Fighter o in MatchState.Fighters)
                if (o != f && o.CanFight && o.HasBody)
                    fromOthers.Add(o == killer && fromKiller != null ? fromKiller : DistancesFrom(NearestCell(o.Center)));
            // A zero DiedPos counts as no recorded death spot.
            float[] fromDied = f.DiedPos != Vector2.zero ? DistancesFrom(NearestCell(f.DiedPos)) : null;

            // killerWeight is 2 for the first death this round, then 3.5, then 5, and 6 from the
            // fourth death on. jitter is 15% for the first death and 7% after that.
            int deaths = Mathf.Max(1, f.DeathsThisRound);
            float killerWeight = Mathf.Min(6f, 2f + 1.5f * (deaths - 1));
            float jitter = deaths >= 2 ? 0.07f : 0.15f;
            // Each attempt that leaves no candidate halves all three limits; the fighter limit
            // goes 10, 5, 2.5, 1.25.
            float minFall = 12f, minFighter = 10f, minEnemy = 5f;

            // score every walkable cell that passes, at relaxed limits if nothing survives
            for (int attempt = 0; attempt < 4; attempt++)
            {
                _cands.Clear();
                for (int i = 0; i < _n; i++)
                {
                    IntVector2 c = _cells[i];
                    if (!ArenaBuilder.IsOpen(d, c)) continue;
                    if (Crumble.TimeUntilFall(c, clock) < minFall) continue;   // about to crumble
                    float nearest = Unreached;
                    float sum = 0; int reach = 0;
                    foreach (var fo in fromOthers)
                    {
                        float dd = fo[i];
                        // A fighter that cannot reach this cell is left out of the average.
                        if (dd == Unreached) continue;
                        reach++;
                        // The cap of 80 keeps one far-off fighter from swamping the average.
                        sum += Mathf.Min(dd, 80f);
                        if (dd < nearest) nearest = dd;
                    }
                    // With no other fighters, nearest stays Unreached, which passes the minFighter
                    // test.
                    if (fromOthers.Count > 0 && reach == 0) continue;      // disconnected from everyone
                    if (nearest < minFighter) continue;
                    if (NearEnemy(c.ToCenterVector2(), minEnemy)) continue;
                    // An unreachable cell counts as the full 80 from the killer. Without a killer
                    // the term is 0.
                    float killerPath = fromKiller == null ? 0f
                        : (fromKiller[i] == Unreached ? 80f : Mathf.Min(fromKiller[i], 80f));
                    float avg = reach > 0 ? sum / reach : 0f;
                    float diedPath = fromDied == null ? 0f
                        : (fromDied[i] == Unreached ? 40f : Mathf.Min(fromDied[i], 40f));
                    // a long walk from the killer counts most.
                    float score = killerWeight * killerPath + avg + 0.5f * diedPath + Mathf.Min(nearest, 30f) * 0.5f;
                    _cands.Add(new Cand { I = i, Score = score, Nearest = nearest, Killer = killerPath });
                }
                if (_cands.Count > 0) break;
                minFall *= 0.5f; minFighter *= 0.5f; minEnemy *= 0.5f;
            }
            if (_cands.Count == 0) return false;

            // Sorts by score, highest first.
            _cands.Sort((a, b) => b.Score.CompareTo(a.Score));
            // 50 candidates at 15% give ceil(7.5) = 8; 200 give 30, clamped to 12.
            int take = Mathf.Clamp(Mathf.CeilToInt(_cands.Count * jitter), 1, 12);
            // The index comes from _rng.Range(0, take) at the top of the sorted list.
            Cand pick = _cands[_rng.Range(0, take)];
            pos = _cells[pick.I].ToCenterVector2();
            LastKillerPath = pick.Killer;
            // When no other fighter reached the cell, the log shows -1.
            LastNearestPath = pick.Nearest == Unreached ? -1f : pick.Nearest;
            return true;
        }

        /// <summary>
        /// The same straight-line check as Respawn.TooClose's enemy loop, over living enemies only.
        /// </summary>
        static bool NearEnemy(Vector2 p, float minDist)
        {
            foreach (AIActor a in StaticReferenceManager.AllEnemies)
            {
                if (!a || !a.healthHaver || !a.healthHaver.IsAlive) continue;
                if (Vector2.Distance(a.CenterPosition, p) < minDist) return true;
            }
            return false;
        }
    }
}
