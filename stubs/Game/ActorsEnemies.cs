// Stand-in for the host game's enemies: AIActor, its brain and gun, boss intros and deaths, the enemy database, the live-object lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>An enemy: walks toward the nearest player and fires a bullet every two seconds.</summary>
public class AIActor : GameActor
{
    public enum ActorState { Inactive, Awakening, Normal }
    public enum AwakenAnimationType { Default, Awaken, Spawn }

    public string EnemyGuid;
    public bool IsHarmlessEnemy;
    public bool IgnoreForRoomClear;
    public bool CanDropCurrency = true;
    public bool CanDropItems = true;
    public bool CanTargetPlayers = true;
    public bool CanTargetEnemies;
    public bool HasBeenEngaged;
    public bool invisibleUntilAwaken;
    public bool StealthDeath;
    public float MovementSpeed = 2.5f;
    public float LocalTimeScale = 1f;
    public bool BehaviorOverridesVelocity;
    public Vector2 BehaviorVelocity;
    public SpeculativeRigidbody OverrideTarget;
    public PlayerController CompanionOwner;
    public CellTypes PathableTiles = CellTypes.FLOOR;
    public ActorState State = ActorState.Normal;
    public bool IsGone { get; set; }

    /// <summary>Stand-in only: seconds between two shots.</summary>
    public float ShotInterval = 2f;
    private float m_shotTimer = 2f;
    private float m_contactTimer;
    private RoomHandler m_parentRoom;
    private bool m_dead;

    public RoomHandler ParentRoom { get { return m_parentRoom; } set { m_parentRoom = value; } }
    public float LocalDeltaTime { get { return BraveTime.DeltaTime * LocalTimeScale; } }
    public SpeculativeRigidbody TargetRigidbody
    {
        get
        {
            if (OverrideTarget) return OverrideTarget;
            var bs = behaviorSpeculator;
            var t = bs ? bs.PlayerTarget : null;
            return t ? t.specRigidbody : null;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        if (string.IsNullOrEmpty(ActorName)) ActorName = name;
    }

    private void Start()
    {
        StaticReferenceManager.AllEnemies.Add(this);
    }

    private void OnDestroy()
    {
        StaticReferenceManager.AllEnemies.Remove(this);
        if (m_parentRoom != null) m_parentRoom.DeregisterEnemy(this);
    }

    public string GetActorName() { return string.IsNullOrEmpty(ActorName) ? name : ActorName; }

    /// <summary>Places a copy of the prefab at a cell of the room.</summary>
    public static AIActor Spawn(AIActor prefabActor, IntVector2 position, RoomHandler source, bool correctForWalls = false, AwakenAnimationType awakenAnimType = AwakenAnimationType.Default, bool autoEngage = true)
    {
        // correctForWalls and awakenAnimType are ignored here, and the enemy is set to Normal at
        // once, so it moves and shoots from its first frame; in the game a spawned enemy can first
        // play an awaken or spawn animation.
        if (prefabActor == null) return null;
        var go = UnityEngine.Object.Instantiate(prefabActor.gameObject, position.ToCenterVector2(), Quaternion.identity);
        go.SetActive(true);
        var a = go.GetComponent<AIActor>();
        a.m_parentRoom = source;
        if (source != null) source.RegisterEnemy(a);
        if (a.specRigidbody) a.specRigidbody.Reinitialize();
        a.State = ActorState.Normal;
        a.HasBeenEngaged = autoEngage;
        return a;
    }

    /// <summary>One frame: effects, then walk toward the target and fire every two seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (m_dead || State != ActorState.Normal) return;
        float dt = LocalDeltaTime;
        var bs = behaviorSpeculator;
        bool brain = bs && bs.enabled && !bs.IsStunned;
        Vector2 vel = Vector2.zero;
        var target = TargetRigidbody;
        if (BehaviorOverridesVelocity) vel = BehaviorVelocity;
        else if (brain && target && CanTargetPlayers)
        {
            Vector2 d = target.UnitCenter - CenterPosition;
            if (d.sqrMagnitude > 4f) vel = d.normalized * MovementSpeed;
            var hh = target.healthHaver;
            if (d.sqrMagnitude < 0.8f && hh && (m_contactTimer -= dt) <= 0f)
            {
                m_contactTimer = 0.6f;
                hh.ApplyDamage(0.5f, d.normalized, GetActorName(), CoreDamageTypes.None, DamageCategory.Collision);
            }
            m_shotTimer -= dt;
            var shooter = aiShooter;
            if (m_shotTimer <= 0f && (!shooter || shooter.enabled))
            {
                m_shotTimer = ShotInterval;
                FireAt(target.UnitCenter);
            }
        }
        var kb = knockbackDoer;
        if (kb) vel += kb.TickVelocity(BraveTime.DeltaTime);
        var rb = specRigidbody;
        if (rb) rb.Velocity = vel * LocalTimeScale;
    }

