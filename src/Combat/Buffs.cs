using System.Collections.Generic;
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.UI;
using UnityEngine;

namespace GungeonRounds.Combat {
  // Timed speed/fire-rate buffs that expire on their own. ownerlessStatModifiers persist across item
  // changes and death, so the per-frame loop strips its own entries and re-adds only the live ones.
  public static class Buffs {
    sealed class Active { public BuffKind Kind; public float Bonus, Start, Duration; }
    sealed class State { public readonly List<Active> List = new List<Active>(); public readonly List<StatModifier> Mods = new List<StatModifier>(); public float NextUpdate; }
    static readonly Dictionary<Fighter, State> _states = new Dictionary<Fighter, State>();

    public static void Add(Fighter f, BuffKind kind, float bonus, float duration) {
      // Zero or negative values are ignored. Current divides by Duration, so zero must never be
      // stored.
      if (f == null || bonus <= 0f || duration <= 0f) return;
      State st;
      if (!_states.TryGetValue(f, out st)) { st = new State(); _states[f] = st; }
      st.List.Add(new Active { Kind = kind, Bonus = bonus, Start = Time.time, Duration = duration });
      // Forces the next Tick to rebuild the modifiers at once instead of waiting up to 0.1 s.
      st.NextUpdate = 0f;
    }

    // Summed strength of the live buffs of one kind; each fades linearly over its duration.
    public static float Current(Fighter f, BuffKind kind) {
      State st;
      if (!_states.TryGetValue(f, out st)) return 0f;
      float total = 0f;
      foreach (Active e in st.List) if (e.Kind == kind) {
        // A bonus of 0.9 over 1.6 s is worth 0.45 at 0.8 s. Overlapping buffs of one kind add up.
        float strength = 1f - (Time.time - e.Start) / e.Duration;
        if (strength > 0f) total += e.Bonus * strength;
      }
      return total;
    }

    public static void Clear(Fighter f) {
      State st;
      if (_states.TryGetValue(f, out st)) { Remove(f, st); _states.Remove(f); }
    }

    public static void ClearAll() {
      foreach (KeyValuePair<Fighter, State> kv in _states) Remove(kv.Key, kv.Value);
      _states.Clear();
    }

    static void Remove(Fighter f, State st) {
      // The body may already be destroyed when a round ends; then just drop the lists.
      if (f.HasBody && st.Mods.Count > 0) {
        foreach (StatModifier m in st.Mods) f.Pc.ownerlessStatModifiers.Remove(m);
        f.Pc.stats.RecalculateStats(f.Pc);
      }
      st.Mods.Clear();
    }

    public static void Tick() {
      if (_states.Count == 0) return;
      List<Fighter> drop = null;
      foreach (KeyValuePair<Fighter, State> kv in _states) {
        Fighter f = kv.Key; State st = kv.Value;
        // Modifiers are rebuilt at most every 0.1 s, so the fade is applied in steps.
        if (Time.time < st.NextUpdate) continue;
        st.NextUpdate = Time.time + 0.1f;
        st.List.RemoveAll(e => Time.time - e.Start >= e.Duration);
        // A fighter without a body skips the drop check below, so its state stays even when empty.
        if (!f.HasBody) continue;
        // The old entries must be removed first, or each rebuild would stack another multiplier.
        foreach (StatModifier m in st.Mods) f.Pc.ownerlessStatModifiers.Remove(m);
        st.Mods.Clear();
        float speed = Current(f, BuffKind.Speed), fire = Current(f, BuffKind.FireRate);
        // A current bonus of 0.45 gives a 1.45x multiplier.
        if (speed > 0.01f) st.Mods.Add(StatModifier.Create(PlayerStats.StatType.MovementSpeed, StatModifier.ModifyMethod.MULTIPLICATIVE, 1f + speed));
        if (fire > 0.01f) st.Mods.Add(StatModifier.Create(PlayerStats.StatType.RateOfFire, StatModifier.ModifyMethod.MULTIPLICATIVE, 1f + fire));
        f.Pc.ownerlessStatModifiers.AddRange(st.Mods);
        f.Pc.stats.RecalculateStats(f.Pc);
        // An empty list has just added no modifiers, so dropping the state leaves nothing on the
        // player.
        if (st.List.Count == 0) { if (drop == null) drop = new List<Fighter>(); drop.Add(f); }
      }
      // Removal is deferred because changing the dictionary inside its foreach throws.
      if (drop != null) foreach (Fighter f in drop) _states.Remove(f);
    }

    // ---- Synced ability effects -----------------------------------------------------------

    public enum Fx : byte { QuickReload, BlankDash, ShieldPop, StandPunch, Phoenix, RollNova, Blink }

    // Applied locally by the owner who already did the authoritative work, and remotely by everyone
    // else from the ability packet.
    public static void ApplyFx(Fighter f, Fx kind) {
      if (f == null) return;
      switch (kind) {
        case Fx.QuickReload: Add(f, BuffKind.FireRate, 0.4f, 2.5f); break;
        case Fx.BlankDash: Combat.BlankDash.Effect(f); break;
        case Fx.ShieldPop: Combat.BlankDash.BlockEffect(f); break;
        case Fx.StandPunch: Cosmetics.StandLunge(f, BulletTag.AimPoint(f)); break;
        case Fx.Phoenix: Relics.PhoenixEffect(f); break;
        case Fx.RollNova: BulletFx.Nova(f, Shop.GunBuild.For(f).RollNova); break;
        case Fx.Blink: PartFx.BlinkFx(f, f.Center); break;
      }
    }
  }
}
