/*
 * Builds and refreshes the achievements overlay, with one row per achievement key showing title,
 * description, progress bar, star sprite, next gem reward and a collect button. The rows are
 * created lazily by the first UpdatePlayerData call. Open triggers that call once achievement data
 * is ready and again after a server sync. Collecting grants the reward locally and updates the row
 * before the server request is sent. While any claim is still waiting for its answer,
 * claimCallsRunning stops Open's refreshes from redrawing rows out of player data.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AchievementsWindow : MonoBehaviour
{
	/// <summary>
	/// True until Init has built the rows. Awake sets it, so the first UpdatePlayerData does the
	/// build.
	/// </summary>
	private bool mustInit;
	public Transform achievementPrefab;
	public GameObject gpAchievementButton;
	/// <summary>
	/// UpdateProgress indexes this by collected count up to levels.Length, so it needs one more
	/// entry than the longest levels array.
	/// </summary>
	public Sprite[] stars;
	private Dictionary<string, Transform> achievements;
	private ScrollRect scrollRect;

	// prevents inconsistencies with the player data when multiple collect rewards calls are running
	private int claimCallsRunning = 0;
	internal void Awake()
	{
		mustInit = true;
		claimCallsRunning = 0;
	}
	/// <summary>
	/// Must run once before any per-key update, because UpdateProgress, SetReady and SetInProgress
	/// all look rows up in achievements.
	/// </summary>
	private void Init()
	{
		scrollRect = GetComponentsInChildren<ScrollRect>(true)[0];
		Dictionary<string, AchievementData> datas = AchievementsDataManager.Instance.datas.achievements;
		Transform grid = transform.Find("ScrollRect/Content/Grid");
		achievements = new Dictionary<string, Transform>();
		foreach (string key in datas.Keys)
		{
			Transform ach = Instantiate(achievementPrefab);
			achievements.Add(key, ach);
			ach.SetParent(grid, false);
			ach.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(key + "_TITLE");
			// The reward label shows the next uncollected reward. Once collected equals the reward
			// count there is none, so the reward panel is hidden instead.
			if (PlayerDataManager.Instance.AchievementProgress[key].collected < AchievementsDataManager.Instance.datas.achievements[key].rewards.Length)
			{
				int reward = AchievementsDataManager.Instance.datas.achievements[key].rewards[PlayerDataManager.Instance.AchievementProgress[key].collected];
				ach.Find("InProgress/ProgressBackground/RewardValueText").GetComponent<TextMeshProUGUI>().text = reward.ToString();
			}
			else
				ach.Find("InProgress/ProgressBackground").gameObject.SetActive(false);
			Button btn = ach.Find("CollectReady/Button").GetComponent<Button>();
			string keyCopy = key; // unity is an idiot and breaks the binding when using the loop var directly
			btn.onClick.AddListener(() => CollectClicked(keyCopy));
		}
		RectTransform gridRt = transform.Find("ScrollRect").GetComponent<RectTransform>();
		// Fixes the scroll area height at 400 while keeping its current width.
		gridRt.sizeDelta = new Vector2(gridRt.sizeDelta.x, 400);
		gpAchievementButton.SetActive(true);
	}
	public void Open()
	{
		// The coroutine runs on SceneController, so it starts even while this window is inactive.
		SceneController.Instance.StartCoroutine(OpenInternal());
		transform.localPosition = Vector3.zero;
	}
	private IEnumerator OpenInternal()
	{
		bool dataWasntLoadedYet = false;
		// The loading wheel is shown only when the data was not ready on entry, and it is hidden
		// again after the poll loop below.
		if (!(AchievementsDataManager.Instance.IsReady))
		{
			dataWasntLoadedYet = true;
			CommonUi.Instance.ToggleServerRequestLoadingWheel();
		}
		while (!AchievementsDataManager.Instance.IsReady)
		{
			// Polls every 0.1 s with no timeout, so this waits as long as the data stays unready.
			yield return new WaitForSeconds(0.1f);
		}
		// Only when the wait happened is the window activated here.
		if (dataWasntLoadedYet)
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
			gameObject.SetActive(true);
		}
		// Skipped while a claim is pending, so rows updated from the local grant are not redrawn
		// mid-request.
		if (claimCallsRunning == 0)
		{
			UpdatePlayerData();
		}

		// Extra paranoia: update player data if not updated by GetLatestData
		yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
		if (claimCallsRunning == 0)
		{
			UpdatePlayerData();
		}
	}
	internal void UpdatePlayerData()
	{
		if (mustInit)
		{
			Init();
			mustInit = false;
		}
		Dictionary<string, AchievementData> datas = AchievementsDataManager.Instance.datas.achievements;
		// Each row gets an equal slice of the normalized scroll range, and normalizedY sits at the
		// slice centre. Example: 4 rows give spacing 0.25; if the third row is the first ready
		// one, normalizedY is 0.625 and the scroll position is 0.375, since 1.0 is the top.
		float spacing = 1.0f / achievements.Count;
		float normalizedY = spacing / 2.0f;
		bool achievementScrollToSet = false;
		// Walks the same dictionary Init built the rows from, so the count kept here follows the
		// row order.
		foreach (string key in datas.Keys)
		{
			if (UpdateSingleAchivement(key) && achievementScrollToSet == false)
			{
				scrollRect.verticalNormalizedPosition = 1.0f-normalizedY;
				achievementScrollToSet = true;
			}
			normalizedY += spacing;
		}
	}
	
	internal void UpdateProgress(string key)
	{
		Transform ach = achievements[key];
		AchievementData data = AchievementsDataManager.Instance.datas.achievements[key];
		AchievementProgress playerProgress = PlayerDataManager.Instance.AchievementProgress[key];
		TextMeshProUGUI desc = ach.Find("Description").GetComponent<TextMeshProUGUI>();
		// The target is levels[collected], clamped to the last level once all are collected. For
		// example, with levels {10,50,100} and collected 3, the description, text and bar all use
		// 100.
		desc.text = string.Format(LocalizationController.instance.Localize(key + "_DESCRIPTION"), data.levels[Mathf.Min(playerProgress.collected, data.levels.Length - 1)]);
		TextMeshProUGUI prgrss = ach.Find("InProgress/ProgressBackground/Slider/Text").GetComponent<TextMeshProUGUI>();
		prgrss.text = string.Format("{0}/{1}", playerProgress.current, data.levels[Mathf.Min(playerProgress.collected, data.levels.Length - 1)]);
		Slider slider = ach.Find("InProgress/ProgressBackground/Slider").GetComponent<Slider>();
		// Clamp01 keeps the bar full when current exceeds the target.
		slider.value = Mathf.Clamp01((float)playerProgress.current / (float)data.levels[Mathf.Min(playerProgress.collected, data.levels.Length - 1)]);
		Image image = ach.Find("Stars").GetComponent<Image>();

		image.sprite = stars[Mathf.Min(playerProgress.collected,data.levels.Length)];
	}
	private void SetReady(string key)
	{
		Transform ach = achievements[key];
		Transform ready = ach.Find("CollectReady");
		ready.gameObject.SetActive(true);
	}
	private void SetInProgress(string key)
	{
		Transform ach = achievements[key];
		Transform ready = ach.Find("CollectReady");
		Transform progress = ach.Find("InProgress");
		ready.gameObject.SetActive(false);
		progress.gameObject.SetActive(true);
	}
	private bool UpdateSingleAchivement(string key)
	{
		GameSettings.Achievements setting = GameSettingsManager.Instance.GameSettings.achievements[key];
		AchievementProgress playerProgress = PlayerDataManager.Instance.AchievementProgress[key];
		UpdateProgress(key);
		// Ready means a level remains and current has reached its threshold. For example, levels
		// {10,50,100}, collected 1 and current 60 give 60/50 = 1.2, so the row is ready. When
		// collected equals the level count, the row is never ready.
		bool isReady = playerProgress.collected < setting.levels.Length && ((float)playerProgress.current / (float)setting.levels[playerProgress.collected]) >= 1.0f;
		if (isReady)
			SetReady(key);
		else
			SetInProgress(key);
		return isReady;
	}
	public void CollectClicked(string key)
	{
		StartCoroutine(CollectClickedInternal(key));
	}
	private IEnumerator CollectClickedInternal(string key)
	{
		// Counted before any local change and decremented once the server answers, whether or not
		// the request succeeded.
		claimCallsRunning++;
		// level is one-based, so level - 1 equals the collected count and picks the Google Play
		// key for the level being claimed.
		int level = PlayerDataManager.Instance.AchievementProgress[key].collected + 1;
		GooglePlayManager.Instance.ReportAcheivement(GameSettingsManager.Instance.GameSettings.achievements[key].achievementKeysGoogle[level - 1]);
		int reward = GameSettingsManager.Instance.GameSettings.achievements[key].rewards[PlayerDataManager.Instance.AchievementProgress[key].collected];
		PlayerDataManager.Instance.WinResourcesLocal(new CurrencyBag { gems = reward }, CurrencySource.ACHIEVEMENT_REWARD);
		// Reward and progress are applied locally first, so the row update below already shows the
		// next reward and level.
		PlayerDataManager.Instance.LocalAchievementProgress(key);
		Transform achievementUpdate = achievements[key];
		if (PlayerDataManager.Instance.AchievementProgress[key].collected < GameSettingsManager.Instance.GameSettings.achievements[key].rewards.Length)
		{
			int reward2 = GameSettingsManager.Instance.GameSettings.achievements[key].rewards[PlayerDataManager.Instance.AchievementProgress[key].collected];
			achievementUpdate.Find("InProgress/ProgressBackground/RewardValueText").GetComponent<TextMeshProUGUI>().text = reward2.ToString();
		}
		else
			achievementUpdate.Find("InProgress/ProgressBackground").gameObject.SetActive(false);
		UpdateSingleAchivement(key);

		MiscButtons.Instance.UpdateButtons();
		string url = string.Format(Properties.instance.urls.client.collectAchievementReward, key);
		TitanWWW www = new TitanWWW(url);
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		claimCallsRunning--;
		// On failure the window is hidden and a server sync is started so server state replaces
		// the local grant. The exception then ends this coroutine.
		if (!www.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Collect_Achievement"));
			gameObject.SetActive(false);
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			throw new TitanException("Failed to collect achievement reward on server", www.answer.statusCode);
		}
	}
	public void CloseClicked()
	{
		CommonUi.Instance.CloseAllOverlays();
	}

	public void OpenGooglePlayClicked()
	{
		CommonUi.Instance.CloseAllOverlays();
		GooglePlayManager.Instance.ShowAchievementPanel();
	}
}
