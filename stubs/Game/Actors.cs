// Stand-in for the host game's actors: BraveBehaviour, GameActor, PlayerController and its input, knockback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>The base of the game's behaviours: shortcuts to the sibling components.</summary>
public class BraveBehaviour : MonoBehaviour
{
    public SpeculativeRigidbody specRigidbody { get { return GetComponent<SpeculativeRigidbody>(); } }
    public HealthHaver healthHaver { get { return GetComponent<HealthHaver>(); } }
    public AIActor aiActor { get { return GetComponent<AIActor>(); } }
    public GameActor gameActor { get { return GetComponent<GameActor>(); } }
    public tk2dBaseSprite sprite { get { return GetComponent<tk2dBaseSprite>(); } }
    public tk2dSpriteAnimator spriteAnimator { get { return GetComponent<tk2dSpriteAnimator>(); } }
    public KnockbackDoer knockbackDoer { get { return GetComponent<KnockbackDoer>(); } }
    public AIAnimator aiAnimator { get { return GetComponent<AIAnimator>(); } }
    public AIShooter aiShooter { get { return GetComponent<AIShooter>(); } }
    public BehaviorSpeculator behaviorSpeculator { get { return GetComponent<BehaviorSpeculator>(); } }
    public AIBulletBank bulletBank { get { return GetComponent<AIBulletBank>(); } }
    public Projectile projectile { get { return GetComponent<Projectile>(); } }
    public DebrisObject debris { get { return GetComponent<DebrisObject>(); } }
    public Renderer renderer { get { return GetComponent<Renderer>(); } }

    /// <summary>Stand-in only: a body's world centre, from its rigidbody or its transform.</summary>
    internal Vector2 BodyCenter
    {
        get
        {
            var rb = specRigidbody;
            return rb ? rb.UnitCenter : (Vector2)transform.position;
        }
    }
}

/// <summary>A true/false whose value is true while any keyed override says so.</summary>
public class OverridableBool
{
    private class Override
    {
        public string key;
        public bool value;
        public float until;
    }

    private readonly bool m_baseValue;
    private IList m_overrides = new List<Override>();

    public OverridableBool(bool defaultValue)
    {
        m_baseValue = defaultValue;
    }

    private List<Override> Overrides { get { return (List<Override>)m_overrides; } }

    public bool Value
    {
        get
        {
            Overrides.RemoveAll(o => o.until > 0f && Time.time >= o.until);
            foreach (var o in Overrides) if (o.value != m_baseValue) return o.value;
            return m_baseValue;
        }
    }

    public bool HasOverride(string key)
    {
        foreach (var o in Overrides) if (o.key == key) return true;
        return false;
    }

    public void SetOverride(string key, bool value, float? duration = null)
    {
        Overrides.RemoveAll(o => o.key == key);
        Overrides.Add(new Override { key = key, value = value, until = duration.HasValue ? Time.time + duration.Value : 0f });
    }

    public void RemoveOverride(string key)
    {
        Overrides.RemoveAll(o => o.key == key);
    }

    public void ClearOverrides()
    {
        Overrides.Clear();
    }
}

public enum Tribool { Unready, Ready, Complete }

public enum PlayerInputState { AllInput, NoMovement, NoInput, OnlyMovement, OnlyDodgeRoll }

/// <summary>A game actor: a body that walks, flies, falls, burns and freezes.</summary>
public class GameActor : BraveBehaviour
{
    public string ActorName;
    public GameObject ShadowObject;
    public bool ImmuneToAllEffects;
    public Vector2 ImpartedVelocity;

    protected bool m_isFalling;
    private OverridableBool m_isFlying = new OverridableBool(false);
    private OverridableBool m_isStealthed = new OverridableBool(false);
    protected List<GameActorEffect> m_activeEffects = new List<GameActorEffect>();
    protected List<float> m_activeEffectTimes = new List<float>();
    private Dictionary<string, Color> m_overrideColors = new Dictionary<string, Color>();

