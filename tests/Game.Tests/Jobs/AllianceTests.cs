using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class AllianceTests
{
    /// <summary>Adds parts to a layout of LoadedGame (once), for the windows the social jobs open.</summary>
    internal static void Extend(string layout, string parts)
    {
        LoadedGame.Layouts.TryGetValue(layout, out string spec);
        if (spec == null || !spec.Contains(parts)) LoadedGame.Layouts[layout] = (spec + " " + parts).Trim();
    }

    /// <summary>What the Inspector sets on the message line, which the jobs' failures write to.</summary>
    internal const string Messages = "UiCanvas/Messages/maxMessages=3 UiCanvas/Messages/durationBeforeFadeOut=3 UiCanvas/Messages/durationFadeOut=1";

    internal static void LoadWithAllianceWindows()
    {
        Extend("Common", Messages);
        Extend("AllianceWindow", "Title:TMP MembersContainer/DonateButton/Notification MembersContainer/InfoButton/Notification InfoPanel/Logo/Background1:Image InfoPanel/Logo/Background2:Image InfoPanel/Logo/Symbol:Image InfoPanel/Logo/Frame:Image " +
            "MembersContainer/ScrollRect/Content/Grid/MemberListFooter/MemberCount:TMP MembersContainer/ScrollRect/Content/Grid/MemberListFooter/NextLevel:TMP");
        Extend("AllianceMemberLine", "PlayerLevel/PlayerLevelText:TMP PlayerName:TMP PlayerRole:TMP PlayerRankingPoints/PlayerRankingPointsText:TMP PlayerDonations/PlayerDonationsText:TMP DonatedIcon EditMemberButton:TitanButton");
        Extend("EditAllianceWindow", "Title:TMP EditNamePanel/NameHeader:TMP EditNamePanel/NameEntryBox/Placeholder:TMP EditNamePanel/Warning:TMP SaveButton/Text:TMP CancelButton/Text:TMP CreateButton/Text:TMP CreateButton/CostLabel:TMP " +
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
        EditAllianceWindow window = EditAllianceWindow.Instance;
        window.Open(true);
        window.transform.Find("EditNamePanel/NameEntryBox").GetComponent<InputField>().text = " Star Guild ";
        window.CreateClicked();
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/alliance/getPendingAllianeRequests"));
        World.Frames(5);

        Assert.Contains("POST /client/alliance/createAlliance", World.Server.Requests);
        Assert.Equal(7500, PlayerDataManager.Instance.Coins);
        Assert.Equal(AllianceMemberType.LEADER, PlayerDataManager.Instance.AllianceRole);
        Assert.Equal(600, PlayerDataManager.Instance.Alliance.treasury);
        Assert.True(AllianceWindow.Instance.gameObject.activeSelf);
        // Leader first, then officers, then members by donations.
        Transform grid = AllianceWindow.Instance.transform.Find("MembersContainer/ScrollRect/Content/Grid");
        Assert.Equal(new[] { "Captain Vega", "Nova", "Rook" }, grid.Cast<Transform>().Where(t => t.Find("PlayerName")).Select(t => t.Find("PlayerName").GetComponent<TextMeshProUGUI>().text));
    }
}
