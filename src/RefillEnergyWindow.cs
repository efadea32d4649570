/*
 * Builds and drives the energy refill dialog, which offers a video ad that grants a fixed amount
 * of uranium or, in fight scenes only, a gem purchase that tops uranium storage up to capacity.
 * Init registers the singleton and the close hook, and Show fills the dialog from player data and
 * opens it as an overlay. The click handlers either pay gems locally or start an ad whose result
 * is confirmed by a server request before energy is granted. Every finished path ends by invoking
 * the callback passed to Show.
 */
using TMPro;
using ExtensionMethods;
using System.Collections;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RefillEnergyWindow : MonoBehaviour
{
    /// <summary>
    /// Assigned only in Init, and ResourcesPanel reads it, so Init must run before either of them
    /// uses it.
    /// </summary>
    public static RefillEnergyWindow Instance;
    /// <summary>
    /// Set by each Show call. The first argument is true when energy was granted, and the second is
    /// true only on the gem refill path.
    /// </summary>
    private UnityAction<bool, bool> callbackOnClose;

    /// <summary>
    /// Snapshot of EnergyAdAvailableAt taken when an ad starts. While player data still holds this
    /// same value, no server sync has moved the cooldown yet, so Show and ResourcesPanel keep the
    /// ad option unusable.
    /// </summary>
    public DateTime energyAdAvailableTimeBeforeServerSync = new DateTime(1, 2, 3);

    public void Init()
    {
        Instance = this;
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(CloseClicked);
    }

    public void Show(UnityAction<bool, bool> callbackOnClose = null)
    {
        this.callbackOnClose = callbackOnClose;

        var energyGained = GameSettingsManager.Instance.GameSettings.videoAdSettings.GetTotalRefilledEnergy();
        transform.Find("BubbleLeft/Options/VideoAd/EnergyPanel/Text").GetComponent<TextMeshProUGUI>().text = "+" + energyGained;
        // Previews the fill level after the ad: for example, 50 uranium plus 30 gained over a
        // capacity of 100 gives 0.8.
        transform.Find("BubbleLeft/Options/VideoAd/EnergyPanel/Slider").GetComponent<Slider>().value = (float)(PlayerDataManager.Instance.CurrencyBag.uranium + energyGained) / SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
        if (PlayerDataManager.Instance.EnergyAdAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow())
        {
            transform.Find("BubbleLeft/Options/VideoAd/Button/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_WatchAd");
            // The cooldown has passed, but the button is enabled only when an ad can be served and
            // no earlier ad is still awaiting a sync.
            transform.Find("BubbleLeft/Options/VideoAd/Button").GetComponent<TitanButton>().SetInteractable(AdManager.Instance.VideoAdAvailable() && energyAdAvailableTimeBeforeServerSync != PlayerDataManager.Instance.EnergyAdAvailableAt);
        }
        else
        {
            transform.Find("BubbleLeft/Options/VideoAd/Button").GetComponent<TitanButton>().SetInteractable(false);
            // For example, availability 90 seconds from now shows FormatAsDurationStatic(90) after
            // the localized prefix.
            var timeUntilAvailable = PlayerDataManager.Instance.EnergyAdAvailableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
            transform.Find("BubbleLeft/Options/VideoAd/Button/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_In") + " " + Utils.FormatAsDurationStatic((int)timeUntilAvailable.TotalSeconds);
        }

        // The gem option fills the whole shortfall: a capacity of 100 with 40 uranium offers +60
        // at its converted gem price.
        var missingEnergy = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) - PlayerDataManager.Instance.Uranium;
        var missingEnergyInPremium = GameSettingsManager.Instance.ConvertUraniumToPremium(missingEnergy);
        transform.Find("BubbleLeft/Options/Gems/EnergyPanel/Text").GetComponent<TextMeshProUGUI>().text = "+" + missingEnergy;
        transform.Find("BubbleLeft/Options/Gems/Button/Text").GetComponent<TextMeshProUGUI>().text = missingEnergyInPremium.ToString();
        transform.Find("BubbleLeft/Options/Gems").gameObject.SetActive(SceneController.Instance.CurrentScene == Scene.FIGHT);

        CommonUi.Instance.SwitchOverlay(gameObject, true);
        
    }

    public void WatchAdClicked()
    {
        // Recorded before the ad plays, so the ad button stays disabled until a sync changes the
        // availability time.
        energyAdAvailableTimeBeforeServerSync = PlayerDataManager.Instance.EnergyAdAvailableAt;
        AdManager.Instance.ShowVideoAd(AdManager.AdType.ENERGY, AdFinishedEnergy);
    }

    public void RefillWithGemsClicked()
    {
        // Recomputed at click time, so the price matches the current shortfall rather than the
        // values shown when the dialog opened.
        var missingEnergy = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) - PlayerDataManager.Instance.Uranium;
        var missingEnergyInPremium = GameSettingsManager.Instance.ConvertUraniumToPremium(missingEnergy);

        // A failed payment returns without closing the dialog or invoking the callback.
        if (!PlayerDataManager.Instance.PayLocal(new CurrencyBag { gems = missingEnergyInPremium }, CurrencySink.BATTLE_ENERGY_REFILL))
        {
            return;
        }
        PlayerDataManager.Instance.WinResourcesLocal(new CurrencyBag { uranium = missingEnergy }, CurrencySource.BATTLE_ENERGY_REFILL);

        if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            // The analytics event fires only inside an expedition, and it needs a current
            // location.
            Analytics.ExpeditionUraniumRecharge(missingEnergyInPremium);
        }

        CommonUi.Instance.CloseAllOverlays();
        callbackOnClose?.Invoke(true, true);
    }

    public void CloseClicked()
    {
        // Registered with DialogLikeWindow in Init, so dismissing the dialog reports no energy
        // gained.
        callbackOnClose?.Invoke(false, false);
    }

    private void AdFinishedEnergy(bool adSuccessful)
    {
        SceneController.Instance.StartCoroutine(AdFinishedEnergyInternal(adSuccessful));
    }


    private IEnumerator AdFinishedEnergyInternal(bool adSuccessful)
    {
        if (adSuccessful)
        {
            // The ad type is lower-cased into the callback URL template so the server can confirm
            // the view.
            string url = String.Format(Properties.instance.urls.client.videoAdCallback, AdManager.AdType.ENERGY.ToString().ToLower());
            TitanWWW www = new TitanWWW(url);
            yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
            // A failed server answer turns a watched ad into a failure, and no energy is granted
            // locally.
            if (!www.answer.isSuccess)
            {
                adSuccessful = false;
            }
        }

        if (adSuccessful)
        {
            var energyGained = GameSettingsManager.Instance.GameSettings.videoAdSettings.GetTotalRefilledEnergy();
            PlayerDataManager.Instance.WinResourcesLocal(new CurrencyBag { uranium = energyGained }, CurrencySource.VIDEO_AD);
        }
        else
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
            // After a failure, a resync brings local data back in line with the server's.
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
        }

        // The second argument is always false on the ad path.
        callbackOnClose?.Invoke(adSuccessful, false);
    }

}
