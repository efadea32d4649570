/*
 * Runs the hero evolution mini-tutorial as a chain of steps, each attaching a listener or dialog
 * callback that starts the next one. Init starts a coroutine that waits for auto popups, fetches
 * loot and a hero id from the server, waits for the build scene, grants the loot and locks most
 * buttons. One reused arrow then leads the player from the gacha button through a multi-pull, back
 * home, into the commander panel and onto the evolution button. A closing dialog ends in
 * Destroy(this). Every locked TitanButton is recorded in disabledButtons so OnDestroy can unlock
 * what is still recorded, together with the overlays and tabs the steps turned off.
 */
using UnityEngine;
using System.Collections;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine.UI;

public class EvolutionTutorial : MonoBehaviour {	
	#region mData
	/// <summary>
	/// Set by Init and cleared in OnDestroy, so it is non-null only while a tutorial run is alive.
	/// </summary>
	public static EvolutionTutorial Instance { get; private set; }

	public Transform arrowPrefab;
	/// <summary>
	/// Switched to true once the player reaches the multi-pull button in the gacha preview; nothing
	/// in this class sets it back.
	/// </summary>
	public bool useSpecialGachaCall = false;

	/// <summary>
	/// One arrow instance is reused for every step. It is reparented onto the current target with
	/// worldPositionStays false, so it keeps its local offset relative to each new button, and it
	/// is detached to the scene root between targets.
	/// </summary>
	private Transform arrow;

	/// <summary>
	/// Holds every button DisableButton locked that EnableButton has not yet unlocked, and
	/// OnDestroy re-enables whatever is left. A button locked twice appears twice, and EnableButton
	/// removes only one entry.
	/// </summary>
	private List<TitanButton> disabledButtons = new List<TitanButton>();

	/// <summary>
	/// Hero id returned by the server; HeroInfoPanelOpened looks it up in the inventory and throws
	/// if it is absent.
	/// </summary>
	private string toEvolveId;
	#endregion

	#region mMethods
	public void Init()
	{
		Instance = this;
		Analytics.DeltaTrackMiniTutorial("evoStart");
		// The coroutine runs on SceneController rather than on this component, so it belongs to
		// SceneController's lifetime and is not stopped when this component's GameObject is
		// deactivated.
		SceneController.Instance.StartCoroutine(InitDelayed());
	}

	private IEnumerator InitDelayed()
	{
		// Wait a bit.
		while(!CommonUi.Instance.AutoPopDone())
		{
			yield return new WaitForEndOfFrame();
		}

		// Request from server.
		TitanWWW www = new TitanWWW(Properties.instance.urls.client.heroes.evolutionTutorial, null, false, false);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if(!www.answer.isSuccess)
		{
			ErrorWindow.PopError("Error in evolution tutorial", -1);
			// Throwing inside the iterator ends this coroutine, so no loot is granted, no button
			// is locked and the dialog never plays.
			throw new TitanException("Error in evolution tutorial", -1);
		}

		// The reply JSON is read into ServerAnswer: the loot to grant and the id of the hero to
		// evolve.
		ServerAnswer answer = JsonConvert.DeserializeObject<ServerAnswer>(www.answer.text);
		toEvolveId = answer.toEvolveId;

		// Wait until we're in build scene.
		while(SceneController.Instance.CurrentScene != Scene.BUILD)
		{
			yield return new WaitForEndOfFrame();
		}

		// Win loot.
		PlayerDataManager.Instance.WinLootLocal(answer.loot, CurrencySource.EVOLUTION_TUTORIAL);
		PlayerDataManager.Instance.EvolutionTutorialDone = true;

		// Create arrow.
		arrow = GameObject.Instantiate(Properties.instance.tutorialArrowPrefab).transform;
		// Detached to the scene root until the supplies dialog ends and DialogSuppliesDone parents
		// it to the gacha button.
		arrow.SetParent(null, false);

		// Disable buttons.
		disabledButtons = new List<TitanButton>();
		// Only the gacha button stays usable on the build screen. CommanderButton is unlocked
		// again in BuildSceneLoaded.
		DisableButton(BuildUi.Instance.transform.Find("MapButton"));
		DisableButton(BuildUi.Instance.transform.Find("CommanderButton"));
		DisableButton(BuildUi.Instance.transform.Find("BuildButton"));

		foreach (Transform button in CommonUi.Instance.MiscButtons.transform)
		{
			DisableButton(button);
		}

		foreach (Transform button in CommonUi.Instance.AllianceButtons.transform)
		{
			DisableButton(button);
		}

		// The true argument also collects buttons on inactive children, so buttons that are hidden
		// right now are locked too.
		foreach (TitanButton button in ResourcesPanel.Instance.GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(button);
		}

		// Can't fade out.
		DisableButton(CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>());

		// Disable overlay.
		BuildUi.Instance.WorldInput.enabled = false;

        // Play dialog.
		DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_SUPPLIES", Properties.instance.characters.luna, DialogSuppliesDone, true, false);
	}

