/*
 * Shows the defeat overlay, which offers a revive paid in premium currency, a revive by watching a
 * video ad, or a retreat. Show sets the cost and reason. ReviveClicked opens the premium
 * confirmation panel, and a confirmed payment runs the ReviveConfirmed coroutine. The ad path
 * reaches the same coroutine with adWatched set to true. While a confirmation is pending, Update
 * reopens this overlay once no purchase, monetization flow or other overlay is active.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using ExtensionMethods;

public class RevivePanel : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener {

	public TextMeshProUGUI costLabel;
	public EndGameReason defeatReason { get; private set; }
	private float reviveCost;
	
	private bool reviveConfirmationInProgress = false;

	private GameObject videoAdPanel = null;

	public void ReviveClicked(){
		
		CommonUi.Instance.CloseAllOverlays();

		this.reviveConfirmationInProgress = true;
		
		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("Revive_Revive").EnumNameToCamelCase(), 
			LocalizationController.instance.Localize("ConfirmPremium_Revive"), (int)(this.reviveCost), null, this, 
			CurrencySink.BUILD_UPGRADE_ROOM);
	}
	
	public IEnumerator ReviveConfirmed(bool adWatched = false){
		reviveConfirmationInProgress = false;

		FightUi.Instance.CloseRevivePanel();
		FightController.Instance.UnfreezeScene();

		if(PlayerDataManager.Instance.Premium >= reviveCost || adWatched){
			
			//Center camera back on Titan
			Vector3 cameraTarget = SceneController.Instance.PlayerShip.transform.position + new Vector3(-2, 0, -18);
			CameraControl.Instance.CenterOnPos(cameraTarget);
			
			SceneController.Instance.PlayerShip.PlayReviveAnimation();
			
			foreach (Room r in SceneController.Instance.PlayerShip.Rooms) {
				r.FightRoom.ShowHealthBar (false);
			}
			
			Time.timeScale = 1f;
			// The preparation start time is moved back so that a phase of preparationPhaseLength
			// from it ends reviveCoolDownTime seconds from now.
			FightUi.Instance.reviveStartTime = Time.realtimeSinceStartup + FightUi.Instance.reviveCoolDownTime;
			FightController.Instance.PreparationStartTime = Time.time - Properties.instance.preparationPhaseLength + FightUi.Instance.reviveCoolDownTime;
			
			GameObject fightWorldInput = FightUi.Instance.gameObject.transform.Find("FightWorldInput").gameObject;
			//This is to stop the camera from dragging around when we revive!
			fightWorldInput.SetActive(false);

			// World input stays disabled during the 3 second revive animation. After that the
			// fight resumes and both ships' hover is re-enabled.
			yield return new WaitForSeconds(3f);

			FightController.Instance.Revive(adWatched);
			SceneController.Instance.PlayerShip.DisableHover(false);
			SceneController.Instance.EnemyShip.DisableHover(false);

			fightWorldInput.SetActive(true);
			FightUi.Instance.retreatButton.SetInteractable(true);
			FightUi.Instance.SortAbilityButtons(false);
		}else{
			
			// Reached when premium currency is below the cost and no ad was watched.
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("ConfirmPremium_InsufficientGemsTitle"));
		}
	}

	public void RetreatClicked(){
		
		CommonUi.Instance.CloseAllOverlays();

		switch(defeatReason){
			case EndGameReason.DEFEAT:
				CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "LOST");
			break;
			case EndGameReason.TIME_OUT:
				CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "TIMEOUT");
				break;
			default: break;
		}

		reviveConfirmationInProgress = false;
		Time.timeScale = 1f;
		// Run on SceneController, whose GameObject stays active after this overlay closes.
		SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(false, defeatReason));
	}

	public void Show(EndGameReason reason){

		CommonUi.Instance.SwitchOverlay(this.gameObject, true);

		this.defeatReason = reason;
		//Each new revive doubles the cost.
		reviveCost = GameSettingsManager.Instance.GetReviveBaseCost() * Mathf.Pow(2, FightController.Instance.ReviveCounter);
		costLabel.text = reviveCost + string.Empty;
		
		FightUi.Instance.retreatButton.SetInteractable(false);
		CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().SetInteractable(false);

		// The ad panel is created once and reused. It is re-initialised on every Show so its
		// button reflects current ad availability.
		if (videoAdPanel == null)
		{
			videoAdPanel = GameObject.Instantiate(CommonUi.Instance.videoAdPanelPrefab) as GameObject;
			videoAdPanel.transform.SetParent(transform, false);
		}
		VideoAdPanel panel = videoAdPanel.transform.GetComponent<VideoAdPanel>();
		panel.Init(AdManager.AdType.REVIVE);
		videoAdPanel.transform.localScale = Vector3.one;
	}

	/// <summary>
	/// Restores the fade-out button that Show made non-interactive.
	/// </summary>
	void OnDisable(){
		CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().SetInteractable(true);
	}
	
	public void PremiumPaymentConfirmed (CurrencyBag cost){
		SceneController.Instance.StartCoroutine(ReviveConfirmed());
	}

	public void PremiumPaymentCancelled (){
		CommonUi.Instance.SwitchOverlay(this.gameObject, true);
		reviveConfirmationInProgress = false;
	}

	void Update()
	{
		if(reviveConfirmationInProgress && !IapController.Instance.PurchaseInProgress && !MonetizationManager.Instance.InProgress && !CommonUi.Instance.IsOverlayOpen())
		{
			CommonUi.Instance.SwitchOverlay(this.gameObject, true);
		}
	}
}
