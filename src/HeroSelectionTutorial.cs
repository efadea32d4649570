/*
 * Runs a guided tutorial that steers the player to attack the weakest AI location on the starmap
 * and put a rocket hero into the last combat slot before the fight starts. Init starts
 * InitDelayed, which waits for popups, a server request and the starmap scene, then hides the
 * other locations. It attaches one-shot listener components whose callbacks chain the steps:
 * FightSetup, PlayDialogueAfterEnteringFightScene, PreAssignHeroDialogEnd, HeroSelectionProgress,
 * EndDialougue and PostAssignHeroDialogEndOfTutorial. The shared arrow transform and
 * lowestPowerLocation carry state between these callbacks. MustDoHeroSelectionTutorial is the
 * separate static check for whether the tutorial applies at all.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class HeroSelectionTutorial : MonoBehaviour
{
    /// <summary>
    /// Points to the most recently initialized tutorial; set in Init.
    /// </summary>
    public static HeroSelectionTutorial Instance { get; private set; }

    private class ServerAnswer
    {
        public Loot loot;
        public string fusionDestinationId;
    }

    Transform arrow;
    List<TitanButton> disabledButtons;
    List<string> startingHeroIds;
    string fusionDestinationId;
    StarmapLocation lowestPowerLocation;

    public void Init()
    {
        Instance = this;
        // The coroutine is started on the scene controller rather than on this component, so its
        // lifetime follows that object.
        SceneController.Instance.StartCoroutine(InitDelayed());
        Analytics.DeltaTrackMiniTutorial("HeroSelectionTutorial");
    }

    IEnumerator InitDelayed()
    {
        // Polls once per frame until the common UI reports that its automatic popups are finished,
        // so the tutorial does not open over them.
        while (!CommonUi.Instance.AutoPopDone())
        {
            yield return new WaitForEndOfFrame();
        }

        string url = Properties.instance.urls.client.heroes.heroSelectionTutorial;

        TitanWWW www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

        // On failure an error window is shown and the exception ends the coroutine, so the done
        // flag below is not set.
        if (!www.answer.isSuccess)
        {
            ErrorWindow.PopError("Error in hero Selection Tutorial");
            throw new TitanException("Error in hero Selection Tutorial");
        }

        while (SceneController.Instance.CurrentScene != Scene.STARMAP)
        {
            yield return new WaitForEndOfFrame();
        }

        // The flag is set before any step is shown, so from here on MustDoHeroSelectionTutorial
        // returns false.
        PlayerDataManager.Instance.HeroSelectionTutorialDone = true;

        //Starmap part
        arrow = Instantiate(Properties.instance.tutorialArrowPrefab).transform;
        // This instance is used as a template: setArrowAfterFirstDialogue places a copy of it, and
        // the later steps move this one onto the slot and the hero card.
        arrow.SetParent(null, false);

        StarmapLocation[] starMapLocations = StarmapUi.Instance.Locations;

        // Starting at int.MaxValue lets the first qualifying location win. Because the comparison
        // is strict, ties keep the earlier location; for powers 120, 80, 80 the first 80 is
        // chosen.
        int minimumPower = int.MaxValue;
        // Home stays locked until PostAssignHeroDialogEndOfTutorial or the early exit below
        // unlocks it.
        StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(false);
        foreach (var location in starMapLocations)
        {
            if (location.Floater != null && location.data.locationType == StarmapLocationType.AI &&
                location.PlayerSpecificData.encounter.power < minimumPower)
            {
                lowestPowerLocation = location;
                minimumPower = location.PlayerSpecificData.encounter.power;
            }
        }

        // If no location qualified, lowestPowerLocation is null, so home is unlocked and the
        // flow stops; MustDoHeroSelectionTutorial only checks for an attackable encounter, not
        // for a floater.
        if (lowestPowerLocation == null)
        {
            StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);
            Destroy(arrow.gameObject);
            yield break;
        }

        // Every location except the target and home is hidden, which leaves the target as the only
        // AI location on screen.
        foreach (var location in starMapLocations)
        {
            if (!location.LocationIDEquals(lowestPowerLocation.data.locationId))
            {
                if (location.data.locationType != StarmapLocationType.HOME)
                {
                    location.gameObject.SetActive(false);
                }
                else
                {
                    // The home marker stays visible, but it loses its LocationFloater behaviour
                    // and its collider.
                    location.Floater.gameObject.SetActive(true);
                    Destroy(location.Floater.GetComponent<LocationFloater>());
                    location.GetComponent<BoxCollider>().enabled = false;
                }
            }
        }

        // The listener fires once the attack floater opens for this location, and FightSetup then
        // continues the flow.
        lowestPowerLocation.gameObject.AddComponent<TutoLocationSelectListener>().Init("Starmap-LocationSelected", FightSetup);
        // The arrow and camera focus appear only after the intro dialog has closed.
        DialogController.Instance.PlayDialog("DIALOG_HERO_SELECTION_INTRO", Properties.instance.characters.luna, () => setArrowAfterFirstDialogue());
    }

    private void FightSetup(UnityEngine.Object sender, string message)
    {
        Destroy(sender);
        // Presses fight on the player's behalf, then waits for the FIGHT scene to load before the
        // next dialog.
        AttackFloater.Instance.FightClicked();
        gameObject.AddComponent<TutoSceneListener>().Init(Scene.FIGHT, "SecondFight-SceneLoaded", PlayDialogueAfterEnteringFightScene);
    }

    private void setArrowAfterFirstDialogue()
    {
        // Places a clone on the target's floater, which keeps the unparented template free for the
        // later steps.
        var flagArrow = Instantiate(arrow);
        flagArrow.SetParent(lowestPowerLocation.Floater.transform, false);
        CameraControl.Instance.CenterOnPos(lowestPowerLocation.Floater.transform.position);
    }

    void PlayDialogueAfterEnteringFightScene(UnityEngine.Object sender, string message)
    {
        // TutoSceneListener calls back on every frame while the scene matches, so destroying it
        // here is what makes this step run only once.
        Destroy(sender);
        DialogController.Instance.PlayDialog("DIALOG_PREASSIGN", Properties.instance.characters.luna, PreAssignHeroDialogEnd);
    }

    void PreAssignHeroDialogEnd()
    {
        FightHeroSelectionUI.Instance.gameObject.SetActive(true);
        Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        Transform enemyHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid");

        // Selects the last combat slot. With 3 normal slots and 1 premium slot, index is 3 + 1 - 1
        // = 3, the fourth child. If index is at least childCount, no slot gets the arrow or the
        // listener.
        int index = PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots - 1;
        for (int i = 0; i < enemyHeroGrid.childCount; i++)
        {

            FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);

        }
        for (int i = 0; i < playerHeroGrid.childCount; i++)
        {
            if (i == index)
            {
                Transform slot = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i);
                arrow.SetParent(slot, false);
                slot.gameObject.AddComponent<TutoClickListener>().Init("SecondFight-SlotClicked", HeroSelectionProgress);
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
            }
            else
            {
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
            }
        }

        GameObject attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject;
        attackButton.SetActive(false);
        // The attack button is hidden until a hero is assigned. If anything shows it again, the
        // enable listener calls UiEnabledNeedToDisableEverythingAgain. The null check stops a
        // second listener from being added when this method runs again.
        if (attackButton.GetComponent<TutoEnableListener>() == null)
        {
            attackButton.AddComponent<TutoEnableListener>().Init("attackButtonEnabled", UiEnabledNeedToDisableEverythingAgain);
        }

        //disable Starmap button
        FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(false);
    }

    /// <summary>
    /// Repeats the lock from PreAssignHeroDialogEnd without adding the arrow or a listener again,
    /// and hides the attack button once more.
    /// </summary>
    void UiEnabledNeedToDisableEverythingAgain(UnityEngine.Object sender, string message)
    {
        Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        Transform enemyHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid");

        int index = PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots - 1;
        for (int i = 0; i < enemyHeroGrid.childCount; i++)
        {
            FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
        }
        for (int i = 0; i < playerHeroGrid.childCount; i++)
        {
            if (i == index)
            {
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
            }
            else
            {
                FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
            }
        }

        FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject.SetActive(false); //no attack button before hero assignment
    }

    /// <summary>
    /// Runs after the highlighted slot is clicked. It locks both grids and world input so that only
    /// one hero card can be chosen.
    /// </summary>
    void HeroSelectionProgress(UnityEngine.Object sender, string message)
    {
        Destroy(sender);

        //disable world object input
        FightHeroSelectionUI.Instance.GetComponentInChildren<ScoutWorldInput>().enabled = false;

        Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        Transform enemyHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid");

        for (int i = 0; i < playerHeroGrid.childCount; i++)
        {
            FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
        }

        for (int i = 0; i < enemyHeroGrid.childCount; i++)
        {
            FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
        }

        //Show only the rocket hero

        string heroId = string.Empty;
        // Finds the first rocket hero in the inventory that is not active on the ship, the same
        // condition MustDoHeroSelectionTutorial checks.
        foreach (var hero in HeroSelectionLine.Instance.HeroInventory)
        {
            if (hero.GetHeroType().roomType == RoomType.ROCKET && !SceneController.Instance.PlayerShip.GetActiveHeroes().Contains(hero))
            {
                heroId = hero.GetHeroId();
                break;
            }
        }

        // Passing true also returns cards on inactive objects, so hidden cards get locked as well.
        HeroCard[] heroCards = HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
        foreach (var heroCard in heroCards)
        {
            // Every other card is locked and greyed by swapping the material on all of its images.
            // The matching card gets the arrow and the listener that ends the tutorial.
            if (heroCard.hero.GetHeroId() != heroId)
            {
                heroCard.GetComponent<TitanButton>().SetInteractable(false);
                foreach (var im in heroCard.gameObject.GetComponentsInChildren<Image>())
                {
                    im.material = BuildUi.Instance.uiGrayscaleMaterial;
                }
            }
            else
            {
                arrow.transform.SetParent(heroCard.transform, false);
                heroCard.gameObject.AddComponent<TutoClickListener>().Init("SecondFight-HeroAssigned", EndDialougue);
            }
        }
        HeroSelectionLine.Instance.transform.Find("Content/Grid/InventoryLimit/AddSlotsButton").gameObject.SetActive(false);
    }

    void EndDialougue(UnityEngine.Object sender, string message)
    {
        Destroy(sender);
        DialogController.Instance.PlayDialog("DIALOG_HERO_SELECTION_END", Properties.instance.characters.luna, PostAssignHeroDialogEndOfTutorial);
    }

    /// <summary>
    /// Reverses the locks set during the tutorial: the starmap and home buttons, the floater
    /// background, world input, both grids, all hero cards and the attack button.
    /// </summary>
    void PostAssignHeroDialogEndOfTutorial()
    {
        FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(true);
        StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);

        AttackFloater.Instance.transform.Find("Background").gameObject.SetActive(true);
        FightHeroSelectionUI.Instance.GetComponentInChildren<ScoutWorldInput>(true).enabled = true;
        CommonUi.Instance.SwitchOverlay(FightHeroSelectionUI.Instance.gameObject);
        Transform attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton");
        // DestroyImmediate removes the enable listener before the attack button is shown again
        // below. With a deferred Destroy, its OnEnable would still fire and lock the UI again.
        DestroyImmediate(attackButton.GetComponent<TutoEnableListener>());

        arrow.SetParent(null, false);

        Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
        Transform enemyHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid");

        for (int i = 0; i < playerHeroGrid.childCount; i++)
        {
            FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
        }

        for (int i = 0; i < enemyHeroGrid.childCount; i++)
        {
            FightHeroSelectionUI.Instance.transform.Find("Enemy/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
        }

        HeroCard[] heroCards = HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
        foreach (var heroCard in heroCards)
        {
            heroCard.GetComponent<TitanButton>().SetInteractable(true);
        }
        attackButton.gameObject.SetActive(true);
        attackButton.GetComponent<TitanButton>().SetInteractable(true);
    }

    /// <summary>
    /// Applies every condition in turn and returns at the first failure. The tutorial must not be
    /// done yet, the inventory must exist and be within the slot limit, and an inactive rocket hero
    /// must exist. There must also be a free built rocket room, an AI location with an encounter,
    /// and enough uranium for a battle.
    /// </summary>
    public static bool MustDoHeroSelectionTutorial()
    {
        if (PlayerDataManager.Instance.HeroSelectionTutorialDone) return false;
        if (HeroSelectionLine.Instance.HeroInventory == null) return false;
        // The inventory may fill its slots but not exceed them: with 6 slots, 6 heroes pass and 7
        // fail.
        if (HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots) return false;
        bool haveRocketHeroInInventory = false;
        int placedRocketHero = 0;
        foreach (var hero in HeroSelectionLine.Instance.HeroInventory)
        {
            if (hero.GetHeroType().roomType == RoomType.ROCKET && !SceneController.Instance.PlayerShip.GetActiveHeroes().Contains(hero))
            {
                haveRocketHeroInInventory = true;
            }
            else if(hero.GetHeroType().roomType == RoomType.ROCKET)
            {
                ++placedRocketHero;
            }
        }
        if (!haveRocketHeroInInventory) return false;

        bool enoughRocketSlots = false;
        int builtRocketRoom = 0;
        foreach (var room in SceneController.Instance.PlayerShip.Rooms)
        {
            if (room.data.roomType == RoomType.ROCKET && room.data.buildFinished)
            {
                ++builtRocketRoom;
            }
            // The check runs after each room, so the loop stops as soon as built rocket rooms
            // outnumber placed rocket heroes. With 1 placed hero, it succeeds at the second
            // finished rocket room.
            if (builtRocketRoom > placedRocketHero)
            {
                enoughRocketSlots = true;
                break;
            }
        }
        if (!enoughRocketSlots) return false;

        bool foundLocation = false;
        // While the starmap UI or its locations are absent, no location can be found and the check
        // fails.
        if (StarmapUi.Instance != null && StarmapUi.Instance.Locations != null)
        {
            var locations = StarmapUi.Instance.Locations;
            foreach (var location in locations)
            {
                if (location.data.locationType == StarmapLocationType.AI && location.PlayerSpecificData != null && location.PlayerSpecificData.encounter != null)
                {
                    foundLocation = true;
                    break;
                }
            }
        }
        if (!foundLocation) return false;

        // The battle cost from the current progression data is checked as a uranium amount.
        if (!PlayerDataManager.Instance.CanPay(new CurrencyBag() { uranium = PlayerDataManager.Instance.GetCurrentPlayerProgressionData().battleCost }))
        {
            return false;
        }



        return true;
    }
}
