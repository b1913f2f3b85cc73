// Stand-in for the host game's managers (game, camera, time, sound, resources, goop, explosions, spawns).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Dungeonator;

/// <summary>The game: title scene, level loading from a flow, the players, pause.</summary>
public class GameManager : MonoBehaviour
{
    public enum GameType { SINGLE_PLAYER, COOP_2_PLAYER }
    public enum GameMode { NORMAL, SHORTCUT, BOSSRUSH, SUPERBOSSRUSH }

    private const string TitleScene = "tt_foyer";

    private static GameManager mr_manager;
    private static GameOptions m_options;

    public static bool PVP_ENABLED;
    public static bool SKIP_FOYER;
    public static bool IsReturningToBreach;
    public static bool IsBossIntro;
    public static GameObject PlayerPrefabForNewGame;

    public static GameManager Instance { get { return mr_manager; } }
    public static bool HasInstance { get { return mr_manager != null; } }

    public static GameOptions Options
    {
        get { if (m_options == null) m_options = new GameOptions(); return m_options; }
    }

    public bool IsFoyer = true;
    public bool IsSelectingCharacter;
    public bool PreventPausing;
    public GameType CurrentGameType;
    public GameMode CurrentGameMode;
    public RewardManager RewardManager;
    public CameraController MainCameraController;
    public DungeonFloorMusicController DungeonMusicController;

    public event Action OnNewLevelFullyLoaded;

    private Dungeon m_dungeon;
    private PlayerController m_player;
    private PlayerController m_secondaryPlayer;
    private PlayerController[] m_players = new PlayerController[0];
    private bool m_paused;
    private bool m_preventUnpausing;
    private bool m_loadingLevel;
    private int m_currentRunSeed;

    public Dungeon Dungeon { get { return m_dungeon; } }
    public PlayerController PrimaryPlayer { get { return m_player; } }
    public PlayerController SecondaryPlayer { get { return m_secondaryPlayer; } }
    public PlayerController[] AllPlayers { get { return m_players; } }
    public bool IsLoadingLevel { get { return m_loadingLevel; } }
    public bool IsPaused { get { return m_paused; } }

    /// <summary>
    /// The host start calls this once: it creates GameManager.Instance and opens the title scene.
    /// </summary>
    public static void BootTitle()
    {
        if (mr_manager != null) return;
        var go = new GameObject("_GameManager");
        DontDestroyOnLoad(go);
        mr_manager = go.AddComponent<GameManager>();
        m_options = GameOptions.Load();
        ActorPrefabs.RegisterAll();
        mr_manager.RewardManager = ActorPrefabs.Rewards;
        var cam = new GameObject("Main Camera");
        cam.transform.parent = go.transform;
        cam.AddComponent<Camera>();
        mr_manager.MainCameraController = cam.AddComponent<CameraController>();
        mr_manager.DungeonMusicController = go.AddComponent<DungeonFloorMusicController>();
        var ui = new GameObject("GameUIRoot");
        ui.transform.parent = go.transform;
        ui.AddComponent<GameUIRoot>();
        go.AddComponent<ExplosionManager>();
        go.AddComponent<StickyFrictionManager>();
        mr_manager.OpenTitle();
    }

