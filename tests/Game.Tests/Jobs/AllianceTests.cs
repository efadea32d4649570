/*
 * Drives the alliance windows through LoadedGame and World.Server, then checks the player data,
 * the rows shown and the requests that reached the server. Each test starts from World.Reset and
 * LoadedGame.Load and triggers a window's click handler. It then runs frames with World.RunUntil
 * until the expected request or UI state appears, because server replies arrive from another
 * thread. The cases cover creating an alliance, a failing load of join requests, joining a
 * suggested alliance, and coin donations whose cooldown must not depend on the TZ variable.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AllianceTests
{
    /// <summary>Whether the server stand-in received the call (it adds calls from its own thread).</summary>
    internal static bool Sent(string request)
    {
        return World.Server.Requests.Contains(request);
    }

    [Fact]
    public void CreatingAnAlliancePaysItsCostAndOpensItsMemberListFromTheServer()
    {
        World.Reset();
        LoadedGame.Load();
        int coins = PlayerDataManager.Instance.Coins;
        EditAllianceWindow window = EditAllianceWindow.Instance;
        window.Open(true);
        window.transform.Find("EditNamePanel/NameEntryBox").GetComponent<InputField>().text = " Star Guild ";
        window.CreateClicked();
        // Waiting for the join-request call for alliance-1 lets the creation reply be handled
        // before the checks below run.
        World.RunUntil(() => Sent("GET /client/alliance/getPendingAllianeRequests?allianceId=alliance-1"));
        Transform grid = AllianceWindow.Instance.transform.Find("MembersContainer/ScrollRect/Content/Grid");
        // Find gives null for rows without a PlayerName child, and a null Transform counts as
        // false, so only player rows are counted; 5f is the RunUntil limit for three of them to
        // appear.
        World.RunUntil(() => grid.Cast<Transform>().Count(t => t.Find("PlayerName")) == 3, 5f);

        Assert.True(Sent("POST /client/alliance/createAlliance"));
        Assert.Equal(coins - 500, PlayerDataManager.Instance.Coins);
        Assert.Equal(AllianceMemberType.LEADER, PlayerDataManager.Instance.AllianceRole);
        Assert.Equal(600, PlayerDataManager.Instance.Alliance.treasury);
        Assert.True(AllianceWindow.Instance.gameObject.activeSelf);
        // Leader first, then officers, then members by donations.
        Assert.Equal(new[] { "Captain Vega", "Nova", "Rook" }, grid.Cast<Transform>().Where(t => t.Find("PlayerName")).Select(t => t.Find("PlayerName").GetComponent<TextMeshProUGUI>().text));
    }

    [Fact]
    public void ALeaderWhoseJoinRequestsCannotBeLoadedSyncsOnceMoreAndStops()
    {
        // For the whole body, the answer to getPendingAllianeRequests is replaced by null, so
        // every load of join requests fails.
        World.WithAnswer("client/alliance/getPendingAllianeRequests.json", answer => null, () =>
        {
            World.Reset();
            LoadedGame.Load();
            EditAllianceWindow window = EditAllianceWindow.Instance;
            window.Open(true);
            window.transform.Find("EditNamePanel/NameEntryBox").GetComponent<InputField>().text = "Star Guild";
            window.CreateClicked();
            // A count of 2 is the first load plus the one extra sync the test name allows.
            World.RunUntil(() => PlayerTests.Count("GET /client/alliance/getPendingAllianeRequests?allianceId=alliance-1") == 2);
            // 30 frames with a 10 ms sleep after each give background replies at least 300 ms to
            // arrive, which is time for a third request to show up if the client kept retrying.
            for (int i = 0; i < 30; i++)
            {
                World.Frames();
                System.Threading.Thread.Sleep(10);
            }
            Assert.Equal(2, PlayerTests.Count("GET /client/alliance/getPendingAllianeRequests?allianceId=alliance-1"));
        });
    }

    [Fact]
    public void TheJoinWindowListsTheSuggestedAlliancesAndJoiningOneOpensItsAllianceWindow()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.PlayerShip.BuildNewRoom(new RoomData { roomType = RoomType.ALLIANCE_CENTER, upgradeLevel = 1, buildFinished = true });
        AllianceButtons.Instance.AllianceInfoClicked();
        Transform grid = JoinAllianceWindow.Instance.transform.Find("ScrollRect/Content/Grid");
        // The suggested list comes from the server, so frames run until the grid has a row or the
        // 5f limit passes.
        World.RunUntil(() => grid.childCount > 0, 5f);

        Assert.Equal(new[] { "Star Guild", "Iron Comets" }, grid.Cast<Transform>().Select(t => t.Find("AllianceName").GetComponent<TextMeshProUGUI>().text));
        Assert.Equal("2/15", grid.GetChild(0).Find("Members").GetComponent<TextMeshProUGUI>().text);
        TitanButton join = grid.GetChild(0).Find("ActionButton").GetComponent<TitanButton>();
        Assert.True(join.interactable);
        // Calling onClick.Invoke skips Button.OnPointerClick and its IsActive and IsInteractable
        // checks, so the interactable assert above is what shows the button can be used.
        join.onClick.Invoke();
        World.RunUntil(() => AllianceWindow.Instance.gameObject.activeSelf, 5f);

        Assert.True(Sent("GET /client/alliance/tryJoinAlliance?allianceId=alliance-1"));
        Assert.Equal(AllianceMemberType.MEMBER, PlayerDataManager.Instance.AllianceRole);
        Assert.Equal("alliance-1", PlayerDataManager.Instance.Alliance.allianceId);
        Assert.False(JoinAllianceWindow.Instance.gameObject.activeSelf);
    }

    /// <summary>
    /// A coin donation waits out the cooldown from the time the client stored, whatever the
    /// device's time zone: at once a second donation is refused, an hour later one goes through.
    /// </summary>
    [Theory]
    [InlineData("Asia/Tokyo")]
    [InlineData("America/New_York")]
    public void CoinDonationsWaitForTheCooldownInAnyTimeZone(string zone)
    {
        // Path prefix shared by the donation buttons; appending Coins gives the coin donation
        // button's path.
        string d = "Content/NormalWindowSize/DonationTypes/DonationButton";
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        // The alliance is set in place from JSON, which Newtonsoft accepts with unquoted names and
        // single quotes. The player thus leads a one-member alliance with 600 in its treasury,
        // with no server call.
        player.Alliance = JsonConvert.DeserializeObject<AllianceData>("{allianceId:'alliance-1',name:'Star Guild',level:1,treasury:600,members:[{playerId:'player-1',name:'Captain Vega',allianceRole:'LEADER'}]}");
        SceneController.Instance.PlayerShip.BuildNewRoom(new RoomData { roomType = RoomType.ALLIANCE_CENTER, upgradeLevel = 1, buildFinished = true });
        DonationWindow window = DonationWindow.Instance;
        int coins = player.Coins;
        string tz = Environment.GetEnvironmentVariable("TZ");
        try
        {
            // On Unix, .NET takes the local zone from TZ; clearing the cache makes
            // TimeZoneInfo.Local read it again.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            window.Open();
            window.CoinDonationClicked();
            window.Open();
            // The second click comes right after the first. One gift of 100 lowers coins by 100,
            // raises the treasury from 600 to 700 and sets the member's donations to 100, and the
            // refused second click changes none of these.
            window.CoinDonationClicked();
            Assert.Equal(new[] { coins - 100, 700, 100 }, new[] { player.Coins, player.Alliance.treasury, player.Alliance.members[0].donations });
            Assert.False(window.transform.Find(d + "Coins").GetComponent<TitanButton>().interactable);

            // 3601 seconds is one second past the hour, so the stored last donation lies just
            // outside the cooldown. The third click then goes through, leaving coins 200 below the
            // start.
            player.LatestAllianceDonation = TitanTime.TitanUtcNow().AddSeconds(-3601);
            window.Open();
            window.CoinDonationClicked();
            Assert.Equal(coins - 200, player.Coins);
        }
        finally
        {
            // Restored in finally, so a failed assert cannot leave later tests in the changed
            // zone; a null saved value removes TZ again.
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
        // Runs after the zone is restored: the donation call reaches World.Server from another
        // thread, so frames run until it is recorded.
        World.RunUntil(() => Sent("GET /client/alliance/coinDonationToAlliance"));
    }
}