    public virtual Vector2 CenterPosition { get { return BodyCenter; } }
    public bool IsFlying { get { return m_isFlying.Value; } }
    public bool IsStealthed { get { return m_isStealthed.Value; } }
    public bool IsFalling { get { return m_isFalling; } }
    public float FreezeAmount;
    public bool IsFrozen { get { return FreezeAmount >= 100f; } }
    public virtual Gun CurrentGun { get { return null; } }

    /// <summary>Copies of a prefab get states of their own.</summary>
    protected virtual void Awake()
    {
        m_isFlying = new OverridableBool(false);
        m_isStealthed = new OverridableBool(false);
        m_activeEffects = new List<GameActorEffect>();
        m_activeEffectTimes = new List<float>();
        m_overrideColors = new Dictionary<string, Color>();
    }

    /// <summary>
    /// adjustShadow and modifyPathing are ignored here, so only the flying override changes; the
    /// game's own SetIsFlying also shows or hides ShadowObject when adjustShadow is set, and
    /// changes pathing when modifyPathing is set.
    /// </summary>
    public void SetIsFlying(bool value, string reason, bool adjustShadow = true, bool modifyPathing = false)
    {
        m_isFlying.SetOverride(reason, value);
    }

    public void SetIsStealthed(bool value, string reason)
    {
        m_isStealthed.SetOverride(reason, value);
    }

    public void RegisterOverrideColor(Color overrideColor, string source)
    {
        m_overrideColors[source] = overrideColor;
    }

    public void DeregisterOverrideColor(string source)
    {
        m_overrideColors.Remove(source);
    }

    public void ApplyEffect(GameActorEffect effect, float sourcePartialAmount = 1f, Projectile sourceProjectile = null)
    {
        if (effect == null || ImmuneToAllEffects) return;
        int i = m_activeEffects.IndexOf(effect);
        if (i < 0) { m_activeEffects.Add(effect); m_activeEffectTimes.Add(effect.duration); }
        else m_activeEffectTimes[i] = effect.duration;
        var freeze = effect as GameActorFreezeEffect;
        if (freeze != null) FreezeAmount = Mathf.Min(100f, FreezeAmount + freeze.FreezeAmount * sourcePartialAmount);
    }

    /// <summary>Effects tick down and fire effects burn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        float dt = BraveTime.DeltaTime;
        for (int i = m_activeEffects.Count - 1; i >= 0; i--)
        {
            var e = m_activeEffects[i];
            var hh = healthHaver;
            var burn = e as GameActorHealthEffect;
            if (burn != null && hh && burn.DamagePerSecondToEnemies > 0f && !(this is PlayerController))
                hh.ApplyDamage(burn.DamagePerSecondToEnemies * dt, Vector2.zero, e.effectIdentifier, CoreDamageTypes.None, DamageCategory.DamageOverTime);
            m_activeEffectTimes[i] -= dt;
            if (i < m_activeEffectTimes.Count && m_activeEffectTimes[i] <= 0f) { m_activeEffects.RemoveAt(i); m_activeEffectTimes.RemoveAt(i); }
        }
        if (FreezeAmount > 0f) FreezeAmount = Mathf.Max(0f, FreezeAmount - 10f * dt);
        HandlePitChecks();
    }

    /// <summary>A walking body over a pit cell falls.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void HandlePitChecks()
    {
        if (m_isFalling || IsFlying || !GameManager.HasInstance) return;
        var d = GameManager.Instance.Dungeon;
        if (d == null || d.data == null) return;
        var cell = d.data[CenterPosition.ToIntVector2(VectorConversions.Floor)];
        if (cell != null && cell.type == CellType.PIT && !cell.fallingPrevented) Fall();
    }

    /// <summary>Falls into a pit; the stand-in's fall ends at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Fall()
    {
        m_isFalling = true;
    }
}

