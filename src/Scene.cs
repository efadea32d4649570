/// <summary>
/// All existing scenes.
/// </summary>
public enum Scene
{
	/// <summary>
	/// NONE is last, so it is eight rather than zero; a default value reads as BUILD.
	/// </summary>
	BUILD,
	FIGHT,
	STARMAP,
	SCOUT,
	EXPEDITION,
	LEVELEDITOR,
	GACHA,
	ALLIANCEWAR,
	NONE
}
