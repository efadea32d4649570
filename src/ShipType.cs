/// <summary>
/// Ship type (size).
/// </summary>
public enum ShipType
{
    /// <summary>
    /// Listed from smallest to largest, so comparing values compares ship size.
    /// </summary>
    SCOUT,
    GUNSHIP,
    DESTROYER,
    BATTLECRUISER,
    BATTLESHIP,
    DREADNAUGHT,
    ANNIHILATOR
}
