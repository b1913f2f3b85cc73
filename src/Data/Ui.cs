/*
 * Plain data rows, one class per sheet, whose public fields hold the parsed columns and carry no
 * logic. Every row keeps a string Verified field beside its data.
 */
namespace GungeonRounds.Data {
  public sealed class SynergiesRow { public string Id, Name, Description; public string[] Cards; public float Damage; public int ExtraProjectiles; public float StatusMult; public int Chain; public float CritMultAdd; public int ExplodeEvery, ProjFrom, SoundFrom; public string Tint, ColorHex, Verified; }
  public sealed class SystemsRow { public string Id, Name, Summary, OwnerFile, Verified; }
  public sealed class UiRow {
    public string Id, Screen, Element, Shows, System, Verified;
  }
  public sealed class WavesRow { public string Id; public float FromS, ToS, IntervalS; public int BatchMin, BatchMax, MaxAlivePerFighter, TierMax; public string Verified; }
}
