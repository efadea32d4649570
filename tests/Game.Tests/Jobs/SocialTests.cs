using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SocialTests
{
    [Fact]
    public void ConnectingToFacebookFromTheRankingWindowFailsAndOffersTheConnectPanelAgain()
    {
        World.Reset();
        LoadedGame.Load();
        Transform window = SocialWindow.Instance.transform;
        window.Find("Tabs/FriendRankingsTab").GetComponent<Toggle>().isOn = true;
        MiscButtons.Instance.RankingClicked();

        SocialWindow.Instance.ConnectToFacebook();

        Assert.False(FacebookManager.Instance.isLoggedIn);
        Assert.Equal(string.Empty, FacebookManager.Instance.facebookUserID);
        Assert.True(window.gameObject.activeSelf);
        Assert.True(window.Find("FriendsContainerDisconnected").gameObject.activeSelf);
        Assert.False(window.Find("FriendsContainerConnected").gameObject.activeSelf);
        Assert.False(window.Find("LoadingText").gameObject.activeSelf);
        lock (World.Server.Requests) Assert.DoesNotContain(World.Server.Requests, r => r.Contains("/client/facebook/connectToFacebook"));
    }
}
