/*
 * Runs the watch-ad alternative inside the revive panel. Init stores the ad type and, unless the
 * player already revived this fight, sets up the button. The button plays an ad if a revive is
 * available now, or shows a countdown until the next one. The finished-ad callback either starts
 * the revive through RevivePanel.ReviveConfirmed or resyncs the player data and reshows the revive
 * panel. Only the REVIVE type is handled, and any other type throws.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using ExtensionMethods;

public class VideoAdPanel : MonoBehaviour {

	public Vector3 revivePanelPositioning;

	AdManager.AdType adType;

	bool Initialized = false;

	public void Init(AdManager.AdType type)
	{
		adType = type;

		if (!FightController.Instance.alreadyRevivedThisFight)
			UpdateWatchAdButton();

		Initialized = true;
	}

	void UpdateWatchAdButton()
	{
		if (adType == AdManager.AdType.REVIVE)
		{
			RectTransform rt = (RectTransform)transform;
			rt.anchoredPosition3D = revivePanelPositioning;
			
			transform.Find ("Container/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_Revive");

			// Both times are compared in UTC. Once the next revive time has passed, the button is
			// enabled only if an ad can be shown.
			if (PlayerDataManager.Instance.ReviveAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow())
			{
				transform.Find ("Container/Button/CostLabel").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_WatchAd");
				transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(AdManager.Instance.VideoAdAvailable());
			}
			else
			{
				transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(false);
				System.TimeSpan pTime = PlayerDataManager.Instance.ReviveAvailableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
				
				// The remaining time is truncated to whole seconds and formatted.
				transform.Find("Container/Button/CostLabel").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("VideoAds_In") + " " + ((int)pTime.TotalSeconds).FormatAsDurationStatic(2);
			}

		}
		else
			throw new TitanException(string.Format("VideoPanel initialized with unsupported ad type: {0}", adType), -1);
	}

	public void WatchAdClicked()
	{
		// If no ad is available on an initialised panel, the click does nothing. Clicking before
		// Init throws.
		if (AdManager.Instance.VideoAdAvailable() && Initialized)
		{
			if (adType == AdManager.AdType.REVIVE)
			{
				AdManager.Instance.ShowVideoAd(AdManager.AdType.REVIVE, AdFinishedRevive);
			}
			else
				throw new TitanException(string.Format("VideoPanel initialized with unsupported ad type: {0}", adType), -1);
		}
		else if(!Initialized)
		{
			throw new System.Exception(" Video ad panel not initialized and trying to watch an ad! ");
		}
	}

	public void AdFinishedRevive(bool adSuccessful)
	{
		// Started on SceneController because this panel's parent overlay is switched off in the
		// success path.
		SceneController.Instance.StartCoroutine(AdFinishedReviveInternal(adSuccessful));
	}

	private IEnumerator AdFinishedReviveInternal(bool adSuccessful)
	{
		if (adSuccessful)
		{
			transform.Find("Container/Button").GetComponent<TitanButton>().SetInteractable(false);
			CommonUi.Instance.SwitchOverlay(this.transform.parent.gameObject, false);
			SceneController.Instance.StartCoroutine(FightUi.Instance.revivePanel.ReviveConfirmed(true));
			// After a successful ad, the revive starts at once and player data syncs with the
			// server 30 seconds later.
			yield return new WaitForSeconds(30);
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
		}
		else
		{
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			UpdateWatchAdButton();
			// Disabling and then re-showing the revive panel rebuilds its cost label and ad
			// button. The exception is thrown only after the failure message is shown.
			FightUi.Instance.revivePanel.gameObject.SetActive(false);
			FightUi.Instance.revivePanel.Show(FightUi.Instance.revivePanel.defeatReason);
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));

			throw new TitanException("VideoAD for revive was watched but returned unsuccsessful", -1);
		}
	}
}