/// <summary>Pushes a body around: impulses decaying over time.</summary>
public class KnockbackDoer : BraveBehaviour
{
    public float weight = 10f;

    private List<ActiveKnockbackData> m_activeKnockbacks = new List<ActiveKnockbackData>();
    private OverridableBool m_isImmobile = new OverridableBool(false);

    private void Awake()
    {
        m_activeKnockbacks = new List<ActiveKnockbackData>();
        m_isImmobile = new OverridableBool(false);
    }

    public bool IsImmobile { get { return m_isImmobile.Value; } }

    public void SetImmobile(bool value, string reason)
    {
        m_isImmobile.SetOverride(reason, value);
    }

    public ActiveKnockbackData ApplyKnockback(Vector2 direction, float force, bool immutable = false)
    {
        return ApplyKnockback(direction, force, 0.35f, immutable);
    }

    public ActiveKnockbackData ApplyKnockback(Vector2 direction, float force, float time, bool immutable = false)
    {
        if (IsImmobile || force <= 0f) return null;
        var k = new ActiveKnockbackData(direction.normalized * (force / Mathf.Max(1f, weight)) * 10f, time, immutable);
        m_activeKnockbacks.Add(k);
        return k;
    }

    /// <summary>Stand-in only: the velocity all running knockbacks add this frame.</summary>
    internal Vector2 TickVelocity(float dt)
    {
        Vector2 v = Vector2.zero;
        for (int i = m_activeKnockbacks.Count - 1; i >= 0; i--)
        {
            var k = m_activeKnockbacks[i];
            if (k == null) { m_activeKnockbacks.RemoveAt(i); continue; }
            float f = k.knockbackTime > 0f ? Mathf.Clamp01(1f - k.elapsedTime / k.knockbackTime) : 0f;
            v += k.knockback * f;
            k.elapsedTime += dt;
            if (k.elapsedTime >= k.knockbackTime) m_activeKnockbacks.RemoveAt(i);
        }
        return v;
    }
}

public class ActiveKnockbackData
{
    public Vector2 knockback;
    public Vector2 initialKnockback;
    public bool immutable;
    public float elapsedTime;
    public float knockbackTime;

    public ActiveKnockbackData(Vector2 knockback, float knockbackTime, bool immutable)
    {
        this.knockback = knockback;
        this.initialKnockback = knockback;
        this.knockbackTime = knockbackTime;
        this.immutable = immutable;
    }
}

/// <summary>Consumables a player carries: money, keys.</summary>
public class PlayerConsumables
{
    public int Currency;
    public int KeyBullets;
}

/// <summary>The player's body: walks by its input, aims, fires its gun, dodge-rolls, falls into pits.</summary>
public class PlayerController : GameActor
{
    public int PlayerIDX;
    public List<int> startingGunIds = new List<int>();
    public List<int> startingAlternateGunIds = new List<int>();
    public List<int> startingActiveItemIds = new List<int>();
    public List<int> startingPassiveItemIds = new List<int>();
    public List<StatModifier> ownerlessStatModifiers = new List<StatModifier>();
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public PlayerStats stats;
    public GunInventory inventory;
    public PlayerConsumables carriedConsumables;
    public Vector2? forceAimPoint;
    public Vector2 unadjustedAimPoint;
    public bool IsPrimaryPlayer { get { return GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == this; } }
    public int Blanks = 2;
    public float rollTime = 0.6f;
    public float rollDistance = 6f;
    /// <summary>Stand-in only: the part of the roll's time, from its start, on invulnerable frames.</summary>
    public float rollInvulnerablePart = 0.5f;

    public event Action<Projectile, float> PostProcessProjectile;
    public event Action<BeamController> PostProcessBeam;
    public event Action<Projectile> OnDodgedProjectile;
    public event Action<PlayerController> OnRollStarted;
    public event Action<PlayerController> OnUsedBlank;
    public event Action<PlayerController> OnRealPlayerDeath;

