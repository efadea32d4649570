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

    // A newcomer (level 1, tutorial stage 0) starts in the scripted first fight; he wins it by
    // tapping where the arrow points, leaves for the starmap and goes home from there.
    [Fact]
    public void ANewcomerWinsTheFirstFightAndGoingHomeSavesTheFirstBuildStage()
    {
        World.WithAnswer("client/getPlayer.json", player => player.Replace("\"level\": 5", "\"level\": 1").Replace("\"tutorialStage\": 4", "\"tutorialStage\": 0"), () =>
        {
            World.Reset();
            LoadedGame.Load();
            Assert.Equal(Scene.FIGHT, SceneController.Instance.CurrentScene);
            System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (text, stack, type) => { if (type == LogType.Error || type == LogType.Exception) errors.Add(text); };
            World.RunUntil(() => PlayerTests.Count("GET /client/setTutorialState?stage=1") > 0 || PlayFirstFight(), 60f);

            Assert.Empty(errors);
            Assert.True(FightController.Instance.Victory);
            Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
            Assert.Equal(TutorialController.TutorialState.FIRST_BUILD, PlayerDataManager.Instance.TutorialState);
        });
    }

    // One move of the player: reads the dialog on, taps the enemy room or the starmap location that
    // the arrow points at, or leaves the won fight. Always false.
    private static bool PlayFirstFight()
    {
        Transform world = FightUi.Instance.transform.Find("FightWorldInput"), leave = FightUi.Instance.endGamePanel.goToStarmapButton.transform;
        Room target = SceneController.Instance.EnemyShip.Rooms.FirstOrDefault(r => r.UiFloater.GetComponentInChildren<TutoArrowTwean>() != null);
        if (DialogController.Instance.gameObject.activeSelf) DialogController.Instance.Clicked();
        else if (target != null && world.GetComponent<TutoClickListener>() != null) Tap(world, CameraControl.Instance.Camera.WorldToScreenPoint(target.Center));
        else if (leave.gameObject.activeInHierarchy) Tap(leave, Vector2.zero);
        else if (SceneController.Instance.CurrentScene == Scene.STARMAP && !SceneController.Instance.LoadingScene)
        {
            StarmapUi.Instance.Locations.FirstOrDefault(l => l.Floater != null && l.Floater.GetComponentInChildren<TutoArrowTwean>() != null)?.Floater.GetComponent<LocationFloater>().Clicked();
        }
        return false;
    }

    private static void Tap(Transform target, Vector2 position)
    {
        PointerEventData tap = new PointerEventData(EventSystem.current) { position = position };
        foreach (IPointerDownHandler handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(tap);
        foreach (IPointerUpHandler handler in target.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(tap);
        foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(tap);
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
        Tap(map, Vector2.zero);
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

    // A second rocket room and an unplaced rocket hero start the hero selection tutorial on the
    // starmap: the player attacks the weakest target, puts the hero in the marked slot and is left
    // with the attack button and every slot open.
    [Fact]
    public void TheHeroSelectionTutorialEndsWithTheAttackButtonShownAndTheSlotsOpen()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager.Instance.HeroSelectionTutorialDone = false;
        SceneController.Instance.PlayerShip.BuildNewRoom(new RoomData { roomId = "room-rocket-2", roomType = RoomType.ROCKET, upgradeLevel = 1, buildFinished = true });
        HeroTests.WinFourthHero();
        SceneController.Instance.SwitchToStarmapScene();
        WaitForDialog("Pick the weakest target on the starmap.");
        DialogController.Instance.Clicked();
        World.Frames(60);
        Assert.True(StarmapUi.Instance.Locations.Single(l => l.gameObject.activeSelf && l.data.locationType == StarmapLocationType.AI).Clicked());
        WaitForDialog("Put a hero in your team before the fight.");
        DialogController.Instance.Clicked();
        World.Frames(60);
        Transform slots = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        Tap(slots.Cast<Transform>().Single(slot => slot.GetComponent<TutoClickListener>()), Vector2.zero);
        World.Frames(10);
        Tap(HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true).Single(card => card.GetComponent<TutoClickListener>()).transform, Vector2.zero);
        WaitForDialog("Your team is ready. Good hunting!");
        DialogController.Instance.Clicked();
        World.Frames(120);

        Assert.Contains("hero-4", SceneController.Instance.PlayerShip.GetActiveHeroes().Select(hero => hero.GetHeroId()));
        Assert.True(FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject.activeSelf);
        Assert.All(slots.Cast<Transform>(), slot => Assert.True(slot.GetComponent<TitanButton>().interactable));
        Assert.True(StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().interactable);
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