    private void FireAt(Vector2 point)
    {
        var bank = bulletBank;
        GameObject prefab = bank != null && bank.Bullets.Count > 0 ? bank.Bullets[0].BulletObject : null;
        if (prefab == null) return;
        Vector2 from = CenterPosition;
        Vector2 dir = (point - from).normalized;
        if (dir.sqrMagnitude < 0.5f) return;
        var go = SpawnManager.SpawnProjectile(prefab, from + dir * 0.6f, Quaternion.Euler(0f, 0f, dir.ToAngle()), true);
        var p = go ? go.GetComponent<Projectile>() : null;
        if (p == null) return;
        p.Owner = this;
        p.Shooter = specRigidbody;
        p.SendInDirection(dir, true, true);
    }

    /// <summary>An enemy that walks over a pit falls to its death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Fall()
    {
        m_isFalling = true;
        ForceDeath(Vector2.zero, false);
    }

    /// <summary>Dies: leaves the live lists and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceDeath(Vector2 finalDamageDirection, bool allowCorpse = true)
    {
        if (m_dead) return;
        m_dead = true;
        if (m_parentRoom != null) m_parentRoom.DeregisterEnemy(this);
        var hh = healthHaver;
        // A destroyed enemy leaves AllEnemies in OnDestroy, at the end of the frame, so a loop over
        // the list that kills one can go on.
        if (hh == null || !hh.persistsOnDeath) Destroy(gameObject);
        else StaticReferenceManager.AllEnemies.Remove(this);
    }

    /// <summary>Removed at once, with no death.</summary>
    public void EraseFromExistence(bool suppressDeathSounds = false)
    {
        m_dead = true;
        StaticReferenceManager.AllEnemies.Remove(this);
        if (m_parentRoom != null) m_parentRoom.DeregisterEnemy(this);
        Destroy(gameObject);
    }

    public void ToggleRenderers(bool value)
    {
        var s = sprite;
        if (s) s.renderer.enabled = value;
    }

}

/// <summary>An enemy's brain: its behaviours and the player it targets.</summary>
public class BehaviorSpeculator : BraveBehaviour
{
    public List<BehaviorBase> TargetBehaviors = new List<BehaviorBase>();
    public GameActor PlayerTarget;
    private float m_stunUntil;

    public bool IsStunned { get { return Time.time < m_stunUntil; } }

    private void Awake()
    {
        var list = new List<BehaviorBase>();
        foreach (var b in TargetBehaviors) if (b != null) list.Add(b.Copy());
        if (list.Count == 0) list.Add(new TargetPlayerBehavior());
        TargetBehaviors = list;
        foreach (var b in TargetBehaviors) b.Init(gameObject, aiActor, aiShooter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (var b in TargetBehaviors) b.Upkeep();
        if (IsStunned) return;
        foreach (var b in TargetBehaviors) b.Update();
    }

    public void Stun(float duration, bool createVFX = true)
    {
        // createVFX is ignored, so a stun here only pauses the behaviours and the actor's own
        // walking and firing; the game's speculator also shows a stun effect when createVFX is
        // set.
        m_stunUntil = Mathf.Max(m_stunUntil, Time.time + duration);
    }

}

/// <summary>One behaviour of an enemy's brain.</summary>
public abstract class BehaviorBase
{
    protected GameObject m_gameObject;
    protected AIActor m_aiActor;
    protected AIShooter m_aiShooter;
    protected float m_deltaTime;

    public virtual void Init(GameObject gameObject, AIActor aiActor, AIShooter aiShooter)
    {
        m_gameObject = gameObject;
        m_aiActor = aiActor;
        m_aiShooter = aiShooter;
    }

    public virtual void Upkeep()
    {
        m_deltaTime = m_aiActor ? m_aiActor.LocalDeltaTime : BraveTime.DeltaTime;
    }

    public virtual void Update()
    {
    }

