using System;

/// <summary>
/// The server's clock as the client last learned it: the local clock plus the offset measured at
/// the last player data sync. Before the first sync it is the local clock.
/// </summary>
public static class TitanTime
{
    private static TimeSpan offset = TimeSpan.Zero;

    public static void SetServerTime(DateTime serverUtcTime)
    {
        offset = serverUtcTime.ToUniversalTime() - DateTime.UtcNow;
    }

    public static DateTime TitanUtcNow()
    {
        return DateTime.UtcNow + offset;
    }

    public static DateTime TitanNow()
    {
        return TitanUtcNow().ToLocalTime();
    }
}
