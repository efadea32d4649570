/*
 * Drives a weekly login calendar window: it fetches the player's calendar state, lays out seven
 * day boxes plus featured and bonus rewards, and handles collecting today's reward. Init must run
 * first to cache the containers, the slider and the collect button's original text material.
 * SyncWeeklyCalendar runs UpdateWindowInternal, which raises IsSyncing while
 * GetCalendarDataInternal loads calenderData, then rebuilds the view if data is present.
 * CollectCalendarClicked updates local state and the stored reload time at once, then starts the
 * server request and the claim animation as separate coroutines on SceneController.
 * NeedCalendarData compares that stored time with TitanTime.TitanUtcNow to decide whether a
 * refetch is due.
 */
using System;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using TMPro;
using System.Linq;

public class WeeklyCalendar : MonoBehaviour
{
    /// <summary>
    /// Filled from JSON by Json.NET. weeklyRewards needs at least seven entries, because
    /// setUpDaysInWeek reads indexes 0 to 6, and currentDay indexes both that array and the day
    /// boxes.
    /// </summary>
    public class CalendarData
    {
        public CalendarRewards[] weeklyRewards;
        public UniversalReward featuredReward;
        public UniversalReward BonusReward;
        public DateTime featuredLootDate;
        public int numberOfLogins;
        public int LoginsNeededForBonusReward;
        public DateTime nextLootAvailableDate;
        public int currentDay;
    }

    /// <summary>
    /// As a struct, it changes in place only when assigned through the array element, as
    /// CollectCalendarClicked does; copying it to a local first would leave the array unchanged.
    /// </summary>
    public struct CalendarRewards
    {
        public UniversalReward reward;
        public bool claimed;
    }

    public static WeeklyCalendar Instance;
    public CalendarData calenderData { get; private set; }
    public bool IsSyncing;

    private LootDisplayContainer weeklyRewardsLootDisplayContainer;
    private LootDisplayContainer featuredRewardLootDisplayContainer;
    private LootDisplayContainer bonusRewardLootDisplayContainer;
    /// <summary>
    /// Key under which the next reload time is kept as a UTC date string.
    /// </summary>
    private const string PLAYER_PREFS_NEXT_CALENDAR_RELOAD_TIME = "NEXT_CALENDAR_RELOAD_TIME";
    public Sprite selectedSprite;
    private Slider bonusRewardSlider;
    public Sprite bonusRewardBackgroundImage;
    public GameObject weeklyCalendarDayPrefab;
    public Material noOutlineFontBlack;
    public Material withOutlineFontWhite;

    /// <summary>
    /// Sized to seven in Init; this length sets how many day boxes are built.
    /// </summary>
    private LootDisplayBox[] weeklyCalendarDays;
    private LootDisplayBox featuredReward;
    private LootDisplayBox BonusReward;
    /// <summary>
    /// Set when a collect reaches the bonus target and consumed in OnDisable to refetch the
    /// calendar.
    /// </summary>
    private bool bonusRewardJustClaimed;
    /// <summary>
    /// Original text material, restored by setUpDaysInWeek after SetCollectButtonTime has swapped
    /// it.
    /// </summary>
    private Material collectButtonTextMaterial;

    public void Init()
    {
        Instance = this;
        updateStaticTextInWindow();
        bonusRewardSlider = transform.Find("BonusRewardTab/Slider").GetComponent<Slider>();
        weeklyRewardsLootDisplayContainer = transform.Find("WeeklyRewards").GetComponent<LootDisplayContainer>();
        featuredRewardLootDisplayContainer = transform.Find("FeaturedTab/FeaturedRewardContainer").GetComponent<LootDisplayContainer>();
        bonusRewardLootDisplayContainer = transform.Find("BonusRewardTab/BonusRewardContainer").GetComponent<LootDisplayContainer>();
        weeklyCalendarDays = new LootDisplayBox[7];
        collectButtonTextMaterial = transform.Find("CollectButton/Text").GetComponent<TextMeshProUGUI>().fontSharedMaterial;
    }

    private void updateStaticTextInWindow()
    {
        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Weekly_Calendar_Title");
        transform.Find("FeaturedTab/FeaturedText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Weekly_Calendar_FeaturedText");
        transform.Find("BonusRewardTab/BonusRewardText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Weekly_Calendar_BonusRewardText");
    }

