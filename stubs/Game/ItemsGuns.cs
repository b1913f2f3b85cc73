// Stand-in for the host game's guns: Gun, its runtime module data, the gun inventory, player stats and stat modifiers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The runtime state of one module of a held gun.</summary>
public class ModuleShootData
{
    /// <summary>
    /// Gun clones its raw volley, rebuilds its working volley from it on each stat recalculation,
    /// and carries per-module runtime data over by position. Attack refuses while reloading, out of
    /// ammo or on cooldown, reloads on an empty clip, then fires by the default module's style;
    /// ContinueAttack refires automatics and grows charge time, and CeaseAttack fires the charge
    /// and stops beams. Cooldown is the module's cooldown over RateOfFire, so 0.5 s at rate 2 gives
    /// 0.25 s. A stat is (base plus additives) times multipliers: Damage 1, +0.5, ×1.2 gives 1.8.
    /// Gun changes wrap: from gun 0 of 3, −1 selects gun 2.
    /// </summary>
    public bool onCooldown;
    public bool needsReload;
    public int numberShotsFired;
    public float cooldownTime;
    public float chargeTime;
    public bool chargeFired;
    public ProjectileModule.ChargeProjectile lastChargeProjectile;
    public BeamController beam;
}

/// <summary>A gun: fires its volley on Attack/ContinueAttack, with clip, cooldown and reload.</summary>
public class Gun : PickupObject
{
    public enum AttackResult { Success, OnCooldown, Reload, Empty, Fail }

    public string gunName = "";
    public GunClass gunClass = GunClass.PISTOL;
    public string gunSwitchGroup = "";
    public ProjectileVolleyData rawVolley;
    public ProjectileModule singleModule;
    public float reloadTime = 1f;
    public int ammo = 300;
    public int maxAmmo = 300;
    public bool InfiniteAmmo;
    public bool IsHeroSword;
    public bool CanReloadNoMatterAmmo;
    public Transform barrelOffset;

    private ProjectileVolleyData m_volley;
    private Dictionary<ProjectileModule, ModuleShootData> m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();
    private GameActor m_owner;
    private float m_gunAngle;
    private bool m_isReloading;
    private float m_reloadElapsed;
    private bool m_isCurrentlyFiring;
    private int m_burstLeft;
    private float m_burstTimer;

    public GameActor CurrentOwner { get { return m_owner; } }
    public ProjectileVolleyData RawSourceVolley { get { return rawVolley; } }
    public ProjectileVolleyData Volley { get { return m_volley; } set { m_volley = value; } }
    public ProjectileModule DefaultModule
    {
        get { return m_volley != null && m_volley.projectiles.Count > 0 ? m_volley.projectiles[0] : singleModule; }
    }
    public Dictionary<ProjectileModule, ModuleShootData> RuntimeModuleData { get { return m_moduleData; } }
    public float CurrentAngle { get { return m_gunAngle; } }
    public bool IsReloading { get { return m_isReloading; } }
    public bool IsFiring { get { return m_isCurrentlyFiring; } }
    public int AdjustedMaxAmmo { get { return maxAmmo; } }
    public float AdjustedReloadTime
    {
        get
        {
            var p = m_owner as PlayerController;
            return reloadTime * (p != null ? p.stats.GetStatValue(PlayerStats.StatType.ReloadSpeed) : 1f);
        }
    }

    public int ClipCapacity
    {
        get
        {
            var m = DefaultModule;
            if (m == null) return 1;
            var p = m_owner as PlayerController;
            float mult = p != null ? p.stats.GetStatValue(PlayerStats.StatType.AdditionalClipCapacityMultiplier) : 1f;
            return Mathf.Max(1, Mathf.RoundToInt(m.numberOfShotsInClip * mult));
        }
    }

    public int ClipShotsRemaining
    {
        get
        {
            var d = Data(DefaultModule);
            return d == null ? ClipCapacity : Mathf.Max(0, ClipCapacity - d.numberShotsFired);
        }
    }

