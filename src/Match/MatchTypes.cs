namespace GungeonRounds.Match
{
    public enum Phase { Idle, Lobby, Loading, Countdown, Round, RoundEnd, Shop, Boss, BossEnd, MatchEnd }

    /// <summary>
    /// Byte-backed: the match settings send it as one byte.
    /// </summary>
    public enum MatchMode : byte { Chambers, Endless }
}
