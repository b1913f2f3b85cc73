// Stand-in for the host game's items: pickups, casings and keys, debris, chests, the pickup database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GunClass { NONE, PISTOL, SHOTGUN, FULLAUTO, RIFLE, BEAM, POISON, FIRE, ICE, CHARM, EXPLOSIVE, SILLY, SHITTY, CHARGE }

/// <summary>Something a player can pick up; every pickup has an id in the database.</summary>
public class PickupObject : BraveBehaviour
{
    public enum ItemQuality { EXCLUDED = -100, SPECIAL = -50, COMMON = 0, D = 1, C = 2, B = 3, A = 4, S = 5 }

    public int PickupObjectId = -1;
    public ItemQuality quality = ItemQuality.D;
    public string itemName = "";

    public string DisplayName { get { return string.IsNullOrEmpty(itemName) ? name : itemName; } }
    public string EncounterNameOrDisplayName { get { return DisplayName; } }

    public virtual void Pickup(PlayerController player)
    {
    }
}

public class PassiveItem : PickupObject
{
    public StatModifier[] passiveStatModifiers = new StatModifier[0];
}

public class PlayerItem : PickupObject
{
}

/// <summary>An active item that places an object (a decoy, a turret).</summary>
public class SpawnObjectPlayerItem : PlayerItem
{
    public GameObject objectToSpawn;
}

/// <summary>A decoy that enemies shoot at instead of the player.</summary>
public class Decoy : BraveBehaviour
{
}

/// <summary>A passive item that bats bullets back.</summary>
public class PassiveReflectItem : PassiveItem
{
    /// <summary>Turns a projectile around for a new owner, sped up and scaled.</summary>
    public static void ReflectBullet(Projectile p, bool retargetReflectedBullet, GameActor newOwner, float minReflectedBulletSpeed, float scaleModifier = 1f, float damageModifier = 1f, float spread = 0f)
    {
        if (p == null) return;
        p.Reflect(newOwner);
        p.Direction = -p.Direction;
        if (spread != 0f) p.Direction = BraveMathCollege.DegreesToVector(p.Direction.ToAngle() + UnityEngine.Random.Range(-spread, spread), 1f);
        p.baseData.speed = Mathf.Max(p.baseData.speed, minReflectedBulletSpeed);
        p.baseData.damage *= damageModifier;
        p.UpdateSpeed();
        p.ResetDistance();
        if (scaleModifier != 1f) p.RuntimeUpdateScale(scaleModifier);
    }
}

/// <summary>Money on the floor: a player who walks over it takes it.</summary>
public class CurrencyPickup : PickupObject
{
    public int currencyValue = 1;
    public bool PreventPickup;

    private void Update()
    {
        if (PreventPickup || !GameManager.HasInstance) return;
        Vector2 at = transform.position;
        foreach (var p in GameManager.Instance.AllPlayers)
        {
            if (!p || (p.CenterPosition - at).sqrMagnitude > 1f) continue;
            Pickup(p);
            return;
        }
    }

    public override void Pickup(PlayerController player)
    {
        if (player.carriedConsumables != null) player.carriedConsumables.Currency += currencyValue;
        Destroy(gameObject);
    }
}

/// <summary>A key on the floor.</summary>
public class KeyBulletPickup : PickupObject
{

    private void Update()
    {
        if (!GameManager.HasInstance) return;
        Vector2 at = transform.position;
        foreach (var p in GameManager.Instance.AllPlayers)
        {
            if (!p || (p.CenterPosition - at).sqrMagnitude > 1f) continue;
            Pickup(p);
            return;
        }
    }

    public override void Pickup(PlayerController player)
    {
        if (player.carriedConsumables != null) player.carriedConsumables.KeyBullets++;
        Destroy(gameObject);
    }
}

/// <summary>Pulls a pickup toward the nearest player; the stand-in leaves it where it is.</summary>
public class PickupMover : BraveBehaviour
{
}

/// <summary>An object that may be cleaned up when too many are around.</summary>
public class EphemeralObject : BraveBehaviour
{
    public enum EphemeralPriority { Critical, Important, Middling, Minor, Ephemeral }

    public EphemeralPriority Priority = EphemeralPriority.Middling;
}

