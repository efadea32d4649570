/*
 * Shows alliance boost offers for five room types and icons for the boosts that are running, and
 * lets leaders and officers buy boosts from the alliance treasury. Init or Open creates one button
 * per boostable type and one icon per entry in PlayerDataManager's ActiveBoosts map. UpdateWindow
 * then refreshes the texts, rewrites each icon's remaining time and destroys icons whose boost has
 * left the map. Buying a boost changes the shared end times, the icons and the treasury locally
 * right away, while a coroutine sends the activation request. The buttonsAndBoostsInitialised flag
 * stops buttons from being created twice, which matters because boostButtons.Add throws on a
 * duplicate key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BoostsWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener {
	
	/// <summary>
	/// Set in Init so other windows can reach the current window, and stays null until Init runs.
	/// </summary>
	public static BoostsWindow Instance;
	public GameObject boostButtonPrefab;
	public GameObject activeBoostIconPrefab;


	private Transform boostContainer;
	private Transform activeBoostContainer;
	/// <summary>
	/// UpdateWindow indexes this map directly by type, so it must hold a button for every boostable
	/// type before UpdateWindow refreshes the buttons.
	/// </summary>
	private Dictionary<RoomType, GameObject> boostButtons;
	/// <summary>
	/// Icon objects for running boosts, keyed like PlayerDataManager's ActiveBoosts map and brought
	/// back in line with it by each UpdateWindow.
	/// </summary>
	private Dictionary<RoomType, GameObject> activeBoosts;
	/// <summary>
	/// Set to true only at the end of initialiseButtonsAndActiveBoosts, and nothing shown here
	/// resets it, including clearActiveBoosts.
	/// </summary>
	private bool buttonsAndBoostsInitialised;

	public void Init() {
		Instance = this;
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		boostContainer = transform.Find("Window/GridContainer/Content/Boosts");
		activeBoostContainer = transform.Find("Window/ResourceBonusBox/ActiveBoostsPanel");
		boostButtons = new Dictionary<RoomType, GameObject>();
		activeBoosts = new Dictionary<RoomType, GameObject>();

		// UpdateBoostButton reads alliance.level, so creation waits while the player has no
		// alliance. Open or UpdateWindow creates the buttons later.
		if(alliance != null && !buttonsAndBoostsInitialised) {
			initialiseButtonsAndActiveBoosts();
		}
	}

	private void initialiseButtonsAndActiveBoosts() {
		foreach(RoomType type in Enum.GetValues(typeof(RoomType))) {
			// Only LASER, ROCKET, EMP, SHIELD and PLASMA get buttons. UpdateWindow uses the same
			// filter, and the two must stay in step or its lookup throws.
			if(type == RoomType.LASER || type == RoomType.ROCKET || type == RoomType.EMP || type == RoomType.SHIELD || type == RoomType.PLASMA) {
				InstantiateBoostButton(type);
			}
		}

		// This local hides the activeBoosts field. Here it is the player's map of boost end times,
		// while InstantiateActiveBoostIcon fills the field with icons.
		Dictionary<RoomType, DateTime> activeBoosts = PlayerDataManager.Instance.ActiveBoosts;
		if(activeBoosts != null) {
			foreach(var activeBoost in activeBoosts) {
				// Each icon shows the time left until the stored end, not the full boost duration.
				string time = initialiseActiveBoosts(activeBoost.Value);
				InstantiateActiveBoostIcon(activeBoost.Key, time);
			}
		}
		buttonsAndBoostsInitialised = true;
	}

	/// <summary>
	/// Refreshes the title, treasury, buttons and icons from current player data, and does nothing
	/// while the player has no alliance.
	/// </summary>
	public void UpdateWindow() {
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		if(alliance != null) {
			transform.Find("Window/Title").GetComponent<TextMeshProUGUI>().text = alliance.name;
			transform.Find("Window/Subtitle").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("AllianceBoost_Description");
			transform.Find("AllPlayerDonations/PlayerDonationsText").GetComponent<TextMeshProUGUI>().text = alliance.treasury.ToString();

			// boost buttons
			foreach(RoomType type in Enum.GetValues(typeof(RoomType))) {
				if(type == RoomType.LASER || type == RoomType.ROCKET || type == RoomType.EMP || type == RoomType.SHIELD || type == RoomType.PLASMA) {
					// Lazy creation covers an Init that ran before the player had joined an
					// alliance.
					if(!buttonsAndBoostsInitialised) {
						initialiseButtonsAndActiveBoosts();
					}

					GameObject buttonBoost = boostButtons[type];
					// UpdateBoostButton returns a component of the same object, so this writes
					// back the same GameObject after its texts and sprite are refreshed.
					boostButtons[type] = UpdateBoostButton(buttonBoost, type, type.ToString(), 0).gameObject;
				}
			}

		    var activeBoosts = PlayerDataManager.Instance.ActiveBoosts;
		    if (activeBoosts != null)
		    {
		        foreach (var activeBoost in activeBoosts)
		        {
		            // Boosts added since the last refresh get a new icon. Existing icons only have
		            // their remaining time rewritten.
		            if (!this.activeBoosts.ContainsKey(activeBoost.Key))
		            {
		                var time = initialiseActiveBoosts(activeBoost.Value);
		                InstantiateActiveBoostIcon(activeBoost.Key, time);
		            }
		            else
		            {
		                var time = initialiseActiveBoosts(activeBoost.Value);
		                UpdateActiveBoostIcon(this.activeBoosts[activeBoost.Key], activeBoost.Key, time);
		            }
		        }
		    }
		    else
		    {
		        // With no active boosts an empty map is used, so the loop below destroys every
		        // icon.
		        activeBoosts = new Dictionary<RoomType, DateTime>();
		    }

		    if (this.activeBoosts != null)
		    {
		        // The keys are copied to a list first because entries are removed during the loop,
		        // and removing from the dictionary being enumerated would throw.
		        foreach (var boostType in new List<RoomType>(this.activeBoosts.Keys))
		        {
		            if (!activeBoosts.ContainsKey(boostType))
		            {
		                Destroy(this.activeBoosts[boostType].gameObject);
		                this.activeBoosts.Remove(boostType);
		            }
		        }
		    }
		}
	}

	private void InstantiateBoostButton(RoomType type) {
		GameObject buttonBoost = GameObject.Instantiate(boostButtonPrefab);
		buttonBoost.transform.SetParent(boostContainer, false);

		Button button = UpdateBoostButton(buttonBoost, type, type.ToString(), 0);
		RoomType temp = type;
		// Each listener captures its own type, so a click buys the boost for that button's room
		// type.
		button.onClick.AddListener(() => { BoostButtonClicked(temp); });
		boostButtons.Add(type, button.gameObject);
	}

	private void InstantiateActiveBoostIcon(RoomType type, string time) {
		GameObject activeBoostIcon = GameObject.Instantiate(activeBoostIconPrefab);
		activeBoostIcon.transform.SetParent(activeBoostContainer, false);
		GameObject icon = UpdateActiveBoostIcon(activeBoostIcon, type, time);
		// Add throws if the type already has an icon, so every caller checks ContainsKey before
		// creating one.
		activeBoosts.Add(type, icon.gameObject);
	}

	private Button UpdateBoostButton(GameObject buttonBoost, RoomType type, string spriteName, int cost) {
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;

		buttonBoost.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("Boost_Title"),LocalizationController.instance.Localize("RoomName_" + type.ToString().EnumNameToCamelCase()));
		
		// Boost factors are multipliers. A factor of 1.25 at the alliance's level gives (1.25 - 1)
		// * 100 = 25, which goes into the localised description.
		double boostFactorPercentage = (allianceProgression[alliance.level].boostFactors[type] - 1) * 100;
		buttonBoost.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("Boost_Description"), boostFactorPercentage);

		Sprite sprite = ResourceLoader.Instance.Load<Sprite>("AbilityIcons/Graphic_Ability_"+spriteName);
		buttonBoost.transform.Find("Visual").GetComponent<Image>().sprite = sprite;
		// Cost and duration also come from allianceProgression indexed by alliance.level, so the
		// level must be a valid index into that array.
		buttonBoost.transform.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>().text = allianceProgression[alliance.level].boostCost.ToString();
		buttonBoost.transform.Find("Time").GetComponent<TextMeshProUGUI>().text = Utils.FormatAsDurationStatic(allianceProgression[alliance.level].boostDuration);
		return buttonBoost.GetComponent<Button>();
	}

	/// <summary>
	/// Formats the time from now until the given end. The int cast truncates, so an end 90.7 s away
	/// formats as 90 s, and an end already past gives a negative count.
	/// </summary>
	private string initialiseActiveBoosts(DateTime time) {
		string boostTime = Utils.FormatAsDurationStatic((int)time.Subtract(TitanTime.TitanNow()).TotalSeconds);
		return boostTime;
	}

	/// <summary>
	/// Starts a new boost by storing now plus the level's boostDuration as its end in the shared
	/// map, creating the map if it is null. It returns the full duration as text. The type must not
	/// already be in the map, because Add throws on a duplicate.
	/// </summary>
	private string createBoostIcon(RoomType type) {
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;

		string boostTime = Utils.FormatAsDurationStatic(allianceProgression[alliance.level].boostDuration);

		if(PlayerDataManager.Instance.ActiveBoosts == null) {
			PlayerDataManager.Instance.ActiveBoosts = new Dictionary<RoomType, DateTime>();
		}

		PlayerDataManager.Instance.ActiveBoosts.Add(type, TitanTime.TitanNow().AddSeconds(allianceProgression[alliance.level].boostDuration));
		return boostTime;
	}

	/// <summary>
	/// Extends a running boost from its current end, not from now. With 600 s left and a 3600 s
	/// duration, the new end is 4200 s away, and that is both stored and returned as text.
	/// </summary>
	private string AddExtraBoostTime(RoomType type, DateTime time) {
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;

		DateTime end = time.AddSeconds(allianceProgression[alliance.level].boostDuration);
		TimeSpan timespan = end.Subtract(TitanTime.TitanNow());
		string boostTime = Utils.FormatAsDurationStatic((int)timespan.TotalSeconds);

		PlayerDataManager.Instance.ActiveBoosts[type] = end;

		return boostTime;
	}

	private GameObject UpdateActiveBoostIcon(GameObject currentBoostIcon, RoomType type, string time) {
		Sprite sprite = ResourceLoader.Instance.Load<Sprite>("AbilityIcons/Graphic_Ability_"+type.ToString());

		currentBoostIcon.transform.Find("ResourceBonus").GetComponent<TextMeshProUGUI>().text = time;
		currentBoostIcon.transform.Find("Visual").GetComponent<Image>().sprite = sprite;

		return currentBoostIcon;
	}

	/// <summary>
	/// Adds or extends a boost without the role, treasury and server steps that BoostButtonClicked
	/// performs.
	/// </summary>
	public void addBoost(RoomType type) {
		if(!activeBoosts.ContainsKey(type)) {
			string time = createBoostIcon(type);
			InstantiateActiveBoostIcon(type, time);
		}
		else {
			Dictionary<RoomType, DateTime> activeBoosts = PlayerDataManager.Instance.ActiveBoosts;
			// If the icon exists but the map is null, the icon is left alone and UpdateWindow
			// removes it.
			if(activeBoosts != null) {
				string time = AddExtraBoostTime(type, activeBoosts[type]);
				UpdateActiveBoostIcon(this.activeBoosts[type], type, time);
			}
		}
		UpdateWindow();
	}

	private void BoostButtonClicked(RoomType type) {
		AllianceData alliance = PlayerDataManager.Instance.Alliance;
		GameSettings.AllianceProgression[] allianceProgression = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
		AllianceMemberData player = alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
		// Buying needs the leader or officer role and at least the level's boostCost in the
		// treasury. The coroutine runs up to its first yield before the local changes below.
		if((player.allianceRole == AllianceMemberType.LEADER || player.allianceRole == AllianceMemberType.OFFICER) && alliance.treasury >= allianceProgression[alliance.level].boostCost) {
			StartCoroutine(BoostPurchaseAlliance(type));

			// End times and icons change before the server answers, so the window shows the
			// purchase at once.
			if(!activeBoosts.ContainsKey(type)) {
				string time = createBoostIcon(type);
				InstantiateActiveBoostIcon(type, time);
			}
			else {
				Dictionary<RoomType, DateTime> activeBoosts = PlayerDataManager.Instance.ActiveBoosts;
				if(activeBoosts != null) {
					string time = AddExtraBoostTime(type, activeBoosts[type]);
					UpdateActiveBoostIcon(this.activeBoosts[type], type, time);
				}
			}
			// The treasury is reduced locally, and the UpdateWindow at the end shows the new
			// amount.
			alliance.treasury -= allianceProgression[alliance.level].boostCost;
		}
		else if(player.allianceRole == AllianceMemberType.MEMBER) {
			string message = LocalizationController.instance.Localize("allianceRights_Description");
			DonationWindow.Instance.Open(message, type);
		}
		else if(alliance.treasury <= allianceProgression[alliance.level].boostCost) {
			string message = LocalizationController.instance.Localize("allianceNoMoneyTreasury_Description");
			DonationWindow.Instance.Open(message, type);
		}
		UpdateWindow();
	}

	/// <summary>
	/// Icons are only deactivated, not destroyed, and the field gets a new dictionary, so later
	/// refreshes create fresh icons. Setting the shared map to null drops every end time.
	/// </summary>
	public void clearActiveBoosts() {
		foreach(KeyValuePair<RoomType, GameObject> ab in activeBoosts) {
			ab.Value.gameObject.SetActive(false);
		}
		activeBoosts.Clear();

		activeBoosts = new Dictionary<RoomType, GameObject>();
		
		PlayerDataManager.Instance.ActiveBoosts = null;
		UpdateWindow();
	}

	/// <summary>
	/// Refreshes the window, then sends the boost type in the activation URL and waits for the
	/// answer. On failure it shows a message and refreshes again only if this window is still
	/// active. On success it reports the boost to analytics.
	/// </summary>
	private IEnumerator BoostPurchaseAlliance(RoomType type) {
		UpdateWindow();
		string url = string.Format(Properties.instance.urls.client.alliance.activateBoostWithTreasury, type.ToString());

		TitanWWW www = new TitanWWW(url, null, false, false, string.Empty);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

		if(!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Boost_Purchase_Failed"));
			if(gameObject.activeSelf) {
				UpdateWindow();
			}
			yield break;
		}
		else {

            Analytics.AllianceBoostUsed(type);
		}
	}

	public enum BuyBoostType {
		NORMAL,
		NORMAL_USE_PREMIUM_FOR_REST,
		PREMIUM
	}

	#region UI Event Methods

	/// <summary>
	/// Creates buttons and icons the first time the window opens, then refreshes before showing it.
	/// </summary>
	public void Open() {
		if(!buttonsAndBoostsInitialised) {
			initialiseButtonsAndActiveBoosts();
		}
		UpdateWindow();
		gameObject.SetActive(true);
	}

	public void CloseClicked() {
		CommonUi.Instance.CloseAllOverlays();
	}

	public void CancelClicked() {
		// Hides only this window and hands control back to the alliance window.
		gameObject.SetActive(false);
		AllianceWindow.Instance.Open(true);
	}

	/// <summary>
	/// Charges the cost locally under the alliance donation sink, brings back the alliance window
	/// overlay and refreshes both windows before showing this one again.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost) {
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.ALLIANCE_DONATION, false);
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
		UpdateWindow();
		AllianceWindow.Instance.UpdateWindow();
		gameObject.SetActive(true);
	}

	public void PremiumPaymentCancelled() {
		CommonUi.Instance.SwitchOverlay(AllianceWindow.Instance.gameObject, true);
	}

	#endregion
}
