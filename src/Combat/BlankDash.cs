/*
 * Turns the blank into a charged dash. Each use costs one fractional charge, grants a fading speed
 * buff and a timed shield, and is mirrored to other players by an fx packet. Tick recharges owned
 * fighters during a round, copies the whole-number count to the game's blank counter, expires
 * shields and toggles rocket_pack flight while the speed buff lasts. Try does the deciding work,
 * Effect and BlockEffect hold the shared visuals, and a Harmony prefix sends the blank key to Try
 * during a match.
 */
using GungeonRounds.Fighters;
using GungeonRounds.Fx;
using GungeonRounds.Match;
using GungeonRounds.UI;
using HarmonyLib;
using UnityEngine;

namespace GungeonRounds.Combat {
  public static class BlankDash {
    /// <summary>
    /// Two base charges, one more with battery, plus the build's bonus.
    /// </summary>
    public static int MaxCharges(Fighter f) { return 2 + (f.HasRelic("battery") ? 1 : 0) + Shop.GunBuild.For(f).BlankCharges; }
    /// <summary>
    /// Seconds per full charge: 10 divided by the battery value, times the build multiplier. With
    /// value 2 and multiplier 1 that is 5 s.
    /// </summary>
    public static float RechargeS(Fighter f) { return 10f / (f.HasRelic("battery") ? Relics.Value("battery", 2f) : 1f) * Shop.GunBuild.For(f).BlankRechargeMult; }
    public static float ShieldS(Fighter f) { return 3f + Shop.GunBuild.For(f).BlankShield; }
    /// <summary>
    /// With a rocket_pack value of 0.5 the speed bonus is 0.9 * 1.5 = 1.35.
    /// </summary>
    static float SpeedBonus(Fighter f) { return 0.9f * (f.HasRelic("rocket_pack") ? 1f + Relics.Value("rocket_pack", 0.5f) : 1f); }

    public static void FillAll() {
      foreach (Fighter f in MatchState.Fighters) f.BlankCharges = MaxCharges(f);
    }

    public static void Tick(float dt) {
      float now = Time.time;
      foreach (Fighter f in MatchState.Fighters) {
        // Only the player who owns f recharges or shows the charge count.
        if (f.IsMine) {
          int max = MaxCharges(f);
          if (MatchState.InRound && f.BlankCharges < max)
            f.BlankCharges = Mathf.Min(max, f.BlankCharges + dt / RechargeS(f));
          if (f.IsLocalHuman && f.HasBody) {
            // The epsilon keeps a value like 1.9999 from showing one charge too few.
            int shown = Mathf.FloorToInt(f.BlankCharges + 0.001f);
            if (f.Pc.Blanks != shown) f.Pc.Blanks = shown;
          }
        }
        // ShieldUntil 0 means no shield. Expiry runs for every fighter, not only owned ones, and
        // records ShieldEndedAt.
        if (f.ShieldUntil > 0f && now >= f.ShieldUntil) {
          f.ShieldUntil = 0f; f.ShieldEndedAt = now;
          if (f.HasBody && f.CanFight) Sfx.ShieldEnd(f.Pc.gameObject);
        }
        if (f.HasBody && f.HasRelic("rocket_pack")) {
          bool shouldFly = Buffs.Current(f, BuffKind.Speed) > 0.05f && f.CanFight;
          // SetIsFlying is called only when the wanted state differs from the current one.
          if (shouldFly != f.Pc.IsFlying) f.Pc.SetIsFlying(shouldFly, "gr_rocket", true, false);
        }
      }
    }