/// <summary>Loose debris: flies out when triggered and slows to a stop.</summary>
public class DebrisObject : EphemeralObject
{
    public bool shouldUseSRBMotion;
    public float angularVelocity;
    public bool canRotate = true;
    public bool PreventFallingInPits;

    private Vector2 m_velocity;
    private bool m_triggered;

    private void Start()
    {
        StaticReferenceManager.AllDebris.Add(this);
    }

    private void OnDestroy()
    {
        StaticReferenceManager.AllDebris.Remove(this);
    }

    public void Trigger(Vector3 startingForce, float startingHeight, float angularVelocityModifier = 1f)
    {
        m_velocity = startingForce;
        m_triggered = true;
    }

    private void Update()
    {
        if (!m_triggered) return;
        float dt = BraveTime.DeltaTime;
        transform.position += (Vector3)(m_velocity * dt);
        m_velocity = Vector2.MoveTowards(m_velocity, Vector2.zero, 6f * dt);
        if (m_velocity == Vector2.zero) m_triggered = false;
    }
}

/// <summary>Loot effects; the stand-in shows none.</summary>
public static class LootEngine
{
    public static void DoDefaultItemPoof(Vector2 worldPosition, bool isSynergyPoof = false, bool isLargePoof = false)
    {
    }

    public static void DoDefaultPurplePoof(Vector2 worldPosition, bool ignoreTimeScale = false)
    {
    }

}

/// <summary>Something a player can use by walking up to it.</summary>
public interface IPlayerInteractable
{
    void Interact(PlayerController interactor);
}

/// <summary>A chest: spawned in a room, opened with a key.</summary>
public class Chest : BraveBehaviour, IPlayerInteractable
{
    public string openAnimName = "open";
    public bool pickedUp;
    public bool IsLocked = true;
    public bool IsOpen;
    public PickupObject.ItemQuality ChestQuality = PickupObject.ItemQuality.D;

    private Dungeonator.RoomHandler m_room;

    private void Start()
    {
        if (!StaticReferenceManager.AllChests.Contains(this)) StaticReferenceManager.AllChests.Add(this);
    }

    private void OnDestroy()
    {
        StaticReferenceManager.AllChests.Remove(this);
    }

    /// <summary>Places a copy of the chest prefab on the cell and registers it with the room.</summary>
    public static Chest Spawn(Chest chestPrefab, IntVector2 basePosition, Dungeonator.RoomHandler room, bool ignoreWeightChecks = false)
    {
        if (chestPrefab == null) return null;
        var go = UnityEngine.Object.Instantiate(chestPrefab.gameObject, basePosition.ToCenterVector2(), Quaternion.identity);
        go.SetActive(true);
        var c = go.GetComponent<Chest>();
        c.m_room = room;
        if (room != null) room.RegisterInteractable(c);
        if (!StaticReferenceManager.AllChests.Contains(c)) StaticReferenceManager.AllChests.Add(c);
        return c;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, transform.position);
    }

    /// <summary>A player opens the chest: a key is spent unless unlocked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(PlayerController player)
    {
        if (IsOpen || pickedUp) return;
        if (IsLocked)
        {
            if (player == null || player.carriedConsumables == null || player.carriedConsumables.KeyBullets <= 0) return;
            player.carriedConsumables.KeyBullets--;
            IsLocked = false;
        }
        Open(player);
    }

    private void Open(PlayerController player)
    {
        IsOpen = true;
        var anim = spriteAnimator;
        if (anim && !string.IsNullOrEmpty(openAnimName)) anim.Play(openAnimName);
        if (m_room != null) m_room.DeregisterInteractable(this);
        DeregisterChestOnMinimap();
    }

    public void ForceUnlock()
    {
        IsLocked = false;
    }

    public void RegisterChestOnMinimap(Dungeonator.RoomHandler r)
    {
        m_room = r;
    }

    public void DeregisterChestOnMinimap()
    {
    }
}

/// <summary>The chest prefabs by quality.</summary>
public class RewardManager
{
    public Chest D_Chest;
    public Chest C_Chest;
    public Chest B_Chest;
    public Chest A_Chest;
    public Chest S_Chest;
}

