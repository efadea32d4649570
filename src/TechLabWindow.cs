/*
 * Drives the tech lab window, which switches between three panels: a grid of module build buttons,
 * a part-fusing view and a module detail view. Init must run before the window is first enabled,
 * because OnEnable builds the main grid from the references Init caches. When the grid, cost icons
 * or fuse arrows are rebuilt, the old children are listed first, new objects are taken from the
 * pool, and then the listed ones are returned. Clicking a build button stores the module type and
 * level, hands off to the build menu and hides the window. The build menu later calls back
 * BuildConfirmed or BuildCanceled, and a resource shortfall goes through the premium confirm
 * panel, whose callbacks use the stored values.
 */
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TechLabWindow : MonoBehaviour, BuildConfirmReceiver, ConfirmPremiumPanel.IConfirmPremiumListener {

  public GameObject moduleButtonPrefab;
  public GameObject partCostPrefab;
  public GameObject fuseArrowPrefab;
  public Material uiGrayscaleMaterial;
  public Transform statLinePrefab;

  /// <summary>
  /// Number of part levels. SetCost and SetupFuse loop i from 0 and use level i + 1, so levels run
  /// from 1 to 3.
  /// </summary>
  public const int nbModulePartsLevel = 3;
  private GameObject mainContainer;
  private GameObject fuseContainer;
  private GameObject detailsContainer;
  private Transform mainContainerGrid;
  private Transform fuseContainerGrid;
  private ScrollRect mainGridScrollRect;
  private TextMeshProUGUI moduleCountText;
  private TextMeshProUGUI stardustText;
  private TextMeshProUGUI detailsDescriptionText;
  private TextMeshProUGUI detailsModuleNameText;
  private Transform detailsStatsContainer;
  private Image detailsModuleIcon;
  /// <summary>
  /// Set by BuildModuleClicked and read later by BuildConfirmed and PremiumPaymentConfirmed, after
  /// the build menu calls back.
  /// </summary>
  private int newModuleLevel;
  private RoomType newModuleType;

  // Use this for initialization
  public void Init() {
    // Transform.Find returns null when a path is missing, so each of these paths must match the
    // prefab hierarchy or the chained call throws.
    mainContainer = transform.Find("Window/MainContainer").gameObject;
    fuseContainer = transform.Find("Window/FuseContainer").gameObject;
    detailsContainer = transform.Find("Window/DetailsContainer").gameObject;
    mainContainerGrid = transform.Find("Window/MainContainer/GridContainer/Grid");
    fuseContainerGrid = transform.Find("Window/FuseContainer/FuseArrowContainer");
    mainGridScrollRect = transform.Find("Window/MainContainer/GridContainer").GetComponent<ScrollRect>();
    moduleCountText = transform.Find("Window/MainContainer/Text").GetComponent<TextMeshProUGUI>();
    stardustText = transform.Find("Window/MainContainer/StardustIcon/Amount").GetComponent<TextMeshProUGUI>();
    detailsDescriptionText = transform.Find("Window/DetailsContainer/Description").GetComponent<TextMeshProUGUI>();
    detailsModuleNameText = transform.Find("Window/DetailsContainer/ModuleName").GetComponent<TextMeshProUGUI>();
    detailsStatsContainer = transform.Find("Window/DetailsContainer/Stats");
    detailsModuleIcon = transform.Find("Window/DetailsContainer/ModuleIcon").GetComponent<Image>();
  }

  void OnEnable() {
    SetupMainContainer();
  }

  public void SetupMainContainer() {
    mainContainer.SetActive(true);
    fuseContainer.SetActive(false);
    detailsContainer.SetActive(false);

    // Only room types in the MODULE category get buttons, and their count is also the total shown
    // in the module count text.
    List<RoomType> roomTypes = new List<RoomType>();
    foreach (RoomType type in System.Enum.GetValues(typeof(RoomType))) {
      if (type.GetCategory() != RoomCategory.MODULE) {
        continue;
      }
      roomTypes.Add(type);
    }

    // Remove existing children
    List<GameObject> pooledObjects = new List<GameObject>();
    // The old children are collected before new buttons are parented to the same grid, so only the
    // old ones are returned to the pool below.
    foreach (Transform child in mainContainerGrid) {
      pooledObjects.Add(child.gameObject);
    }

    foreach (RoomType type in roomTypes) {
      UpgradeValue.RoomProperties moduleProperties = RoomPropertiesManager.Instance.GetRoomProperties(type);
      // Index 0 of upgradeValues is skipped, so each button's level matches its array index. For
      // example, a length of 4 gives buttons for levels 1, 2 and 3.
      for (int i = 1; i < moduleProperties.upgradeValues.Length; i++) {
        TitanButton newButton = ObjectPoolManager.Instance.Get(moduleButtonPrefab).GetComponent<TitanButton>();
        newButton.transform.SetParent(mainContainerGrid, false);

        RoomType tempType = type;

        SetupBuildButton(newButton, tempType, moduleProperties, i);
      }
    }

    // Readd to pool
    foreach (GameObject obj in pooledObjects) {
      ObjectPoolManager.Instance.Reset(obj);
    }

    // Setup texts
    Room[] existingRooms = SceneController.Instance.PlayerShip.Rooms;
    int modulesBuild = 0;
    // Counts the module rooms already on the ship for the "built of total" text.
    for (int i = 0; i < existingRooms.Length; i++) {
      if (existingRooms[i].data.roomType.GetCategory() == RoomCategory.MODULE) {
        modulesBuild++;
      }
    }
    moduleCountText.text = string.Format(LocalizationController.instance.Localize("TechLab_ModuleCount"), modulesBuild, roomTypes.Count);
    stardustText.text = PlayerDataManager.Instance.CurrencyBag.stardust.ToString();
    // Waits 0.01 s of scaled time and then puts the scroll view back at its left edge.
    StartCoroutine(SetStartingPositionDelayed());
  }

  private System.Collections.IEnumerator SetStartingPositionDelayed() {
    yield return new WaitForSeconds(0.01f);
    mainGridScrollRect.horizontalNormalizedPosition = 0;
  }

  private void SetupBuildButton(TitanButton button, RoomType type, UpgradeValue.RoomProperties moduleProperties, int upgradeLevel) {
    // Setup icon
    string imageUrl = string.Format("TechLab/Textures/Graphic_{0}{1:00}", type.ToString().EnumNameToCamelCase(), upgradeLevel);
    button.transform.Find("Visual").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(imageUrl);

    // Setup click handler
    button.onClick.RemoveAllListeners();
    button.onClick.AddListener(delegate {
      BuildModuleClicked(type, upgradeLevel);
    });

    button.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = type.GetLocalizedName() + " " + upgradeLevel;
    button.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("RoomDescription_" + type.ToString().EnumNameToCamelCase());

    // Setup upgrade effect
    List<string> statNames;
    // We replaced normal rate effect with the min, keep using this same code for backward compatibility
    float minEffect = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(type, upgradeLevel).minEffectRange * 100);
    // Both bounds are scaled to percentages without sign. For example, 0.05 and 0.10 give "5% -
    // 10%", while bounds within 0.001 of each other show only the minimum.
    float maxEffect = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(type, upgradeLevel).maxEffectRange * 100);
    string percentFormat = "{0:0}%";
    string rateEffect = string.Format(percentFormat, minEffect) +
      (maxEffect - minEffect > 0.001f ? " - " + string.Format(percentFormat, maxEffect) : string.Empty);

    // The ship must have at least one tech lab room, because indexing an empty result throws. The
    // first one found supplies the level used for the stats.
    Room techLabRoom = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB)[0];
    RoomTypeExtensions.FormatStatsForModule(type, upgradeLevel, rateEffect, techLabRoom.data.upgradeLevel,
        out statNames, out List<string> bestValues, out List<string> iconsNames);
    // Only the second stat (index 1) is shown on the button, so the stat lists must have at least
    // two entries.
    button.transform.Find("EffectText").GetComponent<TextMeshProUGUI>().text = "+" + bestValues[1] + " " + statNames[1];
    button.transform.Find("EffectText/Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + iconsNames[1]);
    button.transform.Find("BuildTimeText").GetComponent<TextMeshProUGUI>().text = moduleProperties.upgradeValues[upgradeLevel].upgradeTime.FormatAsDurationStatic();
    button.transform.Find("SizeText").GetComponent<TextMeshProUGUI>().text = string.Format("{0}x{1}", moduleProperties.roomSize.x, moduleProperties.roomSize.y);

    // Setup cost
    int techLabLevel = 0;
    bool alreadyBuilt = false;
    // Finds the tech lab's level and whether any room of this module type exists at any level.
    // Each module type can therefore be built only once. The loop stops early once both answers
    // are known and the tech lab level is above zero.
    foreach (Room room in SceneController.Instance.PlayerShip.Rooms) {
      if (room.data.roomType == RoomType.TECH_LAB) {
        techLabLevel = room.data.upgradeLevel;
      }
      if (room.data.roomType == type) {
        alreadyBuilt = true;
      }
      if (techLabLevel > 0 && alreadyBuilt) {
        break;
      }
    }

    GameObject cantBuildPanel = button.transform.Find("CantBuildPanel").gameObject;
    GameObject costContainer = button.transform.Find("CostContainer").gameObject;
    GameObject effectText = button.transform.Find("EffectText").gameObject;
    // The button is buildable only when the module isn't on the ship yet and the tech lab meets
    // this level's requirement.
    bool canBuild = alreadyBuilt == false && moduleProperties.upgradeValues[upgradeLevel].requirement <= techLabLevel;
    cantBuildPanel.SetActive(!canBuild);
    costContainer.SetActive(canBuild);
    effectText.SetActive(canBuild);
    button.SetInteractable(canBuild);
    if (!canBuild) {
      TextMeshProUGUI tmpTechLab = button.transform.Find("CantBuildPanel/Text").GetComponent<TextMeshProUGUI>();
      if (alreadyBuilt) {
        tmpTechLab.text = LocalizationController.instance.Localize("TechLab_OnlyOne");
      }
      // When both reasons apply, the level-required text replaces the "only one" text because it
      // is set second.
      if (moduleProperties.upgradeValues[upgradeLevel].requirement > techLabLevel) {
        tmpTechLab.text = string.Format(LocalizationController.instance.Localize("TechLab_LevelRequired"), moduleProperties.upgradeValues[upgradeLevel].requirement);
      }
    }
    // Set material for all buttons images
    Image[] tempAllImages = button.GetComponentsInChildren<Image>(true);
    for (int i = 0; i < tempAllImages.Length; i++) {
      // Setting the material to null restores the default material, and disabled buttons get the
      // grayscale one.
      tempAllImages[i].material = canBuild ? null : uiGrayscaleMaterial;
    }

    // Cost to build it
    SetCost(button.transform, moduleProperties.upgradeValues[upgradeLevel]);

    // Info button
    TitanButton infoClickable = button.transform.Find("InfoButton").GetComponent<TitanButton>();
    infoClickable.onClick.RemoveAllListeners();
    // The delegate captures this button's type and level, so the info button opens the details for
    // that exact entry.
    infoClickable.onClick.AddListener(delegate {
      SetupDetails(type, upgradeLevel);
    });
  }

  private void AddCostIconIfNeeded(ModulePartType type, int upgradeLevel, CurrencyBag cost, Transform costContainer) {
    // Part types and levels that the cost doesn't need get no icon at all.
    int totalNeeded = cost.GetPartCount(type, upgradeLevel);
    if (totalNeeded <= 0) {
      return;
    }

    GameObject newIcon = ObjectPoolManager.Instance.Get(partCostPrefab);
    newIcon.transform.Find("Icon").GetComponent<Image>().sprite = type.GetIcon(upgradeLevel);
    int currentPlayerAmount = PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, upgradeLevel);
    int currentPlayerAmountWithFuse = PlayerDataManager.Instance.CurrencyBag.GetPartCountWithFuse(type, upgradeLevel);
    TextMeshProUGUI costText = newIcon.transform.Find("Text").GetComponent<TextMeshProUGUI>();
    // The text shows "have/needed" only when the player lacks the parts outright but fusing lower
    // levels would cover the gap. Otherwise it shows the plain total. For example, with 3 needed,
    // 1 owned and 4 reachable by fusing, it shows "1/3" in white. With only 2 reachable, it shows
    // "3" in the not-enough color.
    if (totalNeeded > currentPlayerAmountWithFuse || totalNeeded <= currentPlayerAmount) {
      costText.text = totalNeeded.ToString();
    } else {
      costText.text = string.Format("{0}/{1}", currentPlayerAmount, totalNeeded);
    }
    costText.color = totalNeeded <= currentPlayerAmountWithFuse ? Color.white : Properties.instance.notEnoughResourcesColor;
    newIcon.transform.SetParent(costContainer, false);
  }

  /// <summary>
  /// Launch the build process for the new module
  /// </summary>
  /// <param name="type">The type of room to build</param>
  public void BuildModuleClicked(RoomType type, int ugpradeLevel) {
    // Passes this window as the confirm receiver, so the build menu later calls BuildConfirmed or
    // BuildCanceled here.
    BuildMenu.Instance.BuildRoomClicked(type, this, ugpradeLevel);
    newModuleLevel = ugpradeLevel;
    newModuleType = type;
    gameObject.SetActive(false);
  }

  #region BuildConfirmReceiver

  /// <summary>
  /// The room type comes from the room currently selected in the world input. The level comes from
  /// the value stored by BuildModuleClicked.
  /// </summary>
  public void BuildConfirmed() {
    CommonUi.Instance.PlayButtonSound();
    CommonUi.Instance.AddWorldFloater(BuildMenu.Instance.BuildConfirmInstance);
    BuildMenu.Instance.BuildConfirmInstance.SetActive(false);
    RoomType tempType = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
    UpgradeValue.RoomProperties moduleProperties = RoomPropertiesManager.Instance.GetRoomProperties(tempType);

    // Test for premium payment
    if (PlayerDataManager.Instance.CanPay(moduleProperties.upgradeValues[newModuleLevel].cost) == false) {
      // Cannot affort normal payment, convert to premium if possible
      CurrencyBag convertedBag = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(moduleProperties.upgradeValues[newModuleLevel].cost, CurrencySink.BUILD_MODULE);
      // The cost shown with the gem price is the full cost with the converted bag removed. The
      // build then waits for PremiumPaymentConfirmed or PremiumPaymentCancelled, and build room
      // mode stays on.
      CurrencyBag partialCost = new CurrencyBag(moduleProperties.upgradeValues[newModuleLevel].cost);
      partialCost.Remove(convertedBag);
      BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
          LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
          convertedBag.gems, partialCost, this, CurrencySink.BUILD_MODULE);
      return;
    }

    // The build menu takes a level one lower than the button level, so a level 1 button passes 0.
    // The flag is false here and true on the premium path.
    BuildMenu.Instance.BuildRoom(tempType, false, newModuleLevel - 1);
    BuildUi.Instance.WorldInput.BuildRoomMode = false;
  }

  public void BuildCanceled() {
    BuildMenu.Instance.BuildCanceled();
  }

  #endregion BuildConfirmReceiver

  private void SetCost(Transform button, UpgradeValue.RoomUpgradeValue upgradeValue) {
    // Uses the same pooling order as the main grid, with one icon per part type and level that the
    // cost needs.
    Transform costContainer = button.transform.Find("CostContainer");
    List<GameObject> pooledObjects = new List<GameObject>();
    foreach (Transform child in costContainer) {
      pooledObjects.Add(child.gameObject);
    }

    CurrencyBag cost = upgradeValue.cost;
    foreach (ModulePartType type in System.Enum.GetValues(typeof(ModulePartType))) {
      for (int i = 0; i < nbModulePartsLevel; i++) {
        AddCostIconIfNeeded(type, i + 1, cost, costContainer);
      }
    }

    // Readd to pool
    foreach (GameObject obj in pooledObjects) {
      ObjectPoolManager.Instance.Reset(obj);
    }
  }

  /// <summary>
  /// Parts button clicked.
  /// </summary>
  public void PartsButtonClicked() {
    SetupFuse();
  }

  private void SetupFuse() {
    fuseContainer.SetActive(true);
    mainContainer.SetActive(false);
    detailsContainer.SetActive(false);

    // Remove existing children
    List<GameObject> pooledObjects = new List<GameObject>();
    // Old arrows are listed before new ones are added so that only they are returned to the pool
    // afterwards.
    foreach (Transform child in fuseContainerGrid) {
      pooledObjects.Add(child.gameObject);
    }

    // Each part type gets one arrow object that holds Part1 to Part3 slots and the fuse buttons
    // between them.
    foreach (ModulePartType type in System.Enum.GetValues(typeof(ModulePartType))) {
      GameObject newArrow = ObjectPoolManager.Instance.Get(fuseArrowPrefab);
      newArrow.transform.SetParent(fuseContainerGrid, false);

      for (int i = 0; i < nbModulePartsLevel; i++) {
        Transform partContainer = newArrow.transform.transform.Find("Part" + (i + 1));
        // A one-part bag is built only to get that part's icon and tooltip. This relies on
        // GetDisplays returning at least one entry.
        CurrencyBag tempBag = new CurrencyBag();
        tempBag.SetPartCount(type, i + 1, 1);
        LootDisplay display = tempBag.GetDisplays()[0];
        partContainer.GetComponent<TitanClickable>().SetText(display.toolTip);
        partContainer.Find("Icon").GetComponent<Image>().sprite = display.icon;
        partContainer.Find("Text").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, i + 1).ToString();

        // Fuse
        if (i < nbModulePartsLevel - 1) {
          TitanButton fuseButton = newArrow.transform.transform.Find("Fuse" + (i + 1)).GetComponent<TitanButton>();
          // Fusing is enabled only when the player owns at least the configured number of parts at
          // this level.
          fuseButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.GetPartCount(type, i + 1) >= GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartsFuse);
          fuseButton.targetGraphic.material = fuseButton.interactable ? null : uiGrayscaleMaterial;
          fuseButton.onClick.RemoveAllListeners();
          ModulePartType tempType = type;
          // Copies of the type and level are taken because the for-loop variable is shared across
          // iterations. A delegate capturing i would see its final value.
          int tempLevel = i + 1;
          fuseButton.onClick.AddListener(delegate {
            FuseClicked(tempType, tempLevel);
          });
        }
      }
    }

    // Readd to pool
    foreach (GameObject obj in pooledObjects) {
      ObjectPoolManager.Instance.Reset(obj);
    }
  }

  /// <summary>
  /// Updates the local bag before the server answers. For example, with a fuse threshold of 3 and 5
  /// level-1 parts, the player is left with 2 level-1 parts and one more level-2 part. The view is
  /// rebuilt right after the request starts.
  /// </summary>
  public void FuseClicked(ModulePartType part, int level) {
    CurrencyBag bag = PlayerDataManager.Instance.CurrencyBag;
    int nbParts = bag.GetPartCount(part, level);
    int neededParts = GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartsFuse;
    if (nbParts < neededParts) {
      MessageSystem.Instance.Message(string.Format(
        LocalizationController.instance.Localize("TechLab_NeedPartsToFuse"), neededParts));
      return;
    }
    bag.SetPartCount(part, level, nbParts - neededParts);
    bag.SetPartCount(part, level + 1, bag.GetPartCount(part, level + 1) + 1);

    StartCoroutine(FuseInternal(part, level));

    // Update UI
    SetupFuse();
  }

  private System.Collections.IEnumerator FuseInternal(ModulePartType part, int level) {
    // On success nothing more happens. On failure the player is told, local data is replaced by
    // the server state, and the fuse view is rebuilt to match it.
    string url = string.Format(Properties.instance.urls.client.fuseModuleParts, part, level);
    TitanWWW www = new TitanWWW(url);
    yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
    if (!www.answer.isSuccess) {
      MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fuse_Parts_Fail"));
      yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
      SetupFuse();
    }
  }

  /// <summary>
  /// Back to main
  /// </summary>
  public void BackClicked() {
    SetupMainContainer();
  }

  /// <summary>
  /// Shows the full stat list for one module level using the same percentage range text as the
  /// build button.
  /// </summary>
  private void SetupDetails(RoomType moduleType, int upgradeLevel) {
    detailsContainer.SetActive(true);
    fuseContainer.SetActive(false);
    mainContainer.SetActive(false);

    string imageUrl = string.Format("TechLab/Textures/Graphic_{0}{1:00}", moduleType.ToString().EnumNameToCamelCase(), upgradeLevel);
    detailsModuleIcon.overrideSprite = ResourceLoader.Instance.Load<Sprite>(imageUrl);
    detailsModuleNameText.text = moduleType.GetLocalizedName();
    detailsDescriptionText.text = LocalizationController.instance.Localize("RoomDescriptionDetailed_" + moduleType.ToString().EnumNameToCamelCase());

    List<string> statNames;
    // We replaced normal rate effect with the min, keep using this same code for backward compatibility
    float minEffect = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(moduleType, upgradeLevel).minEffectRange * 100);
    float maxEffect = Mathf.Abs((float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.ModuleRoomUpgradeValue>(moduleType, upgradeLevel).maxEffectRange * 100);
    string percentFormat = "{0:0}%";
    string rateEffect = string.Format(percentFormat, minEffect) +
      (maxEffect - minEffect > 0.001f ? " - " + string.Format(percentFormat, maxEffect) : string.Empty);

    Room techLabRoom = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB)[0];
    RoomTypeExtensions.FormatStatsForModule(moduleType, upgradeLevel, rateEffect, techLabRoom.data.upgradeLevel,
        out statNames, out List<string> bestValues, out List<string> iconsNames);

    // Remove existing children
    foreach (Transform child in detailsStatsContainer) {
      // Stat lines are created and destroyed directly instead of going through the object pool.
      Destroy(child.gameObject);
    }

    // Add new ones
    for (int i = 0; i < statNames.Count; i++) {
      Transform newLine = Instantiate(statLinePrefab);
      newLine.SetParent(detailsStatsContainer, false);
      newLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = statNames[i];
      newLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = bestValues[i];
      // The upgrade column is cleared because only the current values are shown here.
      newLine.Find("UpgradeValue").GetComponent<TextMeshProUGUI>().text = string.Empty;
      newLine.Find("Icon").GetComponent<Image>().overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + iconsNames[i]);
    }
  }

  #region ConfirmPremiumPanel.IConfirmPremiumListener Support

  /// <summary>Callback from ConfirmPremiumPanel called when Finish Now is confirmed.</summary>
  public void PremiumPaymentConfirmed(CurrencyBag cost) {
    // Uses the stored type and level, while BuildConfirmed reads the type from the selected room.
    BuildMenu.Instance.BuildRoom(newModuleType, true, newModuleLevel - 1);
  }

  /// <summary>Callback from ConfirmPremiumPanel called when Finish Now is cancelled.</summary>
  public void PremiumPaymentCancelled() {
    BuildMenu.Instance.BuildCanceled();
  }

  #endregion // ConfirmPremiumPanel.IConfirmPremiumListener support

  public void CloseClicked() {
    CommonUi.Instance.CloseAllOverlays();
  }
}
