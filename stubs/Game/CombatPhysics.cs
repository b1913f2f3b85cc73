// Stand-in for the host game's physics: SpeculativeRigidbody, PixelCollider, PhysicsEngine, collision layers, ray results, maths helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Bodies join a static list while enabled, and the first one enabled creates a PhysicsEngine
/// object that survives scene loads. Each LateUpdate moves every body by Velocity times DeltaTime.
/// A projectile whose destination cell is a wall or off the grid gets HitWall instead of moving,
/// while other bodies try x and then y separately, so they slide along walls. Only after all moves
/// does a second pass let each projectile check hits. With no GameManager or dungeon nothing counts
/// as a wall, and rays step a quarter unit at a time and hit walls only.
/// </summary>
public enum CollisionLayer
{
    LowObstacle, HighObstacle, EnemyBlocker, PlayerBlocker, EnemyCollider, PlayerCollider, EnemyHitBox, PlayerHitBox,
    Projectile, BulletBlocker, BeamBlocker, BulletBreakable, Trap, Pickup, TileBlocker, MovingPlatform
}

public static class CollisionMask
{
    public static int LayerToMask(CollisionLayer layer) { return 1 << (int)layer; }
    public static int LayerToMask(CollisionLayer layer1, CollisionLayer layer2) { return LayerToMask(layer1) | LayerToMask(layer2); }
}

/// <summary>A position in whole pixels plus a remainder.</summary>
public struct Position
{
    public IntVector2 m_position;
    public Vector2 m_remainder;

    public Vector2 UnitPosition { get { return m_position.ToVector2() / 16f + m_remainder; } }
}

/// <summary>What a ray hit.</summary>
public class RaycastResult
{
    public Vector2 Contact;
    public Vector2 Normal;
    public float Distance;
}

/// <summary>A box of a body, in pixels.</summary>
[Serializable]
public class PixelCollider
{
    public bool Enabled = true;
    public CollisionLayer CollisionLayer = CollisionLayer.PlayerHitBox;
    public bool IsTrigger;
    public int ManualOffsetX;
    public int ManualOffsetY;
    public int ManualWidth = 12;
    public int ManualHeight = 12;

    internal SpeculativeRigidbody m_body;

    public Vector2 UnitDimensions { get { return new Vector2(ManualWidth / 16f, ManualHeight / 16f); } }
    public Vector2 UnitBottomLeft { get { return m_body ? m_body.UnitBottomLeft : Vector2.zero; } }
    public Vector2 UnitTopRight { get { return UnitBottomLeft + UnitDimensions; } }
}

/// <summary>A body the physics moves by its Velocity; walls stop walkers, projectiles die on them.</summary>
public class SpeculativeRigidbody : BraveBehaviour
{
    internal static readonly List<SpeculativeRigidbody> All = new List<SpeculativeRigidbody>();

    public bool CollideWithTileMap = true;
    public bool CollideWithOthers = true;
    public Vector2 Velocity;
    public List<PixelCollider> PixelColliders = new List<PixelCollider>();

    private int m_ignoreMask;

    public PixelCollider PrimaryPixelCollider { get { return PixelColliders.Count > 0 ? PixelColliders[0] : null; } }
    public PixelCollider HitboxPixelCollider { get { return PixelColliders.Count > 1 ? PixelColliders[1] : PrimaryPixelCollider; } }

    /// <summary>The body's box is centred on the transform.</summary>
    public Vector2 UnitDimensions { get { var c = PrimaryPixelCollider; return c != null ? c.UnitDimensions : new Vector2(0.75f, 0.75f); } }
    public Vector2 UnitCenter { get { return (Vector2)transform.position; } }
    public Vector2 UnitBottomLeft { get { return UnitCenter - UnitDimensions * 0.5f; } }
    internal float Radius { get { var d = UnitDimensions; return Mathf.Max(d.x, d.y) * 0.5f; } }

    private void Awake()
    {
        var list = new List<PixelCollider>();
        foreach (var c in PixelColliders)
        {
            if (c == null) continue;
            var k = CopyOf(c);
            k.m_body = this;
            list.Add(k);
        }
        PixelColliders = list;
    }

    private static PixelCollider CopyOf(PixelCollider c)
    {
        return new PixelCollider
        {
            Enabled = c.Enabled, CollisionLayer = c.CollisionLayer, IsTrigger = c.IsTrigger,
            ManualOffsetX = c.ManualOffsetX, ManualOffsetY = c.ManualOffsetY, ManualWidth = c.ManualWidth, ManualHeight = c.ManualHeight
        };
    }

