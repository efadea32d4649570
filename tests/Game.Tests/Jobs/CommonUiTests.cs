/*
 * Pops the confirm window with a callback, lets three frames pass and confirms. It then checks
 * that the callback ran, the window is hidden and no overlay is left open.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class CommonUiTests
{
    [Fact]
    public void ConfirmWindowPopsAndItsConfirmButtonCallsBackAndCloses()
    {
        World.Reset();
        LoadedGame.Load();
        GameObject window = ConfirmWindow.Instance.gameObject;

        bool confirmed = false;
        ConfirmWindow.Instance.Pop("Quit?", "Really quit?", () => confirmed = true, null);
        Assert.True(window.activeSelf);
        Assert.Equal("Quit?", window.transform.Find("BubbleLeft/Title").GetComponent<TextMeshProUGUI>().text);
        World.Frames(3);
        ConfirmWindow.Instance.Confirm(); // the confirm button's click

        Assert.True(confirmed);
        Assert.False(window.activeSelf);
        Assert.False(CommonUi.Instance.IsOverlayOpen());
    }
}
