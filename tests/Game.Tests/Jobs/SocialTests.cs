/*
 * Runs two Facebook flows against a freshly loaded game. A connect from the friend-ranking tab,
 * with no sign-in arranged, must leave the player disconnected with the connect panel showing. A
 * login with a sign-in arranged through FB.TestSignInAtNextLogin must register the player with the
 * server, grant gems and return the friends who play.
 */
using System.Collections.Generic;
using System.Linq;
using Facebook.Unity;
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
        // The tab's Toggle is switched on before RankingClicked opens the ranking window, and the
        // assertions below read that tab's connected and disconnected containers.
        window.Find("Tabs/FriendRankingsTab").GetComponent<Toggle>().isOn = true;
        MiscButtons.Instance.RankingClicked();

        // FB.TestSignInAtNextLogin is not called in this test, and the assertions expect this
        // connect to fail.
        SocialWindow.Instance.ConnectToFacebook();

        Assert.False(FacebookManager.Instance.isLoggedIn);
        Assert.Equal(string.Empty, FacebookManager.Instance.facebookUserID);
        Assert.True(window.gameObject.activeSelf);
        Assert.True(window.Find("FriendsContainerDisconnected").gameObject.activeSelf);
        Assert.False(window.Find("FriendsContainerConnected").gameObject.activeSelf);
        Assert.False(window.Find("LoadingText").gameObject.activeSelf);
        // The failed sign-in must end the flow before any request to the connect endpoint is
        // recorded in World.Server.Requests.
        Assert.DoesNotContain(World.Server.Requests, r => r.Contains("/client/facebook/connectToFacebook"));
    }

    [Fact]
    public void SigningInToFacebookConnectsThePlayerForItsRewardAndBringsTheFriendsWithTheirGameData()
    {
        World.Reset();
        LoadedGame.Load();
        int gems = PlayerDataManager.Instance.Premium;
        List<FacebookFriend> friends = null;
        // The test signs in as the Facebook user, as a person would in Facebook's login dialog.
        FB.TestSignInAtNextLogin("10001", new Dictionary<string, string> { ["10002"] = "Nadia", ["10003"] = "Rick" });
        // LogOut sits in the finally block, so it runs even when an assertion fails and no later
        // test starts signed in.
        try
        {
            FacebookManager.Instance.LoginToFB(() => FacebookManager.Instance.GetFriendsListWithInstalledApp(list => friends = list));
            // The friends request is made only from the login callback, so this one wait, with a
            // limit of 5f, covers login, the connect request and the friends request.
            World.RunUntil(() => friends != null, 5f);

            Assert.True(AllianceTests.Sent("GET /client/facebook/connectToFacebook?playerId=10001"));
            Assert.True(FacebookManager.Instance.isLoggedIn && FacebookManager.Instance.hasFriendsListAccess);
            Assert.Equal("10001", FacebookManager.Instance.facebookUserID);
            // The reward is checked against the gems read before login, so the starting balance
            // does not matter.
            Assert.Equal(gems + 50, PlayerDataManager.Instance.Premium);
            // Facebook's first names beside the server's players; the server's own AI friend has none.
            Assert.Equal(new[] { "Nadia Nova Star Guild", "Rick Rook ", " Luna " }, friends.Select(f => f.friendName + " " + f.name + " " + f.allianceData?.name));
        }
        finally
        {
            FB.LogOut();
        }
    }
}