    private void Awake()
    {
        // Copies get modules and runtime data of their own.
        if (rawVolley != null)
        {
            var v = new ProjectileVolleyData();
            v.InitializeFrom(rawVolley);
            rawVolley = v;
        }
        if (singleModule != null) singleModule = ProjectileModule.CreateClone(singleModule, true, singleModule.CloneSourceIndex);
        m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();
        ResetVolley();
    }

    /// <summary>
    /// Stand-in only: the working volley back to a copy of the raw one, changed by the given
    /// modifiers; each module keeps the runtime data (clip, cooldown, beam) of the module that
    /// had its place.
    /// </summary>
    internal void ResetVolley(Action<ProjectileVolleyData> modify = null)
    {
        var oldModules = new List<ProjectileModule>(Modules);
        var old = m_moduleData;
        if (rawVolley != null)
        {
            m_volley = new ProjectileVolleyData();
            m_volley.InitializeFrom(rawVolley);
            if (modify != null) modify(m_volley);
        }
        else m_volley = null;
        m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();
        var now = new List<ProjectileModule>(Modules);
        for (int i = 0; i < oldModules.Count; i++)
        {
            ModuleShootData d;
            if (!old.TryGetValue(oldModules[i], out d)) continue;
            if (i < now.Count) m_moduleData[now[i]] = d;
            else if (d.beam) d.beam.CeaseAttack();
        }
    }

    /// <summary>Stand-in only: who holds the gun.</summary>
    internal void SetOwner(GameActor owner)
    {
        m_owner = owner;
    }

    private IEnumerable<ProjectileModule> Modules
    {
        get
        {
            if (m_volley != null) return m_volley.projectiles;
            return singleModule != null ? new[] { singleModule } : new ProjectileModule[0];
        }
    }

    private ModuleShootData Data(ProjectileModule m)
    {
        if (m == null) return null;
        ModuleShootData d;
        if (!m_moduleData.TryGetValue(m, out d)) m_moduleData[m] = d = new ModuleShootData();
        return d;
    }

    /// <summary>Points the gun at the aim point; returns the angle.</summary>
    public float HandleAimRotation(Vector2 ownerAimPoint, bool limitAimSpeed = false, float aimTimeScale = 1f)
    {
        Vector2 from = m_owner != null ? m_owner.CenterPosition : (Vector2)transform.position;
        Vector2 d = ownerAimPoint - from;
        if (d.sqrMagnitude > 0.0001f) m_gunAngle = d.ToAngle();
        transform.rotation = Quaternion.Euler(0f, 0f, m_gunAngle);
        return m_gunAngle;
    }

    /// <summary>Pulls the trigger: fires (or starts charging or a beam) when ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AttackResult Attack(ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null)
    {
        if (m_isReloading) return AttackResult.Reload;
        if (!InfiniteAmmo && ammo <= 0) return AttackResult.Empty;
        var dm = DefaultModule;
        if (dm == null) return AttackResult.Fail;
        if (dm.shootStyle != ProjectileModule.ShootStyle.Beam && ClipShotsRemaining <= 0) { Reload(); return AttackResult.Reload; }
        if (Data(dm).onCooldown) return AttackResult.OnCooldown;
        m_isCurrentlyFiring = true;
        switch (dm.shootStyle)
        {
            case ProjectileModule.ShootStyle.Charged:
                foreach (var m in Modules) { var d = Data(m); d.chargeTime = 0.0001f; d.chargeFired = false; }
                return AttackResult.Success;
            case ProjectileModule.ShootStyle.Beam:
                foreach (var m in Modules) BeginBeam(m);
                return AttackResult.Success;
            case ProjectileModule.ShootStyle.Burst:
                m_burstLeft = Mathf.Max(1, dm.burstShotCount);
                FireBurstShot(overrideProjectileData, overrideBulletObject);
                return AttackResult.Success;
            default:
                FireVolley(overrideProjectileData, overrideBulletObject);
                return AttackResult.Success;
        }
    }

