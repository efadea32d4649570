/*
 * Runs a one-time guided fusion tutorial as a chain of callbacks. After fetching loot and a
 * destination hero id from the server, it locks most UI buttons and moves an arrow along a fixed
 * path: the build screen, one normal gacha pull, then the hero panel's fusion tab until a fusion
 * is confirmed. Each step attaches a TutoClickListener, TutoSceneListener or TutoEnableListener
 * whose callback destroys that listener and sets up the next step, so the steps run strictly in
 * order. Every button locked goes into disabledButtons, and OnDestroy unlocks those and restores
 * the hero tabs and world input.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

public class FusionTutorial : MonoBehaviour
{
    /// <summary>
    /// Assigned by Init and set back to null in OnDestroy.
    /// </summary>
    public static FusionTutorial Instance { get; private set; }

    /// <summary>
    /// Shape of the fusionTutorial response read by Newtonsoft.Json: the loot granted at the start
    /// and the id of the hero the player must fuse into.
    /// </summary>
    class ServerAnswer
    {
        public Loot loot;
        public string fusionDestinationId;
    }

    /// <summary>
    /// Set to true by NormalGachaClicked just before the single pull button is armed; this class
    /// never sets it back to false.
    /// </summary>
    public bool useSpecialGachaCall;
    public Transform arrowPrefab;

    /// <summary>
    /// One arrow instance reparented onto each target in turn; passing false to SetParent keeps its
    /// local offset, so it sits at the same relative spot on every target.
    /// </summary>
    private Transform arrow;
    /// <summary>
    /// Every button this component locked, kept so OnDestroy can unlock them; DisableButton does
    /// not check for duplicates, so a button can appear twice.
    /// </summary>
    private List<TitanButton> disabledButtons = new List<TitanButton>();
    /// <summary>
    /// Hero ids present right after the starting loot is granted; FusionStarted compares against it
    /// to find a hero that arrived later.
    /// </summary>
    private List<string> startingHeroIds;
    private string fusionDestinationId;

    public void Init()
    {
        Instance = this;
        // The coroutine is started on SceneController, so its lifetime follows that object rather
        // than this component.
        SceneController.Instance.StartCoroutine(InitDelayed());
        Analytics.DeltaTrackMiniTutorial("fusionStart");
    }

    private IEnumerator InitDelayed()
    {
        // Waits until CommonUi reports its automatic popups are done before contacting the server.
        while (!CommonUi.Instance.AutoPopDone())
        {
            yield return new WaitForEndOfFrame();
        }

        TitanWWW www = new TitanWWW(Properties.instance.urls.client.heroes.fusionTutorial);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure, the exception ends the coroutine before any button is locked.
        // disabledButtons is then still empty.
        if (!www.answer.isSuccess)
        {
            ErrorWindow.PopError("Error in fusion tutorial");
            throw new TitanException("Error in fusion tutorial");
        }

        ServerAnswer sa = JsonConvert.DeserializeObject<ServerAnswer>(www.answer.text);
        fusionDestinationId = sa.fusionDestinationId;

        // Loot and the done flag are applied only once the build scene is current, because the
        // steps that follow look up BuildUi children.
        while (SceneController.Instance.CurrentScene != Scene.BUILD)
        {
            yield return new WaitForEndOfFrame();
        }

        PlayerDataManager.Instance.WinLootLocal(sa.loot, CurrencySource.FUSION_TUTORIAL);
        // Set here, before any guided step, so MustDoFusionTutorial returns false from now on even
        // if the player never finishes the steps.
        PlayerDataManager.Instance.FusionTutorialDone = true;

        arrow = (Instantiate(Properties.instance.tutorialArrowPrefab) as GameObject).transform;
        arrow.SetParent(null, false);

        disabledButtons = new List<TitanButton>();
        // Locks the main build buttons, the misc and alliance buttons, every resource panel button
        // including inactive ones, and the fade overlay. The gacha button is left open as the one
        // way forward.
        DisableButton(BuildUi.Instance.transform.Find("MapButton"));
        DisableButton(BuildUi.Instance.transform.Find("CommanderButton"));
        DisableButton(BuildUi.Instance.transform.Find("BuildButton"));
        foreach (Transform t in CommonUi.Instance.MiscButtons.transform)
        {
            DisableButton(t);
        }

        foreach (Transform t in CommonUi.Instance.AllianceButtons.transform)
        {
            DisableButton(t);
        }

        foreach (TitanButton tb in ResourcesPanel.Instance.GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(tb);
        }

        DisableButton(CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>());
        BuildUi.Instance.WorldInput.enabled = false;

        startingHeroIds = new List<string>();
        foreach (Hero h in HeroSelectionLine.Instance.HeroInventory)
        {
            startingHeroIds.Add(h.GetHeroId());
        }

        // The intro dialog's end callback, IntroDialogEnd, arms the first click target.
        DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_INTRO", Properties.instance.characters.luna, IntroDialogEnd, true);
    }

    private void IntroDialogEnd()
    {
        Transform bt = BuildUi.Instance.transform.Find("GachaButton");
        arrow.SetParent(bt, false);
        // The listener calls GachaClicked with itself as sender; each step destroys its sender
        // first so a callback fires only once.
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, GachaClicked);
    }

    private void GachaClicked(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        arrow.SetParent(null, false);
        // The scene listener sits on this object and calls GachaLoaded once the gacha scene is
        // current.
        this.gameObject.AddComponent<TutoSceneListener>().Init(Scene.GACHA, string.Empty, GachaLoaded);
    }

    private void GachaLoaded(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        DisableButton(GachaUi.Instance.transform.Find("HomeButton"));

        // Only the normal gacha path stays usable: premium and event tiles are locked and the
        // selection component is disabled before the arrow points at Grid/Normal.
        List<TitanButton> bsToShut = new List<TitanButton>();
        bsToShut.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
        bsToShut.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
        bsToShut.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));
        foreach (TitanButton tb in bsToShut)
        {
            DisableButton(tb);
        }

        GachaUi.Instance.GachaSelectionInstance.enabled = false;

        Transform bt = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
        arrow.SetParent(bt, false);
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, NormalGachaClicked);
    }

    private void NormalGachaClicked(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);

        // Close and multi pull are locked so only a single normal pull can continue the tutorial.
        DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton"));
        DisableButton(GachaUi.Instance.GachaPreviewInstance.transform.Find("MultiButton"));

        Transform bt = GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton");
        arrow.SetParent(bt, false);
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, SingleGachaClicked);

        useSpecialGachaCall = true;
    }

    private void SingleGachaClicked(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        arrow.SetParent(null, false);

        // After the single pull is clicked, the next step waits on a listener attached to the
        // preview object, which calls GachaDone.
        GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>().Init(string.Empty, GachaDone);
    }

    private void GachaDone(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_FUSE", Properties.instance.characters.luna, FusionDialogEnd, true);

        // The gacha UI component and preview are switched off while the fuse dialog plays.
        GachaUi.Instance.enabled = false;
        GachaUi.Instance.GachaPreviewInstance.gameObject.SetActive(false);
    }

    private void FusionDialogEnd()
    {
        // The home button was locked in GachaLoaded; unlocking it here lets the player return to
        // the build scene.
        Transform bt = GachaUi.Instance.transform.Find("HomeButton");
        EnableButton(bt);
        arrow.SetParent(bt, false);

        this.gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, string.Empty, BuildSceneLoaded);
    }

    private void BuildSceneLoaded(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        // The gacha button is locked so the player cannot go back to the gacha from the build
        // screen.
        DisableButton(BuildUi.Instance.transform.Find("GachaButton"));

        // The commander button was locked in InitDelayed and is the only route into the hero
        // panel.
        Transform bt = BuildUi.Instance.transform.Find("CommanderButton");
        EnableButton(bt);
        arrow.SetParent(bt, false);

        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, HeroButtonClicked);
    }

    private void HeroButtonClicked(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);

        DisableButton(HeroInfoPanel.Instance.transform.Find("CloseButton"));
        DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/HelpButton"));
        // Scrolls the hero line to its start.
        HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 0;

        Transform bt = HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion");
        arrow.SetParent(bt, false);
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, FusionTabClicked);

        // Only the Fusion tab toggle stays interactable; OnDestroy makes all four tabs
        // interactable again.
        HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = false;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = false;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = false;

        foreach (TitanButton tb in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(tb);
        }
    }

    private void FusionTabClicked(UnityEngine.Object sender, string message)
    {
        // When the destination hero is already active, the selection step is skipped and
        // DestinationHeroSelected receives this listener as sender and destroys it there.
        if (HeroSelectionLine.Instance.activeHero.GetHeroId() != fusionDestinationId)
        {
            GameObject.Destroy(sender);

            DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/StartFusionButton"));

            // Every card whose hero matches fusionDestinationId is unlocked and given a listener;
            // with more than one match the arrow ends on the last.
            HeroCard[] hcs = HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
            foreach (HeroCard hc in hcs)
            {
                if (hc.hero.GetHeroId() == fusionDestinationId)
                {
                    EnableButton(hc);
                    arrow.transform.SetParent(hc.transform, false);
                    hc.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, DestinationHeroSelected);
                }
            }
        }
        else
        {
            DestinationHeroSelected(sender, string.Empty);
        }
    }

    private void DestinationHeroSelected(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);

        // Locks the whole hero line again, including the destination card just clicked.
        foreach (TitanButton tb in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(tb);
        }

        Transform bt = HeroInfoPanel.Instance.transform.Find("FusionContainer/StartFusionButton");
        EnableButton(bt);
        arrow.SetParent(bt, false);
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, FusionStarted);
    }

    private void FusionStarted(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);

        DisableButton(HeroInfoPanel.Instance.transform.Find("FusionContainer/CancelFusionButton"));

        // Picks the first card whose hero id is not in startingHeroIds, for example a hero won by
        // the tutorial pull, and stops there; if no card qualifies, no listener is added.
        foreach (HeroCard hc in HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true))
        {
            if (!startingHeroIds.Contains(hc.hero.GetHeroId()))
            {
                EnableButton(hc);
                arrow.SetParent(hc.transform, false);
                hc.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, SourceHeroSelected);
                break;
            }
        }

        // Scrolls the hero line to its end.
        HeroSelectionLine.Instance.GetComponent<ScrollRect>().horizontalNormalizedPosition = 1;
    }

    private void SourceHeroSelected(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);

        Transform bt = HeroInfoPanel.Instance.transform.Find("FusionContainer/ConfirmFusionButton");
        arrow.SetParent(bt, false);
        bt.gameObject.AddComponent<TutoClickListener>().Init(string.Empty, FusionDone);

        // Locks every card, including the source just picked, so the confirm button is the only
        // target.
        foreach (TitanButton tb in HeroSelectionLine.Instance.GetComponentsInChildren<TitanButton>(true))
        {
            DisableButton(tb);
        }
    }

    private void FusionDone(UnityEngine.Object sender, string message)
    {
        GameObject.Destroy(sender);
        // Started on this component, so destroying it before the one-second wait ends also stops
        // the closing dialog.
        this.StartCoroutine(EndDialogDelayed());
    }

    private IEnumerator EndDialogDelayed()
    {
        yield return new WaitForSeconds(1);
        DialogController.Instance.PlayDialog("DIALOG_FUSIONTUTO_END", Properties.instance.characters.luna, End, true);
    }

    private void End()
    {
        // Destroying the component runs OnDestroy, which undoes all locks.
        GameObject.Destroy(this);
    }

    private void OnDestroy()
    {
        Instance = null;

        foreach (TitanButton tbt in disabledButtons)
        {
            // Unity's overloaded null check also skips buttons whose objects were destroyed since
            // they were locked.
            if (tbt != null)
            {
                tbt.SetInteractable(true);
            }
        }

        disabledButtons.Clear();

        // Undoes the selection lock from GachaLoaded and the tab locks from HeroButtonClicked.
        GachaUi.Instance.GachaSelectionInstance.enabled = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Info").GetComponent<Toggle>().interactable = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Fusion").GetComponent<Toggle>().interactable = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Evolution").GetComponent<Toggle>().interactable = true;
        HeroInfoPanel.Instance.transform.Find("TabContainer/Sell").GetComponent<Toggle>().interactable = true;

        BuildUi.Instance.WorldInput.enabled = true;

        Analytics.DeltaTrackMiniTutorial("fusionFinish");
    }

    private void DisableButton(Component button)
    {
        // Looks up the TitanButton on the same object as the given component, for example a
        // Transform returned by Find.
        DisableButton(button.GetComponent<TitanButton>());
    }

    private void DisableButton(TitanButton button)
    {
        // The button is recorded before it is locked; locking it twice adds two entries.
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
        // List.Remove drops only the first matching entry, so a button locked twice keeps one
        // entry and is set interactable again in OnDestroy.
        disabledButtons.Remove(button);
    }

    /// <summary>
    /// Returns true only when the tutorial is not done, the player level is at least
    /// fusionMinPlayerLevel, the hero count does not exceed the slots for the current slot level,
    /// and some normal hero is below max level. For example, 10 heroes with 10 slots passes, while
    /// 11 heroes fails.
    /// </summary>
    public static bool MustDoFusionTutorial()
    {
        if (PlayerDataManager.Instance.FusionTutorialDone)
        {
            return false;
        }

        if (PlayerDataManager.Instance.Level < GameSettingsManager.Instance.GameSettings.heroSettings.fusionMinPlayerLevel)
        {
            return false;
        }

        if (HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots)
        {
            return false;
        }

        foreach (Hero h in HeroSelectionLine.Instance.HeroInventory)
        {
            // Only normal-category heroes count, and they count only if they can still gain
            // levels.
            if (h.GetCategory() == HeroCategory.NORMAL_HERO && h.GetLevel() < h.GetMaxLevel())
            {
                return true;
            }
        }

        return false;
    }
}
