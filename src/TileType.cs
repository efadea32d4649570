/// <summary>
/// Types of tile.
/// </summary>
public enum TileType
{
	/// <summary>
	/// EMPTY is zero, so a default tile reads as empty.
	/// </summary>
	EMPTY,
	WALL,
	DOOR,
	CORRIDOR
}