    public IEnumerator SyncWeeklyCalendar()
    {
        // Started on SceneController, so the sync does not depend on this window being active.
        yield return SceneController.Instance.StartCoroutine(UpdateWindowInternal());
    }

    private IEnumerator UpdateWindowInternal()
    {
        // If the fetch fails, calenderData keeps its earlier value, so a window loaded before is
        // rebuilt from the old data; after a first failure it stays null and nothing is built.
        IsSyncing = true;
        yield return SceneController.Instance.StartCoroutine(GetCalendarDataInternal(PlayerDataManager.Instance.playerUUID));
        if (calenderData != null)
        {
            setUpDaysInWeek();
            SetUpFeaturedAndBonusRewards();
        }

        IsSyncing = false;
    }

    private void setUpDaysInWeek()
    {
        // The button starts as an interactable Collect button and is disabled below only if today
        // is already claimed.
        weeklyRewardsLootDisplayContainer.Clear();
        transform.Find("CollectButton").GetComponent<TitanButton>().SetInteractable(true);
        transform.Find("CollectButton/Text").GetComponent<TextMeshProUGUI>().fontSharedMaterial = collectButtonTextMaterial;
        transform.Find("CollectButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Calendar_Collect");

        for (int i = 0; i < weeklyCalendarDays.Length; i++)
        {
            // Only the first display of each reward is shown; the day label key uses a 1-based
            // suffix, e.g. i = 0 reads Weekly_Calendar_Abbrevation_Day1.
            weeklyCalendarDays[i] = weeklyRewardsLootDisplayContainer.AddOne(calenderData.weeklyRewards[i].reward.GetDisplays()[0], weeklyCalendarDayPrefab);
            weeklyCalendarDays[i].transform.Find("WeeklyCalendarDay(Clone)/CalendarImage/DayText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Weekly_Calendar_Abbrevation_Day" + (i + 1));

            // Only past days and today are styled; days after currentDay keep the prefab's look.
            // Example: with currentDay 2, days 0 and 1 are grayed, day 2 gets the banner and the
            // selected sprite, and days 3 to 6 stay untouched.
            if (i <= calenderData.currentDay)
            {
                foreach (var image in weeklyCalendarDays[i].GetComponentsInChildren<Image>(true))
                {
                    // Today's banner, outline font and selected sprite are set for every Image in
                    // the box, which gives the same result each time.
                    if (i == calenderData.currentDay)
                    {
                        weeklyCalendarDays[i].transform.Find("WeeklyCalendarDay(Clone)/TodaysRewardBanner").gameObject.SetActive(true);
                        weeklyCalendarDays[i].transform.Find("WeeklyCalendarDay(Clone)/CalendarImage/DayText").GetComponent<TextMeshProUGUI>().fontSharedMaterial = withOutlineFontWhite;
                        weeklyCalendarDays[i].transform.GetComponent<Image>().sprite = selectedSprite;
                        // If today is unclaimed, continue skips the graying, so today's box stays
                        // in color; if it is claimed, the button is disabled with a countdown and
                        // the box is grayed like a past day.
                        if (!calenderData.weeklyRewards[i].claimed)
                        {
                            continue;
                        }
                        transform.Find("CollectButton").GetComponent<TitanButton>().SetInteractable(false);
                        SetCollectButtonTime();
                    }
                    // Every Image except the claimed marker, the box's own root image and the
                    // banner turns grayscale; the claimed marker is switched on when the day was
                    // claimed.
                    if (image != weeklyCalendarDays[i].transform.Find("WeeklyCalendarDay(Clone)/claimed").GetComponent<Image>() && image != weeklyCalendarDays[i].GetComponent<Image>())
                    {
                        if (image.gameObject.name != "TodaysRewardBanner")
                        {
                            image.material = BuildUi.Instance.uiGrayscaleMaterial;
                        }
                    }
                    else if (calenderData.weeklyRewards[i].claimed)
                    {
                        image.gameObject.SetActive(true);
                    }
                }
            }
        }
    }

