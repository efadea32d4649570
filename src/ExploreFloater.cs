/*
 * Shows the exploration prompt for one fogged region and handles paying for it. Show stores the
 * region and its world point, works out the coin cost, colors the price by affordability and
 * anchors the panel. Show must run before the buttons are used, because both payment paths reuse
 * the stored region and cost. If the player has enough coins, ExploreClicked pays and starts the
 * reveal. Otherwise it opens the premium panel with this object as listener; a confirmation then
 * pays with the extra flag and uses the premium reveal URL.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// The prompt beside a fogged region that the radar reaches: exploring it costs the coins the
/// radar level of the region names; missing coins can be paid with gems.
/// </summary>
public class ExploreFloater : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    public static ExploreFloater Instance { get; private set; }

    /// <summary>
    /// Stays null until Show runs; SetPosition does nothing while it is null.
    /// </summary>
    private string regionId;
    private Vector3 worldPosition;
    /// <summary>
    /// Only coins are set. The cost is fixed in Show and reused by both payment paths, so the
    /// amount shown is the amount charged.
    /// </summary>
    private CurrencyBag cost;

    internal void Awake()
    {
        Instance = this;
    }

    public void Show(string region, Vector3 worldPos)
    {
        regionId = region;
        worldPosition = worldPos;
        RegionData data = StarmapManager.Instance.GetRegion(regionId);
        // The price comes from the radar room's upgrade values at the level the region requires,
        // not at the player's own radar level.
        cost = new CurrencyBag
        {
            coins = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RadarRoomUpgradeValue>(RoomType.RADAR, data.requiredRadarLevel).explorationCost
        };
        transform.Find("Background/Cost/Text").GetComponent<TextMeshProUGUI>().text = cost.coins.ToString();
        // The color is chosen once in Show and does not change if the balance changes while the
        // panel is open.
        transform.Find("Background/Cost/Text").GetComponent<TextMeshProUGUI>().color = PlayerDataManager.Instance.CanPay(cost) ? Color.white : Properties.instance.notEnoughResourcesColor;
        gameObject.SetActive(true);
        SetPosition();
    }

    public void SetPosition()
    {
        if (regionId == null)
        {
            return;
        }
        RectTransform rect = GetComponent<RectTransform>();
        Vector2 viewportPos = CameraControl.Instance.Camera.WorldToViewportPoint(worldPosition);
        rect.anchorMin = viewportPos;
        rect.anchorMax = viewportPos;
        rect.anchoredPosition = Vector2.zero;
    }

    public void ExploreClicked()
    {
        gameObject.SetActive(false);
        if (!PlayerDataManager.Instance.CanPay(cost))
        {
            Analytics.NotEnoughCoinsToExploreRegion();
            // This object is passed as the listener, which is why the class implements
            // ConfirmPremiumPanel.IConfirmPremiumListener.
            BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(cost, this, CurrencySink.EXPLORING);
            return;
        }
        // Coins leave the local balance before the request is sent. ExploreInternal's failure path
        // syncs with the server.
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.EXPLORING);
        SceneController.Instance.StartCoroutine(ExploreInternal(regionId, false));
    }

    public void PremiumPaymentConfirmed(CurrencyBag premiumCost)
    {
        CommonUi.Instance.CloseAllOverlays();
        // The same coin cost is paid locally with the extra true argument, and the reveal then
        // uses the premium URL.
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.EXPLORING, true);
        SceneController.Instance.StartCoroutine(ExploreInternal(regionId, true));
    }

    /// <summary>
    /// On cancel nothing is paid and the floater stays hidden.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
    }

    public void CloseClicked()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The coins are already paid locally; on failure a sync restores the server's balance. On
    /// success the map state is fetched again so the region comes with its locations, then the fog
    /// lifts.
    /// </summary>
    private IEnumerator ExploreInternal(string region, bool usePremium)
    {
        string url = string.Format(usePremium ? Properties.instance.urls.client.revealRegionRestWithPremium : Properties.instance.urls.client.revealRegion, region);
        TitanWWW www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, true));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Reveal_Region"));
            // The sync is started but not awaited, so the exception below is thrown while the sync
            // runs on SceneController.
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            throw new TitanException("Failed to reveal region " + region, www.answer.statusCode);
        }
        yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncMapStateInternal());
        // With no fog object, the map state is still synced but no reveal is drawn.
        if (Fog.Instance != null)
        {
            Fog.Instance.Reveal(region);
        }
    }
}