	private void DialogSuppliesDone()
	{
		// Add listener to gacha button
		Transform gachaButton = BuildUi.Instance.transform.Find("GachaButton");
		// The click only takes the arrow off in GachaButtonClicked; the real next step waits for
		// the gacha scene to load.
		gachaButton.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, GachaButtonClicked);

		arrow.SetParent(gachaButton, false);

		// Add scene listeners
		gameObject.AddComponent<TutoSceneListener>().Init(Scene.GACHA, string.Empty, GachaLoaded);
	}

	private void GachaButtonClicked(Object sender, string message)
	{
		Destroy(sender);
		// The arrow is taken off the build-screen button while the gacha scene loads.
		arrow.SetParent(null, false);
	}

	private void GachaLoaded(Object sender, string message)
	{
		Destroy(sender);

		Transform normalButton = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
		arrow.SetParent(normalButton, false);

		// Disable gacha buttons.
		DisableButton(GachaUi.Instance.transform.Find("HomeButton"));

		// The premium panel, premium grid and event grid are locked, so only the normal gacha
		// stays reachable; inactive children are included.
		List<TitanButton> gachaButtons = new List<TitanButton>();
		gachaButtons.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
		gachaButtons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
		gachaButtons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));

		foreach (TitanButton button in gachaButtons)
		{
			DisableButton(button);
		}

		// Disable overlay.
		GachaUi.Instance.GachaSelectionInstance.enabled = false;

		// Add listener on normal gacha button.
		arrow.SetParent(null, false);
		Transform normalGacha = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
		arrow.SetParent(normalGacha, false);
		// This step advances when the gacha preview object becomes enabled, not on a click.
		GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>().Init(string.Empty, NormalGachaOpened);
	}

	private void NormalGachaOpened(Object sender, string message)
	{
		Destroy(sender);

		// Disable preview buttons.
		DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton"));
		// With close and single-pull locked, the multi-pull button is the only way out of the
		// preview.
		DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton"));

		// Add listener on X10 button.
		Transform multiButton = GachaUi.Instance.GachaPreviewInstance.transform.Find("MultiButton");
		arrow.SetParent(multiButton, false);
		multiButton.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, MultiGachaClicked);

		useSpecialGachaCall = true;
	}

	private void MultiGachaClicked(Object sender, string message)
	{
		Destroy(sender);

		// Add listener on OK button.
		Transform okButton = GachaUi.Instance.transform.Find("RewardRecap/OkButton");
		arrow.SetParent(okButton, false);
		okButton.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, GachaDone);

		// Disable multi button.
		DisableButton(GachaUi.Instance.transform.Find("RewardRecap/MultiButton"));
	}

	private void GachaDone(Object sender, string message)
	{
		Destroy(sender);

		// GachaUi stays disabled while the post-gacha dialog plays and is re-enabled in OnDestroy.
		GachaUi.Instance.enabled = false;

		DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_POSTGACHA", Properties.instance.characters.luna, DialogPostGachaDone, true, false);
	}

	private void DialogPostGachaDone()
	{
		Transform homeButton = GachaUi.Instance.transform.Find("HomeButton");
		// HomeButton was locked in GachaLoaded; EnableButton also drops it from disabledButtons.
		EnableButton(homeButton);
		arrow.SetParent(homeButton, false);

		// Add listener on build scene.
		gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, string.Empty, BuildSceneLoaded);
	}

	private void BuildSceneLoaded(Object sender, string message)
	{
		Destroy(sender);

		// Disable gacha button.
		DisableButton(BuildUi.Instance.transform.Find("GachaButton"));

		// Target commander button.
		Transform commanderButton = BuildUi.Instance.transform.Find("CommanderButton");
		EnableButton(commanderButton);
		arrow.SetParent(commanderButton, false);
		commanderButton.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, HeroInfoPanelOpened);
	}

	private void HeroInfoPanelOpened(Object sender, string message)
	{
		Destroy(sender);

		// Get hero to evolve.
		Hero toEvolve = null;
		// Linear search for the server-chosen hero; the first match wins.
		List<Hero> heroInventory = HeroSelectionLine.Instance.HeroInventory;
		foreach(Hero hero in heroInventory)
		{
			if(hero.GetHeroId() == toEvolveId)
			{
				toEvolve = hero;
				break;
			}
		}

		// Can't find hero in inventory to evolve.
		if(toEvolve == null){
			throw new TitanException("Can't find hero to evolve : " + toEvolveId, -1);
		}

		// Force the info panel to be open.
		Hero selected = heroInventory[0];
		HeroInfoPanel.Instance.Open(selected, HeroInfoPanel.HeroInfoPanelTab.INFO);
		HeroSelectionLine.Instance.Init(HeroSelectionLine.HeroSelectionType.SINGLE_SELECTION, HeroInfoPanel.Instance, selected, HeroInfoPanel.Instance.gameObject);

		// Disable close button.
		DisableButton(HeroInfoPanel.Instance.transform.Find("CloseButton"));

		// Disable all tabs.
		HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = false;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = false;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = false;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = false;

		// Ensure selected hero is the one to evolve.
		if(selected.GetHeroId() == toEvolve.GetHeroId())
		{
			// Already selected : fake-call hero selected
			ToEvolveSelected(null, string.Empty);
		}
		else
		{
			// Select hero to evolve
			SelectToEvolve(toEvolve);
		}
	}

	private void SelectToEvolve(Hero toEvolve)
	{
		// Disable everything in the hero selection line.
		foreach(TitanButton button in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(button);
		}

		// Find card of the hero to evolve
		foreach(HeroCard card in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<HeroCard>(true))
		{
			// Cards of other heroes are skipped; the matching card gets the arrow, a click
			// listener and its TitanButton unlocked again.
			if(card.hero.GetHeroId() != toEvolve.GetHeroId()) continue;
			arrow.SetParent(card.transform, false);
			card.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, ToEvolveSelected);

			EnableButton(card);
		}

		// Make sure first card is aligned.
		HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 0;
	}

	private void ToEvolveSelected(Object sender, string message)
	{
		Destroy(sender);

		// Disable everything in the hero selection line.
		foreach(TitanButton button in HeroSelectionLine.Instance.transform.Find("Content/Grid").GetComponentsInChildren<TitanButton>(true))
		{
			DisableButton(button);
		}

		// Enable toggle on Evolution tab.
		HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = true;
		// Only the Evolution tab is reopened here; OnDestroy reopens the remaining tabs.
		Transform evoTab = HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution");
		arrow.SetParent(evoTab, false);
		evoTab.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, EvolutionTabClicked);
	}

	private void EvolutionTabClicked(Object sender, string message)
	{
		Destroy(sender);

		// Arrow on the evolve button
		Transform evoButton = HeroInfoPanel.Instance.transform.Find("EvolutionContainer/EvolutionButton");
		arrow.SetParent(evoButton, false);
		evoButton.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, EvolutionClicked);
	}

	private void EvolutionClicked(Object sender, string message)
	{
		Destroy(sender);

		// The wait runs on SceneController, like InitDelayed, rather than on this component.
		SceneController.Instance.StartCoroutine(PostEvolutionDialogDelayed());
	}

	private IEnumerator PostEvolutionDialogDelayed()
	{
		arrow.SetParent(null, false);
		// The evolve button is locked for the rest of the run.
		DisableButton(HeroInfoPanel.Instance.transform.Find("EvolutionContainer/EvolutionButton"));
		// The dialog starts only after the star animation's duration has passed.
		yield return new WaitForSeconds(HeroInfoPanel.Instance.starAnimationPrefab.duration);

		DialogController.Instance.PlayDialog("DIALOG_EVOLUTION_POSTEVOLVE", Properties.instance.characters.luna, TutoDone, true, false);
	}

	private void TutoDone()
	{
		// Destroying the component runs OnDestroy, which restores the UI and tracks completion.
		Destroy(this);
	}

	private void DisableButton(Component button)
	{
		// Resolves the TitanButton on the same GameObject, so Transforms and other components
		// found by path can be passed.
		DisableButton(button.GetComponent<TitanButton>());
	}

	private void DisableButton(TitanButton button)
	{
		// The button is recorded before it is locked so OnDestroy can undo it; duplicates are not
		// filtered.
		disabledButtons.Add(button);
		button.SetInteractable(false);
	}

	private void EnableButton(Component button)
	{
		EnableButton(button.GetComponent<TitanButton>());
	}

	private void EnableButton(TitanButton button)
	{
		button.SetInteractable(true);
		// List.Remove drops only the first matching entry.
		disabledButtons.Remove(button);
	}

	public void OnDestroy()
	{
		Instance = null;

		// Re-enable disabled buttons
		foreach (TitanButton titanButton in disabledButtons)
		{
			// Unity's overloaded null check also skips buttons that were destroyed after they were
			// locked.
			if(titanButton != null) titanButton.SetInteractable(true);
		}
		disabledButtons.Clear();

		// The overlay, world input and gacha selection are restored even if this run never got as
		// far as turning them off.
		CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = true;
		BuildUi.Instance.WorldInput.enabled = true;
		GachaUi.Instance.GachaSelectionInstance.enabled = true;

		HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = true;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = true;
		HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = true;

		GachaUi.Instance.enabled = true;

		Analytics.DeltaTrackMiniTutorial("evoFinish");
	}

	public static bool MustDoEvolutionTutorial()
	{   
		// The tutorial runs only after the fusion tutorial is finished and no longer active, while
		// the evolution tutorial is not done and the player meets the level requirement.
		if(!PlayerDataManager.Instance.FusionTutorialDone) return false;
		if(FusionTutorial.Instance != null) return false;
		if(PlayerDataManager.Instance.EvolutionTutorialDone) return false;
		if(PlayerDataManager.Instance.Level < GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel) return false;
		// Skipped when the inventory holds more heroes than the current slot level allows. With 20
		// slots, 21 heroes return false while 20 do not.
		if(HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots) return false;

		// True only if some hero can still gain a star.
		return GetHeroToEvolve() != null;
	}
	#endregion

	/// <summary>
	/// Shape of the evolution tutorial server reply deserialized in InitDelayed.
	/// </summary>
	private class ServerAnswer
	{
		public Loot loot;
		public string toEvolveId;
	}

	#region utilities
	private static Hero GetHeroToEvolve()
	{
		// Get candidates.
		List<Hero> candidates = HeroSelectionLine.Instance.HeroInventory;

		// Take strongest hero.
		candidates.Sort(new Hero.HeroComparer());
		// Reverse flips the comparer's order, so heroes the comparer places last are tried first.
		candidates.Reverse();

		// Find first evolvable one
		Hero heroToEvolve = null;
		int i = 0;
		// The loop returns null once the index passes the end, including on an empty list. It
		// stops at the first hero whose star level is below its type's maxStars: with A at 5 of 5
		// stars then B at 3 of 5, A is skipped and B is returned.
		do
		{
			if(i >= candidates.Count) return null;
			heroToEvolve = candidates[i];
			i++;
		}while(heroToEvolve.GetCurrentStarLevel() >= heroToEvolve.GetHeroType().maxStars);
		return heroToEvolve;
	}
	#endregion
}
