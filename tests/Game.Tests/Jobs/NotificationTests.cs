/*
 * Checks that loading the game schedules exactly three retention notices. Each is found through
 * the id stored in PlayerPrefs under its type, with a delay of its days in milliseconds plus 29 to
 * 30 seconds and its localized body.
 */
using Area730.Notifications;
using UnityEngine;
using Xunit;

public class NotificationTests
{
    [Fact]
    public void RetentionNotificationsAreScheduledOnTheDeviceThreeFourAndSevenDaysAhead()
    {
        World.Reset();
        LoadedGame.Load(); // the start schedules them

        Assert.Equal(3, AndroidNotifications.Scheduled.Count);
        foreach ((NotificationType type, long days) in new[] { (NotificationType.RETENTION_3D, 3L), (NotificationType.RETENTION_4D, 4L), (NotificationType.RETENTION_7D, 7L) })
        {
            Notification scheduled = AndroidNotifications.Scheduled[PlayerPrefs.GetInt(type + "-ID")];
            Assert.InRange(scheduled.delay, days * 86400000 + 29000, days * 86400000 + 30000);
            Assert.Equal(LocalizationController.instance.Localize("NOTIFICATION_" + type), scheduled.body);
        }
    }
}
