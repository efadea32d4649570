/*
 * Lists the chapters of the current expedition that the player can reset to, and carries out the
 * paid reset. Show fills a pooled list with one line per tier up to the player's current tier,
 * each priced in chronospheres and wired to showConfirm. showConfirm opens a premium confirmation
 * or missing-resources panel with a PremiumListener. On confirmation the listener pays locally and
 * starts ResetExpeditionInternal, which calls the server, stores the returned expedition state,
 * clears the seen flags of that tier's dialogues and refreshes the expedition UI. Init must run
 * first to set the singleton and the container references.
 */
using System;
using System.Collections;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class ExpeditionResetWindow : MonoBehaviour {

	/// <summary>
	/// Assigned in Init, so it stays null until Init has been called.
	/// </summary>
	public static ExpeditionResetWindow Instance { get; private set; }

	public GameObject expeditionResetChapterLinePrefab;

	private Transform stageLineContainer;
	private ScrollRect scrollRect;

	public void Init()
	{
		Instance = this;

		stageLineContainer = transform.Find ("ScrollRect/Content/Grid").transform;
		scrollRect = transform.Find ("ScrollRect").GetComponent<ScrollRect> ();
	}

	public void Close()
	{
        CommonUi.Instance.CloseAllOverlays();
	}

    public void Show()
    {
        // Returns the previous lines to the pool before rebuilding, so repeated Show calls don't
        // duplicate rows.
        ObjectPoolManager.Instance.ResetAllChildren(stageLineContainer);

        CommonUi.Instance.SwitchOverlay(gameObject, true);

        string expeditionId = SceneController.Instance.CurrentExpeditionId;
        ExpeditionState currentState = PlayerDataManager.Instance.ExpeditionState[expeditionId];
        GameSettings.ExpeditionSettings expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[expeditionId];

		bool scrolledTo = false;

        for (int tier = 1; tier <= currentState.tier; tier++)
        {
			// When there are more than four tiers, the list is scrolled to its bottom after
			// building so the latest tiers are in view.
			if (tier > 4) {
				scrolledTo = true;
			}

			// The current tier at stage 0 has nothing to replay, so it gets no line.
			if( currentState.tier == tier && currentState.stage == 0)
            {
                //one does not want to replay current tier on page 0
                continue;
            }
            GameObject chapterLine = ObjectPoolManager.Instance.Get(expeditionResetChapterLinePrefab);
			chapterLine.transform.SetParent(stageLineContainer, false);
            chapterLine.transform.SetAsLastSibling();

            chapterLine.transform.Find("ChapterTitle/ChapterNumber").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Chapter") + " " + tier.ToRoman();

            string expeditionNameKey = "ExpeditionName_" + expeditionId + "_T" + tier;
            chapterLine.transform.Find("ChapterTitle/ChapterName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Exists(expeditionNameKey) ?
                LocalizationController.instance.Localize(expeditionNameKey) :
                LocalizationController.instance.Localize("ExpeditionName_" + expeditionId + "_Default") + " " + LocalizationController.instance.Localize("Expedition_Challenge_Mode_Stage") + " " + tier;

			// Stage -1 counts as every stage of the current tier completed.
			int stagesCompleted = currentState.stage == -1 ? expeditionSettings.maxStage : currentState.stage;
            // The cost counts the fights that would be undone: all stages of each tier above the
            // target, plus the stages done in the current tier, times the per-fight price, rounded
            // up. Example: current tier 3, stage 2, maxStage 5, 1.5 per fight, target tier 1 gives
            // ((3 - 1) * 5 + 2) * 1.5 = 18.
            int resetCost = (int)Math.Ceiling(expeditionSettings.resetCostPerFight * (((currentState.tier - tier) * expeditionSettings.maxStage) + stagesCompleted));

            chapterLine.transform.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = resetCost.ToString();
            TitanButton button = chapterLine.transform.Find("ActionButton").GetComponent<TitanButton>();
            button.onClick.RemoveAllListeners();
            // The loop variable is copied so that each button's closure keeps its own tier instead
            // of the loop's final value.
            int tierToPass = tier;
            button.onClick.AddListener(() => showConfirm(tierToPass, resetCost));

        }

		if (scrolledTo) {
			scrollRect.verticalNormalizedPosition = 0;
		}
    }

    /// <summary>
    /// Both branches pass an equal listener, so a confirmed payment follows the same reset path
    /// whether or not the player already had enough chronospheres.
    /// </summary>
    public void showConfirm(int tierToResetTo, int chronoSphereCost)
    {
        gameObject.SetActive(true);

        CurrencyBag cost = new CurrencyBag
        {
            chronoSphere = chronoSphereCost
        };

        if (PlayerDataManager.Instance.CanPay(cost))
        {
            BuildUi.Instance.ShowConfirmPremiumPanel(
                LocalizationController.instance.Localize("ConfirmPremium_ResetExpeditionTitle"),
                LocalizationController.instance.Localize("ConfirmPremium_ResetExpeditionMessage"),
                cost,
                null,
                new PremiumListener(this, tierToResetTo, cost),
                CurrencySink.RESET_EXPEDITION
            );
        }
        else
        {
            BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(
                cost,
                new PremiumListener(this, tierToResetTo, cost),
                CurrencySink.RESET_EXPEDITION
            );
        }
    }

    /// <summary>
    /// Connects the confirm panel back to this window and carries the target tier plus the
    /// chronosphere cost used for analytics.
    /// </summary>
    private class PremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly ExpeditionResetWindow parent;
        private int tier;
        private CurrencyBag chronosphereResetCost;

		public PremiumListener(ExpeditionResetWindow parent, int tier, CurrencyBag chronosphereResetCost)
		{
			this.parent = parent;
            this.tier = tier;
            this.chronosphereResetCost = chronosphereResetCost;
        }

		public void PremiumPaymentConfirmed(CurrencyBag cost) 
        {
            PlayerDataManager.Instance.PayLocal(cost, CurrencySink.RESET_EXPEDITION, false);
            // The coroutine runs on SceneController rather than on this window, so it keeps going
            // even if this window's object is deactivated. Paying any gems selects the premium
            // reset endpoint.
            SceneController.Instance.StartCoroutine(parent.ResetExpeditionInternal(tier, cost.gems > 0, chronosphereResetCost));
        }

		public void PremiumPaymentCancelled() {
            CommonUi.Instance.CloseAllOverlays();
        }
	}

    public void ResetCancelled()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    public IEnumerator ResetExpeditionInternal(int tier, bool withPremium, CurrencyBag chronosphereResetCost)
	{
        // The reset button stays disabled while the request is pending and is re-enabled on both
        // the failure and the success path.
        ExpeditionUi.Instance.resetButton.SetInteractable(false);
        string url = withPremium ? Properties.instance.urls.client.expeditions.expeditionResetWithPremium
            : Properties.instance.urls.client.expeditions.expeditionReset;

		// The URL template takes the expedition id as {0} and the target tier as {1}.
		url = string.Format(url, SceneController.Instance.CurrentExpeditionId, tier);
		TitanWWW expeditionRequest = new TitanWWW(url, null, false, false, string.Empty);

		yield return SceneController.Instance.StartCoroutine( CommunicationUtils.Instance.WaitForRequest(expeditionRequest, true) );

		if (!expeditionRequest.answer.isSuccess)
		{
			MessageSystem.Instance.Message ( LocalizationController.instance.Localize("Expedition_ErrorResetting") );

            // PayLocal has already changed local currency, so player data is re-synced from the
            // server before the UI is refreshed; the exception that follows ends the coroutine.
            yield return SceneController.Instance.StartCoroutine( PlayerDataManager.Instance.SyncWithServer(false, false) );

            ExpeditionUi.Instance.resetButton.SetInteractable(true);
            ExpeditionUi.Instance.UpdateUI();
			throw new TitanException("Failed to reset Expedition", expeditionRequest.answer.statusCode);
		}

        Analytics.ExpeditionReset(chronosphereResetCost.chronoSphere);

        // The response body is the new expedition state and replaces the local entry for this
        // expedition.
        ExpeditionState expState = JsonConvert.DeserializeObject<ExpeditionState>(expeditionRequest.answer.text);
		PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId] = expState;
        PlayerPrefs.SetString("PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY", "" + DateTime.Now);

        // Setting the seen flag of the new tier's entry dialogue to 0 lets it play again; only
        // dialogue keys that exist are touched.
        string entryLocaKey = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_Entry";
        if (DialogController.Instance.Exists(entryLocaKey))
        {
            PlayerPrefs.SetInt(entryLocaKey + "_SEEN", 0);
        }

        // reset the seen flags of the intermediate dialogues
        for (int i = 1; i <= GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].maxStage; i++)
        {
            // Stage numbers run from 1 to maxStage, and the pre- and post-battle flags of each
            // stage are cleared in the same way.
            string preBattleLocaKey = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_S" + i + "_PreBattle";
            if (DialogController.Instance.Exists(preBattleLocaKey))
            {
                PlayerPrefs.SetInt(preBattleLocaKey + "_SEEN", 0);
            }
            string postBattleLocaKey = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_S" + i + "_PostBattle";
            if (DialogController.Instance.Exists(postBattleLocaKey))
            {
                PlayerPrefs.SetInt(postBattleLocaKey + "_SEEN", 0);
            }
        }

        ExpeditionUi.Instance.resetButton.SetInteractable(true);
        ExpeditionUi.Instance.UpdateUI();
        // Called after UpdateUI, so the entry dialogue whose flag was just cleared can show.
        ExpeditionUi.Instance.PlayEntryDialogueIfNecessary();

    }
}
