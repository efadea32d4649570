/// <summary>
/// Kinds of starmap locations; AI is zero, so it is the default.
/// </summary>
public enum StarmapLocationType
{
    AI,
    PVP,
    HOME,
    EVENT,
    BOSS,
    EXPEDITION
}
