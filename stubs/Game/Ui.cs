// Stand-in for the host game's UI types (HUD root, minimap, dfGUI controls, title menu, boss card, cursor, lighting).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Dungeonator;

/// <summary>A dfGUI control: it only holds its visibility and rectangle.</summary>
public class dfControl : MonoBehaviour
{
    /// <summary>
    /// Imitates the host game's HUD, minimap, menu and lighting classes and the dfGUI controls,
    /// using fields and mostly empty methods; the singletons register themselves in Awake. The
    /// minimap marks revealed rooms and sets a rebuild flag that LateUpdate only clears. The title
    /// menu creates its controls as child objects in Awake, so DisableMainMenu needs Awake to have
    /// run first.
    /// </summary>
    public bool IsVisible = true;
    public Rect ScreenRect;

    /// <summary>
    /// Returns the stored ScreenRect as it was last set, unlike dfGUI, whose controls compute this
    /// rectangle from their position and size.
    /// </summary>
    public Rect GetScreenRect() { return ScreenRect; }
}

public class dfPanel : dfControl { }
public class dfButton : dfControl { }
public class dfLabel : dfControl { }
public class dfSprite : dfControl { }
public class dfTextureSprite : dfControl { }

/// <summary>The game's HUD. The stand-in holds empty controller lists and does nothing.</summary>
public class GameUIRoot : MonoBehaviour
{
    private static GameUIRoot m_root;

    public static GameUIRoot Instance { get { return m_root; } }
    public static bool HasInstance { get { return m_root != null; } }

    public List<GameUIAmmoController> ammoControllers = new List<GameUIAmmoController>();
    public List<GameUIItemController> itemControllers = new List<GameUIItemController>();
    public List<GameUIHeartController> heartControllers = new List<GameUIHeartController>();
    public List<GameUIBlankController> blankControllers = new List<GameUIBlankController>();
    public GameUIBossHealthController bossController;
    public GameUIBossHealthController bossController2;
    public GameUIBossHealthController bossControllerSide;

