using System;

/// <summary>
/// The type of alliance.
/// </summary>
[Serializable]
public enum AllianceType
{
    /// <summary>
    /// Values follow declaration order, so reordering changes the number any stored alliance type
    /// maps to.
    /// </summary>
    OPEN,
    REQUEST_ONLY,
    CLOSED
}
