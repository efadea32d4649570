/*
 * Drives a hero detail overlay with four tabs (info, fusion, evolution, sell). It keeps one
 * focused hero in `hero` and, while a fusion is being built, the chosen source heroes in
 * SelectedHeroes. Init caches child widgets by hierarchy path and must run before Open; Open then
 * picks a tab and, when the panel is not yet shown, hooks up the shared HeroSelectionLine, which
 * reports picks back through HeroSelected and HeroDeselected. Each Setup method redraws its tab,
 * and SetupCommon refreshes the shared header, stats and tab locks. Evolution, fusion and selling
 * change player data locally at once, then send a request in a coroutine that resyncs and throws
 * if the answer fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = System.Random;

public class HeroInfoPanel : MonoBehaviour, IHeroSelectionLineListener, ConfirmPremiumPanel.IConfirmPremiumListener
{
	#region Members
	public ConfirmFusionPanel confirmFusionPrefab;
	public RulesWindow rulesWindowPrefab;
	/// <summary>
	/// Seconds over which PlayEvolutionAnimation fades the new star in and scales it down to normal
	/// size.
	/// </summary>
	public float starAnimationDuration;
	/// <summary>
	/// Scale the new star starts from; the animation interpolates it linearly to 1.
	/// </summary>
	public float starAnimationStartScale;
	public ParticleSystem starAnimationPrefab;
	public ParticleSystem fusionParticlesPrefab;
	/// <summary>
	/// Used as overrideSprite on a trait icon's background when that trait is a special ability;
	/// otherwise the override is cleared.
	/// </summary>
	public Sprite specialAbilityTraitBackground;

	/// <summary>
	/// Created once in Init under the portrait's parent. It is shown only while fusion sources are
	/// being picked and hidden by every tab switch.
	/// </summary>
	private ParticleSystem fusionParticlesInstance;

	private TextMeshProUGUI heroName;
	private GameObject statsContainer;
	private GameObject evolutionContainer;
	private GameObject fusionContainer;
	private GameObject descriptionContainer;
	private GameObject sellContainer;
	private GameObject strengthContainer;
	private GameObject experienceContainer;
	
	private Toggle infoTab;

	private Toggle fusionTab;
	private CanvasGroup fusionTabCanvas;
	private TextMeshProUGUI fusionTabText;
	private GameObject fusionTabLocked;

	private Toggle evolutionTab;
	private Toggle sellTab;
	private CanvasGroup evolutionTabCanvas;
	private TextMeshProUGUI evolutionTabText;
	private TextMeshProUGUI sellTabText;
	private GameObject evolutionTabLocked;
	private Image heroPortrait;
	private GameObject elite;
	private GameObject legendary;
	private GameObject heroLevelContainer;
	private TextMeshProUGUI heroLevel;
	private Image heroWeaponIcon;
	private StarContainer heroStarContainer;

	private TextMeshProUGUI statsExperienceLabel;
	private TextMeshProUGUI statsExperienceValueText;
	private Slider statsExperienceSlider;
	private Slider statsExperiencePlusSlider;

	private TextMeshProUGUI statsStrengthPlusValueText;
	private TextMeshProUGUI statsStrengthValueText;

	private TextMeshProUGUI statsTraitsPlusValueText;
	private Image[] statsTraitsIcons;

	private TextMeshProUGUI descriptionText;

	private TextMeshProUGUI fusionButtonCostText;
	private TitanButton startFusionButton;
	private TitanButton cancelFusionButton;
	private TitanButton confirmFusionButton;
	private TitanButton confirmSellButton;

	private GameObject fusionInfoPanel;
	private TextMeshProUGUI fusionInfoText;
	private Transform fusionCardContainer;

	private GameObject evolutionMaxHeroLevelContainer;
	private TextMeshProUGUI evolutionMaxHeroLevelText;
	private GameObject evolutionStrengthContainer;
	private TextMeshProUGUI evolutionStrengthText;
	private GameObject evolutionMaxTraitLevelContainer;
	private TextMeshProUGUI evolutionMaxTraitLevelText;
	private StarContainer evolutionButtonStarContainer;
	private TitanButton evolutionButton;
	private CostDisplay evolutionCostDisplay;

	private TextMeshProUGUI sellHeroText;
	private TextMeshProUGUI sellHeroButtonText;
	private TextMeshProUGUI sellTitle;
	private TextMeshProUGUI sellReturnTitle;
	private LootDisplayContainer sellLootDisplayContainer;

	private RulesWindow rulesWindow;
	#endregion
	#region Controls
	private Hero hero;
	public static HeroInfoPanel Instance { get; private set; }
	/// <summary>
	/// Source heroes picked for the pending fusion. It is filled only in fusion selection mode and
	/// cleared when another tab is set up, after a fusion, and on sell.
	/// </summary>
	public List<Hero> SelectedHeroes { get; private set; }

	public enum HeroInfoPanelTab
	{
		INFO,
		FUSION,
		EVOLUTION,
		SELL
	}
	private HeroInfoPanelTab currentHeroInfoPanelTab;

	/// <summary>
	/// Request body for the fusion call: the ids of the heroes consumed and the id of the hero that
	/// receives them.
	/// </summary>
	private class FusionPostData
	{
		public string[] sourceHeroIDs;
		public string destinationHeroID;
	}
	#endregion

	/// <summary>
	/// Caches every widget this panel uses by searching the child hierarchy by path, so each path
	/// must match the prefab or the matching GetComponent call fails. It also writes the fixed
	/// localized labels and creates the fusion particle instance. Open, OnEnable and every Setup
	/// method depend on the fields set here.
	/// </summary>
	public void Init()
	{
		// Other code reaches the panel through this static reference, so it must be set before
		// anything calls Instance.
		Instance = this;
		heroName = transform.Find("HeroName").GetComponent<TextMeshProUGUI> ();
		statsContainer = transform.Find ("StatsContainer").gameObject;
		evolutionContainer = transform.Find ("EvolutionContainer").gameObject;
		fusionContainer = transform.Find ("FusionContainer").gameObject;
		sellContainer = transform.Find("SellContainer").gameObject;
        sellContainer.gameObject.SetActive(false);
        fusionContainer.gameObject.SetActive (false);
		
		infoTab = transform.Find ("TabContainer/Info").GetComponent<Toggle>();

		fusionTab = transform.Find ("TabContainer/Fusion").GetComponent<Toggle>();
		fusionTabCanvas = fusionTab.GetComponent<CanvasGroup> ();
		fusionTabText = transform.Find ("TabContainer/Fusion/Text").GetComponent<TextMeshProUGUI>();
		fusionTabLocked = transform.Find ("TabContainer/Fusion/Locked").gameObject;
		
		evolutionTab = transform.Find("TabContainer/Evolution").GetComponent<Toggle>();
		evolutionTabCanvas = evolutionTab.GetComponent<CanvasGroup> () ;
		evolutionTabText = transform.Find ("TabContainer/Evolution/Text").GetComponent<TextMeshProUGUI>();
		evolutionTabLocked = transform.Find ("TabContainer/Evolution/Locked").gameObject;
		
		sellTab = transform.Find("TabContainer/Sell").GetComponent<Toggle>();
		sellTabText = transform.Find ("TabContainer/Sell/Text").GetComponent<TextMeshProUGUI> ();
		sellTabText.text = LocalizationController.instance.Localize("HeroInfoPanel_TabSell");

		heroPortrait = transform.Find ("HeroContainer/HeroPortrait").GetComponent<Image>();
		elite = transform.Find ("HeroContainer/Elite").gameObject;
		legendary = transform.Find ("HeroContainer/Legendary").gameObject;
		heroLevelContainer = transform.Find ("HeroContainer/HeroLevelBackground").gameObject;
		heroLevel = transform.Find ("HeroContainer/HeroLevelBackground/HeroLevel").GetComponent<TextMeshProUGUI>();
		heroWeaponIcon = transform.Find ("HeroContainer/HeroWeaponIcon").GetComponent<Image>();
		heroStarContainer = transform.Find ("HeroContainer/StarContainer").GetComponent<StarContainer> ();
		descriptionContainer = transform.Find ("DescriptionContainer").gameObject;
		descriptionText = transform.Find ("DescriptionContainer/Description").GetComponent<TextMeshProUGUI>();

		statsExperienceLabel = transform.Find("StatsContainer/Experience/Label").GetComponent<TextMeshProUGUI>();
		statsExperienceValueText = transform.Find("StatsContainer/Experience/SliderBackground/Text").GetComponent<TextMeshProUGUI>();
		statsExperienceSlider = transform.Find("StatsContainer/Experience/SliderBackground/Slider").GetComponent<Slider>();
		statsExperiencePlusSlider = transform.Find("StatsContainer/Experience/SliderBackground/PlusSlider").GetComponent<Slider>();
		experienceContainer = transform.Find ("StatsContainer/Experience").gameObject;

		statsStrengthPlusValueText = transform.Find("StatsContainer/Strength/Text/PlusValue").GetComponent<TextMeshProUGUI>();
		statsStrengthValueText = transform.Find("StatsContainer/Strength/Text").GetComponent<TextMeshProUGUI>();
		strengthContainer = transform.Find ("StatsContainer/Strength").gameObject;

		statsTraitsPlusValueText = transform.Find("StatsContainer/Traits/Label/PlusValue").GetComponent<TextMeshProUGUI>();
		// One icon per child of TraitContainer, in hierarchy order. Index i of statsTraitsIcons is
		// later matched to trait i of the hero, so the child order sets which slot shows which
		// trait.
		var traitsParent = transform.Find("StatsContainer/Traits/TraitContainer");
		List<Image> icons = new List<Image>();
		foreach (Transform child in traitsParent)
		{
			icons.Add(child.Find("Icon").GetComponent<Image>());
		}
		statsTraitsIcons = icons.ToArray();

		fusionButtonCostText = transform.Find("FusionContainer/ConfirmFusionButton/Cost").GetComponent<TextMeshProUGUI>();
		startFusionButton = transform.Find ("FusionContainer/StartFusionButton").GetComponent<TitanButton>();
		cancelFusionButton = transform.Find ("FusionContainer/CancelFusionButton").GetComponent<TitanButton>();
		confirmFusionButton = transform.Find ("FusionContainer/ConfirmFusionButton").GetComponent<TitanButton>();
		confirmSellButton = transform.Find ("SellContainer/SellButton").GetComponent<TitanButton>();

		fusionInfoPanel = transform.Find("FusionContainer/FusionInfoPanel").gameObject;
		fusionInfoText = transform.Find("FusionContainer/FusionInfoPanel/Text").GetComponent<TextMeshProUGUI>();

		fusionCardContainer = transform.Find ("FusionContainer/CardContainer");

		evolutionMaxHeroLevelContainer = transform.Find("EvolutionContainer/Grid/MaxHeroLevel").gameObject;
		evolutionMaxHeroLevelText = transform.Find("EvolutionContainer/Grid/MaxHeroLevel/BottomLabel").GetComponent<TextMeshProUGUI>();
		evolutionStrengthContainer = transform.Find("EvolutionContainer/Grid/Strength").gameObject;
		evolutionStrengthText = transform.Find("EvolutionContainer/Grid/Strength/BottomLabel").GetComponent<TextMeshProUGUI>();
		evolutionMaxTraitLevelContainer = transform.Find("EvolutionContainer/Grid/MaxTraitLevel").gameObject;
		evolutionMaxTraitLevelText = transform.Find("EvolutionContainer/Grid/MaxTraitLevel/BottomLabel").GetComponent<TextMeshProUGUI>();

		evolutionButton = transform.Find("EvolutionContainer/EvolutionButton").GetComponent<TitanButton>();
		evolutionButtonStarContainer = transform.Find("EvolutionContainer/EvolutionButton/Stars").GetComponent<StarContainer>();
		evolutionCostDisplay = transform.Find("EvolutionContainer/Cost").GetComponent<CostDisplay>();

		sellHeroText = transform.Find("SellContainer/Text").GetComponent<TextMeshProUGUI>();
		sellHeroButtonText = transform.Find("SellContainer/SellButton/Text").GetComponent<TextMeshProUGUI>();
		sellTitle = transform.Find("SellContainer/Title").GetComponent<TextMeshProUGUI>();
		sellReturnTitle = transform.Find("SellContainer/ReturnTitle").GetComponent<TextMeshProUGUI>();
		sellLootDisplayContainer = transform.Find("SellContainer/RewardPanel/Content/Grid").GetComponent<LootDisplayContainer>();
		// Tabs
		SelectedHeroes = new List<Hero> ();
		currentHeroInfoPanelTab = HeroInfoPanelTab.INFO;
		transform.Find ("TabContainer/Info/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_TabInfo");
		fusionTabText.text = LocalizationController.instance.Localize ("HeroInfoPanel_TabFusion");
		// The locked overlay's tooltip states the player level needed, taken from
		// fusionMinPlayerLevel; the evolution lock below does the same with
		// evolutionMinPlayerLevel.
		fusionTabLocked.GetComponent<TitanClickable>().SetText(string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel));
		evolutionTabText.text = LocalizationController.instance.Localize ("HeroInfoPanel_TabEvolution");
		evolutionTabLocked.GetComponent<TitanClickable>().SetText(string.Format(LocalizationController.instance.Localize("UpgradeWindow_PlayerLevelTooLow"), GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel));
		// Stats
		transform.Find ("StatsContainer/Strength/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_Strength");
		transform.Find ("StatsContainer/Traits/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_Traits");
		transform.Find ("DescriptionContainer/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_Description");
		// Evolution
		transform.Find("EvolutionContainer/Grid/MaxHeroLevel/TopLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_EvolutionMaxHeroLevel");
		transform.Find("EvolutionContainer/Grid/MaxTraitLevel/TopLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_EvolutionMaxTraitLevel");
		transform.Find("EvolutionContainer/Grid/Strength/TopLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_EvolutionStrength");
		transform.Find("EvolutionContainer/Grid/Strength/TopLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_EvolutionStrength");
		transform.Find("EvolutionContainer/EvolutionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("HeroInfoPanel_ButtonEvolve");
		// Buttons
		transform.Find ("FusionContainer/StartFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_ButtonStartFusion");
		transform.Find ("FusionContainer/CancelFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_ButtonCancelFusion");
		transform.Find ("FusionContainer/ConfirmFusionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize ("HeroInfoPanel_ButtonConfirmFusion");

		fusionParticlesInstance = Instantiate(fusionParticlesPrefab);
		fusionParticlesInstance.gameObject.SetActive(false);
		fusionParticlesInstance.transform.SetParent(heroPortrait.transform.parent);
		// The negative z moves the particles in front of the portrait within the parent's space.
		fusionParticlesInstance.transform.localPosition = new Vector3(0.0f, 0.0f, -60f);

		descriptionContainer.SetActive(true);
	}

	/// <summary>
	/// Shows the panel for heroIn on the given tab. Any fusion selection is dropped first.
	/// SetupCommon fills the shared header before the tab toggles are set. The selection line and
	/// overlay are set up only when the panel is currently inactive, so calling Open on a visible
	/// panel just refreshes it.
	/// </summary>
	public void Open(Hero heroIn, HeroInfoPanelTab heroInfoPanelTab)
	{
		SelectedHeroes.Clear ();
		hero = heroIn;
		currentHeroInfoPanelTab = heroInfoPanelTab;

		SetupCommon ();

		infoTab.isOn = (heroInfoPanelTab == HeroInfoPanelTab.INFO);
		fusionTab.isOn = (heroInfoPanelTab == HeroInfoPanelTab.FUSION);
		evolutionTab.isOn = (heroInfoPanelTab == HeroInfoPanelTab.EVOLUTION);
		sellTab.isOn = (heroInfoPanelTab == HeroInfoPanelTab.SELL);

		if (!gameObject.activeSelf)
		{
			HeroSelectionLine.HeroSelectionType type;
			// Only INFO, EVOLUTION and FUSION map to a selection type here; SELL and any other
			// value reach the default branch and throw ArgumentOutOfRangeException.
			switch (heroInfoPanelTab)
			{
				case HeroInfoPanelTab.INFO:
				case HeroInfoPanelTab.EVOLUTION:
					type = HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION;
					break;
				case HeroInfoPanelTab.FUSION:
					type = HeroSelectionLine.HeroSelectionType.FUSION_MULTI_SELECT;
					break;
				default:
					throw new ArgumentOutOfRangeException("heroInfoPanelTab", heroInfoPanelTab, null);
			}
			HeroSelectionLine.Instance.Init (type, this, hero, gameObject, true);
			// Jumps without animation so the focused hero is visible in the line as soon as the
			// overlay appears.
			HeroSelectionLine.Instance.ScrollDirectlyToHero (hero);
			CommonUi.Instance.SwitchOverlay (gameObject, true);
			fusionParticlesInstance.gameObject.SetActive(false);
		}
	}
	/// <summary>
	/// Toggle callback. Toggles in a group also fire when they turn off, so the early return keeps
	/// a tab from redrawing as it is left. The same pattern holds for the three handlers below.
	/// </summary>
	public void InfoTabClicked(bool on)
	{
		if (!on)
			return;
		SetupInfo ();
		HeroSelectionLine.Instance.Init (HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
	}

	public void FusionTabClicked(bool on)
	{
		if (!on)
			return;
		SetupFusion ();
		// The line starts in single selection even on the fusion tab; multi selection begins only
		// in StartFusionClicked.
		HeroSelectionLine.Instance.Init (HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
	}

	public void EvolutionTabClicked(bool on)
	{
		if (!on)
			return;
		SetupEvolution ();
		HeroSelectionLine.Instance.Init (HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
	}

	public void SellTabClicked(bool on)
	{
		if (!on)
			return;
		SetupSell();
		HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
	}

	/// <summary>
	/// Hides the shared selection line together with this panel, since the line is used only while
	/// the panel is open.
	/// </summary>
	void OnDisable ()
	{
		HeroSelectionLine.Instance.gameObject.SetActive (false);
	}

	/// <summary>
	/// Redraws everything that does not depend on the active tab: name, level, experience,
	/// strength, portrait, rarity badges, stars, traits and the lock state of the fusion and
	/// evolution tabs. It also clears the fusion preview values that SetupFusionPlus may have
	/// written. Each tab's Setup call either runs it or is called right after it.
	/// </summary>
	void SetupCommon()
	{
		heroName.text = hero.GetHeroType().GetLocalizedName();

		heroLevelContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);
		heroLevel.text = hero.GetLevel (0).ToString();
		// At max level there is no next entry to read, so the bar text switches to a max-level
		// label instead of indexing levelProgression.
		if (hero.GetLevel(0) >= hero.GetMaxLevel(0))
		{
			experienceContainer.GetComponent<TitanClickable>().SetText (LocalizationController.instance.Localize ("Tooltip_HeroExperienceMaxed"));
			statsExperienceValueText.text = LocalizationController.instance.Localize ("HeroInfoPanel_MaxLevel");
		}
		else
		{
			experienceContainer.GetComponent<TitanClickable>().SetText (LocalizationController.instance.Localize ("Tooltip_HeroExperience"));
			// The bar shows xp gained within the current level against the requirement of the next
			// level. For example, a level 7 hero reads levelProgression[8].requiredXp as the
			// denominator.
			float heroNextLevelRequiredXp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[hero.GetLevel(0)+1].requiredXp;
			statsExperienceValueText.text = string.Format(LocalizationController.instance.Localize ("HeroInfo_Experience_Bar"), hero.GetLevelRelativeXp(0), heroNextLevelRequiredXp);
		}
		string heroLevelText = LocalizationController.instance.Localize ("HeroInfoPanel_Experience");
		statsExperienceLabel.text = string.Format (heroLevelText, hero.GetLevel(0), hero.GetMaxLevel(0));
		statsStrengthValueText.text = hero.GetSkill(0).ToString();
		strengthContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);
		experienceContainer.SetActive(hero.GetCategory() == HeroCategory.NORMAL_HERO);
		heroPortrait.sprite = hero.GetHeroType().GetFullImage();
		elite.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.ELITE);
		legendary.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY);
		heroWeaponIcon.sprite = hero.GetHeroType().GetWeaponTypeImage();
		heroWeaponIcon.GetComponent<TitanClickable>().SetText(hero.GetHeroType().GetWeaponTypeLocalizedDescription());
		descriptionText.text = hero.GetHeroType().GetLocalizedFlavorText();
		heroStarContainer.Set(hero.GetCurrentStarLevel(), hero.GetHeroType().maxStars, hero.IsEvolvable());

		// Walks every cached icon slot. Slots past the hero's trait count are hidden, so a hero
		// with 2 traits and 4 slots shows two icons and hides two.
		for (int i = 0; i < statsTraitsIcons.Length; i++)
		{
			if (i < hero.GetTraits().Length)
			{
				statsTraitsIcons[i].transform.parent.gameObject.SetActive(true);
				Trait trait = hero.GetTraits()[i];
				int traitLevel = hero.GetTraitLevels()[i];
				int traitMaxLevel = hero.GetStarProgression().traitMaxLevels[i];
				string traitLocalizedName = trait.GetLocalizedName();
				string traitLocalizedDescription = trait.GetLocalizedDescription(traitLevel);
				// The tooltip level line pairs the current trait level with the cap for the hero's
				// current star level, read from GetStarProgression().traitMaxLevels.
				string localizedLevelDescription = string.Format(LocalizationController.instance.Localize("Trait_Description_Levels"), traitLevel, traitMaxLevel);
				statsTraitsIcons[i].transform.parent.GetComponent<TitanClickable>().SetText($"{traitLocalizedName}\n" +
				                                                                $"{traitLocalizedDescription}\n" +
				                                                                $"{localizedLevelDescription}");

				statsTraitsIcons[i].sprite = trait.GetIcon();
				// Assigning null to overrideSprite makes the Image use its own sprite again, so a
				// slot reused for a normal trait loses the special-ability background.
				statsTraitsIcons[i].transform.parent.GetComponent<Image>().overrideSprite = trait.type.IsSpecialAbility() ? specialAbilityTraitBackground : null;

			}
			else
			{
				statsTraitsIcons[i].transform.parent.gameObject.SetActive(false);
			}
		}
		statsExperienceSlider.value = hero.GetXpFillRatio(0);
		statsExperiencePlusSlider.value = 0;
		statsStrengthPlusValueText.text = string.Empty;
		statsTraitsPlusValueText.text = string.Empty;

		// Fusion stays locked until the player reaches the configured level and the fusion
		// tutorial no longer needs to run.
		bool fusionUnlocked = PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel && !FusionTutorial.MustDoFusionTutorial();
		fusionTab.interactable = hero.GetCategory() == HeroCategory.NORMAL_HERO && fusionUnlocked;
		// Non-normal heroes get alpha 0 rather than a deactivated tab, so the tab disappears from
		// view but keeps its place in the layout.
		fusionTabCanvas.alpha = hero.GetCategory() == HeroCategory.NORMAL_HERO ? 1.0f : 0.0f;
		fusionTabText.gameObject.SetActive(fusionUnlocked);
		fusionTabLocked.SetActive(!fusionUnlocked);

		bool evolutionUnlocked = PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel && !EvolutionTutorial.MustDoEvolutionTutorial();
		// Evolution is offered only to normal heroes below their type's maxStars once the player
		// unlock and tutorial checks pass.
		evolutionTab.interactable = hero.GetCategory() == HeroCategory.NORMAL_HERO
		                            && hero.GetCurrentStarLevel() < hero.GetHeroType().maxStars
		                            && evolutionUnlocked;
		evolutionTabCanvas.alpha = hero.GetCategory() == HeroCategory.NORMAL_HERO ? 1.0f : 0.0f;
		evolutionTabText.gameObject.SetActive(evolutionUnlocked);
		evolutionTabLocked.SetActive(!evolutionUnlocked);


		// Resets colors that SetupFusionPlus may have tinted to show a preview level gain.
		heroLevel.color = Color.white;
		statsExperienceValueText.color = Color.white;
		statsStrengthValueText.color = Color.white;
	}

	/// <summary>
	/// Switches to the info tab. The fusion selection is dropped, and the plus fields are blanked
	/// again after SetupCommon.
	/// </summary>
	void SetupInfo()
	{
		SetupCommon ();
		SelectedHeroes.Clear ();

		currentHeroInfoPanelTab = HeroInfoPanelTab.INFO;

		statsExperiencePlusSlider.value = 0;
		statsStrengthPlusValueText.text = string.Empty;
		statsTraitsPlusValueText.text = string.Empty;

		EnableContainerForTab (HeroInfoPanelTab.INFO);
	}

	/// <summary>
	/// Each selected trait hero adds exactly one trait level, whatever its own stats. For example,
	/// two trait heroes and one normal hero give 2.
	/// </summary>
	public int GetFusionTraitLevels()
	{
		int traitLevels = 0;
		foreach (Hero hero in SelectedHeroes)
		{
			if (hero.GetCategory () == HeroCategory.TRAIT_HERO)
				++traitLevels;
		}
		return traitLevels;
	}

	/// <summary>
	/// Shows the containers that belong to tabType and hides the rest. Fusion keeps the stats
	/// container so the preview values stay visible next to the fusion controls. The particles are
	/// hidden on every switch.
	/// </summary>
	void EnableContainerForTab(HeroInfoPanelTab tabType)
	{
		fusionParticlesInstance.gameObject.SetActive(false);
		switch (tabType)
		{
			case HeroInfoPanelTab.EVOLUTION:
				statsContainer.SetActive (false);
				evolutionContainer.SetActive (true);
				descriptionContainer.SetActive (false);
				fusionContainer.SetActive (false);
			    sellContainer.SetActive(false);
				break;
			case HeroInfoPanelTab.FUSION:
				statsContainer.SetActive (true);
				evolutionContainer.SetActive (false);
				descriptionContainer.SetActive (false);
				fusionContainer.SetActive (true);
			    sellContainer.SetActive(false);
				break;
			case HeroInfoPanelTab.INFO:
				statsContainer.SetActive (true);
				evolutionContainer.SetActive (false);
				descriptionContainer.SetActive (true);
				fusionContainer.SetActive (false);
			    sellContainer.SetActive(false);
				break;
			case HeroInfoPanelTab.SELL:
		        statsContainer.SetActive(false);
		        evolutionContainer.SetActive(false);
		        descriptionContainer.SetActive(false);
		        fusionContainer.SetActive(false);
		        sellContainer.SetActive(true);
			    break;
		}
	}

	/// <summary>
	/// Sums the xp the focused hero gains from each selected source, as computed by
	/// hero.GetFusionXp. Trait heroes add nothing here because they count as trait levels instead.
	/// </summary>
	public int GetFusionXp()
	{
		int totalXp = 0;
		foreach (Hero sel in SelectedHeroes)
		{
			if (sel.GetCategory() != HeroCategory.TRAIT_HERO)
				totalXp += hero.GetFusionXp(sel);
		}
		return totalXp;
	}

	/// <summary>
	/// Unlike GetFusionXp, every selected hero adds to the coin cost, trait heroes included. An
	/// empty selection costs 0.
	/// </summary>
	int GetFusionCost()
	{
		int totalCost = 0;
		foreach (Hero sel in SelectedHeroes)
		{
			totalCost += hero.GetFusionCost(sel);
		}
		return totalCost;
	}

	/// <summary>
	/// Resets the fusion tab to its idle state: only the start button shows, the pooled preview
	/// cards return to the pool and the info panel is hidden. With SelectedHeroes empty,
	/// SetupFusionPlus shows no gains.
	/// </summary>
	void SetupFusion()
	{
		currentHeroInfoPanelTab = HeroInfoPanelTab.FUSION;

		EnableContainerForTab (HeroInfoPanelTab.FUSION);
		SetupFusionPlus ();
		startFusionButton.gameObject.SetActive (true);
		confirmFusionButton.gameObject.SetActive (false);
		cancelFusionButton.gameObject.SetActive (false);
		ObjectPoolManager.Instance.ResetAllChildren (fusionCardContainer);
		fusionInfoPanel.SetActive (false);
	}

	/// <summary>
	/// Previews the result of fusing the current selection without changing the hero. Levels are
	/// computed with the extra fusion xp and capped at the hero's max level; strength and trait
	/// gains appear as "+" texts, and the coin cost goes on the confirm button.
	/// </summary>
	void SetupFusionPlus()
	{
		int fusionXp = GetFusionXp ();
		int fusionTraitLevels = 0;
		int fusionCost = GetFusionCost ();
		foreach (Hero selectedHero in SelectedHeroes)
		{
			if (selectedHero.GetCategory () == HeroCategory.TRAIT_HERO)
				++fusionTraitLevels;
		}

		int oldLevel = hero.GetLevel(0);
		// GetLevel takes extra xp to add, so this is the level the hero would reach. Min keeps
		// overflowing xp from showing a level past the cap.
		int newLevel = Mathf.Min(hero.GetLevel (fusionXp), hero.GetMaxLevel(0));

		statsExperienceValueText.text = hero.GetLevelRelativeXp (fusionXp).ToString ();
		if (newLevel >= hero.GetMaxLevel (0))
		{
			statsExperienceValueText.text = LocalizationController.instance.Localize ("HeroInfoPanel_MaxLevel");
		}
		else
		{
			// Once the preview stays below max, the denominator is the requirement of the level
			// after the previewed one, not the current one.
			float heroNextLevelRequiredXp = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[newLevel+1].requiredXp;
			statsExperienceValueText.text = statsExperienceValueText.text = string.Format(LocalizationController.instance.Localize ("HeroInfo_Experience_Bar"), hero.GetLevelRelativeXp (fusionXp), heroNextLevelRequiredXp);
		}
		string heroLevelText = LocalizationController.instance.Localize ("HeroInfoPanel_Experience");


		// On a level gain, the level number in the label is wrapped in a color tag and the base
		// bar is emptied, so only the plus bar shows the fill within the new level. For example,
		// 10 to 12 shows an empty base bar and the plus bar's ratio within level 12.
		if (oldLevel < newLevel)
		{
			heroLevelText = heroLevelText.Replace ("{0}", "<color=#EE60FFFF>{0}</color>");
			statsExperienceSlider.value = 0;
		}
		else
		{
			statsExperienceSlider.value = hero.GetXpFillRatio(0);
		}
		statsExperienceLabel.text = string.Format (heroLevelText, newLevel, hero.GetMaxLevel(0));
		statsExperiencePlusSlider.value = hero.GetXpFillRatio(fusionXp);
		heroLevel.text = newLevel.ToString ();
		// Borrows the plus text's color so a previewed level gain matches the "+" strength text.
		heroLevel.color = newLevel > oldLevel ? statsStrengthPlusValueText.color : Color.white;

		int oldSkill = hero.GetSkill (0);
		int newSkill = hero.GetSkill (fusionXp);
		statsStrengthValueText.text = oldSkill.ToString();
		// Shows only the difference. Current strength 120 and preview 135 give "120" with "+15";
		// no gain leaves the plus text empty.
		statsStrengthPlusValueText.text = newSkill > oldSkill ? "+" + (newSkill - oldSkill) : string.Empty;

		statsTraitsPlusValueText.text = fusionTraitLevels > 0 ? string.Format(LocalizationController.instance.Localize("HeroInfoPanel_PlusLevel"), fusionTraitLevels) : string.Empty;

		fusionButtonCostText.text = fusionCost.ToString ();
	}

	/// <summary>
	/// Fills the evolution tab with what the next star would bring: strength gain, new max hero
	/// level, new trait cap and cost. Each block shows only when its value rises. Callers only
	/// reach it for heroes below maxStars, since it reads starProgression at current star plus one.
	/// </summary>
	void SetupEvolution()
	{
		SelectedHeroes.Clear();
		currentHeroInfoPanelTab = HeroInfoPanelTab.EVOLUTION;
		EnableContainerForTab (HeroInfoPanelTab.EVOLUTION);

		// Strength the hero would have at its current level with one more star. The label shows
		// the difference, such as 150 against 120 giving "+30".
		int evolutionStrength = Hero.GetSkill(hero.GetLevel(0), hero.GetCurrentStarLevel() + 1);
		evolutionStrengthContainer.SetActive(evolutionStrength > hero.GetSkill(0));
		evolutionStrengthText.text = "+" + (evolutionStrength - hero.GetSkill(0));

		int curLevelMaxLevel = hero.GetMaxLevel(0);
		int nextLevelMaxLevel = hero.GetMaxLevel(1);
		evolutionMaxHeroLevelContainer.SetActive(nextLevelMaxLevel > curLevelMaxLevel);
		evolutionMaxHeroLevelText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_EvolutionNewMaxLevel"), nextLevelMaxLevel);

		// Only the first trait slot's cap is compared between the current and the next star level.
		int curLevelTraitMaxLevel = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel()].traitMaxLevels[0];
		int nextLevelTraitMaxLevel = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetCurrentStarLevel() + 1].traitMaxLevels[0];
		evolutionMaxTraitLevelContainer.SetActive(nextLevelTraitMaxLevel > curLevelTraitMaxLevel);
		evolutionMaxTraitLevelText.text = string.Format(LocalizationController.instance.Localize("HeroInfoPanel_EvolutionNewMaxLevel"), nextLevelTraitMaxLevel);

		CurrencyBag evolutionCost = hero.GetEvolutionCost();
	    evolutionCostDisplay.Set(evolutionCost);
	    // The button can be pressed only when the player's currency bag passes IsHigher for the
	    // cost. The preview stars use the same flag as their last argument.
	    evolutionButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.IsHigher(evolutionCost));
	    evolutionButtonStarContainer.Set(hero.GetCurrentStarLevel() + 1, hero.GetHeroType().maxStars, evolutionButton.interactable);
    }

    /// <summary>
    /// Computes what selling the focused hero returns, by category. Normal heroes give coins from
    /// base price, star factor and level, and, for types with more than 2 max stars, badge
    /// materials. XP heroes give a price from the star progression entry for their maxStars. Trait
    /// heroes give a flat price. Any other category returns an empty bag.
    /// </summary>
    CurrencyBag GetSellReward()
    {
        var reward = new CurrencyBag();
        if (hero.GetHeroType().category == HeroCategory.NORMAL_HERO)
        {
            var sellXPFactor = 10;
            // The exponent uses integer division by sellXPFactor, so it only steps every 10
            // levels. For example, level 25 gives (24)/10 = 2, so the coins are basePrice +
            // starSellFactor^2 + 24 * heroSellLevelMultiplicative, cast down to int.
            reward.coins = (int) (GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].baseHeroSellPrice + Math.Pow(GameSettingsManager.Instance.GameSettings.heroSettings.starSellFactor, (hero.GetLevel(0) - 1) / sellXPFactor) + (hero.GetLevel(0) - 1) * GameSettingsManager.Instance.GameSettings.heroSettings.heroSellLevelMultiplicative);
	        if (hero.GetHeroType().maxStars > 2)
	        {
		        // Materials listed for the hero's current star level each get the flat badge base
		        // amount.
		        CurrencyBag material = hero.GetHeroType().evolutionMaterial[hero.GetCurrentStarLevel()];
		        foreach (var materialDisplay in material.GetDisplays())
		        {
			        reward.SetFieldAmount(materialDisplay.fieldName, GameSettingsManager.Instance.GameSettings.heroSettings.heroSellBadgeBaseAmount);
		        }
		        
		        // Materials from the star level below get the base amount plus their own amount
		        // scaled by heroSellBadgeFactor. This loop runs second, so for a field listed in
		        // both bags its call is the last one.
		        CurrencyBag previousMaterial = hero.GetHeroType().evolutionMaterial[hero.GetCurrentStarLevel() - 1];
		        foreach (var previousMaterialDisplay in previousMaterial.GetDisplays())
		        {
			        reward.SetFieldAmount(previousMaterialDisplay.fieldName, GameSettingsManager.Instance.GameSettings.heroSettings.heroSellBadgeBaseAmount + (int)(previousMaterialDisplay.amount * GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].heroSellBadgeFactor));
		        }
	        }
        }
        else if (hero.GetHeroType().category == HeroCategory.XP_HERO)
        {
            reward.coins = (int)GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[hero.GetHeroType().maxStars].xpHeroSellPrice;
        }
        else if (hero.GetHeroType().category == HeroCategory.TRAIT_HERO)
        {
            reward.coins = GameSettingsManager.Instance.GameSettings.heroSettings.traitHeroSellPrice;
        }

        return reward;
    }

    /// <summary>
    /// Shows the sell tab with the reward preview. Selling is blocked when RequiredForMininumTeam
    /// reports the hero is needed; SelectedHeroes is cleared just before, so an empty list is
    /// passed.
    /// </summary>
    private void SetupSell()
	{
		SelectedHeroes.Clear();
		currentHeroInfoPanelTab = HeroInfoPanelTab.SELL;
		EnableContainerForTab (HeroInfoPanelTab.SELL);

        sellLootDisplayContainer.Set(GetSellReward().GetDisplays());
        sellHeroText.text = LocalizationController.instance.Localize("HeroInfoPanel_SellDescription");
        sellHeroButtonText.text = LocalizationController.instance.Localize("HeroInfoPanel_SellButton");
        sellTitle.text = LocalizationController.instance.Localize("HeroInfoPanel_SellTitle");
        sellReturnTitle.text = LocalizationController.instance.Localize("HeroInfoPanel_SellTitleReturn");
        confirmSellButton.SetInteractable(!hero.RequiredForMininumTeam(SelectedHeroes));
	}
	#region Fusion
	/// <summary>
	/// Enters fusion selection mode: the line switches to multi select, the cancel button and hint
	/// appear, and the particles show around the portrait. The line scrolls to its last hero.
	/// </summary>
	public void StartFusionClicked()
	{
		startFusionButton.gameObject.SetActive (false);
		cancelFusionButton.gameObject.SetActive (true);
		fusionInfoPanel.gameObject.SetActive (true);
		fusionInfoText.text = LocalizationController.instance.Localize ("HeroInfoPanel_SelectHeroesForFusion");
		HeroSelectionLine.Instance.Init (HeroSelectionLine.HeroSelectionType.FUSION_MULTI_SELECT, this, hero, gameObject, true);

		HeroSelectionLine.Instance.ScrollSmoothlyToHero(HeroSelectionLine.Instance.HeroInventory[HeroSelectionLine.Instance.HeroInventory.Count-1]);

		fusionParticlesInstance.gameObject.SetActive(true);
	}

	/// <summary>
	/// Leaves selection mode without fusing and returns the line to single selection on the focused
	/// hero. SelectedHeroes is left as it is, which is empty whenever the cancel button is visible.
	/// </summary>
	public void CancelFusionClicked()
	{
		cancelFusionButton.gameObject.SetActive (false);
		startFusionButton.gameObject.SetActive (true);

		fusionInfoPanel.gameObject.SetActive (false);
		HeroSelectionLine.Instance.Init (HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
		HeroSelectionLine.Instance.ScrollSmoothlyToHero(hero);

		fusionParticlesInstance.gameObject.SetActive(false);
	}

	/// <summary>
	/// Callback from ConfirmFusionPanel. A confirmed warning adds the hero as a source; a refusal
	/// deselects it in the line. In both cases the overlay and selection line that HeroSelected hid
	/// for the warning are shown again.
	/// </summary>
	private void HeroSelectionPostWarning(bool confirmed, Hero selected)
	{
		if (confirmed)
		{
			AddHeroToFusionList (selected);
		}
		else
		{
			HeroSelectionLine.Instance.Deselect (selected);
		}
		CommonUi.Instance.SwitchOverlay (gameObject, true);
		HeroSelectionLine.Instance.gameObject.SetActive (true);
		HeroSelectionLine.Instance.UpdateUI ();
	}

	/// <summary>
	/// Adds a fusion source and refreshes the counter text, cost, preview cards and stat preview.
	/// With at least one source, the confirm button replaces the cancel button.
	/// </summary>
	private void AddHeroToFusionList(Hero selected)
	{
		SelectedHeroes.Add (selected);
		fusionInfoText.text = string.Format(LocalizationController.instance.Localize ("HeroInfoPanel_NbHeroesSelected"), SelectedHeroes.Count);
		fusionButtonCostText.text = GetFusionCost ().ToString();
		cancelFusionButton.gameObject.SetActive (false);
		confirmFusionButton.gameObject.SetActive (true);
		SetupFusionCards ();
		SetupFusionPlus ();
	}

	/// <summary>
	/// Handles a pick from the selection line according to the active tab. Outside fusion
	/// selection, the pick becomes the focused hero and the tab is redrawn. Heroes that cannot use
	/// the evolution or fusion tab are shown on INFO instead.
	/// </summary>
	public void HeroSelected(Hero selected)
	{
		switch (currentHeroInfoPanelTab)
		{
			case HeroInfoPanelTab.INFO:
				hero = selected;
				SetupCommon ();
				SetupInfo ();
				break;
			case HeroInfoPanelTab.EVOLUTION:
				// A hero already at maxStars has nothing to evolve, so it opens on the info tab.
				if (selected.GetCurrentStarLevel () >= selected.GetHeroType ().maxStars)
				{
					Open (selected, HeroInfoPanelTab.INFO);
				}
				else
				{
					hero = selected;
					SetupCommon ();
					SetupEvolution ();
				}
				break;
			case HeroInfoPanelTab.FUSION:
				// A visible start button means no fusion selection is running, so the pick changes
				// the focused hero instead of adding a source.
				if (startFusionButton.gameObject.activeSelf)
				{
					hero = selected;
					if (selected.GetCategory () == HeroCategory.NORMAL_HERO)
					{
						SetupCommon ();
						SetupFusion ();
					}
					else
					{
						Open (hero, HeroInfoPanelTab.INFO);
					}
				}
				else
				{
					// The checks run in order and only the first match raises a warning. For
					// example, a level 60 hero whose type has 3 max stars warns about RARITY, not
					// LEVEL.
					ConfirmFusionPanel.ConfirmFusionWarning? warning = null;
					if (selected.GetHeroType().category == HeroCategory.TRAIT_HERO)
						warning = ConfirmFusionPanel.ConfirmFusionWarning.TRAIT;
					else if (selected.GetHeroType().maxStars >= 3)
						warning = ConfirmFusionPanel.ConfirmFusionWarning.RARITY;
					else if (selected.GetLevel(0) >= 50)
						warning = ConfirmFusionPanel.ConfirmFusionWarning.LEVEL;
					else if (selected.IsMaxed())
						warning = ConfirmFusionPanel.ConfirmFusionWarning.CAP;
					else if(selected.data.active)
						warning = ConfirmFusionPanel.ConfirmFusionWarning.ACTIVE;

					if (warning.HasValue)
					{
						// The panel is hidden while the warning shows; HeroSelectionPostWarning
						// reopens the overlay when the player answers.
						gameObject.SetActive (false);
						ConfirmFusionPanel.Instance.PopWarning (selected, warning.Value,
																  HeroSelectionPostWarning);
					}
					else
						AddHeroToFusionList (selected);
				}
				break;
			case HeroInfoPanelTab.SELL:
				hero = selected;
				SetupCommon();
				SetupSell();
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Only fusion selection mode reacts to deselection; the other tabs and fusion idle mode ignore
	/// it. Removing the last source brings back the cancel button and the initial hint.
	/// </summary>
	public void HeroDeselected(Hero deselected)
	{
		switch (currentHeroInfoPanelTab)
		{
			case HeroInfoPanelTab.INFO:       
			case HeroInfoPanelTab.EVOLUTION: 
			case HeroInfoPanelTab.SELL:
				break;
			case HeroInfoPanelTab.FUSION:
				if (!startFusionButton.gameObject.activeSelf)
				{
					SelectedHeroes.Remove (deselected);
					fusionButtonCostText.text = GetFusionCost().ToString();
					if (SelectedHeroes.Count == 0)
					{
						cancelFusionButton.gameObject.SetActive (true);
						confirmFusionButton.gameObject.SetActive (false);
						fusionInfoText.text = LocalizationController.instance.Localize ("HeroInfoPanel_SelectHeroesForFusion");
					}
					else
					{
						fusionInfoText.text = string.Format(LocalizationController.instance.Localize ("HeroInfoPanel_NbHeroesSelected"), SelectedHeroes.Count);
					}
					SetupFusionCards ();
					SetupFusionPlus ();
				}
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Rebuilds the row of pooled preview cards for the current sources. Cards are anchored
	/// bottom-left and placed along x.
	/// </summary>
	private void SetupFusionCards()
	{
		ObjectPoolManager.Instance.ResetAllChildren (fusionCardContainer);
		RectTransform rt = fusionCardContainer.GetComponent<RectTransform> ();
		for (int i = 0; i < SelectedHeroes.Count; i++)
		{
			var card = ObjectPoolManager.Instance.Get (HeroSelectionLine.Instance.heroCardPrefab.gameObject).GetComponent<HeroCard>();
			card.UpdateUI (SelectedHeroes[i], HeroCard.HeroCardType.FUSION_PREVIEW, false, false);
			card.transform.SetParent (fusionCardContainer, false);
			RectTransform cardRt = card.GetComponent<RectTransform>();
			cardRt.pivot = Vector2.zero;
			cardRt.anchorMin = Vector2.zero;
			cardRt.anchorMax = Vector2.zero;
			// Spreads the cards across the container width minus one 90 px card, but at most 100
			// px apart. With width 400 and 3 cards, slot 1 gives min(155, 100) = 100 and slot 2
			// gives min(310, 200) = 200. A single card sits at 0.
			float posX = SelectedHeroes.Count == 1 ? 0 : (rt.rect.width - 90f) * i / (SelectedHeroes.Count - 1);
			posX = Math.Min(posX, 100 * i);
			cardRt.anchoredPosition = new Vector2(posX, 0);
			cardRt.sizeDelta = new Vector2(90f, 90f);
		}
	}

	/// <summary>
	/// Pays and evolves locally first, then redraws. If the hero reached maxStars it moves to the
	/// info tab, because SetupEvolution reads the next star's settings. The server request and star
	/// animation then run as coroutines on SceneController, so they run even if this panel is later
	/// deactivated.
	/// </summary>
	public void EvolutionClicked()
	{
		CurrencyBag cost = hero.GetEvolutionCost();
		if (!PlayerDataManager.Instance.CurrencyBag.IsHigher(cost))
		{
			// Guards against a click that arrives when the player cannot afford the cost. Nothing
			// is paid or changed before this throw.
			throw new TitanException ("Not enough resources", -1);
		}
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.HERO_EVOLUTION, false);
		
		hero.EvolveLocal ();
		SetupCommon ();
		if (hero.GetCurrentStarLevel () < hero.GetHeroType ().maxStars)
		{
			SetupEvolution ();
			
		}
		else
		{
			Open (hero, HeroInfoPanelTab.INFO);
		}
		HeroSelectionLine.Instance.UpdateUI ();
		SceneController.Instance.StartCoroutine (EvolutionInternal ());
	    SceneController.Instance.StartCoroutine(PlayEvolutionAnimation());
	}

	/// <summary>
	/// Runs when the sell confirm window is accepted. It credits the reward locally, starts the
	/// server request, removes the hero from the line and the ship, and moves focus to a
	/// neighbouring hero.
	/// </summary>
	private void SellConfirmed()
	{
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		
		var reward = GetSellReward();
		var soldHeroTypeId = hero.GetHeroType().heroTypeId;
		PlayerDataManager.Instance.WinResourcesLocal(reward, CurrencySource.SELLING_HEROES, false);
        // Picks the neighbour before removal. After the sold hero is removed, the same index
        // points to the next hero. If the sold hero was last, it moves back one slot: in a 5-hero
        // list, selling index 4 gives index 3, the previous hero.
        var heroPosInList = HeroSelectionLine.Instance.HeroInventory.FindIndex(heroes => heroes.GetHeroId().Equals(hero.GetHeroId(), StringComparison.Ordinal));
        if (heroPosInList + 1 >= HeroSelectionLine.Instance.HeroInventory.Count)
        {
               heroPosInList = HeroSelectionLine.Instance.HeroInventory.Count - 2;
        }

        // StartCoroutine runs SellInternal up to its first yield at once, so the URL is built from
        // the sold hero's id before HeroSelected below replaces `hero`.
        SceneController.Instance.StartCoroutine(SellInternal());
		
		HeroSelectionLine.Instance.HeroInventory.Remove(hero);
		SceneController.Instance.PlayerShip.RemoveActiveHero(hero);
        SelectedHeroes.Clear();

        HeroSelectionLine.Instance.ClearSelection();
        HeroSelected(HeroSelectionLine.Instance.HeroInventory[heroPosInList]);
        HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, HeroSelectionLine.Instance.HeroInventory[heroPosInList], gameObject, true);
        HeroSelectionLine.Instance.UpdateUI();
        SetupCommon();

		Analytics.HeroSelling(soldHeroTypeId, new Loot { currency = reward });
	}

	/// <summary>
	/// Restores the overlay and reselects the same hero on the sell tab after the confirm window is
	/// dismissed.
	/// </summary>
	private void SellCanceled()
	{
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		SelectedHeroes.Clear();
		HeroSelectionLine.Instance.ClearSelection();
		HeroSelected(hero);
		HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, this, hero, gameObject, true);
		SetupCommon();
	}

    public void SellClicked()
	{
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Sell_Title"), LocalizationController.instance.Localize("Confirm_Sell_Text"), SellConfirmed, SellCanceled);
	}

	/// <summary>
	/// Sends the evolution request for the focused hero. The local evolution is already applied, so
	/// a failed answer triggers a message, a full resync of player data and inventory, closed
	/// overlays and a thrown TitanException.
	/// </summary>
	private IEnumerator EvolutionInternal()
	{
		string url = string.Format(Properties.instance.urls.client.heroes.evolution, hero.GetHeroId());
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Evolution_Failed"));
			PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
			HeroSelectionLine.Instance.SyncHeroInventory(0);
			CommonUi.Instance.CloseAllOverlays();
			throw new TitanException ("Hero evolution failed", -1);
		}
	}

	/// <summary>
	/// Sell counterpart of EvolutionInternal. On failure it resyncs and hides this panel instead of
	/// closing all overlays.
	/// </summary>
	private IEnumerator SellInternal()
	{
		string url = string.Format(Properties.instance.urls.client.heroes.sell, hero.GetHeroId());
		TitanWWW www = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Sell_Failed"));
			PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
			HeroSelectionLine.Instance.SyncHeroInventory(0);
		    gameObject.SetActive(false);
			throw new TitanException ("Hero Selling failed", -1);
		}
	}

	/// <summary>
	/// Fusion costs coins only. If the player can pay, the request starts and the fusion applies
	/// locally. Otherwise the missing part is converted to gems and offered through the premium
	/// panel, which answers through PremiumPaymentConfirmed or PremiumPaymentCancelled.
	/// </summary>
	public void ConfirmFusionClicked()
	{
		CurrencyBag cost = new CurrencyBag();
		cost.coins = GetFusionCost();
		
		if (PlayerDataManager.Instance.CanPay(cost))
		{
			// The coroutine must start before FusionLocal. It reads SelectedHeroes and `hero`
			// before its first yield, and FusionLocal clears SelectedHeroes.
			SceneController.Instance.StartCoroutine(FusionInternal(false));
			FusionLocal(cost);
		}
		else
		{
			var missingResources = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(cost, CurrencySink.HERO_FUSION);
			var validResources = new CurrencyBag(cost);
			validResources.Remove(missingResources);
			BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FusionTitle"), LocalizationController.instance.Localize("ConfirmPremium_FusionMessage"), missingResources.gems, validResources, this, CurrencySink.HERO_FUSION);
		}
	}

	/// <summary>
	/// Posts the fusion to the regular or premium endpoint, depending on useGems. On success the
	/// hero's data is replaced by the server's answer and the header is redrawn. Trait icons whose
	/// level differs from the levels held when the request started then briefly bounce.
	/// </summary>
	private IEnumerator FusionInternal(bool useGems)
	{
		// Keeps its own reference so the result is applied to the hero that was fused even if the
		// player focuses another hero during the request.
		var fusedHero = hero;
		var traitLevelsBeforeFusion = fusedHero.data.traitLevels;

		var sourceIds = new List<string>();
		foreach (var sel in SelectedHeroes)
		{
			sourceIds.Add(sel.GetHeroId());
		}
		var postData = new FusionPostData
		               {
			               sourceHeroIDs = sourceIds.ToArray(),
			               destinationHeroID = fusedHero.GetHeroId()
		               };

		string url = useGems
					 ? Properties.instance.urls.client.heroes.fusionWithPremium
					 : Properties.instance.urls.client.heroes.fusion;

		TitanWWW www = new TitanWWW(url, postData);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (!www.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fusion_Failed"));
			PlayerDataManager.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
			HeroSelectionLine.Instance.SyncHeroInventory(0);
			// The local fusion already recomputed trait levels, so they are recomputed again here
			// alongside the inventory resync.
			fusedHero.UpdateTraitLevels();
			CommonUi.Instance.CloseAllOverlays();
			throw new TitanException ("Hero fusion failed", -1);
		}

		var newData = JsonConvert.DeserializeObject<Hero.HeroData>(www.answer.text);
		fusedHero.data = newData;
		fusedHero.ResetPower();
		SetupCommon();

		// Animates only when the panel is still open on the fused hero. Each changed icon scales
		// to 1.8 over 0.3 s, then back to 1 over the next 0.3 s.
		if (gameObject.activeSelf && hero == fusedHero)
		{
			float timeAnimation = 0.6f;
			for (int i = 0; i < fusedHero.data.traitLevels.Length; i++)
			{
				if (traitLevelsBeforeFusion[i] != fusedHero.data.traitLevels[i])
				{
					LeanTween.scale(statsTraitsIcons[i].gameObject, Vector3.one * 1.8f, timeAnimation / 2.0f).setEase(LeanTweenType.easeInOutBounce);
					LeanTween.scale(statsTraitsIcons[i].gameObject, Vector3.one, timeAnimation / 2.0f).setEase(LeanTweenType.easeInOutBounce).setDelay(timeAnimation / 2.0f);
				}
			}
		}
	}

	/// <summary>
	/// Called by the premium panel after the player accepts paying the shortfall in gems. The local
	/// cost takes all current coins plus the confirmed gems. Overlay and selection line are
	/// restored before the fusion runs, in the same order as ConfirmFusionClicked.
	/// </summary>
	public void PremiumPaymentConfirmed(CurrencyBag gemCost)
	{
		if (fusionTab.isOn)
		{
			CurrencyBag cost = new CurrencyBag();
			cost.coins = PlayerDataManager.Instance.Coins;
			cost.gems = gemCost.gems;
			CommonUi.Instance.SwitchOverlay(gameObject, true);
			HeroSelectionLine.Instance.gameObject.SetActive(true);
			SceneController.Instance.StartCoroutine(FusionInternal(true));
			FusionLocal(cost);
		}
		else
		{
			// Reaching this without the fusion tab on has no defined payment to apply, so it
			// throws.
			throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Applies a fusion locally: pays, removes each source from the line inventory and the ship's
	/// active heroes, logs analytics, then grants the fusion xp. GainXp must run before
	/// SelectedHeroes.Clear, because GetFusionXp sums over that list. Afterwards the tab returns to
	/// idle and the line back to single selection on the fused hero.
	/// </summary>
	private void FusionLocal(CurrencyBag cost)
	{
		fusionContainer.GetComponent<AudioSource>().Play();
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.HERO_FUSION, false);
		foreach (var sel in SelectedHeroes)
		{
			HeroSelectionLine.Instance.HeroInventory.Remove(sel);
			Analytics.HeroFusedAway(sel.GetFusionType(), sel.GetHeroType().maxStars);
			SceneController.Instance.PlayerShip.RemoveActiveHero(sel);
		}

		Analytics.HeroFusion(hero.GetHeroType().heroTypeId, SelectedHeroes, cost);

		hero.GainXp(GetFusionXp());
		hero.UpdateTraitLevels();
		SelectedHeroes.Clear();
		SetupFusion();

		fusionParticlesInstance.gameObject.SetActive(false);

		HeroSelectionLine.Instance.ClearSelection();
		HeroSelectionLine.Instance.UpdateUI(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION);
		HeroSelectionLine.Instance.ScrollSmoothlyToHero(hero);
		PlayerAvatar.Instance.UpdatePlayerInfos();
		// When fusion brings a hero to its level cap while it can still evolve, a dialog plays
		// once. A PlayerPrefs flag stops it from playing again.
		if (hero.GetLevel(0) >= hero.GetMaxLevel(0) && hero.GetHeroType().maxStars > hero.GetCurrentStarLevel())
		{
			var heroCappedDialog = PlayerPrefs.GetString("DialogHeroCapped", "false");
			if (heroCappedDialog == "false")
			{
				DialogController.Instance.PlayDialog("DIALOG_HERO_CAPPED", Properties.instance.characters.luna);
				PlayerPrefs.SetString("DialogHeroCapped", "true");
			}
			
		}
	}

	/// <summary>
	/// The premium panel hid this overlay; declining only brings it back, with the selection and
	/// cost unchanged.
	/// </summary>
	public void PremiumPaymentCancelled()
	{
		CommonUi.Instance.SwitchOverlay(gameObject, true);
		HeroSelectionLine.Instance.gameObject.SetActive(true);
	}
	#endregion

	public void CloseClicked()
	{
		CommonUi.Instance.CloseAllOverlays ();
	}

	public void HelpClicked()
	{
		CommonUi.Instance.ShowRules("HeroInfo_FusionRules", LocalizationController.instance.Localize("HeroInfo_FusionRulesTitle"), HelpClosed);
	}

	/// <summary>
	/// Restores this overlay and the selection line after the rules window closes.
	/// </summary>
	void HelpClosed()
	{
		CommonUi.Instance.SwitchOverlay (gameObject, true);
		HeroSelectionLine.Instance.gameObject.SetActive (true);
	}
    /// <summary>
    /// Animates the star gained by evolution. The star at index currentStarLevel - 1 is the new
    /// one, since this starts after EvolveLocal. It hides the star, waits 0.6 s, spawns particles
    /// at its center, then fades it in while shrinking it from starAnimationStartScale to 1.
    /// </summary>
    private IEnumerator PlayEvolutionAnimation()
    {
	    var star = heroStarContainer.transform.GetChild(hero.GetCurrentStarLevel() - 1).GetComponent<Image>();
	    star.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
	    GameObject legendaryGlow = null;
	    if (hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY)
	    {
		    legendaryGlow = star.transform.Find("Legendary/Glow").gameObject;
		    legendaryGlow.SetActive(false);
	    }
	    transform.Find("HeroContainer").GetComponent<AudioSource>().Play();
        yield return new WaitForSeconds(0.6f);
        ParticleSystem ps = Instantiate(starAnimationPrefab);
	    // The particle object removes itself one second after its duration ends.
	    Destroy(ps.gameObject, ps.duration + 1.0f);
	    ps.transform.SetParent(star.transform.parent.parent);
        var corners = new Vector3[4];
        star.GetComponent<RectTransform>().GetWorldCorners(corners);
	    var pos = Vector3.zero;
	    // The average of the four world corners is the star's center, where the particles are
	    // placed.
	    foreach (var corn in corners)
	    {
			pos += corn / 4f;
	    }
	    
	    ps.transform.position = pos;
        float startTime = Time.time;
        float ratio = (Time.time - startTime) / starAnimationDuration;
        
        // Steps about every 0.01 s using real elapsed time. With starAnimationStartScale 2 and
        // ratio 0.5, the scale is 2 + 0.5 * (1 - 2) = 1.5. The last values are set exactly after
        // the loop, since ratio can pass 1 between steps.
        while (ratio < 1.0f)
        {
            yield return new WaitForSeconds(0.01f);
            star.color = new Color(1.0f, 1.0f, 1.0f, ratio);
            float scale = starAnimationStartScale + ratio * (1.0f - starAnimationStartScale);
            star.transform.localScale = new Vector3(scale, scale, scale);
            ratio = (Time.time - startTime) / starAnimationDuration;
        }
		star.color = Color.white;
	    star.transform.localScale = Vector3.one;
	    if (legendaryGlow != null)
	    {
		    // The legendary glow returns only once the star is fully shown.
		    legendaryGlow.SetActive(true);
	    }
    }

    /// <summary>
    /// Unity can call OnEnable before Init has run, in which case SelectedHeroes is still null.
    /// </summary>
    void OnEnable()
	{
		if (SelectedHeroes != null) // this way, we make sure that the preview cards aren't vanishing when we enable and disable the hero info panel (useful for evolution)
		{
			SetupFusionCards ();
		}
	}

}
