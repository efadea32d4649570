/*
 * Tests the debug menu and debug canvas in the loaded game. The cooldown button multiplies every
 * room's speed by 1.2 and shows the factor. A live build starts with the toggle, the FPS panel and
 * the touch counter hidden, and they count once debug is enabled. Giving resources signs in
 * through the admin paths and saves coins raised by 100000, which the test checks in the Unity
 * log.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class DebugToolsTests
{
    [Fact]
    public void DebugMenuShowsTheFacebookIdsAndScalesEveryRoomsSpeed()
    {
        World.Reset();
        DebugMenu menu = LoadedGame.Load().GetComponentInChildren<DebugMenu>(true);
        // The LASER speed at upgrade index 1 is read before the change, so the test can expect
        // that value times 1.2.
        float speed = RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed;

        menu.gameObject.SetActive(true); // as its toggle button shows it
        menu.ChangeCooldowns();

        // The text ends with the (DEV) marker and an empty user id.
        Assert.EndsWith("(DEV)\nFacebook User ID: ", menu.transform.Find("FacebookID").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(speed * 1.2f, RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed, 4);
        Assert.Equal("Cooldown factor 1.2", menu.transform.Find("ButtonContainer/CooldownFactor/Text").GetComponent<TextMeshProUGUI>().text);
    }

    // A live build hides the debug canvas's toggle and counters; with debug on, the menu's FPS panel
    // and the touch counter count.
    [Fact]
    public void ALiveBuildHidesTheDebugCountersWhichCountOnceDebugIsOn()
    {
        World.Reset();
        Transform canvas = LoadedGame.Load().transform.Find("DebugCanvas");
        GameObject toggle = canvas.Find("DebugMenuToggleButton").gameObject, fps = canvas.Find("FpsPanel").gameObject, touches = canvas.Find("TouchCounter").gameObject;
        Assert.False(toggle.activeSelf || fps.activeSelf || touches.activeSelf);

        Properties.instance.debugEnabled = true;
        canvas.GetComponentInChildren<DebugMenu>(true).SetFpsPanel(true);
        touches.SetActive(true);
        // Forty frames give the FPS panel time to show a reading; 60 FPS follows from the frame
        // timing World.Frames uses.
        World.Frames(40);

        Assert.Equal("60 FPS", fps.GetComponent<TextMeshProUGUI>().text);
        Assert.Equal("Touches :\n0", touches.GetComponentInChildren<TextMeshProUGUI>().text);
    }

    // The admin tools sign in with the tester's credentials (after a 401, in a new session) and reach their path.
    [Fact]
    public void GiveResourcesSignsInAsAdminAndSavesTheRaisedCurrencies()
    {
        World.Reset();
        DebugMenu menu = LoadedGame.Load().GetComponentInChildren<DebugMenu>(true);
        int coins = PlayerDataManager.Instance.Coins;
        List<string> log = new List<string>();
        // Each entry starts with its log type, so errors and exceptions can be spotted by prefix.
        Application.logMessageReceived += (text, stack, type) => log.Add(type + " " + text);
        menu.gameObject.SetActive(true);

        // World.AsAdmin runs the click under admin credentials, so an authenticate request
        // precedes updatePlayer.
        World.AsAdmin(menu.GiveResourcesClicked);
        Assert.Contains("POST /admin/authenticate", World.Server.Requests);
        // updatePlayer must be the last admin request.
        Assert.Equal("POST /admin/updatePlayer", World.Server.Requests.Last(r => r.Contains("/admin/")));
        Assert.Contains(log, l => l.StartsWith("Log admin call") && l.Contains("/admin/updatePlayer") && l.Contains("\"coins\":" + (coins + 100000)));
        Assert.Contains(log, l => l.StartsWith("Log admin answer") && l.Contains("/admin/updatePlayer : {}"));
        Assert.DoesNotContain(log, l => l.StartsWith("Error") || l.StartsWith("Exception"));
    }
}
