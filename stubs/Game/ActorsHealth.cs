// Stand-in for the host game's health keeper (HealthHaver) and its damage kinds.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum DamageCategory { Normal, DamageOverTime, Environment, Collision, Unstoppable }

/// <summary>Keeps a body's health: takes damage, heals, and dies at zero.</summary>
public class HealthHaver : BraveBehaviour
{
    public delegate void OnDamagedEvent(float resultValue, float maxValue, CoreDamageTypes damageTypes, DamageCategory damageCategory, Vector2 damageDirection);
    public delegate void OnHealthChangedEvent(float resultValue, float maxValue);

    public float maximumHealth = 10f;
    public bool persistsOnDeath;
    public bool PreventAllDamage;
    public bool IsSubboss;
    public float invulnerabilityPeriod;

    private float currentHealth = -1f;
    private bool m_isBoss;
    private bool m_isVulnerable = true;
    private bool isPlayerCharacter;
    private float m_bossDpsCap = -1f;
    private float m_invulnerableUntil;
    private bool m_dead;

    public event OnDamagedEvent OnDamaged;
    public event Action<Vector2> OnPreDeath;
    public event Action<Vector2> OnDeath;
    public event OnHealthChangedEvent OnHealthChanged;

    public bool IsBoss { get { return m_isBoss; } set { m_isBoss = value; } }
    public bool IsVulnerable { get { return m_isVulnerable && Time.time >= m_invulnerableUntil; } set { m_isVulnerable = value; } }
    public bool IsAlive { get { return !m_dead && GetCurrentHealth() > 0f; } }
    public bool IsDead { get { return m_dead; } }

    private void Awake()
    {
        isPlayerCharacter = GetComponent<PlayerController>() != null;
        if (currentHealth < 0f) currentHealth = maximumHealth;
    }

    public float GetMaxHealth() { return maximumHealth; }
    public float GetCurrentHealth() { return currentHealth < 0f ? maximumHealth : currentHealth; }
    public float GetCurrentHealthPercentage() { return maximumHealth > 0f ? GetCurrentHealth() / maximumHealth : 0f; }

    public void SetHealthMaximum(float targetValue, float? amountOfHealthToGain = null, bool keepHealthPercentage = false)
    {
        float pct = GetCurrentHealthPercentage();
        maximumHealth = targetValue;
        if (keepHealthPercentage) currentHealth = pct * targetValue;
        else if (amountOfHealthToGain.HasValue) currentHealth = GetCurrentHealth() + amountOfHealthToGain.Value;
        currentHealth = Mathf.Min(GetCurrentHealth(), maximumHealth);
        RaiseHealthChanged();
    }

    public void ForceSetCurrentHealth(float h)
    {
        currentHealth = Mathf.Clamp(h, 0f, maximumHealth);
        RaiseHealthChanged();
    }

    public void FullHeal()
    {
        currentHealth = maximumHealth;
        RaiseHealthChanged();
    }

    public void TriggerInvulnerabilityPeriod(float overrideTime = -1f)
    {
        m_invulnerableUntil = Time.time + (overrideTime > 0f ? overrideTime : invulnerabilityPeriod);
    }

    /// <summary>Damage from any source; it goes through ApplyDamageDirectional.</summary>
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes = CoreDamageTypes.None, DamageCategory damageCategory = DamageCategory.Normal, bool ignoreInvulnerabilityFrames = false, PixelCollider hitPixelCollider = null, bool ignoreDamageCaps = false)
    {
        ApplyDamageDirectional(damage, direction, sourceName, damageTypes, damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider, ignoreDamageCaps);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamageDirectional(float damage, Vector2 direction, string damageSource, CoreDamageTypes damageTypes, DamageCategory damageCategory = DamageCategory.Normal, bool ignoreInvulnerabilityFrames = false, PixelCollider hitPixelCollider = null, bool ignoreDamageCaps = false)
    {
        // The damage is taken as given: hitPixelCollider and ignoreDamageCaps play no part and
        // nothing caps it, unlike the game, which limits how much damage a boss takes per second
        // unless ignoreDamageCaps is set.
        if (m_dead || PreventAllDamage || damage <= 0f) return;
        if (!ignoreInvulnerabilityFrames && !IsVulnerable) return;
        if (damageCategory != DamageCategory.Unstoppable && !m_isVulnerable) return;
        currentHealth = Mathf.Max(0f, GetCurrentHealth() - damage);
        if (isPlayerCharacter && invulnerabilityPeriod > 0f) TriggerInvulnerabilityPeriod();
        if (OnDamaged != null) OnDamaged(currentHealth, maximumHealth, damageTypes, damageCategory, direction);
        RaiseHealthChanged();
        if (currentHealth <= 0f) Die(direction);
    }

    private void RaiseHealthChanged()
    {
        if (OnHealthChanged != null) OnHealthChanged(GetCurrentHealth(), maximumHealth);
    }

    /// <summary>Death at zero health: players die in place; enemies are removed.</summary>
    private void Die(Vector2 finalDamageDirection)
    {
        if (m_dead) return;
        if (OnPreDeath != null) OnPreDeath(finalDamageDirection);
        var player = GetComponent<PlayerController>();
        if (player != null)
        {
            player.Die(finalDamageDirection);
            if (OnDeath != null) OnDeath(finalDamageDirection);
            return;
        }
        m_dead = true;
        if (OnDeath != null) OnDeath(finalDamageDirection);
        var ai = aiActor;
        if (ai != null) ai.ForceDeath(finalDamageDirection, true);
        else if (!persistsOnDeath) Destroy(gameObject);
    }

    /// <summary>Ends a death animation: the body is removed unless it persists.</summary>
    public void DeathAnimationComplete(tk2dSpriteAnimator spriteAnimator, tk2dSpriteAnimationClip clip)
    {
        m_dead = true;
        if (!persistsOnDeath && this) Destroy(gameObject);
    }
}
