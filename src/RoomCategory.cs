using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Categories of rooms.
/// </summary>
public enum RoomCategory
{
    /// <summary>
    /// Implicit values follow declaration order, starting at zero.
    /// </summary>
    ABILITY,
    OPERATIONS,
    RESOURCES,
    MODULE,
    TURRET
}
