/// <summary>
/// All existing room types.
/// </summary>
public enum RoomType
{
	/// <summary>
	/// Values are explicit and out of order, so declaration order carries no meaning. No member has
	/// zero, the default, and none has 13, 16, 17 or 19.
	/// </summary>
	TITANIUM_FOUNDRY = 9,
	TITANIUM_STORAGE = 10,
	TRADE_CENTER = 7,
	VAULT = 8,
	URANIUM_REACTOR = 11,
	URANIUM_STORAGE = 12,
	BRIDGE = 15,
	TECH_LAB = 20,
	RADAR = 14,
	ARMORY = 18,
	ALLIANCE_CENTER = 27,
	LASER = 1,
	REPAIR_STATION = 6,
	SHIELD = 5,
	ROCKET = 2,
	EMP = 3,
	PLASMA = 4,
	TURRET = 28,
	MODULE_DAMAGE_AMPLIFIER = 21,
	MODULE_SHIELD_EXTENDER = 22,
	MODULE_DEFENCE_REINFORCER = 23,
	MODULE_RESOURCE_MULTIPLIER = 24,
	MODULE_CHANCE_ENFORCER = 25,
	MODULE_TIME_ACCELERATOR = 26,
}