    private OverridableBool m_disableInput = new OverridableBool(false);
    private OverridableBool m_handRenderers = new OverridableBool(true);
    private OverridableBool m_gunRenderers = new OverridableBool(true);
    private float m_currentGunAngle;
    private Vector2 m_lastNonzeroCommandedDirection = Vector2.down;
    private Vector2 m_rollDirection;
    private float m_rollElapsed = -1f;
    private bool m_isFiring;
    private bool m_ignoredByCamera;
    private RoomHandler m_currentRoom;
    private bool m_renderersVisible = true;

    public bool IgnoredByCamera
    {
        get { return m_ignoredByCamera; }
        private set { m_ignoredByCamera = value; }
    }

    public PlayerInputState CurrentInputState
    {
        get { return m_disableInput.Value ? PlayerInputState.NoInput : m_inputState; }
        set { m_inputState = value; }
    }
    private PlayerInputState m_inputState = PlayerInputState.AllInput;

    public override Gun CurrentGun { get { return inventory != null ? inventory.CurrentGun : null; } }
    public Vector2 knockbackComponent;
    public Vector2 immutableKnockbackComponent;
    public bool SuppressEffectUpdates;
    public bool IsInputOverridden { get { return m_disableInput.Value; } }
    public bool AcceptingAnyInput { get { return CurrentInputState != PlayerInputState.NoInput; } }
    public bool IsDodgeRolling { get { return m_rollElapsed >= 0f; } }
    /// <summary>Stand-in only: the roll is in its invulnerable first part.</summary>
    internal bool OnInvulnerableRollFrame
    {
        get { return IsDodgeRolling && m_rollElapsed < rollInvulnerablePart * rollTime / Mathf.Max(0.1f, stats.GetStatValue(PlayerStats.StatType.DodgeRollSpeedMultiplier)); }
    }
    public bool IsFiring { get { return m_isFiring; } }
    public bool IsGhost;
    public bool IsInCombat { [MethodImpl(MethodImplOptions.NoInlining)] get { return m_currentRoom != null && m_currentRoom.GetActiveEnemies(RoomHandler.ActiveEnemyType.All).Count > 0; } }
    public RoomHandler CurrentRoom { get { return m_currentRoom; } }
    public Vector2 NonZeroLastCommandedDirection { get { return m_lastNonzeroCommandedDirection; } }
    public Vector2 LastCommandedDirection;
    public override Vector2 CenterPosition { get { return BodyCenter; } }

    protected override void Awake()
    {
        base.Awake();
        // Copies of the prefab get lists and locks of their own.
        startingGunIds = new List<int>(startingGunIds ?? new List<int>());
        startingAlternateGunIds = new List<int>(startingAlternateGunIds ?? new List<int>());
        startingActiveItemIds = new List<int>(startingActiveItemIds ?? new List<int>());
        startingPassiveItemIds = new List<int>(startingPassiveItemIds ?? new List<int>());
        ownerlessStatModifiers = new List<StatModifier>();
        passiveItems = new List<PassiveItem>();
        activeItems = new List<PlayerItem>();
        m_disableInput = new OverridableBool(false);
        m_handRenderers = new OverridableBool(true);
        m_gunRenderers = new OverridableBool(true);
        carriedConsumables = new PlayerConsumables();
        stats = new PlayerStats();
        inventory = new GunInventory(this);
        if (string.IsNullOrEmpty(ActorName)) ActorName = "Player";
    }

    private void Start()
    {
        // Only the starting guns are handed out here; startingActiveItemIds and
        // startingPassiveItemIds are never read, while the game's player is also given those items
        // when it starts.
        foreach (int id in startingGunIds)
        {
            var g = PickupObjectDatabase.GetById(id) as Gun;
            if (g != null) inventory.AddGunToInventory(g, true);
        }
        stats.RecalculateStats(this, false, false);
    }

