/*
 * Collects the weekly calendar reward from the home screen. It checks the server claim, the
 * uranium gain, the claimed day, the cleared badge and the disabled collect button. It then moves
 * server time two days on and checks the button works again.
 */
using Xunit;

public class RewardsTests
{
    [Fact]
    public void CollectingTodaysCalendarRewardClaimsItOnTheServerAndAddsItToTheCurrencies()
    {
        World.Reset();
        LoadedGame.Load();
        MiscButtons.Instance.CalendarClicked();
        WeeklyCalendar calendar = WeeklyCalendar.Instance;
        Assert.True(calendar.gameObject.activeSelf);
        Assert.True(MiscButtons.Instance.transform.Find("CalendarButton/Notification").gameObject.activeSelf);

        calendar.CollectCalendarClicked();
        // Uranium starts at 300 and changes only when the claim is applied; the reward brings it
        // to 350.
        World.RunUntil(() => PlayerDataManager.Instance.Uranium != 300);
        World.Frames(200);

        Assert.True(AllianceTests.Sent("GET /client/calenderRequests/collectCalendar?playerId=player-1"));
        Assert.Equal(350, PlayerDataManager.Instance.Uranium);
        // Index 2 is the third day, matching numberOfLogins of 3.
        Assert.True(calendar.calenderData.weeklyRewards[2].claimed);
        Assert.Equal(3, calendar.calenderData.numberOfLogins);
        Assert.False(MiscButtons.Instance.transform.Find("CalendarButton/Notification").gameObject.activeSelf);
        Assert.False(calendar.transform.Find("CollectButton").GetComponent<TitanButton>().interactable);

        // Two days later the calendar is loaded again, and the new day's reward can be collected.
        CommonUi.Instance.CloseAllOverlays();
        TitanTime.SetServerTime(System.DateTime.UtcNow.AddDays(2));
        MiscButtons.Instance.CalendarClicked();
        // Reopening the calendar syncs it; the button is read only after that sync ends.
        World.RunUntil(() => !calendar.IsSyncing);
        Assert.True(calendar.transform.Find("CollectButton").GetComponent<TitanButton>().interactable);
    }
}
