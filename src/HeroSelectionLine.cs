/*
 * Shows the player's hero inventory as a horizontal scrolling row of cards and handles selecting
 * heroes in three modes: single pick, fusion multi-select and battle assignment. A server sync
 * fills HeroInventory, and UpdateUI then matches pooled card objects to that list one for one,
 * reorders them, greys out cards that cannot be picked and refreshes the slot-limit panel. Each
 * card carries a runtime-added HeroSelectionButton that reports clicks back through the static
 * Instance; HeroSelectionChanged tells the listener, updates selection flags and redraws. Buying
 * more slots is applied locally first and then confirmed with the server, and failure triggers a
 * resync.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HeroSelectionLine : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
	public HeroCard heroCardPrefab;

	/// <summary>
	/// Set in Awake and read by the nested HeroSelectionButton, which has no other reference to its
	/// owning line.
	/// </summary>
	public static HeroSelectionLine Instance;

	HeroSelectionType selectionType;

	public Hero activeHero;

	IHeroSelectionLineListener listener;

	GameObject activeOverlay;

	public bool Loaded;
	/// <summary>
	/// Stays true while SyncHeroInventoryInternal runs, so SyncHeroInventory starts no second sync
	/// meanwhile.
	/// </summary>
	bool syncing;
	/// <summary>
	/// When false, cards show no "new" marker and OnDisable leaves the newly won id list alone.
	/// </summary>
	bool markNewHeroes;

	ScrollRect scrollRect;
	Transform cardContainer;
	/// <summary>
	/// After UpdateUI, entry i is the card for HeroInventory[i].
	/// </summary>
	List<HeroSelectionButton> heroCards;
	Transform inventoryLimit;

	Coroutine scrollingCoroutine;

	public List<Hero> HeroInventory;

	public enum HeroSelectionType
	{
		SINGLE_SELECTION,
		FUSION_MULTI_SELECT,
		BATTLE_SELECTION
	}

	void Awake()
	{
		Instance = this;
		heroCards = new List<HeroSelectionButton>();

		scrollRect = GetComponent<ScrollRect>();
		cardContainer = transform.Find("Content/Grid");

		inventoryLimit = cardContainer.Find("InventoryLimit");
	}

	/// <summary>
	/// Stores the mode, listener and overlay, then marks only the card of activeHero as selected
	/// before the full redraw. UpdateUI reads HeroInventory, so the inventory must already be set
	/// before this is called.
	/// </summary>
	public void Init(HeroSelectionType selectionType, IHeroSelectionLineListener listener, Hero activeHero, GameObject activeOverlay, bool markNewHeroes = true)
	{
		this.selectionType = selectionType;
		this.activeHero = activeHero;
		this.listener = listener;
		this.activeOverlay = activeOverlay;
		this.markNewHeroes = markNewHeroes;

		if (HeroInventory != null)
		{
			foreach (HeroSelectionButton heroElement in heroCards)
			{
				foreach (Hero hero in HeroInventory)
				{
					if (hero.GetHeroId() == heroElement.hero.GetHeroId())
					{
						heroElement.isSelected = activeHero != null && hero.GetHeroId() == activeHero.GetHeroId();

						heroElement.UpdateGraphics();
					}
				}
			}
		}

		UpdateUI();

		gameObject.SetActive(true);
	}

	public void ScrollDirectlyToHero(Hero scrollToHero)
	{
		if (scrollingCoroutine != null)
		{
			StopCoroutine(scrollingCoroutine);
		}

		// Jumps without animation; any smooth scroll still running is stopped first so it cannot
		// pull the view back.
		scrollRect.horizontalNormalizedPosition = GetHeroScrollPosition(scrollToHero);
	}

	public void ScrollSmoothlyToHero(Hero scrollToHero)
	{
		if (scrollingCoroutine != null)
		{
			StopCoroutine(scrollingCoroutine);
		}

		scrollingCoroutine = StartCoroutine(ScrollSmoothlyTo(GetHeroScrollPosition(scrollToHero)));
	}

	/// <summary>
	/// Adds 1/(Count+3) for every hero before the target. With 5 heroes and the target third, that
	/// is 2 × 1/8 = 0.25. A null hero gives 0. A hero that is not found adds all 5 steps, giving
	/// 0.625.
	/// </summary>
	private float GetHeroScrollPosition(Hero scrollToHero)
	{
		float scrollTarget = 0.0f;

		if (scrollToHero != null)
		{
			foreach (Hero hero in HeroInventory)
			{
				if (hero.GetHeroId() == scrollToHero.GetHeroId())
				{
					break;
				}

				scrollTarget += 1.0f / (HeroInventory.Count + 3);
			}
		}

		return scrollTarget;
	}

	/// <summary>
	/// Each step covers 15% of the remaining distance. Going from 0 to 0.5 gives 0.075, then about
	/// 0.139, and so on, until the gap is under 0.005; the position then snaps exactly onto the
	/// target.
	/// </summary>
	IEnumerator ScrollSmoothlyTo(float scrollPos)
	{
		bool scrollDone = false;

		while (!scrollDone)
		{
			scrollRect.horizontalNormalizedPosition = scrollRect.horizontalNormalizedPosition + (scrollPos - scrollRect.horizontalNormalizedPosition) * 0.15f;

			yield return new WaitForSeconds(0.01f);

			if (Mathf.Abs(scrollPos - scrollRect.horizontalNormalizedPosition) < 0.005f)
			{
				scrollRect.horizontalNormalizedPosition = scrollPos;
				scrollDone = true;
			}
		}

		// Cleared so later scroll calls do not try to stop a coroutine that has already finished.
		scrollingCoroutine = null;
	}

	void OnDisable()
	{
		if (scrollingCoroutine != null)
		{
			StopCoroutine(scrollingCoroutine);
		}

		// "New" markers last only while this line is shown; hiding it clears the ids and refreshes
		// the notification badge.
		if (markNewHeroes)
		{
			PlayerDataManager.Instance.newlyWonHeroIds.Clear();
			BuildUi.Instance.UpdateHeroNotification();
		}
	}

	public void UpdateUI(HeroSelectionType selectionType)
	{
		this.selectionType = selectionType;
		UpdateUI();
	}

	/// <summary>
	/// Grows or shrinks the pooled card list until it is as long as the inventory, then rebinds
	/// every card in inventory order and recomputes its grey-out and visibility for the current
	/// mode.
	/// </summary>
	public void UpdateUI()
	{
		if (HeroInventory.Count > heroCards.Count)
		{
			var heroesToCreate = HeroInventory.Count - heroCards.Count;

			for (var i = 0; i < heroesToCreate; i++)
			{
				Transform newHeroSlot = ObjectPoolManager.Instance.Get(heroCardPrefab.gameObject).transform;
				newHeroSlot.gameObject.SetActive(true);

				newHeroSlot.SetParent(cardContainer);
				newHeroSlot.localScale = Vector3.one;

				// Only a pooled object that has no button yet gets one wired to its click event
				// and added to heroCards.
				if (newHeroSlot.GetComponent<HeroSelectionButton>() == null)
				{
					var hcb = newHeroSlot.gameObject.AddComponent<HeroSelectionButton>();
					var tb = newHeroSlot.GetComponent<TitanButton>();

					tb.onClick.AddListener(hcb.Clicked);
					heroCards.Add(hcb);
				}
			}
		}

		if (HeroInventory.Count < heroCards.Count)
		{
			var heroesToRemove = heroCards.Count - HeroInventory.Count;

			for (var i = 0; i < heroesToRemove; i++)
			{
				// Surplus cards are taken from the front, and their button and grayscale materials
				// are removed before the object goes back to the pool. Remaining cards are rebound
				// below anyway, so which ones go does not matter.
				var go = heroCards[0].gameObject;

				heroCards.RemoveAt(0);
				Destroy(go.GetComponent<HeroSelectionButton>());

				foreach (var image in go.GetComponentsInChildren<Image>(true))
				{
					image.material = null;
				}

				ObjectPoolManager.Instance.Reset(go.gameObject);
			}

		}

		// Raises an exception if the two counts still differ after the adjustment above.
		if (HeroInventory.Count != heroCards.Count)
		{
			throw new TitanException("Messed up card count, inventory:" + HeroInventory.Count + " cards:" + heroCards.Count);
		}

		var cardPos = 0;

		foreach (var hero in HeroInventory)
		{
			var card = heroCards[cardPos];
			var t = card.transform;
			// Moving each card to the end in turn makes the child order match HeroInventory's
			// order.
			t.SetAsLastSibling();

			// Draws the plain card first; card.UpdateGraphics may then replace it with the ACTIVE
			// or SELECTED look.
			t.GetComponent<HeroCard>().UpdateUI(hero, HeroCard.HeroCardType.NORMAL, true, markNewHeroes && PlayerDataManager.Instance.newlyWonHeroIds.Contains(hero.GetHeroId()));

			var h = hero;
			card.hero = h;
			card.UpdateGraphics();

			bool grayedOut;

			switch (selectionType)
			{
				case HeroSelectionType.FUSION_MULTI_SELECT:
					// In fusion mode a card is greyed when it is not selected and fusing it with
					// activeHero is not possible under the current fusion XP, trait levels and
					// selection. Selected cards stay in colour so they can be deselected.
					grayedOut = !card.isSelected && !Hero.FusionPossible(hero, activeHero, HeroInfoPanel.Instance.GetFusionXp(), HeroInfoPanel.Instance.GetFusionTraitLevels(), HeroInfoPanel.Instance.SelectedHeroes);
					break;

				case HeroSelectionType.BATTLE_SELECTION:
					grayedOut = !card.IsSelectable();
					break;

				default:
					grayedOut = false;
					break;
			}

			foreach (var image in t.GetComponentsInChildren<Image>(true))
			{
				image.material = grayedOut ? BuildUi.Instance.uiGrayscaleMaterial : null;
			}

			// Battle selection hides non-normal heroes completely instead of only greying them.
			if (selectionType == HeroSelectionType.BATTLE_SELECTION && hero.GetCategory() != HeroCategory.NORMAL_HERO)
			{
				t.gameObject.SetActive(false);
			}
			else
			{
				t.gameObject.SetActive(true);
			}

			cardPos++;
		}

		// The limit panel and the two placeholders are moved after all cards, so they always sit
		// at the end of the row.
		inventoryLimit.SetAsLastSibling();
		cardContainer.Find("InventoryLimitPlaceholder1").SetAsLastSibling();
		cardContainer.Find("InventoryLimitPlaceholder2").SetAsLastSibling();

		// The slot level indexes the progression table. With 3 entries and level 1, the next entry
		// is index 2. At level 2 there is no next entry, and the add button and price are hidden.
		GameSettings.InventorySlotProgression currentProgression = GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel];

		GameSettings.InventorySlotProgression nextInventorySlotProgression = (GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression.Length > (PlayerDataManager.Instance.HeroInventorySlotLevel + 1)) ? GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1] : null;
		
		inventoryLimit.Find("SlotsText").GetComponent<TextMeshProUGUI>().text = HeroInventory.Count + "/" + currentProgression.numberOfSlots;

		if (nextInventorySlotProgression != null)
		{
			inventoryLimit.Find("AddSlotsButton").gameObject.SetActive(true);
			// The button shows only the extra slots gained: 20 slots now and 30 next shows 10.
			inventoryLimit.Find("AddSlotsButton/Text").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("HeroInventory_AddSlotsButton"), nextInventorySlotProgression.numberOfSlots - currentProgression.numberOfSlots);

			inventoryLimit.Find("CurrencyPanel").gameObject.SetActive(true);
			inventoryLimit.Find("CurrencyPanel").GetComponent<CostDisplay>().Set(nextInventorySlotProgression.cost);
		}
		else
		{
			inventoryLimit.Find("AddSlotsButton").gameObject.SetActive(false);
			inventoryLimit.Find("CurrencyPanel").gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Chooses among three paths: a gem cost asks for premium confirmation; an affordable or
	/// missing non-gem cost buys straight away; an unaffordable one opens the missing-resources
	/// panel. Both panels call back through IConfirmPremiumListener.
	/// </summary>
	public void AddInventorySlots()
	{
		GameSettings.InventorySlotProgression nextInventorySlotProgression = (GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression.Length > (PlayerDataManager.Instance.HeroInventorySlotLevel + 1)) ? GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1] : null;

		if (nextInventorySlotProgression == null)
		{
			return;
		}

		if (nextInventorySlotProgression.cost != null && nextInventorySlotProgression.cost.gems > 0)
		{
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_BuyHeroInventorySlotsTitle"), LocalizationController.instance.Localize("ConfirmPremium_BuyHeroInventorySlotsMessage"), nextInventorySlotProgression.cost.gems, null, this, CurrencySink.BUY_HERO_INVENTORY_SLOTS);
		}
		else if (nextInventorySlotProgression.cost != null && !PlayerDataManager.Instance.CanPay(nextInventorySlotProgression.cost))
		{
			BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(nextInventorySlotProgression.cost, this, CurrencySink.BUY_HERO_INVENTORY_SLOTS);
		}
		else
		{
			// The coroutine is hosted on SceneController rather than this object. Unity stops a
			// coroutine when its host object is deactivated, so this purchase does not depend on
			// the line staying visible.
			SceneController.Instance.StartCoroutine(BuyInventorySlotsInternal());
		}
	}

	/// <summary>
	/// Pays and raises the slot level locally and redraws before the server is asked. On failure it
	/// reports the problem and starts a full player data sync from the server to restore the
	/// correct state.
	/// </summary>
	IEnumerator BuyInventorySlotsInternal()
	{
		// Indexes level + 1 without a bounds check, so it relies on the caller having confirmed
		// that a next progression exists.
		GameSettings.InventorySlotProgression nextInventorySlotProgression = GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel + 1];

		if (nextInventorySlotProgression.cost != null)
		{
			PlayerDataManager.Instance.PayLocal(nextInventorySlotProgression.cost, CurrencySink.BUY_HERO_INVENTORY_SLOTS);
		}

		PlayerDataManager.Instance.HeroInventorySlotLevel++;

		UpdateUI();
		ShowActiveOverlayAgain();

		TitanWWW wwwRequest = new TitanWWW(Properties.instance.urls.client.heroes.addInventorySlots);

		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(wwwRequest));

		if (wwwRequest.answer.isSuccess == false)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_BuyingHeroInventorySlots"));
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
			throw new TitanException("Failed to buy hero inventory slots on server.");
		}
	}

	/// <summary>
	/// The confirmed cost is not used; the price is read again from the progression table inside
	/// BuyInventorySlotsInternal.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag cost)
	{
		SceneController.Instance.StartCoroutine(BuyInventorySlotsInternal());
	}

	public void PremiumPaymentCancelled()
	{
		ShowActiveOverlayAgain();
	}

	/// <summary>
	/// Switches back to the remembered overlay, for example after a confirmation panel closes, but
	/// only when one was given and it is currently inactive.
	/// </summary>
	void ShowActiveOverlayAgain()
	{
		if (activeOverlay != null && activeOverlay.activeSelf == false)
		{
			Debug.Log("show again " + activeOverlay.name);
			CommonUi.Instance.SwitchOverlay(activeOverlay.gameObject);
			gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Calls made while a sync is running are dropped, including their delay and
	/// updateNewlyWonHeroes arguments.
	/// </summary>
	public void SyncHeroInventory(float delay = 0.0f, bool updateNewlyWonHeroes = false)
	{
		if (!syncing)
		{
			SceneController.Instance.StartCoroutine(SyncHeroInventoryInternal(delay, updateNewlyWonHeroes));
		}
	}

	/// <summary>
	/// Waits for the delay and fetches the full inventory. It remembers the previous hero ids,
	/// rebuilds HeroInventory, then sorts, redraws and reloads the ship's expedition heroes. Loaded
	/// becomes true even when the request fails.
	/// </summary>
	public IEnumerator SyncHeroInventoryInternal(float delay = 0.0f, bool updateNewlyWonHeroes = false)
	{
		syncing = true;

		yield return new WaitForSeconds(delay);

		var wwwRequest = new TitanWWW(Properties.instance.urls.client.heroes.getHeroInventory);

		yield return CommunicationUtils.Instance.WaitForRequest(wwwRequest);

		Loaded = true;
		syncing = false;

		if (wwwRequest.answer.isSuccess == false)
		{
			Debug.LogWarning("failed to sync heroes: " + wwwRequest.answer.error);
			yield break;
		}

		var answer = JsonConvert.DeserializeObject<AllHeroes>(wwwRequest.answer.text);

		List<string> oldHeroIds = new List<string>();

		// Old ids are collected before HeroInventory is replaced, so heroes absent from the
		// previous list can be flagged as newly won.
		foreach (Hero oldHero in HeroInventory)
		{
			if (!string.IsNullOrEmpty(oldHero.GetHeroId()) && oldHero.GetHeroId() != "00000000-0000-0000-0000-000000000000")
			{
				oldHeroIds.Add(oldHero.GetHeroId());
			}
		}

		HeroInventory = new List<Hero>();

		foreach (Hero.HeroData heroData in answer.heroes)
		{
			Hero hero = null;
			int position = 0;

			// A hero already active on the player ship is reused with its data replaced. The ship
			// and the inventory then refer to the same Hero object rather than to two copies.
			foreach (Hero battleHero in SceneController.Instance.PlayerShip.GetActiveHeroes())
			{
				if (battleHero.GetHeroId() == heroData.heroId)
				{
					hero = battleHero;
					hero.data = heroData;
					break;
				}

				position += 1;
			}

			if (hero == null)
			{
				hero = new Hero(heroData, SceneController.Instance.PlayerShip);
			}

			if (updateNewlyWonHeroes && !oldHeroIds.Contains(hero.GetHeroId()))
			{
				PlayerDataManager.Instance.newlyWonHeroIds.Add(hero.GetHeroId());
				BuildUi.Instance.UpdateHeroNotification();
			}

			HeroInventory.Add(hero);
		}

		SortHeroList();

		UpdateUI();

		SceneController.Instance.PlayerShip.LoadExpeditionActiveHeroes();
	}

	/// <summary>
	/// Sorts ascending by Hero.HeroComparer and then reverses, giving descending order.
	/// </summary>
	public void SortHeroList()
	{
		HeroInventory.Sort(new Hero.HeroComparer());
		HeroInventory.Reverse();
	}

	/// <summary>
	/// Deselects every card except the one for activeHero. Graphics are not redrawn here.
	/// </summary>
	public void ClearSelection()
	{
		foreach (HeroSelectionButton heroElement in heroCards)
		{
			if (activeHero == null || heroElement.hero.GetHeroId() != activeHero.GetHeroId())
			{
				heroElement.isSelected = false;
			}
		}
	}

	/// <summary>
	/// Clears only the first card whose id matches the given hero.
	/// </summary>
	public void Deselect(Hero hero)
	{
		foreach (HeroSelectionButton heroElement in heroCards)
		{
			if (heroElement.hero.GetHeroId() == hero.GetHeroId())
			{
				heroElement.isSelected = false;
				break;
			}
		}
	}

	/// <summary>
	/// Runs on every accepted card click. The listener is told first. In single and battle modes
	/// exactly the clicked hero ends up selected and becomes activeHero. Clicking also clears that
	/// hero's "new" mark, and everything is redrawn.
	/// </summary>
	private void HeroSelectionChanged(Hero hero, bool isSelected)
	{
		if (listener != null)
		{
			if (isSelected)
			{
				listener.HeroSelected(hero);
			}
			else
			{
				listener.HeroDeselected(hero);
			}
		}

		if (selectionType == HeroSelectionType.SINGLE_SELECTION || selectionType == HeroSelectionType.BATTLE_SELECTION)
		{
			foreach (HeroSelectionButton heroElement in heroCards)
			{
				heroElement.isSelected = heroElement.hero.GetHeroId() == hero.GetHeroId();
			}

			activeHero = hero;
		}

		if (markNewHeroes && PlayerDataManager.Instance.newlyWonHeroIds.Contains(hero.GetHeroId()))
		{
			PlayerDataManager.Instance.newlyWonHeroIds.Remove(hero.GetHeroId());
		}

		UpdateUI();
	}

	/// <summary>
	/// Added at runtime to each pooled card. It holds the bound hero and its selection flag, and it
	/// reaches shared state only through HeroSelectionLine.Instance.
	/// </summary>
	private class HeroSelectionButton : MonoBehaviour
	{
		public Hero hero;
		public bool isSelected;

		/// <summary>
		/// Filled by IsSelectable so that Clicked can explain a refusal; it stays null when no
		/// message applies.
		/// </summary>
		string notSelectableErrorLocaKey;

		HeroCard heroCard;

        public void Clicked()
        {
			if (!IsSelectable())
			{
				if (!string.IsNullOrEmpty(notSelectableErrorLocaKey))
				{
					MessageSystem.Instance.Message(LocalizationController.instance.Localize(notSelectableErrorLocaKey));
				}

				return;
			}

			// A normal double click in single selection mode, leave
			if (isSelected && (HeroSelectionLine.Instance.selectionType == HeroSelectionType.SINGLE_SELECTION || HeroSelectionLine.Instance.selectionType == HeroSelectionType.BATTLE_SELECTION))
			{
				return;
			}

			isSelected = !isSelected;

			HeroSelectionLine.Instance.HeroSelectionChanged(hero, isSelected);
		}

		/// <summary>
		/// Resets the refusal key on every call and then applies the mode's rules. Battle mode
		/// needs a normal hero that is not already active elsewhere on the ship. It also needs a
		/// finished room of the hero's type that is empty or already holds this hero, or the same
		/// room type as activeHero, and the current expedition must not forbid that type.
		/// </summary>
		public bool IsSelectable()
		{
			notSelectableErrorLocaKey = null;

			switch (HeroSelectionLine.Instance.selectionType)
			{
				case HeroSelectionType.BATTLE_SELECTION:
				{
					if (hero.GetCategory() != HeroCategory.NORMAL_HERO)
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroUnusableForBattle";
						return false;
					}

					foreach (Hero heroElem in SceneController.Instance.PlayerShip.GetActiveHeroes())
					{
						if (heroElem.GetHeroId() == hero.GetHeroId())
						{
							// A hero already active on the ship can still be picked if it is the
							// hero currently being replaced.
							if (HeroSelectionLine.Instance.activeHero == null || HeroSelectionLine.Instance.activeHero.GetHeroId() != hero.GetHeroId())
							{
								notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyActive";
								return false;
							}
						}
					}

					bool roomTypeFound = (HeroSelectionLine.Instance.activeHero != null && hero.GetRoomType() == HeroSelectionLine.Instance.activeHero.GetRoomType());

					foreach (Room heroRoom in SceneController.Instance.PlayerShip.GetAllRoomsOfType(hero.GetRoomType()))
					{
						if (heroRoom.data.buildFinished)
						{
							if (string.IsNullOrEmpty(heroRoom.data.heroId) || heroRoom.data.heroId == hero.GetHeroId())
							{
								roomTypeFound = true;
								break;
							}
						}
					}

					if (roomTypeFound == false)
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroUnusableWeaponType";
						return false;
					}

					if (SceneController.Instance.CurrentExpeditionId != null && GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].restrictions.Contains(hero.GetRoomType()))
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroUnusableExpeditionForbidden";
						return false;
					}
					break;
				}
				case HeroSelectionType.SINGLE_SELECTION:
					if (HeroSelectionLine.Instance.activeHero != null && hero.GetHeroId() == HeroSelectionLine.Instance.activeHero.GetHeroId())
					{
						// The active hero is refused silently in single mode, without a message.
						return false;
					}
					break;
				case HeroSelectionType.FUSION_MULTI_SELECT:

					// The key below only supplies the message. Selectability comes from the return
					// expression: not the active hero, and either already selected or fusion
					// possible.
					if (IsActiveHero())
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroIsFusing";
					}
					else if (hero.RequiredForMininumTeam(HeroInfoPanel.Instance.SelectedHeroes))
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroRequiredForMinimumTeam";
					}
					else if (HeroSelectionLine.Instance.activeHero.GetLevel(HeroInfoPanel.Instance.GetFusionXp()) > HeroSelectionLine.Instance.activeHero.GetMaxLevel())
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyMaxLevel";
					}
					else if (!HeroSelectionLine.Instance.activeHero.CanUpgradeTrait(HeroInfoPanel.Instance.GetFusionTraitLevels()))
					{
						notSelectableErrorLocaKey = "HeroSelection_HeroAlreadyMaxTraitLevels";
					}

					Debug.Log(hero.GetHeroType().GetLocalizedName() + " isSelectable " + notSelectableErrorLocaKey);

					return !IsActiveHero() && (isSelected || Hero.FusionPossible(hero, HeroSelectionLine.Instance.activeHero, HeroInfoPanel.Instance.GetFusionXp(), HeroInfoPanel.Instance.GetFusionTraitLevels(), HeroInfoPanel.Instance.SelectedHeroes));
				default:
					throw new System.ArgumentOutOfRangeException();
			}

			return true;
		}

		bool IsActiveHero()
		{
			return (HeroSelectionLine.Instance.activeHero != null && HeroSelectionLine.Instance.activeHero.GetHeroId() == hero.GetHeroId());
		}

		/// <summary>
		/// Caches the HeroCard on first use. It switches to the ACTIVE look for activeHero, or to
		/// the SELECTED look for chosen cards in fusion mode; otherwise it leaves the NORMAL look
		/// drawn by UpdateUI.
		/// </summary>
		public void UpdateGraphics()
		{
			if (heroCard == null)
			{
				heroCard = GetComponent<HeroCard>();
			}

			bool multiSelect = HeroSelectionLine.Instance.selectionType == HeroSelectionType.FUSION_MULTI_SELECT;

			var isActiveHero = IsActiveHero();

			if (isActiveHero)
			{
				heroCard.UpdateUI(hero, HeroCard.HeroCardType.ACTIVE, true, false);
				return;
			}

			bool isSelectedHero = isSelected && multiSelect;

			if (isSelectedHero)
			{
				heroCard.UpdateUI(hero, HeroCard.HeroCardType.SELECTED, true, false);
			}


		}
	}

	[System.Serializable]
	public class AllHeroes
	{
		public Hero.HeroData[] heroes;
		public Hero.HeroType[] heroTypes;
	}
}
