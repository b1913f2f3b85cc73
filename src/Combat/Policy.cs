/*
 * Byte-sized enums naming buff kinds, sources of hits, and what became of a hit.
 */
namespace GungeonRounds.Combat
{
    public enum BuffKind : byte { Speed, FireRate }

    public enum HitKind : byte { PlayerBullet, EnemyBullet, Contact, Explosion, Roll, Fall, Burn, Toxin, Shock, Relic, StatusDamage }

    public enum HitResult : byte { Applied, Ignored, Blocked }
}
