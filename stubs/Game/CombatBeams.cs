// Stand-in for the host game's beams, black holes, blanks and breakables.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A beam: a line from its origin along its direction.</summary>
public abstract class BeamController : BraveBehaviour
{
    public GameActor Owner;
    public Gun Gun;
    public Vector2 Origin;
    public Vector2 Direction = Vector2.right;
    public bool HitsPlayers;
    public bool HitsEnemies = true;
    public float DamageModifier = 1f;

    public abstract float ApproximateDistance { get; }
    public virtual bool IsReflectedBeam { get { return false; } }
    public abstract void CeaseAttack();
    public abstract void DestroyBeam();
}

/// <summary>The usual beam: grows to its range, hurts the first body on its line each frame.</summary>
public class BasicBeamController : BeamController
{
    public enum BeamState { Charging, Telegraphing, Firing, Dissipating, Disconnected }
    public enum BeamBoneType { Straight, Projectile }

    public class BeamBone
    {
        public float PosX;
        public float RotationAngle;
        public Vector2 Position;
        public Vector2 Velocity;
        public int SubtileNum;

        public BeamBone(float posX, float rotationAngle, int subtileNum)
        {
            PosX = posX;
            RotationAngle = rotationAngle;
            SubtileNum = subtileNum;
        }
    }

    public BeamBoneType boneType;
    public bool usesTelegraph;
    public int reflections;
    public float homingRadius;
    public float homingAngularVelocity;
    public float beamGrowSpeed = 40f;
    public float ProjectileScale = 1f;
    public float IgnoreTilesDistance = -1f;
    public bool IsReflected;

    private BeamState m_state = BeamState.Firing;
    private float m_currentBeamDistance;
    private LinkedList<BeamBone> m_bones = new LinkedList<BeamBone>();

    public BeamState State { get { return m_state; } set { m_state = value; } }
    public bool UsesBones { get { return boneType == BeamBoneType.Projectile || homingRadius > 0f; } }
    public override float ApproximateDistance { get { return m_currentBeamDistance; } }
    public override bool IsReflectedBeam { get { return IsReflected; } }

    private void Awake()
    {
        m_bones = new LinkedList<BeamBone>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        FrameUpdate();
    }

