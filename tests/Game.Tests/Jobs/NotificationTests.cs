/*
 * Two start-up tests: one checks that loading the game leaves three retention notifications
 * scheduled, each found through the id that PlayerPrefs holds under its type's name plus "-ID";
 * the other rewrites the player answer to carry one update message without loot and checks that
 * the window shows, that claiming sends the read request and that the message list ends up empty.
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
            // With 86400000 milliseconds a day, three days allow a delay from 259,229,000 to
            // 259,230,000 ms.
            Assert.InRange(scheduled.delay, days * 86400000 + 29000, days * 86400000 + 30000);
            Assert.Equal(LocalizationController.instance.Localize("NOTIFICATION_" + type), scheduled.body);
        }
    }

    // Patch notes without loot show at the start and are claimed on the server.
    [Fact]
    public void AnUpdateMessageWithoutLootIsShownAndClaimed()
    {
        World.Reset();
        World.WithAnswer("client/getPlayer.json", player => player.Replace("\"updateMessages\": []", "\"updateMessages\": [{\"messageId\": \"m1\", \"title\": \"Patch\", \"message\": [{\"title\": \"New\", \"description\": \"Notes\"}]}]"), () =>
        {
            LoadedGame.Load();
            Assert.True(UpdateWindow.Instance.gameObject.activeSelf);

            UpdateWindow.Instance.ClaimGemsClicked();
            World.RunUntil(() => World.Server.Requests.Contains("GET /client/readUpdateMessage?messageId=m1"));
            Assert.Empty(PlayerDataManager.Instance.UpdateMessages);
        });
    }
}
