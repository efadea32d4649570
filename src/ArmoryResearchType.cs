/// <summary>
/// Possible research types for the armory.
/// </summary>
public enum ArmoryResearchType
{
	//there's a fixed relation between this order and the type ids in the database, so be very careful when changing it!
	SHIELD_PIERCING,
	/// <summary>
	/// Each value after SHIELD_PIERCING is its position in this list, which the comment above ties
	/// to database type ids.
	/// </summary>
	HULLBREAKER,
	SHOCK_SHOTS,
	EXPLOSIVE_SHELLS,
	SUPERCHARGE,
	MEGASHIELDS,
	HARDENED_HULL,
	REINFORCED_WALLS
}
