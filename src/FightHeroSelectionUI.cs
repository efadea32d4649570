/*
 * Builds and runs the pre-battle screen, which shows the player's active heroes and the enemy's
 * heroes as cards beside buttons for buying more combat slots. UpdateUI does the central refresh:
 * it reuses pooled cards and slot buttons through SetupHeroGrid and
 * setUpUnlockableCombatSlotButtons, and it records in movingElements which transforms belong to
 * each animation column for PlayExitAnimation. Clicking a player card opens the shared hero
 * selection line with this object as its listener, and HeroSelected swaps heroes via ActivateHero
 * before closing with HeroSelectionDone. Slot purchases go through BuyCombatSlot, sometimes via a
 * confirmation panel, then a coroutine that raises the local slot count before calling the server.
 * Init must run before UpdateUI because it resolves the grids and creates both caches.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class FightHeroSelectionUI : MonoBehaviour, IHeroSelectionLineListener 
{
    /// <summary>
    /// Assigned in Awake; the nested confirmation listener reaches the screen only through this
    /// reference.
    /// </summary>
    public static FightHeroSelectionUI Instance;
    
    public HeroCard heroCardPrefab;
    public GameObject combatSlotPrefab;

    /// <summary>
    /// Used as the tween duration of each element and as the final wait in PlayExitAnimation.
    /// </summary>
    public float exitAnimationSpeed;
    /// <summary>
    /// Added to the start delay once per column, so each later column leaves this much after the
    /// one before.
    /// </summary>
    public float exitAnimationDelayPerElement;
    /// <summary>
    /// Horizontal offset of the exit tween; elements under the Player object get it as is, all
    /// others get it negated.
    /// </summary>
    public float exitAnimationDistance;

    private GridLayoutGroup playerHeroGrid;
    private GridLayoutGroup enemyHeroGrid;
    private RawImage homeImage;
    private GameObject homeButton;
    private GameObject starmapButton;
    private TitanButton attackButton;
    
    /// <summary>
    /// Pool shared by both grids: in each refresh the player's cards take the first indices, the
    /// enemy's cards follow, and surplus entries are hidden.
    /// </summary>
    private List<HeroCard> heroCardsCache;
    /// <summary>
    /// Pool of slot buttons, all parented to the player grid; normal slot entries come first,
    /// premium entries after them.
    /// </summary>
    private List<Transform> combatSlotsCache;
    /// <summary>
    /// The card whose hero is being replaced while the selection line is open; SwapHeroClicked sets
    /// it and HeroSelected reads it.
    /// </summary>
    private HeroCard swappingHeroCard;
    /// <summary>
    /// Local position of the Visual child, taken from the most recently instantiated slot button
    /// and restored on every reuse because the arrow tween moves that child.
    /// </summary>
    private Vector3 visualDefaultPos;

    private ExpeditionRulesContainer expeditionRulesContainer;
    private ScoutWorldInput worldInput;
    /// <summary>
    /// Keys run from 1 to Count without gaps, so Count is also the highest key; PlayExitAnimation
    /// walks them in that order.
    /// </summary>
    private Dictionary<int, List<Transform>> movingElements;
    
    /// <summary>
    /// Blocks repeated attack requests; Init and Show reset it to false.
    /// </summary>
    public bool AttackButtonAlreadyClicked;

    /// <summary>
    /// Resolves the two references that OnDisable, SwapHeroClicked and HeroSelectionDone use,
    /// independently of whether Init has run.
    /// </summary>
    internal void Awake()
    {
        Instance = this;

        attackButton = transform.Find("AttackButton").GetComponent<TitanButton>();
        expeditionRulesContainer = transform.Find("Player/ExpeditionRulesContainer").GetComponent<ExpeditionRulesContainer>();
    }

    /// <summary>
    /// Resolves the grids and buttons, starts empty pools, and subscribes to ship skin changes;
    /// OnDestroy removes that subscription.
    /// </summary>
    public void Init()
    {
        playerHeroGrid = transform.Find("Player/HeroGrid").GetComponent<GridLayoutGroup>();
        enemyHeroGrid = transform.Find("Enemy/HeroGrid").GetComponent<GridLayoutGroup>();
        homeButton = transform.Find("HomeButton").gameObject;
        homeImage = homeButton.transform.Find("ShipIcon").GetComponent<RawImage>();
        starmapButton = transform.Find("StarmapButton").gameObject;

        heroCardsCache = new List<HeroCard>();
        combatSlotsCache = new List<Transform>();

        AttackButtonAlreadyClicked = false;

        ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
    }

    private void UpdatePlayerShipIcon()
    {
        // The renderer is told only whether the player's ship is a scout and returns the icon
        // texture for that case.
        homeImage.texture = ShipIconRenderer.Instance.GetShipIconTexture(SceneController.Instance.PlayerShip.ShipController.ShipType == ShipType.SCOUT);
    }

    private void OnDestroy()
    {
        ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
    }

    public void UpdateUI()
    {
        // The home and starmap buttons are kept mutually exclusive: exactly one is active after
        // these two lines.
        homeButton.SetActive(SceneController.Instance.GoToBuildSceneAfterBattle);
        starmapButton.SetActive(!homeButton.activeSelf);

        UpdatePlayerShipIcon();

        // The whole player panel is hidden while scouting without an attack option.
        transform.Find("Player").gameObject.SetActive(!SceneController.Instance.ScoutingWithoutAttackOption);
        transform.Find("Player/NameText").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.PlayerName;
        transform.Find("Player/Level/Text").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.Level.ToString();
        transform.Find("Player/PowerText").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.PlayerShip.GetPower().ToString();

        Image levelBackground = transform.Find("Enemy/Level").GetComponent<Image>();
        // When scouting a friend, the enemy level badge borrows the player's badge sprite;
        // otherwise overrideSprite is set back to the badge's own sprite.
        levelBackground.overrideSprite = SceneController.Instance.IsScoutingFriend ? transform.Find("Player/Level").GetComponent<Image>().sprite : levelBackground.sprite;

        // Name and level come from the location's encounter when a location is set, else from the
        // enemy ship's data.
        transform.Find("Enemy/NameText").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.CurrentLocation != null ? SceneController.Instance.CurrentLocation.encounter.GetLocalizedName() : SceneController.Instance.EnemyShip.ShipController.ShipData.name;
        transform.Find("Enemy/Level/Text").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.CurrentLocation != null ? SceneController.Instance.CurrentLocation.encounter.level.ToString() : SceneController.Instance.EnemyShip.ShipController.ShipData.difficulty.ToString();
        transform.Find("Enemy/PowerIcon/PowerText").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.EnemyShip.GetPower().ToString();
        CurrencyBag attackCost = SceneController.Instance.getCurrentAttackCost();

        transform.Find("AttackButton/Icon/Price").GetComponent<TextMeshProUGUI>().text = attackCost.uranium.ToString();
        // Attacking needs at least one active hero.
        attackButton.SetInteractable(SceneController.Instance.PlayerShip.GetActiveHeroes().Count > 0);
        attackButton.gameObject.SetActive(!SceneController.Instance.ScoutingWithoutAttackOption);

        // Copying the list lets the sort and the null padding below leave the list returned by
        // GetActiveHeroes untouched.
        List<Hero> playerHeroes = new List<Hero>(SceneController.Instance.PlayerShip.GetActiveHeroes());
        playerHeroes.Sort(new Hero.HeroComparer());
        // Sorting with HeroComparer and then reversing gives descending order under that comparer.
        playerHeroes.Reverse();
        // Pads with nulls so each owned but empty slot shows an empty card; with 3 normal and 1
        // premium slot and 2 active heroes, 2 nulls are added for 4 cards in all. When heroes
        // equal or exceed slots, nothing is added.
        for (int i = PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots - SceneController.Instance.PlayerShip.GetActiveHeroes().Count; i > 0; i--) {
            playerHeroes.Add(null);
        }

        // Counts the progression entries not yet owned, which become slot buttons; normal length 6
        // with 3 owned plus premium length 2 with 1 owned gives 4.
        int remainingSlots = (GameSettingsManager.Instance.GameSettings.heroSettings.normalSlotProgression.Length - PlayerDataManager.Instance.CombatSlots) + (GameSettingsManager.Instance.GameSettings.heroSettings.premiumSlotProgression.Length - PlayerDataManager.Instance.PremiumCombatSlots);
        // The returned index carries on into the enemy grid, so no pooled card is used twice in
        // one refresh.
        int globalIndex = SetupHeroGrid(playerHeroes, playerHeroGrid, 0, true);

        // Unlike the player list, this sorts the list object GetActiveHeroes returns, without
        // copying it first.
        List<Hero> enemyHeroes = SceneController.Instance.EnemyShip.GetActiveHeroes();
        enemyHeroes.Sort(new Hero.HeroComparer());
        enemyHeroes.Reverse();
        
        globalIndex = SetupHeroGrid(enemyHeroes, enemyHeroGrid, globalIndex, false);
        
        // Leftover cards from an earlier, larger refresh are hidden and moved to the end, so the
        // active elements keep the first sibling positions that GetChild relies on below.
        for (int i = globalIndex; i < heroCardsCache.Count; i++) {
            heroCardsCache[i].gameObject.SetActive(false);
            heroCardsCache[i].transform.SetAsLastSibling();
        }

        // Normal slot buttons are placed first, then premium buttons continue from the returned
        // index.
        int buttonIndex = setUpUnlockableCombatSlotButtons(0, PlayerDataManager.Instance.CombatSlots, GameSettingsManager.Instance.GameSettings.heroSettings.normalSlotProgression, false);
        buttonIndex = setUpUnlockableCombatSlotButtons(buttonIndex, PlayerDataManager.Instance.PremiumCombatSlots, GameSettingsManager.Instance.GameSettings.heroSettings.premiumSlotProgression, true);

        for (int i = buttonIndex; i < combatSlotsCache.Count; i++) {
            combatSlotsCache[i].gameObject.SetActive(false);
            combatSlotsCache[i].transform.SetAsLastSibling();
        }

        // Cards and slot buttons are all children of the player grid, in that sibling order.
        int playerElementAmount = playerHeroes.Count + remainingSlots;
        int enemyElementAmount = enemyHeroes.Count;
        
        movingElements = new Dictionary<int, List<Transform>>();
        // Creates keys 1 to 4 + max(player rows, enemy columns); with 8 player elements at
        // constraint 4 (8/4 = 2) and 5 enemy heroes at constraint 3 (min 3), keys 1 to 7 exist,
        // player rows use 3 and 4, enemy use 3 to 5, and 7 takes the buttons.
        for (int i = 1; i <= 4 + Math.Max(playerElementAmount / playerHeroGrid.constraintCount, Math.Min(enemyElementAmount, enemyHeroGrid.constraintCount)); i++)
        {
            movingElements.Add(i, new List<Transform>());
        }
        
        // Column 1
        movingElements[1].Add(transform.Find("Player/NameText"));
        movingElements[1].Add(transform.Find("Player/Level"));
        movingElements[1].Add(transform.Find("Enemy/NameText"));
        movingElements[1].Add(transform.Find("Enemy/Level"));
        
        // Column 2
        movingElements[2].Add(transform.Find("Player/PowerText"));
        movingElements[2].Add(transform.Find("Enemy/PowerIcon"));

        // Player
        for (int i = 0; i < playerElementAmount; i++)
        {
            // Each run of constraintCount consecutive children shares a key; at constraint 4,
            // children 0 to 3 go to key 3 and 4 to 7 to key 4.
            movingElements[3 + i / playerHeroGrid.constraintCount].Add(playerHeroGrid.transform.GetChild(i));
        }
        
        // Enemy
        for (int i = 0; i < enemyElementAmount; i++)
        {
            // Children are grouped by remainder; at constraint 3, children 0 and 3 both go to key
            // 3.
            movingElements[3 + i % enemyHeroGrid.constraintCount].Add(enemyHeroGrid.transform.GetChild(i));
        }
        
        // Last column
        movingElements[movingElements.Count].Add(attackButton.transform);
        movingElements[movingElements.Count].Add(starmapButton.transform);
        movingElements[movingElements.Count].Add(homeButton.transform);
        movingElements[movingElements.Count].Add(expeditionRulesContainer.transform);
    }

    /// <summary>
    /// Walks progression entries from currentSlots to the end, reusing or creating one button each,
    /// and sets it to locked by level, free to claim, or priced. Returns the next free pool index,
    /// which equals startIndex when every slot is already owned.
    /// </summary>
    private int setUpUnlockableCombatSlotButtons(int startIndex, int currentSlots, GameSettings.CombatSlot[] slotProgression, bool isPremium) {
        int index =  startIndex;
        for (int i = currentSlots; i < slotProgression.Length; i++) {
            GameSettings.CombatSlot combatSlot = slotProgression[i];

            Transform slotButton;
            if (combatSlotsCache.Count > index) {
                slotButton = combatSlotsCache[index];
            } else {
                slotButton = Instantiate(combatSlotPrefab).transform;
                slotButton.SetParent(playerHeroGrid.transform);
                slotButton.localScale = Vector3.one;
                combatSlotsCache.Add(slotButton);
                // Read from each new instance before the tween can move its Visual child.
                visualDefaultPos = slotButton.Find("Visual").localPosition;
            }

            // Keeps slot buttons after the hero cards in sibling order.
            slotButton.SetAsLastSibling();
            // Toggling off and on runs the OnDisable and OnEnable callbacks of the button's
            // components even when it was already active.
            slotButton.gameObject.SetActive(false);
            slotButton.gameObject.SetActive(true);
            slotButton.gameObject.name = "CombatSlot" + (isPremium ? "Premium" : "Normal") + index;

            // A slot is open once the player's level reaches its required level.
            bool isUnlocked = combatSlot.requiredLevel <= PlayerDataManager.Instance.Level;
            Image slotImage = slotButton.Find("Visual").GetComponent<Image>();
            // The button is first reset to the locked look with no arrow motion and no cost,
            // because pooled buttons may carry another state; the branches below turn on only what
            // applies.
            slotImage.sprite = ResourceLoader.Instance.Load<Sprite>("Heroes/UI/Graphic_CombatSlotLocked");
            TutoArrowTwean arrowTween = slotImage.GetComponent<TutoArrowTwean>();
            if (arrowTween != null) {
                arrowTween.enabled = false;
            }

            slotImage.transform.localPosition = visualDefaultPos;
            slotButton.Find("CostIcon").gameObject.SetActive(false);
            slotButton.Find("CostText").gameObject.SetActive(false);

            TitanButton titanButton = slotButton.GetComponent<TitanButton>();
            // Without this, a reused button would still run the action of the entry it showed
            // before.
            titanButton.onClick.RemoveAllListeners();

            if (isUnlocked) {
                // A missing or empty cost means a free claim: the unlocked sprite gets a bobbing
                // arrow tween, which is added once and re-enabled on later refreshes.
                if (combatSlot.cost == null || combatSlot.cost.GetContentCount() == 0) {
                    slotButton.Find("Requirement").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Hero_ClaimCombatSlot");

                    slotImage.sprite = ResourceLoader.Instance.Load<Sprite>("Heroes/UI/Graphic_CombatSlotUnlocked");
                    if (arrowTween == null) {
                        arrowTween = slotImage.gameObject.AddComponent<TutoArrowTwean>();
                        arrowTween.amplitude = 2f;
                        arrowTween.speed = 5f;
                    }

                    arrowTween.enabled = true;

                    // A null cost makes BuyCombatSlot go straight to the server coroutine.
                    titanButton.onClick.AddListener(() => BuyCombatSlot(null, isPremium));
                } else {
                    slotButton.Find("Requirement").GetComponent<TextMeshProUGUI>().text = string.Empty;

                    slotButton.Find("CostIcon").gameObject.SetActive(true);
                    slotButton.Find("CostText").gameObject.SetActive(true);

                    // Only a single-currency cost can be shown; any other count throws and ends
                    // this refresh before the remaining buttons are configured.
                    if (combatSlot.cost.GetContentCount() == 1) {
                        LootDisplay cost = combatSlot.cost.GetDisplays()[0];
                        TextMeshProUGUI costText = slotButton.Find("CostText").GetComponent<TextMeshProUGUI>();
                        costText.text = cost.amount.ToString();
                        // Premium costs stay white whatever the balance; normal costs turn
                        // notEnoughResourcesColor when CanPay is false.
                        costText.color = isPremium || PlayerDataManager.Instance.CanPay(combatSlot.cost) ? Color.white : Properties.instance.notEnoughResourcesColor;
                        
                        slotButton.Find("CostIcon").GetComponent<Image>().sprite = cost.icon;
                    } else {
                        throw new TitanException("Combat Slot costs more than 1 currency!", -1);
                    }
                    // combatSlot is declared inside the loop body, so each lambda captures its own
                    // entry's cost.
                    titanButton.onClick.AddListener(() => BuyCombatSlot(combatSlot.cost, isPremium));
                }
            } else {
                // Locked slots only show the required level, inserted into the localized template.
                slotButton.Find("Requirement").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), combatSlot.requiredLevel);
            }

            // Includes inactive children; a null material restores the default UI material on
            // unlocked slots.
            foreach (Image image in slotButton.GetComponentsInChildren<Image>(true)) {
                image.material = isUnlocked ? null : BuildUi.Instance.uiGrayscaleMaterial;
            }

            index++;
        }

        return index;
    }

    /// <summary>
    /// Picks one of four paths: a null cost claims for free; an affordable cost with no gems is
    /// paid locally first; any gem cost asks for confirmation with the gem amount; anything else
    /// opens the missing-resources panel. The coroutines run on SceneController, so they do not
    /// depend on this object staying active.
    /// </summary>
    private void BuyCombatSlot(CurrencyBag cost, bool isPremium) {
        if (cost == null) {
            SceneController.Instance.StartCoroutine(BuyCombatSlotInternal(isPremium, false));
        } else if (PlayerDataManager.Instance.CanPay(cost) && cost.gems == 0) {
            PlayerDataManager.Instance.PayLocal(cost, CurrencySink.BUY_COMBAT_SLOT);
            SceneController.Instance.StartCoroutine(BuyCombatSlotInternal(isPremium, false));
        } else if (cost.gems > 0) {
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_BuyCombatSlotTitle"), LocalizationController.instance.Localize("ConfirmPremium_BuyCombatSlotMessage"), cost.gems, null, new ConfirmCombatSlotsWithGemsListener(isPremium), CurrencySink.BUY_COMBAT_SLOT);
        } else {
            BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(cost, new ConfirmCombatSlotsWithGemsListener(isPremium), CurrencySink.BUY_COMBAT_SLOT);
        }
    }

    /// <summary>
    /// Reopens the screen on both confirm and cancel; on confirm it pays locally and flags the
    /// purchase as completed with premium currency.
    /// </summary>
    class ConfirmCombatSlotsWithGemsListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private bool isPremium;

        public ConfirmCombatSlotsWithGemsListener(bool isPremium) {
            this.isPremium = isPremium;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            Instance.gameObject.SetActive(true);
            PlayerDataManager.Instance.PayLocal(cost, CurrencySink.BUY_COMBAT_SLOT);
            SceneController.Instance.StartCoroutine(Instance.BuyCombatSlotInternal(isPremium, true));
        }

        public void PremiumPaymentCancelled()
        {
            Instance.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Raises the local slot count and refreshes before the server replies, so the new slot appears
    /// at once. On failure it shows a message, resyncs player data from the server, refreshes again
    /// and throws, which ends the coroutine before analytics.
    /// </summary>
    private IEnumerator BuyCombatSlotInternal(bool isPremium, bool payMissingWithGems) {
        if (isPremium) {
            PlayerDataManager.Instance.PremiumCombatSlots++;
        } else {
            PlayerDataManager.Instance.CombatSlots++;
        }

        UpdateUI();
        // Set combat slot on server.
        TitanWWW www = new TitanWWW(isPremium ? Properties.instance.urls.client.heroes.buyPremiumCombatSlot : (payMissingWithGems ? Properties.instance.urls.client.heroes.buyNormalCombatSlotRestWithPremium : Properties.instance.urls.client.heroes.buyNormalCombatSlot));
        yield return CommunicationUtils.Instance.WaitForRequest(www);

        if (!www.answer.isSuccess) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_ClaimCombatSlot"));

			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			UpdateUI();
			throw new TitanException("Failed to claim combat slot on server!", -1);
        }

        int slot;
        if (isPremium) {
            // Runs after the increment; with a normal progression of length 6 and now 1 premium
            // slot this gives 8, and with now 3 normal slots the other branch gives 4.
            slot = GameSettingsManager.Instance.GameSettings.heroSettings.normalSlotProgression.Length + PlayerDataManager.Instance.PremiumCombatSlots + 1;
        } else {
            slot = PlayerDataManager.Instance.CombatSlots + 1;
        }
        Analytics.CombatSlotUnlocked(slot);
    }

    /// <summary>
    /// Places one card per list entry from globalIndex on, taking pooled cards or instantiating new
    /// ones. Cards are reparented every time because a pooled card may have sat in the other grid
    /// before. Returns the index after the last card used.
    /// </summary>
    private int SetupHeroGrid(List<Hero> heroList, GridLayoutGroup grid, int globalIndex, bool isPlayer)
    {
        int heroCount = heroList.Count;
        for (var i = 0; i < heroCount; i++)
        {
            if (i >= heroList.Count) {
                continue;
            }
            
            HeroCard heroCard;
            var hero = heroList[i];

            if (heroCardsCache.Count > globalIndex)
            {
                heroCard = heroCardsCache[globalIndex];
            }
            else
            {
                heroCard = Instantiate(heroCardPrefab);
                heroCardsCache.Add(heroCard);
            }

            heroCard.gameObject.SetActive(true);
            heroCard.transform.SetParent(grid.transform);
            heroCard.transform.localScale = Vector3.one;
            heroCard.transform.SetAsLastSibling();

            // Enemy cards default to ENEMY, become ACTIVE when the stats bubble is open on that
            // hero's room, and NORMAL applies to player cards, empty slots and friend scouting.
            HeroCard.HeroCardType heroCardType = HeroCard.HeroCardType.ENEMY;
            if (!isPlayer && StatsBubble.Instance != null && StatsBubble.Instance.gameObject.activeSelf && hero.GetAssignedRoom() != null && hero.GetAssignedRoom() == StatsBubble.Instance.room) {
                heroCardType = HeroCard.HeroCardType.ACTIVE;
            } else if (hero == null || isPlayer || SceneController.Instance.IsScoutingFriend) {
                heroCardType = HeroCard.HeroCardType.NORMAL;
            }
            heroCard.UpdateUI(hero, heroCardType);
            var titanButton = heroCard.GetComponent<TitanButton>();
            titanButton.onClick.RemoveAllListeners();

            // Only enemy heroes without an assigned room are greyed out and made non-interactable;
            // player cards never are.
            bool isGreyscale = !isPlayer && (hero.GetAssignedRoom() == null);

            // Since we cannot disable titan buttons right now, because that would disable animations, we need to make sure to block input using this hack instead
            titanButton.SetInteractable(!isGreyscale);

            foreach (Image image in heroCard.GetComponentsInChildren<Image>(true)) {
                image.material = isGreyscale ? BuildUi.Instance.uiGrayscaleMaterial : null;
            }

            if (isPlayer) {
                // heroCard is declared inside the loop, so each listener refers to its own card.
                titanButton.onClick.AddListener(() => SwapHeroClicked(heroCard));
            } else {
                titanButton.onClick.AddListener(() => EnemyHeroClicked(heroCard));
            }

            globalIndex++;
        }
        return globalIndex;
    }

    /// <summary>
    /// Closes the selection line and rules panel and shows the attack button again; UpdateUI and
    /// HeroSelectionDone later reapply the scouting rule for that button.
    /// </summary>
    internal void OnDisable()
    {
        HeroSelectionLine.Instance.gameObject.SetActive(false);
        attackButton.gameObject.SetActive(true);
        expeditionRulesContainer.gameObject.SetActive(false);
    }

    /// <summary>
    /// worldInput is resolved in Show. The refresh afterwards lets this card turn ACTIVE through
    /// the stats bubble check in SetupHeroGrid.
    /// </summary>
    private void EnemyHeroClicked(HeroCard enemyHeroCard)
    {
        worldInput.ShowStatBubbleForRoom(enemyHeroCard.hero.GetAssignedRoom());
        UpdateUI();
    }

    /// <summary>
    /// Marks the card ACTIVE after UpdateUI, since that refresh sets player cards to NORMAL.
    /// Passing this as listener makes the selection line call back HeroSelected and
    /// HeroSelectionDone.
    /// </summary>
    private void SwapHeroClicked(HeroCard swappingHero) 
    {
        swappingHeroCard = swappingHero;
        UpdateUI();
        swappingHeroCard.UpdateUI(swappingHeroCard.hero, HeroCard.HeroCardType.ACTIVE);
        CommonUi.Instance.overlayFadeOut.SetActive(true);
        StatsBubble.Instance.gameObject.SetActive(false);
        attackButton.gameObject.SetActive(false);
        expeditionRulesContainer.gameObject.SetActive(false);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.BATTLE_SELECTION, this, swappingHero.hero, gameObject, false);
        HeroSelectionLine.Instance.ScrollDirectlyToHero(swappingHero.hero);
    }

    /// <summary>
    /// Swaps active flags, updates the ship's active list and reassigns rooms locally. The server
    /// and analytics are told only when a non-expedition location is set.
    /// </summary>
    public void ActivateHero(Hero hero, Hero replacedHero = null)
    {
        hero.data.active = true;
        if (replacedHero != null)
        {
            replacedHero.data.active = false;
            SceneController.Instance.PlayerShip.GetActiveHeroes().Remove(replacedHero);
        }

        SceneController.Instance.PlayerShip.AddActiveHero(hero);
        SceneController.Instance.PlayerShip.AssignHeroesToRooms();

        if (SceneController.Instance.CurrentLocation != null && !SceneController.Instance.CurrentLocation.IsExpedition()) {
            SceneController.Instance.StartCoroutine(activateHeroOnServer(replacedHero, hero));

            if (replacedHero != null) {
                Analytics.HeroActivatedSwappingSlot(hero.GetHeroType().heroTypeId);
            } else {
                Analytics.HeroActivatedOnEmptySlot(hero.GetHeroType().heroTypeId);
            }
        }
    }

    /// <summary>
    /// An empty-slot card has a null hero, so no crew entry is removed and ActivateHero counts it
    /// as an activation on an empty slot.
    /// </summary>
    public void HeroSelected(Hero selected)
    {
        if (swappingHeroCard.hero != null) {
            Room room = swappingHeroCard.hero.GetAssignedRoom();

            if (room != null)
                SceneController.Instance.PlayerShip.BuildShip.crewHeroes.Remove(room.FightRoom.crewHero);
        }

        ActivateHero(selected, swappingHeroCard.hero);

        HeroSelectionDone();
    }

    [Serializable]
    class ActivateHeroRequest {
        public string activate;
        public string deactivate;
    }

    /// <summary>
    /// On failure it shows a message and throws to end the coroutine.
    /// </summary>
    private IEnumerator activateHeroOnServer(Hero oldHero, Hero newHero)
    {
        ActivateHeroRequest postData = new ActivateHeroRequest();
        postData.activate = newHero.GetHeroId();
        if (oldHero != null) {
            postData.deactivate = oldHero.GetHeroId();
        }
        TitanWWW www = new TitanWWW(Properties.instance.urls.client.heroes.activateHero, postData);
        yield return CommunicationUtils.Instance.WaitForRequest(www);

        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_ActivatingHero"));
            throw new TitanException("Could not activate hero " + newHero.GetHeroId() + " on server. Deactivating: " + (oldHero != null ? oldHero.GetHeroId() : "NULL"), -1);
        }
    }

    public void HeroDeselected(Hero deselected)
    {
        
    }

    /// <summary>
    /// Does nothing once the fight controller reports that hero selection is finished.
    /// </summary>
    public void HeroSelectionDone()
    {
        if (FightController.Instance.HeroSelectionFinished) {
            return;
        }

        CommonUi.Instance.overlayFadeOut.SetActive(false);
        HeroSelectionLine.Instance.gameObject.SetActive(false);

        // The rules panel is shown only when the current location is an expedition.
        expeditionRulesContainer.gameObject.SetActive(SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition());

        UpdateUI();
        attackButton.gameObject.SetActive(!SceneController.Instance.ScoutingWithoutAttackOption);
    }

    /// <summary>
    /// Prepares the enemy ship for viewing: activates it, initializes its fight ship, enables crew
    /// members and hover, and sets its weapons to fixed local angles. Health bars are hidden, and
    /// crosshairs appear only on rooms with a crew hero. It then resets the attack guard,
    /// refreshes, and resolves worldInput, which EnemyHeroClicked needs.
    /// </summary>
    public void Show() 
    {
        Ship shipToUse = SceneController.Instance.EnemyShip;
        shipToUse.gameObject.SetActive(true);
        shipToUse.FadeRoofAlpha(1f, 0f);
        shipToUse.FadeRoofAlpha(0f, 1f);
        shipToUse.FightShip.Init();

        for (int i = 0; i < shipToUse.FightShip.Crew.Length; i++)
        {
            shipToUse.FightShip.Crew[i].gameObject.GetComponent<CrewMember>().enabled = true;
        }
        shipToUse.EnableHover();

        //init the camera position
        CameraControl.Instance.CenterOnPos(shipToUse.transform.position, 1f, false);
        //enable the motion effects
        if (CameraControl.Instance.MotionEffect != null)
        {
            CameraControl.Instance.MotionEffect.gameObject.SetActive(true);
            CameraControl.Instance.MotionEffect.Play();
        }

        foreach (GameObject obj in SceneController.Instance.EnemyShip.WeaponsR)
        {
            obj.transform.localEulerAngles = new Vector3(0, 0, 90);
        }
        foreach (GameObject obj in SceneController.Instance.EnemyShip.WeaponsL)
        {
            obj.transform.localEulerAngles = new Vector3(0, 0, 90);
        }
        foreach (GameObject obj in SceneController.Instance.EnemyShip.WeaponsC)
        {
            obj.transform.localEulerAngles = new Vector3(0, -90, 0);
        }

        foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
            room.FightRoom.ShowHealthBar(false);
            if (room.TargetCrosshair != null && room.FightRoom.crewHero != null) {
                room.TargetCrosshair.SetActive(true);
            }
        }

        AttackButtonAlreadyClicked = false;

        UpdateUI();
        SetExpeditionRules();
        CommonUi.Instance.SwitchOverlay(gameObject, false);

        if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition()) {
            ExpeditionUi.Instance.PlayPreBattleDialogueIfNecessary();
        }
        
        worldInput = GetComponent<ScoutWorldInput>();
        worldInput.Init();

    }
    /// <summary>
    /// Expedition rules are looked up by CurrentExpeditionId.
    /// </summary>
    void SetExpeditionRules(){

        if(SceneController.Instance.CurrentLocation != null && SceneController.Instance.CurrentLocation.IsExpedition())
        {
            expeditionRulesContainer.gameObject.SetActive(true);
            expeditionRulesContainer.Set(GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId]);
        }
        else
        {
            expeditionRulesContainer.gameObject.SetActive(false);
        }

    }

    public void StarmapClicked()
    {
        // A set expedition id returns to the expedition scene; otherwise the player goes to the
        // starmap.
        if (SceneController.Instance.CurrentExpeditionId != null) {
            SceneController.Instance.SwitchToExpeditionScene(true);
        } else {
            SceneController.Instance.SwitchToStarmapScene(false);
        }
    }

    public void HomeClicked()
    {
        SceneController.Instance.SwitchToBuildScene();
    }

    /// <summary>
    /// The guard lets only the first click through until Show resets it. The battle timer uses the
    /// event's battle time at the event location and the default maximum game length elsewhere.
    /// </summary>
    public void AttackClicked(bool adWatched = false)
    {
        if (AttackButtonAlreadyClicked) {
            return;
        }

        AttackButtonAlreadyClicked = true;

        StatsBubble.Instance.gameObject.SetActive(false);
        SceneController.Instance.PlayerShip.AssignHeroesToRooms();

        float timerMax = SceneController.Instance.CurrentLocation.locationId == StarmapManager.Instance.eventLocationID ? PlayerDataManager.Instance.EventState.battleTime : Properties.instance.maxGameLength;
        FightController.Instance.PayFightAndStartOnServer(timerMax, adWatched);
    }

    /// <summary>
    /// Needs movingElements from a prior UpdateUI. Columns start in key order, each delayed
    /// exitAnimationDelayPerElement more than the one before; with 7 columns, delay 0.05 and speed
    /// 0.3, the wait is 0.35 + 0.3 = 0.65 seconds.
    /// </summary>
    public IEnumerator PlayExitAnimation()
    {
        Transform leftSide = transform.Find("Player");
        float delay = 0f;
        for (int i = 1; i <= movingElements.Count; i++) {
            foreach (Transform element in movingElements[i]) {
                float distance = exitAnimationDistance;
                if (!element.IsChildOf(leftSide))
                {
                    distance *= -1;
                }
                LeanTween.moveX(element.gameObject, element.position.x + distance, exitAnimationSpeed).setDelay(delay).setEase(LeanTweenType.easeInBack);
            }
            delay += exitAnimationDelayPerElement;
        }

        yield return new WaitForSeconds(delay + exitAnimationSpeed);

        // With the canvas invisible, every element is moved back by the same offset so the layout
        // is in place for the next showing, then alpha is restored one frame later.
        CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
        canvasGroup.alpha = 0;
        
        for (int i = 1; i <= movingElements.Count; i++) {
            foreach (Transform element in movingElements[i]) {
                float distance = exitAnimationDistance;
                if (!element.IsChildOf(leftSide))
                {
                    distance *= -1;
                }
                element.transform.position = new Vector3(element.position.x - distance, element.position.y, element.position.z);
            }
        }
        
        yield return new WaitForEndOfFrame();
        canvasGroup.alpha = 1;
    }
}
