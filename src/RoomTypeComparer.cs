using System.Collections.Generic;

/// <summary>
/// The functor that compares / sorts rooms.
/// </summary>
public class RoomTypeComparer : IComparer<RoomType>
{

    /// <summary>
    /// Compare the specified rooms, by the requirement of their first build level.
    /// </summary>
    /// <param name="x">The first RoomType</param>
    /// <param name="y">The second RoomType.</param>
    public int Compare(RoomType x, RoomType y)
    {
        UpgradeValue.RoomUpgradeValue xUpgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(x).upgradeValues[1];
        UpgradeValue.RoomUpgradeValue yUpgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(y).upgradeValues[1];
        // Equal requirements give 0, so List.Sort may leave such types in any order.
        return xUpgradeValue.requirement.CompareTo(yUpgradeValue.requirement);
    }
}