    private void OnEnable()
    {
        if (!All.Contains(this)) All.Add(this);
        PhysicsEngine.EnsureInstance();
    }

    private void OnDisable()
    {
        All.Remove(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    public void Reinitialize()
    {
    }

    public void AddCollisionLayerIgnoreOverride(int mask)
    {
        m_ignoreMask |= mask;
    }

}

/// <summary>Moves every body each frame, then lets projectiles hit.</summary>
public class PhysicsEngine : MonoBehaviour
{
    private static PhysicsEngine m_instance;

    internal static void EnsureInstance()
    {
        if (m_instance) return;
        var go = new GameObject("PhysicsEngine");
        DontDestroyOnLoad(go);
        m_instance = go.AddComponent<PhysicsEngine>();
    }

    private void Awake()
    {
        m_instance = this;
    }

    /// <summary>Moves the bodies by their velocities, walls stopping walkers; then projectiles check hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        float dt = BraveTime.DeltaTime;
        if (dt <= 0f) return;
        var bodies = SpeculativeRigidbody.All.ToArray();
        foreach (var rb in bodies)
        {
            if (!rb || !rb.enabled || rb.Velocity == Vector2.zero) continue;
            var p = rb.projectile;
            Vector2 from = rb.transform.position;
            Vector2 step = rb.Velocity * dt;
            if (p != null)
            {
                Vector2 to = from + step;
                if (rb.CollideWithTileMap && IsWall(to)) { p.HitWall(); continue; }
                rb.transform.position = new Vector3(to.x, to.y, rb.transform.position.z);
                p.AddDistance(step.magnitude);
                continue;
            }
            Vector2 pos = from;
            if (!rb.CollideWithTileMap || !IsWall(pos + new Vector2(step.x, 0f))) pos.x += step.x;
            if (!rb.CollideWithTileMap || !IsWall(pos + new Vector2(0f, step.y))) pos.y += step.y;
            rb.transform.position = new Vector3(pos.x, pos.y, rb.transform.position.z);
        }
        foreach (var rb in bodies)
        {
            if (!rb || !rb.enabled) continue;
            var p = rb.projectile;
            if (p != null) p.CheckHits();
        }
    }

    private static bool IsWall(Vector2 at)
    {
        if (!GameManager.HasInstance) return false;
        var d = GameManager.Instance.Dungeon;
        if (d == null || d.data == null) return false;
        var c = d.data[at.ToIntVector2(VectorConversions.Floor)];
        return c == null || c.type == CellType.WALL;
    }

    /// <summary>Casts a ray against the walls; bodies are not hit by the stand-in's rays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RaycastWithIgnores(Position origin, Vector2 direction, float dist, out RaycastResult result, bool collideWithTiles = true, bool collideWithRigidbodies = true, int rayMask = int.MaxValue, CollisionLayer? sourceLayer = null, bool collideWithTriggers = false, Func<SpeculativeRigidbody, bool> rigidbodyExcluder = null, ICollection<SpeculativeRigidbody> ignoreList = null)
    {
        result = null;
        if (!collideWithTiles || direction.sqrMagnitude <= 0f) return false;
        Vector2 start = origin.UnitPosition;
        Vector2 dir = direction.normalized;
        for (float t = 0f; t <= dist; t += 0.25f)
        {
            Vector2 at = start + dir * t;
            if (IsWall(at))
            {
                result = new RaycastResult { Contact = at, Normal = -dir, Distance = t };
                return true;
            }
        }
        return false;
    }

}

/// <summary>The game's maths helpers.</summary>
public static class BraveMathCollege
{
    public static Vector2 DegreesToVector(float angle, float magnitude = 1f)
    {
        float r = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(r) * magnitude, Mathf.Sin(r) * magnitude);
    }

    /// <summary>Distance from a point to a rectangle (0 inside).</summary>
    public static float DistToRectangle(Vector2 point, Vector2 origin, Vector2 dimensions)
    {
        float dx = Mathf.Max(origin.x - point.x, 0f, point.x - (origin.x + dimensions.x));
        float dy = Mathf.Max(origin.y - point.y, 0f, point.y - (origin.y + dimensions.y));
        return Mathf.Sqrt(dx * dx + dy * dy);
    }
}