    /// <summary>Holds the trigger: automatic guns keep firing, charged guns keep charging.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ContinueAttack(bool canAttack = true, ProjectileData overrideProjectileData = null)
    {
        if (!m_isCurrentlyFiring) return Attack(overrideProjectileData, null) == AttackResult.Success;
        var dm = DefaultModule;
        if (dm == null || !canAttack || m_isReloading) return false;
        switch (dm.shootStyle)
        {
            case ProjectileModule.ShootStyle.Automatic:
                if (Data(dm).onCooldown) return false;
                if (ClipShotsRemaining <= 0) { Reload(); return false; }
                FireVolley(overrideProjectileData, null);
                return true;
            case ProjectileModule.ShootStyle.Charged:
                foreach (var m in Modules) { var d = Data(m); d.chargeTime += BraveTime.DeltaTime; }
                return true;
            case ProjectileModule.ShootStyle.Beam:
                foreach (var m in Modules) BeginBeam(m);
                return true;
            case ProjectileModule.ShootStyle.Burst:
                if (m_burstLeft > 0 || Data(dm).onCooldown) return false;
                if (ClipShotsRemaining <= 0) { Reload(); return false; }
                m_burstLeft = Mathf.Max(1, dm.burstShotCount);
                FireBurstShot(overrideProjectileData, null);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Lets go of the trigger: a charged gun fires what it charged, a beam stops.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CeaseAttack(bool canAttack = true, ProjectileData overrideProjectileData = null)
    {
        bool was = m_isCurrentlyFiring;
        m_isCurrentlyFiring = false;
        foreach (var m in Modules)
        {
            var d = Data(m);
            if (m.shootStyle == ProjectileModule.ShootStyle.Charged && canAttack && d.chargeTime > 0f && !d.chargeFired)
            {
                var cp = m.GetChargeProjectile(d.chargeTime);
                if (cp != null && cp.Projectile != null)
                {
                    d.lastChargeProjectile = cp;
                    ShootSingleProjectile(m, overrideProjectileData, null);
                    d.chargeFired = true;
                }
            }
            d.chargeTime = 0f;
            if (d.beam)
            {
                d.beam.CeaseAttack();
                d.beam = null;
            }
        }
        return was;
    }

    private void FireVolley(ProjectileData overrideProjectileData, GameObject overrideBulletObject)
    {
        foreach (var m in new List<ProjectileModule>(Modules))
        {
            var d = Data(m);
            if (d.onCooldown && m != DefaultModule) continue;
            ShootSingleProjectile(m, overrideProjectileData, overrideBulletObject);
        }
        StartCooldown();
    }

    private void FireBurstShot(ProjectileData overrideProjectileData, GameObject overrideBulletObject)
    {
        foreach (var m in new List<ProjectileModule>(Modules)) ShootSingleProjectile(m, overrideProjectileData, overrideBulletObject);
        m_burstLeft--;
        m_burstTimer = DefaultModule.burstCooldownTime;
        if (m_burstLeft <= 0) StartCooldown();
        else Data(DefaultModule).onCooldown = true;
    }

    private void StartCooldown()
    {
        var dm = DefaultModule;
        var d = Data(dm);
        var p = m_owner as PlayerController;
        float rate = p != null ? Mathf.Max(0.05f, p.stats.GetStatValue(PlayerStats.StatType.RateOfFire)) : 1f;
        d.cooldownTime = dm.cooldownTime / rate;
        d.onCooldown = d.cooldownTime > 0f;
        if (ClipShotsRemaining <= 0 && !m_isReloading) Reload();
    }

    /// <summary>Fires one projectile of one module from the barrel, with the owner's stats applied.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShootSingleProjectile(ProjectileModule mod, ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null)
    {
        var d = Data(mod);
        Projectile prefab = null;
        if (overrideBulletObject != null) prefab = overrideBulletObject.GetComponent<Projectile>();
        else if (mod.shootStyle == ProjectileModule.ShootStyle.Charged)
            prefab = d.lastChargeProjectile != null ? d.lastChargeProjectile.Projectile : mod.GetCurrentProjectile();
        else prefab = mod.GetCurrentProjectile();
        if (prefab == null) return;
        var player = m_owner as PlayerController;
        float accuracy = player != null ? player.stats.GetStatValue(PlayerStats.StatType.Accuracy) : 1f;
        float angle = m_gunAngle + (mod.inverted ? 180f : 0f) + mod.angleFromAim + UnityEngine.Random.Range(-mod.angleVariance, mod.angleVariance) * accuracy;
        Vector2 from = barrelOffset ? (Vector2)barrelOffset.position : (m_owner != null ? m_owner.CenterPosition : (Vector2)transform.position);
        var go = SpawnManager.SpawnProjectile(prefab.gameObject, from, Quaternion.Euler(0f, 0f, angle), true);
        var p = go ? go.GetComponent<Projectile>() : null;
        if (p == null) return;
        p.Owner = m_owner;
        p.Shooter = m_owner != null ? m_owner.specRigidbody : null;
        if (overrideProjectileData != null) p.baseData.SetAll(overrideProjectileData);
        if (player != null)
        {
            var st = player.stats;
            p.baseData.damage *= st.GetStatValue(PlayerStats.StatType.Damage);
            p.baseData.speed *= st.GetStatValue(PlayerStats.StatType.ProjectileSpeed);
            p.baseData.range *= st.GetStatValue(PlayerStats.StatType.RangeMultiplier);
            p.baseData.force *= st.GetStatValue(PlayerStats.StatType.KnockbackMultiplier);
            float scale = st.GetStatValue(PlayerStats.StatType.PlayerBulletScale);
            if (scale != 1f) p.RuntimeUpdateScale(scale);
            int pierce = Mathf.RoundToInt(st.GetStatValue(PlayerStats.StatType.AdditionalShotPiercing));
            if (pierce > 0) (p.GetComponent<PierceProjModifier>() ?? p.gameObject.AddComponent<PierceProjModifier>()).penetration += pierce;
            int bounces = Mathf.RoundToInt(st.GetStatValue(PlayerStats.StatType.AdditionalShotBounces));
            if (bounces > 0) (p.GetComponent<BounceProjModifier>() ?? p.gameObject.AddComponent<BounceProjModifier>()).numberOfBounces += bounces;
        }
        p.UpdateSpeed();
        p.SendInDirection(BraveMathCollege.DegreesToVector(angle, 1f), true, true);
        if (!mod.ignoredForReloadPurposes) d.numberShotsFired++;
        if (!InfiniteAmmo) ammo = Mathf.Max(0, ammo - mod.ammoCost);
        if (player != null) player.DoPostProcessProjectile(p);
    }

    private void BeginBeam(ProjectileModule mod)
    {
        var d = Data(mod);
        if (d.beam) return;
        var prefab = mod.GetCurrentProjectile();
        if (prefab == null) return;
        Vector2 from = barrelOffset ? (Vector2)barrelOffset.position : (m_owner != null ? m_owner.CenterPosition : (Vector2)transform.position);
        var go = SpawnManager.SpawnProjectile(prefab.gameObject, from, Quaternion.identity, true);
        if (!go) return;
        var p = go.GetComponent<Projectile>();
        if (p != null)
        {
            p.Owner = m_owner;
            p.Shooter = m_owner != null ? m_owner.specRigidbody : null;
            p.ManualControl = true;
            var player0 = m_owner as PlayerController;
            if (player0 != null) p.baseData.damage *= player0.stats.GetStatValue(PlayerStats.StatType.Damage);
        }
        var beam = go.GetComponent<BeamController>();
        if (beam == null) return;
        beam.Owner = m_owner;
        beam.Gun = this;
        beam.Origin = from;
        beam.Direction = BraveMathCollege.DegreesToVector(m_gunAngle + mod.angleFromAim, 1f);
        d.beam = beam;
        var player = m_owner as PlayerController;
        if (player != null) player.DoPostProcessBeam(beam);
    }

    /// <summary>Starts a reload; false when the clip is full or a reload is running.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Reload()
    {
        if (m_isReloading) return false;
        if (ClipShotsRemaining >= ClipCapacity && !CanReloadNoMatterAmmo) return false;
        CeaseAttack(false, null);
        m_isReloading = true;
        m_reloadElapsed = 0f;
        return true;
    }

    /// <summary>The clip back to full at once.</summary>
    public void ForceImmediateReload(bool forceImmediate = false)
    {
        m_isReloading = false;
        foreach (var d in m_moduleData.Values) { d.numberShotsFired = 0; d.needsReload = false; }
    }

    /// <summary>One frame: cooldowns, the burst, the reload, the beams.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = BraveTime.DeltaTime;
        foreach (var d in m_moduleData.Values)
        {
            if (!d.onCooldown) continue;
            d.cooldownTime -= dt;
            if (d.cooldownTime <= 0f) d.onCooldown = false;
        }
        if (m_burstLeft > 0)
        {
            m_burstTimer -= dt;
            if (m_burstTimer <= 0f) FireBurstShot(null, null);
        }
        if (m_isReloading)
        {
            m_reloadElapsed += dt;
            if (m_reloadElapsed >= AdjustedReloadTime) ForceImmediateReload(false);
        }
        Vector2 from = barrelOffset ? (Vector2)barrelOffset.position : (m_owner != null ? m_owner.CenterPosition : (Vector2)transform.position);
        foreach (var kv in m_moduleData)
        {
            var beam = kv.Value.beam;
            if (!beam) continue;
            beam.Origin = from;
            beam.Direction = BraveMathCollege.DegreesToVector(m_gunAngle + kv.Key.angleFromAim, 1f);
        }
    }
}

/// <summary>The guns a player holds and which one is out.</summary>
public class GunInventory
{
    private readonly GameActor m_owner;
    private readonly List<Gun> m_guns = new List<Gun>();
    private Gun m_currentGun;