    private void Awake()
    {
        m_root = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleLowerPanels(bool targetVisible, bool permanent = false, string source = "")
    {
    }

    public void ShowCoreUI(string reason = "") { }
    public void ToggleUICamera(bool value) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPlayerReloadBar(PlayerController attachPlayer, Vector3 offset, float duration) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InformNeedsReload(PlayerController attachPlayer, Vector3 offset, float customDuration = -1f, string customKey = "") { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerHealthUI(PlayerController player, HealthHaver hh) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerBlankUI(PlayerController player) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGunData(GunInventory inventory, int inventoryShift, PlayerController currentOwner) { }
}

public class GameUIAmmoController : MonoBehaviour
{
    public bool temporarilyPreventVisible;
    public void ToggleRenderers(bool value) { }
}

public class GameUIItemController : MonoBehaviour
{
    public bool temporarilyPreventVisible;
    public void ToggleRenderers(bool value) { }
}

public class GameUIHeartController : MonoBehaviour { }

public class GameUIBlankController : MonoBehaviour
{
    public List<dfSprite> extantBlanks = new List<dfSprite>();
    public dfPanel Panel;
}

public class GameUIBossHealthController : MonoBehaviour
{
    public void DisableBossHealth() { }
}

/// <summary>The map of the floor. Rebuilds its tile map in LateUpdate when flagged.</summary>
public class Minimap : MonoBehaviour
{
    private static Minimap m_instance;

    public static Minimap Instance { get { return m_instance; } }
    public static bool HasInstance { get { return m_instance != null; } }

    public bool TemporarilyPreventMinimap;
    private bool m_shouldBuildTilemap;
    private readonly HashSet<RoomHandler> m_revealed = new HashSet<RoomHandler>();

    private void Awake()
    {
        m_instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RevealMinimapRoom(RoomHandler revealedRoom, bool force = false, bool doBuild = true, bool isCurrentRoom = true)
    {
        if (revealedRoom == null) return;
        revealedRoom.RevealedOnMap = true;
        m_revealed.Add(revealedRoom);
        if (doBuild) m_shouldBuildTilemap = true;
    }

    public void RevealAllRooms(bool revealSecretRooms)
    {
        if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;
        foreach (var r in GameManager.Instance.Dungeon.data.rooms) RevealMinimapRoom(r, true, false, false);
        m_shouldBuildTilemap = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (m_shouldBuildTilemap) m_shouldBuildTilemap = false;
    }
}

public class AmmonomiconController : MonoBehaviour
{
    public static AmmonomiconController Instance;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenAmmonomicon(bool isDeath, bool isVictory)
    {
    }
}

/// <summary>The full-screen card shown at a boss intro.</summary>
public class BossCardUIController : MonoBehaviour
{
    private bool m_isPlaying;
    private Pixelator_Simple m_pix;

    public void BreakSequence()
    {
        m_isPlaying = false;
    }

    public void ToggleBoxing(bool value) { }

    private void ToggleCoreVisiblity(bool visible) { }
}

public class Pixelator_Simple : MonoBehaviour
{
    public Material RenderMaterial;
}

public class Pixelator : MonoBehaviour
{
    public static Pixelator Instance;
    public float ScaleTileScale = 3f;
    public List<AdditionalBraveLight> AdditionalBraveLights = new List<AdditionalBraveLight>();

    private void Awake()
    {
        Instance = this;
    }
}

public class AdditionalBraveLight : MonoBehaviour
{
    public Color LightColor = Color.white;
    public float LightRadius = 5f;
    public float LightIntensity = 1f;
}

public class ShadowSystem : MonoBehaviour
{
    public static List<ShadowSystem> AllLights = new List<ShadowSystem>();

    public Color uLightColor = Color.white;
    public float uLightRange = 5f;
    public float uLightIntensity = 1f;
}

public static class BraveCameraUtility
{
    /// <summary>The game view inside the screen, in viewport units.</summary>
    public static Rect GetRect()
    {
        return new Rect(0f, 0f, 1f, 1f);
    }
}

public class LevelNameUIManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLevelName(Dungeon d) { }
}

public class GameCursorController : MonoBehaviour
{
    public static OverridableBool CursorOverride = new OverridableBool(false);

    public Texture2D normalCursor;
    public Texture2D[] cursors = new Texture2D[0];
}

public class TimeTubeCreditsController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator HandleTimeTubeCredits(bool skipCredits)
    {
        yield break;
    }
}

/// <summary>The title screen's menu: its buttons and labels, all hidden or shown by the mod.</summary>
public class MainMenuFoyerController : MonoBehaviour
{
    public dfButton NewGameButton;
    public dfButton ControlsButton;
    public dfButton QuitGameButton;
    public dfButton ContinueGameButton;
    public dfLabel VersionLabel;
    public dfTextureSprite TitleCard;

    private void Awake()
    {
        NewGameButton = Control<dfButton>("NewGameButton");
        ControlsButton = Control<dfButton>("ControlsButton");
        QuitGameButton = Control<dfButton>("QuitGameButton");
        ContinueGameButton = Control<dfButton>("ContinueGameButton");
        VersionLabel = Control<dfLabel>("VersionLabel");
        TitleCard = Control<dfTextureSprite>("TitleCard");
        ContinueGameButton.IsVisible = false;
    }

    private T Control<T>(string name) where T : dfControl
    {
        var go = new GameObject(name);
        go.transform.parent = transform;
        return go.AddComponent<T>();
    }

    public void DisableMainMenu()
    {
        NewGameButton.IsVisible = ControlsButton.IsVisible = QuitGameButton.IsVisible = false;
        ContinueGameButton.IsVisible = VersionLabel.IsVisible = TitleCard.IsVisible = false;
        Foyer.DoMainMenu = false;
    }

    public void UpdateMainMenuText() { }
}

public class Foyer : MonoBehaviour
{
    public static bool DoIntroSequence = true;
    public static bool DoMainMenu = true;
}
