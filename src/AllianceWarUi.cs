/*
 * Manages the alliance war HUD: Init sets the static Instance, hides the score view, labels the
 * score button, finds the world input among children including inactive ones, and subscribes to
 * ship skin changes, which OnDestroy undoes. SetEnabled swaps the war HUD in for the regular HUD,
 * and the button handlers close overlays or switch back to the build scene.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;


public class AllianceWarUi : MonoBehaviour
{
	public float floaterScaleMax;
	public float floaterScaleMin;

	public static AllianceWarUi Instance { get; private set; }

	GameObject scoreView;

	GameObject normalUiContainer;
	Transform overlayContainer;
	public AllianceWarWorldInput WorldInput { get; private set; }

	List<GameObject> overlays;

	public void Init()
	{
		Instance = this;
		scoreView = transform.Find("ScoreView").gameObject;
		scoreView.gameObject.SetActive(false);
		transform.Find("Scoreboard/ScoreButton/ButtonText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceWarUi_ShowScores");
		// Takes the first match, so at least one AllianceWarWorldInput child must exist.
		WorldInput = GetComponentsInChildren<AllianceWarWorldInput>(true)[0];

		ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
	}

	public void UpdateUI()
	{

	}

	void UpdatePlayerShipIcon()
	{
		transform.Find("HomeButton/ShipIcon").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconTexture(false);
	}

	public void OnDestroy()
	{
		ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
	}

	/// <summary>
	/// The alliance buttons follow the flag while the avatar, misc buttons and resources panel take
	/// its opposite; the ship icon is refreshed only when showing.
	/// </summary>
	public void SetEnabled(bool set)
	{
		PlayerAvatar.Instance.gameObject.SetActive(!set);
		MiscButtons.Instance.gameObject.SetActive(!set);
		AllianceButtons.Instance.gameObject.SetActive(set);
		AllianceButtons.Instance.UpdateButtons();
		ResourcesPanel.Instance.gameObject.SetActive(!set);
		gameObject.SetActive(set);
		if (set)
		{
			UpdatePlayerShipIcon();
			UpdateUI();
		}
	}

	public void BuildSceneClicked()
	{
		CloseAllOverlays();
		SceneController.Instance.SwitchToBuildScene();
	}

	public void HideOrShowScoresClicked()
	{
		bool isOpen = scoreView.activeSelf;
		scoreView.gameObject.SetActive(!isOpen);
		// The label names the next action: Hide while the view is open, Show while it is closed.
		transform.Find("Scoreboard/ScoreButton/ButtonText").GetComponent<TextMeshProUGUI>().text = !isOpen ? LocalizationController.instance.Localize("AllianceWarUi_HideScores") : LocalizationController.instance.Localize("AllianceWarUi_ShowScores");
	}

	public void HelpClicked()
	{
		CloseAllOverlays();
	}

	public void CloseAllOverlays()
	{
		CommonUi.Instance.CloseAllOverlays();

		AttackFloater.Instance.gameObject.SetActive(false);
	}

	/// <summary>
	/// Each press undoes one layer: first the attack floater, then any open overlay, and only when
	/// both are closed does it leave for the build scene.
	/// </summary>
	public void AndroidBackButtonPressed()
	{
		if (AttackFloater.Instance.gameObject.activeSelf)
		{
			AttackFloater.Instance.gameObject.SetActive(false);
			return;
		}

		if(CommonUi.Instance.IsOverlayOpen())
		{
			CommonUi.Instance.CloseAllOverlays();
			return;
		}
		
		BuildSceneClicked();
	}
}
