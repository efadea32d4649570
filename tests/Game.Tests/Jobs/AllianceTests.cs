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

    internal static void LoadWithAllianceWindows()
    {
        LoadedGame.Extend("AllianceWindow", "Title:TMP MembersContainer/DonateButton/Notification MembersContainer/InfoButton/Notification InfoPanel/Logo/Background1:Image InfoPanel/Logo/Background2:Image InfoPanel/Logo/Symbol:Image InfoPanel/Logo/Frame:Image " +
            "MembersContainer/ScrollRect/Content/Grid/MemberListFooter/MemberCount:TMP MembersContainer/ScrollRect/Content/Grid/MemberListFooter/NextLevel:TMP");
        LoadedGame.Extend("AllianceMemberLine", "PlayerLevel/PlayerLevelText:TMP PlayerName:TMP PlayerRole:TMP PlayerRankingPoints/PlayerRankingPointsText:TMP PlayerDonations/PlayerDonationsText:TMP DonatedIcon EditMemberButton:TitanButton");
        LoadedGame.Extend("EditAllianceWindow", "Title:TMP EditNamePanel/NameHeader:TMP EditNamePanel/NameEntryBox/Placeholder:TMP EditNamePanel/Warning:TMP SaveButton/Text:TMP CancelButton/Text:TMP CreateButton/Text:TMP CreateButton/CostLabel:TMP " +
            "EditOtherAllianceSettingsPanel/DescriptionHeader:TMP EditOtherAllianceSettingsPanel/DescriptionEntryBox/DescriptionEntry:Text EditOtherAllianceSettingsPanel/DescriptionEntryBox/Placeholder:Text EditOtherAllianceSettingsPanel/TypeHeader:TMP " +
            "EditOtherAllianceSettingsPanel/LanguageHeader:TMP EditOtherAllianceSettingsPanel/TypeToggle/Text:TMP EditOtherAllianceSettingsPanel/LanguageToggle/Text:TMP LogoPanel/Logo/Background1:Image LogoPanel/Logo/Background2:Image " +
            "LogoPanel/Logo/Symbol:Image LogoPanel/Logo/Frame:Image LogoPanel/SymbolToggle/Visual:Image LogoPanel/BackgroundToggle/Visual LogoPanel/Color1Toggle/Visual:Image LogoPanel/Color2Toggle/Visual:Image");
        World.Reset();
        LoadedGame.Load();
    }

    [Fact]
    public void CreatingAnAlliancePaysItsCostAndOpensItsMemberListFromTheServer()
    {
        LoadWithAllianceWindows();
        int coins = PlayerDataManager.Instance.Coins;
        EditAllianceWindow window = EditAllianceWindow.Instance;
        window.Open(true);
        window.transform.Find("EditNamePanel/NameEntryBox").GetComponent<InputField>().text = " Star Guild ";
        window.CreateClicked();
        World.RunUntil(() => Sent("GET /client/alliance/getPendingAllianeRequests?allianceId=alliance-1"));
        World.Frames(5);

        Assert.True(Sent("POST /client/alliance/createAlliance"));
        Assert.Equal(coins - 500, PlayerDataManager.Instance.Coins);
        Assert.Equal(AllianceMemberType.LEADER, PlayerDataManager.Instance.AllianceRole);
        Assert.Equal(600, PlayerDataManager.Instance.Alliance.treasury);
        Assert.True(AllianceWindow.Instance.gameObject.activeSelf);
        // Leader first, then officers, then members by donations.
        Transform grid = AllianceWindow.Instance.transform.Find("MembersContainer/ScrollRect/Content/Grid");
        Assert.Equal(new[] { "Captain Vega", "Nova", "Rook" }, grid.Cast<Transform>().Where(t => t.Find("PlayerName")).Select(t => t.Find("PlayerName").GetComponent<TextMeshProUGUI>().text));
    }

    [Fact]
    public void TheJoinWindowListsTheSuggestedAlliancesAndJoiningOneOpensItsAllianceWindow()
    {
        LoadedGame.Extend("AllianceLine", "AllianceName:TMP Members:TMP AllianceLogo/Background1:Image AllianceLogo/Background2:Image AllianceLogo/Symbol:Image AllianceLogo/Frame:Image ActionButton:TitanButton ActionButton/Text:TMP");
        LoadWithAllianceWindows();
        SceneController.Instance.PlayerShip.BuildNewRoom(new RoomData { roomType = RoomType.ALLIANCE_CENTER, upgradeLevel = 1, buildFinished = true });
        AllianceButtons.Instance.AllianceInfoClicked();
        Transform grid = JoinAllianceWindow.Instance.transform.Find("ScrollRect/Content/Grid");
        World.RunUntil(() => grid.childCount > 0, 5f);

        Assert.Equal(new[] { "Star Guild", "Iron Comets" }, grid.Cast<Transform>().Select(t => t.Find("AllianceName").GetComponent<TextMeshProUGUI>().text));
        Assert.Equal("2/15", grid.GetChild(0).Find("Members").GetComponent<TextMeshProUGUI>().text);
        TitanButton join = grid.GetChild(0).Find("ActionButton").GetComponent<TitanButton>();
        Assert.True(join.interactable);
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
        string d = "Content/NormalWindowSize/DonationTypes/DonationButton";
        LoadedGame.Extend("DonationWindow", d + "Coins:TitanButton " + string.Join(" ", new[] { "Coins", "Gems", "Money" }.SelectMany(b =>
            new[] { "Title", "Description", "Cooldown", "Price", "CostContainer/CoinButton/CostLabel", "CostContainer/PremiumButton/CostLabel" }.Select(p => d + b + "/" + p + ":TMP"))));
        LoadWithAllianceWindows();
        PlayerDataManager player = PlayerDataManager.Instance;
        player.Alliance = JsonConvert.DeserializeObject<AllianceData>("{allianceId:'alliance-1',name:'Star Guild',level:1,treasury:600,members:[{playerId:'player-1',name:'Captain Vega',allianceRole:'LEADER'}]}");
        SceneController.Instance.PlayerShip.BuildNewRoom(new RoomData { roomType = RoomType.ALLIANCE_CENTER, upgradeLevel = 1, buildFinished = true });
        DonationWindow window = DonationWindow.Instance;
        int coins = player.Coins;
        string tz = Environment.GetEnvironmentVariable("TZ");
        try
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            window.Open();
            window.CoinDonationClicked();
            window.Open();
            window.CoinDonationClicked();
            Assert.Equal(new[] { coins - 100, 700, 100 }, new[] { player.Coins, player.Alliance.treasury, player.Alliance.members[0].donations });
            Assert.False(window.transform.Find(d + "Coins").GetComponent<TitanButton>().interactable);

            player.LatestAllianceDonation = TitanTime.TitanUtcNow().AddSeconds(-3601);
            window.Open();
            window.CoinDonationClicked();
            Assert.Equal(coins - 200, player.Coins);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
        World.RunUntil(() => Sent("GET /client/alliance/coinDonationToAlliance"));
    }
}
