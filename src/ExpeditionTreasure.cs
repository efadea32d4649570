/*
 * Treasure-chest variant of an expedition location whose floater shows chest sprites instead of
 * encounter images. Init builds the floater through the base class and then shows a closed basic
 * chest. UpdateLocation replaces the base behaviour entirely: it picks the open or closed chest
 * sprite and tooltip from the defeated flag and switches to premium chest sprites when a boss is
 * passed. The current stage still routes clicks to the stage indicator handler.
 */
using UnityEngine;
using UnityEngine.UI;

public class ExpeditionTreasure : ExpeditionLocation
{
    public string treasureId;

    public override void Init()
    {
        base.Init();
        overrideLocationFloaterImage();
    }

    public void overrideLocationFloaterImage()
    {
        floater.Find("Encounter").gameObject.SetActive(true);
        Image encounterImage = floater.transform.Find("Encounter/Image").GetComponent<Image>();
        encounterImage.sprite = ExpeditionUi.Instance.basicChestClosed;
    }


    public override void UpdateLocation(EncounterData encounter, bool defeated, bool currentStage, Hero.HeroType boss = null)
    {
        Transform markerTransform = floater.transform.Find("Marker");

        currentStageIndicator.gameObject.SetActive(currentStage);
        markerTransform.GetComponent<Image>().sprite = defeated ? ExpeditionUi.Instance.locationSpriteConquered : ExpeditionUi.Instance.locationSpriteEnemy;
        
        Image encounterImage = floater.transform.Find("Encounter/Image").GetComponent<Image>();
        // Defeated means the chest has been opened.
        encounterImage.sprite = defeated ? ExpeditionUi.Instance.basicChestOpen : ExpeditionUi.Instance.basicChestClosed;

        TitanClickable clickable = encounterImage.GetComponent<TitanClickable>();
        clickable.onClick.RemoveAllListeners();
        clickable.SetText( defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionChestOpened") : LocalizationController.instance.Localize("Tooltip_ExpeditionChestClosed"));

        if (currentStage)
        {
            clickable.SetText(null);
            clickable.onClick.RemoveAllListeners();
            clickable.onClick.AddListener(() => ExpeditionUi.Instance.StageIndicatorClicked());
        }

        // The hero portrait mask is always hidden for chests.
        floater.Find("Encounter/Image/Mask").gameObject.SetActive(false);

        // Here a non-null boss only marks the chest as premium; no boss data is read.
        if (boss != null)
        {
            encounterImage.sprite = defeated ? ExpeditionUi.Instance.premiumChestOpen : ExpeditionUi.Instance.premiumChestClosed;
            encounterImage.GetComponent<TitanClickable>().SetText( defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionPremiumChestOpened") : LocalizationController.instance.Localize("Tooltip_ExpeditionPremiumChestClosed"));
        }
    }

    /// <summary>
    /// Destroys the floater created by Init together with this component.
    /// </summary>
    void OnDestroy()
    {
        if (floater != null)
        {
            Destroy(floater.gameObject);
        }
    }
}
