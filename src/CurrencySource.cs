/// <summary>
/// Describes where currency came from.
/// </summary>
public enum CurrencySource
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting one shifts every
    /// later value, and any stored number would then map to a different member.
    /// </summary>
    LOCATION_CONTRIBUTION,
    COLLECT_RESOURCE,
    BATTLE_REWARD,
    LOGIN_REWARD,
    PURCHASE,
    CONSTRUCTION_CANCEL,
    GEM_METER,
    LOYALTY_CARD,
    RESEARCH_CANCEL,
    ACHIEVEMENT_REWARD,
    EXPEDTION_REWARD,
    BATTLE_ENERGY_REFILL,
    LEAGUE_REWARD,
    GACHA,
	WEEKLY_CALENDAR,
	FUSION_TUTORIAL,
	EVOLUTION_TUTORIAL,
	KONG_CONNECT_REWARD,
	FACEBOOK_CONNECT_REWARD,
	UPDATE_MESSAGE,
	SELLING_HEROES,
	VIDEO_AD
}
