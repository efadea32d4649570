using System;


/// <summary>
/// Getter interface for accessing room properties.
/// </summary>
public interface IRoomPropertiesManager {

    /// <summary>
    /// Returns a RoomProperties struct for the given room type.
    /// </summary>
    UpgradeValue.RoomProperties GetRoomProperties(RoomType type);
    
    /// <summary>
    /// Returns a RoomUpgradeValue-derived class for the given room type array at the given level.
    /// T specifies the return type, the caller is responsible for knowing what he's actually expecting.
    /// </summary>
    /// <returns>The room upgrade values.</returns>
    /// <param name="type">Type.</param>
    /// <param name="level">Level.</param>
    /// <typeparam name="T">The return type.</typeparam>
    T GetRoomUpgradeValues<T>(RoomType type, int level) where T : UpgradeValue.RoomUpgradeValue;
}
