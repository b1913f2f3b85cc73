// Stand-in for the host game's projectiles: Projectile, its data and modifiers, status effects, modules and volleys.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The numbers of one projectile.</summary>
[Serializable]
public class ProjectileData
{
    public float damage = 5f;
    public float speed = 20f;
    public float range = 30f;
    public float force = 10f;
    public float damping;
    public bool UsesCustomAccelerationCurve;

    public ProjectileData() { }

    public ProjectileData(ProjectileData other)
    {
        SetAll(other);
    }

    public void SetAll(ProjectileData d)
    {
        damage = d.damage;
        speed = d.speed;
        range = d.range;
        force = d.force;
        damping = d.damping;
        UsesCustomAccelerationCurve = d.UsesCustomAccelerationCurve;
    }
}

/// <summary>An effect a projectile lays on an actor.</summary>
[Serializable]
public class GameActorEffect
{
    public string effectIdentifier = "effect";
    public float duration = 3f;
}

[Serializable]
public class GameActorHealthEffect : GameActorEffect
{
    public float DamagePerSecondToEnemies = 10f;
}

[Serializable]
public class GameActorFireEffect : GameActorHealthEffect
{
}

[Serializable]
public class GameActorFreezeEffect : GameActorEffect
{
    public float FreezeAmount = 10f;
}

/// <summary>A projectile's impact effects; the stand-in shows none.</summary>
[Serializable]
public class ProjectileImpactVFXPool
{

    /// <summary>
    /// The empty body plays no impact effects in this stub, while the game's pool spawns its hit
    /// visuals at the given position.
    /// </summary>
    public void HandleEnemyImpact(Vector3 position, float rotation, Transform enemyTransform, Vector2 sourceNormal, Vector2 sourceVelocity, bool playProjectileDeathVfx, bool suppressMidairDeathVfx = false)
    {
    }
}

/// <summary>Moves a projectile in its own way instead of straight ahead.</summary>
public abstract class ProjectileMotionModule
{
}

/// <summary>A bullet: flies along its direction at baseData.speed, dies past its range, hurts the first other body it touches.</summary>
public class Projectile : BraveBehaviour
{
    public ProjectileData baseData = new ProjectileData();
    public SpeculativeRigidbody Shooter;
    public bool collidesWithPlayer = true;
    public bool collidesWithEnemies = true;
    public bool shouldRotate = true;
    public bool pierceMinorBreakables;
    public CoreDamageTypes damageTypes;
    public bool AppliesPoison;
    public GameActorHealthEffect healthEffect;
    public bool AppliesFire;
    public GameActorFireEffect fireEffect;
    public bool AppliesFreeze;
    public GameActorFreezeEffect freezeEffect;
    public bool AppliesCharm;
    public bool AppliesSpeedModifier;
    public bool AppliesStun;
    public bool AppliesBleed;
    public ProjectileImpactVFXPool hitEffects = new ProjectileImpactVFXPool();
    public float AdditionalScaleMultiplier = 1f;
    public bool ManualControl;
    public ProjectileMotionModule OverrideMotionModule;
    public Vector2 Direction = Vector2.right;

    /// <summary>Changes the velocity each frame; the last delegate's answer is used.</summary>
    public Func<Vector2, Vector2> ModifyVelocity;
    /// <summary>Raised on a hit: the projectile, the body hit, and whether it died.</summary>
    public Action<Projectile, SpeculativeRigidbody, bool> OnHitEnemy;
    public event Action<Projectile> OnDestruction;
    public event Action<Projectile> OnReflected;

    private GameActor m_owner;
    private string m_ownerName;
    private float m_currentSpeed;
    private float m_distanceElapsed;
    private bool m_destroyed;
    private bool m_started;
    private int m_tintPriority = -1;
    private HashSet<SpeculativeRigidbody> m_hitAlready = new HashSet<SpeculativeRigidbody>();

    /// <summary>Stand-in only: the projectile's radius for hits.</summary>
    public float HitRadius = 0.25f;

    public GameActor Owner
    {
        get { return m_owner; }
        set { m_owner = value; m_ownerName = value == null ? null : NameOf(value); }
    }

    public string OwnerName { get { return m_ownerName; } }
    public float Speed { get { return m_currentSpeed; } set { m_currentSpeed = value; } }
    public bool IsBulletScript { get { return false; } }
    public float ModifiedDamage { get { return baseData.damage; } }
    public float LocalDeltaTime { get { return BraveTime.DeltaTime; } }