    // Deliberate use: spends a charge for the dash; with the blood locket an empty player can pay
    // with health instead.
    public static bool Try(Fighter f) {
      if (f == null || !f.IsMine || !f.CanFight || !MatchState.InRound || MatchState.DuelCountdown) return false;
      // A successful swap uses up the press without spending a charge.
      if (Relics2.TrySwap(f)) return true;
      if (f.BlankCharges < 1f) {
        // Health must exceed the cost by more than 1, so paying cannot kill. With a cost of 20,
        // more than 21 hp is needed.
        if (!f.HasRelic("blood_locket") || f.Hp <= Relics.Value("blood_locket", 20f) + 1f) return false;
        f.Hp -= Relics.Value("blood_locket", 20f);
        // The bought charge is spent just below, so the count stays under 1.
        f.BlankCharges += 1f;
        Particles.Burst(f.Center, new Color(0.9f, 0.1f, 0.15f), 14, 4f, 0.4f, 0.1f, Particles.Shape.Dot, Vector2.zero, 360f, 0f, 2f, true, -1.5f);
      }
      f.BlankCharges -= 1f;
      Status.Thaw(f);
      var def = Shop.GunBuild.For(f);
      // The heal is scaled by HealMult and capped at MaxHp.
      if (def.BlankHeal > 0f) f.Hp = Mathf.Min(f.MaxHp, f.Hp + def.BlankHeal * Status.HealMult(f));
      Effect(f);
      // Remote players replay Effect from this packet through Buffs.ApplyFx, so Effect must
      // neither spend charges nor send packets.
      Net.Sync.SendFx(f.Slot, Buffs.Fx.BlankDash);
      return true;
    }

    // Speed spike and shield window.
    public static void Effect(Fighter f) {
      Buffs.Add(f, BuffKind.Speed, SpeedBonus(f), 1.6f);
      f.ShieldUntil = Time.time + ShieldS(f);
      if (f.HasBody) {
        Sfx.BlankDash(f.Pc.gameObject); Sfx.ShieldUp(f.Pc.gameObject);
        if (f.HasRelic("rocket_pack")) Sfx.JetStart(f.Pc.gameObject);
        Particles.Burst(f.Center + new Vector2(0f, -0.2f), new Color(1f, 0.85f, 0.3f), 18, 6f, 0.45f, 0.12f, Particles.Shape.Ember, Vector2.zero, 360f, 0f, 3f, true, -1.5f);
        Fx.Aura.Flare(f);
        int nova = Shop.GunBuild.For(f).BlankNova;
        if (nova > 0) Fx.BulletFx.Nova(f, nova);
        float refl = Shop.GunBuild.For(f).BlankReflect;
        if (refl > 0f) PartFx.BlankReflect(f, refl);
      }
      // Relic hooks run last, and their exceptions go to Oops, so the effects above still apply.
      try { Relics2.OnBlank(f); } catch (System.Exception e) { Relics2.Oops(e); }
    }

    // A shield that stopped a hit pops here and the other players are told.
    public static void Block(Fighter f) {
      BlockEffect(f);
      Net.Sync.SendFx(f.Slot, Buffs.Fx.ShieldPop);
    }

    public static void BlockEffect(Fighter f) {
      f.ShieldUntil = 0f; f.ShieldEndedAt = Time.time;
      if (f.HasBody) {
        Sfx.ShieldBlock(f.Pc.gameObject);
        Particles.Burst(f.Center, new Color(1f, 0.9f, 0.4f), 24, 8f, 0.4f, 0.13f);
        Hud.WorldText(f.Center + new Vector2(0f, 1.3f), "BLOCKED!", new Color(1f, 0.9f, 0.35f), 0.9f, 24);
      }
    }

    // During a match the blank key dashes instead of using a consumable blank.
    [HarmonyPatch(typeof(PlayerController), "DoConsumableBlank")]
    static class BlankKeyIsDash {
      /// <summary>
      /// Returning false skips the game's blank. A fighter not owned here swallows the key without
      /// dashing. Outside a match, or for a controller with no fighter, the normal blank runs.
      /// </summary>
      static bool Prefix(PlayerController __instance) {
        if (!MatchState.Active) return true;
        Fighter f = MatchState.ByPc(__instance);
        if (f == null) return true;
        if (f.IsMine) BlankDash.Try(f);
        return false;
      }
    }
  }
}
