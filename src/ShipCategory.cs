/// <summary>
/// Ship category, used to get fitting names, icons etc. for ai ships and player ships.
/// </summary>
public enum ShipCategory
{
	/// <summary>
	/// Implicit values run from PLAYER at zero to EVENT at three.
	/// </summary>
	PLAYER,
	AI,
	BOSS,
	EVENT
}
