/// <summary>
/// All types of traits.
/// </summary>
public enum TraitType
{
	//laser rooms
	LASER = 1,
	/// <summary>
	/// Values are explicit and grouped by room rather than sorted; the base trait of each weapon
	/// room, LASER 1 to SHIELD 5, matches that room's RoomType value.
	/// </summary>
	LASERPROTON = 6,
	LASERGAMMARAY = 7,
	LASERDELTARAY = 31,

	//rocket rooms
	ROCKET = 2,
	ROCKETDISRUPTORTORPEDO = 10,
	ROCKETQUANTUMBARRAGE = 11,
	ROCKETSTRINGBARRAGE = 33,

	//emp rooms
	EMP = 3,
	EMPBLACKHOLE = 12,

	//plasma rooms
	PLASMA = 4,
	PLASMASUPERNOVACANNON = 8,
	PLASMATACHYONBEAM = 9,
	PLASMASHURIKEN = 32,

	//shield rooms
	SHIELD = 5,
	SHIELDGRAVITON = 13,

	//repair room
	REPAIR_STATION = 14,

	//turret
	TURRET = 15,

	//health/damage etc. modifiers...
	BONUS_DAMAGE = 16,
	BONUS_CRIT_CHANCE = 17,
	BONUS_CRIT_DAMAGE = 18,
	BONUS_ROOM_HEALTH = 19,
	HEALTH_PER_SECOND_ROOM = 20,
	BONUS_COOLDOWN_REDUCTION = 21,

	/// <summary>
	/// The highest value in use is 33, so a new trait needs a number not already taken.
	/// </summary>
	CHANCE_TO_AVOID_EMP = 22,
	
	//for the leader
	LEADER_DAMAGE_FOR_ALL = 23,
	LEADER_DAMAGE_FOR_ALL_ROOMTYPE = 24,
	LEADER_CRIT_CHANCE_ALL = 25,
	LEADER_ROOM_HEALTH_ALL = 26,
	LEADER_COOLDOWN_REDUCTION_ALL = 27,
	LEADER_HEALTH_PERSECOND_ALL_ROOMS = 28,
	
	XP_HERO_TRAIT = 29,
	TRAIT_HERO_TRAIT = 30
}
