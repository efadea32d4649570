using TMPro;
using UnityEngine;
using Xunit;

public class DebugToolsTests
{
    [Fact]
    public void DebugMenuShowsTheFacebookIdsAndScalesEveryRoomsSpeed()
    {
        World.Reset();
        World.Common();
        World.RunUntil(() => SceneController.Instance.Loaded);
        float speed = RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed;

        GameObject panel = new GameObject("DebugMenu");
        panel.SetActive(false);
        TextMeshProUGUI ids = World.Child<TextMeshProUGUI>(panel, "FacebookID");
        TextMeshProUGUI factor = World.Child<TextMeshProUGUI>(panel, "ButtonContainer/CooldownFactor/Text");
        DebugMenu menu = panel.AddComponent<DebugMenu>();
        panel.SetActive(true);
        menu.ChangeCooldowns();

        Assert.EndsWith("(DEV)\nFacebook User ID: ", ids.text);
        Assert.Equal(speed * 1.2f, RoomPropertiesManager.Instance.GetRoomProperties(RoomType.LASER).upgradeValues[1].speed, 4);
        Assert.Equal("Cooldown factor 1.2", factor.text);
    }
}