    public GunInventory(GameActor owner)
    {
        m_owner = owner;
    }

    public List<Gun> AllGuns { get { return m_guns; } }
    public Gun CurrentGun { get { return m_currentGun; } }
    public bool GunLocked;

    /// <summary>Adds a copy of the gun; it is taken out when asked or when nothing else is.</summary>
    public Gun AddGunToInventory(Gun gun, bool makeActive = false)
    {
        if (gun == null || m_owner == null) return null;
        foreach (var g in m_guns) if (g && g.PickupObjectId == gun.PickupObjectId && gun.PickupObjectId >= 0) return null;
        var go = UnityEngine.Object.Instantiate(gun.gameObject, m_owner.transform.position, Quaternion.identity);
        go.transform.SetParent(m_owner.transform, true);
        var copy = go.GetComponent<Gun>();
        copy.SetOwner(m_owner);
        m_guns.Add(copy);
        var p = m_owner as PlayerController;
        if (p != null && p.stats != null) p.stats.RecalculateStats(p, false, false);
        if (makeActive || m_currentGun == null) SetCurrent(copy);
        else go.SetActive(false);
        return copy;
    }

    public void RemoveGunFromInventory(Gun gun)
    {
        if (gun == null || !m_guns.Contains(gun)) return;
        int i = m_guns.IndexOf(gun);
        m_guns.Remove(gun);
        if (gun == m_currentGun)
        {
            gun.CeaseAttack(false, null);
            m_currentGun = null;
            if (m_guns.Count > 0) SetCurrent(m_guns[Mathf.Clamp(i, 0, m_guns.Count - 1)]);
        }
        UnityEngine.Object.Destroy(gun.gameObject);
    }

