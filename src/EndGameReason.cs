/// <summary>
/// Describes why EndGame has been triggered
/// </summary>
public enum EndGameReason
{
    /// <summary>
    /// Values follow order, so VICTORY is zero and TIME_OUT is four.
    /// </summary>
    VICTORY,
    DEBUG_VICTORY,
    RETREAT,
    DEFEAT,
    TIME_OUT
}
