// Stand-in for the host game's dungeon flow, room and database types.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Dungeonator;

/// <summary>A graph of room nodes a floor is built from.</summary>
public class DungeonFlow : ScriptableObject
{
    public GenericRoomTable fallbackRoomTable;
    public GenericRoomTable phantomRoomTable;
    public List<DungeonFlowSubtypeRestriction> subtypeRestrictions = new List<DungeonFlowSubtypeRestriction>();
    public List<ProceduralFlowModifierData> flowInjectionData = new List<ProceduralFlowModifierData>();
    public List<SharedInjectionData> sharedInjectionData = new List<SharedInjectionData>();

    private List<DungeonFlowNode> m_nodes = new List<DungeonFlowNode>();
    private string m_firstNodeGuid;

    public List<DungeonFlowNode> AllNodes { get { return m_nodes; } }

    public DungeonFlowNode FirstNode
    {
        get { return GetNodeFromGuid(m_firstNodeGuid); }
        set { m_firstNodeGuid = value != null ? value.guidAsString : null; }
    }

    public void Initialize()
    {
        if (m_nodes == null) m_nodes = new List<DungeonFlowNode>();
    }

    public void AddNodeToFlow(DungeonFlowNode newNode, DungeonFlowNode parent)
    {
        if (!m_nodes.Contains(newNode)) m_nodes.Add(newNode);
        newNode.flow = this;
        if (parent != null)
        {
            newNode.parentNodeGuid = parent.guidAsString;
            if (!parent.childNodeGuids.Contains(newNode.guidAsString)) parent.childNodeGuids.Add(newNode.guidAsString);
        }
        if (m_firstNodeGuid == null) m_firstNodeGuid = newNode.guidAsString;
    }

    public void LoopConnectNodes(DungeonFlowNode chainEnd, DungeonFlowNode loopTarget)
    {
        chainEnd.loopTargetNodeGuid = loopTarget.guidAsString;
    }

    public DungeonFlowNode GetNodeFromGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid)) return null;
        foreach (var n in m_nodes) if (n.guidAsString == guid) return n;
        return null;
    }

    public List<DungeonFlowNode> GetNodeChildrenToBuild(DungeonFlowNode parentNode)
    {
        var list = new List<DungeonFlowNode>();
        foreach (var g in parentNode.childNodeGuids)
        {
            var n = GetNodeFromGuid(g);
            if (n != null) list.Add(n);
        }
        return list;
    }
}

public class DungeonFlowNode
{
    public enum ControlNodeType { ROOM, SUBCHAIN, SELECTOR }
    public enum NodePriority { MANDATORY, OPTIONAL }
    public enum ForcedDoorType { NONE, LOCKED, ONE_WAY }

    public DungeonFlow flow;
    public string guidAsString = Guid.NewGuid().ToString();
    public ControlNodeType nodeType;
    public PrototypeDungeonRoom.RoomCategory roomCategory = PrototypeDungeonRoom.RoomCategory.NORMAL;
    public PrototypeDungeonRoom overrideExactRoom;
    public GenericRoomTable overrideRoomTable;
    public NodePriority priority;
    public float percentChance = 1f;
    public ForcedDoorType forcedDoorType;
    public ForcedDoorType loopForcedDoorType;
    public List<ChainRule> chainRules = new List<ChainRule>();
    public List<string> subchainIdentifiers = new List<string>();
    public string loopTargetNodeGuid = string.Empty;
    public string parentNodeGuid = string.Empty;
    public List<string> childNodeGuids = new List<string>();

    public DungeonFlowNode(DungeonFlow parentFlow)
    {
        flow = parentFlow;
    }
}

public class DungeonFlowSubtypeRestriction { }
public class ProceduralFlowModifierData { }
public class SharedInjectionData { }
public class ChainRule { }

/// <summary>Flows by name.</summary>
public static class FlowDatabase
{
    private static readonly Dictionary<string, DungeonFlow> m_flows = new Dictionary<string, DungeonFlow>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static DungeonFlow GetOrLoadByName(string name)
    {
        DungeonFlow f;
        if (name != null && m_flows.TryGetValue(name, out f)) return f;
        // A flow is found here only if DungeonDatabase.GetOrLoadByName has already built the
        // dungeon that holds it, whereas the game's database loads the flow asset by name.
        foreach (var d in DungeonDatabase.Loaded)
            foreach (var fl in d.PatternSettings.flows)
                if (fl.name == name) return fl;
        return null;
    }
}

/// <summary>Dungeon prefabs by name. Any name gives a prefab with one flow (entrance, two normal rooms,
/// the boss room) and a room table.</summary>
public static class DungeonDatabase
{
    private static readonly Dictionary<string, Dungeon> m_prefabs = new Dictionary<string, Dungeon>();

    internal static IEnumerable<Dungeon> Loaded { get { return m_prefabs.Values; } }

