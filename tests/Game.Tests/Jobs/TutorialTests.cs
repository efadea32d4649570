using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class TutorialTests
{
    /// <summary>
    /// The scene's tutorial at the saved stage, as a start at that stage holds it (the sample
    /// player's start, past the tutorial, tore it down).
    /// </summary>
    private static TutorialController Tutorial(TutorialController.TutorialState stage)
    {
        PlayerDataManager.Instance.SetTutorialStage(stage);
        return Object.Instantiate(LoadedGame.Prefab("Tutorial")).GetComponent<TutorialController>();
    }

    private static TutorialController ResumeTutorial(TutorialController.TutorialState stage)
    {
        TutorialController tutorial = Tutorial(stage);
        Assert.Equal(stage, tutorial.Init());
        return tutorial;
    }

    private static void WaitForDialog(string text)
    {
        World.RunUntil(() => DialogController.Instance.transform.Find("BubbleLeft/Text").GetComponent<TextMeshProUGUI>().text == text);
    }

    [Fact]
    public void ResumedFirstBuildSendsThePlayerToTheStarmapAndSavesTheSecondFightStage()
    {
        World.Reset();
        LoadedGame.Load();
        // Three heroes: the free draw is done, so the tutorial resumes after the gacha with the hunt dialog.
        TutorialController tutorial = ResumeTutorial(TutorialController.TutorialState.FIRST_BUILD);
        TitanButton home = StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>();
        WaitForDialog("Time to hunt: open the starmap.");
        DialogController.Instance.Clicked();
        Transform map = BuildUi.Instance.transform.Find("MapButton");
        World.RunUntil(() => map.GetComponent<TutoClickListener>() != null);
        Assert.False(BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().interactable);
        int saves = World.Server.Requests.Count(r => r == "GET /client/setTutorialState?stage=2");
        World.Frames(60); // a tap comes after the loading screen has gone and scene switches reopened
        foreach (IPointerClickHandler handler in map.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(new PointerEventData(EventSystem.current));
        World.RunUntil(() => World.Server.Requests.Count(r => r == "GET /client/setTutorialState?stage=2") > saves && SceneController.Instance.CurrentScene == Scene.STARMAP && !home.interactable);

        Assert.Equal(TutorialController.TutorialState.SECOND_FIGHT, tutorial.CurrentState);
        Assert.Equal(TutorialController.TutorialState.SECOND_FIGHT, PlayerDataManager.Instance.TutorialState);
    }

    [Fact]
    public void TheSecondBuildEndsOnceThePlayerHasEnteredAName()
    {
        World.Reset();
        LoadedGame.Load();
        // The bridge is already upgraded, so the tutorial resumes at the name step.
        TutorialController tutorial = ResumeTutorial(TutorialController.TutorialState.SECOND_BUILD);
        WaitForDialog("Well done! Now tell me your name, captain.");
        DialogController.Instance.Clicked();
        World.RunUntil(() => CommonUi.Instance.OverlayContainer.GetComponentInChildren<NameEntryWindow>() != null);

        int renames = PlayerTests.Count("POST /client/renamePlayer"), saves = PlayerTests.Count("GET /client/setTutorialState?stage=4"), maps = PlayerTests.Count("GET /client/getStarmap");
        PlayerTests.EnterName("Orion");
        WaitForDialog("Welcome aboard, captain!");
        DialogController.Instance.Clicked();
        // The tutorial's teardown ends by reloading the map that it had trimmed.
        World.RunUntil(() => PlayerTests.Count("GET /client/setTutorialState?stage=4") > saves && PlayerTests.Count("GET /client/getStarmap") > maps);

        Assert.Equal(renames + 1, PlayerTests.Count("POST /client/renamePlayer"));
        Assert.Equal(TutorialController.TutorialState.DONE, tutorial.CurrentState);
        Assert.Equal(TutorialController.TutorialState.DONE, PlayerDataManager.Instance.TutorialState);
    }

    [Theory]
    [InlineData(TutorialController.TutorialState.SECOND_FIGHT, 1)]
    [InlineData(TutorialController.TutorialState.SECOND_BUILD, 4)]
    public void UntilTheSecondFightIsWonTheSyncedStarmapOffersOnlyTheTutorialFight(TutorialController.TutorialState stage, int encounters)
    {
        World.Reset();
        LoadedGame.Load();
        Tutorial(stage);
        MapState before = PlayerDataManager.Instance.MapState;
        PlayerDataManager.Instance.SyncMapState();
        World.RunUntil(() => PlayerDataManager.Instance.MapState != before);

        MapState map = PlayerDataManager.Instance.MapState;
        Assert.Equal(encounters, map.discoveredRegions.Values.SelectMany(r => r).Count(l => l.encounter != null));
        Assert.NotNull(map.discoveredRegions["region-home"][0].encounter);
        Assert.Equal(encounters > 1, map.eventState != null);
    }

    // Player level 5 with three heroes; hero-1 (2 of 3 stars, level 3 of 6) can still grow and evolve.
    // The fusion tutorial comes first; the evolution tutorial follows once it is done.
    [Theory]
    [InlineData(false, false, 5, 3, "", true, false)] // at the minimum level and the slot limit
    [InlineData(true, false, 5, 3, "", false, true)]
    [InlineData(true, true, 5, 3, "", false, false)]
    [InlineData(false, false, 6, 3, "", false, false)] // below the minimum level
    [InlineData(true, false, 6, 3, "", false, false)]
    [InlineData(false, false, 5, 2, "", false, false)] // more heroes than slots
    [InlineData(true, false, 5, 2, "", false, false)]
    [InlineData(false, false, 5, 3, "level", false, false)] // every hero at his max level
    [InlineData(true, false, 5, 3, "stars", false, false)] // every hero at his max stars
    public void MiniTutorialsAreOfferedWhenTheirConditionsHold(bool fusionDone, bool evolutionDone, int minLevel, int slots, string atMax, bool fusion, bool evolution)
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager.Instance.FusionTutorialDone = fusionDone;
        PlayerDataManager.Instance.EvolutionTutorialDone = evolutionDone;
        GameSettings.HeroSettings settings = GameSettingsManager.Instance.GameSettings.heroSettings;
        settings.fusionMinPlayerLevel = settings.evolutionMinPlayerLevel = minLevel;
        settings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots = slots;
        foreach (Hero hero in HeroSelectionLine.Instance.HeroInventory)
        {
            if (atMax == "level") hero.data.xp = settings.levelProgression[hero.GetMaxLevel()].requiredXpAbs;
            if (atMax == "stars") hero.data.currentStars = hero.GetHeroType().maxStars;
        }

        Assert.Equal(fusion, FusionTutorial.MustDoFusionTutorial());
        Assert.Equal(evolution, EvolutionTutorial.MustDoEvolutionTutorial());
    }
}
