/*
 * Asks the player either to pay a premium amount or to buy a builder, and switches to a go-to-shop
 * view when the player's premium balance is below the needed amount. Init must run before any
 * button is used, since it sets the listener, both amounts and the shop origin. The done flag
 * limits the listener to one outcome per Init: a confirmation, or a cancellation sent by
 * CloseClicked or by OnDisable when the panel is hidden without a choice.
 */
using TMPro;
using UnityEngine;

public class BusyBuilderPanel : MonoBehaviour {
	private int amount;
	private int builderAmount;
	private bool done;
	private IConfirmNewBuilderListener listener;
	private string origin;

	public void Awake() {
		transform.Find("GoToShopButton/Text").gameObject.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsShopButton");
	}

	public void Init(string title, string message, int premiumAmount, int builderCost, IConfirmNewBuilderListener listenerIn, string originIn) {
		listener = listenerIn;
		amount = premiumAmount;
		builderAmount = builderCost;

		transform.Find("Title").gameObject.GetComponent<TextMeshProUGUI>().text = title;

		transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = message;

		transform.Find("PayPremiumButton/Text").gameObject.GetComponent<TextMeshProUGUI>().text = premiumAmount.ToString();
		transform.Find("PayPremiumButton").gameObject.SetActive(true);

		transform.Find("BuyBuilderButton/Text").gameObject.GetComponent<TextMeshProUGUI>().text = "Add Builder";
		transform.Find("BuyBuilderButton").gameObject.SetActive(true);

		transform.Find("GoToShopButton").gameObject.SetActive(false);

		origin = originIn;
		// Reset on every Init so the panel can be reused for a new request.
		done = false;
	}

	#region UI Event Handlers

	public void PayPremiumClicked() {
		// Compared with the balance at click time, so a balance that changed after Init is taken
		// into account.
		if(PlayerDataManager.Instance.Premium >= amount) {
			done = true;
			listener.PremiumPaymentConfirmed(amount);
			// Hiding after done is set keeps OnDisable from also sending a cancellation.
			gameObject.SetActive(false);
		}
		else {
			transform.Find("Title").gameObject.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsTitle");
			transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsMessage");
			transform.Find("PayPremiumButton").gameObject.SetActive(false);
			transform.Find("BuyBuilderButton").gameObject.SetActive(false);
			transform.Find("GoToShopButton").gameObject.SetActive(true);
		}
	}

	public void BuyBuilderClicked() {
		if(PlayerDataManager.Instance.Premium >= builderAmount) {
			done = true;
			listener.NewBuilderConfirmed();
			gameObject.SetActive(false);
		}
		else {
			transform.Find("Title").gameObject.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsTitle");
			transform.Find("Text").gameObject.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsMessage");
			transform.Find("PayPremiumButton").gameObject.SetActive(false);
			transform.Find("BuyBuilderButton").gameObject.SetActive(false);
			transform.Find("GoToShopButton").gameObject.SetActive(true);
		}
	}

	public void CloseClicked() {
		// done is set before the overlays close, so OnDisable does not send a second cancellation.
		done = true;
		listener.PremiumPaymentCancelled();
		CommonUi.Instance.CloseAllOverlays();
	}

	public void GoToPremiumShopClicked() {
		PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, origin);
		// Hiding here runs OnDisable, which sends a cancellation because no choice was made.
		gameObject.SetActive(false);
	}

	#endregion

	public void OnDisable() {
		// Covers hiding by any path that did not set done. The null check allows the panel to be
		// disabled before Init has run.
		if(!done && listener != null) {
			done = true;
			listener.PremiumPaymentCancelled();
		}
	}

	public interface IConfirmNewBuilderListener {
		void PremiumPaymentConfirmed(int amount);

		void PremiumPaymentCancelled();

		void NewBuilderConfirmed();
	}
}
