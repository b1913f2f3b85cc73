/*
 * Reads CursedUntil from the state Relics2.S returns for the fighter.
 */
using GungeonRounds.Fighters;

namespace GungeonRounds.Combat
{
    public static class FighterRelicExt
    {
        public static float Cursed(this Fighter f) { return Relics2.S(f).CursedUntil; }
    }
}
