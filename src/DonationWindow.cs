/*
 * Alliance donation popup: it shows coin, gem and real-money donation options for the player's
 * alliance center level, takes payment, updates the local alliance treasury and the player's
 * donation record, and then reports the donation to the server. Open chooses between the normal
 * panel and the larger boost panel, remembers the boost type, and then calls UpdateWindow to fill
 * in the texts. Coin payments go through CoinDonationClicked. If the player is short of coins, the
 * premium missing-resources flow calls back into PremiumPaymentConfirmed. Gem payments confirm
 * through DonateWithPremiumListener or GemDonationForBoostPremiumConfirmation. Each server call
 * runs as a coroutine after the local state has already changed.
 */
using System;
using System.Collections;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DonationWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener, IPointerDownHandler
{
	/// <summary>
	/// Set by Init so other windows can reach this popup. It holds only the most recent instance
	/// that was initialised.
	/// </summary>
	public static DonationWindow Instance;
	GameObject NormalWindowSize;
	GameObject LargeWindowSize;
	AllianceData Alliance;
	/// <summary>
	/// Set only by Open when a boost type is given. It keeps that value across later normal opens,
	/// and the boost IAP id and the boost confirmation both read it.
	/// </summary>
	RoomType currentBoostType;

	/// <summary>
	/// Confirmation callback for plain gem donations. It carries the donation amount from
	/// GemDonationClicked to ConfirmPremiumDonation, because the premium panel only hands back the
	/// cost.
	/// </summary>
	private class DonateWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly DonationWindow parent;
		private readonly int coinsAdded;

		public DonateWithPremiumListener(DonationWindow parent, int coinsAdded)
		{
			this.parent = parent;
			this.coinsAdded = coinsAdded;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost)
		{
			parent.ConfirmPremiumDonation(cost, coinsAdded);
		}

		public void PremiumPaymentCancelled()
		{
			CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject);
		}
	}

	/// <summary>
	/// Must run before Open, because Open toggles the two size containers that are looked up here.
	/// The large panel starts hidden.
	/// </summary>
	public void Init()
	{
		Instance = this;
		NormalWindowSize = transform.Find("Content/NormalWindowSize").gameObject;
		LargeWindowSize = transform.Find("Content/LargeWindowSize").gameObject;
		LargeWindowSize.SetActive(false);
	}

	/// <summary>
	/// Every donation value is read from the upgrade table for the level of the first alliance
	/// center room. Indexing [0] throws if the ship has no such room. The allianceBoost flag picks
	/// which panel's labels are written, and only the normal panel has a coin option and a
	/// cooldown.
	/// </summary>
	public void UpdateWindow(bool allianceBoost = false, string boostDescription = null)
	{
		int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
		UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);
		int coinDonation = roomValue.donationAmountCoins;
		int gemDonation = roomValue.donationAmountGems;
		int moneyDonation = roomValue.donationAmountPurchase;

		// The gem button shows a premium price converted from the gem donation amount, while its
		// description shows the raw amount.
		int gemCostForGemDonation = GameSettingsManager.Instance.ConvertResourcesToPremium(roomValue.donationAmountGems);

		if (!allianceBoost)
		{

			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_DonationCoinType");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), coinDonation);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), gemDonation);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), moneyDonation);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/CostContainer/CoinButton/CostLabel").GetComponent<TextMeshProUGUI>().text = coinDonation.ToString();
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel").GetComponent<TextMeshProUGUI>().text = gemCostForGemDonation.ToString();

			// The money button is hidden when no donation in-app purchase is currently available,
			// and its price label is then cleared.
			var currentDonationInAppPurchase = PlayerDataManager.Instance.GetCurrentAllianceDonationIAP();
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney").gameObject.SetActive(currentDonationInAppPurchase != null);
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Price").GetComponent<TextMeshProUGUI>().text = currentDonationInAppPurchase != null ? currentDonationInAppPurchase.price : string.Empty;

			TitanButton coinDonationButton = transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonCoins").GetComponent<TitanButton>();
			// The cooldown ends donationCooldown seconds after the latest coin donation. For
			// example, if the last donation was at time T with a 3600 s cooldown and the current
			// time is T+2400 s, the remaining time is 1200 s. The button is then disabled and its
			// label shows 1200 s formatted as a duration.
			DateTime noLongerInCooldown = PlayerDataManager.Instance.LatestAllianceDonation.AddSeconds(GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown);
			TimeSpan remainingCooldown = noLongerInCooldown.Subtract(TitanTime.TitanUtcNow());
			bool coinDonationOnCooldown = remainingCooldown.TotalSeconds > 0;
			if (coinDonationOnCooldown)
			{
				string t = ( (int)remainingCooldown.TotalSeconds ).FormatAsDurationStatic( );
				transform.Find ("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Cooldown").GetComponent<TextMeshProUGUI> ().text = string.Format (LocalizationController.instance.Localize ("DonationWindow_CoolDownRemaining"), t); coinDonationButton.SetInteractable (false);
			} else {
				transform.Find ("Content/NormalWindowSize/DonationTypes/DonationButtonCoins/Cooldown").GetComponent<TextMeshProUGUI> ().text = string.Format (LocalizationController.instance.Localize ("DonationWindow_CoolDown"), GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown.FormatAsDurationStatic());
			}

			// Inactive child images are included, so a grey state stays correct when hidden parts
			// are shown later. A null material restores the default UI material.
			foreach (Image image in coinDonationButton.GetComponentsInChildren<Image>(true))
			{
				image.material = coinDonationOnCooldown ? BuildUi.Instance.uiGrayscaleMaterial : null;
			}
			coinDonationButton.SetInteractable(!coinDonationOnCooldown);

			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonGems/Cooldown").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
			transform.Find("Content/NormalWindowSize/DonationTypes/DonationButtonMoney/Cooldown").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
		}
		else if (allianceBoost)
		{
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_DonationGemType");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), gemDonation);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("DonationWindow_DonatateButtonDescription"), moneyDonation);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/CostContainer/PremiumButton/CostLabel").GetComponent<TextMeshProUGUI>().text = gemCostForGemDonation.ToString();

			var currentDonationInAppPurchase = PlayerDataManager.Instance.GetCurrentAllianceDonationIAP();
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney").gameObject.SetActive(currentDonationInAppPurchase != null);
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Price").GetComponent<TextMeshProUGUI>().text = currentDonationInAppPurchase != null ? currentDonationInAppPurchase.price : string.Empty;

			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonGems/Cooldown").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_NoCoolDown");
			transform.Find("Content/LargeWindowSize/DonationTypes/DonationButtonMoney/Cooldown").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("DonationWindow_NoCoolDown");

			// The boost description passed to Open is shown as given. When it is null, the text is
			// null.
			transform.Find("Content/LargeWindowSize/Description").GetComponent<TextMeshProUGUI>().text = boostDescription;
		}
	}

	/// <summary>
	/// The cooldown is checked through PlayerDataManager, not through the button state, so a click
	/// that arrives while the button looks active is still refused with a message.
	/// </summary>
	public void CoinDonationClicked()
	{
		int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
		UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);

		CurrencyBag coinCost = new CurrencyBag { coins = roomValue.donationAmountCoins };

		if ( !PlayerDataManager.Instance.CoinDonationReady() )
		{
			MessageSystem.Instance.Message( LocalizationController.instance.Localize( "Alliance_WaitForCooldown" ) );
		}
		else
		{
			// In the affordable path the coins are deducted locally before the coroutine runs. The
			// coroutine is started on SceneController because deactivating this object on the next
			// line would stop coroutines running on this window.
			if (PlayerDataManager.Instance.CanPay(coinCost))
			{
                PlayerDataManager.Instance.PayLocal(coinCost, CurrencySink.ALLIANCE_DONATION);
				SceneController.Instance.StartCoroutine(CoinDonationAlliance(false));
				gameObject.SetActive(false);
				AllianceWindow.Instance.UpdateWindow();
			}
			else
			{
				// Both windows are hidden before the missing-resources panel opens with this
				// window as its listener. If the player confirms, PremiumPaymentConfirmed receives
				// the premium cost.
				gameObject.SetActive(false);
				AllianceWindow.Instance.gameObject.SetActive(false);
				BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(coinCost, this, CurrencySink.ALLIANCE_DONATION);
			}
		}
	}

	public void GemDonationClicked()
	{
		int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
		UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);

		int donationAmount = roomValue.donationAmountGems;
		// The player pays the converted premium cost, but the alliance and the player's donation
		// total are credited with the unconverted donationAmountGems value.
		int gemCost = GameSettingsManager.Instance.ConvertResourcesToPremium(roomValue.donationAmountGems);

		CurrencyBag gemCostBag = new CurrencyBag { gems = gemCost };

		Debug.Log("This is the gem value!!: " + roomValue.donationAmountGems);

		CommonUi.Instance.CloseAllOverlays();
		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationTitle"), LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationMessage"), gemCostBag.gems, null, new DonateWithPremiumListener(this, donationAmount), CurrencySink.ALLIANCE_DONATION);
	}

	/// <summary>
	/// The boost donation costs the same converted gem price as a plain gem donation. UpdateWindow
	/// is called with default arguments here, so it rewrites the normal panel's labels.
	/// </summary>
	public void GemDonationForBoostClicked()
	{
		int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
		UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);

		CurrencyBag cost = new CurrencyBag { gems = GameSettingsManager.Instance.ConvertResourcesToPremium(roomValue.donationAmountGems) };

		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationTitle"),
													LocalizationController.instance.Localize("ConfirmPremium_AllianceDonationForBoostMessage"),
													cost, null, CurrencySink.ALLIANCE_DONATION, GemDonationForBoostPremiumConfirmation);
		UpdateWindow();
	}

	/// <summary>
	/// Runs when the premium panel closes. Only on success is the cost paid and the boost applied,
	/// and BoostsWindow becomes the overlay in either case.
	/// </summary>
	private void GemDonationForBoostPremiumConfirmation(bool success, CurrencyBag premiumCost)
	{
		if (success)
		{
			int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
			UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);
			// The boost cost comes from the alliance progression table, indexed by the alliance
			// level. The treasury gains the donation minus that cost. For example, a 500 donation
			// with a 300 boost cost adds 200, and a boost cost above the donation lowers the
			// treasury.
			int boostCost = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[PlayerDataManager.Instance.Alliance.level].boostCost;

			PlayerDataManager.Instance.PayLocal(premiumCost, CurrencySink.ALLIANCE_DONATION);
			SceneController.Instance.StartCoroutine(GemDonationForBoostAlliance());
			PlayerDataManager.Instance.Alliance.treasury += (roomValue.donationAmountGems - boostCost);
			PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += roomValue.donationAmountGems;
			PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;
			BoostsWindow.Instance.addBoost(currentBoostType);
			BoostsWindow.Instance.UpdateWindow();
		}
		CommonUi.Instance.SwitchOverlay(BoostsWindow.Instance.gameObject);
	}

	/// <summary>
	/// Local bookkeeping mirrors the server request that the coroutine sends. The treasury and the
	/// player's donations both rise by the donation amount, and the recentlyDonated flag feeds the
	/// alliance notification refresh.
	/// </summary>
	private void ConfirmPremiumDonation(CurrencyBag cost, int coinsAdded)
	{
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION);
		SceneController.Instance.StartCoroutine(GemDonationAlliance());
		PlayerDataManager.Instance.Alliance.treasury += coinsAdded;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += coinsAdded;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;
		AllianceWindow.Instance.UpdateWindow();
		AllianceButtons.Instance.UpdateAllianceNotification();
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject);
	}

	/// <summary>
	/// The purchase is started and the alliance overlay returns straight away. Nothing in this
	/// window credits the alliance for money donations.
	/// </summary>
	public void MoneyDonationClicked()
	{
		IapController.Instance.Purchase(PlayerDataManager.Instance.GetCurrentAllianceDonationTitanId());
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject);
	}
	/// <summary>
	/// The product id is the current donation IAP id plus an underscore and the boost type's name,
	/// for example "&lt;id&gt;_" followed by the enum name. currentBoostType must therefore have
	/// been set by a boost Open.
	/// </summary>
	public void MoneyDonationForBoostClicked()
	{
		string titanId = PlayerDataManager.Instance.GetCurrentAllianceDonationTitanId() + "_" + currentBoostType;

		IapController.Instance.Purchase(titanId);
		gameObject.SetActive(false);
	}

	/// <summary>
	/// The treasury, the player's donations and the cooldown start time are updated locally before
	/// the request, so the UI reflects the donation at once. The flag only selects which endpoint
	/// is called, and the premium variant is used after a missing-resources payment.
	/// </summary>
	IEnumerator CoinDonationAlliance(bool usePremiumForMissingResources)
	{
		int allianceCenterLevel = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel;
		UpgradeValue.AllianceCenterRoomUpgradeValue roomValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>(RoomType.ALLIANCE_CENTER, allianceCenterLevel);

		PlayerDataManager.Instance.Alliance.treasury += roomValue.donationAmountCoins;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).donations += roomValue.donationAmountCoins;
		PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID).recentlyDonated = true;
		
		PlayerDataManager.Instance.LatestAllianceDonation = TitanTime.TitanUtcNow();
		
		UpdateWindow();
		AllianceButtons.Instance.UpdateAllianceNotification();
		string url = usePremiumForMissingResources ? Properties.instance.urls.client.alliance.coinDonationToAllianceRestWithPremium : Properties.instance.urls.client.alliance.coinDonationToAlliance;
		TitanWWW www = new TitanWWW(url);
		// The request runs on SceneController so it finishes even if this window is deactivated
		// while waiting.
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			// On failure the local state is replaced by a server sync, which undoes the optimistic
			// changes. The window is only refreshed if it is still showing.
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			if (gameObject.activeSelf)
				UpdateWindow();
		}
		else
		{
			Analytics.AllianceDonationCoins();
		}
	}

	/// <summary>
	/// No local treasury changes happen here, because ConfirmPremiumDonation has already applied
	/// them. A failed request only refreshes the window and does not resync.
	/// </summary>
	IEnumerator GemDonationAlliance()
	{
		UpdateWindow();

		string url = Properties.instance.urls.client.alliance.gemDonationToAlliance;
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			if (gameObject.activeSelf)
				UpdateWindow();
		}
		else
		{
			Analytics.AllianceDonationGems();
		}
	}

	/// <summary>
	/// The boost type is formatted into the endpoint URL, so the request uses the currentBoostType
	/// value at the moment this coroutine starts.
	/// </summary>
	IEnumerator GemDonationForBoostAlliance()
	{
		UpdateWindow();

		string url = string.Format( Properties.instance.urls.client.alliance.activateBoostWithGems, currentBoostType );
		TitanWWW www = new TitanWWW( url );
		yield return SceneController.Instance.StartCoroutine( CommunicationUtils.Instance.WaitForRequest( www ) );
		if ( !www.answer.isSuccess )
		{
			if ( gameObject.activeSelf )
				UpdateWindow();
		}
		else
		{
			Analytics.AllianceDonationGems();
			Analytics.AllianceBoostUsed(currentBoostType);
		}
		
		
	}
	
	/// <summary>
	/// Asks the server to end the coin cooldown for gems and resyncs on failure. It runs on this
	/// window, so deactivating the window stops it.
	/// </summary>
	IEnumerator coinTimerSkipWithGems()
	{
		string url = Properties.instance.urls.client.alliance.skipDonationCooldownWithGems;
		TitanWWW www = new TitanWWW( url );
		yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( www ) );
		if ( !www.answer.isSuccess )
		{
			yield return StartCoroutine( PlayerDataManager.Instance.SyncWithServer() );
		}
	}

	/// <summary>
	/// The window is brought to the front of its siblings so that it draws above other overlays.
	/// Passing a boostType switches to the large panel. A null boostType shows the normal panel and
	/// leaves the previous currentBoostType unchanged.
	/// </summary>
	public void Open(string boostDescription = null, RoomType? boostType = null)
	{
		gameObject.SetActive(true);
		gameObject.transform.SetAsLastSibling();

		if (boostType.HasValue)
		{
			LargeWindowSize.SetActive(true);
			NormalWindowSize.SetActive(false);
			currentBoostType = boostType.Value;
		}
		else
		{
			LargeWindowSize.SetActive(false);
			NormalWindowSize.SetActive(true);
		}
		UpdateWindow(boostType.HasValue, boostDescription);
	}

	/// <summary>
	/// Close and cancel only hide the window. No payment state is touched.
	/// </summary>
	public void CloseClicked()
	{
		gameObject.SetActive(false);
	}

	public void CancelClicked()
	{
		gameObject.SetActive(false);
	}

	/// <summary>
	/// This is reached only from the missing-resources panel that CoinDonationClicked opens, and it
	/// runs after the player could not afford the coin cost. The premium cost is paid first, and
	/// then the player's whole remaining coin balance is taken, so the coins go to zero before the
	/// donation is recorded.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost)
	{
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION);
		PlayerDataManager.Instance.PayLocal(new CurrencyBag() { coins = PlayerDataManager.Instance.Coins }, CurrencySink.ALLIANCE_DONATION);
		SceneController.Instance.StartCoroutine(CoinDonationAlliance(true));
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject);
		AllianceWindow.Instance.UpdateWindow();
	}

	/// <summary>
	/// Returns to the alliance overlay that CoinDonationClicked hid. Nothing was paid, so no state
	/// is restored.
	/// </summary>
	public void PremiumPaymentCancelled()
	{
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject);
	}

	/// <summary>
	/// A pointer press that reaches this object's handler, including one on children that have no
	/// handler of their own, hides the window.
	/// </summary>
	public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
	{
		gameObject.SetActive(false);
	}
}
