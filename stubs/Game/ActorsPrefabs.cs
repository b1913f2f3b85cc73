// Stand-in only: builds the prefabs the host game would load from its assets (player, enemies, guns, bullets, chests, casings).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The stand-in's asset factory. Prefabs are active objects under one inactive holder, so they
/// never run, and Instantiate gives active copies.
/// </summary>
public static class ActorPrefabs
{
    private static GameObject s_holder;
    private static bool s_registered;
    private static RewardManager s_rewards;
    private static Projectile s_enemyBullet;

    /// <summary>The chest prefabs, for GameManager.RewardManager.</summary>
    public static RewardManager Rewards
    {
        get
        {
            if (s_rewards != null) return s_rewards;
            s_rewards = new RewardManager
            {
                D_Chest = MakeChest("Chest_D", PickupObject.ItemQuality.D),
                C_Chest = MakeChest("Chest_C", PickupObject.ItemQuality.C),
                B_Chest = MakeChest("Chest_B", PickupObject.ItemQuality.B),
                A_Chest = MakeChest("Chest_A", PickupObject.ItemQuality.A),
                S_Chest = MakeChest("Chest_S", PickupObject.ItemQuality.S),
            };
            return s_rewards;
        }
    }

    /// <summary>Registers the player ("PlayerRogue") and the casing ("Casing") with BraveResources. Safe to call again.</summary>
    public static void RegisterAll()
    {
        if (s_registered && s_holder) return;
        s_registered = true;
        BraveResources.Register("PlayerRogue", MakePlayer());
        BraveResources.Register("Casing", MakeCasing());
        BraveResources.Register("Key", MakeKey());
    }

    private static GameObject Holder
    {
        get
        {
            if (s_holder) return s_holder;
            s_holder = new GameObject("[prefabs]");
            s_holder.SetActive(false);
            Object.DontDestroyOnLoad(s_holder);
            return s_holder;
        }
    }