    /// <summary>Grows the beam, rebuilds its bones, and hurts the first body on its line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FrameUpdate()
    {
        float dt = BraveTime.DeltaTime;
        if (m_state == BeamState.Dissipating) { DestroyBeam(); return; }
        var p = projectile;
        float range = p != null && p.baseData.range > 0f ? Mathf.Min(p.baseData.range, 60f) : 30f;
        m_currentBeamDistance = Mathf.Min(range, m_currentBeamDistance + beamGrowSpeed * dt);
        Vector2 dir = Direction.sqrMagnitude > 0f ? Direction.normalized : Vector2.right;
        m_bones.Clear();
        for (float x = 0f; x <= m_currentBeamDistance; x += 0.5f)
            m_bones.AddLast(new BeamBone(x, dir.ToAngle(), 0) { Position = Origin + dir * x, Velocity = dir });
        transform.position = Origin;
        int numVertices = m_bones.Count * 4, numIndices = m_bones.Count * 6;
        GetTiledSpriteGeomDesc(ref numVertices, ref numIndices);
        if (m_state != BeamState.Firing || p == null) return;
        float best = m_currentBeamDistance;
        SpeculativeRigidbody hit = null;
        foreach (var rb in SpeculativeRigidbody.All.ToArray())
        {
            if (!rb || !rb.enabled || rb.projectile != null || rb.healthHaver == null) continue;
            var actor = rb.gameActor;
            if (actor == null || actor == Owner) continue;
            if (actor is PlayerController && (!HitsPlayers && !(Owner is PlayerController && GameManager.PVP_ENABLED))) continue;
            if (actor is AIActor && (!HitsEnemies || !rb.healthHaver.IsAlive)) continue;
            Vector2 to = rb.UnitCenter - Origin;
            float along = Vector2.Dot(to, dir);
            if (along < 0f || along > best) continue;
            if ((to - dir * along).sqrMagnitude > rb.Radius * rb.Radius) continue;
            best = along;
            hit = rb;
        }
        if (hit != null)
        {
            m_currentBeamDistance = best;
            hit.healthHaver.ApplyDamage(p.baseData.damage * DamageModifier * dt, dir, p.OwnerName ?? "beam", p.damageTypes, DamageCategory.DamageOverTime);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetTiledSpriteGeomDesc(ref int numVertices, ref int numIndices)
    {
        numVertices = Mathf.Max(0, m_bones.Count - 1) * 4;
        numIndices = Mathf.Max(0, m_bones.Count - 1) * 6;
    }

    public override void CeaseAttack()
    {
        m_state = BeamState.Dissipating;
    }

    public override void DestroyBeam()
    {
        if (this) Destroy(gameObject);
    }
}

/// <summary>A black hole: pulls and hurts what is near.</summary>
public class BlackHoleDoer : BraveBehaviour
{
    public float damageRadius = 0.5f;
    public float damageToEnemiesPerSecond = 30f;
    public float coreDuration = 5f;
    public PlayerController SpawningPlayer;

    private int m_currentPhase;
    private float m_elapsed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_currentPhase = 1;
    }

    private void Update()
    {
        m_elapsed += BraveTime.DeltaTime;
        if (m_currentPhase == 1 && m_elapsed >= coreDuration) m_currentPhase = 2;
        else if (m_currentPhase == 2 && m_elapsed >= coreDuration + 1f) { m_currentPhase = 3; Destroy(gameObject); }
        // Nothing is pulled in this stub; enemies inside damageRadius only take damage, while the
        // game's black hole also draws nearby enemies and bullets toward its center.
        if (damageToEnemiesPerSecond <= 0f) return;
        Vector2 c = transform.position;
        foreach (var e in StaticReferenceManager.AllEnemies.ToArray())
            if (e && e.healthHaver && (e.CenterPosition - c).sqrMagnitude < damageRadius * damageRadius)
                e.healthHaver.ApplyDamage(damageToEnemiesPerSecond * BraveTime.DeltaTime, Vector2.zero, "Black Hole");
    }
}

/// <summary>A blank's bullet wipe.</summary>
public class SilencerInstance : MonoBehaviour
{
    /// <summary>Erases the enemy (and, if asked, player) bullets within the radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DestroyBulletsInRange(Vector2 centerPoint, float radius, bool destroysEnemyBullets, bool destroysPlayerBullets, PlayerController user = null, bool reflectsBullets = false, float? previousRadius = null, bool useCallback = false, Action<Projectile, float> callback = null)
    {
        // reflectsBullets and previousRadius are ignored and the callback always gets 0, so each
        // chosen bullet in range is destroyed; the game's blank can reflect bullets instead.
        foreach (var p in new List<Projectile>(StaticReferenceManager.AllProjectiles))
        {
            if (!p) continue;
            bool playerShot = p.Owner is PlayerController;
            if (playerShot ? !destroysPlayerBullets : !destroysEnemyBullets) continue;
            if (((Vector2)p.transform.position - centerPoint).sqrMagnitude > radius * radius) continue;
            if (useCallback && callback != null) callback(p, 0f);
            p.DieInAir(false, true, true, false);
        }
    }
}

/// <summary>A big breakable object (crates, chests); breaks when its health runs out.</summary>
public class MajorBreakable : BraveBehaviour
{
    public float HitPoints = 50f;
    public bool IsDestroyed;
    public event Action OnBreak;

    private void Start()
    {
        StaticReferenceManager.AllMajorBreakables.Add(this);
    }

    private void OnDestroy()
    {
        StaticReferenceManager.AllMajorBreakables.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(float damage, Vector2 sourceDirection, bool isSourceEnemy, bool isExplosion = false, bool ForceDamageOverride = false)
    {
        if (IsDestroyed) return;
        HitPoints -= damage;
        if (HitPoints > 0f) return;
        IsDestroyed = true;
        if (OnBreak != null) OnBreak();
    }
}
