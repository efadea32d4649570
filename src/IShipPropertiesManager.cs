/// <summary>
/// Interface for GameUnitProperties.
/// </summary>
public interface IShipPropertiesManager
{
	/// <summary>
	/// Gets the properties for the given ship type.
	/// </summary>
	/// <returns>The properties.</returns>
	/// <param name="type">Type.</param>
	ShipProperties GetProperties(ShipType type);
}
