/*
 * Runs the end-of-fight screen and its rewarded-video treasure chest. Show restarts a coroutine
 * that waits for the delay and for the pending battle-finished request. It then plays the victory
 * or defeat animation and sound, clears the beaten encounter and animates each reward in turn
 * before the buttons appear. The chest path goes from the ad callback to a server confirmation,
 * then the chest model, then granting treasureBoxLoot locally. The coroutines run on
 * SceneController, so they keep going after this panel's object is deactivated. Init must run
 * before Show or any button use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Facebook.Unity;
using TMPro;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Utils = ExtensionMethods.Utils;

public class EndgamePanel : MonoBehaviour
{
	public AudioClip defeatSound;
	public AudioSource endGameSource;
	public AudioClip victorySound;
	public HeroCard heroCardPrefab;
	/// <summary>
	/// Holds the TreasureBoxAvailableAt value recorded when a chest was last opened. Init sets it
	/// to MaxValue, meaning no chest opened yet. UpdateAdChestButton keeps the button locked while
	/// the server time still equals it.
	/// </summary>
	public DateTime PreviousWatchTreasureBox;

	private Animation anim;
	private TextMeshProUGUI defeatTitle;
	public TitanButton goToStarmapButton;
	public TitanButton watchAdForChestButton;
	private RectTransform commanderPanel;
	private LootDisplayContainer rewardPanel;
	private GameObject victoryHeader;
	private TextMeshProUGUI victoryTitle;

	/// <summary>
	/// Kept so a repeated Show can stop the run already in progress before starting a new one.
	/// </summary>
	private Coroutine animationCoroutine;

	/// <summary>
	/// Saved by Show for GoToStarmapClicked, which runs later from a button press.
	/// </summary>
	private bool victory;

	/// <summary>
	/// Finds every child by a fixed path, so renaming any child in the prefab makes these lookups
	/// fail. Wires both button handlers once; calling Init twice would add the listeners again.
	/// </summary>
	public void Init()
	{
		victoryTitle = transform.Find("VictoryHeader/Text").GetComponent<TextMeshProUGUI>();
		defeatTitle = transform.Find("DefeatTitle").GetComponent<TextMeshProUGUI>();
		victoryHeader = transform.Find("VictoryHeader").gameObject;
		rewardPanel = transform.Find("Other/RewardPanel/Content").GetComponent<LootDisplayContainer>();
		commanderPanel = (RectTransform) transform.Find("Other/CommanderPanel");
		anim = GetComponent<Animation>();
		watchAdForChestButton = transform.Find("Other/OpenTreasureButton").GetComponent<TitanButton>();
		watchAdForChestButton.onClick.AddListener(WatchAdClicked);
		watchAdForChestButton.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
			LocalizationController.instance.Localize("VideoAds_FreeChest");
		goToStarmapButton = transform.Find("Other/GoToStarmapButton").GetComponent<TitanButton>();
		goToStarmapButton.onClick.AddListener(GoToStarmapClicked);

		transform.Find("Other").GetComponent<TitanButton>().DisableButtonSound();
		PreviousWatchTreasureBox = DateTime.MaxValue;
	}

	public void GoToStarmapClicked()
	{
		FightUi.Instance.GoToStarmapClicked(goToStarmapButton, victory);
	}

	/// <summary>
	/// The else branch re-queries availability; when no ad is available the button is disabled and
	/// a localized message is shown.
	/// </summary>
	private void WatchAdClicked()
	{
		if (AdManager.Instance.VideoAdAvailable())
		{
			AdManager.Instance.ShowVideoAd(AdManager.AdType.TREASUREBOX, TreasureBoxAdFinished);
		}
		else if (!AdManager.Instance.VideoAdAvailable())
		{
			watchAdForChestButton.SetInteractable(false);
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_NoAdAvailable"));
		}
	}

	/// <summary>
	/// Passed to AdManager as the completion callback; it hands the work to a coroutine on
	/// SceneController.
	/// </summary>
	public void TreasureBoxAdFinished(bool successful)
	{
		SceneController.Instance.StartCoroutine(TreasureBoxAdFinishedInternal(successful));
	}

	/// <summary>
	/// A successful ad is first confirmed with the server, and a failed request turns the result
	/// into a failure. Both failure paths re-show the panel and refresh the button before throwing
	/// TitanException, so the UI is restored when the coroutine ends.
	/// </summary>
	private IEnumerator TreasureBoxAdFinishedInternal(bool successful)
	{
		if (successful)
		{
			string url = string.Format(Properties.instance.urls.client.videoAdCallback, AdManager.AdType.TREASUREBOX.ToString().ToLower());
			var titanWWW = new TitanWWW(url, null);
			yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWWW));
			if (titanWWW.answer.isSuccess == false)
			{
				successful = false;
			}
		}

		if (successful)
		{
			// The chest model is created once and reused, parented to the camera model overlay
			// with a fixed local offset and rotation.
			if(ExpeditionUi.Instance.treasureModelContainer == null)
			{
				ExpeditionUi.Instance.treasureModelContainer = Instantiate(ExpeditionUi.Instance.treasureModelContainerPrefab);

				ExpeditionUi.Instance.treasureModelContainer.transform.parent = null;
				ExpeditionUi.Instance.treasureModelContainer.transform.SetParent(CameraControl.Instance.CameraModelOverlay.transform);
				ExpeditionUi.Instance.treasureModelContainer.transform.localPosition = new Vector3(0, -0.07f, 1.2f);
				ExpeditionUi.Instance.treasureModelContainer.transform.localRotation = new Quaternion(0f, 1f, 0f, 1f);
				ExpeditionUi.Instance.treasureModelContainer.transform.Rotate(new Vector3(10, 160, 20));
			}

			// The panel is hidden before the loot check; if treasureBoxLoot is missing,
			// SwitchOverlay brings it back.
			gameObject.SetActive(false);
			if (FightController.Instance.treasureBoxLoot == null)
			{
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
				CommonUi.Instance.SwitchOverlay(gameObject, true);
				UpdateAdChestButton();
				throw new TitanException("Client catch - TreasureBox reward was null just before it was supposed to open. Need to find out why this happens!");
			}

			ExpeditionUi.Instance.treasureModelContainer.SetActive(true);
			ExpeditionUi.Instance.treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>().Play();

			ExpeditionUi.Instance.treasureModelBottom.GetComponent<MeshRenderer>().material	= ExpeditionUi.Instance.standardChestRef;
			ExpeditionUi.Instance.treasureModelLid.GetComponent<MeshRenderer>().material		= ExpeditionUi.Instance.standardChestRef;

			SceneController.Instance.StartCoroutine(OpenTreasureInternal());
		}
		else
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("VideoAds_FailedToCompleteAd"));
			CommonUi.Instance.SwitchOverlay(gameObject, true);
			UpdateAdChestButton();
			throw new TitanException("VideoAD for TreasureBox was watched but returned unsuccsessful ");
		}
	}

	/// <summary>
	/// Waits for the chest animation, then locks the button and records the current availability
	/// time. Only after that does it grant the loot and open the reward window. treasureBoxLoot is
	/// set to null at the end, so the same loot cannot be granted twice.
	/// </summary>
	private IEnumerator OpenTreasureInternal()
	{
		yield return SceneController.Instance.StartCoroutine(ExpeditionUi.Instance.PlayAnimationThenReset());

		watchAdForChestButton.transform.Find("TimerText").gameObject.SetActive(false);
		watchAdForChestButton.SetInteractable(false);
		PreviousWatchTreasureBox = PlayerDataManager.Instance.TreasureBoxAvailableAt;

		LeanTween.scale(ChestsRewardWindow.Instance.gameObject, Vector3.one, 0.3f);
		ExpeditionUi.Instance.HideChestUiPlusModel();

		PlayerDataManager.Instance.WinLootLocal(FightController.Instance.treasureBoxLoot, CurrencySource.VIDEO_AD);
		ChestsRewardWindow.Instance.Open(FightController.Instance.treasureBoxLoot);

		FightController.Instance.treasureBoxLoot = null;
	}

	/// <summary>
	/// The button stays disabled when any of three things holds: the availability time is still in
	/// the future, no loot is pending, or that time equals PreviousWatchTreasureBox because this
	/// chest was already opened. Example: available at 12:05, now 12:00, previous different, so the
	/// timer shows "In" plus 300 seconds formatted. If previous equals 12:05, the Watch text shows
	/// but the button stays disabled.
	/// </summary>
	public void UpdateAdChestButton()
	{
		TextMeshProUGUI adChestTimerText = watchAdForChestButton.transform.Find("TimerText").GetComponent <TextMeshProUGUI>();
		adChestTimerText.gameObject.SetActive(true);

		TextMeshProUGUI adChestWatchText = watchAdForChestButton.transform.Find("WatchAdText").GetComponent<TextMeshProUGUI>();

		if (PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime() > TitanTime.TitanUtcNow() ||
		    FightController.Instance.treasureBoxLoot == null ||
		    PreviousWatchTreasureBox.ToUniversalTime().TotalSeconds() == PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().TotalSeconds())
		{
			// Negative once the time has passed, but it is only displayed when the time is still
			// ahead.
			TimeSpan timeLeft = PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());

			if (PreviousWatchTreasureBox.ToUniversalTime().TotalSeconds() != PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime().TotalSeconds() &&
			    PlayerDataManager.Instance.TreasureBoxAvailableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
			{
				adChestTimerText.gameObject.SetActive(true);
				adChestWatchText.gameObject.SetActive(false);
				adChestTimerText.text = LocalizationController.instance.Localize("VideoAds_In") + " " + Utils.FormatAsDurationStatic((int)timeLeft.TotalSeconds, decimals: 2, forceDisplayingHours: false);
			}
			else
			{
				adChestTimerText.gameObject.SetActive(false);
				adChestWatchText.gameObject.SetActive(true);
				adChestWatchText.text = LocalizationController.instance.Localize("VideoAds_Watch");
			}

			watchAdForChestButton.SetInteractable(false);
		}
		else
		{
			// Every blocking condition is clear, so the button's state depends only on whether an
			// ad can be shown right now.
			adChestWatchText.text = LocalizationController.instance.Localize("VideoAds_Watch");
			adChestTimerText.gameObject.SetActive(false);
			adChestWatchText.gameObject.SetActive(true);
			watchAdForChestButton.SetInteractable(AdManager.Instance.VideoAdAvailable());
		}
	}

	public void Show(bool victory, EndGameReason message, float delay)
	{
		this.victory = victory;
		if (animationCoroutine != null)
		{
			SceneController.Instance.StopCoroutine(animationCoroutine);
		}
		animationCoroutine = SceneController.Instance.StartCoroutine(ShowInternal(victory, message, delay));
	}

	/// <summary>
	/// Stops the music and hides the header right away, then waits for the delay before showing
	/// anything.
	/// </summary>
	private IEnumerator ShowInternal(bool victory, EndGameReason message, float delay)
	{
		MusicManager.Instance.StopMusic();
		victoryHeader.SetActive(false);
		yield return new WaitForSeconds(delay);

		// Gives up if the scene changed during the delay.
		if (SceneController.Instance.CurrentScene != Scene.FIGHT)
		{
			yield break;
		}

		// Polls every 0.1 seconds, keeping the loading wheel on until the battle-finished request
		// completes.
		while (FightController.WaitingForBattleFinishedRequest)
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
			yield return new WaitForSeconds(0.1f);
		}
		CommonUi.Instance.ToggleServerRequestLoadingWheel(false);

		// Both buttons stay hidden during the animation and are shown only at the very end.
		goToStarmapButton.gameObject.SetActive(false);
		watchAdForChestButton.gameObject.SetActive(false);
		gameObject.SetActive(true);
		if (victory)
		{
			// The title key is "Fight_" followed by the EndGameReason name.
			victoryTitle.text = LocalizationController.instance.Localize("Fight_" + message);
			victoryHeader.SetActive(true);
			victoryHeader.GetComponentsInChildren<Animation>(true)[0].Play();
		}
		else
		{
			defeatTitle.text = LocalizationController.instance.Localize("Fight_" + message);
		}
		victoryHeader.SetActive(victory);
		// The defeat title stays hidden until the panel animation ends, when it is shown only on
		// defeat.
		defeatTitle.gameObject.SetActive(false);

		goToStarmapButton.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
			SceneController.Instance.GoToBuildSceneAfterBattle
			? LocalizationController.instance.Localize("Fight_GoToShip")
			: LocalizationController.instance.Localize("Fight_Starmap");

		endGameSource.PlayOneShot(victory ? victorySound : defeatSound);

		EncounterData encounterData = SceneController.Instance.CurrentLocation.encounter;
		// The encounter is cleared only on a victory that is neither an expedition nor the
		// league's placeholder location.
		if (victory && !SceneController.Instance.CurrentLocation.IsExpedition() && SceneController.Instance.CurrentLocation.locationId != StarmapManager.Instance.leagueFakeLocationID)
		{
			PlayerDataManager.Instance.ClearEncounterAtLocation(SceneController.Instance.CurrentLocation.locationId);
		}

		rewardPanel.Clear();

		// Destroy is deferred to the end of the frame, so childCount stays fixed and indexing by i
		// reaches every child.
		for (int i = 0; i < commanderPanel.childCount; i++)
		{
			Destroy(commanderPanel.GetChild(i).gameObject);
		}

		anim.Play();
		// The two waits add up to the clip length. For a 4-second clip on defeat: 2.5 seconds,
		// then the fade overlay, then 1.5 seconds. On victory the overlay appears at once.
		float fadeoutWaitTime = victory ? 0 : 2.5f;
		yield return new WaitForSeconds(fadeoutWaitTime);

		CommonUi.Instance.overlayFadeOut.SetActive(true);
		CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = false;

		yield return new WaitForSeconds(anim.clip.length - fadeoutWaitTime);

		defeatTitle.gameObject.SetActive(!victory);
		// Reset on every Show, so a SkipAnimation call from an earlier run does not carry over.
		rewardPanel.animationTime = 0.5f;

		if (victory && encounterData != null)
		{
			float allianceResBonusFactor = 0f;
			bool bonus = false;
			if (PlayerDataManager.Instance.Alliance != null)
			{
				// A positive alliance resource bonus factor turns on the green "+amount" label for
				// the three base currencies.
				allianceResBonusFactor = (float)GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus(PlayerDataManager.Instance.Alliance).resourceBonus;
				bonus = allianceResBonusFactor > 0;
			}

			if (encounterData.reward.currency != null)
			{
				// Only coins, titanium and uranium get the bonus label. For example, 200 coins
				// with factor 0.1 is shown with "+20". The remaining currencies in the reward are
				// displayed without it, after these.
				var currenciesWithBonus = new CurrencyBag
				{
					coins = encounterData.reward.currency.coins,
					titanium = encounterData.reward.currency.titanium,
					uranium = encounterData.reward.currency.uranium,
				};

				var displays = currenciesWithBonus.GetDisplays();
				foreach (var currencyDisplay in displays)
				{
					yield return SceneController.Instance.StartCoroutine(
						rewardPanel.AddAnimatedDisplay(currencyDisplay, null, bonus ? "<color=#00FF21FF>+" + Mathf.RoundToInt(currencyDisplay.amount * allianceResBonusFactor) + "</color>" : string.Empty));
				}

				var currenciesWithoutBonus = new CurrencyBag(encounterData.reward.currency);
				currenciesWithoutBonus.Remove(currenciesWithBonus);

				displays = currenciesWithoutBonus.GetDisplays();
				foreach (var currencyDisplay in displays)
				{
					yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(currencyDisplay, null));
				}
			}

			foreach (LootDisplay display in encounterData.reward.GetDisplays())
			{
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display));
			}

			// Extra reward entries follow: an expedition chest on expeditions, ranking points when
			// positive, and honor points when in a league with a bridge at or above the required
			// level.
			if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
			{
				var display = LootDisplay.GetExpeditionChestLootDisplay();
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display));
			}

			if (encounterData.rankingPointsReward > 0)
			{
				var display = LootDisplay.GetRankingPointsLootDisplay(encounterData.rankingPointsReward);
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display));
			}

			if (PlayerDataManager.Instance.League != null &&
			    SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
			{
				var display = LootDisplay.GetHonorPointsLootDisplay(PlayerDataManager.Instance.CalculateHonorPoints());
				yield return SceneController.Instance.StartCoroutine(rewardPanel.AddAnimatedDisplay(display));
			}

			// Hero cards use DestroyImmediate so the TitanButton is removed before a
			// TitanClickable is added in the same frame. The clickables stay off until the
			// scale-in finishes, which uses the same min(animationTime, scaleDownTime) duration.
			if (encounterData.heroXp > 0)
			{
				var titanClickabledToEnableAgain = new List<TitanClickable>();

				foreach (var hero in SceneController.Instance.PlayerShip.GetActiveHeroes())
				{
					var newCommanderCard = Instantiate(heroCardPrefab);
					DestroyImmediate(newCommanderCard.GetComponent<TitanButton>());
					var titanClickable = newCommanderCard.gameObject.AddComponent<TitanClickable>();

					titanClickable.SetText(hero.GetHeroType().GetLocalizedFlavorText());
					
					newCommanderCard.UpdateUI(hero, HeroCard.HeroCardType.XP_GAIN, false, false);

					newCommanderCard.transform.SetParent(commanderPanel);
					newCommanderCard.transform.localScale = Vector3.one * LootDisplayContainer.scaleDownFrom;

					titanClickable.interactable = false;
					titanClickabledToEnableAgain.Add(titanClickable);
					LeanTween.scale(newCommanderCard.gameObject, Vector3.one, Math.Min(rewardPanel.animationTime, LootDisplayContainer.scaleDownTime));
				}

				// Play sound
				CommonUi.Instance.rewardSource.Stop();
				CommonUi.Instance.rewardSource.Play();

				yield return new WaitForSeconds(Math.Min(rewardPanel.animationTime, LootDisplayContainer.scaleDownTime));
				foreach (var titanClickable in titanClickabledToEnableAgain)
				{
					titanClickable.interactable = true;
				}
			}
		}

		// The ad button state is computed only here, after all rewards have been shown.
		UpdateAdChestButton();

		goToStarmapButton.gameObject.SetActive(true);
		watchAdForChestButton.gameObject.SetActive(true);
	}

	/// <summary>
	/// Affects only the reward displays that start after this call. Calling it before the reset to
	/// 0.5 in ShowInternal has no effect.
	/// </summary>
	public void SkipAnimation()
	{
		rewardPanel.animationTime = 0.01f;
	}
}
