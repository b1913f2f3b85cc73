/*
 * Adopts each black hole that starts during an active match and takes over its damage. Tick pulls
 * nearby fighters every frame and accumulates damage per target, then delivers it through PvpHits
 * in batches credited to the hole's owner. The hole's phase is read from a private field: phase 1
 * pulls, and phase 2 flushes on every tick. Holes whose object is gone are dropped. All holes are
 * closed outside round or boss phases or while a ceasefire is on.
 */
using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Match;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat {
  // Black holes during a match: they pull and damage fighters and enemies, and they are closed
  // when the round ends or a ceasefire starts.
  public static class BlackHoles {
    /// <summary>
    /// Per-hole state: the doer, the next flush time, and the damage owed to each target since the
    /// last flush.
    /// </summary>
    class Hole {
      public BlackHoleDoer D;
      public float FlushAt;
      public readonly Dictionary<Fighter, float> FighterDmg = new Dictionary<Fighter, float>();
      public readonly Dictionary<AIActor, float> EnemyDmg = new Dictionary<AIActor, float>();
    }
    static readonly List<Hole> _holes = new List<Hole>();

    // Delivering accumulated damage in coarse batches keeps sound and knockback readable instead of
    // a 30 times per second buzz. Pull stays continuous.
    const float FlushEvery = 0.25f;
    /// <summary>
    /// Reads the doer's private phase field by name. If the read fails, Tick leaves the phase at 0,
    /// which neither pulls nor forces a flush.
    /// </summary>
    static readonly AccessTools.FieldRef<BlackHoleDoer, int> PhaseRef =
      AccessTools.FieldRefAccess<BlackHoleDoer, int>("m_currentPhase");

    public static int Count { get { return _holes.Count; } }
    public static void Clear() { _holes.Clear(); }

    [HarmonyPatch(typeof(BlackHoleDoer), "Start")]
    static class Started {
      static void Postfix(BlackHoleDoer __instance) {
        // Holes started outside a match are never registered, so their own damage rate stays
        // untouched.
        if (MatchState.Active) Register(__instance);
      }
    }

    static void Register(BlackHoleDoer d) {
      if (d == null) return;
      // A doer already tracked is not added twice.
      foreach (Hole h in _holes) if (h.D == d) return;
      // Damage is dealt here, so the doer's own damage rate is zeroed to avoid counting it twice.
      d.damageToEnemiesPerSecond = 0f;
      _holes.Add(new Hole { D = d, FlushAt = Time.time + FlushEvery });
    }

    /// <summary>
    /// Prefers the owner of a projectile on the same object and falls back to the spawning player.
    /// A player not in the match yields null, and then Tick neither pulls nor delivers damage.
    /// </summary>
    static Fighter OwnerOf(BlackHoleDoer d) {
      PlayerController pc = null;
      Projectile p = d.GetComponent<Projectile>();
      if (p != null) pc = p.Owner as PlayerController;
      if (pc == null) pc = d.SpawningPlayer;
      return pc != null ? MatchState.ByPc(pc) : null;
    }

    public static void Tick(float dt) {
      if (_holes.Count == 0) return;
      bool armed = MatchState.Active &&
                   (MatchState.Phase == Phase.Round || MatchState.Phase == Phase.Boss);
      // Walks backwards so RemoveAt does not skip the next hole.
      for (int i = _holes.Count - 1; i >= 0; i--) {
        Hole h = _holes[i];
        // Unity's bool conversion is false for a destroyed doer, so such holes are dropped without
        // closing.
        if (!h.D) { _holes.RemoveAt(i); continue; }
        if (!armed || Ceasefire.On) { Close(h); _holes.RemoveAt(i); continue; }
        int phase = 0;
        try { phase = PhaseRef(h.D); } catch { }
        Fighter owner = OwnerOf(h.D);
        if (phase == 1 && owner != null && dt > 0f) Pull(h, owner, dt);
        // In phase 2 this flushes every tick, bypassing the 0.25 s batching.
        if (Time.time >= h.FlushAt || phase == 2) {
          h.FlushAt = Time.time + FlushEvery;
          Flush(h, owner);
        }
      }
    }

    // ---- damage ---------------------------------------------------------------------------

    static Vector2 Center(BlackHoleDoer d) {
      return d.specRigidbody != null
        ? d.specRigidbody.UnitCenter
        : (Vector2)d.transform.position;
    }

    static float DamageScale(Fighter owner) {
      float fury = 1f;
      try { if (owner.HasBody) fury = owner.Pc.stats.GetStatValue(PlayerStats.StatType.Damage); }
      catch { }
      // The owner's damage stat scales both damage rates, clamped to 0.5..3. A failed stat read
      // keeps 1.
      return Mathf.Clamp(fury, 0.5f, 3f);
    }

    static void Pull(Hole h, Fighter owner, float dt) {
      Vector2 c = Center(h.D);
      float fury = DamageScale(owner);
      // Fighters are only pulled in a regular round, outside boss stages and duel countdowns.
      if (!MatchState.IsBossStage && MatchState.Phase == Phase.Round && !MatchState.DuelCountdown)
        foreach (Fighter f in MatchState.Fighters) {
          // Skips the owner, fighters whose IsMine is false, fighters who cannot fight, fighters
          // without a body and invulnerable fighters.
          if (f == owner || !f.IsMine || !f.CanFight || !f.HasBody || Time.time < f.InvulnUntil) continue;
          Vector2 d = c - f.Center;
          float mag = d.magnitude;
          if (mag >= 6f) continue;
          if (mag > 0.25f && f.Pc.knockbackDoer != null && !f.Pc.IsDodgeRolling) {
            // Force grows linearly toward the centre. At mag 3 it is 45 * (0.35 + 0.65 * 0.5) ≈
            // 30.4 per second before the dt factor. The giants_belt relic cuts it to 30%.
            float force = 45f * (0.35f + 0.65f * (1f - mag / 6f));
            if (f.HasRelic("giants_belt")) force *= 0.3f;
            f.Pc.knockbackDoer.ApplyKnockback(d / mag, force * dt, false);
          }
          // Within 1.5 units a fighter accrues 30 * fury per second. For example, fury 2 over a
          // 0.25 s batch owes 15 damage.
          if (mag < 1.5f) h.FighterDmg[f] = h.FighterDmg.TryGetValue(f, out float c0) ? c0 + 30f * fury * dt : 30f * fury * dt;
        }
      // Enemy damage is accumulated only where the owner's IsMine is true.
      if (!owner.IsMine) return;
      foreach (AIActor e in StaticReferenceManager.AllEnemies) {
        if (!(e && e.healthHaver && e.healthHaver.IsAlive) || e.CompanionOwner != null || e.IsGone ||
            !e.specRigidbody) continue;
        bool boss = e.healthHaver.IsBoss || e.healthHaver.IsSubboss;
        // Distance is measured to the enemy's hitbox rectangle, so large enemies are caught at
        // their edge. Bosses and subbosses use a 2.5 reach at 80 per second, and other enemies 1.5
        // at 60.
        float d = BraveMathCollege.DistToRectangle(c, e.specRigidbody.UnitBottomLeft, e.specRigidbody.UnitDimensions);
        float rate;
        if (boss) { if (d >= 2.5f) continue; rate = 80f; }
        else { if (d >= 1.5f) continue; rate = 60f; }
        h.EnemyDmg[e] = h.EnemyDmg.TryGetValue(e, out float c1) ? c1 + rate * fury * dt : rate * fury * dt;
      }
    }

    // Deals the damage gathered since the last flush, credited to the hole's owner.
    static void Flush(Hole h, Fighter owner) {
      if (h.FighterDmg.Count > 0) {
        foreach (KeyValuePair<Fighter, float> kv in h.FighterDmg)
          if (owner != null && kv.Value > 0f) PvpHits.Direct(owner, kv.Key, kv.Value, Vector2.zero, false, HitKind.Relic, true, false);
        h.FighterDmg.Clear();
      }
      if (h.EnemyDmg.Count > 0) {
        foreach (KeyValuePair<AIActor, float> kv in h.EnemyDmg)
          if (owner != null && kv.Value > 0f && kv.Key) PvpHits.DamageEnemy(kv.Key, owner, kv.Value, false);
        h.EnemyDmg.Clear();
      }
    }

    /// <summary>
    /// A hole carried by a projectile dies in the air, and any other hole's object is destroyed.
    /// Exceptions are swallowed so one hole cannot break the Tick loop.
    /// </summary>
    static void Close(Hole h) {
      try {
        Projectile p = h.D.GetComponent<Projectile>();
        if (p != null) p.DieInAir(true, false, false, true);
        else UnityEngine.Object.Destroy(h.D.gameObject);
      } catch { }
    }
  }
}
