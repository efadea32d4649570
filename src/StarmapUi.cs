/*
 * Drives the starmap screen. Init creates the expedition window as a CommonUi overlay and the
 * explore prompt as a hidden child of this screen, and ties the home button's ship icon to
 * ShipSkin.UpdatePlayerShipIcons until OnDestroy. SetEnabled shows or hides this screen along with
 * the shared home HUD. ShowExpeditionWindow, ShowAttackFloater and RegionClicked each call
 * CloseAllOverlays first, so only the newly opened item is left open. updateExpeditionTier cannot
 * go on until SetSceneContainer has filled Locations.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Screen of the starmap scene: the home button, the attack and explore prompts and the expedition
/// window. SetSceneContainer picks up the locations of the loaded starmap scene.
/// </summary>
public class StarmapUi : MonoBehaviour
{
    public float floaterScaleMax;
    public float floaterScaleMin;
    /// <summary>
    /// Added to the prompt position's x when the camera centres on it. For example, an offset of 2
    /// and a prompt at (5,0,3) centre the camera on (7,0,3).
    /// </summary>
    public float attackFloaterOffset;

    public ExpeditionWindow expeditionWindowPrefab;
    public ExploreFloater exploreFloaterPrefab;
    public AudioSource gemCollectionSound;

    public static StarmapUi Instance { get; private set; }
    public StarmapLocation[] Locations { get; private set; }

    private ExpeditionWindow expeditionWindow;
    private ExploreFloater exploreFloater;

    internal void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        // The window starts hidden. It is registered with CommonUi so that SwitchOverlay and
        // CloseAllOverlays reach it.
        expeditionWindow = Instantiate(expeditionWindowPrefab);
        expeditionWindow.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(expeditionWindow.gameObject);
        expeditionWindow.Init();

        exploreFloater = Instantiate(exploreFloaterPrefab);
        // Passing false keeps the prefab's local layout, so the prompt sits inside this screen and
        // hides when the screen hides.
        exploreFloater.transform.SetParent(transform, false);
        exploreFloater.gameObject.SetActive(false);

        ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
    }

    public void OnDestroy()
    {
        // Undoes the subscription made in Init, so the handler is not called on a destroyed
        // screen.
        ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
    }

    void UpdatePlayerShipIcon()
    {
        // The HomeButton/ShipIcon child is looked up by path on every call. Scout ships get the
        // closer-shot icon set.
        transform.Find("HomeButton/ShipIcon").GetComponent<RawImage>().texture =
            ShipIconRenderer.Instance.GetShipIconTexture(SceneController.Instance.PlayerShip.ShipController.ShipType == ShipType.SCOUT);
    }

    /// <summary>
    /// The starmap keeps the whole home HUD: avatar, misc and alliance buttons and resources.
    /// </summary>
    public void SetEnabled(bool set)
    {
        PlayerAvatar.Instance.gameObject.SetActive(set);
        MiscButtons.Instance.gameObject.SetActive(set);
        AllianceButtons.Instance.gameObject.SetActive(set);
        ResourcesPanel.Instance.gameObject.SetActive(set);
        if (!set)
        {
            // Prompts are closed before hiding, so none are still open when the screen comes back.
            CloseFloaters();
        }
        gameObject.SetActive(set);
        if (set)
        {
            // Refreshes the icon on every show, in addition to the skin event.
            UpdatePlayerShipIcon();
        }
    }

    public void SetSceneContainer(GameObject sceneContainer)
    {
        // Passing true also collects locations on inactive objects. Until this runs, Locations
        // stays null.
        Locations = sceneContainer.GetComponentsInChildren<StarmapLocation>(true);
    }

    public void ShowExpeditionWindow()
    {
        CloseAllOverlays();
        expeditionWindow.UpdateUI();
        CommonUi.Instance.SwitchOverlay(expeditionWindow.gameObject);
    }

    /// <summary>
    /// Runs after a finished expedition tier sent the player back here: once the starmap stands,
    /// the camera goes to the expedition, its completion dialogue plays and the window shows the
    /// new tier.
    /// </summary>
    public IEnumerator updateExpeditionTier()
    {
        while (SceneController.Instance.LoadingScene || SceneController.Instance.CurrentScene != Scene.STARMAP || Locations == null)
        {
            // Polls every 0.1 s until no scene is loading, the starmap is current and Locations is
            // set.
            yield return new WaitForSeconds(0.1f);
        }
        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        if (string.IsNullOrEmpty(expeditionId))
        {
            // With no current expedition, the camera does not move and no dialogue plays.
            yield break;
        }
        string locationId = GameSettingsManager.Instance.GameSettings.expeditions[expeditionId].locationId;
        foreach (StarmapLocation location in Locations)
        {
            if (location.LocationIDEquals(locationId))
            {
                // Every matching location recentres the camera, so if several match, the last one
                // wins.
                CameraControl.Instance.CenterOnPos(location.transform.position);
            }
        }
        // ShowExpeditionWindow is handed to ExpeditionUi as a callback.
        ExpeditionUi.Instance.PlayTierCompletedDialogueIfNecessary(ShowExpeditionWindow);
    }

    public void ShowAttackFloater(DiscoveredLocationData locationData, Vector3 floaterPos)
    {
        CloseAllOverlays();
        AttackFloater.Instance.gameObject.SetActive(true);
        AttackFloater.Instance.UpdateUI(locationData, floaterPos);
        CameraControl.Instance.CenterOnPos(floaterPos + new Vector3(attackFloaterOffset, 0, 0), null, true);
    }

    public void RegionClicked(string regionId, Vector3 floaterPos)
    {
        CloseAllOverlays();
        exploreFloater.Show(regionId, floaterPos);
    }

    public void PlayGemCollectionSound()
    {
        if (gemCollectionSound != null)
        {
            gemCollectionSound.Play();
        }
    }

    public void HomeClicked()
    {
        CloseAllOverlays();
        SceneController.Instance.SwitchToBuildScene();
    }

    public void CloseAllOverlays()
    {
        CommonUi.Instance.CloseAllOverlays();
        CloseFloaters();
    }

    void CloseFloaters()
    {
        AttackFloater.Instance.gameObject.SetActive(false);
        // exploreFloater is null before Init. SetEnabled(false) can reach this method earlier than
        // that.
        if (exploreFloater != null)
        {
            exploreFloater.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Back closes an open prompt first, then overlays, and goes home only when nothing is open.
    /// </summary>
    public void AndroidBackButtonPressed()
    {
        // Open prompts are closed first. Overlays and leaving the starmap each wait for a later
        // press.
        if (AttackFloater.Instance.gameObject.activeSelf || exploreFloater.gameObject.activeSelf)
        {
            CloseFloaters();
        }
        else if (CommonUi.Instance.IsOverlayOpen())
        {
            CommonUi.Instance.CloseAllOverlays();
        }
        else
        {
            HomeClicked();
        }
    }
}