    /// <summary>Stand-in only: a fresh behaviour of the same kind, for a copied brain.</summary>
    internal virtual BehaviorBase Copy() { return (BehaviorBase)MemberwiseClone(); }
}

/// <summary>Targets the nearest living player.</summary>
public class TargetPlayerBehavior : BehaviorBase
{
    public float Radius = 1000f;
    public float SearchInterval = 0.25f;
    private float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (m_aiActor == null) return;
        m_timer -= m_deltaTime;
        if (m_timer > 0f) return;
        m_timer = SearchInterval;
        var bs = m_aiActor.behaviorSpeculator;
        if (bs == null || !GameManager.HasInstance) return;
        PlayerController best = null;
        float bestD = Radius * Radius;
        foreach (var p in GameManager.Instance.AllPlayers)
        {
            if (!p || p.IsGhost || p.IsStealthed || (p.healthHaver && !p.healthHaver.IsAlive)) continue;
            float d = (p.CenterPosition - m_aiActor.CenterPosition).sqrMagnitude;
            if (d < bestD) { bestD = d; best = p; }
        }
        bs.PlayerTarget = best;
    }
}

/// <summary>An enemy's gun and hands.</summary>
public class AIShooter : BraveBehaviour
{
    public Vector2 AimPoint;
    private OverridableBool m_hidden = new OverridableBool(false);

    private void Awake()
    {
        m_hidden = new OverridableBool(false);
    }

    public void AimAtPoint(Vector2 point)
    {
        // Only the point is stored; the gun is not turned toward it, unlike the game's shooter,
        // which aims its gun at that point.
        AimPoint = point;
    }

    public void ToggleGunAndHandRenderers(bool value, string reason)
    {
        // Only the override is recorded; no renderer is shown or hidden, whereas in the game this
        // hides or shows the enemy's gun and hands.
        m_hidden.SetOverride(reason, !value);
    }
}

/// <summary>The bullets an enemy can fire.</summary>
public class AIBulletBank : BraveBehaviour
{
    [Serializable]
    public class Entry
    {
        public string Name;
        public GameObject BulletObject;

        public Entry() { }

        public Entry(string name, GameObject bulletObject)
        {
            Name = name;
            BulletObject = bulletObject;
        }
    }

    public List<Entry> Bullets = new List<Entry>();

    private void Awake()
    {
        Bullets = new List<Entry>(Bullets);
    }
}

/// <summary>An enemy's animations; the stand-in plays nothing.</summary>
public class AIAnimator : BraveBehaviour
{
    private string m_playing;
    private float m_playStart;
    private float m_playLength = 1f;

    public bool IsPlaying(string animName)
    {
        return m_playing == animName && Time.time - m_playStart < m_playLength;
    }

    public float CurrentClipProgress { get { return Mathf.Clamp01((Time.time - m_playStart) / m_playLength); } }

    public void PlayUntilCancelled(string name, bool suppressHitStates = false, string overrideHitState = null, float warpClipDuration = -1f, bool skipChildAnimators = false)
    {
        // Every argument but name is ignored, and each clip counts as one second long, so
        // IsPlaying turns false a second after this call; in the game the animation keeps playing
        // until another play replaces it.
        m_playing = name;
        m_playStart = Time.time;
    }

}

/// <summary>A boss's intro: locks the players for a moment, then hands the fight over.</summary>
public class GenericIntroDoer : BraveBehaviour
{
    public bool InvisibleBeforeIntroAnim;
    public float introLength = 2f;

    private bool m_isRunning;
    private bool m_hasTriggered;
    private Tribool m_singleFrameSkipDelay = Tribool.Unready;
    private float m_elapsed;

