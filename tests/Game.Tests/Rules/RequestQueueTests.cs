/*
 * These tests drive the CommunicationUtils request queue against a scripted Answers server. Each
 * test queues replies per path, starts calls with Send, and runs frames until the calls finish or
 * a window opens. It then checks the paths the server saw, what each call got back, and which
 * error window opened, if any. xUnit creates a new instance for every test, so each test gets its
 * own Answers server and freshly built Common objects.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>
/// The request queue of CommunicationUtils against the tests' own answers: order, cancelling by
/// tag, retries, re-authentication, failures and the error windows.
/// </summary>
public class RequestQueueTests : IDisposable
{
    /// <summary>
    /// Its Address is the server the queue talks to, and Dispose shuts it down after each test.
    /// </summary>
    private readonly Answers answers = new Answers();

    /// <summary>The Common objects the queue works with and the error window prefab's texts.</summary>
    public RequestQueueTests()
    {
        // Communication resets the scene first, so objects, PlayerPrefs and the error window flag
        // from earlier tests do not carry over.
        Rig.Communication(answers.Address);
        GameObject errorWindow = Resources.Load<GameObject>("Error/ErrorWindow");
        // Child creates any missing objects along each path, each with a TextMeshProUGUI, so the
        // windows built from this prefab have the texts that WindowTitle reads.
        foreach (string text in new[] { "Window/Text", "Window/Title", "Window/Button/Text" }) World.Child<TextMeshProUGUI>(errorWindow, text);
    }

    public void Dispose()
    {
        answers.Dispose();
    }

    private static TitanWWW[] Send(params TitanWWW[] calls)
    {
        // All calls start in the same frame, so the queue decides the order, not the caller; the
        // first test sends analytics first but expects it last.
        foreach (TitanWWW call in calls) CommunicationUtils.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(call));
        return calls;
    }

    /// <summary>
    /// The first child of the error canvas is taken to be the window the queue opened.
    /// </summary>
    private static string WindowTitle => ErrorCanvas.Instance.transform.GetChild(0).Find("Window/Title").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void CallsGoOneAtATimeAndNormalCallsBeforeAnalytics()
    {
        answers.On("/client/a", 200, "A").On("/client/b", 200).On("/analytics", 200);
        // The analytics call carries the full address and two true flags; normal calls give only a
        // path under the server address.
        TitanWWW[] calls = Send(new TitanWWW(answers.Address + "/analytics", null, true, true), new TitanWWW("/client/a"), new TitanWWW("/client/b", new { x = 1 }));
        World.RunUntil(() => calls.All(c => c.done));
        Assert.Equal(new[] { "/client/a", "/client/b", "/analytics" }, answers.Requests);
        // A peak of one open request shows no two calls overlapped.
        Assert.Equal(1, answers.MostAtOnce);
        Assert.True(calls.All(c => c.answer.isSuccess));
        Assert.Equal("A", calls[1].answer.text);
    }

    [Fact]
    public void ATimedOutAnalyticsCallWaitsBehindTheNormalCallsAndIsSentAgain()
    {
        // Analytics calls time out after 5 s; the first answer comes too late.
        answers.On("/analytics", 200, "{}", 6000).On("/analytics", 200).On("/client/a", 200);
        TitanWWW analytics = Send(new TitanWWW(answers.Address + "/analytics", null, true, true))[0];
        // Waiting for the first request puts the analytics call in flight before the normal call
        // is queued behind it.
        World.RunUntil(() => answers.Requests.Count == 1);
        TitanWWW call = Send(new TitanWWW("/client/a"))[0];
        // The wait ends only once the resent analytics call has succeeded, not when the late first
        // answer finishes.
        World.RunUntil(() => call.done && analytics.answer.isSuccess);
        Assert.Equal(new[] { "/analytics", "/client/a", "/analytics" }, answers.Requests);
    }

    [Fact]
    public void AFailedCallCarriesTheServersErrorAndDropsTheQueuedCallsOfItsTag()
    {
        answers.On("/client/a", 500, """{"message":"boom","code":42,"status":500}""").On("/client/c", 200);
        // The first two calls share "tag", so the failure of a drops b unsent, while the untagged
        // c still goes out.
        TitanWWW[] calls = Send(new TitanWWW("/client/a", null, false, false, "tag"), new TitanWWW("/client/b", null, false, false, "tag"), new TitanWWW("/client/c"));
        World.RunUntil(() => calls.All(c => c.done));
        Assert.Equal(new[] { "/client/a", "/client/c" }, answers.Requests);
        Assert.Equal((false, 500, 42, "boom"), (calls[0].answer.isSuccess, calls[0].answer.statusCode, calls[0].answer.errorCode, calls[0].answer.error));
        Assert.False(calls[1].answer.isSuccess);
        Assert.True(calls[2].answer.isSuccess);
        // A server error that comes with a readable body is handed to the caller without opening a
        // window.
        Assert.False(ErrorWindow.Opened);
    }

    [Theory]
    [InlineData("408,408,408,408,408", 5, false, true)]
    [InlineData("504,504,504,504,504", 5, false, false)]
    [InlineData("504,408,200", 3, true, false)]
    public void GatewayAndRequestTimeoutsAreSentFourTimesMoreThenTheConnectionIsLost(string statuses, int sent, bool success, bool connectionLost)
    {
        // Answers for one path are used in order, one per request, so "504,408,200" sends three
        // times and succeeds. Five 408s or five 504s mean one send plus four resends, but only the
        // 408s open the Connection lost window.
        foreach (string status in statuses.Split(',')) answers.On("/client/a", int.Parse(status));
        TitanWWW call = Send(new TitanWWW("/client/a"))[0];
        World.RunUntil(() => call.done);
        Assert.Equal(sent, answers.Requests.Count);
        Assert.Equal(success, call.answer.isSuccess);
        Assert.Equal(connectionLost, ErrorWindow.Opened);
        if (connectionLost) Assert.Equal("Connection lost", WindowTitle);
    }

    [Theory]
    [InlineData(null, "\"playerId\":\"p1\"")]
    [InlineData("fb1", "\"playerId\":null,\"facebookId\":\"fb1\"")]
    public void AnExpiredSessionAuthenticatesAgainWithTheStoredIdsAndResendsTheCall(string facebookId, string sent)
    {
        PlayerPrefs.SetString(CommunicationUtils.PLAYER_PREFS_KEY_PLAYER_ID, "p1");
        if (facebookId != null) PlayerPrefs.SetString(FacebookManager.PLAYER_PREFS_KEY_FACEBOOK_ID, facebookId);
        answers.On("/client/a", 401).On("/client/a", 200, "A").On("/client/authenticate", 200, """{"playerId":"p7","minRequiredVersion":1}""");
        TitanWWW call = Send(new TitanWWW("/client/a"))[0];
        World.RunUntil(() => call.done);
        Assert.Equal(new[] { "/client/a", "/client/authenticate", "/client/a" }, answers.Requests);
        // Bodies[1] is the authenticate request; with a stored Facebook id, playerId goes out as
        // null.
        Assert.Contains(sent, answers.Bodies[1]);
        Assert.Equal("A", call.answer.text);
        Assert.Equal("p7", PlayerDataManager.Instance.playerUUID);
        Assert.Equal("p7", PlayerPrefs.GetString(CommunicationUtils.PLAYER_PREFS_KEY_PLAYER_ID));
    }

    [Fact]
    public void AnAuthenticationAnswerThatCannotBeReadLetsTheCallAuthenticateAgain()
    {
        // The unreadable "oops" answer fails the first authentication, so the second 401 triggers
        // a second one, which succeeds.
        answers.On("/client/a", 401).On("/client/a", 401).On("/client/a", 200, "A").On("/client/authenticate", 200, "oops").On("/client/authenticate", 200, """{"playerId":"p7","minRequiredVersion":1}""");
        TitanWWW call = Send(new TitanWWW("/client/a"))[0];
        World.RunUntil(() => call.done);
        Assert.Equal(new[] { "/client/a", "/client/authenticate", "/client/a", "/client/authenticate", "/client/a" }, answers.Requests);
        Assert.Equal("A", call.answer.text);
    }

    [Fact]
    public void AnAuthenticationAnswerAskingForANewerVersionOpensTheUpdateWindow()
    {
        answers.On("/client/a", 401).On("/client/authenticate", 200, """{"playerId":"p7","minRequiredVersion":2}""");
        Send(new TitanWWW("/client/a"));
        World.RunUntil(() => ErrorWindow.Opened);
        Assert.Equal("Update required", WindowTitle);
    }

    [Fact]
    public void MaintenanceOpensItsWindowAndHoldsTheQueue()
    {
        answers.On("/client/a", 503).On("/client/b", 200);
        TitanWWW[] calls = Send(new TitanWWW("/client/a"), new TitanWWW("/client/b"));
        World.RunUntil(() => ErrorWindow.Opened);
        // Twenty frames with short real sleeps give the queue time to send b if it were not being
        // held.
        for (int i = 0; i < 20; i++)
        {
            World.Frames();
            System.Threading.Thread.Sleep(10);
        }
        Assert.Equal("Maintenance", WindowTitle);
        Assert.Equal(new[] { "/client/a" }, answers.Requests);
        Assert.False(calls[0].done || calls[1].done);
    }
}
