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
        float speed = RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed;

        menu.gameObject.SetActive(true); // as its toggle button shows it
        menu.ChangeCooldowns();

        Assert.EndsWith("(DEV)\nFacebook User ID: ", menu.transform.Find("FacebookID").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(speed * 1.2f, RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed, 4);
        Assert.Equal("Cooldown factor 1.2", menu.transform.Find("ButtonContainer/CooldownFactor/Text").GetComponent<TextMeshProUGUI>().text);
    }
}