    /// <summary>Triggers when a player walks into the boss's room.</summary>
    private void Update()
    {
        if (m_isRunning)
        {
            m_elapsed += BraveTime.DeltaTime;
            if (m_singleFrameSkipDelay == Tribool.Ready || m_elapsed >= introLength) EndSequence(false);
            return;
        }
        if (m_hasTriggered || !GameManager.HasInstance) return;
        var ai = aiActor;
        foreach (var p in GameManager.Instance.AllPlayers)
        {
            if (!p || ai == null) continue;
            bool inRoom = ai.ParentRoom != null ? p.CurrentRoom == ai.ParentRoom : (p.CenterPosition - ai.CenterPosition).sqrMagnitude < 144f;
            if (inRoom) { m_hasTriggered = true; TriggerSequence(p); break; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerSequence(PlayerController enterer)
    {
        m_hasTriggered = true;
        m_isRunning = true;
        m_elapsed = 0f;
        m_singleFrameSkipDelay = Tribool.Unready;
        GameManager.IsBossIntro = true;
        foreach (var p in GameManager.Instance.AllPlayers) if (p) p.SetInputOverride("BossIntro");
        var ai = aiActor;
        if (ai)
        {
            ai.State = AIActor.ActorState.Awakening;
            if (InvisibleBeforeIntroAnim) ai.ToggleRenderers(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EndSequence(bool isChildSequence)
    {
        m_isRunning = false;
        m_singleFrameSkipDelay = Tribool.Complete;
        GameManager.IsBossIntro = false;
        if (GameManager.HasInstance)
            foreach (var p in GameManager.Instance.AllPlayers) if (p) p.ClearInputOverride("BossIntro");
        var ai = aiActor;
        if (ai)
        {
            ai.State = AIActor.ActorState.Normal;
            ai.HasBeenEngaged = true;
            if (ai.healthHaver) ai.healthHaver.IsVulnerable = true;
        }
        var s = GetComponent<SpecificIntroDoer>();
        if (s) s.EndIntro();
    }
}

/// <summary>A boss's own part of its intro.</summary>
public class SpecificIntroDoer : BraveBehaviour
{
    public virtual void EndIntro()
    {
    }
}

public class BossDoorMimicIntroDoer : SpecificIntroDoer
{
}

/// <summary>The boss-death handlers of the last floor's bosses; the stand-in only removes the body.</summary>
public class LichDeathController : BraveBehaviour
{
    private void Start()
    {
        var hh = healthHaver;
        if (hh) hh.OnPreDeath += OnBossDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBossDeath(Vector2 dir)
    {
    }
}

public class MegalichDeathController : BraveBehaviour
{
    private void Start()
    {
        var hh = healthHaver;
        if (hh) hh.OnPreDeath += OnBossDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBossDeath(Vector2 dir)
    {
    }
}

public class InfinilichDeathController : BraveBehaviour
{
    private void Start()
    {
        var hh = healthHaver;
        if (hh) hh.OnPreDeath += OnBossDeath;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBossDeath(Vector2 dir)
    {
    }
}

/// <summary>Spawns enemies when its enemy dies; the stand-in spawns none.</summary>
public class SpawnEnemyOnDeath : BraveBehaviour
{
    public float chanceToSpawn = 1f;
    public float guaranteedSpawnGenerations;
}

public class SuperReaperController : BraveBehaviour
{
    public static bool PreventShooting;
}

/// <summary>Enemy prefabs by guid; the stand-in makes one for any guid.</summary>
public class EnemyDatabase
{
    private static readonly Dictionary<string, AIActor> s_prefabs = new Dictionary<string, AIActor>();

    public static AIActor GetOrLoadByGuid(string guid)
    {
        if (string.IsNullOrEmpty(guid)) return null;
        AIActor a;
        if (s_prefabs.TryGetValue(guid, out a) && a) return a;
        a = ActorPrefabs.MakeEnemy(guid);
        s_prefabs[guid] = a;
        return a;
    }
}

/// <summary>The lists of live objects the game keeps.</summary>
public static class StaticReferenceManager
{
    public static List<AIActor> AllEnemies = new List<AIActor>();
    private static readonly List<Projectile> s_projectiles = new List<Projectile>();
    public static readonly System.Collections.ObjectModel.ReadOnlyCollection<Projectile> AllProjectiles = s_projectiles.AsReadOnly();
    public static List<Chest> AllChests = new List<Chest>();
    public static List<DeadlyDeadlyGoopManager> AllGoops = new List<DeadlyDeadlyGoopManager>();
    public static List<DebrisObject> AllDebris = new List<DebrisObject>();
    public static List<MajorBreakable> AllMajorBreakables = new List<MajorBreakable>();

    internal static void AddProjectile(Projectile p) { if (!s_projectiles.Contains(p)) s_projectiles.Add(p); }
    internal static void RemoveProjectile(Projectile p) { s_projectiles.Remove(p); }

    public static void ClearStaticPerLevelData()
    {
        AllEnemies.Clear();
        s_projectiles.Clear();
        AllChests.Clear();
        AllGoops.Clear();
        AllDebris.Clear();
        AllMajorBreakables.Clear();
    }
}
