/*
 * Shows the rewards from an expedition chest, adding each reward display with an animation one
 * after another after a short delay. Open records whether the chest was premium or came from an
 * ad, and those flags decide what OkayClicked does afterwards. A null reward skips the window,
 * runs OkayClicked at once and shows a failure message that depends on the ad flag.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using ExtensionMethods;

public class ChestsRewardWindow : MonoBehaviour {
	public static ChestsRewardWindow Instance;
	private LootDisplayContainer lootDisplayContainer;
	private bool premiumChest = false;
	private bool adChest = false;

	public void Init() {
		Instance = this;
		
		transform.Find("Window/GoToStarmapButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Okay");
		transform.Find("Window/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Chest_Rewards");

		lootDisplayContainer = transform.Find("Window/GridContainer/Content/Rewards").GetComponent<LootDisplayContainer>();
	}

	/// <summary>
	/// Waits 0.3 s, then waits for each display's animation to finish before starting the next one,
	/// so rewards appear one at a time.
	/// </summary>
	private IEnumerator UpdateWindow(Loot reward) {
		yield return new WaitForSeconds(.3f);

		if(reward != null) {
			LootDisplay[] displays = reward.GetDisplays();
			foreach(LootDisplay display in displays) {
				yield return SceneController.Instance.StartCoroutine(displayRewardItemThenWait(display));
			}
		}
	}

	public void Open(Loot reward, bool premiumChestActive = false, bool adWatched = false) {
		premiumChest = premiumChestActive;
		adChest = adWatched;
		if(reward != null) {
			// World input stays off while the window is open. SkipClicked and the non-ad path of
			// OkayClicked turn it back on.
			ExpeditionUi.Instance.WorldInput.gameObject.SetActive(false);
			gameObject.SetActive(true);
			StartCoroutine(UpdateWindow(reward));
		}
		else {
			// OkayClicked runs with the flags just set, so a failed ad chest also starts the
			// delayed server sync.
			OkayClicked();
			if(adWatched) {
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
			}
			else {
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_FailedToCollectChest"));
			}
		}
	}

	#region UI Event Methods

	public void SkipClicked() {
		ExpeditionUi.Instance.TreasureCollected();
		ExpeditionUi.Instance.WorldInput.gameObject.SetActive(true);
		if(lootDisplayContainer != null)
			lootDisplayContainer.Clear();
		CommonUi.Instance.CloseAllOverlays();

		ExpeditionUi.Instance.ResetPremiumChest();
	}

	public void OkayClicked() {
		// For a normal chest the premium chest offer opens after closing. For a premium chest the
		// treasure is marked collected, and the expedition UI is refreshed unless the current
		// expedition's stage is 0.
		if(!adChest) {
			if(premiumChest) {
				ExpeditionUi.Instance.TreasureCollected();
				if(PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId].stage != 0)
					ExpeditionUi.Instance.UpdateUI();
			}
			ExpeditionUi.Instance.WorldInput.gameObject.SetActive(true);
			lootDisplayContainer.Clear();
			CommonUi.Instance.CloseAllOverlays();

			if(!premiumChest) {
				ExpeditionUi.Instance.OpenPremiumChestUi();
			}
		}
		else
		{
			lootDisplayContainer.Clear();
			SceneController.Instance.StartCoroutine(OkayClickedAdChest());
		}
	}

	private IEnumerator OkayClickedAdChest()
	{
		//Close Screen
		CommonUi.Instance.SwitchOverlay(FightUi.Instance.endGamePanel.gameObject, true);

		// Currently ad rewards do not have a callback that can be used, so we wait a while and then sync with the server.
		// This forces the rewards to be processed even if the player is playing a game and we want them to receive the reward.
		yield return new WaitForSeconds(30f);
		yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
	}

	public void CloseClicked() {
	}

	#endregion

	/// <summary>
	/// Runs the container's animated add on SceneController and waits until it finishes.
	/// </summary>
	private IEnumerator displayRewardItemThenWait(LootDisplay lootDisplay) {
		yield return SceneController.Instance.StartCoroutine(lootDisplayContainer.AddAnimatedDisplay(lootDisplay));
	}
}