    public void DestroyAllGuns()
    {
        foreach (var g in m_guns) if (g) UnityEngine.Object.Destroy(g.gameObject);
        m_guns.Clear();
        m_currentGun = null;
    }

    /// <summary>Steps from the current gun by amt places (wrapping).</summary>
    public void ChangeGun(int amt, bool skipEmpty = false, bool suppressSound = false)
    {
        if (m_guns.Count == 0 || GunLocked) return;
        int i = m_currentGun != null ? m_guns.IndexOf(m_currentGun) : 0;
        int n = m_guns.Count;
        i = ((i + amt) % n + n) % n;
        SetCurrent(m_guns[i]);
    }

    private void SetCurrent(Gun gun)
    {
        if (m_currentGun != null && m_currentGun != gun && m_currentGun)
        {
            m_currentGun.CeaseAttack(false, null);
            m_currentGun.gameObject.SetActive(false);
        }
        m_currentGun = gun;
        if (gun) gun.gameObject.SetActive(true);
    }

    /// <summary>One frame of the inventory: drops destroyed guns.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FrameUpdate()
    {
        m_guns.RemoveAll(g => !g);
        if (m_currentGun != null && !m_currentGun) m_currentGun = m_guns.Count > 0 ? m_guns[0] : null;
    }
}

/// <summary>One change to a player stat.</summary>
[Serializable]
public class StatModifier
{
    public enum ModifyMethod { ADDITIVE, MULTIPLICATIVE }

