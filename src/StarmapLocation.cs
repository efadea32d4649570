/*
 * Sets up one location marker on the starmap and its screen-space floater. StarmapRegion calls
 * Init with the region id. Init replaces the serialized data with the StarmapManager entry and
 * reads the player's encounter or expedition state from PlayerDataManager. It toggles child
 * visuals such as the enemy ship, the wormhole or the expedition billboards. Only in a revealed
 * region does it build a floater showing name, level, type sprite and replace notices.
 * UpdateFloaterPosition rescales that floater with camera zoom, Clicked routes input by location
 * type, and OnDisable/OnDestroy hide or destroy the floater.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Clicks on a location are detected through a collider, so Unity adds a BoxCollider when the
/// component is attached.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public class StarmapLocation : MonoBehaviour
{
    //------------------------------------
    // Fields
    //------------------------------------

    public LocationData data;

    //------------------------------------
    // Variables
    //------------------------------------

    public DiscoveredLocationData PlayerSpecificData
    {
        // Null until Init reaches the encounter lookup; Init never sets it for HOME and EXPEDITION
        // locations.
        get { return playerSpecificData; }
    }

    public GameObject Floater
    {
        get { return floater != null ? floater.gameObject : null; }
        // The setter needs an object with a RectTransform; the getter returns null while no
        // floater exists.
        set { floater = value.GetComponent<RectTransform>(); }
    }

    private RectTransform floater;

    private DiscoveredLocationData playerSpecificData;

    public string ParentRegionId;

    public void Init(string parentRegionId, bool justRevealed)
    {
        ParentRegionId = parentRegionId;
        bool replaceOpponent = false;
        GameSettings.ExpeditionSettings expeditionSettings = null;
        // Settings are fetched only for ids listed as expedition locations; for all other
        // locations expeditionSettings stays null. The later expedition branches rely on this same
        // id check rather than on a null test.
        if (GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(data.locationId))
        {
            expeditionSettings = GameSettingsManager.Instance.GameSettings.GetExpeditionSettings(data.locationId);
        }

        // Decides at the end whether a floater is built; the type-specific child visuals below are
        // still set for hidden regions.
        bool isRegionRevealed = PlayerDataManager.Instance.IsRegionRevealed(parentRegionId);

        string expeditionTimeLeftText = string.Empty;

        if (data.locationType != StarmapLocationType.HOME)
        {
            //ignore the values received by the server (they are the same anyway, but now they will be saved in this object too)
            data = StarmapManager.Instance.GetLocation(data.locationId);
            // A location typed as expedition but without settings is treated as an ordinary AI
            // location.
            if (expeditionSettings == null && data.locationType == StarmapLocationType.EXPEDITION)
            {
                data.locationType = StarmapLocationType.AI;
            }

            if (data.locationType != StarmapLocationType.EXPEDITION)
            {
                //check if this server location has a playerspecific encounter
                playerSpecificData = PlayerDataManager.Instance.GetEncounter(parentRegionId, data.locationId);
                // Non-expedition locations without an encounter ship return here, without
                // activating the enemy ship or creating a floater.
                if (playerSpecificData.encounter == null || string.IsNullOrEmpty(playerSpecificData.encounter.shipId))
                {
                    return;
                }
            }

            Transform _enemyShip = transform.Find("Enemy_Ship");
            if (_enemyShip != null)
            {
                _enemyShip.gameObject.SetActive(true);
            }

            switch (data.locationType)
            {
                case StarmapLocationType.AI:
                    // The replace notice is wanted when occupiedSince exceeds
                    // replaceOpponentCoolDownTime; only AI locations set this flag.
                    replaceOpponent = playerSpecificData.occupiedSince > GameSettingsManager.Instance.GameSettings.replaceOpponentCoolDownTime;
                    break;
                case StarmapLocationType.BOSS:
                    // The reveal dialog and camera centering happen only on the Init call made
                    // together with the reveal.
                    if (justRevealed)
                    {
                        string dialogKey = string.Format("DIALOG_BOSS_REVEALED_LEVEL{0}", playerSpecificData.encounter.level);
                        if (DialogController.Instance.Exists(dialogKey))
                        {
                            DialogController.Instance.PlayDialog(dialogKey, Properties.instance.characters.titanfist);
                        }
                        else
                        {
                            Debug.LogWarning("No dialog found for boss level " + playerSpecificData.encounter.level);
                        }
                        CameraControl.Instance.CenterOnPos(transform.position);
                    }
                    break;
                case StarmapLocationType.EVENT:
                    Transform _wormhole = transform.Find("Wormhole");
                    if (_wormhole != null)
                    {
                        _wormhole.gameObject.SetActive(true);
                    }
                    break;
                case StarmapLocationType.EXPEDITION:
                    // Expeditions show their own effect instead of the enemy ship.
                    _enemyShip.gameObject.SetActive(false);
                    //get expedition id
                    string expeditionId = GameSettingsManager.Instance.GameSettings.GetExpeditionIdForLocation(data.locationId);
                    GameSettings.ExpeditionSettings settings = GameSettingsManager.Instance.GameSettings.GetExpeditionSettings(data.locationId);
                    //load the correct effect and instantiate it
                    GameObject effect = ResourceLoader.Instance.Load<GameObject>("Expeditions/StarmapEffects/" + settings.starmapEffect);
                    // The effect is first searched by name among the children, so a repeated Init
                    // reuses the existing child instead of instantiating another one.
                    Transform _marketingPoint = transform.Find(effect.name);
                    GameObject effectObject = (_marketingPoint != null) ? _marketingPoint.gameObject : null;

                    if (effectObject == null)
                    {
                        effectObject = Instantiate(effect);
                        //gets unique name because instantiate(Object original)
                        effectObject.name = effect.name;
                    }
                    effectObject.transform.SetParent(transform, false);
                    effectObject.transform.localPosition = Vector3.zero;

                    //Hide all subobjects
                    foreach (Transform t in effectObject.transform)
                    {
                        // All billboard variants start hidden; at most one of them is turned on
                        // below.
                        t.gameObject.SetActive(false);
                    }

                    //set event expedition timestamps
                    if (settings.eventExpeditionSettings != null)
                    {
                        // Before availableAt the text counts down to the start, and afterwards to
                        // availableUntil. Example: availableAt 90 seconds ahead gives timeleft 90
                        // for the Event_StartsIn text.
                        if (settings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
                        {
                            int timeleft = (int)(settings.eventExpeditionSettings.availableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds);
                            expeditionTimeLeftText = string.Format(LocalizationController.instance.Localize("Event_StartsIn"), ExtensionMethods.Utils.FormatAsDurationStatic(timeleft));
                        }
                        else
                        {
                            int timeleft = (int)(settings.eventExpeditionSettings.availableUntil.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds);
                            expeditionTimeLeftText = string.Format(LocalizationController.instance.Localize("Event_EndsIn"), ExtensionMethods.Utils.FormatAsDurationStatic(timeleft));
                        }
                    }

                    Transform _unrevealed = effectObject.transform.Find("Unrevealed");
                    if (_unrevealed != null)
                    {
                        //If there is a region fog only show expedition name if it is behind the fog
                        _unrevealed.gameObject.SetActive(!isRegionRevealed || (settings.eventExpeditionSettings != null && settings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow()));
                        // Event expeditions show the countdown; other expeditions show the
                        // required player level through the UpgradeWindow_PlayerLevelTooLow text.
                        _unrevealed.Find("Name").GetComponent<TextMeshPro>().text =
                            (settings.eventExpeditionSettings != null) ? expeditionTimeLeftText : string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), settings.requiredPlayerLevel);
                    }

                    //reveal the expedition billboard if it is revealed
                    ExpeditionState playerExpeditionState = PlayerDataManager.Instance.GetExpeditionState(data.locationId);
                    if (isRegionRevealed && playerExpeditionState != null)
                    {
                        if (settings.eventExpeditionSettings == null || settings.eventExpeditionSettings.availableAt.ToUniversalTime() <= TitanTime.TitanUtcNow())
                        {
                            // Players below the required level see tier 1; otherwise the stored
                            // tier is used. The loop then walks down to the highest tier that has
                            // a child. Example: tier 4 with only T1 and T2 tries T4, then T3, and
                            // finds T2.
                            int tier = settings.requiredPlayerLevel <= PlayerDataManager.Instance.Level ? playerExpeditionState.tier : 1;
                            Transform t;
                            do
                            {
                                t = effectObject.transform.Find("T" + tier);
                                tier--;
                            }
                            while (t == null && tier > 0);

                            // Throws only when none of the children T1 up to the start tier
                            // exists.
                            if (t == null)
                            {
                                throw new TitanException(string.Format("No expedition billboard found for {0} at tier {1}", expeditionId, playerExpeditionState.tier));
                            }
                            t.gameObject.SetActive(true);
                        }
                    }
                    break;
            }
        }

        // Hidden regions get no floater; only the child visuals set above apply.
        if (!isRegionRevealed)
        {
            return;
        }

        RectTransform floaterToInstantiate = Properties.instance.locationFloaterPrefab;
        // A new floater is instantiated on each Init that gets this far; LocationFloater links it
        // back to this location.
        floater = Instantiate(floaterToInstantiate) as RectTransform;
        floater.name = "LocationFloater (" + name + ")";
        floater.gameObject.AddComponent<LocationFloater>().LinkedLocation = this;

        //replace ship icon if its the home location
        if (data.locationType == StarmapLocationType.HOME)
        {
            floater.Find("Content/Image/ShipIcon").gameObject.SetActive(true);

            // Unsubscribing first keeps a single handler registered if Init runs more than once.
            ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
            ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
            UpdatePlayerShipIcon();
        }

        string locationText = string.Empty;
        if (GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(data.locationId))
        {
            // The expedition name is set only when the player meets the level and any event has
            // started. Otherwise the text stays empty here, and the grayscale block below may
            // replace it with the level requirement.
            if (PlayerDataManager.Instance.Level >= expeditionSettings.requiredPlayerLevel)
            {
                if (expeditionSettings.eventExpeditionSettings == null ||
                    expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() <= TitanTime.TitanUtcNow())
                {
                    locationText = LocalizationController.instance.Localize("ExpeditionName_" +
                    GameSettingsManager.Instance.GameSettings.GetExpeditionIdForLocation(data.locationId));
                    ExpeditionState expeditionState = PlayerDataManager.Instance.GetExpeditionState(data.locationId);
                    if (expeditionState != null)
                    {
                        // Stage -1 is shown as finished. Example: with maxStage 5, stage -1
                        // displays "Name 5/5".
                        int stage = expeditionState.stage == -1 ? expeditionSettings.maxStage : expeditionState.stage;
                        locationText = string.Format("{0} {1}/{2}", locationText, stage, expeditionSettings.maxStage);
                    }
                    locationText += "\n" + expeditionTimeLeftText;
                }
            }
            if (expeditionSettings.eventExpeditionSettings != null)
            {
                // EventGlow marks event expeditions whether they are available yet or not.
                Floater.transform.Find("Content/EventGlow").gameObject.SetActive(true);
            }
        }
        else
        {
            if (playerSpecificData != null && playerSpecificData.encounter != null)
            {
                locationText = playerSpecificData.encounter.GetLocalizedName();
            }
        }

        // The event location appends its stage progress and rounded health. Example: stage 2 of 4
        // at health 37.6 appends " (2/4)\n38%".
        if (data.locationId == StarmapManager.Instance.eventLocationID && PlayerDataManager.Instance.EventState != null && PlayerDataManager.Instance.EventState.encounter != null)
        {
            locationText += string.Format(" ({0}/{1})\n{2}%",
                 PlayerDataManager.Instance.EventState.stage, PlayerDataManager.Instance.EventState.stages, Mathf.RoundToInt(PlayerDataManager.Instance.MapState.eventState.health));
        }
        floater.transform.Find("Content/Name").GetComponent<TextMeshProUGUI>().text = locationText;

        //get the locationtype sprite
        string spriteUrl = "WorldMap/Textures/Floater_Worldmap_Type_";
        // Human opponents use the Pvp sprite; all others use the camel-case form of the location
        // type name.
        if (playerSpecificData != null && playerSpecificData.encounter.isHuman)
        {
            spriteUrl += "Pvp";
        }
        else
        {
            spriteUrl += ExtensionMethods.Utils.EnumNameToCamelCase(data.locationType.ToString());
        }

        //get the level
        string levelText = string.Empty;
        if (data.locationType == StarmapLocationType.EXPEDITION)
        {
            if (expeditionSettings.requiredPlayerLevel <= PlayerDataManager.Instance.Level)
            {
                ExpeditionState expeditionState = PlayerDataManager.Instance.GetExpeditionState(data.locationId);
                if (expeditionState != null)
                {
                    levelText = ExtensionMethods.Utils.ToRoman(expeditionState.tier);
                }
            }
            // Expeditions override the sprite with their own floater image, or with the
            // EventExpedition default when none is set.
            spriteUrl = !string.IsNullOrEmpty(expeditionSettings.starmapFloater) ? 
                "Expeditions/StarmapFloaters/" + expeditionSettings.starmapFloater : "WorldMap/Textures/Floater_Worldmap_Type_EventExpedition";
        }
        else if (playerSpecificData != null)
        {
            // Encounter level -1 shows no level text; locations without encounter data show the
            // player's own level.
            levelText = playerSpecificData.encounter.level == -1 ? string.Empty : playerSpecificData.encounter.level.ToString();
        }
        else
        {
            levelText = PlayerDataManager.Instance.Level.ToString();
        }
        floater.transform.Find("Content/Level").GetComponent<TextMeshProUGUI>().text = levelText;

        // Small notice for AI opponents, big notice for human ones; both require replaceOpponent.
        floater.transform.Find("Content/ReplaceNotificationSmall").gameObject.SetActive(replaceOpponent && playerSpecificData != null && !playerSpecificData.encounter.isHuman);
        floater.transform.Find("Content/ReplaceNotificationBig").gameObject.SetActive(replaceOpponent && playerSpecificData != null && playerSpecificData.encounter.isHuman);

        Sprite floaterSprite = ResourceLoader.Instance.Load<Sprite>(spriteUrl);
        Image floaterImage = floater.Find("Content/Image").GetComponent<Image>();
        floaterImage.sprite = floaterSprite;
        // The material is cleared to the default; grayscale is applied again below when needed.
        floaterImage.material = null;

        Image heroImage = floater.Find("Content/Image/HeroMask/HeroVisual").GetComponent<Image>();
        // The hero portrait starts hidden and is shown only for expeditions without their own
        // floater image.
        heroImage.transform.parent.gameObject.SetActive(false);

        if (GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(data.locationId))
        {
            if (string.IsNullOrEmpty(expeditionSettings.starmapFloater))
            {
                heroImage.sprite = expeditionSettings.eventExpeditionSettings.GetHeroType().GetSmallImage();
                heroImage.material = null;
                heroImage.transform.parent.gameObject.SetActive(true);
            }

            //Grayscale
            if (PlayerDataManager.Instance.Level < GameSettingsManager.Instance.GameSettings.GetExpeditionSettings(data.locationId).requiredPlayerLevel)
            {
                floaterImage.material = BuildUi.Instance.uiGrayscaleMaterial;
                heroImage.material = BuildUi.Instance.uiGrayscaleMaterial;
                floater.transform.Find("Content/Name").GetComponent<TextMeshProUGUI>().text =
                    string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), expeditionSettings.requiredPlayerLevel);
            }
            else if (expeditionSettings.eventExpeditionSettings != null &&
                    expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
            {
                floaterImage.material = BuildUi.Instance.uiGrayscaleMaterial;
                heroImage.material = BuildUi.Instance.uiGrayscaleMaterial;
            }
        }

        // Placed at the location, turned toward the camera, and then scaled to the current zoom.
        CommonUi.Instance.AddWorldFloater(floater.gameObject);
        floater.transform.position = transform.position;
        floater.transform.rotation = CameraControl.Instance.Camera.transform.rotation;
        UpdateFloaterPosition();
    }

    private void UpdatePlayerShipIcon()
    {
        floater.Find("Content/Image/ShipIcon").GetComponent<RawImage>().texture =  ShipIconRenderer.Instance.GetShipIconTexture(
            SceneController.Instance.PlayerShip.ShipController.ShipType == ShipType.SCOUT);
    }

    /// <summary>
    /// checks if both IDs are the same
    /// </summary>
    public bool LocationIDEquals(string locationID)
    {
        if (data.locationId == locationID)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// scales the floater according the camera position
    /// </summary>
    public void UpdateFloaterPosition()
    {
        if (floater == null || StarmapUi.Instance == null)
        {
            return;
        }

        float zoomValue = CameraControl.Instance.GetCurrentZoom();
        // Interpolates linearly between floaterScaleMin and floaterScaleMax by zoom, then
        // multiplies by 0.1. Example: min 2, max 6 and zoom 0.5 give 0.1 * (0.5 * 4 + 2) = 0.4.
        float floaterScale = 0.1f * ((zoomValue * (StarmapUi.Instance.floaterScaleMax - StarmapUi.Instance.floaterScaleMin)) +
                                      StarmapUi.Instance.floaterScaleMin);
        floater.localScale = new Vector3(floaterScale, floaterScale, floaterScale);
    }

    /// <summary>
    /// Do something when this object gets clicked
    /// </summary>
    /// <returns>whether the click was actually handled by us</returns>
    public bool Clicked()
    {
        // Reset on every click and set again only for expedition locations.
        SceneController.Instance.CurrentExpeditionId = null;
        Debug.Log("starmap location clicked " + data.locationType);

        switch (data.locationType)
        {
            case StarmapLocationType.HOME:
                SceneController.Instance.SwitchToBuildScene();
                return true;
            case StarmapLocationType.EXPEDITION:
                SceneController.Instance.CurrentExpeditionId = GameSettingsManager.Instance.GameSettings.GetExpeditionIdForLocation(data.locationId);
                StarmapUi.Instance.ShowExpeditionWindow();
                return true;
            case StarmapLocationType.AI:
            case StarmapLocationType.PVP:
            case StarmapLocationType.EVENT:
            case StarmapLocationType.BOSS:
                // Attack-type locations without a floater (a hidden region) fall through and
                // return false, so the click counts as unhandled.
                if (floater != null)
                {
                    StarmapUi.Instance.ShowAttackFloater(playerSpecificData, floater.transform.position);
                    return true;
                }
                break;
            default:
                // Any location type not listed above throws.
                throw new System.NotImplementedException();
        }
        return false;
    }

    void OnDisable()
    {
        if (floater != null)
        {
            // The floater is a separately instantiated object, so it is hidden explicitly here.
            floater.gameObject.SetActive(false);
        }
    }

    void OnDestroy()
    {
        // Only HOME locations subscribe in Init, so only they unsubscribe here.
        if (data.locationType == StarmapLocationType.HOME)
        {
            ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
        }
        if (floater != null)
        {
            Destroy(floater.gameObject);
        }
    }
}

/// <summary>
/// Maps location types to ship categories: EVENT and EXPEDITION share the EVENT category, and HOME
/// or any other unlisted type throws.
/// </summary>
public static class LocationTypeExtensions
{
    public static ShipCategory GetCorrespondingShipCategory(this StarmapLocationType type)
    {
        switch (type)
        {
            case StarmapLocationType.AI: return ShipCategory.AI;
            case StarmapLocationType.BOSS: return ShipCategory.BOSS;
            case StarmapLocationType.EVENT:
            case StarmapLocationType.EXPEDITION: return ShipCategory.EVENT;
            case StarmapLocationType.PVP: return ShipCategory.PLAYER;
        }
        throw new TitanException("No ship category defined to fit location type " + type);
    }
}