    private void SetUpFeaturedAndBonusRewards()
    {
        featuredRewardLootDisplayContainer.Clear();
        // The featured and bonus boxes reuse the day prefab with its calendar image hidden.
        featuredReward = featuredRewardLootDisplayContainer.AddOne(calenderData.featuredReward.GetDisplays()[0], weeklyCalendarDayPrefab);

        bonusRewardLootDisplayContainer.Clear();
        BonusReward = bonusRewardLootDisplayContainer.AddOne(calenderData.BonusReward.GetDisplays()[0], weeklyCalendarDayPrefab);
        featuredReward.transform.Find("WeeklyCalendarDay(Clone)/CalendarImage").gameObject.SetActive(false);
        BonusReward.transform.Find("WeeklyCalendarDay(Clone)/CalendarImage").gameObject.SetActive(false);
        BonusReward.GetComponent<Image>().sprite = bonusRewardBackgroundImage;
        transform.Find("BonusRewardTab/Slider/DaysLeftText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("Weekly_Calendar_DaysUntil_BonusReward"), calenderData.numberOfLogins, calenderData.LoginsNeededForBonusReward);
        transform.Find("FeaturedTab/DaysLeftText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("Weekly_Calendar_FeaturedTimeLeft"), GetTimeLeftForFeaturedReward());
        // The slider shows logins made over logins needed, e.g. 3 of 7 gives about 0.43.
        bonusRewardSlider.value = Mathf.Clamp01((float)calenderData.numberOfLogins / (float)calenderData.LoginsNeededForBonusReward);
    }

    private IEnumerator AnimateCollectedReward()
    {
        transform.Find("CollectButton").GetComponent<TitanButton>().SetInteractable(false);

        // Keeps the count from before the increment as the starting point of the slider animation.
        float bonusProgress = calenderData.numberOfLogins;
        calenderData.numberOfLogins++;
        transform.Find("BonusRewardTab/Slider/DaysLeftText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("Weekly_Calendar_DaysUntil_BonusReward"), calenderData.numberOfLogins, calenderData.LoginsNeededForBonusReward);

        var checkMarks = new System.Collections.Generic.List<GameObject>();
        checkMarks.Add(weeklyCalendarDays[calenderData.currentDay].transform.Find("WeeklyCalendarDay(Clone)/Checkmark_animation").gameObject);
        // The bonus is earned exactly when the count reaches the target, e.g. going from 6 to 7
        // with 7 needed.
        if (calenderData.numberOfLogins == calenderData.LoginsNeededForBonusReward)
        {
            checkMarks.Add(BonusReward.transform.Find("WeeklyCalendarDay(Clone)/Checkmark_animation").gameObject);

            foreach (var image in BonusReward.GetComponentsInChildren<Image>().Where(image => image != weeklyCalendarDays[calenderData.currentDay].transform.Find("WeeklyCalendarDay(Clone)/claimed").GetComponent<Image>()))
            {
                image.material = BuildUi.Instance.uiGrayscaleMaterial;
            }
            // Makes OnDisable refetch the calendar, so the view is rebuilt from fresh server data
            // once the window closes.
            bonusRewardJustClaimed = true;
        }

        foreach (var checkMark in checkMarks)
        {
            checkMark.gameObject.SetActive(true);
        }

        // The slider grows by 0.1 per step, so one login takes about ten steps; each
        // WaitForSeconds lasts at least one frame, so the duration depends on the frame rate.
        while (bonusProgress < calenderData.numberOfLogins)
        {
            bonusProgress += 1 * 0.1f;
            bonusRewardSlider.value = Mathf.Clamp01(bonusProgress / calenderData.LoginsNeededForBonusReward);
            yield return new WaitForSeconds(0.01f);
        }
        // After the pause, the days are rebuilt so today shows its claimed state and the
        // countdown.
        yield return new WaitForSeconds(2.0f);
        setUpDaysInWeek();
    }

    internal void OnDisable()
    {
        // The refetch runs on SceneController because this object is being disabled and cannot
        // host coroutines.
        if (bonusRewardJustClaimed)
        {
            SceneController.Instance.StartCoroutine(UpdateWindowInternal());
            bonusRewardJustClaimed = false;
        }
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    private void SetPlayerPrefNextReloadTime()
    {
        // Stored in UTC using the current culture's default date format and read back with
        // DateTime.Parse in NeedCalendarData.
        PlayerPrefs.SetString(PLAYER_PREFS_NEXT_CALENDAR_RELOAD_TIME, calenderData.nextLootAvailableDate.ToUniversalTime().ToString());
        PlayerPrefs.Save();
    }

    public bool NeedCalendarData()
    {
        if (PlayerPrefs.HasKey(PLAYER_PREFS_NEXT_CALENDAR_RELOAD_TIME))
        {
            // Example: a stored 12:00 UTC and a current 12:01 give true and a refetch; with no
            // stored key, the method also returns true.
            DateTime loginDate = DateTime.Parse(PlayerPrefs.GetString(PLAYER_PREFS_NEXT_CALENDAR_RELOAD_TIME));
            bool shouldNewLootWasAdded = TitanTime.TitanUtcNow() > loginDate;
            return shouldNewLootWasAdded;
        }

        return true;
    }

    private string GetTimeLeftForFeaturedReward()
    {
        // Seconds until the featured date, truncated to int; the value turns negative once that
        // date has passed.
        return ExtensionMethods.Utils.FormatAsDurationStatic((int)calenderData.featuredLootDate.Subtract(TitanTime.TitanUtcNow()).TotalSeconds, 2);
    }

    private string GetTimeLeftUntilNextWeeklyReward()
    {
        // nextLootAvailableDate is converted to UTC before the subtraction so both times are UTC.
        var timeUntilAvailable = calenderData.nextLootAvailableDate.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());
        return ExtensionMethods.Utils.FormatAsDurationStatic((int)timeUntilAvailable.TotalSeconds, 2);
    }

    private void SetCollectButtonTime()
    {
        transform.Find("CollectButton/Text").GetComponent<TextMeshProUGUI>().material = noOutlineFontBlack;
        transform.Find("CollectButton/Text").GetComponent<TextMeshProUGUI>().text = GetTimeLeftUntilNextWeeklyReward();
    }

    public void CollectCalendarClicked()
    {
        // Local state is updated before the server answers: the next availability moves one day
        // ahead, today is marked claimed, the countdown is shown and the reload time is saved.
        calenderData.nextLootAvailableDate = calenderData.nextLootAvailableDate.ToUniversalTime().AddDays(1);
        calenderData.weeklyRewards[calenderData.currentDay].claimed = true;
        SetCollectButtonTime();
        SetPlayerPrefNextReloadTime();
        MiscButtons.Instance.UpdateButtons();

        // The two coroutines run side by side; the animation does not wait for the server result.
        SceneController.Instance.StartCoroutine(CollectCalendarInternal(PlayerDataManager.Instance.playerUUID));
        SceneController.Instance.StartCoroutine(AnimateCollectedReward());
    }

    private IEnumerator CollectCalendarInternal(string playerId)
    {
        string url = string.Format(Properties.instance.urls.client.calenderRequests.collectCalendar, playerId);
        TitanWWW titanWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));
        // On failure the player is told, overlays close and player data is synced from the server,
        // and no loot is granted.
        if (!titanWww.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_Calendar"));
            CommonUi.Instance.CloseAllOverlays();
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            yield break;
        }

        // The response body is the granted Loot, credited locally with the WEEKLY_CALENDAR source.
        Loot acquiredLoot = JsonConvert.DeserializeObject<Loot>(titanWww.answer.text);
        PlayerDataManager.Instance.WinLootLocal(acquiredLoot, CurrencySource.WEEKLY_CALENDAR);
    }

    public IEnumerator GetCalendarDataInternal(string playerId)
    {
        string url = string.Format(Properties.instance.urls.client.calenderRequests.getCalendar, playerId);
        TitanWWW titanWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));
        if (!titanWww.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_Calendar"));
            CommonUi.Instance.CloseAllOverlays();
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            yield break;
        }

        calenderData = JsonConvert.DeserializeObject<CalendarData>(titanWww.answer.text);
        // On success the calendar button shows the new day and the reload time is stored before a
        // short 0.1 second wait.
        MiscButtons.Instance.SetCalendarButtonDayText(calenderData.currentDay);
        SetPlayerPrefNextReloadTime();
        yield return new WaitForSeconds(0.1f);
    }

    private static IEnumerator SetGray(Image image)
    {
        yield return new WaitForEndOfFrame();
        image.material = BuildUi.Instance.uiGrayscaleMaterial;
    }
}