    private void OpenTitle()
    {
        EngineLoop.SetScene(TitleScene);
        IsFoyer = true;
        Foyer.DoMainMenu = true;
        new GameObject("MainMenuFoyerController").AddComponent<MainMenuFoyerController>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        InvariantUpdate(Time.unscaledDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InvariantUpdate(float realDeltaTime)
    {
        // The pause input pauses and unpauses.
        if (!PreventPausing && BraveInput.GetInstanceForPlayer(0).ActiveActions.PauseAction.WasPressed)
        { if (m_paused) { if (!m_preventUnpausing) ForceUnpause(); } else Pause(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationFocus(bool focusStatus)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pause()
    {
        if (m_paused) return;
        m_paused = true;
        BraveTime.SetTimeScaleMultiplier(0f, gameObject);
    }

    public void ForceUnpause()
    {
        m_paused = false;
        m_preventUnpausing = false;
        BraveTime.ClearMultiplier(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearPerLevelData()
    {
        IsBossIntro = false;
        StaticReferenceManager.ClearStaticPerLevelData();
    }

    public void ClearPlayers()
    {
        m_player = null;
        m_secondaryPlayer = null;
        m_players = new PlayerController[0];
    }

    /// <summary>Every live PlayerController, the primary one first.</summary>
    public void RefreshAllPlayers()
    {
        var list = new List<PlayerController>();
        if (m_player) list.Add(m_player);
        foreach (var p in FindObjectsOfType<PlayerController>())
            if (p && !list.Contains(p)) list.Add(p);
        m_players = list.ToArray();
        foreach (var p in m_players) DontDestroyOnLoad(p.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PlayerController GetOtherPlayer(PlayerController p)
    {
        if (m_player == null || m_secondaryPlayer == null) return null;
        return p == m_player ? m_secondaryPlayer : m_player;
    }

    /// <summary>Back to the title scene: the floor and the players go.</summary>
    public void LoadMainMenu()
    {
        StopAllCoroutines();
        m_loadingLevel = false;
        if (m_dungeon) Destroy(m_dungeon.gameObject);
        m_dungeon = null;
        foreach (var p in m_players) if (p) Destroy(p.gameObject);
        ClearPlayers();
        PVP_ENABLED = false;
        OpenTitle();
    }

    /// <summary>Builds a floor from the named flow over a few frames, then raises OnNewLevelFullyLoaded.</summary>
    public void LoadCustomFlowForDebug(string flowpath, string dungeonPath = null, string sceneName = null)
    {
        m_loadingLevel = true;
        StartCoroutine(LoadFlow(flowpath, dungeonPath, sceneName));
    }

    private IEnumerator LoadFlow(string flowpath, string dungeonPath, string sceneName)
    {
        yield return null;
        if (m_dungeon) Destroy(m_dungeon.gameObject);
        m_dungeon = null;
        EngineLoop.SetScene(string.IsNullOrEmpty(sceneName) ? "tt_castle" : sceneName);
        IsFoyer = false;
        ClearPerLevelData();

        var flow = FlowDatabase.GetOrLoadByName(flowpath);
        var prefab = dungeonPath != null ? DungeonDatabase.GetOrLoadByName(dungeonPath) : null;
        var go = new GameObject(prefab ? prefab.name + "(Clone)" : "Dungeon");
        var d = go.AddComponent<Dungeon>();
        if (prefab)
        {
            d.PatternSettings = prefab.PatternSettings;
            d.DungeonFloorName = prefab.DungeonFloorName;
        }
        new LoopFlowBuilder(flow).Build();
        yield return null;
        d.BuildFromFlow(flow);
        m_dungeon = d;
        if (Minimap.Instance == null) new GameObject("Minimap").AddComponent<Minimap>();
        yield return null;

        foreach (var room in d.data.rooms)
            if (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
                SpawnBoss(d, room);

        if (m_player == null)
        {
            var playerPrefab = PlayerPrefabForNewGame ? PlayerPrefabForNewGame : (GameObject)BraveResources.Load("PlayerRogue", ".prefab");
            if (playerPrefab)
            {
                var pgo = Instantiate(playerPrefab);
                pgo.SetActive(true);
                m_player = pgo.GetComponent<PlayerController>();
            }
        }
        RefreshAllPlayers();
        var entrance = d.data.rooms.Count > 0 ? d.data.rooms[0] : null;
        foreach (var p in m_players)
            if (p && entrance != null) p.transform.position = entrance.GetCenterCell().ToCenterVector2();
        yield return null;

        m_loadingLevel = false;
        if (OnNewLevelFullyLoaded != null) OnNewLevelFullyLoaded();
    }

    /// <summary>The boss of a BOSS room: the enemy database gives a boss for a guid starting with "boss".</summary>
    private static void SpawnBoss(Dungeon d, RoomHandler room)
    {
        string guid = "boss_" + (d.DungeonFloorName ?? "");
        var prefab = EnemyDatabase.GetOrLoadByGuid(guid);
        if (prefab == null) return;
        AIActor.Spawn(prefab, room.GetCenterCell(), room, true, AIActor.AwakenAnimationType.Default, true);
    }
}

public class GameOptions
{
    public float MusicVolume = 80f;
    public float SoundVolume = 80f;
    public float UIVolume = 80f;
    public bool SuperSmoothCamera;
    public int CurrentCursorIndex;

    /// <summary>Stand-in only: the options file in the game folder (the working directory).</summary>
    private static string FilePath { get { return Path.Combine(Directory.GetCurrentDirectory(), "options.txt"); } }

    /// <summary>Writes the options held, one "Name=value" a line.</summary>
    public static void Save()
    {
        var lines = new List<string>();
        foreach (var f in typeof(GameOptions).GetFields())
            lines.Add(f.Name + "=" + Convert.ToString(f.GetValue(GameManager.Options), System.Globalization.CultureInfo.InvariantCulture));
        File.WriteAllLines(FilePath, lines.ToArray());
    }

    /// <summary>Stand-in only: the options saved in the game folder, or the defaults when there are none.</summary>
    internal static GameOptions Load()
    {
        var o = new GameOptions();
        if (!File.Exists(FilePath)) return o;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            int eq = line.IndexOf('=');
            var f = eq > 0 ? typeof(GameOptions).GetField(line.Substring(0, eq)) : null;
            if (f != null) f.SetValue(o, Convert.ChangeType(line.Substring(eq + 1), f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
        }
        return o;
    }
}

public static class SaveManager
{
    public static string SavePath = Path.Combine(Directory.GetCurrentDirectory(), "saves");
}

public class GameStatsManager
{
    private static GameStatsManager m_instance;

    public static GameStatsManager Instance
    {
        get { if (m_instance == null) m_instance = new GameStatsManager(); return m_instance; }
    }

    public void BeginNewSession(PlayerController player)
    {
    }
}

/// <summary>The camera that follows the players; the stand-in holds the values.</summary>
public class CameraController : MonoBehaviour
{
    public bool ManualControl;
    public Vector3 OverridePosition;
    public float OverrideZoomScale = 1f;
    private bool m_tracking = true;

    public Camera Camera { get { return GetComponent<Camera>(); } }

    public void SetManualControl(bool manualControl, bool shouldLerp = true)
    {
        ManualControl = manualControl;
    }

    public void StartTrackingPlayer() { m_tracking = true; }
    public void StopTrackingPlayer() { m_tracking = false; }

    /// <summary>Sits over the override position under manual control, else over the primary player,
    /// far enough back that every point of the floor is in front of it.</summary>
    private void LateUpdate()
    {
        Vector3 p = transform.position;
        if (ManualControl) p = OverridePosition;
        else if (m_tracking && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer) p = GameManager.Instance.PrimaryPlayer.transform.position;
        transform.position = new Vector3(p.x, p.y, -100f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoScreenShake(ScreenShakeSettings shakesettings, Vector2? shakeOrigin, bool isPlayerGun = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoScreenShake(float magnitude, float speed, float time, float falloffTime, Vector2? shakeOrigin)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoGunScreenShake(ScreenShakeSettings shakesettings, Vector2 dir, Vector2? source, PlayerController playerOwner = null)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoContinuousScreenShake(ScreenShakeSettings shakesettings, Component source, bool isPlayerGun = false)
    {
    }
}

public class ScreenShakeSettings
{
    public enum VibrationType { Auto, None, Simple }

    public float magnitude;
    public float speed;
    public float time;
    public float falloff;
    public Vector2 direction;
    public VibrationType vibrationType;

    public ScreenShakeSettings()
    {
    }

    public ScreenShakeSettings(float magnitude, float speed, float time, float falloff)
    {
        this.magnitude = magnitude;
        this.speed = speed;
        this.time = time;
        this.falloff = falloff;
    }

    public ScreenShakeSettings(float magnitude, float speed, float time, float falloff, Vector2 direction)
        : this(magnitude, speed, time, falloff)
    {
        this.direction = direction;
    }
}

public class DungeonFloorMusicController : MonoBehaviour
{
    public enum DungeonMusicState { FLOOR_INTRO, ACTIVE_SIDE_A, ACTIVE_SIDE_B, ACTIVE_SIDE_C, ACTIVE_SIDE_D, CALM, SHOP }

    private DungeonMusicState m_currentState = DungeonMusicState.FLOOR_INTRO;
    private bool m_overridden;

    public DungeonMusicState CurrentState { get { return m_currentState; } }
    public bool MusicOverridden { get { return m_overridden; } }

    private void SwitchToState(DungeonMusicState targetState)
    {
        m_currentState = targetState;
    }

    public void SwitchToActiveMusic(DungeonMusicState? excludedState)
    {
        var next = DungeonMusicState.ACTIVE_SIDE_A;
        if (excludedState == DungeonMusicState.ACTIVE_SIDE_A) next = DungeonMusicState.ACTIVE_SIDE_B;
        SwitchToState(next);
    }

    public void UpdateCoreMusicEvent() { }

    public void SwitchToBossMusic(string wwiseEvent, GameObject source)
    {
        m_overridden = true;
        AkSoundEngine.PostEvent(wwiseEvent, source);
    }

    public void EndVictoryMusic()
    {
        m_overridden = false;
    }
}

/// <summary>Time scale multipliers, one per source object; their product is Time.timeScale.</summary>
public static class BraveTime
{
    private static List<GameObject> m_sources = new List<GameObject>();
    private static List<float> m_multipliers = new List<float>();

    public static float DeltaTime { get { return Time.deltaTime; } }

    public static void SetTimeScaleMultiplier(float multiplier, GameObject source)
    {
        int i = m_sources.IndexOf(source);
        if (i >= 0) m_multipliers[i] = multiplier;
        else { m_sources.Add(source); m_multipliers.Add(multiplier); }
        UpdateTimeScale();
    }

    public static void ClearMultiplier(GameObject source)
    {
        for (int i = m_sources.Count - 1; i >= 0; i--)
            if (m_sources[i] == source)
            {
                m_sources.RemoveAt(i);
                m_multipliers.RemoveAt(i);
            }
        UpdateTimeScale();
    }

    public static void ClearAllMultipliers()
    {
        m_sources.Clear();
        m_multipliers.Clear();
        UpdateTimeScale();
    }

    private static void UpdateTimeScale()
    {
        float t = 1f;
        foreach (var m in m_multipliers) t *= m;
        Time.timeScale = Mathf.Clamp(t, 0f, 1f);
    }
}

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

/// <summary>The sound engine: posts nothing, but records every event name posted.</summary>
public static class AkSoundEngine
{
    /// <summary>Stand-in only: every event posted, in order, for tests to read.</summary>
    public static readonly List<string> PostedEvents = new List<string>();

    /// <summary>
    /// PostEvent plays nothing, only appends the event name to PostedEvents, and always returns 1;
    /// in Wwise, PostEvent plays the event and returns a playing ID, which is 0 when posting fails.
    /// </summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        PostedEvents.Add(in_pszEventName);
        return 1;
    }

    /// <summary>
    /// No bank is loaded and out_bankID keeps the value it came in with, yet AK_Success is always
    /// returned; Wwise loads the bank and reports a failure result when it cannot.
    /// </summary>
    public static AKRESULT LoadBank(string in_pszString, int in_memPoolId, ref uint out_bankID)
    {
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// The switch is not set anywhere, and AK_Success is returned for any group or state name;
    /// Wwise sets the switch on that game object and returns a failure code for unknown names.
    /// </summary>
    public static AKRESULT SetSwitch(string in_pszSwitchGroup, string in_pszSwitchState, GameObject in_gameObjectID)
    {
        return AKRESULT.AK_Success;
    }

    /// <summary>
    /// The body is empty, so nothing stops; in Wwise, StopAll stops every sound playing on the
    /// given game object.
    /// </summary>
    public static void StopAll(GameObject in_gameObjectID) { }
}

/// <summary>Game assets by path; the actor side registers its prefabs here.</summary>
public static class BraveResources
{
    private static readonly Dictionary<string, UnityEngine.Object> m_assets = new Dictionary<string, UnityEngine.Object>();

    /// <summary>Stand-in only: makes an asset loadable by its path (without extension).</summary>
    public static void Register(string path, UnityEngine.Object asset)
    {
        m_assets[path] = asset;
    }

    public static UnityEngine.Object Load(string path, string extension = ".prefab")
    {
        UnityEngine.Object o;
        if (path != null && m_assets.TryGetValue(path, out o) && o) return o;
        return Resources.Load(path);
    }
}

public static class ResourceManager
{
    private static Dictionary<string, AssetBundle> LoadedBundles;

    public static void Init()
    {
        if (LoadedBundles == null) LoadedBundles = new Dictionary<string, AssetBundle>();
    }
}

/// <summary>A goop puddle's kind.</summary>
public class GoopDefinition : ScriptableObject
{
}

/// <summary>Goop puddles on a grid of GOOP_GRID_SIZE world units.</summary>
public class DeadlyDeadlyGoopManager : MonoBehaviour
{
    public const float GOOP_GRID_SIZE = 0.25f;
    public static Dictionary<IntVector2, DeadlyDeadlyGoopManager> allGoopPositionMap = new Dictionary<IntVector2, DeadlyDeadlyGoopManager>();

    public GoopDefinition goopDefinition;
    private HashSet<IntVector2> m_goopedPositions = new HashSet<IntVector2>();

    private void Awake()
    {
        StaticReferenceManager.AllGoops.Add(this);
    }

    private void OnDestroy()
    {
        StaticReferenceManager.AllGoops.Remove(this);
    }

    private void RemoveGoopedPosition(List<IntVector2> entries)
    {
        foreach (var p in entries)
        {
            m_goopedPositions.Remove(p);
            DeadlyDeadlyGoopManager owner;
            if (allGoopPositionMap.TryGetValue(p, out owner) && owner == this) allGoopPositionMap.Remove(p);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }
}

public class ExplosionData
{
    public bool doDamage = true;
    public float damage;
    public float damageRadius;
    public float damageToPlayer;
    public bool preventPlayerForce;
    public List<SpeculativeRigidbody> ignoreList = new List<SpeculativeRigidbody>();

    public void CopyFrom(ExplosionData source)
    {
        doDamage = source.doDamage;
        damage = source.damage;
        damageRadius = source.damageRadius;
        damageToPlayer = source.damageToPlayer;
        preventPlayerForce = source.preventPlayerForce;
        ignoreList = new List<SpeculativeRigidbody>(source.ignoreList);
    }
}

[Flags]
public enum CoreDamageTypes { None = 0, Fire = 1, Poison = 2, Ice = 4, Electric = 8 }

/// <summary>Queued explosions; the stand-in explodes at once, so the queue stays empty.</summary>
public class ExplosionManager : MonoBehaviour
{
    private static ExplosionManager m_instance;
    private Queue<Exploder> m_queue = new Queue<Exploder>();
    private float m_timer;

    public static ExplosionManager Instance { get { return m_instance; } }

    public int QueueCount { get { return m_queue.Count; } }

    private void Awake()
    {
        m_instance = this;
    }
}

public class Exploder : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Explode(Vector3 position, ExplosionData data, Vector2 sourceNormal, Action onExplosionBegin = null, bool ignoreQueues = false, CoreDamageTypes damageTypes = CoreDamageTypes.None, bool ignoreDamageCaps = false)
    {
        if (onExplosionBegin != null) onExplosionBegin();
    }
}

/// <summary>Spawns pooled objects; the stand-in instantiates.</summary>
public class SpawnManager : MonoBehaviour
{
    public static GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools = true)
    {
        return Instantiate(prefab, position, rotation);
    }

    public static GameObject SpawnDebris(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        return Instantiate(prefab, position, rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class StickyFrictionManager : MonoBehaviour
{
    public static StickyFrictionManager Instance;
    public bool FrictionEnabled = true;

    private void Awake()
    {
        Instance = this;
    }
}

public class BossKillCam : MonoBehaviour
{
    public static bool BossDeathCamRunning;
    private bool m_isRunning;

    private void EndSequence()
    {
        m_isRunning = false;
        BossDeathCamRunning = false;
    }
}

/// <summary>Steam start-up. The host sets Initialized from SteamAPI.Init() and pumps the callbacks.</summary>
public class SteamManager : MonoBehaviour
{
    public static bool Initialized { get; set; }
}
