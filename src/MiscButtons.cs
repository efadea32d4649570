/*
 * Runs the home screen's row of extra buttons: Init creates each window from its prefab, registers
 * it with CommonUi as an overlay and initializes it, and UpdateButtons recomputes every badge from
 * the data managers. Click handlers open windows through Show. Instance is set in Awake, but the
 * windows and badge references exist only after Init, so click handlers need Init done and
 * UpdateButtons does nothing before it. LeagueRankingWindow calls UpdateButtons after every league
 * sync. The gem meter window is made separately by AddGemMeterDetail, which must run before
 * OpenGemMeterDetail.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Owns the settings, achievements, calendar, ranking, league and gem meter windows, and the home
/// screen buttons that open them with their badges.
/// </summary>
public class MiscButtons : MonoBehaviour
{
    public SettingsWindow settingsWindowPrefab;
    public AchievementsWindow achievementsWindowPrefab;
    public WeeklyCalendar weeklyCalendarPrefab;
    public SocialWindow socialWindowPrefab;
    public LeagueRankingWindow leagueRankingWindowPrefab;
    public LeagueInfoOnLoginWindow leagueInfoOnLoginWindowPrefab;
    public GemMeterWindow gemMeterDetailPrefab;

    public static MiscButtons Instance { get; private set; }
    /// <summary>
    /// Text of the ranking button's badge; its parent is the badge object that UpdateButtons shows
    /// and hides.
    /// </summary>
    public TextMeshProUGUI socialWindowNotificationCount { get; private set; }
    /// <summary>
    /// Null until AddGemMeterDetail has run.
    /// </summary>
    public GemMeterWindow gemMeterDetailInstance { get; private set; }

    private SettingsWindow settingsWindow;
    private AchievementsWindow achievementsWindow;
    private WeeklyCalendar weeklyCalendar;
    private SocialWindow socialWindow;
    private LeagueRankingWindow leagueRankingWindow;
    private LeagueInfoOnLoginWindow leagueInfoOnLoginWindow;

    private GameObject achievementsNotification;
    private TextMeshProUGUI achievementsNotificationCount;
    private GameObject calendarNotification;
    private TextMeshProUGUI calendarDayText;
    private GameObject leagueButton;
    private GameObject leagueNotification;

    internal void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        achievementsNotification = transform.Find("AchievementsButton/Notification").gameObject;
        achievementsNotificationCount = achievementsNotification.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        calendarNotification = transform.Find("CalendarButton/Notification").gameObject;
        calendarDayText = transform.Find("CalendarButton/DayText").GetComponent<TextMeshProUGUI>();
        socialWindowNotificationCount = transform.Find("RankingButton/Notification/Text").GetComponent<TextMeshProUGUI>();
        leagueButton = transform.Find("LeagueButton").gameObject;
        leagueNotification = leagueButton.transform.Find("Notification").gameObject;

        // Window prefabs are stored inactive; each window sets itself up in Init.
        settingsWindow = Instantiate(settingsWindowPrefab);
        CommonUi.Instance.AddOverlay(settingsWindow.gameObject);
        settingsWindow.Init();

        achievementsWindow = Instantiate(achievementsWindowPrefab);
        CommonUi.Instance.AddOverlay(achievementsWindow.gameObject);

        weeklyCalendar = Instantiate(weeklyCalendarPrefab);
        CommonUi.Instance.AddOverlay(weeklyCalendar.gameObject);
        weeklyCalendar.Init();

        socialWindow = Instantiate(socialWindowPrefab);
        CommonUi.Instance.AddOverlay(socialWindow.gameObject);
        socialWindow.Init();

        leagueRankingWindow = Instantiate(leagueRankingWindowPrefab);
        CommonUi.Instance.AddOverlay(leagueRankingWindow.gameObject);
        leagueRankingWindow.Init();

        leagueInfoOnLoginWindow = Instantiate(leagueInfoOnLoginWindowPrefab);
        CommonUi.Instance.AddOverlay(leagueInfoOnLoginWindow.gameObject);
        leagueInfoOnLoginWindow.Init();

        // Run last, once every window and badge reference exists.
        UpdateButtons();
    }

    public void AddGemMeterDetail()
    {
        gemMeterDetailInstance = Instantiate(gemMeterDetailPrefab);
        CommonUi.Instance.AddOverlay(gemMeterDetailInstance.gameObject);
        gemMeterDetailInstance.Init();
    }

    /// <summary>
    /// Badges: achievements ready to collect, today's calendar reward unclaimed, the Facebook
    /// connect bonus not yet taken, and a league not yet joined. The league button shows only while
    /// the player's league is open to them.
    /// </summary>
    public void UpdateButtons()
    {
        // The badge references are filled only in Init, so a call that comes before it, such as
        // one after a league sync, returns without touching anything.
        if (achievementsNotification == null)
        {
            return;
        }

        int readyAchievements = 0;
        AchievementsData datas = AchievementsDataManager.Instance != null ? AchievementsDataManager.Instance.datas : null;
        if (datas != null && datas.achievements != null && PlayerDataManager.Instance.AchievementProgress != null)
        {
            foreach (var achievement in datas.achievements)
            {
                AchievementProgress progress;
                // collected counts the levels already taken, so levels[collected] is the next
                // threshold. Example: levels {10, 50, 100}, collected 1, current 60 counts as
                // ready, since 60 reaches 50; with collected 3 all levels are taken and it is not
                // counted. Achievements without a progress entry are skipped.
                if (PlayerDataManager.Instance.AchievementProgress.TryGetValue(achievement.Key, out progress)
                    && progress.collected < achievement.Value.levels.Length && progress.current >= achievement.Value.levels[progress.collected])
                {
                    readyAchievements++;
                }
            }
        }
        SetNotification(achievementsNotification, achievementsNotificationCount, readyAchievements);

        WeeklyCalendar.CalendarData calendar = WeeklyCalendar.Instance != null ? WeeklyCalendar.Instance.calenderData : null;
        // currentDay indexes weeklyRewards; missing data or an index past the end hides the badge.
        calendarNotification.SetActive(calendar != null && calendar.weeklyRewards != null && calendar.currentDay < calendar.weeklyRewards.Length
            && !calendar.weeklyRewards[calendar.currentDay].claimed);

        bool connectBonusOpen = !FacebookManager.Instance.isLoggedIn && !PlayerDataManager.Instance.FacebookConnectRewardReceived;
        // Shows 1 on the ranking badge while the player is not logged in to Facebook and has not
        // received the connect reward.
        SetNotification(socialWindowNotificationCount.transform.parent.gameObject, socialWindowNotificationCount, connectBonusOpen ? 1 : 0);

        bool leagueOpen = LeagueRankingWindow.IsLeagueOpen();
        leagueButton.SetActive(leagueOpen);
        // joined is read only when leagueOpen is true, which IsLeagueOpen gives only for a
        // non-null league.
        leagueNotification.SetActive(leagueOpen && !PlayerDataManager.Instance.League.joined);
    }

    static void SetNotification(GameObject badge, TextMeshProUGUI countText, int count)
    {
        // The badge caps at "9+" to fit.
        countText.text = count > 9 ? "9+" : count.ToString();
        badge.SetActive(count > 0);
    }

    public void SetCalendarButtonDayText(int currentDay)
    {
        // currentDay starts at 0, so day 0 uses the key ending in 1.
        calendarDayText.text = LocalizationController.instance.Localize("Weekly_Calendar_Abbrevation_Day" + (currentDay + 1));
    }

    /// <summary>
    /// Opens an overlay; SwitchOverlay would close one that is already open.
    /// </summary>
    static void Show(GameObject window)
    {
        if (!window.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(window);
        }
    }

    public void SettingsClicked()
    {
        Show(settingsWindow.gameObject);
    }

    public void AchievementsClicked()
    {
        Show(achievementsWindow.gameObject);
        achievementsWindow.Open();
    }

    public void CalendarClicked()
    {
        // A sync starts only when data is needed and none is running; the window opens at once and
        // fills when the data arrives.
        if (weeklyCalendar.NeedCalendarData() && !weeklyCalendar.IsSyncing)
        {
            SceneController.Instance.StartCoroutine(weeklyCalendar.SyncWeeklyCalendar());
        }
        Show(weeklyCalendar.gameObject);
    }

    public void RankingClicked()
    {
        Show(socialWindow.gameObject);
        socialWindow.Open();
    }

    public void OpenRankingWindowWithFbLogin()
    {
        Show(socialWindow.gameObject);
        socialWindow.OpenWithSocialLogin();
    }

    /// <summary>
    /// A league not yet joined opens its invitation (or last result) first; its closing opens the
    /// ranking.
    /// </summary>
    public void LeagueClicked()
    {
        // No null check: the league button is active only while IsLeagueOpen, which needs a
        // league.
        if (!PlayerDataManager.Instance.League.joined)
        {
            leagueInfoOnLoginWindow.Open();
        }
        else
        {
            leagueRankingWindow.Open();
        }
    }

    public void OpenGemMeterDetail()
    {
        // Needs AddGemMeterDetail to have run first.
        Show(gemMeterDetailInstance.gameObject);
        gemMeterDetailInstance.StartAnimation();
    }
}