    public PlayerStats.StatType statToBoost;
    public ModifyMethod modifyType;
    public float amount;

    public static StatModifier Create(PlayerStats.StatType targetStat, ModifyMethod method, float amt)
    {
        return new StatModifier { statToBoost = targetStat, modifyType = method, amount = amt };
    }
}

/// <summary>A player's stats: base values changed by the stat modifiers.</summary>
public class PlayerStats
{
    public enum StatType
    {
        MovementSpeed, RateOfFire, Accuracy, Health, Coolness, Damage, ProjectileSpeed, AdditionalGunCapacity,
        AdditionalItemCapacity, AmmoCapacityMultiplier, ReloadSpeed, AdditionalShotPiercing, KnockbackMultiplier,
        GlobalPriceMultiplier, Curse, PlayerBulletScale, AdditionalClipCapacityMultiplier, AdditionalShotBounces,
        AdditionalBlanksPerFloor, DamageToBosses, ChargeAmountMultiplier, RangeMultiplier,
        DodgeRollDistanceMultiplier, DodgeRollSpeedMultiplier, DodgeRollDamage
    }

    public List<float> BaseStatValues;
    private List<float> StatValues;

    public event Action<ProjectileVolleyData> AdditionalVolleyModifiers;

    public PlayerStats()
    {
        int n = Enum.GetValues(typeof(StatType)).Length;
        BaseStatValues = new List<float>();
        for (int i = 0; i < n; i++) BaseStatValues.Add(1f);
        BaseStatValues[(int)StatType.MovementSpeed] = 7f;
        BaseStatValues[(int)StatType.Health] = 3f;
        BaseStatValues[(int)StatType.Coolness] = 0f;
        BaseStatValues[(int)StatType.AdditionalGunCapacity] = 0f;
        BaseStatValues[(int)StatType.AdditionalItemCapacity] = 0f;
        BaseStatValues[(int)StatType.AdditionalShotPiercing] = 0f;
        BaseStatValues[(int)StatType.AdditionalShotBounces] = 0f;
        BaseStatValues[(int)StatType.AdditionalBlanksPerFloor] = 0f;
        BaseStatValues[(int)StatType.Curse] = 0f;
        BaseStatValues[(int)StatType.DodgeRollDamage] = 0f;
        StatValues = new List<float>(BaseStatValues);
    }

    public float MovementSpeed { get { return GetStatValue(StatType.MovementSpeed); } }

    public float GetStatValue(StatType stat)
    {
        int i = (int)stat;
        return i >= 0 && i < StatValues.Count ? StatValues[i] : 1f;
    }

    public void RecalculateStats(PlayerController owner, bool force = false, bool recursive = false)
    {
        RecalculateStatsInternal(owner);
    }

    /// <summary>Base values, then every additive modifier, then every multiplicative one; then the held guns' volleys are rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RecalculateStatsInternal(PlayerController owner)
    {
        var add = new float[BaseStatValues.Count];
        var mul = new float[BaseStatValues.Count];
        for (int i = 0; i < mul.Length; i++) mul[i] = 1f;
        var mods = new List<StatModifier>();
        if (owner != null)
        {
            mods.AddRange(owner.ownerlessStatModifiers);
            foreach (var item in owner.passiveItems) if (item) mods.AddRange(item.passiveStatModifiers);
        }
        foreach (var m in mods)
        {
            if (m == null) continue;
            int i = (int)m.statToBoost;
            if (i < 0 || i >= add.Length) continue;
            if (m.modifyType == StatModifier.ModifyMethod.ADDITIVE) add[i] += m.amount;
            else mul[i] *= m.amount;
        }
        for (int i = 0; i < StatValues.Count; i++) StatValues[i] = (BaseStatValues[i] + add[i]) * mul[i];
        if (owner == null || owner.inventory == null) return;
        foreach (var g in owner.inventory.AllGuns)
            if (g) g.ResetVolley(AdditionalVolleyModifiers);
    }
}