    private static string NameOf(GameActor a)
    {
        var p = a as PlayerController;
        if (p != null) return p.PlayerIDX == 0 ? "primaryplayer" : "secondaryplayer";
        return a.ActorName;
    }

    private void Awake()
    {
        // Copies get data of their own.
        baseData = new ProjectileData(baseData ?? new ProjectileData());
        m_hitAlready = new HashSet<SpeculativeRigidbody>();
        m_currentSpeed = baseData.speed;
        if (Direction == Vector2.zero) Direction = Vector2.right;
        float z = transform.eulerAngles.z;
        if (z != 0f) Direction = BraveMathCollege.DegreesToVector(z, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_started = true;
        StaticReferenceManager.AddProjectile(this);
        if (m_currentSpeed <= 0f) m_currentSpeed = baseData.speed;
    }

    private void OnDestroy()
    {
        StaticReferenceManager.RemoveProjectile(this);
    }

    /// <summary>Gives the projectile an owner after it was made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerSafe(GameActor owner, string ownerName)
    {
        Owner = owner;
        m_ownerName = ownerName;
    }

    /// <summary>One frame: velocity from direction and speed (ModifyVelocity applied), range check.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_destroyed || ManualControl) return;
        Vector2 vel = Direction.normalized * m_currentSpeed;
        if (ModifyVelocity != null)
        {
            vel = ModifyVelocity(vel);
            if (vel.sqrMagnitude > 0.0001f) Direction = vel.normalized;
        }
        var rb = specRigidbody;
        if (rb && rb.enabled) rb.Velocity = vel;
        else transform.position += (Vector3)(vel * BraveTime.DeltaTime);
        if (shouldRotate && vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.Euler(0f, 0f, vel.ToAngle());
        if (baseData.range > 0f && m_distanceElapsed > baseData.range) DieInAir(false, true, true, false);
    }

    /// <summary>Stand-in only: the physics moved this projectile by the given distance.</summary>
    internal void AddDistance(float d)
    {
        m_distanceElapsed += d;
    }

    /// <summary>Stand-in only: hits the first other body within reach, or dies on a wall.</summary>
    internal void CheckHits()
    {
        if (m_destroyed || !m_started || GetComponent<BeamController>() != null) return;
        Vector2 at = BodyCenter;
        var owner = m_owner;
        bool ownerIsPlayer = owner is PlayerController;
        foreach (var rb in SpeculativeRigidbody.All.ToArray())
        {
            if (m_destroyed) return;
            if (!rb || !rb.enabled || !rb.CollideWithOthers || rb == Shooter || m_hitAlready.Contains(rb)) continue;
            var hh = rb.healthHaver;
            if (hh == null || rb.projectile != null) continue;
            var actor = rb.gameActor;
            if (owner != null && actor == owner) continue;
            var player = actor as PlayerController;
            if (player != null)
            {
                if (!collidesWithPlayer || (ownerIsPlayer && !GameManager.PVP_ENABLED)) continue;
                if (player.IsGhost) continue;
            }
            else if (actor is AIActor)
            {
                if (!collidesWithEnemies || (owner is AIActor)) continue;
                if (!hh.IsAlive) continue;
            }
            float reach = HitRadius + rb.Radius;
            if ((rb.UnitCenter - at).sqrMagnitude > reach * reach) continue;
            if (player != null && player.IsDodgeRolling)
            {
                m_hitAlready.Add(rb);
                player.NoteDodged(this);
                continue;
            }
            m_hitAlready.Add(rb);
            bool killed;
            HandleDamage(rb, null, out killed, player);
            if (OnHitEnemy != null) OnHitEnemy(this, rb, killed);
            if (m_destroyed) return;
            var pierce = GetComponent<PierceProjModifier>();
            if (pierce != null && pierce.penetration > 0) { pierce.penetration--; continue; }
            DieInAir(false, true, true, false);
            return;
        }
    }

    /// <summary>Hurts the body hit: its HealthHaver takes the damage, its knockback the push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDamage(SpeculativeRigidbody rigidbody, PixelCollider hitPixelCollider, out bool killedTarget, PlayerController player)
    {
        killedTarget = false;
        var hh = rigidbody.healthHaver;
        if (hh == null) return;
        bool wasAlive = hh.IsAlive;
        Vector2 dir = Direction.normalized;
        hh.ApplyDamage(ModifiedDamage, dir, m_ownerName ?? "projectile", damageTypes, DamageCategory.Normal, false, hitPixelCollider);
        killedTarget = wasAlive && !hh.IsAlive;
        var kb = rigidbody.knockbackDoer;
        if (kb && baseData.force > 0f) kb.ApplyKnockback(dir, baseData.force);
        var target = rigidbody.gameActor;
        if (target != null && !killedTarget && target is AIActor)
        {
            if (AppliesPoison && healthEffect != null) target.ApplyEffect(healthEffect, 1f, this);
            if (AppliesFire && fireEffect != null) target.ApplyEffect(fireEffect, 1f, this);
            if (AppliesFreeze && freezeEffect != null) target.ApplyEffect(freezeEffect, 1f, this);
        }
    }

    /// <summary>Stand-in only: the physics hit a wall.</summary>
    internal void HitWall()
    {
        var bounce = GetComponent<BounceProjModifier>();
        if (bounce != null && bounce.numberOfBounces > 0)
        {
            bounce.numberOfBounces--;
            Direction = -Direction;
            bounce.RaiseBounce();
            return;
        }
        DieInAir(false, true, true, false);
    }

    public void SendInDirection(Vector2 dirVec, bool resetDistance, bool updateRotation = true)
    {
        if (dirVec.sqrMagnitude > 0f) Direction = dirVec.normalized;
        if (resetDistance) m_distanceElapsed = 0f;
        if (updateRotation) transform.rotation = Quaternion.Euler(0f, 0f, Direction.ToAngle());
        var rb = specRigidbody;
        if (rb) rb.Velocity = Direction * m_currentSpeed;
    }

    public void UpdateSpeed()
    {
        m_currentSpeed = baseData.speed;
        var rb = specRigidbody;
        if (rb) rb.Velocity = Direction.normalized * m_currentSpeed;
    }

    public void RuntimeUpdateScale(float multiplier)
    {
        AdditionalScaleMultiplier *= multiplier;
        transform.localScale = transform.localScale * multiplier;
        HitRadius *= multiplier;
    }

    public float GetElapsedDistance() { return m_distanceElapsed; }

    public void ResetDistance() { m_distanceElapsed = 0f; }

    /// <summary>Dies where it is: OnDestruction fires, an explosive projectile explodes, the object goes.</summary>
    public void DieInAir(bool suppressInAirEffects = false, bool allowActorSpawns = true, bool allowProjectileSpawns = true, bool killedEarly = false)
    {
        // None of the four arguments is read in this stub, so no in-air death effects play and
        // nothing is spawned beyond the explosion; the game's projectile uses these flags to
        // decide those.
        if (m_destroyed) return;
        m_destroyed = true;
        var em = GetComponent<ExplosiveModifier>();
        if (em != null && em.doExplosion && em.explosionData != null)
            Exploder.Explode(transform.position, em.explosionData, Vector2.zero, null, false, CoreDamageTypes.None, false);
        if (OnDestruction != null) OnDestruction(this);
        StaticReferenceManager.RemoveProjectile(this);
        Destroy(gameObject);
    }

    public void ForceDestruction()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        if (OnDestruction != null) OnDestruction(this);
        StaticReferenceManager.RemoveProjectile(this);
        Destroy(gameObject);
    }

