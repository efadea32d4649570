using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class TutorialTests
{
    [Fact]
    public void ResumedFirstBuildSendsThePlayerToTheStarmapAndSavesTheSecondFightStage()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager.Instance.SetTutorialStage(TutorialController.TutorialState.FIRST_BUILD);
        // The buttons the tutorial locks and unlocks, as the scene's prefabs hold them.
        foreach (string path in new[] { "VerticalAlignment/Premium/PremiumPanel", "VerticalAlignment/BasicResources/BuilderPanel", "VerticalAlignment/ShopButton" }) World.Child<TitanButton>(ResourcesPanel.Instance.gameObject, path);
        foreach (string path in new[] { "MapButton", "CommanderButton", "GachaButton", "BuildButton" }) World.Child<TitanButton>(BuildUi.Instance.gameObject, path);
        foreach (Transform button in EditRoomPanel.Instance.transform.Find("Buttons")) World.Child<TitanButton>(EditRoomPanel.Instance.gameObject, "Buttons/" + button.name);
        TitanButton home = World.Child<TitanButton>(StarmapUi.Instance.gameObject, "HomeButton");
        GameObject ui = new GameObject("TutorialUi");
        World.Child<TextMeshProUGUI>(ui, "Bar/Text");
        GameObject holder = new GameObject("Tutorial");
        World.Child<TutoArrowTwean>(holder, "Arrow");
        TutorialController tutorial = holder.AddComponent<TutorialController>();
        tutorial.tutorialUiPrefab = ui.transform;

        // Three heroes: the free draw is done, so the tutorial resumes after the gacha with the hunt dialog.
        Assert.Equal(TutorialController.TutorialState.FIRST_BUILD, tutorial.Init());
        World.RunUntil(() => DialogController.Instance.transform.Find("BubbleLeft/Text").GetComponent<TextMeshProUGUI>().text == "Time to hunt: open the starmap.");
        DialogController.Instance.Clicked();
        Transform map = BuildUi.Instance.transform.Find("MapButton");
        World.RunUntil(() => map.GetComponent<TutoClickListener>() != null);
        Assert.False(BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().interactable);
        int saves = World.Server.Requests.Count(r => r == "GET /client/setTutorialState");
        World.Frames(60); // a tap comes after the loading screen has gone and scene switches reopened
        foreach (IPointerClickHandler handler in map.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(new PointerEventData(EventSystem.current));
        World.RunUntil(() => World.Server.Requests.Count(r => r == "GET /client/setTutorialState") > saves && SceneController.Instance.CurrentScene == Scene.STARMAP && !home.interactable);

        Assert.Equal(TutorialController.TutorialState.SECOND_FIGHT, tutorial.CurrentState);
        Assert.Equal(TutorialController.TutorialState.SECOND_FIGHT, PlayerDataManager.Instance.TutorialState);
    }
}