    /// <summary>One frame: effects and pits, the roll, the input, then the move.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (m_isFalling) return;
        float dt = BraveTime.DeltaTime;
        Vector2 move = HandlePlayerInput();
        if (move.sqrMagnitude > 0.0001f) m_lastNonzeroCommandedDirection = move.normalized;
        LastCommandedDirection = move;
        Vector2 vel;
        if (IsDodgeRolling)
        {
            HandleContinueDodgeRoll();
            vel = m_rollDirection * GetDodgeRollSpeed();
        }
        else
        {
            float speed = stats.MovementSpeed;
            vel = (CurrentInputState == PlayerInputState.NoMovement || CurrentInputState == PlayerInputState.NoInput) ? Vector2.zero : move * speed;
        }
        var kb = knockbackDoer;
        knockbackComponent = kb ? kb.TickVelocity(dt) : Vector2.zero;
        vel += knockbackComponent + immutableKnockbackComponent;
        vel += ImpartedVelocity;
        ImpartedVelocity = Vector2.zero;
        var rb = specRigidbody;
        if (rb) rb.Velocity = vel;
        else transform.position += (Vector3)(vel * dt);
        if (inventory != null) inventory.FrameUpdate();
        HandleRoomProcessing();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        var g = CurrentGun;
        if (g) g.transform.position = (Vector3)(CenterPosition + BraveMathCollege.DegreesToVector(m_currentGunAngle, 0.5f));
    }

    /// <summary>Reads this player's BraveInput: aim, fire, reload, roll and blank; returns the walk vector.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual Vector2 HandlePlayerInput()
    {
        var input = BraveInput.GetInstanceForPlayer(PlayerIDX);
        PlayerInputState state = CurrentInputState;
        if (input == null || state == PlayerInputState.NoInput) { StopFiring(); return Vector2.zero; }
        Vector2 move = input.MoveVector;
        if (move.sqrMagnitude > 1f) move.Normalize();
        if (state == PlayerInputState.OnlyDodgeRoll || state == PlayerInputState.NoMovement) move = Vector2.zero;
        var actions = input.ActiveActions;
        if (state == PlayerInputState.AllInput || state == PlayerInputState.NoMovement)
        {
            Vector2 aim = forceAimPoint ?? input.AimPoint;
            unadjustedAimPoint = aim;
            Gun gun = CurrentGun;
            if (gun != null)
            {
                m_currentGunAngle = gun.HandleAimRotation(aim, false, 1f);
                if (actions.ShootAction.IsPressed)
                {
                    if (!m_isFiring) gun.Attack(null, null);
                    else gun.ContinueAttack(true, null);
                    m_isFiring = true;
                }
                else StopFiring();
                if (actions.ReloadAction.WasPressed) gun.Reload();
            }
            if (actions.BlankAction.WasPressed && Blanks > 0) DoConsumableBlank();
            if (actions.InteractAction.WasPressed) InteractWithNearest();
        }
        if (state != PlayerInputState.OnlyMovement && actions.DodgeRollAction.WasPressed && !IsDodgeRolling)
            ForceStartDodgeRoll(move.sqrMagnitude > 0.01f ? move : m_lastNonzeroCommandedDirection);
        return move;
    }

    /// <summary>Uses the nearest chest within reach that is still to be opened.</summary>
    private void InteractWithNearest()
    {
        IPlayerInteractable best = null;
        float bd = 2f;
        foreach (var c in StaticReferenceManager.AllChests)
        {
            if (!c || c.IsOpen || c.pickedUp) continue;
            float d = c.GetDistanceToPoint(CenterPosition);
            if (d < bd) { bd = d; best = c; }
        }
        if (best != null) best.Interact(this);
    }

    private void StopFiring()
    {
        if (m_isFiring && CurrentGun != null) CurrentGun.CeaseAttack(true, null);
        m_isFiring = false;
    }

    public bool ForceStartDodgeRoll(Vector2 vec)
    {
        if (IsDodgeRolling || m_isFalling) return false;
        m_rollDirection = vec.sqrMagnitude > 0f ? vec.normalized : m_lastNonzeroCommandedDirection;
        m_rollElapsed = 0f;
        if (OnRollStarted != null) OnRollStarted(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void HandleContinueDodgeRoll()
    {
        m_rollElapsed += BraveTime.DeltaTime;
        if (m_rollElapsed >= rollTime * (1f / Mathf.Max(0.1f, stats.GetStatValue(PlayerStats.StatType.DodgeRollSpeedMultiplier))))
            ClearDodgeRollState();
    }

    private void ClearDodgeRollState()
    {
        m_rollElapsed = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetDodgeRollSpeed()
    {
        return rollDistance * stats.GetStatValue(PlayerStats.StatType.DodgeRollDistanceMultiplier) / rollTime
            * stats.GetStatValue(PlayerStats.StatType.DodgeRollSpeedMultiplier);
    }

    /// <summary>Stand-in only: a projectile passed through this player mid-roll.</summary>
    internal void NoteDodged(Projectile p)
    {
        if (OnDodgedProjectile != null) OnDodgedProjectile(p);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void HandleRoomProcessing()
    {
        if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;
        var room = CenterPosition.GetAbsoluteRoom();
        if (room != null && room != m_currentRoom)
        {
            m_currentRoom = room;
            room.PlayerEnter(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPostProcessProjectile(Projectile p)
    {
        if (PostProcessProjectile != null) PostProcessProjectile(p, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoPostProcessBeam(BeamController beam)
    {
        if (PostProcessBeam != null) PostProcessBeam(beam);
    }

    /// <summary>A blank: one charge spent, enemy bullets nearby erased.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoConsumableBlank()
    {
        if (Blanks <= 0) return;
        Blanks--;
        SilencerInstance.DestroyBulletsInRange(CenterPosition, 10f, true, false, this);
        if (OnUsedBlank != null) OnUsedBlank(this);
    }

    /// <summary>Falls into a pit: the stand-in puts the player back on the last room's centre.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Fall()
    {
        m_isFalling = true;
        ClearDodgeRollState();
        StartCoroutine(FallAndReturn());
    }

    private IEnumerator FallAndReturn()
    {
        yield return new WaitForSeconds(0.5f);
        m_isFalling = false;
        if (m_currentRoom != null) WarpToPoint(m_currentRoom.GetCenterCell().ToCenterVector2(), false, false);
        var hh = healthHaver;
        if (hh) hh.ApplyDamage(0.5f, Vector2.zero, "pit", CoreDamageTypes.None, DamageCategory.Environment, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Vector2 finalDamageDirection)
    {
        StopFiring();
        if (OnRealPlayerDeath != null) OnRealPlayerDeath(this);
        CurrentInputState = PlayerInputState.NoInput;
    }

    /// <summary>
    /// doFollowers is ignored in this stub; in the game it also warps the player's companions to
    /// the new point.
    /// </summary>
    public void WarpToPoint(Vector2 targetPoint, bool useDefaultOffset = false, bool doFollowers = false)
    {
        var rb = specRigidbody;
        Vector2 off = rb ? (Vector2)transform.position - rb.UnitCenter : Vector2.zero;
        transform.position = (Vector3)(targetPoint + (useDefaultOffset ? off : Vector2.zero));
        if (rb) rb.Reinitialize();
    }

    public void SetInputOverride(string reason)
    {
        m_disableInput.SetOverride(reason, true);
    }

    public void ClearInputOverride(string reason)
    {
        m_disableInput.RemoveOverride(reason);
    }

    public void ToggleGunRenderers(bool value, string reason = "")
    {
        m_gunRenderers.SetOverride(reason, !value);
        var g = CurrentGun;
        if (g && g.sprite) g.sprite.renderer.enabled = !m_gunRenderers.Value;
    }

    /// <summary>
    /// Only records the override here, and no hand sprite is shown or hidden; in the game this
    /// toggles the renderers of the player's hands.
    /// </summary>
    public void ToggleHandRenderers(bool value, string reason = "")
    {
        m_handRenderers.SetOverride(reason, !value);
    }

    public void ToggleRenderer(bool value, string reason = "")
    {
        m_renderersVisible = value;
        var s = sprite;
        if (s) s.renderer.enabled = value;
    }

    public void RemoveAllActiveItems() { activeItems.Clear(); }
    public void RemoveAllPassiveItems() { passiveItems.Clear(); }

    public void RemoveBrokenInteractable(IPlayerInteractable ixable)
    {
    }

}

/// <summary>
/// One button of a player's controls. The host presses it between frames with SetPressed(true/false)
/// (held) or Tap() (one frame); it counts as pressed from the next frame.
/// </summary>
public class PlayerAction
{
    public readonly string Name;
    private bool m_down;
    private bool m_tap;
    private int m_downFrame = -100;

    public PlayerAction(string name)
    {
        Name = name;
    }

    public bool IsPressed { get { return m_down && Time.frameCount >= m_downFrame && (!m_tap || m_downFrame == Time.frameCount); } }
    public bool WasPressed { get { return m_down && m_downFrame == Time.frameCount; } }

    /// <summary>Stand-in only: holds the button down (true) or lets it go (false).</summary>
    public void SetPressed(bool down)
    {
        if (down && !m_down) m_downFrame = Time.frameCount + 1;
        m_down = down;
        m_tap = false;
    }

    /// <summary>Stand-in only: presses the button for the next frame alone.</summary>
    public void Tap()
    {
        m_down = true;
        m_tap = true;
        m_downFrame = Time.frameCount + 1;
    }
}

/// <summary>The named actions of one player's controls.</summary>
public class GungeonActions
{
    public PlayerAction ShootAction = new PlayerAction("Shoot");
    public PlayerAction DodgeRollAction = new PlayerAction("Dodge Roll");
    public PlayerAction ReloadAction = new PlayerAction("Reload");
    public PlayerAction BlankAction = new PlayerAction("Blank");
    public PlayerAction InteractAction = new PlayerAction("Interact");
    public PlayerAction DropItemAction = new PlayerAction("Drop Item");
    public PlayerAction MapAction = new PlayerAction("Map");
    public PlayerAction PauseAction = new PlayerAction("Pause");
}

/// <summary>
/// A player's input. The host sets it between frames: MoveVector (each axis -1..1), AimPoint (a world
/// point), and the ActiveActions buttons (ShootAction held for fire, DodgeRollAction, ReloadAction,
/// BlankAction, InteractAction, DropItemAction for the taunt, MapAction, PauseAction tapped).
/// PlayerController.HandlePlayerInput reads it each frame.
/// </summary>
public class BraveInput
{
    private static readonly Dictionary<int, BraveInput> s_instances = new Dictionary<int, BraveInput>();

    public readonly int PlayerIndex;
    public GungeonActions ActiveActions = new GungeonActions();

    /// <summary>Stand-in only: the walk direction, each axis -1..1.</summary>
    public Vector2 MoveVector;
    /// <summary>Stand-in only: the world point the player aims at.</summary>
    public Vector2 AimPoint;

    private BraveInput(int index)
    {
        PlayerIndex = index;
    }

    public static BraveInput GetInstanceForPlayer(int id)
    {
        BraveInput b;
        if (!s_instances.TryGetValue(id, out b)) s_instances[id] = b = new BraveInput(id);
        return b;
    }

    public static BraveInput PrimaryPlayerInstance { get { return GetInstanceForPlayer(0); } }

}