    public void AdjustPlayerProjectileTint(Color targetTintColor, int priority, float lerpTime = 0f)
    {
        if (priority < m_tintPriority) return;
        m_tintPriority = priority;
        ChangeTintColorShader(lerpTime, targetTintColor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChangeTintColorShader(float time, Color color)
    {
        // The time argument is ignored here: the sprite color is set at once, while the game's
        // projectile fades its shader tint over that time.
        var s = sprite;
        if (s) s.color = color;
    }

    /// <summary>Turns the projectile around for a new owner.</summary>
    public void Reflect(GameActor newOwner)
    {
        Owner = newOwner;
        Shooter = newOwner != null ? newOwner.specRigidbody : null;
        m_hitAlready.Clear();
        if (OnReflected != null) OnReflected(this);
    }
}

public class PierceProjModifier : BraveBehaviour
{
    public int penetration = 1;
    public bool penetratesBreakables;
}

public class BounceProjModifier : BraveBehaviour
{
    public int numberOfBounces = 1;
    public event Action OnBounce;

    internal void RaiseBounce()
    {
        if (OnBounce != null) OnBounce();
    }
}

/// <summary>Turns a projectile toward the nearest enemy in reach.</summary>
public class HomingModifier : BraveBehaviour
{
    public float HomingRadius = 2f;
    public float AngularVelocity = 180f;

    private void Start()
    {
        var p = projectile;
        if (p != null) p.ModifyVelocity = (Func<Vector2, Vector2>)Delegate.Combine(p.ModifyVelocity, new Func<Vector2, Vector2>(Steer));
    }

    private Vector2 Steer(Vector2 v)
    {
        var p = projectile;
        if (p == null || v.sqrMagnitude < 0.0001f) return v;
        Vector2 at = p.BodyCenter;
        AIActor best = null;
        float bd = HomingRadius * HomingRadius;
        foreach (var e in StaticReferenceManager.AllEnemies)
        {
            if (!e || !e.healthHaver || !e.healthHaver.IsAlive) continue;
            float d = (e.CenterPosition - at).sqrMagnitude;
            if (d < bd) { bd = d; best = e; }
        }
        if (best == null) return v;
        float cur = v.ToAngle();
        float want = (best.CenterPosition - at).ToAngle();
        float a = Mathf.MoveTowardsAngle(cur, want, AngularVelocity * BraveTime.DeltaTime);
        return BraveMathCollege.DegreesToVector(a, v.magnitude);
    }
}

public class ExplosiveModifier : BraveBehaviour
{
    public bool doExplosion = true;
    public ExplosionData explosionData = new ExplosionData();
    public bool doDistortionWave;
}

/// <summary>How one barrel of a gun fires: its projectiles, clip, cooldown and style.</summary>
[Serializable]
public class ProjectileModule
{
    public enum ShootStyle { SemiAutomatic, Automatic, Beam, Charged, Burst }

    [Serializable]
    public class ChargeProjectile
    {
        public float ChargeTime;
        public Projectile Projectile;
    }

    public List<Projectile> projectiles = new List<Projectile>();
    public List<ChargeProjectile> chargeProjectiles = new List<ChargeProjectile>();
    public ShootStyle shootStyle = ShootStyle.Automatic;
    public int numberOfShotsInClip = 6;
    public float cooldownTime = 0.2f;
    public int burstShotCount = 3;
    public float burstCooldownTime = 0.1f;
    public float angleVariance = 4f;
    public float angleFromAim;
    public int ammoCost = 1;
    public bool ignoredForReloadPurposes;
    public bool mirror;
    public bool inverted;
    public float maxChargeTime;
    public string runtimeGuid;

    private int m_cloneSourceIndex = -1;

    public int CloneSourceIndex { get { return m_cloneSourceIndex; } set { m_cloneSourceIndex = value; } }

    public static ProjectileModule CreateClone(ProjectileModule source, bool inheritGuid = true, int sourceIndex = -1)
    {
        var m = (ProjectileModule)source.MemberwiseClone();
        m.projectiles = new List<Projectile>(source.projectiles);
        m.chargeProjectiles = new List<ChargeProjectile>(source.chargeProjectiles);
        m.m_cloneSourceIndex = sourceIndex;
        if (!inheritGuid) m.runtimeGuid = Guid.NewGuid().ToString();
        return m;
    }

    public Projectile GetCurrentProjectile()
    {
        return projectiles.Count > 0 ? projectiles[0] : null;
    }

    /// <summary>The charge projectile for a charge held this long.</summary>
    public ChargeProjectile GetChargeProjectile(float chargeTime)
    {
        ChargeProjectile best = null;
        foreach (var c in chargeProjectiles)
            if (c != null && c.ChargeTime <= chargeTime) best = c;
        return best;
    }

}

/// <summary>All the modules a gun fires at once.</summary>
[Serializable]
public class ProjectileVolleyData
{
    public List<ProjectileModule> projectiles = new List<ProjectileModule>();
    public bool UsesBeamRotationLimiter;
    public bool ModulesAreTiers;
    public bool UsesShotgunStyleVelocityRandomizer;

    public void InitializeFrom(ProjectileVolleyData source)
    {
        projectiles = new List<ProjectileModule>();
        foreach (var m in source.projectiles) projectiles.Add(ProjectileModule.CreateClone(m, true, m.CloneSourceIndex));
        UsesBeamRotationLimiter = source.UsesBeamRotationLimiter;
        ModulesAreTiers = source.ModulesAreTiers;
        UsesShotgunStyleVelocityRandomizer = source.UsesShotgunStyleVelocityRandomizer;
    }
}
