/*
 * Keeps a screen-space UI floater tied to a map object for one expedition stage. Init replaces any
 * existing floater with a fresh instance of the UI's prefab, registers it as an overlay, finds its
 * current-stage particle indicator and places it once. UpdateLocation then restyles the marker,
 * encounter image, name, level and click behaviour from the stage's encounter, boss and completion
 * state. UpdateFloaterPosition projects the object's position through the camera and scales the
 * floater with zoom, and OnDestroy removes the floater along with its owner.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;

[RequireComponent(typeof(BoxCollider))]
public class ExpeditionLocation : MonoBehaviour
{
	public string locationId;

	/// <summary>
	/// Instance created by Init and owned by this component; it is destroyed when Init replaces it
	/// or when this component is destroyed.
	/// </summary>
	public RectTransform floater;
    public ParticleSystem currentStageIndicator;

	/// <summary>
	/// Exposes the floater as a GameObject; the setter stores the RectTransform of the object it is
	/// given.
	/// </summary>
	public GameObject Floater
	{
		get
		{
			return floater != null ? floater.gameObject : null;
		}
		set
		{
			floater = value.GetComponent<RectTransform>();
		}
	}


	public virtual void Init()
	{
		RectTransform prefab = ExpeditionUi.Instance.locationFloaterPrefab;
		// Destroying the previous instance keeps repeated Init calls from leaving extra floaters
		// in the overlay.
		if (floater != null)
		{
			Destroy(floater.gameObject);
		}
		floater = Instantiate(prefab);
		ExpeditionUi.Instance.AddOverlay(floater.gameObject);
        // Init must run before UpdateLocation, which relies on both the floater and this
        // indicator; the prefab needs a CurrentStage child with a ParticleSystem.
        currentStageIndicator = floater.transform.Find("CurrentStage").GetComponent<ParticleSystem>();

        UpdateFloaterPosition();
	}

    /// <summary>
    /// Steps run in a fixed order: defaults first, then the boss image, then encounter details, and
    /// the defeated state last so its victory sprite overrides any earlier choice. For example, a
    /// defeated boss stage with an encounter ends with VictoryFloater and the hero mask hidden.
    /// </summary>
    public virtual void UpdateLocation(EncounterData encounter, bool defeated, bool currentStage, Hero.HeroType boss = null)
    {
        Transform markerTransform = floater.transform.Find("Marker");

        currentStageIndicator.gameObject.SetActive(currentStage);
        markerTransform.GetComponent<Image>().sprite = defeated ? ExpeditionUi.Instance.locationSpriteConquered : ExpeditionUi.Instance.locationSpriteEnemy;

        Image encounterImage = floater.transform.Find("Encounter/Image").GetComponent<Image>();
        TitanClickable clickable = encounterImage.GetComponent<TitanClickable>();
        clickable.onClick.RemoveAllListeners();
        clickable.SetText(defeated ? LocalizationController.instance.Localize("Tooltip_ExpeditionSkyGaurd") : LocalizationController.instance.Localize("Tooltip_ExpeditionPlayer"));

        // On the current stage the tooltip is dropped and clicks go to the UI's stage indicator
        // handler; listeners are cleared first so repeated updates don't stack handlers.
        if (currentStage)
        {
            clickable.SetText(null);
            clickable.onClick.RemoveAllListeners();
            clickable.onClick.AddListener(() => ExpeditionUi.Instance.StageIndicatorClicked());
        }

        floater.transform.Find("Encounter/Name").gameObject.SetActive(false);
        floater.transform.Find("Encounter/Level").gameObject.SetActive(false);

        if (boss != null)
        {
            // Boss Encounter
            encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>("WorldMap/Textures/Floater_Worldmap_Type_Titan_Enemy");

            floater.Find("Encounter/Image/Mask").gameObject.SetActive(true);
            floater.Find("Encounter/Image/Mask/Hero").GetComponent<Image>().sprite = boss.GetSmallImage(false);
        }
        else
        {
            floater.Find("Encounter/Image/Mask").gameObject.SetActive(false);
            encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>("WorldMap/Textures/Floater_Worldmap_Type_Pvp");
        }

        if (encounter != null)
        {
            // Encounter
            floater.transform.Find("Encounter").gameObject.SetActive(true);
            floater.transform.Find("Encounter/Name").gameObject.SetActive(true);
            floater.transform.Find("Encounter/Level").gameObject.SetActive(true);

            floater.transform.Find("Encounter/Name").GetComponent<TextMeshProUGUI>().text = encounter.GetLocalizedName();
            // A level of -1 leaves the level text empty.
            floater.transform.Find("Encounter/Level").GetComponent<TextMeshProUGUI>().text = encounter.level == -1 ? string.Empty : encounter.level.ToString();

            // Without a boss, the encounter picks the Pvp sprite for human opponents and Ai
            // otherwise, replacing the default set above.
            if (boss == null)
            {
                string spritePath = "WorldMap/Textures/Floater_Worldmap_Type_";
                if (encounter.isHuman)
                {
                    spritePath += "Pvp";
                }
                else
                {
                    spritePath += "Ai";
                }
                encounterImage.sprite = ResourceLoader.Instance.Load<Sprite>(spritePath);
            }
            encounterImage.material = null;

        }
        else if (boss != null && !defeated)
        {
            floater.Find("Encounter").gameObject.SetActive(true);
            floater.transform.Find("Encounter/Name").GetComponent<TextMeshProUGUI>().text = string.Empty;
            floater.transform.Find("Encounter/Level").GetComponent<TextMeshProUGUI>().text = string.Empty;
            floater.transform.Find("Encounter/Image").GetComponent<TitanClickable>().SetText(boss.GetLocalizedFlavorText());
        }

        // only when finished
        if (defeated)
        {
            encounterImage.sprite = ExpeditionUi.Instance.VictoryFloater;
            floater.Find("Encounter/Image/Mask").gameObject.SetActive(false);
        }
    }

    public void UpdateFloaterPosition() {
        if (floater == null || ExpeditionUi.Instance == null)
        {
            return;
        }
        // Viewport coordinates run from 0 to 1, so using them as both anchors pins the floater to
        // that fraction of its parent rect, and the zero anchored position removes any offset.
        var screenPos = CameraControl.Instance.Camera.WorldToViewportPoint(this.transform.position);
        floater.anchorMin = screenPos;
		floater.anchorMax = screenPos;
		floater.anchoredPosition = Vector3.zero;

        // Manual Scaling depending on zoom level
        float currentZoom = CameraControl.Instance.GetCurrentZoom();
        // Linear mapping from zoom to scale: zoom 0 gives the minimum and 1 the maximum; for
        // example zoom 0.5 with min 0.6 and max 1.0 gives 0.5 * 0.4 + 0.6 = 0.8.
        float newScale = currentZoom * (ExpeditionUi.Instance.floaterScaleMax - ExpeditionUi.Instance.floaterScaleMin) + ExpeditionUi.Instance.floaterScaleMin;
        floater.localScale = new Vector3(newScale, newScale, newScale);
    }
    /// <summary>
    /// The floater is a separate instance made with Instantiate, so it is destroyed here together
    /// with this component.
    /// </summary>
    void OnDestroy()
    {
        if (floater != null)
        {
            Destroy(floater.gameObject);
        }
    }
}
