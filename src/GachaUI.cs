/*
 * Runs the gacha (random reward draw) screen: it spends the player's currency locally, asks the
 * server for the rewards, and plays a reveal sequence for each one. Init must run first; it
 * creates the selection and preview overlays and starts loading the hero-type table that icon
 * lookups rely on. SetEnabled builds the room and effect maps that SetBackground, Swap and
 * GachaRepeat index by the current type. Gacha passes control to InitiateGacha, which starts one
 * GachaRepeat per reward in turn, and then to the recap or the preview overlay. Shared flags tie
 * these coroutines to the button handlers: clicked, skip, swap and animationRunning.
 */
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GachaUi : MonoBehaviour {
	public GachaSelection gachaSelectionPrefab;

	public GachaPreviewWindow gachaPreviewPrefab;

	public AudioSource warpSound, rewardSound;

	public float previewMinDuration;
	public float previewSwapInterval, previewColorDuration;
	public float currencyFlyInScale;

	private GameObject rewardRecap;
	private Transform rewardRecapGrid;
	private TitanButton rewardRecapMultiButton;
	private TextMeshProUGUI rewardRecapCostText;
	private Image rewardRecapCostIcon;
	
	private GameObject skipButton;

	private TextMeshProUGUI guaranteedText;

	private TextMeshProUGUI playerNormalTicketsText;
	private TextMeshProUGUI playerPremiumTicketsText;
	private TextMeshProUGUI playerEventTicketsText;
	private TextMeshProUGUI playerGemsText;
	
	/// <summary>
	/// A single card object reused for every reward in a draw; GachaRepeat refreshes its content
	/// and runs its animation each time.
	/// </summary>
	private GachaRewardPreviewCard animatedCard;
	
	private GameObject homeButton;
	private GameObject ticketsPanel, premiumPanel;
	
	/// <summary>
	/// Rebuilt on every SetEnabled(true). Only NORMAL, PREMIUM, EVENT, GACHA4STAR and GACHA5STAR
	/// have entries, so indexing these maps with a tutorial type throws KeyNotFoundException.
	/// </summary>
	private Dictionary<GachaType, GameObject> backgrounds;
	private Dictionary<GachaType, ParticleSystem> effects;
	private Renderer silouhetteRenderer, colorRenderer;
	/// <summary>
	/// The color plane's scale as set in the scene, saved so a currency reveal can enlarge the
	/// plane and GachaRepeat can restore it afterwards.
	/// </summary>
	private Vector3 colorRendererHeroScale;
	/// <summary>
	/// While true, Swap keeps cycling silhouette icons; clearing it ends that loop after its
	/// current wait.
	/// </summary>
	private bool swap;
	/// <summary>
	/// Set by OnClick and read by GachaRepeat to shorten or move past each reveal phase;
	/// GachaRepeat clears it when it consumes a click.
	/// </summary>
	private bool clicked;
	/// <summary>
	/// While true, Update does not force the selection overlay back open.
	/// </summary>
	private bool animationRunning;
	private GachaType currentType;
	/// <summary>
	/// Set by SkipClicked and cleared only at the start of each InitiateGacha, so it ends every
	/// remaining reveal of the current draw.
	/// </summary>
	private bool skip;

	public static GachaUi Instance { get; private set; }
	public GachaSelection GachaSelectionInstance { get; private set; }
	public GachaPreviewWindow GachaPreviewInstance { get; private set; }
	
	/// <summary>
	/// Null until the GetHeroTypes request completes; GetHeroType throws while it is null.
	/// </summary>
	public Dictionary<string, Hero.HeroType> HeroTypes { get; private set; }

	/// <summary>
	/// Must run before any other member is used. It sets the static Instance and resolves child
	/// objects by fixed transform paths, so renaming a child in the prefab makes Find return null
	/// here.
	/// </summary>
	public void Init() {
        Instance = this;

		playerNormalTicketsText = transform.Find("PlayerTicketsPanel/NormalTickets/Text").GetComponent<TextMeshProUGUI>();
		playerPremiumTicketsText = transform.Find("PlayerTicketsPanel/PremiumTickets/Text").GetComponent<TextMeshProUGUI>();
		playerEventTicketsText = transform.Find("PlayerTicketsPanel/EventTickets/Text").GetComponent<TextMeshProUGUI>();
		playerGemsText = transform.Find("PremiumPanel/Text").GetComponent<TextMeshProUGUI>();
		
		GachaSelectionInstance = Instantiate(gachaSelectionPrefab);
		GachaSelectionInstance.gameObject.SetActive(false);
		GachaSelectionInstance.Init();
		CommonUi.Instance.AddOverlay(GachaSelectionInstance.gameObject);
		
		GachaPreviewInstance = Instantiate(gachaPreviewPrefab);
		GachaPreviewInstance.gameObject.SetActive(false);
		GachaPreviewInstance.Init();
		CommonUi.Instance.AddOverlay(GachaPreviewInstance.gameObject);
		
		rewardRecap = transform.Find("RewardRecap").gameObject;
		rewardRecapGrid = transform.Find("RewardRecap/Grid");
		rewardRecapMultiButton = transform.Find("RewardRecap/MultiButton").GetComponent<TitanButton>();
		guaranteedText = transform.Find("RewardRecap/MultiButton/GuaranteedText").GetComponent<TextMeshProUGUI>();
		guaranteedText.text = LocalizationController.instance.Localize("GachaPreview_Guaranteed");
		
		transform.Find("RewardRecap/MultiButton/Text").GetComponent<TextMeshProUGUI>().text =
			string.Format(LocalizationController.instance.Localize("GachaPreview_MultiButton"),
				GameSettingsManager.Instance.GameSettings.gacha.multiCount);
		rewardRecapCostText = transform.Find("RewardRecap/MultiCostPanel/Text").GetComponent<TextMeshProUGUI>();
		rewardRecapCostIcon = transform.Find("RewardRecap/MultiCostPanel/Icon").GetComponent<Image>();

		animatedCard = transform.Find("AnimatedCard").GetComponent<GachaRewardPreviewCard>();
		animatedCard.gameObject.SetActive(false);
		
		skipButton = transform.Find("SkipButton").gameObject;
		skipButton.SetActive(false);

		homeButton = transform.Find("HomeButton").gameObject;
		ticketsPanel = transform.Find("PlayerTicketsPanel").gameObject;
		premiumPanel = transform.Find("PremiumPanel").gameObject;

		// Runs on SceneController rather than on this component, so the load does not depend on
		// this GameObject being active; Unity stops a coroutine when its host object is
		// deactivated.
		SceneController.Instance.StartCoroutine(GetHeroTypes());

		animationRunning = false;
		// Subscribes to a static event, so OnDestroy must remove the handler or the event keeps a
		// reference to this destroyed object.
		ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
	}

	private void UpdatePlayerShipIcon() {
		transform.Find("HomeButton/ShipIcon").GetComponent<RawImage>().texture =
			ShipIconRenderer.Instance.GetShipIconTexture(SceneController.Instance.PlayerShip.ShipController.ShipType ==
			                                             ShipType.SCOUT);
	}

	private void OnDestroy() {
		ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
	}

	/// <summary>
	/// Looks up a hero type by id. A missing id throws unless the flag is set, in which case it
	/// returns null, and any call made before the types are loaded throws.
	/// </summary>
	public Hero.HeroType GetHeroType(string typeId, bool dontThrowExpectionWhenHeroTypeNotFound = false) {
		if (HeroTypes == null) {
			throw new TitanException("Trying to get hero type by name before they are loaded");
		}
		
		if (HeroTypes.ContainsKey(typeId)) {
			return HeroTypes[typeId];
		}
		if (dontThrowExpectionWhenHeroTypeNotFound) {
			return null;
		}
		throw new TitanException("Unfound hero type : " + typeId);
	}

	/// <summary>
	/// Fetches the full hero-type list once. A failed request throws inside the coroutine, so
	/// HeroTypes stays null. Dictionary.Add throws on a duplicate heroTypeId, which leaves the map
	/// only partly filled.
	/// </summary>
	private IEnumerator GetHeroTypes() {
		TitanWWW www = new TitanWWW(Properties.instance.urls.client.data.getHeroTypes);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess) {
			throw new TitanException("Error loading hero types from server");
		}
		Hero.HeroType[] heroTypes = JsonConvert.DeserializeObject<Hero.HeroType[]>(www.answer.text);
		HeroTypes = new Dictionary<string, Hero.HeroType>();

		foreach (Hero.HeroType heroType in heroTypes) {
			HeroTypes.Add(heroType.heroTypeId, heroType);
		}
	}

	#region Position & movement
	
	/// <summary>
	/// Shows or hides the gacha screen and hides the main HUD panels while it is shown. On enable
	/// it rebinds scene objects, because the scene container may have been rebuilt since the last
	/// visit.
	/// </summary>
	public void SetEnabled(bool enable) {
		gameObject.SetActive(enable);
		ResourcesPanel.Instance.gameObject.SetActive(!enable);
		PlayerAvatar.Instance.gameObject.SetActive(!enable);
		MiscButtons.Instance.gameObject.SetActive(!enable);
		AllianceButtons.Instance.gameObject.SetActive(!enable);
		ResourcesPanel.Instance.gameObject.SetActive(!enable);

		if (enable) {
			UpdatePlayerShipIcon();
			// The 4-star and 5-star draws have no rooms of their own; they reuse the Premium and
			// Event rooms.
			backgrounds = new Dictionary<GachaType, GameObject> {
				{GachaType.NORMAL, SceneController.Instance.SceneContainer.transform.Find("Basic_room").gameObject},
				{GachaType.PREMIUM, SceneController.Instance.SceneContainer.transform.Find("Premium_room").gameObject},
				{GachaType.EVENT, SceneController.Instance.SceneContainer.transform.Find("Event_room").gameObject},
				{ GachaType.GACHA4STAR, SceneController.Instance.SceneContainer.transform.Find("Premium_room").gameObject},
				{ GachaType.GACHA5STAR, SceneController.Instance.SceneContainer.transform.Find("Event_room").gameObject},
			};
			
			// The effects follow the same mapping as the rooms: the 4-star draw uses the premium
			// warp and the 5-star draw uses the event warp.
			effects = new Dictionary<GachaType, ParticleSystem> {
				{GachaType.NORMAL, SceneController.Instance.SceneContainer.transform.Find("Warp_Effect_Basic").GetComponent<ParticleSystem>()},
				{GachaType.PREMIUM, SceneController.Instance.SceneContainer.transform.Find("Warp_Effect_Premium").GetComponent<ParticleSystem>()},
				{GachaType.EVENT, SceneController.Instance.SceneContainer.transform.Find("Warp_Effect_Event").GetComponent<ParticleSystem>()},
				{ GachaType.GACHA4STAR, SceneController.Instance.SceneContainer.transform.Find("Warp_Effect_Premium").GetComponent<ParticleSystem>()},
				{ GachaType.GACHA5STAR, SceneController.Instance.SceneContainer.transform.Find("Warp_Effect_Event").GetComponent<ParticleSystem>()},
			};
			
			silouhetteRenderer = SceneController.Instance.SceneContainer.transform.Find("Silouhette_Plane/Char_01").GetComponent<Renderer>();
			silouhetteRenderer.gameObject.SetActive(false);

			colorRenderer = SceneController.Instance.SceneContainer.transform.Find("Color_Plane/Char_01").GetComponent<Renderer>();
			colorRendererHeroScale = colorRenderer.transform.localScale;
			colorRenderer.gameObject.SetActive(false);

			// Must run after backgrounds is filled, and SetBackground also needs HeroTypes to be
			// loaded to choose hologram icons.
			SetBackground(GachaType.NORMAL);
			
			CommonUi.Instance.SwitchOverlay(GachaSelectionInstance.gameObject, true);

			homeButton.SetActive(true);
			ticketsPanel.SetActive(true);
			premiumPanel.SetActive(true);
		}
		
		UpdateCurrencies();
		
		if (enable) {
			transform.Find("HomeButton/Image").GetComponent<Image>().sprite = SceneController.Instance.PlayerShip.ShipController.GetCurrentShipFloater();
		}
	}
	
	public void HomeClicked() {
		SceneController.Instance.SwitchToBuildScene();
	}
	
	#endregion

	/// <summary>
	/// Copies the four ticket and gem counts from the player's currency bag into the header texts
	/// and then refreshes the selection overlay. Call it after every local payment or reward.
	/// </summary>
	public void UpdateCurrencies() {
		playerNormalTicketsText.text = PlayerDataManager.Instance.CurrencyBag.normalGachaTicket.ToString();
		playerPremiumTicketsText.text = PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket.ToString();
		playerEventTicketsText.text = PlayerDataManager.Instance.CurrencyBag.eventGachaTicket.ToString();
		playerGemsText.text = PlayerDataManager.Instance.CurrencyBag.gems.ToString();
		
		GachaSelectionInstance.UpdateCurrencies();
	}
	
	#region Background

	/// <summary>
	/// Shows only the room for the given type and puts a random hero image on each hologram machine
	/// in it. Images are drawn without replacement from a pool, and the pool is refilled once it
	/// runs out. For example, with 3 machines and 2 images, the first two machines get different
	/// images and the third draws from a fresh pool.
	/// </summary>
	public void SetBackground(GachaType type) {
		foreach (KeyValuePair<GachaType,GameObject> pair in backgrounds) {
			pair.Value.SetActive(false);
		}

		print(backgrounds[type].name);
		backgrounds[type].SetActive(true);
		
		List<Sprite> potentialRewards = new List<Sprite>();
		Transform backgroundTransform = backgrounds[type].transform;
		foreach (Transform child in backgroundTransform) {
			if (child.name.Contains("Hologram_mashine")) {

				if (potentialRewards.Count == 0) {
					potentialRewards = GetPotentialRewardIcons(type);
				}

				MaterialPropertyBlock block = new MaterialPropertyBlock();
				Renderer renderer = child.Find("Hologram_Shape_mesh_char_1").GetComponent<Renderer>();
				renderer.GetPropertyBlock(block);
				Sprite chosen = potentialRewards.RandomElement();
				potentialRewards.Remove(chosen);
				block.SetTexture("_MainTex", chosen.texture);
				renderer.SetPropertyBlock(block);
			}
		}
	}

	#endregion

	#region Gacha call

	/// <summary>
	/// The tutorial values are only used as the type string in the server request URL; they never
	/// index the room or effect maps.
	/// </summary>
	public enum GachaType {
		NORMAL, PREMIUM, EVENT, GENERAL_TUTO, FUSION_TUTO, EVOLUTION_TUTO,
		GACHA4STAR, GACHA5STAR
	}
	
	public enum GachaPayment {
		FREE, TICKET, GEMS, SHARDS
	}
	
	/// <summary>
	/// Takes the cost from the local currency bag before the server answers. If the request fails,
	/// InitiateGacha syncs with the server, which restores the real balance.
	/// </summary>
	public void Gacha(GachaType gachaType, GachaPayment payment, bool multi = false) {
		CurrencyBag cost = GetGachaCost(gachaType, payment, multi);

		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.GACHA_PURCHASE, false);
		
		UpdateCurrencies();

		// Must be set before InitiateGacha starts, because InitiateGacha, Swap, GachaRepeat and
		// the recap all read currentType.
		currentType = gachaType;

		SceneController.Instance.StartCoroutine(InitiateGacha(payment, multi));
		
		Analytics.Gacha(gachaType, multi, payment);
	}

	/// <summary>
	/// Locks the UI, starts the silhouette swap, sends the draw request and grants every reward
	/// locally. It then hands off to GachaRepeat for the first reward.
	/// </summary>
	private IEnumerator InitiateGacha(GachaPayment payment, bool multi) {
		animationRunning = true;
		
		homeButton.SetActive(false);
		ticketsPanel.SetActive(false);
		premiumPanel.SetActive(false);
		
		silouhetteRenderer.gameObject.SetActive(true);
		// Captured before the request, so the server's response time counts toward
		// previewMinDuration for the first reveal.
		float startTime = Time.time;

		clicked = false;

		swap = true;
		// Started here for the first reward only; GachaRepeat starts a new Swap for each later
		// index.
		StartCoroutine(Swap());

		string typeString = currentType.ToString().ToLower();
		string paymentString = payment.ToString().ToLower();
		string multiString = multi ? "multi" : "single";

		// The tutorial overrides are checked in order and a later one replaces an earlier one, so
		// the evolution tutorial wins over the fusion tutorial, and both win over the general one.
		// Only the request string changes; currentType does not.
		if (TutorialController.Instance != null && PlayerDataManager.Instance.TutorialState < TutorialController.TutorialState.DONE) {
			typeString = GachaType.GENERAL_TUTO.ToString().ToLower();
		}

		if (FusionTutorial.Instance != null && FusionTutorial.Instance.useSpecialGachaCall) {
			typeString = GachaType.FUSION_TUTO.ToString().ToLower();
		}
		
		if (EvolutionTutorial.Instance != null && EvolutionTutorial.Instance.useSpecialGachaCall) {
			typeString = GachaType.EVOLUTION_TUTO.ToString().ToLower();
		}
		
		// The configured URL template takes three placeholders, in this order: type, multi or
		// single, and payment.
		string url = string.Format(Properties.instance.urls.client.gacha, typeString, multiString, paymentString);
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		
		// On failure the UI is restored to the selection state before the exception. The throw
		// ends this coroutine, so GachaRepeat never starts.
		if (!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Gacha_Failed"));
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			UpdateCurrencies();
			
			CommonUi.Instance.SwitchOverlay(GachaSelectionInstance.gameObject, true);
			swap = false;
			silouhetteRenderer.gameObject.SetActive(false);
			homeButton.SetActive(true);
			ticketsPanel.SetActive(true);
			premiumPanel.SetActive(true);
			animationRunning = false;
			throw new TitanException("GachaSettings server error");
		}
		
		List<Loot> rewards = JsonConvert.DeserializeObject<List<Loot>>(www.answer.text);
		string detailedSource = "Gacha_" + typeString + "_" + multiString;
		
		// The per-roll cost is passed with each reward for tracking. It stays null for
		// combinations that no branch matches, such as FREE rolls.
		CurrencyBag costPerRoll = null;
		if (payment == GachaPayment.TICKET && currentType == GachaType.NORMAL || currentType == GachaType.EVOLUTION_TUTO || currentType == GachaType.FUSION_TUTO || currentType == GachaType.GENERAL_TUTO) {
			costPerRoll = new CurrencyBag() { normalGachaTicket = 1};
		} else if (payment == GachaPayment.TICKET && currentType == GachaType.PREMIUM) {
			costPerRoll = new CurrencyBag() { premiumGachaTicket = 1};
		} else if (payment == GachaPayment.TICKET && currentType == GachaType.EVENT) {
			costPerRoll = new CurrencyBag() { eventGachaTicket = 1};
		} else if (payment == GachaPayment.GEMS && currentType == GachaType.PREMIUM) {
			costPerRoll = new CurrencyBag() { gems = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice};
		} else if (payment == GachaPayment.GEMS && currentType == GachaType.EVENT) {
			costPerRoll = new CurrencyBag() { gems = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice};
		} else if (payment == GachaPayment.SHARDS && currentType == GachaType.GACHA4STAR) {
			costPerRoll = new CurrencyBag() { gachaShard4 = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost};
		} else if (payment == GachaPayment.SHARDS && currentType == GachaType.GACHA5STAR) {
			costPerRoll = new CurrencyBag() { gachaShard5 = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost};
		}

		skip = false;
		
		// All rewards go into the player's data here, before any animation. Skipping or clicking
		// through the reveal changes only what is shown, not what is granted.
		foreach (Loot loot in rewards) {
			PlayerDataManager.Instance.WinLootLocal(loot, CurrencySource.GACHA, false, detailedSource, costPerRoll);
			if (loot.currency != null) {
				Analytics.WinCurrencyFromGacha(loot.currency, detailedSource, costPerRoll);
			}
		}
		
		skipButton.SetActive(multi);
		SceneController.Instance.StartCoroutine(GachaRepeat(startTime, 0, rewards));
		UpdateCurrencies();

		if (currentType == GachaType.PREMIUM && payment == GachaPayment.FREE) {
			NotificationManager.Instance.SetFreePremiumGachaRollNotification();
		} else if (currentType == GachaType.NORMAL && payment == GachaPayment.FREE) {
			NotificationManager.Instance.SetFreeNormalGachaRollNotification();
		}
	}

	/// <summary>
	/// Reveals rewards[index] in stages: a silhouette swap until previewMinDuration has passed, the
	/// warp flash, a color image for previewColorDuration, and then the animated card. A click or
	/// skip cuts short each stage still to come. When the card is shown, it starts a fresh
	/// GachaRepeat for the next index or finishes the draw.
	/// </summary>
	private IEnumerator GachaRepeat(float startTime, int index, List<Loot> rewards) {
		ObjectPoolManager.Instance.ResetAllChildren(rewardRecapGrid);
		
		silouhetteRenderer.gameObject.SetActive(true);

		clicked = false;
		swap = true;
		if (index != 0) {
			StartCoroutine(Swap());
		}

		// The waits poll every 10 ms so that a click or skip set by a button handler is noticed
		// quickly.
		while (Time.time - startTime < previewMinDuration && !clicked && !skip) {
			yield return new WaitForSeconds(0.01f);
		}

		if (!clicked && !skip) {
			effects[currentType].gameObject.SetActive(true);
			effects[currentType].Play(true);
			ParticleSystem flash = effects[currentType].transform.Find("Flash").GetComponent<ParticleSystem>();

			startTime = Time.time;
			// Waits for the Flash child's start delay plus its duration, so the color reveal
			// appears after the flash.
			while (Time.time - startTime < flash.startDelay + flash.duration && !clicked && !skip) {
				yield return new WaitForSeconds(0.01f);
			}

			if (!clicked && !skip) {
				silouhetteRenderer.gameObject.SetActive(false);

				colorRenderer.gameObject.SetActive(true);
				MaterialPropertyBlock block = new MaterialPropertyBlock();
				colorRenderer.GetPropertyBlock(block);
				Debug.Log(rewards[index], null);
				Texture texture;
				Vector3 scale = colorRendererHeroScale;
				// A hero reward shows its first hero's full image; any other reward shows the
				// first currency display icon, scaled by currencyFlyInScale. For example, a scale
				// factor of 1.5 makes the plane 1.5 times its saved hero scale.
				if (rewards[index].heroes != null) {
					texture = rewards[index].heroes[0].heroType.GetFullImage().texture;
				}
				else {
					texture = rewards[index].currency.GetDisplays()[0].icon.texture;
					scale *= currencyFlyInScale;
				}

				block.SetTexture("_MainTex", texture);
				colorRenderer.transform.localScale = scale;
				colorRenderer.SetPropertyBlock(block);
			}
			else {
				flash.Stop(true);
			}

			rewardSound.Play();

			startTime = Time.time;
			while (Time.time - startTime < previewColorDuration && !clicked && !skip) {
				yield return new WaitForSeconds(0.01f);
			}
		}
		
		// Ensures the reward sound plays once even when a click or skip bypassed the play call
		// above.
		if (!rewardSound.isPlaying) {
			rewardSound.Play();
		}

		silouhetteRenderer.gameObject.SetActive(false);
		animatedCard.UpdateDisplay(rewards[index]);

		swap = false;
		Coroutine cardAnimation = null;
		// If the player already clicked or skipped, the card appears without its animation, and
		// the click is consumed so it does not also close the card.
		if (!clicked && !skip) {
			cardAnimation = SceneController.Instance.StartCoroutine(animatedCard.Animate());
		}
		else {
			clicked = false;
		}

		yield return new WaitForSeconds(0.005f);
		animatedCard.gameObject.SetActive(true);

		colorRenderer.gameObject.SetActive(false);
		colorRenderer.transform.localScale = colorRendererHeroScale;

		// While the card is animating, a click jumps it to its final state and is consumed. The
		// next click, or a skip, leaves the loop and moves on.
		while (true)
		{
			yield return new WaitForSeconds(0.01f);
			if (!clicked && !skip) {
				continue;
			}

			if (animatedCard.IsAnimated) {
				if (cardAnimation != null) {
					SceneController.Instance.StopCoroutine(cardAnimation);
				}
				animatedCard.ResetAnimation();
				clicked = false;
			}
			else {
				break;
			}
		}
		
		clicked = false;

		ObjectPoolManager.Instance.ResetAllChildren(rewardRecapGrid);
		animatedCard.gameObject.SetActive(false);
		effects[currentType].Stop(true);
		effects[currentType].Clear(true);
		effects[currentType].gameObject.SetActive(false);

		index++;

		// A skip ends the sequence here, even with rewards not yet revealed. A multi draw always
		// ends on the recap. A single 4-star or 5-star draw returns to the selection overlay, and
		// any other single draw opens the preview overlay.
		if (index == rewards.Count || skip) {
			if (rewards.Count > 1) {
				DisplayRewardRecap(rewards);
			} else {
				if (currentType == GachaType.GACHA4STAR || currentType == GachaType.GACHA5STAR) {
					clicked = false;
					CommonUi.Instance.SwitchOverlay(Instance.GachaSelectionInstance.gameObject, true);
					animatedCard.gameObject.SetActive(false);
					homeButton.SetActive(true);
					ticketsPanel.SetActive(true);
					premiumPanel.SetActive(true);
					animationRunning = false;
				} else {
					GachaPreviewInstance.Setup(currentType);
					CommonUi.Instance.SwitchOverlay(GachaPreviewInstance.gameObject, true);
					homeButton.SetActive(true);
					ticketsPanel.SetActive(true);
					premiumPanel.SetActive(true);
					animationRunning = false;
				}
			}
		}
		else {
			// Each reward runs in its own coroutine on SceneController, with a fresh start time
			// for its minimum preview duration.
			SceneController.Instance.StartCoroutine(GachaRepeat(Time.time, index, rewards));
		}
	}

	/// <summary>
	/// Fills the recap grid with one card per reward. The grid only ever grows, so extra children
	/// from an earlier larger draw keep their old content and are not updated here.
	/// </summary>
	private void DisplayRewardRecap(List<Loot> rewards) {
		if (rewardRecapGrid.childCount < rewards.Count) {
			for (int i = rewardRecapGrid.childCount; i < rewards.Count; i++) {
				GachaRewardPreviewCard instance = Instantiate(GachaPreviewInstance.rewardCardPrefab);
				instance.transform.SetParent(rewardRecapGrid, false);
			}
		}

		for (int i = 0; i < rewards.Count; i++) {
			GachaRewardPreviewCard card = rewardRecapGrid.GetChild(i).GetComponent<GachaRewardPreviewCard>();
			card.UpdateDisplay(rewards[i]);
		}

		// Shows the cost of a repeat multi draw. For example, with multiCount 10 and a single gem
		// price of 30, premium and 4-star draws show 300. A normal draw shows 10 tickets and is
		// enabled only if the player holds at least 10 normal tickets.
		switch (currentType) {
			case GachaType.NORMAL:
				rewardRecapCostText.text = GameSettingsManager.Instance.GameSettings.gacha.multiCount.ToString();
				rewardRecapMultiButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >=
				                                       GameSettingsManager.Instance.GameSettings.gacha.multiCount);
				rewardRecapCostIcon.overrideSprite = new CurrencyBag() {normalGachaTicket = 1}.GetDisplays()[0].icon;
				guaranteedText.gameObject.SetActive(false);
				break;
			case GachaType.PREMIUM:
			case GachaType.GACHA4STAR:
				rewardRecapCostText.text =
					(GameSettingsManager.Instance.GameSettings.gacha.multiCount *
					 GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice).ToString();
				rewardRecapMultiButton.SetInteractable(true);
				rewardRecapCostIcon.overrideSprite = new CurrencyBag() {gems = 1}.GetDisplays()[0].icon;
				guaranteedText.gameObject.SetActive(true);
				break;
			case GachaType.EVENT:
			case GachaType.GACHA5STAR:
				rewardRecapCostText.text =
					(GameSettingsManager.Instance.GameSettings.gacha.multiCount *
					 GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice).ToString();
				rewardRecapMultiButton.SetInteractable(true);
				rewardRecapCostIcon.overrideSprite = new CurrencyBag() {gems = 1}.GetDisplays()[0].icon;
				guaranteedText.gameObject.SetActive(true);
				break;
			default:
				throw new System.ArgumentOutOfRangeException();
		}

		// The cost text color follows the button state set by the switch above.
		rewardRecapCostText.color = rewardRecapMultiButton.interactable
			? Color.white
			: Properties.instance.notEnoughResourcesColor;

		if (EvolutionTutorial.Instance != null) {
			rewardRecapMultiButton.SetInteractable(false);
		}
		
		rewardRecap.SetActive(true);
		skipButton.SetActive(false);
	}

	/// <summary>
	/// Closes the recap, opens the preview for the current type and unlocks the UI, which lets
	/// Update take over again.
	/// </summary>
	public void RecapOkClicked() {
		CommonUi.Instance.SwitchOverlay(GachaPreviewInstance.gameObject, true);
		GachaPreviewInstance.Setup(currentType);
		homeButton.SetActive(true);
		ticketsPanel.SetActive(true);
		premiumPanel.SetActive(true);
		animationRunning = false;
		rewardRecap.SetActive(false);
	}

	/// <summary>
	/// A normal draw re-rolls at once with tickets. Premium and event draws first open the gem
	/// confirmation panel at the multi gem price. Any other type throws.
	/// </summary>
	public void RecapMultiClicked() {
		switch (currentType) {
			case GachaType.NORMAL:
				Gacha(currentType, GachaPayment.TICKET,true);
				break;
			case GachaType.PREMIUM:
			case GachaType.EVENT:
				CurrencyBag price = GetGachaCost(currentType, GachaPayment.GEMS, true);
				BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize(
						"ConfirmPremium_GachaMultiTitle"), LocalizationController.instance.Localize("ConfirmPremium_GachaMultiMessage")
					,price.gems ,null, GachaPreviewInstance, CurrencySink.GACHA_PURCHASE);
				break;
			default:
				throw new System.ArgumentOutOfRangeException();
		}
		
		rewardRecap.SetActive(false);
	}

	/// <summary>
	/// Returns the currency to deduct for a draw; multi multiplies the single price by multiCount.
	/// For example, a premium gem multi draw at price 30 with multiCount 10 costs 300 gems. A FREE
	/// roll returns an empty bag and records the roll time as a side effect. The 4-star and 5-star
	/// draws ignore payment and multi and always cost their configured shard amount.
	/// </summary>
	public static CurrencyBag GetGachaCost(GachaType gachaType, GachaPayment payment, bool multi = false) {
		CurrencyBag result = new CurrencyBag();
		
		switch (gachaType) {
			case GachaType.NORMAL:
				switch (payment) {
					case GachaPayment.FREE:
						PlayerDataManager.Instance.LatestNormalGachaRoll = TitanTime.TitanUtcNow();
						break;
					case GachaPayment.TICKET:
						result = new CurrencyBag() {normalGachaTicket = multi ? GameSettingsManager.Instance.GameSettings.gacha.multiCount : 1};
						break;
					case GachaPayment.GEMS:
						throw new TitanException("Invalid combination " + gachaType + " - " + payment);
					default:
						throw new System.ArgumentOutOfRangeException("payment", payment, null);
				}

				break;
			case GachaType.PREMIUM:
				switch (payment) {
					case GachaPayment.FREE:
						PlayerDataManager.Instance.LatestPremiumGachaRoll = TitanTime.TitanUtcNow();
						break;
					case GachaPayment.TICKET:
						result = new CurrencyBag() {premiumGachaTicket = multi ? GameSettingsManager.Instance.GameSettings.gacha.multiCount : 1};
						break;
					case GachaPayment.GEMS:
						result = new CurrencyBag() {gems = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice * (multi ? GameSettingsManager.Instance.GameSettings.gacha.multiCount : 1)};
						break;
					default:
						throw new System.ArgumentOutOfRangeException("payment", payment, null);
				}

				break;
			case GachaType.EVENT:
				switch (payment) {
					case GachaPayment.FREE:
						throw new TitanException("Invalid combination " + gachaType + " - " + payment);
					case GachaPayment.TICKET:
						result = new CurrencyBag() {eventGachaTicket = multi ? GameSettingsManager.Instance.GameSettings.gacha.multiCount : 1};
						break;
					case GachaPayment.GEMS:
						result = new CurrencyBag() {gems = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice * (multi ? GameSettingsManager.Instance.GameSettings.gacha.multiCount : 1)};
						break;
					default:
						throw new System.ArgumentOutOfRangeException("payment", payment, null);
				}

				break;
			case GachaType.GACHA4STAR:
				result = new CurrencyBag() {gachaShard4 = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost};
				break;
			case GachaType.GACHA5STAR:
				result = new CurrencyBag() {gachaShard5 = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost};
				break;
			default:
				throw new System.ArgumentOutOfRangeException("gachaType", gachaType, null);
		}
		
		return result;
	}
	
	/// <summary>
	/// Collects the full images of the hero ids listed in the preview content for a type. The
	/// 4-star draw uses the premium list and the 5-star draw uses the event list. Currency entries
	/// are skipped, and an unknown hero id throws in GetHeroType.
	/// </summary>
	private List<Sprite> GetPotentialRewardIcons(GachaType type) {
		List<Sprite> result = new List<Sprite>();
		string[] content;
		
		if (type==GachaType.GACHA4STAR) {
			content = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaType.PREMIUM].content;
		}else if (type==GachaType.GACHA5STAR) {
			content = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaType.EVENT].content;
		} else {
			content = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[type].content;
		}

		foreach (string reward in content)
		{
			if (CurrencyBag.IsCurrency(reward)) {
				continue;
			}   
            
			Sprite potentialRewardSprite = GetHeroType(reward).GetFullImage();
			if (potentialRewardSprite != null) {
				result.Add(potentialRewardSprite);
			}
		}

		return result;
	}

	/// <summary>
	/// Cycles random silhouette images while swap is true, speeding up over time. The interval
	/// shrinks by 10% per step while it is above 0.06 s; for example, 0.2, then 0.18, then 0.162.
	/// The warp volume rises by 0.1 per step from 0.1, up to about 1. The do-while form shows at
	/// least one image even if swap is already false.
	/// </summary>
	private IEnumerator Swap()
	{
		warpSound.volume = 0.1f;
		warpSound.Play();
		
		List<Sprite> potentialRewards = new List<Sprite>();
		float wait = previewSwapInterval;
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		
		do {
			if (potentialRewards.Count == 0) {
				potentialRewards = GetPotentialRewardIcons(currentType);
			}

			silouhetteRenderer.GetPropertyBlock(block);
			Sprite chosen = potentialRewards.RandomElement();
			potentialRewards.Remove(chosen);
			block.SetTexture("_MainTex", chosen.texture);
			silouhetteRenderer.SetPropertyBlock(block);

			if (warpSound.volume < 1) {
				warpSound.volume += 0.1f;
			}
			
			yield return new WaitForSeconds(wait);
			if (wait > 0.06f) {
				wait *= 0.9f;
			}	
		}
		while (swap);
		warpSound.Stop();
	}

	#endregion

	/// <summary>
	/// Records the click for GachaRepeat. It also closes the premium shop if it is open, or
	/// otherwise returns from the preview overlay to the selection overlay.
	/// </summary>
	public void OnClick() {
		clicked = true;

		if (PremiumShopMenu.Instance.gameObject.activeSelf) {
			CommonUi.Instance.CloseAllOverlays();
		}
		else if (GachaPreviewInstance.gameObject.activeSelf) {
			CommonUi.Instance.SwitchOverlay(Instance.GachaSelectionInstance.gameObject, true);
		}
	}
	
	public void PremiumClicked() {
		PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, "organic", null);
	}

	/// <summary>
	/// Reopens the selection overlay every frame when no draw is running and none of the listed
	/// windows or purchase flows is active. This is how the screen returns to selection after the
	/// other overlays close.
	/// </summary>
	private void Update() {
		if (!animationRunning && !GachaSelectionInstance.gameObject.activeSelf &&
		    !GachaPreviewInstance.gameObject.activeSelf && !IapController.Instance.PurchaseInProgress &&
		    !PremiumShopMenu.Instance.gameObject.activeSelf && !BuildUi.Instance.IsConfirmPremiumPanelOpen() &&
		    !MonetizationManager.Instance.InProgress
		    && !MiscButtons.Instance.gemMeterDetailInstance.gameObject.activeSelf &&
		    !SpecialOfferWindow.Instance.gameObject.activeSelf &&
		    !LoyaltyCardInfoWindow.Instance.gameObject.activeSelf) {
			CommonUi.Instance.SwitchOverlay(GachaSelectionInstance.gameObject, true);
		}
	}

	/// <summary>
	/// Ends the swap loop and hides the card; GachaRepeat then ends on its next poll and goes to
	/// the recap for a multi draw.
	/// </summary>
	public void SkipClicked() {
		skip = true;
		swap = false;
		animatedCard.gameObject.SetActive(false);
	}

	/// <summary>
	/// Handles the back key by closing the frontmost of selection, preview or recap, in that order
	/// of checks.
	/// </summary>
	public void AndroidBackButtonPressed() {
		if (GachaSelectionInstance.gameObject.activeSelf) {
			HomeClicked();
		} else if (GachaPreviewInstance.gameObject.activeSelf) {
			GachaPreviewInstance.CloseClicked();
		} else if (rewardRecap.activeSelf) {
			RecapOkClicked();
		}
	}
}
