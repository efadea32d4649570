/*
 * Sets up one fogged starmap region and its region floater. Init reloads the region data from
 * StarmapManager and asks PlayerDataManager whether the region is revealed. Revealed regions
 * activate and initialize all child locations, drop the floater and disable their box collider.
 * Hidden ones initialize only their expedition locations and may create a clickable floater once
 * the player's radar level is high enough. A just-revealed region also shows its loyalty reward if
 * its id is in the PlayerPrefs list. The remaining methods scale, hide, show and destroy the
 * floater.
 */
using UnityEngine;
using UnityEngine.UI;

public class StarmapRegion : MonoBehaviour
{
    //------------------------------------
    // Fields
    //------------------------------------

    public RegionData data;

    /// <summary>
    /// When above zero, the floater is held back until this many regions with the same required
    /// radar level are revealed.
    /// </summary>
    public int ShowAfterXOtherReveals;

    //------------------------------------
    // Variables
    //------------------------------------

    public bool Revealed { get; private set; }

    private RectTransform floater;

    //------------------------------------
    // Event Functions / Coroutines
    //------------------------------------

    /// <summary>
    /// initializes the region and all contained locations and creates a floater.
    /// </summary>
    /// <returns>true if the region is still hidden but within the player's radar level else false</returns>
    public bool Init(int playerRadarLevel, bool justRevealed)
    {
        //load data from starmapmanager
        data = StarmapManager.Instance.GetRegion(data.regionId);
        if (data == null)
        {
            throw new TitanException("No data found for region " + name + ", " + data.regionId);
        }

        //set revealed property
        Revealed = PlayerDataManager.Instance.IsRegionRevealed(data.regionId);

        // Includes inactive children, since the locations of a hidden region may be inactive until
        // they are activated below.
        StarmapLocation[] locations = GetComponentsInChildren<StarmapLocation>(true);
        //Reveal all region locations
        if (Revealed) 
        {
            // Each location is activated and initialized; justRevealed is passed on so boss
            // locations can play their reveal dialog.
            for (int i = 0; i < locations.Length; i++)
            {
                locations[i].gameObject.SetActive(true);
                locations[i].Init(data.regionId, justRevealed);
            }
            if (floater != null)
            {
                Destroy(floater.gameObject);
            }
            // A revealed region stops receiving clicks through its own collider.
            GetComponent<BoxCollider>().enabled = false;
        }
        else
        {
            //InitExpedition
            for (int i = 0; i < locations.Length; i++)
            {
                // Expedition locations are initialized even inside fog so their effects and labels
                // are set; they are not activated here.
                if (GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(locations[i].data.locationId))
                {
                    locations[i].Init(data.regionId, false);
                }
            }

            bool showAfterXOtherReveals = false;
            if(ShowAfterXOtherReveals > 0)
            {
                // Example: ShowAfterXOtherReveals 2 with one matching revealed region gives count
                // 1, so no floater is created yet.
                int count = 0;
                foreach (var region in Fog.Instance.Regions)
                {
                    if (region.data.requiredRadarLevel == data.requiredRadarLevel && region.Revealed)
                    {
                        count++;
                    }
                }
                showAfterXOtherReveals = count < ShowAfterXOtherReveals;
            }

            //instantiate floater only if it is enough fog destroyed and the region is the right one
            if (floater == null &&
                playerRadarLevel >= data.requiredRadarLevel &&
                !showAfterXOtherReveals)
            {
                RectTransform floaterToInstantiate = Properties.instance.regionFloaterPrefab;
                floater = Instantiate(floaterToInstantiate) as RectTransform;
                floater.name = "RegionFloater (" + name + ")";
                floater.gameObject.AddComponent<RegionFloater>().LinkedRegion = this;
                floater.gameObject.SetActive(true);

                CommonUi.Instance.AddWorldFloater(floater.gameObject);
                floater.transform.position = transform.position;
                floater.transform.rotation = CameraControl.Instance.Camera.transform.rotation;
            }
        }

        //Show collectable loyalty reward
        if (Revealed  && justRevealed)
        {
            // Entries are region ids separated by '|'; only the first LoyaltyRewardLocation child,
            // inactive ones included, is shown.
            if (new System.Collections.Generic.List<string>(PlayerPrefs.GetString("LoyaltyRewardPreviousLocations").Split('|')).Contains(data.regionId))
            {
                var loyaltyRewardLocations = GetComponentsInChildren<LoyaltyRewardLocation>(true);
                if (loyaltyRewardLocations.Length > 0)
                {
                    loyaltyRewardLocations[0].Set(true);
                }
            }
        }
        // True only for a region that is still fogged but within radar range.
        return !Revealed && playerRadarLevel >= data.requiredRadarLevel;
    }

    /// <summary>
    /// scales the floater according the camera position
    /// </summary>
    public void UpdateFloaterPosition()
    {
        if (floater == null)
        {
            return;
        }

        float zoomValue = CameraControl.Instance.GetCurrentZoom();
        // Same zoom interpolation as StarmapLocation.UpdateFloaterPosition.
        float floaterScale = 0.1f * ((zoomValue * (StarmapUi.Instance.floaterScaleMax - StarmapUi.Instance.floaterScaleMin)) +
                                      StarmapUi.Instance.floaterScaleMin);
        floater.localScale = new Vector3(floaterScale, floaterScale, floaterScale);
    }

    void OnDestroy()
    {
        if (floater != null)
        {
            Destroy(floater.gameObject);
        }
    }

    //------------------------------------
    // Other Functions
    //------------------------------------

    /// <summary>
    /// invokes the display of the linked RegionWindow if the floater belongs to this location
    /// </summary>
    public void Clicked()
    {
        if (floater != null)
        {
            // The position of the floater's Image child is passed along with the region id.
            Vector3 pos = floater.Find("Image").position;
            StarmapUi.Instance.RegionClicked(data.regionId, pos);
        }
    }

    /// <summary>
    /// hides the floater
    /// </summary>
    public void HideFloater()
    {
        // Hiding and unhiding only toggle activity; the floater stays until a reveal or OnDestroy
        // destroys it.
        if (floater != null)
        {
            floater.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// unhides the floater
    /// </summary>
    public void UnhideFloater()
    {
        if (floater != null)
        {
            floater.gameObject.SetActive(true);
        }
    }
}
