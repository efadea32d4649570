/*
 * Runs an armory research screen with a grid view and a details view. Init builds one grid button
 * per ArmoryResearchType value and caches the detail widgets. SetupGrid refreshes every button
 * from the ship's research levels and the per-level upgrade table, and a button click opens
 * SetupDetails. From the upgrade view, research starts with coins, with gems covering missing
 * coins, or instantly with gems. The gem paths wait on a confirm-premium panel whose callbacks
 * come back here. Each path pays and starts locally, closes the overlays, then tells the server in
 * a coroutine; the handlers read selectedType, so details must have been opened first.
 */
using ExtensionMethods;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Serves as the confirm-premium listener for the coin-shortfall path; the instant path uses the
/// nested InstantUpgradeListener so that the two confirmations reach different handlers.
/// </summary>
public class ArmoryWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    public GameObject armoryButtonPrefab;
    /// <summary>
    /// Swapped onto each grid button's Background image: enabled when the next level is affordable
    /// in principle, disabled when maxed or locked by armory level.
    /// </summary>
    public Sprite buttonBackgroundEnabled;
    public Sprite buttonBackgroundDisabled;
    public Transform upgradeLinePrefab;

    /// <summary>
    /// Filled by Init from fixed child paths, so Init must run before SetupGrid or any details
    /// method.
    /// </summary>
    private GameObject gridContainer;
    private GameObject detailsContainer;
    private GameObject detailsInfoContainer;
    private GameObject detailsUpgradeContainer;

    private TextMeshProUGUI detailsInfoDescription;


    private Transform detailsUpgradeValues;
    private GameObject detailsUpgradePossible;
    private GameObject detailsUpgradeImpossible;
    private TextMeshProUGUI detailsUpgradeImpossibleReason;
    private TextMeshProUGUI detailsUpgradeCoinCost;
    private TextMeshProUGUI detailsUpgradeGemCost;
    private TextMeshProUGUI detailsUpgradeDuration;

    private Image detailsVisual;
    private TextMeshProUGUI detailsLevel;

    /// <summary>
    /// One grid button per research type, created once in Init and reused by every SetupGrid
    /// refresh.
    /// </summary>
    private Dictionary<ArmoryResearchType, GameObject> buttons;

    /// <summary>
    /// Research last opened in the details view; the start handlers and both premium callbacks act
    /// on this value.
    /// </summary>
    private ArmoryResearchType selectedType;

    /// <summary>
    /// Chooses which server endpoint StartResearchInternal calls and whether a finish notification
    /// is scheduled.
    /// </summary>
    private enum ReseachStartType
    {
        NORMAL,
        INSTANT,
        COMPLETE_WITH_GEMS
    }

    /// <summary>
    /// Every lookup uses a hard-coded child path, so a renamed child makes Find return null and the
    /// chained call throws. A second call would instantiate another full set of buttons into the
    /// grid, since the dictionary is recreated but old buttons are not removed.
    /// </summary>
    public void Init()
    {
        gridContainer = transform.Find("Window/ResearchGrid").gameObject;
        detailsContainer = transform.Find("Window/ResearchDetails").gameObject;

        detailsVisual = transform.Find("Window/ResearchDetails/Common/Visual").GetComponent<Image>();
        detailsLevel = transform.Find("Window/ResearchDetails/Common/Level").GetComponent<TextMeshProUGUI>();
        detailsUpgradeValues = transform.Find("Window/ResearchDetails/Common/UpgradeValues");

        detailsInfoContainer = transform.Find("Window/ResearchDetails/Info").gameObject;
        detailsInfoDescription = transform.Find("Window/ResearchDetails/Info/Description").GetComponent<TextMeshProUGUI>();

        detailsUpgradeContainer = transform.Find("Window/ResearchDetails/Upgrade").gameObject;
        detailsUpgradePossible = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible").gameObject;
        detailsUpgradeImpossible = transform.Find("Window/ResearchDetails/Upgrade/UpgradeImpossible").gameObject;
        // Takes the first text component under UpgradeImpossible, with inactive children included
        // because that panel may be hidden at this point.
        detailsUpgradeImpossibleReason = detailsUpgradeImpossible.GetComponentsInChildren<TextMeshProUGUI>(true)[0];
        detailsUpgradeCoinCost = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/CoinPanel/Text").GetComponent<TextMeshProUGUI>();
        detailsUpgradeGemCost = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/PremiumCurrencyPanel/Text").GetComponent<TextMeshProUGUI>();
        detailsUpgradeDuration = transform.Find("Window/ResearchDetails/Upgrade/UpgradePossible/UpgradeNormalButton/Text").GetComponent<TextMeshProUGUI>();

        buttons = new Dictionary<ArmoryResearchType, GameObject>();
        Transform gridTr = transform.Find("Window/ResearchGrid/Grid");
        foreach (ArmoryResearchType researchType in System.Enum.GetValues(typeof(ArmoryResearchType)))
        {
            GameObject researchButton = Instantiate(armoryButtonPrefab);
            researchButton.transform.SetParent(gridTr, false);
            Image researchIcon = researchButton.transform.Find("Icon").GetComponent<Image>();
            // Gives each icon its own material instance, so a material change on one button does
            // not reach the others through a shared material.
            researchIcon.material = new Material(researchIcon.material);
            buttons.Add(researchType, researchButton);
            researchIcon.sprite = ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + researchType.ToString().EnumNameToCamelCase());

            Button button = researchButton.GetComponent<Button>();
            // Each closure captures its own copy of this iteration's type, so every button opens
            // details for its own research.
            ArmoryResearchType temp = researchType;
            // The main button opens the upgrade view; the info button below opens the description
            // view for the same research.
            button.onClick.AddListener(() => SetupDetails(temp, true));

            Button infoButton = button.transform.Find("InfoButton").GetComponent<Button>();
            infoButton.onClick.AddListener(() => SetupDetails(temp, false));
        }
    }

    /// <summary>
    /// Shows the grid and hides details, then puts each button into one of three states: maxed,
    /// locked by armory level, or purchasable with its coin cost.
    /// </summary>
    public void SetupGrid()
    {
        gridContainer.SetActive(true);
        detailsContainer.SetActive(false);

        Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> researchArmoryData = ArmoryManager.GetResearchArmoryData();
        int armoryLevel = SceneController.Instance.PlayerShip.ShipController.GetArmoryUpgradeLevel();

        foreach (ArmoryResearchType researchType in System.Enum.GetValues(typeof(ArmoryResearchType)))
        {
            GameObject researchButton = buttons[researchType];
            TitanButton titanButton = researchButton.GetComponent<TitanButton>();
            Image researchBackground = researchButton.transform.Find("Background").GetComponent<Image>();
            TextMeshProUGUI researchCost = researchButton.transform.Find("Cost").GetComponent<TextMeshProUGUI>();
            TextMeshProUGUI researchRequirement = researchButton.transform.Find("Requirement").GetComponent<TextMeshProUGUI>();
            Image researchIcon = researchButton.transform.Find("Icon").GetComponent<Image>();

            // A missing ArmoryUpgrades dictionary or a missing key both count as level 0, not
            // researched.
            int researchLevel = 0;
            if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(researchType))
            {
                researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[researchType];
            }

            // Upgrade arrays are indexed by level and the next upgrade lives at researchLevel + 1,
            // so the last index is the max. Example: Length 4 gives levels 0 to 3, and at level 3
            // the button shows max level and is disabled.
            if (researchLevel >= researchArmoryData[researchType].Length - 1)
            {
                researchCost.gameObject.SetActive(false);
                researchRequirement.gameObject.SetActive(true);
                researchRequirement.text = LocalizationController.instance.Localize("Armory_MaxLevel");

                researchBackground.sprite = buttonBackgroundDisabled;
                titanButton.SetInteractable(false);
            }
            else
            {
                // Buttons locked by armory level stay clickable so their details can still be
                // opened; only maxed buttons are made non-interactable.
                titanButton.SetInteractable(true);
                ArmoryResearchUpgrade upgrade = researchArmoryData[researchType][researchLevel + 1];

                // The research entry's required level is compared with the ship's armory building
                // level, not with the research's own level.
                if (upgrade.requiredArmoryLevel > armoryLevel)
                {
                    researchCost.gameObject.SetActive(false);
                    researchRequirement.gameObject.SetActive(true);
                    researchRequirement.text = string.Format(LocalizationController.instance.Localize("Armory_LevelRequired"), upgrade.requiredArmoryLevel);
                    researchBackground.sprite = buttonBackgroundDisabled;
                    // Greys the icon through the per-button material slot that Init set up.
                    researchIcon.material = BuildUi.Instance.uiGrayscaleMaterial;
                }
                else
                {
                    researchCost.gameObject.SetActive(true);
                    researchRequirement.gameObject.SetActive(false);
                    researchCost.text = upgrade.coinCost.ToString();
                    // Cost turns the not-enough-resources colour when the player cannot pay the
                    // coins, but the button stays enabled.
                    researchCost.color = PlayerDataManager.Instance.CanPay(new CurrencyBag { coins = upgrade.coinCost }) ? Color.white : Properties.instance.notEnoughResourcesColor;
                    researchBackground.sprite = buttonBackgroundEnabled;
                }
            }
        }
    }

    /// <summary>
    /// Fills the header and rebuilds the stat lines shared by both detail views. When
    /// upgradePossible is false, the next-level column is left blank.
    /// </summary>
    private void SetupDetailsCommon(ArmoryResearchType research, bool upgradePossible)
    {
        detailsVisual.sprite = ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + research.ToString().EnumNameToCamelCase());

        int researchLevel = 0;
        if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null
            && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(research))
        {
            researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[research];
        }

        string level = researchLevel > 0 ? string.Format(LocalizationController.instance.Localize("Armory_Level"), researchLevel) : LocalizationController.instance.Localize("Armory_NotResearched");
        detailsLevel.text = string.Format("{0}\n{1}", LocalizationController.instance.Localize("ResearchName_" + research), level);

        // Destroy takes effect only at the end of the frame, so the old lines are still children
        // while the new ones are appended after them.
        foreach (Transform child in detailsUpgradeValues.transform)
        {
            Destroy(child.gameObject);
        }

        List<string> labels, currentValues, nextValues, iconNames;
        // Returns four parallel lists in which the same index describes one stat. The loop reads
        // each list at every index below labels.Count.
        ArmoryResearchTypeExtensions.FormatUpgradeValues(research, researchLevel, out labels, out currentValues, out nextValues, out iconNames);

        for (int i = 0; i < labels.Count; i++)
        {
            Transform line = Instantiate(upgradeLinePrefab);
            line.SetParent(detailsUpgradeValues, false);
            line.Find("ValueName").GetComponent<TextMeshProUGUI>().text = labels[i];
            line.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValues[i];
            // The info view shows only current values; the upgrade view also shows the values the
            // next level would give.
            line.Find("UpgradeValue").GetComponent<TextMeshProUGUI>().text = upgradePossible ? nextValues[i] : string.Empty;

            Image icon = line.Find("Icon").GetComponent<Image>();
            icon.overrideSprite = ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + iconNames[i]);

        }
    }

    private void SetupDetailsInfo(ArmoryResearchType research)
    {
        detailsInfoDescription.text = LocalizationController.instance.Localize("ResearchDescription_" + research);
    }

    /// <summary>
    /// Shows either the cost panel (coin cost, instant gem price, build time) or the panel with a
    /// single reason why upgrading is not available.
    /// </summary>
    private void SetupDetailsUpgrade(ArmoryResearchType research)
    {
        Dictionary<ArmoryResearchType, ArmoryResearchUpgrade[]> researchArmoryData = ArmoryManager.GetResearchArmoryData();
        int armoryLevel = SceneController.Instance.PlayerShip.ShipController.GetArmoryUpgradeLevel();
        int researchLevel = 0;
        if (SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades != null && SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades.ContainsKey(research))
        {
            researchLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[research];
        }

        if (researchLevel >= researchArmoryData[research].Length)
        {
            detailsUpgradePossible.SetActive(false);
            detailsUpgradeImpossible.SetActive(true);
            detailsUpgradeImpossibleReason.text = LocalizationController.instance.Localize("Armory_MaxLevel");
            return;
        }
        // The next level's data sits at researchLevel + 1, the same indexing the grid uses.
        ArmoryResearchUpgrade upgrade = researchArmoryData[research][researchLevel + 1];

        // Locked by armory level: the reason text names the level that is needed and the cost
        // panel stays hidden.
        if (upgrade.requiredArmoryLevel > armoryLevel)
        {
            detailsUpgradePossible.SetActive(false);
            detailsUpgradeImpossible.SetActive(true);
            detailsUpgradeImpossibleReason.text = string.Format(LocalizationController.instance.Localize("Armory_LevelRequired"), upgrade.requiredArmoryLevel);
            return;
        }
        detailsUpgradePossible.SetActive(true);
        detailsUpgradeImpossible.SetActive(false);

        detailsUpgradeCoinCost.text = upgrade.coinCost.ToString();
        detailsUpgradeCoinCost.color = PlayerDataManager.Instance.CanPay(new CurrencyBag { coins = upgrade.coinCost, }) ? Color.white : Properties.instance.notEnoughResourcesColor;
        // Instant gem price is the coin cost converted to gems plus the build time converted to
        // gems, the same sum StartResearchInstantClicked charges.
        detailsUpgradeGemCost.text = (GameSettingsManager.Instance.ConvertResourcesToPremium(upgrade.coinCost) + GameSettingsManager.Instance.ConvertSecondsToPremium(upgrade.buildTime)).ToString();
        // The normal-research button label carries the formatted build time.
        detailsUpgradeDuration.text = string.Format(LocalizationController.instance.Localize("Armory_Upgrade"), upgrade.buildTime.FormatAsDurationStatic());
    }

    /// <summary>
    /// Records the chosen research for the start handlers, then shows the upgrade container or the
    /// info container, never both.
    /// </summary>
    private void SetupDetails(ArmoryResearchType research, bool upgradePossible)
    {
        gridContainer.SetActive(false);
        detailsContainer.SetActive(true);
        selectedType = research;

        SetupDetailsCommon(research, upgradePossible);
        detailsInfoContainer.SetActive(!upgradePossible);
        detailsUpgradeContainer.SetActive(upgradePossible);

        if (upgradePossible)
        {
            SetupDetailsUpgrade(research);
        }
        else
        {
            SetupDetailsInfo(research);
        }
    }

    /// <summary>
    /// Target is the current level plus one, and a target at or past the array length throws.
    /// Example: Length 4 and level 3 give target 4, which throws. This path reads the level
    /// directly, with no not-researched default. With enough coins it pays, starts locally, records
    /// the cost, closes overlays and refreshes the edit buttons before contacting the server.
    /// </summary>
    public void StartResearchNormalClicked()
    {
        ArmoryResearchUpgrade[] researchArmoryData = ArmoryManager.GetResearchArmoryData()[selectedType];
        int targetLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[selectedType] + 1;
        if (targetLevel >= researchArmoryData.Length)
        {
            throw new TitanException("Trying to research past max level : " + selectedType + ", target level : " + targetLevel, -1);
        }

        // Coin cost of the target level, the same figure the grid and upgrade view display.
        int researchCost = researchArmoryData[targetLevel].coinCost;
        if (researchCost <= PlayerDataManager.Instance.Coins)
        {
            PlayerDataManager.Instance.PayLocal(new CurrencyBag { coins = researchCost }, CurrencySink.START_RESEARCH, false);
            PlayerDataManager.Instance.StartResearchLocal(selectedType);
            PlayerDataManager.Instance.SetCurrentResearchCost(new CurrencyBag { coins = researchCost });
            CommonUi.Instance.CloseAllOverlays();
            EditRoomPanel.Instance.UpdateButtons();
            // Started on SceneController rather than this component, so deactivating this window
            // does not stop the request.
            SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.NORMAL));
        }
        else
        {
            // Example: cost 500 with 320 coins gives 180 missing, and the panel asks for the gem
            // equivalent of those 180 coins.
            int missingCoins = researchCost - PlayerDataManager.Instance.Coins;
            // The window is hidden while the confirm panel is up; PremiumPaymentCancelled brings
            // it back through SwitchOverlay.
            gameObject.SetActive(false);
            BuildUi.Instance.ShowConfirmPremiumPanel(
                LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                GameSettingsManager.Instance.ConvertResourcesToPremium(missingCoins),
                new CurrencyBag { coins = missingCoins },
                this,
                CurrencySink.START_RESEARCH);
        }
    }

    /// <summary>
    /// Gem price covers the full coin cost plus the build time. No currency bag is passed, and a
    /// separate listener routes confirmation to StartInstantResearch instead of this class's
    /// PremiumPaymentConfirmed.
    /// </summary>
    public void StartResearchInstantClicked()
    {
        ArmoryResearchUpgrade[] researchArmoryData = ArmoryManager.GetResearchArmoryData()[selectedType];
        int targetLevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[selectedType] + 1;
        if (targetLevel >= researchArmoryData.Length)
        {
            throw new TitanException("Trying to research past max level : " + selectedType + ", target level : " + targetLevel, -1);
        }
        int researchCost = researchArmoryData[targetLevel].coinCost;
        int premiumCost = GameSettingsManager.Instance.ConvertResourcesToPremium(researchCost) + GameSettingsManager.Instance.ConvertSecondsToPremium(researchArmoryData[targetLevel].buildTime);
        gameObject.SetActive(false);
        BuildUi.Instance.ShowConfirmPremiumPanel(
            LocalizationController.instance.Localize("ConfirmPremium_InstantResearchTitle"),
            string.Format(LocalizationController.instance.Localize("ConfirmPremium_InstantResearchMessage"), LocalizationController.instance.Localize("ResearchName_" + selectedType)),
            premiumCost,
            null,
            new InstantUpgradeListener(this),
            CurrencySink.INSTANT_RESEARCH);
    }

    /// <summary>
    /// Adapter for the instant-research confirmation: confirm goes to StartInstantResearch, cancel
    /// reopens the window.
    /// </summary>
    private class InstantUpgradeListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly ArmoryWindow parent;

        public InstantUpgradeListener(ArmoryWindow parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            parent.StartInstantResearch(cost);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
        }
    }


    /// <summary>
    /// Pays the cost handed back by the panel, then starts and immediately finishes the research
    /// locally before sending the instant request.
    /// </summary>
    private void StartInstantResearch(CurrencyBag cost)
    {
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.INSTANT_RESEARCH, false);
        PlayerDataManager.Instance.StartResearchLocal(selectedType);
        PlayerDataManager.Instance.FinishResearchLocal();
        CommonUi.Instance.CloseAllOverlays();
        EditRoomPanel.Instance.UpdateButtons();
        SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.INSTANT));
    }

    /// <summary>
    /// Coin-shortfall confirmation: the player pays all current coins plus the gems from the panel.
    /// Example: cost 500 with 320 coins pays 320 coins and the gems for the missing 180. The
    /// combined cost is recorded as the current research cost and the research starts as a timed
    /// one.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag gemCost)
    {
        CurrencyBag cost = new CurrencyBag { coins = PlayerDataManager.Instance.Coins, gems = gemCost.gems };
        PlayerDataManager.Instance.SetCurrentResearchCost(cost);
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.START_RESEARCH, false);
        PlayerDataManager.Instance.StartResearchLocal(selectedType);
        CommonUi.Instance.CloseAllOverlays();
        EditRoomPanel.Instance.UpdateButtons();
        SceneController.Instance.StartCoroutine(StartResearchInternal(selectedType, ReseachStartType.COMPLETE_WITH_GEMS));
    }

    /// <summary>
    /// Reopens this window as an overlay after the confirm panel is dismissed.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    /// <summary>
    /// Picks a URL template by start type, fills it with the research name in lower camel case and
    /// waits for the request. On failure it resyncs player data and reloads the ship from the
    /// network. On success only the timed types schedule a finish notification, since instant
    /// research is already finished locally.
    /// </summary>
    private static IEnumerator StartResearchInternal(ArmoryResearchType research, ReseachStartType type)
    {
        string researchFormatedName = research.ToString().EnumNameToCamelCaseStartingLower();
        string baseUrl;
        switch (type)
        {
            case ReseachStartType.NORMAL:
                baseUrl = Properties.instance.urls.client.research.startResearch;
                break;
            case ReseachStartType.COMPLETE_WITH_GEMS:
                baseUrl = Properties.instance.urls.client.research.startResearchRestWithPremium;
                break;
            case ReseachStartType.INSTANT:
                baseUrl = Properties.instance.urls.client.research.startResearchInstantPremium;
                break;
            default:
                // Reachable only if the enum gains a value without a matching case.
                throw new TitanException("Unknow research start type : " + type, -1);
        }
        string url = string.Format(baseUrl, researchFormatedName);
        TitanWWW titanWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));
        if (!titanWww.answer.isSuccess)
        {
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
            SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.LoadNetwork());
        }
        else
        {
            if (type == ReseachStartType.NORMAL || type == ReseachStartType.COMPLETE_WITH_GEMS)
            {
                NotificationManager.Instance.SetResearchFinishedNotification();
            }
        }
    }

    /// <summary>
    /// Leaves the armory by closing every overlay, the same step each research path takes after
    /// starting.
    /// </summary>
    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
