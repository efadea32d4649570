/*
 * Drives a gacha selection screen with normal, premium and event roll buttons and two shard panels
 * for guaranteed 4-star and 5-star rolls. Init caches child UI elements by hierarchy path and sets
 * localized titles. It then starts a coroutine that waits for settings, hero types and map state,
 * picks each button's preview image, decides whether the event button shows, collects the event
 * images to gray out, and ends with a first TriggerAtInterval. TriggerAtInterval refreshes the
 * free-roll timers and the event countdown, while UpdateCurrencies sets cost labels and icons and
 * then the shard progress. The click handlers either open the preview overlay for a roll type or
 * roll straight away with shards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using ExtensionMethods;

public class GachaSelection : TimedScript
{
	/// <summary>
	/// Used as the anchor for the insufficient-shards tooltip in Shards4Clicked.
	/// </summary>
	private RectTransform getGacha4Button;
	private RectTransform getGacha5Button;
	
	private TextMeshProUGUI normalFreeRollText;
	private TextMeshProUGUI premuimFreeRollText;
	private TextMeshProUGUI normalCostText;
	private TextMeshProUGUI premiumCostText;
	private TextMeshProUGUI eventCostText;
	private Image premiumCostIcon;
	private Image eventCostIcon;
	/// <summary>
	/// Cost container for the normal roll; it is hidden while a free roll is ready.
	/// </summary>
	private Transform normalCostObject;
	private Transform premiumCostObject;
	private TextMeshProUGUI normalCostTimerText;
	private TextMeshProUGUI premiumCostTimerText;

	private Slider gachaShard4Progress;
	private Slider gachaShard5Progress;
	private StarContainer gachaShard4Stars;
	private StarContainer gachaShard5Stars;
	private TextMeshProUGUI gachaShard4Text;
	private TextMeshProUGUI gachaShard5Text;
	private TextMeshProUGUI claimHero4Text;
	private TextMeshProUGUI claimHero5Text;
	private TextMeshProUGUI eventTimerText;
	
	private GameObject eventComingSoon;
	/// <summary>
	/// Stays null until InitAfterSettingsLoaded fills it. The event branch of TriggerAtInterval
	/// iterates it, so that branch depends on the coroutine having finished.
	/// </summary>
	private List<Image> eventGachaImagesToDisable;
	private TitanButton eventGachaButton;

	/// <summary>
	/// Every lookup relies on the exact child paths under this transform. Transform.Find returns
	/// null for a missing path, so renaming a child makes the chained GetComponent call throw here.
	/// </summary>
	public void Init()
	{
		getGacha4Button = (RectTransform)transform.Find("Grid/GachaShards/Gacha4");
		getGacha5Button = (RectTransform)transform.Find("Grid/GachaShards/Gacha5");

		normalFreeRollText = transform.Find("Grid/Normal/FreeGachaText").GetComponent<TextMeshProUGUI>();
		premuimFreeRollText = transform.Find("Grid/Premium/FreeGachaText").GetComponent<TextMeshProUGUI>();
		normalCostText = transform.Find("Grid/Normal/Cost/Text").GetComponent<TextMeshProUGUI>();
		premiumCostText = transform.Find("Grid/Premium/Cost/Text").GetComponent<TextMeshProUGUI>();
		eventCostText = transform.Find("Grid/Event/Cost/Text").GetComponent<TextMeshProUGUI>();
		premiumCostIcon = transform.Find("Grid/Premium/Cost/Icon").GetComponent<Image>();
		eventCostIcon = transform.Find("Grid/Event/Cost/Icon").GetComponent<Image>();
		normalCostObject = transform.Find("Grid/Normal/Cost");
		premiumCostObject = transform.Find("Grid/Premium/Cost");
		normalCostTimerText = transform.Find("Grid/Normal/Timer/Text").GetComponent<TextMeshProUGUI>();
		premiumCostTimerText = transform.Find("Grid/Premium/Timer/Text").GetComponent<TextMeshProUGUI>();
		eventTimerText = transform.Find("Grid/Event/Timer/Text").GetComponent<TextMeshProUGUI>();

		gachaShard4Progress = transform.Find("Grid/GachaShards/Gacha4/ProgressBar/FrontSlider").GetComponent<Slider>();
		gachaShard4Stars = transform.Find("Grid/GachaShards/Gacha4/Stars").GetComponent<StarContainer>();
		gachaShard5Progress = transform.Find("Grid/GachaShards/Gacha5/ProgressBar/FrontSlider").GetComponent<Slider>();
		gachaShard5Stars = transform.Find("Grid/GachaShards/Gacha5/Stars").GetComponent<StarContainer>();
		gachaShard4Text = transform.Find("Grid/GachaShards/Gacha4/ProgressBar/Percentage").GetComponent<TextMeshProUGUI>();
		gachaShard5Text = transform.Find("Grid/GachaShards/Gacha5/ProgressBar/Percentage").GetComponent<TextMeshProUGUI>();
		claimHero4Text = transform.Find("Grid/GachaShards/Gacha4/claimHeroText").GetComponent<TextMeshProUGUI>();
		claimHero5Text = transform.Find("Grid/GachaShards/Gacha5/claimHeroText").GetComponent<TextMeshProUGUI>();

		eventGachaButton = transform.Find("Grid/Event").GetComponent<TitanButton>();
		eventComingSoon = eventGachaButton.transform.Find("ComingSoon").gameObject;

		transform.Find("Grid/Normal/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_NormalTitle");
		transform.Find("Grid/Premium/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_PremiumTitle");
		transform.Find("Grid/Event/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Gacha_EventTitle");
		transform.Find("Grid/GachaShards/Gacha4/guaranteedText").GetComponent<TextMeshProUGUI>().text =
			LocalizationController.instance.Localize("Gacha_Guaranteed4Stars");
		transform.Find("Grid/GachaShards/Gacha5/guaranteedText").GetComponent<TextMeshProUGUI>().text =
			LocalizationController.instance.Localize("Gacha_Guaranteed5Stars");
		
		// The coroutine is hosted by SceneController.Instance, so its lifetime follows that object
		// rather than this one.
		SceneController.Instance.StartCoroutine(InitAfterSettingsLoaded());
	}

	/// <summary>
	/// Polls every 0.1 seconds until settings are ready, hero types are loaded and map state
	/// exists. The branches below read all three, and GetHeroType and the preview lookups need
	/// them.
	/// </summary>
	private IEnumerator InitAfterSettingsLoaded() {
		while (!GameSettingsManager.Instance.IsReady || GachaUi.Instance.HeroTypes == null || PlayerDataManager.Instance.MapState == null)
		{
			yield return new WaitForSeconds(0.1f);
		}
		
		string buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.NORMAL].selectionButtonHeroTypeName;
		Sprite buttonSprite;
		// A preview name can be either a currency id or a hero type name. A currency id shows its
		// currency icon, and a hero type shows its full hero image. Exactly one of the Currency
		// and Hero children is left active.
		if (CurrencyBag.IsCurrency(buttonImage))
		{
			buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
			transform.Find("Grid/Normal/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Normal/Currency").gameObject.SetActive(true);
			transform.Find("Grid/Normal/Hero").gameObject.SetActive(false);
		}
		else
		{
			Hero.HeroType heroType = GachaUi.Instance.GetHeroType(buttonImage, false);
			buttonSprite = heroType.GetFullImage();
			transform.Find("Grid/Normal/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Normal/Currency").gameObject.SetActive(false);
			transform.Find("Grid/Normal/Hero").gameObject.SetActive(true);
		}

		buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.PREMIUM].
			selectionButtonHeroTypeName;
		if (CurrencyBag.IsCurrency(buttonImage))
		{
			buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
			transform.Find("Grid/Premium/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Premium/Currency").gameObject.SetActive(true);
			transform.Find("Grid/Premium/Hero").gameObject.SetActive(false);
		}
		else
		{
			Hero.HeroType heroType = GachaUi.Instance.GetHeroType(buttonImage, false);
			buttonSprite = heroType.GetFullImage();
			transform.Find("Grid/Premium/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Premium/Currency").gameObject.SetActive(false);
			transform.Find("Grid/Premium/Hero").gameObject.SetActive(true);
		}

		buttonImage = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.EVENT].
														selectionButtonHeroTypeName;
		// If an event expedition is current or upcoming, its rewarded hero replaces the configured
		// event preview, so players see the hero they could earn.
		GameSettings.ExpeditionSettings eventExp = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
		if(eventExp != null)
		{
			buttonImage = eventExp.eventExpeditionSettings.rewardedHeroTypeId;
		}
		if (CurrencyBag.IsCurrency(buttonImage))
		{
			buttonSprite = CurrencyBag.GetCurrencyIcon(buttonImage);
			transform.Find("Grid/Event/Currency").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Event/Currency").gameObject.SetActive(true);
			transform.Find("Grid/Event/Hero").gameObject.SetActive(false);
		}
		else
		{
			Hero.HeroType heroType = GachaUi.Instance.GetHeroType(buttonImage, false);
			buttonSprite = heroType.GetFullImage();
			transform.Find("Grid/Event/Hero").GetComponent<Image>().overrideSprite = buttonSprite;
			transform.Find("Grid/Event/Currency").gameObject.SetActive(false);
			transform.Find("Grid/Event/Hero").gameObject.SetActive(true);
		}
		
		
		// The event button appears only when the event gacha is enabled and an expedition exists.
		// With no expedition, the event preview image is still set up above, but the button stays
		// hidden.
		transform.Find("Grid/Event").gameObject.SetActive(GameSettingsManager.Instance.GameSettings.gacha.eventEnabled && eventExp != null);

		eventGachaImagesToDisable = new List<Image>();
		// GetComponentsInChildren skips inactive children by default, so images under children
		// inactive at this moment are not collected. This includes whichever of Hero or Currency
		// was just hidden. Matching uses GameObject names, so any image named like ComingSoon is
		// left out too.
		foreach (Image i in this.transform.Find("Grid/Event").GetComponentsInChildren<Image>())
		{
			if (i.name != eventComingSoon.name)
			{
				// The cost icon is kept in full color when the player holds event tickets. This is
				// decided once here, so later changes to the ticket count do not update the list.
				if (PlayerDataManager.Instance.CurrencyBag.eventGachaTicket != 0 && i.name == eventCostIcon.name)
					continue;
				eventGachaImagesToDisable.Add(i);
			}
		}
		
		// Fills the timers and event state right away instead of waiting for the next interval.
		TriggerAtInterval();
	}

	/// <summary>
	/// Overrides the TimedScript hook. A positive wait shows the cost container and a localized
	/// "free roll in" countdown. Zero or less hides both and shows the free-roll-available text
	/// instead. The Timer object is reached as the parent of its text.
	/// </summary>
	public override void TriggerAtInterval()
	{
		int normalFreeIn = PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll();
		if (normalFreeIn > 0)
		{
			normalCostObject.gameObject.SetActive(true);
			normalCostTimerText.transform.parent.gameObject.SetActive(true);
			normalFreeRollText.enabled = false;
			normalCostTimerText.text = string.Format(LocalizationController.instance.Localize("Gacha_FreeRollIn"),
				normalFreeIn.FormatAsDurationDynamic());
		}
		else
		{
			normalCostObject.gameObject.SetActive(false);
			normalFreeRollText.enabled = true;
			normalFreeRollText.text = LocalizationController.instance.Localize("Gacha_FreeRollAvailable");
			normalCostTimerText.transform.parent.gameObject.SetActive(false);
		}

		int premiumFreeIn = PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll();
		if (premiumFreeIn > 0)
		{
			premiumCostObject.gameObject.SetActive(true);
			premiumCostTimerText.transform.parent.gameObject.SetActive(true);
			premuimFreeRollText.enabled = false;
			premiumCostTimerText.text = string.Format(LocalizationController.instance.Localize("Gacha_FreeRollIn"),
				premiumFreeIn.FormatAsDurationDynamic());
		}
		else
		{
			premiumCostObject.gameObject.SetActive(false);
			premuimFreeRollText.enabled = true;
			premuimFreeRollText.text = LocalizationController.instance.Localize("Gacha_FreeRollAvailable");
			premiumCostTimerText.transform.parent.gameObject.SetActive(false);
		}

		// The event section is left untouched unless the event gacha is enabled and both MapState
		// and its multiExpeditionState exist.
		if (GameSettingsManager.Instance.GameSettings.gacha.eventEnabled &&
			PlayerDataManager.Instance.MapState != null &&
			PlayerDataManager.Instance.MapState.multiExpeditionState != null)
		{
			GameSettings.ExpeditionSettings exp = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
			//We show the button even if the event is not live to show the player the hero he would earn + Show him it's not available yet

			if (exp != null)
			{
				// The event counts as live once its start time, converted to UTC, is earlier than
				// TitanTime's UTC clock. Before that, the button is shown but not interactable.
				bool eventAvailable = exp.eventExpeditionSettings.availableAt.ToUniversalTime() < TitanTime.TitanUtcNow();
				eventGachaButton.SetInteractable(eventAvailable);
				
				foreach (var image in eventGachaImagesToDisable)
				{
					// A null material restores the Image's default rendering, which undoes the
					// grayscale.
					image.material = !eventAvailable ? BuildUi.Instance.uiGrayscaleMaterial : null;
				}
				
				eventComingSoon.SetActive(!eventAvailable);
				
				if (eventAvailable)
				{
					// The end time includes a grace period after the expedition closes. For
					// example, if availableUntil is 12:00, the grace is 3600 seconds and now is
					// 11:30, the timer shows 5400 seconds. The int cast drops fractional seconds.
					int secondsLeft = (int)exp.eventExpeditionSettings.availableUntil.ToUniversalTime().AddSeconds(GameSettingsManager.Instance.GameSettings.secondsEventGachaActiveAfterEventExpeditionExpired)
						.Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
					eventTimerText.text = string.Format(LocalizationController.instance.Localize("Event_EndsIn"),secondsLeft.FormatAsDurationDynamic());
				}
				else
				{
					// This is the time until the start. It is positive here because this branch
					// runs only while availableAt is still in the future.
					int secondsLeft = (int)exp.eventExpeditionSettings.availableAt.ToUniversalTime()
						.Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
					eventTimerText.text = string.Format(LocalizationController.instance.Localize("Event_StartsIn"),secondsLeft.FormatAsDurationDynamic());
					// Only this branch forces the timer container visible. The live branch leaves
					// the container's visibility as it is.
					eventTimerText.transform.parent.gameObject.SetActive(true);
				}
			}
		}
	}

	/// <summary>
	/// Normal rolls show "Free" in white when the free roll is ready. Otherwise they show "1", in
	/// white if the player holds at least one normal ticket and in the not-enough-resources color
	/// if not.
	/// </summary>
	public void UpdateCurrencies()
	{
		if (PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() <= 0)
		{
			normalCostText.text = LocalizationController.instance.Localize("Gacha_Free");
			normalCostText.color = Color.white;
		}
		else
		{
			normalCostText.text = "1";
			if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= 1)
			{
				normalCostText.color = Color.white;
			}
			else
			{
				normalCostText.color = Properties.instance.notEnoughResourcesColor;
			}
		}

		if (PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll() <= 0)
		{
			premiumCostText.text = LocalizationController.instance.Localize("Gacha_Free");
			// The icon comes from a temporary bag holding one premium ticket, taking the icon of
			// the first entry that GetDisplays returns.
			premiumCostIcon.overrideSprite = new CurrencyBag() {premiumGachaTicket = 1}.GetDisplays()[0].icon;
		}
		else
		{
			// Tickets take priority over gems. With no tickets, the label shows the configured gem
			// price and a gem icon.
			if (PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket > 0)
			{
				premiumCostText.text = "1";
				premiumCostIcon.overrideSprite = new CurrencyBag() {premiumGachaTicket = 1}.GetDisplays()[0].icon;
			}
			else
			{
				premiumCostText.text = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice.ToString();
				premiumCostIcon.overrideSprite = new CurrencyBag() {gems = 1}.GetDisplays()[0].icon;
			}
		}

		// The event roll has no free-roll path. It costs one event ticket when the player has any,
		// and otherwise the configured gem price in gems.
		if (PlayerDataManager.Instance.CurrencyBag.eventGachaTicket > 0)
		{
			eventCostText.text = "1";
			eventCostIcon.overrideSprite = new CurrencyBag() {eventGachaTicket = 1}.GetDisplays()[0].icon;
		}
		else
		{
			eventCostText.text = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice.ToString();
			eventCostIcon.overrideSprite = new CurrencyBag() {gems = 1}.GetDisplays()[0].icon;
		}

		// Keeps the shard panels in step with the same currency refresh.
		UpdateShardProgress();
	}

	/// <summary>
	/// A panel becomes claimable only when its cost is positive and the wallet covers it. Then the
	/// progress bar is hidden, the claim text shown and the stars set with true. Otherwise it shows
	/// wallet/cost, such as 30/50 with slider max 50 and value 30. A cost of zero or less always
	/// takes this progress branch.
	/// </summary>
	private void UpdateShardProgress()
	{
		int star4Cost = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost;
		int star4Wallet = PlayerDataManager.Instance.CurrencyBag.gachaShard4;
		if(star4Cost <= star4Wallet && star4Cost > 0)
		{
			gachaShard4Progress.transform.parent.gameObject.SetActive(false);
			claimHero4Text.enabled = true;

			gachaShard4Stars.Set(4, 4, true);
		}
		else
		{
			gachaShard4Progress.transform.parent.gameObject.SetActive(true);
			claimHero4Text.enabled = false;
			gachaShard4Text.text = $"{star4Wallet}/{star4Cost}";
            gachaShard4Progress.maxValue = star4Cost;
			gachaShard4Progress.value = star4Wallet;
			gachaShard4Stars.Set(4, 4, false);
		}

		int star5Cost = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost;
		int star5Wallet = PlayerDataManager.Instance.CurrencyBag.gachaShard5;
		if(star5Cost <= star5Wallet && star5Cost > 0)
		{
			gachaShard5Progress.transform.parent.gameObject.SetActive(false);
			claimHero5Text.enabled = true;

			gachaShard5Stars.Set(5, 5, true);
		}
		else
		{
			gachaShard5Progress.transform.parent.gameObject.SetActive(true);
			claimHero5Text.enabled = false;
			gachaShard5Text.text = $"{star5Wallet}/{star5Cost}";
			gachaShard5Progress.maxValue = star5Cost;
			gachaShard5Progress.value = star5Wallet;
			gachaShard5Stars.Set(5, 5, false);
		}
	}

	/// <summary>
	/// The normal, premium and event handlers share the same order. They configure the shared
	/// preview for the roll type, switch to it as an overlay, then set the matching background.
	/// </summary>
	public void NormalGachaClicked()
	{
		GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.NORMAL);
		CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject, true);
		GachaUi.Instance.SetBackground(GachaUi.GachaType.NORMAL);
	}
	public void PremiumGachaClicked()
	{
		GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.PREMIUM);
		CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject, true);
		GachaUi.Instance.SetBackground(GachaUi.GachaType.PREMIUM);
	}
	public void EventGachaClicked()
	{
		// Throws if the event gacha is disabled. This relies on InitAfterSettingsLoaded hiding the
		// button in that case.
		if (!GameSettingsManager.Instance.GameSettings.gacha.eventEnabled)
			throw new TitanException("Event GachaSettings is disabled, this button should not be shown");
		
		GachaUi.Instance.GachaPreviewInstance.Setup(GachaUi.GachaType.EVENT);
		CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaPreviewInstance.gameObject, true);
		GachaUi.Instance.SetBackground(GachaUi.GachaType.EVENT);
	}
	/// <summary>
	/// The shard handlers skip the preview. With too few shards, they show a tooltip at the panel
	/// and stop. Otherwise, they close all overlays and roll directly, paying with shards. The only
	/// check is wallet below cost.
	/// </summary>
	public void Shards4Clicked()
	{
		if (PlayerDataManager.Instance.CurrencyBag.gachaShard4 < GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost)
		{
			Tooltip.Instance.Show(getGacha4Button,LocalizationController.instance.Localize("Tooltip_InsufficientGachaShards4"),
				false);
			return;
		}
		CommonUi.Instance.CloseAllOverlays();
		GachaUi.Instance.Gacha(GachaUi.GachaType.GACHA4STAR, GachaUi.GachaPayment.SHARDS, false);
		GachaUi.Instance.SetBackground(GachaUi.GachaType.GACHA4STAR);
	}
	public void Shards5Clicked()
	{
		if (PlayerDataManager.Instance.CurrencyBag.gachaShard5 < GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost)
		{
			Tooltip.Instance.Show(getGacha5Button, LocalizationController.instance.Localize("Tooltip_InsufficientGachaShards5"),
				false);
			return;
		}
		CommonUi.Instance.CloseAllOverlays();
		GachaUi.Instance.Gacha(GachaUi.GachaType.GACHA5STAR, GachaUi.GachaPayment.SHARDS, false);
		GachaUi.Instance.SetBackground(GachaUi.GachaType.GACHA5STAR);
	}
}