    public static Dungeon GetOrLoadByName(string name)
    {
        if (name == null) return null;
        Dungeon d;
        if (m_prefabs.TryGetValue(name, out d) && d) return d;

        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        d = go.AddComponent<Dungeon>();
        d.DungeonFloorName = name;

        var table = ScriptableObject.CreateInstance<GenericRoomTable>();
        table.name = name + "_Rooms";
        for (int i = 0; i < 4; i++)
        {
            var r = ScriptableObject.CreateInstance<PrototypeDungeonRoom>();
            r.name = name + "_Room" + i;
            r.category = PrototypeDungeonRoom.RoomCategory.NORMAL;
            table.includedRooms.elements.Add(new WeightedRoom { room = r, weight = 1f });
        }

        var flow = ScriptableObject.CreateInstance<DungeonFlow>();
        flow.name = name + "_Flow";
        flow.fallbackRoomTable = table;
        var entranceRoom = ScriptableObject.CreateInstance<PrototypeDungeonRoom>();
        entranceRoom.name = name + "_Entrance";
        entranceRoom.category = PrototypeDungeonRoom.RoomCategory.ENTRANCE;
        var bossRoom = ScriptableObject.CreateInstance<PrototypeDungeonRoom>();
        bossRoom.name = name + "_Boss";
        bossRoom.category = PrototypeDungeonRoom.RoomCategory.BOSS;

        DungeonFlowNode prev = null;
        var cats = new[] { PrototypeDungeonRoom.RoomCategory.ENTRANCE, PrototypeDungeonRoom.RoomCategory.NORMAL,
                           PrototypeDungeonRoom.RoomCategory.NORMAL, PrototypeDungeonRoom.RoomCategory.BOSS };
        for (int i = 0; i < cats.Length; i++)
        {
            var n = new DungeonFlowNode(flow);
            n.guidAsString = name + "-" + i;
            n.roomCategory = cats[i];
            n.overrideExactRoom = i == 0 ? entranceRoom : (i == cats.Length - 1 ? bossRoom : null);
            flow.AddNodeToFlow(n, prev);
            prev = n;
        }
        flow.FirstNode = flow.AllNodes[0];

        d.PatternSettings = new SemioticDungeonGenSettings();
        d.PatternSettings.flows.Add(flow);
        m_prefabs[name] = d;
        return d;
    }
}

public class SemioticDungeonGenSettings
{
    public List<DungeonFlow> flows = new List<DungeonFlow>();
}

public class DungeonSharedSettings
{
    public ExplosionData DefaultExplosionData = new ExplosionData { damage = 25f, damageRadius = 3.5f, damageToPlayer = 0.5f };
    public ExplosionData DefaultSmallExplosionData = new ExplosionData { damage = 10f, damageRadius = 2f, damageToPlayer = 0.5f };

    /// <summary>One casing prefab (registered as "Casing" with BraveResources) per unit of money.</summary>
    public List<GameObject> GetCurrencyToDrop(int amountToDrop, bool isMetaCurrency = false, bool randomAmounts = false)
    {
        var list = new List<GameObject>();
        var casing = BraveResources.Load("Casing", ".prefab") as GameObject;
        if (casing == null) return list;
        for (int i = 0; i < amountToDrop; i++) list.Add(casing);
        return list;
    }
}

public class GenericRoomTable : ScriptableObject
{
    public WeightedRoomCollection includedRooms = new WeightedRoomCollection();
}

public class WeightedRoomCollection
{
    public List<WeightedRoom> elements = new List<WeightedRoom>();
}

public class WeightedRoom
{
    public PrototypeDungeonRoom room;
    public float weight;
}

public class PrototypeDungeonRoom : ScriptableObject
{
    public enum RoomCategory { CONNECTOR, HUB, NORMAL, BOSS, REWARD, SPECIAL, SECRET, ENTRANCE, EXIT }

    public RoomCategory category = RoomCategory.NORMAL;
    public List<DungeonPrerequisite> prerequisites = new List<DungeonPrerequisite>();
}

public class PrototypeRoomPitEntry
{
    public enum PitBorderType { FLAT, RAISED, NONE }
}

public class DungeonPrerequisite
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckConditionsFulfilled()
    {
        // This is always true here, so every prerequisite passes; the game's own check evaluates
        // the prerequisite's conditions.
        return true;
    }
}

/// <summary>Puts tile indices into the tile map; the stand-in draws no tiles.</summary>
public class TK2DDungeonAssembler
{
    /// <summary>
    /// Clearing does nothing here and leaves hasBeenGenerated as it was, while the game's assembler
    /// clears the cell's tile indices in the map.
    /// </summary>
    public void ClearTileIndicesForCell(Dungeon d, tk2dTileMap map, int ix, int iy)
    {
    }

    public void BuildTileIndicesForCell(Dungeon d, tk2dTileMap map, int ix, int iy)
    {
        var c = d.data[ix, iy];
        if (c != null) c.hasBeenGenerated = true;
    }
}