/// <summary>
/// Every pickup by id (Objects[id]), the whole catalogue from the start: the guns the mod's data
/// names, a few dozen more, entries the shop's rules leave out, and a few items that are not guns.
/// </summary>
public class PickupObjectDatabase
{
    private static PickupObjectDatabase m_instance;

    /// <summary>The pickup ids the mod's data rows name.</summary>
    private static readonly int[] s_namedIds =
    {
        89, 51, 43, 56, 9, 12, 275, 334, 383, 384, 26, 30, 62, 2, 1, 229, 42, 49, 54, 82, 3, 404, 178, 7, 61, 38, 15, 32,
        59, 19, 39, 14, 126, 157, 184, 405, 377, 394, 22, 153, 35, 149, 13, 96, 146, 93, 130, 180, 37, 362, 84, 98, 16, 338, 345, 504
    };

    /// <summary>
    /// More guns, of qualities D, C, B, A, S in turn. Their bullets follow from the id (ActorPrefabs.MakeGun):
    /// 27 and 63 poison, 4, 28, 40, 52 and 64 burn, 8, 20 and 44 freeze.
    /// </summary>
    private static readonly int[] s_moreIds = { 4, 5, 6, 8, 10, 11, 17, 18, 20, 21, 23, 24, 25, 27, 28, 29, 40, 44, 52, 53, 60, 63, 64, 87 };
    private static readonly string[] s_moreNames =
    {
        "Cinder Pipe", "Tin Whistle", "Pebble Sling", "Frost Bell", "Copper Kettle", "Marsh Lamp", "Thistle Carbine", "Gutter Cannon",
        "Sleet Horn", "Owl Caller", "Lantern Rifle", "Salt Shaker", "Mule Kick", "Bog Sprayer", "Kiln Mouth", "Gravel Hose",
        "Ember Flute", "Hail Lance", "Tallow Torch", "Copperhead", "Rust Popper", "Tar Spitter", "Ash Bellows", "Hornet Nest"
    };

    public List<PickupObject> Objects = new List<PickupObject>();

    public static PickupObjectDatabase Instance
    {
        get { if (m_instance == null) m_instance = new PickupObjectDatabase(); return m_instance; }
    }

    private PickupObjectDatabase()
    {
        foreach (int id in s_namedIds) Put(ActorPrefabs.MakeGun(id));
        for (int i = 0; i < s_moreIds.Length; i++) Put(Named(s_moreIds[i], s_moreNames[i], (PickupObject.ItemQuality)(1 + i % 5)));
        // Left out of the shop's pool: qualities outside D to S, an internal name, a refused name, a repeated name.
        Put(Named(201, "Bench Prototype", PickupObject.ItemQuality.EXCLUDED));
        Put(Named(202, "Keepsake Blaster", PickupObject.ItemQuality.SPECIAL));
        Put(Named(203, "#UNUSED_GUN_B", PickupObject.ItemQuality.C));
        Put(Named(204, "Camera", PickupObject.ItemQuality.B));
        Put(Named(205, "Rust Popper", PickupObject.ItemQuality.D));
        // Not guns.
        Put(Item<PassiveItem>(301, "Lucky Thimble"));
        Put(Item<PlayerItem>(302, "Pocket Flask"));
        var decoy = Item<SpawnObjectPlayerItem>(303, "Cardboard Double");
        decoy.objectToSpawn = new GameObject("CardboardDouble");
        decoy.objectToSpawn.transform.SetParent(decoy.transform, false);
        decoy.objectToSpawn.AddComponent<Decoy>();
        Put(decoy);
    }

    private static Gun Named(int id, string name, PickupObject.ItemQuality quality)
    {
        var g = ActorPrefabs.MakeGun(id);
        g.itemName = name;
        g.quality = quality;
        return g;
    }

    private static T Item<T>(int id, string name) where T : PickupObject
    {
        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        var item = go.AddComponent<T>();
        item.PickupObjectId = id;
        item.itemName = name;
        return item;
    }

    private void Put(PickupObject o)
    {
        while (Objects.Count <= o.PickupObjectId) Objects.Add(null);
        Objects[o.PickupObjectId] = o;
    }

    public static PickupObject GetById(int id)
    {
        var objs = Instance.Objects;
        return id >= 0 && id < objs.Count ? objs[id] : null;
    }

}