    private static GameObject New(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Holder.transform, false);
        return go;
    }

    private static tk2dSprite AddSprite(GameObject go, Color color)
    {
        var s = tk2dBaseSprite.AddComponent<tk2dSprite>(go, tk2dSpriteCollectionData.Blank, 0);
        s.color = color;
        return s;
    }

    private static tk2dSpriteCollectionData s_bullets;

    /// <summary>A round bullet picture (a disc with a dark rim), from the stand-in's own bullet collection.</summary>
    private static tk2dSprite AddBulletSprite(GameObject go, bool enemy)
    {
        if (!s_bullets)
        {
            var cgo = new GameObject("BulletSpriteCollection");
            cgo.transform.SetParent(Holder.transform, false);
            s_bullets = cgo.AddComponent<tk2dSpriteCollectionData>();
            s_bullets.spriteDefinitions = new[]
            {
                Disc("bullet", new Color32(255, 220, 90, 255)),
                Disc("enemy_bullet", new Color32(240, 90, 70, 255)),
            };
        }
        return tk2dBaseSprite.AddComponent<tk2dSprite>(go, s_bullets, enemy ? 1 : 0);
    }

    private static tk2dSpriteDefinition Disc(string name, Color32 fill)
    {
        const int n = 8;
        var tex = new Texture2D(n, n);
        tex.name = name;
        tex.filterMode = FilterMode.Point;
        var px = new Color32[n * n];
        var rim = new Color32(40, 30, 20, 255);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x + 0.5f - n / 2f, dy = y + 0.5f - n / 2f, d = Mathf.Sqrt(dx * dx + dy * dy);
                px[y * n + x] = d > n / 2f ? new Color32(0, 0, 0, 0) : d > n / 2f - 1.2f ? rim : fill;
            }
        tex.SetPixels32(px);
        tex.Apply();
        var def = tk2dSpriteDefinition.Blank(name);
        def.material = new Material(def.material);
        def.material.mainTexture = tex;
        float h = n / 32f;
        def.position0 = new Vector3(-h, -h, 0f);
        def.position1 = new Vector3(h, -h, 0f);
        def.position2 = new Vector3(-h, h, 0f);
        def.position3 = new Vector3(h, h, 0f);
        return def;
    }

    private static SpeculativeRigidbody AddBody(GameObject go, int pixels, CollisionLayer layer)
    {
        var rb = go.AddComponent<SpeculativeRigidbody>();
        rb.PixelColliders.Add(new PixelCollider { ManualWidth = pixels, ManualHeight = pixels, CollisionLayer = layer });
        return rb;
    }

    public static GameObject MakePlayer()
    {
        var go = New("PlayerRogue");
        AddSprite(go, new Color(0.9f, 0.8f, 0.6f));
        go.AddComponent<tk2dSpriteAnimator>();
        AddBody(go, 12, CollisionLayer.PlayerCollider);
        var hh = go.AddComponent<HealthHaver>();
        hh.maximumHealth = 3f;
        hh.invulnerabilityPeriod = 1f;
        go.AddComponent<KnockbackDoer>();
        var pc = go.AddComponent<PlayerController>();
        pc.ActorName = "Rogue";
        pc.startingGunIds.Add(1);
        return go;
    }

    /// <summary>An enemy for any guid; a guid starting with "boss" gives a boss with an intro.</summary>
    public static AIActor MakeEnemy(string guid)
    {
        bool boss = guid.StartsWith("boss");
        int h = Hash(guid);
        var go = New(boss ? "Boss " + guid : "Enemy " + guid.Substring(0, Mathf.Min(8, guid.Length)));
        AddSprite(go, boss ? new Color(0.8f, 0.2f, 0.2f) : new Color(0.6f, 0.5f, 0.4f));
        go.AddComponent<tk2dSpriteAnimator>();
        AddBody(go, boss ? 40 : 14, CollisionLayer.EnemyCollider);
        var hh = go.AddComponent<HealthHaver>();
        hh.maximumHealth = boss ? 1500f : 15f + h % 4 * 5f;
        hh.IsBoss = boss;
        var kb = go.AddComponent<KnockbackDoer>();
        kb.weight = boss ? 200f : 30f;
        var a = go.AddComponent<AIActor>();
        a.EnemyGuid = guid;
        a.ActorName = go.name;
        a.MovementSpeed = boss ? 2f : 2.5f + h % 3 * 0.5f;
        a.ShotInterval = boss ? 0.8f : 2f;
        go.AddComponent<BehaviorSpeculator>();
        go.AddComponent<AIShooter>();
        go.AddComponent<AIAnimator>();
        var bank = go.AddComponent<AIBulletBank>();
        bank.Bullets.Add(new AIBulletBank.Entry("default", EnemyBullet.gameObject));
        if (boss)
        {
            a.State = AIActor.ActorState.Inactive;
            go.AddComponent<GenericIntroDoer>();
        }
        return a;
    }

    private static Projectile EnemyBullet
    {
        get
        {
            if (s_enemyBullet) return s_enemyBullet;
            s_enemyBullet = MakeBullet("EnemyBullet", 0.5f, 9f, 60f, true);
            s_enemyBullet.collidesWithEnemies = false;
            return s_enemyBullet;
        }
    }

    private static Projectile MakeBullet(string name, float damage, float speed, float range, bool enemy)
    {
        var go = New(name);
        AddBulletSprite(go, enemy);
        var rb = AddBody(go, 6, CollisionLayer.Projectile);
        rb.CollideWithOthers = false;
        var p = go.AddComponent<Projectile>();
        p.baseData.damage = damage;
        p.baseData.speed = speed;
        p.baseData.range = range;
        return p;
    }

    /// <summary>A gun for any id: its style, clip, rate and bullet follow from the id.</summary>
    public static Gun MakeGun(int id)
    {
        int h = Hash("gun" + id);
        var style = ProjectileModule.ShootStyle.Automatic;
        int kind = id % 12;
        if (kind == 7 || kind == 8) style = ProjectileModule.ShootStyle.SemiAutomatic;
        else if (kind == 9) style = ProjectileModule.ShootStyle.Burst;
        else if (kind == 10) style = ProjectileModule.ShootStyle.Charged;
        else if (kind == 11) style = ProjectileModule.ShootStyle.Beam;

        var go = New("Gun_" + id);
        AddSprite(go, new Color(0.5f, 0.5f, 0.55f));
        var barrel = new GameObject("BarrelOffset");
        barrel.transform.SetParent(go.transform, false);
        barrel.transform.localPosition = new Vector3(0.6f, 0f, 0f);
        var g = go.AddComponent<Gun>();
        g.PickupObjectId = id;
        g.itemName = "Gun " + id;
        g.gunName = "gun_" + id;
        g.quality = (PickupObject.ItemQuality)(1 + h % 5);
        g.reloadTime = 0.8f + h % 7 * 0.15f;
        g.barrelOffset = barrel.transform;
        g.gunSwitchGroup = "gun_" + id;

        float damage = 3f + h % 6;
        var bullet = MakeBullet("Bullet_" + id, damage, 16f + h % 13, 30f, false);
        if (kind == 3) { bullet.AppliesPoison = true; bullet.healthEffect = new GameActorHealthEffect { effectIdentifier = "poison", DamagePerSecondToEnemies = 3f, duration = 4f }; }
        if (kind == 4) { bullet.AppliesFire = true; bullet.fireEffect = new GameActorFireEffect { effectIdentifier = "fire", DamagePerSecondToEnemies = 5f, duration = 3f }; }
        if (kind == 8) { bullet.AppliesFreeze = true; bullet.freezeEffect = new GameActorFreezeEffect { effectIdentifier = "freeze", FreezeAmount = 10f, duration = 3f }; }
        if (style == ProjectileModule.ShootStyle.Beam)
        {
            bullet.gameObject.AddComponent<BasicBeamController>();
            bullet.baseData.damage = damage * 3f;
            g.gunClass = GunClass.BEAM;
        }
        else if (kind == 5 || kind == 6) g.gunClass = GunClass.SHOTGUN;
        else if (style == ProjectileModule.ShootStyle.Automatic) g.gunClass = GunClass.FULLAUTO;
        else if (style == ProjectileModule.ShootStyle.Charged) g.gunClass = GunClass.CHARGE;
        else g.gunClass = GunClass.PISTOL;

        var volley = new ProjectileVolleyData();
        int modules = kind == 5 || kind == 6 ? 3 : 1;
        for (int i = 0; i < modules; i++)
        {
            var m = new ProjectileModule
            {
                shootStyle = style,
                numberOfShotsInClip = style == ProjectileModule.ShootStyle.Beam ? 100 : 6 + h % 5 * 6,
                cooldownTime = style == ProjectileModule.ShootStyle.Automatic ? 0.12f + h % 4 * 0.06f : 0.25f + h % 3 * 0.1f,
                angleVariance = modules > 1 ? 6f : 3f,
                angleFromAim = modules > 1 ? (i - 1) * 10f : 0f,
                ammoCost = i == 0 ? 1 : 0,
                ignoredForReloadPurposes = i > 0,
            };
            if (style == ProjectileModule.ShootStyle.Charged)
            {
                m.chargeProjectiles.Add(new ProjectileModule.ChargeProjectile { ChargeTime = 0.5f, Projectile = bullet });
                m.maxChargeTime = 1f;
            }
            else m.projectiles.Add(bullet);
            volley.projectiles.Add(m);
        }
        g.rawVolley = volley;
        g.ResetVolley();
        return g;
    }

    private static Chest MakeChest(string name, PickupObject.ItemQuality quality)
    {
        var go = New(name);
        AddSprite(go, new Color(0.7f, 0.5f, 0.2f));
        go.AddComponent<tk2dSpriteAnimator>();
        AddBody(go, 16, CollisionLayer.HighObstacle);
        go.AddComponent<MajorBreakable>();
        var c = go.AddComponent<Chest>();
        c.ChestQuality = quality;
        return c;
    }

    public static GameObject MakeCasing()
    {
        var go = New("Casing");
        AddSprite(go, new Color(0.9f, 0.75f, 0.2f));
        var c = go.AddComponent<CurrencyPickup>();
        c.currencyValue = 1;
        go.AddComponent<PickupMover>();
        go.AddComponent<DebrisObject>();
        return go;
    }

    public static GameObject MakeKey()
    {
        var go = New("Key");
        AddSprite(go, new Color(0.95f, 0.85f, 0.3f));
        go.AddComponent<KeyBulletPickup>();
        go.AddComponent<DebrisObject>();
        return go;
    }

    private static int Hash(string s)
    {
        unchecked
        {
            int h = 17;
            foreach (char ch in s) h = h * 31 + ch;
            return h & 0x7fffffff;
        }
    }
}
