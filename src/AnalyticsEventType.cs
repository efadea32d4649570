/// <summary>
/// These are all the analytics events we log.
/// </summary>
public enum AnalyticsEventType
{
	/// <summary>
	/// Members take implicit values from their position; a new event appended at the end keeps
	/// existing numbers stable.
	/// </summary>
	PURCHASEPACK,
	PURCHASE,
	SHOP_FUNNEL,
	LEVEL_PROGRESS,
	CURRENCY_IN,
	CURRENCY_OUT,
	TUTORIAL,
	BATTLE_START,
	BATTLE_END,
	ROOM_START,
	ROOM_UPGRADE,
	ROOM_NORMALFINISH,
	ROOM_INSTANTUPGRADE,
	ROOM_FORCEFINISH_UPGRADE,
	ROOM_CANCELBUILD,
	ROOM_CANCELUPGRADE,
	SYSTEM,
	ERROR,
	SPECIAL_OFFER_CLOSED,
	SET_NOTIFICATIONS,
	BUILDER_BOUGHT,
	RESEARCH_END
}
