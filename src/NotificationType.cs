/// <summary>
/// The type of notification.
/// </summary>
public enum NotificationType
{
    /// <summary>
    /// Values are implicit from zero, so BUILD_FINISHED is the default value, and reordering
    /// changes every later number.
    /// </summary>
    BUILD_FINISHED,
    UPGRADE_FINISHED,
    STORAGE_FULL,
    POST_TUTORIAL,
    RETENTION_6H,
    RETENTION_1D,
    RETENTION_2D,
    RETENTION_3D,
    RETENTION_4D,
    RETENTION_7D,
    /// <summary>
    /// EVENT1 through EVENT7 are consecutive, ten through sixteen, so an offset from EVENT1 reaches
    /// each of them.
    /// </summary>
    EVENT1,
    EVENT2,
    EVENT3,
    EVENT4,
    EVENT5,
    EVENT6,
    EVENT7,
    RESEARCH_FINISHED,
    EXPEDITION_RESET_AVAILABLE,
    URANIUM_REACTOR_FULL,
    FREE_STANDARD_GACHA_ROLL_AVAILABLE,
    FREE_PREMIUM_GACHA_ROLL_AVAILABLE,
    LOYALTY_CARD_COLLECT,
	EVENT_EXPEDITION1,
    EVENT_EXPEDITION2,
    EVENT_EXPEDITION3,
    EVENT_EXPEDITION4
}
