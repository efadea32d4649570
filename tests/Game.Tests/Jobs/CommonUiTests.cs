using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class CommonUiTests
{
    [Fact]
    public void ConfirmWindowPopsAndItsConfirmButtonCallsBackAndCloses()
    {
        World.Reset();
        GameObject common = World.Common();

        // The Common scene's canvas with its overlay container, dialog and fusion panel.
        GameObject canvas = new GameObject("CommonUi");
        canvas.SetActive(false);
        World.Child<RectTransform>(canvas, "OverlayContainer");
        World.Child<RectTransform>(canvas, "OverlayFadeOut");
        GameObject dialog = World.Child<Image>(canvas, "Dialog").gameObject;
        World.Child<TextMeshProUGUI>(dialog, "BubbleLeft/Text");
        World.Child<TextMeshProUGUI>(dialog, "BubbleRight/Text");
        World.Child<Image>(dialog, "CharacterLeft");
        World.Child<Image>(dialog, "CharacterRight");
        dialog.AddComponent<DialogController>();
        GameObject fusion = World.Child<RectTransform>(canvas, "ConfirmFusionPanel").gameObject;
        World.Child<TextMeshProUGUI>(fusion, "BubbleLeft/ConfirmButton/Text");
        World.Child<TextMeshProUGUI>(fusion, "BubbleLeft/CancelButton/Text");
        fusion.AddComponent<ConfirmFusionPanel>();
        canvas.AddComponent<CommonUi>();
        canvas.SetActive(true);

        // The dialog frame prefab and the confirm window prefab, its button wired as in the Inspector.
        GameObject frame = new GameObject("DialogLikeWindow");
        frame.SetActive(false);
        World.Child<TitanButton>(frame, "CloseButton");
        World.Child<Image>(frame, "CharacterLeft");
        common.GetComponent<Properties>().DialogLikeWindowPrefab = frame;
        GameObject window = new GameObject("ConfirmWindow");
        window.SetActive(false);
        TextMeshProUGUI title = World.Child<TextMeshProUGUI>(window, "BubbleLeft/Title");
        World.Child<TextMeshProUGUI>(window, "BubbleLeft/Text");
        TitanButton confirm = World.Child<TitanButton>(window, "BubbleLeft/ConfirmButton");
        window.AddComponent<DialogLikeWindow>();
        ConfirmWindow confirmWindow = window.AddComponent<ConfirmWindow>();
        confirm.onClick.AddListener(confirmWindow.Confirm);
        window.SetActive(true);
        CommonUi.Instance.AddOverlay(window);
        window.SetActive(false);

        bool confirmed = false;
        ConfirmWindow.Instance.Pop("Quit?", "Really quit?", () => confirmed = true, null);
        Assert.True(window.activeSelf);
        Assert.Equal("Quit?", title.text);
        World.Frames(3);
        confirm.OnPointerClick(new PointerEventData(null));

        Assert.True(confirmed);
        Assert.False(window.activeSelf);
        Assert.False(CommonUi.Instance.IsOverlayOpen());
    }
}
