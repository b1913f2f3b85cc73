// Stand-in for the host game's Dungeonator namespace (dungeon, cells, rooms, flow builder).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Dungeonator
{
    /// <summary>
    /// Dungeon.BuildFromFlow lays out one room per flow node, ordered depth-first from the first
    /// node with unreached nodes appended, in a grid of ceil(sqrt(n)) columns whose rows alternate
    /// direction; for five nodes that is three columns and two rows, with nodes 3 and 4 in columns
    /// 2 and 1. Room edges become walls and interiors floor, and all other cells stay wall unless a
    /// corridor opens them. Each room gets a three-cell corridor to its parent node's room, else to
    /// the previous room, and to any loop target. Out-of-bounds cell lookups give null, and many
    /// room methods have empty bodies.
    /// </summary>
    public enum CellType { WALL, FLOOR, PIT }

    [Flags]
    public enum CellTypes { WALL = 1, FLOOR = 2, PIT = 4 }

    /// <summary>A floor: its cell grid and rooms, built by GameManager from a flow.</summary>
    public class Dungeon : MonoBehaviour
    {
        public DungeonData data;
        public SemioticDungeonGenSettings PatternSettings;
        public DungeonSharedSettings sharedSettingsPrefab = new DungeonSharedSettings();
        public string DungeonFloorName = "";
        public tk2dTileMap MainTilemap;

        private TK2DDungeonAssembler assembler = new TK2DDungeonAssembler();
        private tk2dTileMap m_tilemap;

        public void RebuildTilemap(tk2dTileMap targetTilemap)
        {
        }

        /// <summary>Builds this floor's grid from the flow: one walled rectangular room of floor cells
        /// per node, centred in the slots of a grid of ceil(sqrt(n)) columns, filled in depth-first flow
        /// order row by row going up, each row turning back the way the last one came (a boss room is
        /// bigger), each joined to its parent and to its loop target by a corridor of floor cells.</summary>
        internal void BuildFromFlow(DungeonFlow flow)
        {
            var nodes = flow != null ? flow.AllNodes : new List<DungeonFlowNode>();
            var order = new List<DungeonFlowNode>();
            if (flow != null && flow.FirstNode != null) Walk(flow, flow.FirstNode, order);
            foreach (var n in nodes) if (!order.Contains(n)) order.Add(n);
            if (order.Count == 0) order.Add(null);

            const int gap = 6, margin = 4;
            var sizes = new List<IntVector2>();
            foreach (var n in order)
                sizes.Add(n != null && n.roomCategory == PrototypeDungeonRoom.RoomCategory.BOSS ? new IntVector2(26, 22) : new IntVector2(16, 14));
            int cols = (int)Math.Ceiling(Math.Sqrt(order.Count));
            int rows = (order.Count + cols - 1) / cols;
            var slots = new List<IntVector2>();
            var colW = new int[cols];
            var rowH = new int[rows];
            for (int i = 0; i < order.Count; i++)
            {
                int r = i / cols, c = r % 2 == 0 ? i % cols : cols - 1 - i % cols;
                slots.Add(new IntVector2(c, r));
                colW[c] = Math.Max(colW[c], sizes[i].x);
                rowH[r] = Math.Max(rowH[r], sizes[i].y);
            }
            var colX = new int[cols];
            var rowY = new int[rows];
            int width = margin;
            for (int c = 0; c < cols; c++) { colX[c] = width; width += colW[c] + gap; }
            width += margin - gap;
            int height = margin;
            for (int r = 0; r < rows; r++) { rowY[r] = height; height += rowH[r] + gap; }
            height += margin - gap;

            data = new DungeonData(width, height);
            m_tilemap = MainTilemap = new GameObject("Tilemap").AddComponent<tk2dTileMap>();
            m_tilemap.transform.parent = transform;
            m_tilemap.width = width;
            m_tilemap.height = height;

            RoomHandler prev = null;
            var byNode = new Dictionary<DungeonFlowNode, RoomHandler>();
            for (int i = 0; i < order.Count; i++)
            {
                var n = order[i];
                var size = sizes[i];
                int x = colX[slots[i].x] + (colW[slots[i].x] - size.x) / 2;
                int y = rowY[slots[i].y] + (rowH[slots[i].y] - size.y) / 2;
                var area = new CellArea(new IntVector2(x, y), size);
                area.prototypeRoom = n != null ? n.overrideExactRoom : null;
                area.PrototypeRoomCategory = n != null ? n.roomCategory : PrototypeDungeonRoom.RoomCategory.NORMAL;
                area.PrototypeRoomName = n != null && n.overrideExactRoom ? n.overrideExactRoom.name : (n != null ? n.guidAsString : "room") + "_" + i;
                var room = new RoomHandler(area);
                room.hierarchyParent = new GameObject("Room " + area.PrototypeRoomName).transform;
                room.hierarchyParent.parent = transform;
                data.rooms.Add(room);
                for (int cx = 0; cx < size.x; cx++)
                    for (int cy = 0; cy < size.y; cy++)
                    {
                        bool edge = cx == 0 || cy == 0 || cx == size.x - 1 || cy == size.y - 1;
                        var c = data.cellData[x + cx][y + cy];
                        c.type = edge ? CellType.WALL : CellType.FLOOR;
                        c.parentRoom = room;
                        c.parentArea = area;
                        if (!edge) room.Cells.Add(c.position);
                    }
                if (n != null) byNode[n] = room;
                RoomHandler parent = null;
                if (n != null && !string.IsNullOrEmpty(n.parentNodeGuid))
                {
                    var pn = flow.GetNodeFromGuid(n.parentNodeGuid);
                    if (pn != null) byNode.TryGetValue(pn, out parent);
                }
                if (parent == null) parent = prev;
                if (parent != null) Connect(parent, room);
                prev = room;
            }
            // The loop links of the flow get a corridor of their own.
            foreach (var n in order)
            {
                if (n == null || string.IsNullOrEmpty(n.loopTargetNodeGuid)) continue;
                var t = flow.GetNodeFromGuid(n.loopTargetNodeGuid);
                RoomHandler a, b;
                if (t != null && byNode.TryGetValue(n, out a) && byNode.TryGetValue(t, out b)) Connect(a, b);
            }
        }

        private static void Walk(DungeonFlow flow, DungeonFlowNode n, List<DungeonFlowNode> order)
        {
            if (order.Contains(n)) return;
            order.Add(n);
            foreach (var c in flow.GetNodeChildrenToBuild(n)) Walk(flow, c, order);
        }

        /// <summary>A corridor three cells wide along the grid lines through the rooms' centres: across
        /// on the first room's row, then up or down on the second room's column (straight for neighbours
        /// in the grid). Each cell goes to the room whose centre is nearer.</summary>
        private void Connect(RoomHandler a, RoomHandler b)
        {
            var ca = a.GetCenterCell();
            var cb = b.GetCenterCell();
            for (int xx = Math.Min(ca.x, cb.x) - 1; xx <= Math.Max(ca.x, cb.x) + 1; xx++)
                for (int dy = -1; dy <= 1; dy++) Open(xx, ca.y + dy, Nearer(xx, ca.y + dy, a, b));
            for (int yy = Math.Min(ca.y, cb.y); yy <= Math.Max(ca.y, cb.y); yy++)
                for (int dx = -1; dx <= 1; dx++) Open(cb.x + dx, yy, Nearer(cb.x + dx, yy, a, b));
        }

        private static RoomHandler Nearer(int x, int y, RoomHandler a, RoomHandler b)
        {
            var ca = a.GetCenterCell();
            var cb = b.GetCenterCell();
            return (x - ca.x) * (x - ca.x) + (y - ca.y) * (y - ca.y) < (x - cb.x) * (x - cb.x) + (y - cb.y) * (y - cb.y) ? a : b;
        }

        private void Open(int x, int y, RoomHandler owner)
        {
            if (!data.CheckInBounds(x, y)) return;
            var c = data.cellData[x][y];
            if (c.type == CellType.FLOOR) return;
            c.type = CellType.FLOOR;
            if (c.parentRoom == null) { c.parentRoom = owner; c.parentArea = owner.area; }
            if (!c.parentRoom.Cells.Contains(c.position)) c.parentRoom.Cells.Add(c.position);
        }
    }

    public class DungeonData
    {
        public CellData[][] cellData;
        public List<RoomHandler> rooms = new List<RoomHandler>();

        public DungeonData(int width, int height)
        {
            cellData = new CellData[width][];
            for (int x = 0; x < width; x++)
            {
                cellData[x] = new CellData[height];
                for (int y = 0; y < height; y++) cellData[x][y] = new CellData(x, y);
            }
        }

        public int Width { get { return cellData.Length; } }
        public int Height { get { return cellData.Length > 0 ? cellData[0].Length : 0; } }

        public CellData this[IntVector2 key]
        {
            get { return CheckInBounds(key) ? cellData[key.x][key.y] : null; }
        }

        public CellData this[int x, int y]
        {
            get { return CheckInBounds(x, y) ? cellData[x][y] : null; }
        }

        public bool CheckInBounds(int x, int y) { return x >= 0 && y >= 0 && x < Width && y < Height; }
        public bool CheckInBounds(IntVector2 p) { return CheckInBounds(p.x, p.y); }
        public bool CheckInBounds(IntVector2 p, int thresh) { return p.x >= thresh && p.y >= thresh && p.x < Width - thresh && p.y < Height - thresh; }
    }

    public class CellData
    {
        public IntVector2 position;
        public CellType type = CellType.WALL;
        public RoomHandler parentRoom;
        public CellArea parentArea;
        public bool isOccupied;
        public bool isSecretRoomCell;
        public bool fallingPrevented;
        public bool hasBeenGenerated;
        public bool HasCachedPhysicsTile;
        public PhysicsTile CachedPhysicsTile;

        public CellData(int x, int y)
        {
            position = new IntVector2(x, y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PrototypeRoomPitEntry.PitBorderType GetPitBorderType(TileIndexGrid grid) { return PrototypeRoomPitEntry.PitBorderType.FLAT; }
    }

    /// <summary>The tile a cell gives the physics; the stand-in only keeps the reference.</summary>
    public class PhysicsTile
    {
    }

    public class CellArea
    {
        public IntVector2 basePosition;
        public IntVector2 dimensions;
        public bool IsProceduralRoom;
        public PrototypeDungeonRoom prototypeRoom;
        public string PrototypeRoomName = "";
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory;

        public CellArea(IntVector2 pos, IntVector2 dim)
        {
            basePosition = pos;
            dimensions = dim;
        }
    }

    public class RoomHandler
    {
        public enum VisibilityStatus { OBSCURED, VISITED, CURRENT, REOBSCURED }
        public enum ActiveEnemyType { All, RoomClear }

        public CellArea area;
        public List<IntVector2> Cells = new List<IntVector2>();
        public VisibilityStatus visibility = VisibilityStatus.OBSCURED;
        public bool RevealedOnMap;
        public bool ForcedActiveState;
        public Transform hierarchyParent;
        public tk2dTileMap OverrideTilemap;

        private VisibilityStatus m_overrideVisibility = VisibilityStatus.OBSCURED;
        private readonly List<IPlayerInteractable> m_interactables = new List<IPlayerInteractable>();
        private readonly List<AIActor> m_activeEnemies = new List<AIActor>();

        public RoomHandler(CellArea area)
        {
            this.area = area;
        }

        public VisibilityStatus OverrideVisibility
        {
            get { return m_overrideVisibility; }
            set { m_overrideVisibility = value; visibility = value; }
        }

        public string GetRoomName() { return area != null ? area.PrototypeRoomName : null; }

        public IntVector2 GetCenterCell()
        {
            return new IntVector2(area.basePosition.x + area.dimensions.x / 2, area.basePosition.y + area.dimensions.y / 2);
        }

        public bool ContainsPosition(IntVector2 p)
        {
            return p.x >= area.basePosition.x && p.y >= area.basePosition.y
                && p.x < area.basePosition.x + area.dimensions.x && p.y < area.basePosition.y + area.dimensions.y;
        }

        /// <summary>Living enemies spawned into this room.</summary>
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type)
        {
            m_activeEnemies.RemoveAll(a => a == null);
            return new List<AIActor>(m_activeEnemies);
        }

        public void RegisterEnemy(AIActor enemy)
        {
            if (enemy != null && !m_activeEnemies.Contains(enemy)) m_activeEnemies.Add(enemy);
        }

        public void DeregisterEnemy(AIActor enemy)
        {
            m_activeEnemies.Remove(enemy);
        }

        public void ClearReinforcementLayers() { }

        public bool IsRegistered(IPlayerInteractable ixable) { return m_interactables.Contains(ixable); }
        public void RegisterInteractable(IPlayerInteractable ixable) { if (!m_interactables.Contains(ixable)) m_interactables.Add(ixable); }
        public void DeregisterInteractable(IPlayerInteractable ixable) { m_interactables.Remove(ixable); }

        public void SetRoomActive(bool active) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBecameVisible(PlayerController p)
        {
            visibility = VisibilityStatus.CURRENT;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBecameInvisible(PlayerController p)
        {
            visibility = VisibilityStatus.VISITED;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerEnter(PlayerController p)
        {
            OnBecameVisible(p);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SealRoom()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleRoomClearReward()
        {
        }
    }

    /// <summary>The flow builder; the stand-in's GameManager calls it while a flow is built.</summary>
    public class LoopFlowBuilder
    {
        public DungeonFlow flow;

        public LoopFlowBuilder(DungeonFlow flow)
        {
            this.flow = flow;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AttachPregeneratedInjectionData()
        {
        }

        /// <summary>Runs the generation steps the mod hooks (injections, prerequisites).</summary>
        public void Build()
        {
            AttachPregeneratedInjectionData();
            if (flow == null) return;
            foreach (var n in flow.AllNodes)
                if (n.overrideExactRoom != null && n.overrideExactRoom.prerequisites != null)
                    foreach (var p in n.overrideExactRoom.prerequisites) p.CheckConditionsFulfilled();
        }
    }
}

public static class DungeonExtensions
{
    /// <summary>The room whose cell holds this position, or null.</summary>
    public static Dungeonator.RoomHandler GetAbsoluteRoom(this Vector3 position)
    {
        return ((Vector2)position).GetAbsoluteRoom();
    }

    public static Dungeonator.RoomHandler GetAbsoluteRoom(this Vector2 position)
    {
        if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return null;
        var c = GameManager.Instance.Dungeon.data[position.ToIntVector2()];
        return c != null ? c.parentRoom : null;
    }
}

namespace Pathfinding
{
    /// <summary>The enemies' path finder; the stand-in only takes the dirty flags.</summary>
    public class Pathfinder : MonoBehaviour
    {
        public static Pathfinder Instance;

        public void FlagRoomAsDirty(Dungeonator.RoomHandler room) { }
    }
}
