/*
 * Drives a room details window that shows either an upgrade view (next-level cost, time, stat
 * changes and rooms unlocked by the bridge) or an info view (description and current stats),
 * chosen by the flag passed to UpdateValues. UpdateValues stores the room and mode, refreshes the
 * shared header, then fills one of the two views; the arrow buttons move through rooms of the same
 * type and call UpdateValues again with the same mode. Upgrade buttons lead to UpgradeRoom, either
 * directly or after a premium confirmation whose listener objects call back into this panel. The
 * panel hides itself before a confirmation is shown, and the listeners show it again or finish the
 * upgrade. A regular upgrade pays locally, starts the build and reports it to the server; an
 * instant upgrade raises the level locally first and then calls the server, resyncing and throwing
 * if the request fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoomInfoPanel : MonoBehaviour
{
    /// <summary>
    /// Prefab for one stat row, used by both views; it must have ValueName, CurrentValue,
    /// UpgradeValue and Icon children, which are looked up by name.
    /// </summary>
    public Transform upgradeLinePrefab;
    /// <summary>
    /// Prefab for one room-unlock icon in the bridge upgrade view; it needs a TitanClickable plus
    /// Text and Image children.
    /// </summary>
    public GameObject newRoomIconPrefab;
    /// <summary>
    /// Color for the upgraded-value column in the upgrade view; the info view uses armoryStatColor
    /// for that column instead.
    /// </summary>
    public Color upgradeStatColor;
    public Color armoryStatColor;

    private Room room;
    /// <summary>
    /// Mode flag: true shows the upgrade view, false the info view. ArrowClicked passes it on
    /// unchanged, so switching rooms keeps the current view.
    /// </summary>
    private bool upgradePossible;
    /// <summary>
    /// Holder for the Bridge and Other stat sections of the upgrade view; its Text child is toggled
    /// by whether any row has an upgraded value.
    /// </summary>
    private GameObject upgradeValues;

    private TextMeshProUGUI roomTypeText;
    private TextMeshProUGUI roomLevelText;
    private Image visual;
    private GameObject arrowLeft;
    private GameObject arrowRight;

    private GameObject upgradeContainer;
    private TitanButton upgradeButton;
    private TitanButton upgradeInstantButton;
    private CostDisplay upgradeNormalCost;
    private CostDisplay upgradeInstantCost;

    private GameObject upgradePossibleContainer;
    private GameObject upgradeImpossibleContainer;

    private TextMeshProUGUI upgradeImpossibleText;

    private GameObject infoContainer;
    private Transform infoStatsContainer;
    private TextMeshProUGUI infoDescriptionText;

    /// <summary>
    /// Selects the payment path in UpgradeRoom: the full resource cost, gems only, or resources
    /// with the missing part converted to premium.
    /// </summary>
    public enum UpgradeType
    {
        REGULAR_UPGRADE,
        INSTANT_UPGRADE,
        UPGRADE_WITH_MISSING_RESOURCES
    }

    /// <summary>
    /// Looks up every child by its hierarchy path once, so the Window/... structure of the prefab
    /// must match these strings or Find returns null.
    /// </summary>
    void Awake()
    {
        roomTypeText = transform.Find("Window/Common/RoomType").GetComponent<TextMeshProUGUI>();
        roomLevelText = transform.Find("Window/Common/RoomLevel").GetComponent<TextMeshProUGUI>();
        visual = transform.Find("Window/Common/Visual").GetComponent<Image>();
        arrowLeft = transform.Find("Window/Common/ArrowLeft").gameObject;
        arrowRight = transform.Find("Window/Common/ArrowRight").gameObject;

        upgradeContainer = transform.Find("Window/Upgrade").gameObject;
        upgradeValues = transform.Find("Window/Upgrade/UpgradeValues").gameObject;

        upgradePossibleContainer = transform.Find("Window/Upgrade/UpgradePossible").gameObject;
        upgradeButton = transform.Find("Window/Upgrade/UpgradePossible/UpgradeNormalButton").GetComponent<TitanButton>();
        upgradeInstantButton =
            transform.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").GetComponent<TitanButton>();
        upgradeNormalCost = transform.Find("Window/Upgrade/UpgradePossible/CostContainer").GetComponent<CostDisplay>();
        upgradeInstantCost =
            transform.Find("Window/Upgrade/UpgradePossible/InstantCostContainer").GetComponent<CostDisplay>();
        upgradeImpossibleContainer = transform.Find("Window/Upgrade/UpgradeImpossible").gameObject;
        upgradeImpossibleText = transform.Find("Window/Upgrade/UpgradeImpossible/Text").GetComponent<TextMeshProUGUI>();

        infoContainer = transform.Find("Window/Info").gameObject;
        infoStatsContainer = transform.Find("Window/Info/Stats");
        infoDescriptionText = transform.Find("Window/Info/Description").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Entry point for showing a room; it can be called again while the panel is open, which is how
    /// the arrows switch rooms. Exactly one of the upgrade and info containers is active
    /// afterwards.
    /// </summary>
    public void UpdateValues(Room roomIn, bool upgradePossibleIn)
    {
        room = roomIn;
        upgradePossible = upgradePossibleIn;

        UpdateCommonValues();

        upgradeContainer.SetActive(upgradePossible);
        infoContainer.SetActive(!upgradePossible);

        if (upgradePossible)
        {
            UpdateUpgradeValues();
        }
        else
        {
            UpdateInfoValues();
        }
    }

    /// <summary>
    /// Fills the header shared by both views: name, level text, icon and the room-switch arrows.
    /// </summary>
    void UpdateCommonValues()
    {
        roomTypeText.text = room.data.roomType.GetLocalizedName();
        // A level of 0, or a module whose build is not finished, shows the in-construction text
        // instead of the level; precedence makes this "level 0 OR (module AND unfinished)".
        roomLevelText.text = room.data.upgradeLevel == 0 ||
                             room.data.roomType.GetCategory() == RoomCategory.MODULE &&
                             !room.data.buildFinished
            ? LocalizationController.instance.Localize("RoomInfo_InConstruction")
            : string.Format(LocalizationController.instance.Localize("RoomInfo_Level"), room.data.upgradeLevel);

        Sprite icon;

        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            int roomLevel = room.data.upgradeLevel;
            // An unfinished module shows the icon of the level it is being built to; for example,
            // a module at level 2 that is still building gets GetIcon(3).
            if (!room.data.buildFinished)
            {
                roomLevel++;
            }

            icon = room.data.roomType.GetIcon(roomLevel);
        }
        else
        {
            icon = room.data.roomType.GetIcon();
        }

        visual.sprite = icon;

        // The arrows only make sense when the ship has at least two rooms of this type, because
        // ArrowClicked cycles through that same list.
        bool hasMultipleRooms = room.ParentShip.GetAllRoomsOfType(room.data.roomType).Count > 1;
        arrowLeft.SetActive(hasMultipleRooms);
        arrowRight.SetActive(hasMultipleRooms);
    }

    /// <summary>
    /// Builds the upgrade view. The next level's data comes from upgradeValues[upgradeLevel + 1],
    /// so index 0 belongs to level 0 and the last index is the highest reachable level.
    /// </summary>
    void UpdateUpgradeValues()
    {
        UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);

        UpgradeValue.RoomUpgradeValue upgradeData = null;

        // Whether the upgrade buttons or the explanation text are shown depends on the room's own
        // requirement check, not on the panel's upgradePossible flag.
        bool upgradeAvailable = room.BuildRoom.RequirementsForUpgradeFulfilled();

        upgradePossibleContainer.SetActive(upgradeAvailable);
        upgradeImpossibleContainer.SetActive(!upgradeAvailable);

        if (upgradeAvailable || roomProperties.upgradeValues.Length > room.data.upgradeLevel + 1)
        {
            upgradeData = roomProperties.upgradeValues[room.data.upgradeLevel + 1];
        }

        if (upgradeAvailable)
        {
            int time = upgradeData.upgradeTime;
            upgradeButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text =
                LocalizationController.instance.Localize("UpgradeWindow_Upgrade") + "\n" + time.FormatAsDurationStatic(2);
            upgradeButton.SetInteractable(true);
            upgradeButton.image.material = null;


            upgradeInstantButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text =
                LocalizationController.instance.Localize("UpgradeWindow_UpgradeInstant");
            upgradeInstantButton.SetInteractable(true);
            upgradeInstantButton.GetComponentsInChildren<Image>(true)[0].material = null;
        }
        else
        {
            // Reasons are tested in order and the first match wins. If none matches, the generic
            // impossible text stays.
            string text = LocalizationController.instance.Localize("UpgradeWindow_Impossible");


            // Catches the case where no next level exists; because of this, upgradeData is
            // non-null in the later branches, which read upgradeData.requirement.
            if (room.data.upgradeLevel + 1 >= roomProperties.upgradeValues.Length)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_MaxLevelReached"));
            }
            else if (room.data.roomType != RoomType.BRIDGE
                     && SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel < upgradeData.requirement)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_BridgeLevelTooLow"),
                    upgradeData.requirement);
            }
            else if (room.data.roomType == RoomType.BRIDGE && PlayerDataManager.Instance.Level < upgradeData.requirement)
            {
                text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"),
                    upgradeData.requirement);
            }
            else if (!room.data.buildFinished)
            {
                text = LocalizationController.instance.Localize("UpgradeWindow_RoomInConstruction");
            }

            upgradeImpossibleText.text = text;
        }


        // Without next-level data both cost displays are cleared with empty bags, so the previous
        // room's costs do not remain.
        if (upgradeData != null)
        {
            upgradeNormalCost.Set(upgradeData.cost, false);

            // The instant price is shown as gems only and is computed the same way
            // UpgradeInstantClicked and UpgradeRoom charge it.
            int premiumCost = GetPremiumCostForInstantUpgrade(upgradeData);

            upgradeInstantCost.Set(new CurrencyBag {gems = premiumCost}, false);
        }
        else
        {
            upgradeNormalCost.Set(new CurrencyBag(), false);
            upgradeInstantCost.Set(new CurrencyBag(), false);
        }


        // The Bridge and Other sections are exclusive: the bridge lists its stats under
        // Bridge/Stats, every other room lists them directly under Other.
        Transform bridgeContainer = upgradeValues.transform.Find("Bridge");
        bridgeContainer.gameObject.SetActive(room.data.roomType == RoomType.BRIDGE);

        Transform otherContainer = upgradeValues.transform.Find("Other");
        otherContainer.gameObject.SetActive(!(room.data.roomType == RoomType.BRIDGE));

        Transform statLinesContainer;

        if (room.data.roomType == RoomType.BRIDGE)
        {
            statLinesContainer = bridgeContainer.Find("Stats");
        }
        else
        {
            statLinesContainer = otherContainer;
        }

        // Old rows are removed before rebuilding. Unity's Destroy takes effect at the end of the
        // frame, so destroying while iterating the children is allowed.
        foreach (Transform child in statLinesContainer.transform)
        {
            Destroy(child.gameObject);
        }

        List<string> stats;
        List<string> currentValues;
        List<string> upgradedValues;
        List<string> iconNames;

        // The four out lists are read in parallel by index below, so iconNames, currentValues and
        // upgradedValues are expected to have at least as many entries as stats.
        room.data.roomType.FormatStatsForUpgrade(room.data.upgradeLevel, out stats, out currentValues, out upgradedValues,
            out iconNames);

        bool showAnyUpgradedValues = false;

        for (int i = 0; i < stats.Count; i++)
        {
            Transform newLine = Instantiate(upgradeLinePrefab);
            newLine.SetParent(statLinesContainer.transform, false);
            newLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = stats[i];
            newLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValues[i];

            TextMeshProUGUI upgradeValue = newLine.Find("UpgradeValue").GetComponent<TextMeshProUGUI>();
            upgradeValue.text = upgradedValues[i];

            // An empty upgraded value means the stat does not change; the header Text is shown
            // only if at least one row changes.
            if (!string.IsNullOrEmpty(upgradedValues[i]))
            {
                showAnyUpgradedValues = true;
            }

            upgradeValue.color = upgradeStatColor;

            newLine.Find("Icon").GetComponent<Image>().overrideSprite =
                ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + iconNames[i]);
        }

        otherContainer.parent.Find("Text").gameObject.SetActive(showAnyUpgradedValues);

        // Cleared for every room type, so unlock icons left from a previously shown bridge are
        // removed when switching to another room.
        Transform newRoomsContainer = upgradeValues.transform.Find("Bridge/NewRooms");

        foreach (Transform child in newRoomsContainer)
        {
            Destroy(child.gameObject);
        }

        // handle new rooms in case of bridge
        if (room.data.roomType == RoomType.BRIDGE)
        {
            // Lists rooms whose allowed count differs between the current and next bridge level;
            // with no next level nothing is compared and the heading is hidden.
            upgradeValues.transform.Find("Bridge/Text").gameObject.SetActive(upgradeData != null);

            if (upgradeData != null)
            {
                UpgradeValue.BridgeUpgradeValue currentBridgeValues =
                    RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.BridgeUpgradeValue>(
                        RoomType.BRIDGE, room.data.upgradeLevel);
                UpgradeValue.BridgeUpgradeValue newBridgeValues =
                    RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.BridgeUpgradeValue>(
                        RoomType.BRIDGE, room.data.upgradeLevel + 1);

                foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
                {
                    int currentRooms = currentBridgeValues.GetAvailableRoom(type);
                    int newRooms = newBridgeValues.GetAvailableRoom(type);

                    if (currentRooms != newRooms)
                    {
                        // One icon per changed room type. A type going from 0 to 3 shows the "new"
                        // text, and one going from 1 to 3 shows "x2".
                        GameObject go = Instantiate(newRoomIconPrefab);
                        go.GetComponent<TitanClickable>()
                            .SetText(
                                LocalizationController.instance.Localize("RoomDescriptionDetailed_" +
                                                                         type.ToString().EnumNameToCamelCase()));
                        go.transform.SetParent(newRoomsContainer, false);
                        go.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
                            currentRooms == 0 ? LocalizationController.instance.Localize("UpgradeWindow_New")
                                : "x" + (newRooms - currentRooms);
                        go.transform.Find("Image").GetComponent<Image>().overrideSprite =
                            ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" +
                                                                 type.ToString().EnumNameToCamelCase());
                    }
                }
            }
        }

        // handle buttons
        upgradeButton.gameObject.SetActive(upgradePossible);
        // Driven by the panel mode, whereas the containers above follow the room's own requirement
        // check.
        upgradeInstantButton.gameObject.SetActive(upgradePossible);
    }

    /// <summary>
    /// Builds the info view: a localized description plus current stats. Modules get their stats
    /// through the tech lab's level and a formatted bonus string.
    /// </summary>
    void UpdateInfoValues()
    {
        infoDescriptionText.text = LocalizationController.instance.Localize("RoomDescriptionDetailed_" +
                                                                            room.data.roomType.ToString()
                                                                                .EnumNameToCamelCase());

        List<string> stats;
        List<string> currentValues;
        List<string> upgradedValues;
        List<string> iconNames;

        if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
        {
            Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
            Room lab = null;

            // Does not stop at the first match, so if several tech labs exist the last one in the
            // Rooms array is used.
            for (int i = 0; i < rooms.Length; i++)
            {
                if (rooms[i].data.roomType == RoomType.TECH_LAB)
                {
                    lab = rooms[i];
                }
            }

            // Owning a module is assumed to imply a tech lab; without one the view cannot be built
            // and an exception is thrown.
            if (lab == null)
            {
                throw new TitanException("Can't find tech lab in player ship even though he has a module");
            }

            // Unfinished modules show "?" instead of a bonus.
            string moduleBonus = "?";

            if (room.data.buildFinished)
            {
                // The factor is turned into a percentage: 0.25 gives 25. If the stardust expiry is
                // still in the future it is scaled again, so with a factor setting of 2 it becomes
                // 50, shown as "+50%".
                float bonusFactor = Mathf.Abs(room.data.moduleData.moduleBonusFactor*100);

                if (room.data.moduleData.stardustExpirationDate.ToUniversalTime() > TitanTime.TitanUtcNow())
                {
                    bonusFactor *= GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor;
                }

                string formatString = "{0:0}%";

                // Only values above zero get a "+"; an exact 0 is shown as "0%".
                if (bonusFactor > 0)
                {
                    formatString = "+" + formatString;
                }

                moduleBonus = String.Format(formatString, bonusFactor);
            }

            room.data.roomType.FormatStatsForModule(room.data.upgradeLevel, moduleBonus, lab.data.upgradeLevel,
                out stats,
                out currentValues, out iconNames);
            // Modules have no upgraded column, and the row loop below checks the category so it
            // never indexes this null list.
            upgradedValues = null;
        }
        else
        {
            room.data.roomType.FormatStatsForInfo(room.data.upgradeLevel, out stats, out currentValues, out upgradedValues,
                out iconNames, room.ParentShip.ShipController.ShipData.ArmoryUpgrades);
        }

        // Same rebuild pattern as the upgrade view: remove old rows, then create one row per stat.
        foreach (Transform child in infoStatsContainer)
        {
            Destroy(child.gameObject);
        }

        bool showAnyUpgradedValues = false;

        for (int i = 0; i < stats.Count; i++)
        {
            Transform newLine = Instantiate(upgradeLinePrefab);
            newLine.SetParent(infoStatsContainer, false);
            newLine.Find("ValueName").GetComponent<TextMeshProUGUI>().text = stats[i];
            newLine.Find("CurrentValue").GetComponent<TextMeshProUGUI>().text = currentValues[i];

            TextMeshProUGUI upgradeValue = newLine.Find("UpgradeValue").GetComponent<TextMeshProUGUI>();

            if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
            {
                upgradeValue.text = string.Empty;
            }
            else
            {
                upgradeValue.text = upgradedValues[i];

                if (!string.IsNullOrEmpty(upgradedValues[i]))
                {
                    showAnyUpgradedValues = true;
                }

                // Uses the armory color, unlike the upgrade view, for the extra value column from
                // FormatStatsForInfo, which here also receives the ship's ArmoryUpgrades.
                upgradeValue.color = armoryStatColor;
            }

            newLine.Find("Icon").GetComponent<Image>().overrideSprite =
                ResourceLoader.Instance.Load<Sprite>("StatIcons/Graphic_Stat_" + iconNames[i]);
        }

        infoStatsContainer.parent.Find("Text").gameObject.SetActive(showAnyUpgradedValues);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    public void LeftClicked()
    {
        ArrowClicked(false);
    }

    public void RightClicked()
    {
        ArrowClicked(true);
    }

    /// <summary>
    /// Moves to the next or previous room of the same type, wrapping around. With 3 rooms, going
    /// left from index 0 gives -1 + 3 = 2, and going right from index 2 gives 3, which is reset to
    /// 0.
    /// </summary>
    private void ArrowClicked(bool right)
    {
        List<Room> allRooms = room.ParentShip.GetAllRoomsOfType(room.data.roomType);

        int index = -1;

        for (int i = 0; i < allRooms.Count; i++)
        {
            if (allRooms[i] != room)
            {
                continue;
            }

            index = i;
            break;
        }

        // If the current room is no longer in its ship's list, the panel is hidden, a message is
        // shown and an exception is thrown instead of switching.
        if (index == -1)
        {
            gameObject.SetActive(false);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Switch_Room_Failed"));

            throw new TitanException("Count not find room " + room + " in ship " + room.ParentShip);
        }

        index += right ? 1 : -1;

        if (index < 0)
        {
            index += allRooms.Count;
        }
        else if (index >= allRooms.Count)
        {
            index = 0;
        }

        Room newRoom = allRooms[index];

        // Only in scene 0 is the world selection moved to the new room; UpgradeRoom reads the room
        // from that selection, so the panel's room and the selection stay the same there.
        if (SceneController.Instance.CurrentScene == 0)
        {
            BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom, true);
        }

        UpdateValues(newRoom, upgradePossible);
    }

    /// <summary>
    /// Gem price for finishing instantly: the listed gem cost plus titanium and uranium converted
    /// to premium, plus the full upgrade time converted with 0 seconds already elapsed.
    /// </summary>
    private static int GetPremiumCostForInstantUpgrade(UpgradeValue.RoomUpgradeValue upgradeValue)
    {
        int time = upgradeValue.upgradeTime;
        int ti = upgradeValue.cost.titanium;
        int ur = upgradeValue.cost.uranium;
        int gems = upgradeValue.cost.gems;
        return gems + GameSettingsManager.Instance.ConvertResourcesToPremium(ti) +
               GameSettingsManager.Instance.ConvertResourcesToPremium(ur) +
               GameSettingsManager.Instance.ConvertSecondsToPremium(time, 0);
    }


    /// <summary>
    /// Asks for premium confirmation and hides the panel; InstantUpgradeListener shows the panel
    /// again and runs the upgrade on confirm, or only shows it again on cancel.
    /// </summary>
    public void UpgradeInstantClicked()
    {
        BuildUi.Instance.ShowConfirmPremiumPanel(
            LocalizationController.instance.Localize("ConfirmPremium_InstantUpgradeTitle"),
            LocalizationController.instance.Localize("ConfirmPremium_InstantUpgradeMessage"),
            GetPremiumCostForInstantUpgrade(
                RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[
                    room.data.upgradeLevel + 1]), null, new InstantUpgradeListener(this),
            CurrencySink.INSTANT_UPGRADE);

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Confirmation callback for the instant upgrade; the overlay is switched back to the panel
    /// before UpgradeRoom, whose final CloseAllOverlays then closes it.
    /// </summary>
    private class InstantUpgradeListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly RoomInfoPanel parent;

        public InstantUpgradeListener(RoomInfoPanel parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
            parent.UpgradeRoom(UpgradeType.INSTANT_UPGRADE);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
        }
    }

    /// <summary>
    /// Chooses the regular-upgrade path. If the player can pay and a builder is free, it upgrades
    /// at once. If a builder is busy, it first offers to finish the other room's upgrade for gems.
    /// If resources are missing, the missing part is offered for gems.
    /// </summary>
    public void UpgradeNormalClicked()
    {
        UpgradeValue.RoomProperties properties =
            RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);

        UpgradeValue.RoomUpgradeValue upgradeValue = properties.upgradeValues[room.data.upgradeLevel + 1];

        // Fetched up front but only used when CanBuildMore is false, meaning another room is still
        // upgrading.
        var otherRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();

        if (PlayerDataManager.Instance.CanPay(upgradeValue.cost))
        {
            if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
            {
                // can afford upgrade, but must finish upgrade on other room


                UpgradeValue.RoomProperties otherProps =
                    RoomPropertiesManager.Instance.GetRoomProperties(otherRoom.data.roomType);

                int otherTime = otherProps.upgradeValues[otherRoom.data.upgradeLevel + 1].upgradeTime;

                // Seconds the other upgrade has effectively run: wall time since upgradeDate plus
                // speedupInSeconds. For example, started 1000 s ago with 200 s of speedup gives
                // 1200, and ConvertSecondsToPremium(otherTime, 1200) prices what remains.
                var elapsedTime = (int)(((TimeSpan)(TitanTime.TitanUtcNow() - otherRoom.data.upgradeDate)).TotalMilliseconds / 1000);
                var elapsedTimeTotal = elapsedTime
                                       + otherRoom.data.speedupInSeconds;


                int bridgeCost = GameSettingsManager.Instance.ConvertSecondsToPremium(otherTime, elapsedTimeTotal);

                // A price of 0 means nothing remains to pay for, so the confirm panel is skipped
                // and the listener's confirm path runs directly with an empty bag.
                if (bridgeCost > 0)
                {
                    BuildUi.Instance.ShowConfirmPremiumPanel(
                        LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                        string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeMessage"), otherRoom.data.roomType.GetLocalizedName()),
                        bridgeCost, null,
                        new FinishOtherUpgradePremiumListener(this, otherRoom, UpgradeType.REGULAR_UPGRADE),
                        CurrencySink.FORCEFINISH_UPGRADE);
                    gameObject.SetActive(false);
                }
                else
                {
                    // was completed just now, no need to spend
                    new FinishOtherUpgradePremiumListener(this, otherRoom, UpgradeType.REGULAR_UPGRADE)
                        .PremiumPaymentConfirmed(new CurrencyBag());
                }
            }
            else
            {
                // OK condition, can just upgrade
                UpgradeRoom(UpgradeType.REGULAR_UPGRADE);
            }
        }
        else
        {
            // can't afford upgrade

            CurrencyBag premiumCost =
                PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(upgradeValue.cost,
                    CurrencySink.BUILD_UPGRADE_ROOM);

            CurrencyBag ignoreCost = new CurrencyBag(upgradeValue.cost);
            ignoreCost.Remove(premiumCost);

            if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
            {
                UpgradeValue.RoomProperties props =
                    RoomPropertiesManager.Instance.GetRoomProperties(otherRoom.data.roomType);

                int time = props.upgradeValues[otherRoom.data.upgradeLevel + 1].upgradeTime;

                var elapsedTime = (int)(((TimeSpan)(TitanTime.TitanUtcNow() - otherRoom.data.upgradeDate)).TotalMilliseconds / 1000);
                var elapsedTimeTotal = elapsedTime
                                       + otherRoom.data.speedupInSeconds;

                int bridgeCost = GameSettingsManager.Instance.ConvertSecondsToPremium(time, elapsedTimeTotal);

                // Combines both charges in one confirmation: finishing the busy builder's upgrade
                // plus the gems for the missing resources. Unlike the affordable case, it is shown
                // even when bridgeCost is 0.
                BuildUi.Instance.ShowConfirmPremiumPanel(
                    LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"),
                    string.Format(
                        LocalizationController.instance.Localize(
                            "ConfirmPremium_FinishOtherUpgradeAndBuyMissingResourcesMessage"),
                        otherRoom.data.roomType.GetLocalizedName()), bridgeCost + premiumCost.gems,
                    ignoreCost, new FinishOtherUpgradePremiumListener(this, otherRoom, UpgradeType.UPGRADE_WITH_MISSING_RESOURCES),
                    CurrencySink.FORCEFINISH_UPGRADE);
            }
            else
            {
                // no problem, saving resources. can just upgrade
                BuildUi.Instance.ShowConfirmPremiumPanel(
                    LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                    LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                    premiumCost.gems, ignoreCost, new UpgradeWithPremiumListener(this), CurrencySink.FORCEFINISH_UPGRADE);
            }

            // Hidden in both branches because a confirm panel is always shown here; the listeners
            // restore it.
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Confirmation callback for upgrading with missing resources bought through premium;
    /// cancelling only shows the panel again.
    /// </summary>
    private class UpgradeWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly RoomInfoPanel parent;

        public UpgradeWithPremiumListener(RoomInfoPanel parent)
        {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
            parent.UpgradeRoom(UpgradeType.UPGRADE_WITH_MISSING_RESOURCES);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
        }
    }

    /// <summary>
    /// Confirmation callback for finishing another room's upgrade first. It holds that room and the
    /// upgrade type to apply to this panel's room afterwards.
    /// </summary>
    private class FinishOtherUpgradePremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly Room otherRoom;

        private readonly RoomInfoPanel parent;

        private readonly UpgradeType upgradeType;

        public FinishOtherUpgradePremiumListener(RoomInfoPanel parent, Room otherRoom, UpgradeType upgradeType)
        {
            this.parent = parent;
            this.otherRoom = otherRoom;
            this.upgradeType = upgradeType;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            // Runs on SceneController because this panel may be inactive at this point, and Unity
            // cannot start a coroutine on an inactive GameObject.
            SceneController.Instance.StartCoroutine(parent.FinishCurrentUpgradeAndStartNextUpgrade(otherRoom,
                upgradeType));
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
        }
    }

    /// <summary>
    /// Waits, polling every 0.1 s behind a loading wheel, until the other room has a roomId, then
    /// starts FinishRoom for it without waiting for that coroutine, and immediately runs this
    /// room's upgrade.
    /// </summary>
    IEnumerator FinishCurrentUpgradeAndStartNextUpgrade(Room otherRoom, UpgradeType upgradeType)
    {
        if (string.IsNullOrEmpty(otherRoom.data.roomId))
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true);

            while (string.IsNullOrEmpty(otherRoom.data.roomId))
            {
                yield return new WaitForSeconds(0.1f);
            }

            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true);
        }

        SceneController.Instance.StartCoroutine(
            SceneController.Instance.PlayerShip.BuildShip.FinishRoom(otherRoom));

        UpgradeRoom(upgradeType);

        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Callback for a builder-busy dialog: paying premium finishes the other room first, and buying
    /// a builder starts this upgrade alongside it.
    /// </summary>
    private class UpgradeWithNewBuilderListener : BusyBuilderPanel.IConfirmNewBuilderListener
    {
        private readonly Room otherRoom;

        private readonly RoomInfoPanel parent;

        private readonly UpgradeType upgradeType;

        public UpgradeWithNewBuilderListener(RoomInfoPanel parent, Room otherRoom, UpgradeType upgradeType)
        {
            this.parent = parent;
            this.otherRoom = otherRoom;
            this.upgradeType = upgradeType;
        }

        public void PremiumPaymentConfirmed(int amount)
        {
            SceneController.Instance.StartCoroutine(parent.FinishCurrentUpgradeAndStartNextUpgrade(otherRoom,
                upgradeType));
        }

        public void NewBuilderConfirmed()
        {
            parent.BuyBuilderAndStartNextUpgrade(otherRoom, upgradeType);
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject, true);
        }
    }

    /// <summary>
    /// Starts the builder purchase without waiting for it to complete, then runs the upgrade right
    /// away and hides the panel.
    /// </summary>
    void BuyBuilderAndStartNextUpgrade(Room otherRoom, UpgradeType upgradeType)
    {
        SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.BuyBuilderRoutine());

        UpgradeRoom(upgradeType);

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Applies an upgrade to the room selected in BuildUi's world input. It validates state, then
    /// pays and starts the build or completes an instant upgrade, then refreshes related UI. Each
    /// failed check shows a message and returns before anything is paid.
    /// </summary>
    private void UpgradeRoom(UpgradeType upgradeType)
    {
        BuildWorldInput input = BuildUi.Instance.WorldInput;

        if (!input.Selected.Room.data.buildFinished)
        {
            MessageSystem.Instance.Message(
                LocalizationController.instance.Localize("UpgradeWindow_MessageInProgress"));
            return;
        }

        UpgradeValue.RoomProperties roomProperties =
            RoomPropertiesManager.Instance.GetRoomProperties(input.Selected.Room.data.roomType);

        RoomType type = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
        string name = type.ToString().EnumNameToCamelCase();
        int currentLevel = input.Selected.Room.data.upgradeLevel;
        int nextLevel = currentLevel + 1;

        // With N entries in upgradeValues the highest level is N - 1, so a room at level N - 1 has
        // nothing to upgrade to.
        if (roomProperties.upgradeValues.Length <= nextLevel)
        {
            MessageSystem.Instance.Message(
                string.Format(LocalizationController.instance.Localize("UpgradeWindow_MessageMaxUpgrade"), currentLevel, name));
            return;
        }

        UpgradeValue.RoomUpgradeValue upgradeValue = roomProperties.upgradeValues[nextLevel];

        if (input.Selected.Room.data.roomType != RoomType.BRIDGE)
        {
            if (upgradeValue.requirement > input.Selected.Room.ParentShip.ShipController.BridgeData.upgradeLevel)
            {
                MessageSystem.Instance.Message(
                    string.Format(LocalizationController.instance.Localize("UpgradeWindow_MessageBridgeLevel"),
                        upgradeValue.requirement, name, nextLevel));
                return;
            }
        }
        else
        {
            if (upgradeValue.requirement > PlayerDataManager.Instance.Level)
            {
                MessageSystem.Instance.Message(
                    string.Format(LocalizationController.instance.Localize("UpgradeWindow_MessagePlayerLevel"),
                        upgradeValue.requirement, name, nextLevel));
                return;
            }
        }

        // Only the regular type re-checks affordability here; the other two types were priced in
        // gems by the confirmation step.
        if (upgradeType == UpgradeType.REGULAR_UPGRADE)
        {
            if (!PlayerDataManager.Instance.CanPay(upgradeValue.cost))
            {
                MessageSystem.Instance.Message(
                    LocalizationController.instance.Localize("UpgradeWindow_MessageRessources"));
                return;
            }
        }

        if (upgradeType == UpgradeType.INSTANT_UPGRADE)
        {
            // If the gem payment succeeds, the coroutine below runs synchronously up to its first
            // yield, so the level is already raised when the bridge checks that follow run.
            if (PlayerDataManager.Instance.PayLocal(
                new CurrencyBag { gems = GetPremiumCostForInstantUpgrade(upgradeValue) },
                CurrencySink.INSTANT_UPGRADE))
            {
                room.StartCoroutine(UpgradeInstantNetwork(upgradeValue.xpReward));

                room.BuildRoom.PlayXpEffect();
                room.BuildRoom.PlayFinishSound();

                AllianceButtons.Instance.UpdateButtons();

                if (room.data.roomType == RoomType.BRIDGE)
                {
                    var allRooms = room.ParentShip.Rooms;

                    for (int i = 0; i < allRooms.Length; i++)
                    {
                        allRooms[i].BuildRoom.UpdateUpgradeFloater();    
                    }
                    

                    // Compares the already raised level, so league data syncs exactly when this
                    // instant upgrade reaches the required bridge level.
                    if (room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
                    {
                        LeagueRankingWindow.Instance.SyncLeagueData();
                    }
                }
            }
        }
        else
        {
            if (upgradeType == UpgradeType.REGULAR_UPGRADE)
            {
                // pay normal resources

                CurrencyBag cost = upgradeValue.cost;
                // Pays the full resource cost and stores it against the roomId as the current
                // build cost.
                PlayerDataManager.Instance.PayLocal(cost, CurrencySink.BUILD_UPGRADE_ROOM);
                PlayerDataManager.Instance.SetCurrentBuildCost(room.data.roomId, cost);

                room.BuildRoom.PlayBuildSound();
            }
            else if (upgradeType == UpgradeType.UPGRADE_WITH_MISSING_RESOURCES)
            {
                // pay part resource, part premium

                CurrencyBag missingCost =
                    PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(upgradeValue.cost,
                        CurrencySink.BUILD_UPGRADE_ROOM);
                // Recomputed against the player's current resources at this moment, so it can
                // differ from the amount shown in the confirmation dialog.
                PlayerDataManager.Instance.SetCurrentBuildCost(room.data.roomId, missingCost);

                PlayerDataManager.Instance.PayLocal(missingCost, CurrencySink.BUILD_UPGRADE_ROOM);

                room.BuildRoom.PlayBuildSound();
            }

            // upgradeDate and speedupInSeconds are the values UpgradeNormalClicked uses to compute
            // how much of a running upgrade remains.
            input.Selected.Room.data.upgradeDate = TitanTime.TitanUtcNow();
            input.Selected.Room.data.speedupInSeconds = 0;
            input.Selected.StartBuild();

            SceneController.Instance.StartCoroutine(
                SceneController.Instance.PlayerShip.UpgradeRoomNetwork(input.Selected.Room,
                    upgradeType == UpgradeType.UPGRADE_WITH_MISSING_RESOURCES));
            // Notification for the level being built to, one above the current level, because a
            // timed upgrade does not raise the level here.
            NotificationManager.Instance.SetUpgradeFinishedNotification(input.Selected.Room.data.roomType,
                input.Selected.Room.data.upgradeLevel + 1);
        }

        // Refreshes the floaters of every room, since an upgrade can change what the other rooms
        // may upgrade to.
        foreach (Room room1 in SceneController.Instance.PlayerShip.Rooms)
        {
            room1.BuildRoom.UpdateUpgradeFloater();
        }

        BuildUi.Instance.WorldInput.UpdateRoomInfoText();
        EditRoomPanel.Instance.UpdateButtons();
        MiscButtons.Instance.UpdateButtons();

        // Also reached when the instant payment fails, so every overlay closes regardless.
        CommonUi.Instance.CloseAllOverlays();

        Analytics.UpgradingRoom(input);

        if (input.Selected.Room.data.roomType == RoomType.BRIDGE)
        {
            SceneController.Instance.TriggerSpecialOfferEvent();
        }
    }

    /// <summary>
    /// Applies the instant upgrade locally first (XP, level, effects, analytics, avatar) and only
    /// then sends the request. On failure it checks the room against the server, shows a message,
    /// starts a full resync and throws with the status code.
    /// </summary>
    private IEnumerator UpgradeInstantNetwork(int xpReward)
    {
        // Hides the panel as the first step, because the local level is about to change under it.
        gameObject.SetActive(false);

        PlayerDataManager.Instance.WinXp(xpReward);

        room.data.upgradeLevel++;

        room.BuildRoom.PlayXpEffect();
        room.BuildRoom.UpdateStatusAfterUpgrade(false);

        Analytics.EventRoomInstantUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);

        PlayerAvatar.Instance.UpdatePlayerInfos();

        string url = string.Format(Properties.instance.urls.client.rooms.upgradeRoomInstantPremium, room.data.roomId);

        TitanWWW www = new TitanWWW(url, null);

        // Waits for the request by running it as a coroutine on SceneController.
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

        if (!www.answer.isSuccess)
        {
            room.CheckConsistencyWithServer();
            MessageSystem.Instance.Message(
                LocalizationController.instance.Localize("MsgSystem_Upgrade_Instant_Failed"));
            PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
            throw new TitanException("Failed to instant upgrade on server " + room.data, www.answer.statusCode);
        }
    }
}
