// Stand-in for the host game's Brave.BulletScript and Gungeon namespaces (src/ imports them; it names none of their types).
namespace Brave.BulletScript
{
    /// <summary>A scripted bullet pattern's bullet; the stand-in fires none.</summary>
    public class Bullet
    {
    }
}

namespace Gungeon
{
    /// <summary>The game's item and enemy lookups by name; the stand-in keeps none.</summary>
    public static class Game
    {
    }
}
