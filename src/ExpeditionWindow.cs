/*
 * Fills the expedition detail window for SceneController's current expedition id. Init builds the
 * static rule list, and UpdateUI fills the title, description, preview image, modifiers and reward
 * preview, then applies at most one lock state. UpdateUI first resets the info button, lock
 * overlay and image material, so calling it again for another expedition clears an earlier lock.
 * disableEnteringExpedition then overrides those when entry is blocked. The click handlers switch
 * scene, close overlays or toggle the info panel.
 */
using System.Linq;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ExpeditionWindow : MonoBehaviour
{
    public GameObject rulePrefab;

    private GameObject defaultContainer;
    private GameObject infoContainer;

    public void Init()
    {
        defaultContainer = transform.Find("Window/DefaultPanel").gameObject;
        infoContainer = transform.Find("Window/InfoPanel").gameObject;

        Transform rulesContainer = infoContainer.transform.Find("Rules");
        var locaKeyPrefix = "Expedition_Rules";
        // Rule keys are numbered from 1 and read until the first missing one: with
        // Expedition_Rules1 to Expedition_Rules4 present and Rules5 missing, four rows are made.
        // Rows are only ever added, so a second Init adds a second set.
        for (int i = 1; LocalizationController.instance.Exists(locaKeyPrefix + i); i++)
        {
            Transform rule = Instantiate(rulePrefab).transform;
            rule.SetParent(rulesContainer);
            // SetParent keeps world scale by default, so the scale is reset to keep each row at
            // its prefab size inside the container.
            rule.localScale = Vector3.one;
            rule.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(locaKeyPrefix + i);
        }
    }

    public void UpdateUI()
    {
        var id = SceneController.Instance.CurrentExpeditionId;
        Debug.Log("exp id: " + id);
        var expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[id];

        // An expedition with no saved state shows its tier 1 texts.
        var expedition = PlayerDataManager.Instance.ExpeditionState.ContainsKey(id) ? PlayerDataManager.Instance.ExpeditionState[id] : null;
        int tier = expedition != null ? expedition.tier : 1;

        transform.Find("Window/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ExpeditionName_" + id);

        var newTierKey = "ExpeditionDescription_" + id + "_T" + tier;
        // The tier-specific key is used when it exists, otherwise the _Default key; for tier 2 it
        // tries ExpeditionDescription_{id}_T2 first.
        defaultContainer.transform.Find("Description/Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(LocalizationController.instance.Exists(newTierKey) ? newTierKey : "ExpeditionDescription_" + id + "_Default");
        defaultContainer.transform.Find("Description/Info Button").gameObject.SetActive(true);

        var image = defaultContainer.transform.Find("Sidebar/Image").GetComponent<Image>();
        image.sprite = ResourceLoader.Instance.Load<Sprite>("Expeditions/PreviewImages/" + expeditionSettings.previewImage);
        // Clearing the material undoes the grayscale applied by an earlier locked display.
        image.material = null;

        var locaKeySidebarTitle = "ExpeditionName_" + id + "_T" + tier;
        defaultContainer.transform.Find("Sidebar/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Exists(locaKeySidebarTitle) ?
                LocalizationController.instance.Localize(locaKeySidebarTitle)
            :
                LocalizationController.instance.Localize("ExpeditionName_" + id + "_Default");

        // Inside the expedition scene the button reads as a confirmation, elsewhere as a join;
        // EnterClicked branches on the same scene check.
        defaultContainer.transform.Find("Sidebar/EnterButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(SceneController.Instance.CurrentScene == Scene.EXPEDITION ? "Expedition_Okay" : "Starmap_ExpeditionJoin");
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked").gameObject.SetActive(false);

        defaultContainer.transform.Find("Modifier/ModifierGrid").GetComponent<ExpeditionRulesContainer>().Set(expeditionSettings);

        var drops = defaultContainer.transform.Find("Drops/DropsGrid").GetComponent<LootDisplayContainer>();
        drops.Set(expeditionSettings.GetRewardPreviewDisplays().ToArray(),
            null,
            true,
            true,
            true);

        // Close possibly opened Info Window
        infoContainer.SetActive(false);
        var regionData = StarmapManager.Instance.GetParentRegionOfLocation(expeditionSettings.locationId);

        // Lock checks run in order and only the first failing one is shown: event not yet open,
        // then player level too low, then region not revealed. For an event opening 3600 seconds
        // from now, 3600 goes to FormatAsDurationStatic for the start text.
        if (expeditionSettings.eventExpeditionSettings != null && expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
        {
            int secondsUntilStart = (int)(expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() - TitanTime.TitanUtcNow()).TotalSeconds;
            disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("Event_StartsIn"), secondsUntilStart.FormatAsDurationStatic()),
                LocalizationController.instance.Localize("ExpeditionEvent_NotYetAvailableTooltip"));
        }
        else if (PlayerDataManager.Instance.Level < expeditionSettings.requiredPlayerLevel)
        {
            disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), expeditionSettings.requiredPlayerLevel),
                    string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
        }
        else if (!PlayerDataManager.Instance.IsRegionRevealed(regionData.regionId))
        {
            // Inside an unrevealed region, a missing radar level is reported before the plain
            // exploration hint.
            if (regionData.requiredRadarLevel > SceneController.Instance.PlayerShip.GetRadarLevel())
            {
                disableEnteringExpedition(string.Format(LocalizationController.instance.Localize("RadarLevelRequired"), regionData.requiredRadarLevel),
                    string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
            }
            else
            {
                disableEnteringExpedition(LocalizationController.instance.Localize("Starmap_ExploreToUnlockExpedition"),
                string.Format(LocalizationController.instance.Localize("Starmap_ExpeditionLockedTooltip"), expeditionSettings.requiredPlayerLevel));
            }
        }
    }

    /// <summary>
    /// Shows entry as blocked by hiding the info button, showing the lock overlay with its tooltip
    /// and text, and graying the preview image.
    /// </summary>
    private void disableEnteringExpedition(string buttonText, string tooltip)
    {
        defaultContainer.transform.Find("Description/Info Button").gameObject.SetActive(false);
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked").gameObject.SetActive(true);
        defaultContainer.transform.Find("Sidebar/Image").GetComponent<Image>().material = BuildUi.Instance.uiGrayscaleMaterial;
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked/Lock").GetComponent<TitanClickable>().SetText(tooltip);
        defaultContainer.transform.Find("Sidebar/ExpeditionLocked/Text").GetComponent<TextMeshProUGUI>().text = buttonText;
    }

    public void EnterClicked()
    {
        if (SceneController.Instance.CurrentScene != Scene.EXPEDITION)
        {
            SceneController.Instance.SwitchToExpeditionScene();
        }
        else
        {
            CommonUi.Instance.CloseAllOverlays();
        }
    }

    public void InfoClicked()
    {
        infoContainer.SetActive(true);
    }

    public void BackClicked()
    {
        infoContainer.SetActive(false);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
