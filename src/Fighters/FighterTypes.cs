using UnityEngine;

namespace GungeonRounds.Fighters
{
    /// <summary>
    /// Local is this machine's human; Me is the same value under another name.
    /// </summary>
    public enum FighterKind { Local, Remote, Bot, Me = Local }

    /// <summary>
    /// What a fighter is told to do this frame: by the keyboard, a bot brain or the network.
    /// </summary>
    public struct FighterCommand
    {
        public Vector2 Move, Aim, RollDir;
        public bool Fire, Roll, Reload;
    }
}
