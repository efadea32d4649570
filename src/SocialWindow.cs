/*
 * Shows a social window with three ranking tabs: global players, alliances and Facebook friends.
 * Init caches the child objects by path. Open or OpenWithSocialLogin then starts a coroutine that
 * fills the headers and downloads the player list and then the alliance list, calling UpdateUI
 * after each download. UpdateUI rebuilds whichever panel is active. The players and alliances
 * grids draw rows from one shared pool. The friends grid reuses its own children. Skip-button
 * cooldowns for friends are kept in a label-to-time map, and the interval callback counts them
 * down and triggers a rebuild when one expires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Facebook.Unity;
using JetBrains.Annotations;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class SocialWindow : TimedScript
{
    public static SocialWindow Instance { get; private set; }

    [SerializeField] private Transform rankingPrefabNormal;
    [SerializeField] private Transform rankingPrefabFB;
    [SerializeField] private Color playerBackgroundColor;

    private Toggle friendsButton;
    private Transform playersPanel, alliancesPanel, friendsPanelConnected, friendsPanelDisconnected;
    private TextMeshProUGUI loadingText;
    private TextMeshProUGUI playerName, playerScoreLabel, allianceTopPlayers, allianceName, playerRankingLabel, playerPowerLabel;
    private TextMeshProUGUI allianceRankingLabel, alliancePowerLabel;
    private TextMeshProUGUI facebookRewardGems;
    private Dictionary<TextMeshProUGUI, DateTime> timers;
    private TextMeshProUGUI friendNotificationCountText;
    private List<Transform> playerRankingItems;
    private Ranking[] rankings;
    private AllianceData[] allianceRankings;
    private Transform playerRankingContainer, allianceRankingContainer, friendsRankingContainer;

    private void Awake()
    {
        // The window exposes itself through this static property. The inherited interval is set to
        // 1.0, so the cooldown text written in TriggerAtInterval changes in whole-second steps.
        SocialWindow.Instance = this;
        interval = 1.0f;
    }

    /// <summary>
    /// Must run before Open, the tab handlers or UpdateUI, since they all read the fields it fills.
    /// It finds every child by a fixed hierarchy path, so renaming an object in the prefab breaks
    /// the matching Find. It leaves the connected friends panel visible and hides the other panels,
    /// the loading text and the notification badge.
    /// </summary>
    public void Init()
    {
        playerRankingItems = new List<Transform>();

        //Tabs
        friendsButton = transform.Find("Tabs/FriendRankingsTab").GetComponent<Toggle>();
        friendNotificationCountText = friendsButton.transform.Find("Notification/Text").GetComponent<TextMeshProUGUI>();
        friendNotificationCountText.transform.parent.gameObject.SetActive(false);

        //Panels
        playersPanel = transform.Find("PlayersContainer");
        playersPanel.gameObject.SetActive(false);
        alliancesPanel = transform.Find("AlliancesContainer");
        alliancesPanel.gameObject.SetActive(false);
        friendsPanelConnected = transform.Find("FriendsContainerConnected");
        friendsPanelConnected.gameObject.SetActive(true);
        friendsPanelDisconnected = transform.Find("FriendsContainerDisconnected");
        friendsPanelDisconnected.gameObject.SetActive(false);

        //Status
        loadingText = transform.Find("LoadingText").GetComponent<TextMeshProUGUI>();
        loadingText.gameObject.SetActive(false);

        //Labels
        playerName = transform.Find("PlayersContainer/HeaderHighscore/Name/PlayerName").GetComponent<TextMeshProUGUI>();
        allianceName = transform.Find("AlliancesContainer/HeaderHighscore/Name/AllianceName").GetComponent<TextMeshProUGUI>();
        playerScoreLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>();
        allianceTopPlayers = transform.Find("PlayersContainer/HeaderHighscore/Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
        playerRankingLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>();
        playerPowerLabel = transform.Find("PlayersContainer/HeaderHighscore/PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>();
        allianceRankingLabel = transform.Find("AlliancesContainer/HeaderHighscore/PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>();
        alliancePowerLabel = transform.Find("AlliancesContainer/HeaderHighscore/PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>();

        playerRankingContainer = transform.Find("PlayersContainer/ScrollRect/Content/Grid");
        allianceRankingContainer = transform.Find("AlliancesContainer/ScrollRect/Content/Grid");
        friendsRankingContainer = transform.Find("FriendsContainerConnected/ScrollRect/Content/Grid");

        facebookRewardGems = transform.Find("FriendsContainerDisconnected/ConnectPanel/Bonus3/InvitePanelText").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Unity cannot start a coroutine on an inactive GameObject, so both entry points do nothing
    /// unless the window is active.
    /// </summary>
    public void Open()
    {
        if (gameObject.activeSelf)
        {
            StartCoroutine(OpenInternal(false));
        }
    }

    public void OpenWithSocialLogin()
    {
        if (gameObject.activeSelf)
        {
            StartCoroutine(OpenInternal(true));
        }
    }

    /// <summary>
    /// Each step refreshes the headers from local player data before the requests. The two
    /// downloads run in sequence. A failed request shows the error text, posts a message and
    /// throws, which ends the coroutine. So if the player list fails, the alliance list is never
    /// requested.
    /// </summary>
    private IEnumerator OpenInternal(bool openSocialTab)
    {
        // Turning the friends toggle on fires its change handler, which shows the friends panel
        // that matches the login state.
        if (openSocialTab)
        {
            friendsButton.isOn = true;
        }

        // The swap runs only when the connected panel is the visible one. It corrects that panel
        // against the current login state, because the login may have changed since the window was
        // last shown.
        if (friendsPanelConnected.gameObject.activeSelf)
        {
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(true);
                friendsPanelDisconnected.gameObject.SetActive(false);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(true);
                friendsPanelConnected.gameObject.SetActive(false);
            }
        }

        // Puts the configured gem reward for connecting to Facebook into the localized bonus text.
        facebookRewardGems.text = string.Format(LocalizationController.instance.Localize("fb_bonus3"), GameSettingsManager.Instance.GameSettings.connectToFacebookReward.gems);

        //Player entry label
        playerName.text = PlayerDataManager.Instance.PlayerName;

        //Alliance header
        var alliance = PlayerDataManager.Instance.Alliance;

        Transform logo1 = transform.Find("PlayersContainer/HeaderHighscore/AllianceLogo");
        Transform logo2 = transform.Find("AlliancesContainer/HeaderHighscore/AllianceLogo");

        playerScoreLabel.text = PlayerDataManager.Instance.Level.ToString();
        playerRankingLabel.text = PlayerDataManager.Instance.Score.ToString();
        playerPowerLabel.text = SceneController.Instance.PlayerShip.GetPower().ToString();

        // Without an alliance, the alliance tab shows its "not available" header. Only the
        // players-tab logo needs hiding, because the alliances-tab logo sits inside the header
        // that is switched off here.
        if (alliance == null)
        {
            transform.Find("AlliancesContainer/HeaderHighscore").gameObject.SetActive(false);
            transform.Find("AlliancesContainer/HeaderHighscoreNA").gameObject.SetActive(true);

            logo1.gameObject.SetActive(false);

            allianceTopPlayers.text = String.Empty;
        }
        else
        {
            transform.Find("AlliancesContainer/HeaderHighscore").gameObject.SetActive(true);
            transform.Find("AlliancesContainer/HeaderHighscoreNA").gameObject.SetActive(false);

            // rankingPoints is nullable, and a missing value is shown as "n/a".
            allianceRankingLabel.text = (alliance.rankingPoints != null) ? String.Empty + alliance.rankingPoints.Value : "n/a";
            transform.Find("AlliancesContainer/HeaderHighscore/AllianceLevel/Text").GetComponent<TextMeshProUGUI>().text = alliance.level.ToString();

            transform.Find("AlliancesContainer/HeaderHighscore/RewardText").gameObject.SetActive(false);
            transform.Find("AlliancesContainer/HeaderHighscore/PlayerPower").gameObject.SetActive(false);

            // The same alliance icon is drawn into both headers, so the two tabs stay in step.
            alliance.FillCompleteIcon(logo1);
            alliance.FillCompleteIcon(logo2);

            allianceTopPlayers.text = alliance.name;
            allianceName.text = alliance.name;
        }

        if (!openSocialTab)
        {
            // The loading text appears only when the visible tab's list has not been fetched yet.
            // On a later open, the lists from the previous fetch stay on screen while the new
            // requests run.
            if (((rankings == null && playersPanel.gameObject.activeSelf) || (allianceRankings == null && alliancesPanel.gameObject.activeSelf)))
            {
                loadingText.gameObject.SetActive(true);
            }
        }

        //Check player ranking
        string url = Properties.instance.urls.client.toplistGlobal;

        var tWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));
        if (!tWww.answer.isSuccess)
        {
            loadingText.text = LocalizationController.instance.Localize("Ranking_LoadingFailedError");
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Ranking_LoadingFailedError"));
            throw new TitanException("Failed to load player ranking list", tWww.answer.statusCode);
        }

        // The answer is a JSON array mapped onto the nested Ranking class. UpdateUI is called
        // right away, so the players tab fills before the alliance request starts.
        rankings = JsonConvert.DeserializeObject<Ranking[]>(tWww.answer.text);

        UpdateUI();

        //Check alliance ranking
        url = Properties.instance.urls.client.toplistAlliances;

        tWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));
        if (!tWww.answer.isSuccess)
        {
            loadingText.text = LocalizationController.instance.Localize("Ranking_LoadingFailedError");
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Ranking_LoadingFailedError"));
            throw new TitanException("Failed to load alliance ranking list", tWww.answer.statusCode);
        }

        // The alliance list is stored the same way, and a second UpdateUI draws the alliances tab
        // if it is the one showing.
        allianceRankings = JsonConvert.DeserializeObject<AllianceData[]>(tWww.answer.text);

        UpdateUI();
    }

    /// <summary>
    /// Rebuilds only one panel, checked in order: players, then alliances, then friends. A null
    /// ranking array means it is still loading, so the loading text is shown instead of rows.
    /// </summary>
    private void UpdateUI()
    {
        loadingText.gameObject.SetActive(false);

        // Clearing the map stops all cooldown countdowns. Only the friends branch creates a new
        // map, so the players and alliances tabs never tick.
        timers = null;

        // Refreshes the shared notification counter first, then copies its text and badge
        // visibility onto the friends tab badge.
        MiscButtons.Instance.UpdateButtons();
        friendNotificationCountText.text = MiscButtons.Instance.socialWindowNotificationCount.text;
        friendNotificationCountText.transform.parent.gameObject.SetActive(MiscButtons.Instance.socialWindowNotificationCount.transform.parent.gameObject.activeSelf);

        if (playersPanel.gameObject.activeSelf)
        {
            if (rankings != null)
            {
                var i = 1;

                // Rows are numbered from 1 in array order, so the server's order decides each
                // row's rank.
                foreach (Ranking ranking in rankings)
                {
                    // The viewer's own row is found by matching the ranking's ship id against the
                    // local ship's id.
                    bool isPlayer = ranking.ship == SceneController.Instance.PlayerShip.ShipController.ShipData.shipId;

                    Transform lineTransform = GetRankingLine(i, playerRankingContainer);

                    lineTransform.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = i + ".";
                    lineTransform.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = String.Empty + ranking.level;
                    lineTransform.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = ranking.name;
                    lineTransform.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = String.Empty + ranking.score;
                    // For the viewer's own row, the ship's live power is shown instead of the
                    // value from the server.
                    lineTransform.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = isPlayer ? SceneController.Instance.PlayerShip.GetPower().ToString() : ranking.power.ToString();
                    lineTransform.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Ranking_ButtonScout");
                    lineTransform.Find("Background").GetComponent<Image>().color = isPlayer ? playerBackgroundColor : Color.white;

                    TextMeshProUGUI rankingNamePlayerAlliance = lineTransform.Find("Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
                    Transform rankingAllianceLogo = lineTransform.Find("AllianceLogo");

                    if (ranking.alliance != null)
                    {
                        ranking.alliance.FillCompleteIcon(rankingAllianceLogo);
                        rankingAllianceLogo.gameObject.SetActive(true);
                        rankingNamePlayerAlliance.text = ranking.alliance.name;
                        rankingNamePlayerAlliance.gameObject.SetActive(true);
                    }
                    else
                    {
                        rankingAllianceLogo.gameObject.SetActive(false);
                        rankingNamePlayerAlliance.gameObject.SetActive(false);
                    }

                    TitanButton scoutButton = lineTransform.Find("ActionButton").GetComponent<TitanButton>();
                    // The viewer cannot scout their own ship. Listeners are replaced on each pass
                    // because the row objects are reused.
                    scoutButton.SetInteractable(!isPlayer);
                    AddScoutButtonListeners(scoutButton, ranking.ship, ranking.name, ranking.level, ranking.power, false);

                    i++;
                }

                // After the loop, i is one past the last filled rank. The decrement makes it the
                // index of the first unused pool row. Example: with 3 rankings, i ends at 4 and
                // drops to 3. In a pool of 5, rows at indices 3 and 4 are hidden.
                i--;

                for (; i < playerRankingItems.Count; i++)
                {
                    playerRankingItems[i].gameObject.SetActive(false);
                }
            }
            else
            {
                loadingText.gameObject.SetActive(true);
            }

            // The players and alliances tabs hide both friends panels, so only one tab's content
            // is visible.
            friendsPanelConnected.gameObject.SetActive(false);
            friendsPanelDisconnected.gameObject.SetActive(false);
        }
        else if (alliancesPanel.gameObject.activeSelf)
        {
            if (allianceRankings != null)
            {
                var i = 1;

                foreach (AllianceData alli in allianceRankings)
                {
                    Transform lineTransform = GetRankingLine(i, allianceRankingContainer);

                    lineTransform.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = i + ".";
                    lineTransform.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = String.Empty + alli.level;
                    lineTransform.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = alli.name;

                    // Alliance rows reuse the player row prefab, so the sub-line that shows a
                    // player's alliance is hidden here.
                    lineTransform.Find("Name/PlayerAlliance").gameObject.SetActive(false);

                    lineTransform.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = alli.rankingPoints != null ? (String.Empty + alli.rankingPoints.Value) : String.Empty;
                    // Power and ranking points are nullable. A missing value leaves the cell
                    // empty, and power is passed through FormatBigNumber.
                    lineTransform.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = alli.power != null ? String.Empty + alli.power.Value.FormatBigNumber() : String.Empty;
                    lineTransform.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Ranking_ButtonScout");

                    // The player's own alliance is highlighted by comparing alliance ids. A player
                    // with no alliance matches no row.
                    bool isOwnAlliance = PlayerDataManager.Instance.Alliance != null && (PlayerDataManager.Instance.Alliance.allianceId == alli.allianceId);
                    lineTransform.Find("Background").GetComponent<Image>().color = isOwnAlliance ? playerBackgroundColor : Color.white;

                    Transform rankingAllianceLogo = lineTransform.Find("AllianceLogo");
                    alli.FillCompleteIcon(rankingAllianceLogo);
                    rankingAllianceLogo.gameObject.SetActive(true);

                    TitanButton button = lineTransform.Find("ActionButton").GetComponent<TitanButton>();
                    button.SetInteractable(true);
                    var buttonLabel = button.transform.Find("Text").GetComponent<TextMeshProUGUI>();

                    // Joining is possible only under all of these conditions: the player has no
                    // alliance, the bridge upgrade level meets the configured minimum, and the
                    // first ALLIANCE_CENTER room exists with an upgrade level above zero.
                    bool joinButtonActiveAndAvailable = (PlayerDataManager.Instance.Alliance == null) &&
                                                        (SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.allianceSettings.requiredBridgeLevel) &&
                                                        (SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER).Count > 0) &&
                                                        (SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER)[0].data.upgradeLevel > 0);

                    // The button is also disabled when the alliance is CLOSED, when it is full, or
                    // when the player already has a pending request to it. Full means the member
                    // count has reached maxMembers for the alliance's own level. The level is used
                    // directly as an index into allianceProgression.
                    if (!joinButtonActiveAndAvailable ||
                        (alli.inviteType == AllianceType.CLOSED) ||
                        (alli.members.Length >= GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[alli.level].maxMembers) ||
                        PlayerDataManager.Instance.AllianceRequests.Contains(alli.allianceId))
                    {
                        button.SetInteractable(false);
                    }

                    // The label depends only on the invite type: OPEN gives the join text,
                    // REQUEST_ONLY and CLOSED give the apply text. Any other value throws and ends
                    // the rebuild partway through the list.
                    if (alli.inviteType == AllianceType.OPEN)
                    {
                        buttonLabel.text = LocalizationController.instance.Localize("AllianceWindow_JoinAllianceButton");
                    }
                    else if (alli.inviteType == AllianceType.REQUEST_ONLY || alli.inviteType == AllianceType.CLOSED)
                    {
                        buttonLabel.text = LocalizationController.instance.Localize("AllianceWindow_ApplyAllianceButton");
                    }
                    else
                    {
                        throw new TitanException("Unexpected alliance invite type " + alli.inviteType, -1);
                    }

                    // The pooled row may still hold a listener from an earlier rebuild. Removing
                    // listeners first keeps one click from acting on several alliances.
                    button.onClick.RemoveAllListeners();
                    AllianceData tmp = alli;
                    button.onClick.AddListener(() => JoinOrApplyToAllianceClicked(tmp, button));

                    i++;
                }

                i--;

                for (; i < playerRankingItems.Count; i++)
                {
                    playerRankingItems[i].gameObject.SetActive(false);
                }
            }
            else
            {
                loadingText.gameObject.SetActive(true);
            }

            friendsPanelConnected.gameObject.SetActive(false);
            friendsPanelDisconnected.gameObject.SetActive(false);
        }
        else if (friendsPanelConnected.gameObject.activeSelf)
        {
            // Friend data comes back through a callback. The loading text stays up until that
            // callback runs.
            loadingText.text = LocalizationController.instance.Localize("Application_Loading");
            loadingText.gameObject.SetActive(true);

            FacebookManager.Instance.GetFriendsListWithInstalledApp(friendsList =>
            {
                // i counts from 0 here, so ranks are shown as i + 1. All children are hidden
                // first, and GetFriendRankingLine turns back on only the rows this list uses.
                int i = 0;

                for (int c = 0; c < friendsRankingContainer.childCount; c++)
                {
                    friendsRankingContainer.GetChild(c).gameObject.SetActive(false);
                }

                loadingText.gameObject.SetActive(false);

                // The player's own picture is requested from the Facebook Graph picture endpoint,
                // using the stored user id.
                var pic = String.Format("https://graph.facebook.com/{0}/picture?type=square", FacebookManager.Instance.facebookUserID);

                // The player joins the list as a regular entry. Its level, score, power and
                // alliance are filled from local data, so it ranks against friends by the same
                // score.
                var myself = new FacebookFriend(LocalizationController.instance.Localize("fb_you"), string.Empty, pic);
                myself.xp = PlayerDataManager.Instance.Xp;
                if (PlayerDataManager.Instance.Alliance != null)
                {
                    myself.allianceData = PlayerDataManager.Instance.Alliance;
                }
                myself.name = PlayerDataManager.Instance.PlayerName;
                myself.score = PlayerDataManager.Instance.Score;
                myself.power = SceneController.Instance.PlayerShip.GetPower();
                
                friendsList.Add(myself);

                // OrderByDescending is a stable sort, so friends with equal scores keep their
                // incoming order. The player, added last, comes after any friend with the same
                // score.
                friendsList = friendsList.OrderByDescending(o => o.score).ToList();

                // The upgrading room is read once per rebuild and captured by every skip-button
                // listener in this pass.
                Room currentlyUpgradingRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();

                timers = new Dictionary<TextMeshProUGUI, DateTime>();

                foreach (FacebookFriend friend in friendsList)
                {
                    Debug.Log(friend.ToString());

                    Transform lineTransform = GetFriendRankingLine(i);

                    lineTransform.Find("RankNumber").GetComponent<TextMeshProUGUI>().text = (i + 1) + ".";
                    // Friends carry XP rather than a level, so the level is derived through the
                    // game settings.
                    lineTransform.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.Xp2Level(friend.xp).ToString();
                    lineTransform.Find("Name/PlayerName").GetComponent<TextMeshProUGUI>().text = friend.name;
                    lineTransform.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text = friend.score.ToString();
                    lineTransform.Find("PlayerPower/PlayerPowerText").GetComponent<TextMeshProUGUI>().text = friend.power.ToString();

                    TextMeshProUGUI rankingNamePlayerAlliance = lineTransform.Find("Name/PlayerAlliance").GetComponent<TextMeshProUGUI>();
                    Transform rankingAllianceLogo = lineTransform.Find("AllianceLogo");

                    // Only a friend who has alliance data shows the alliance logo and name.
                    // Otherwise both are hidden, because a reused row may still show a previous
                    // friend's alliance.
                    if (friend.allianceData != null)
                    {
                        Transform allianceIconTransform = lineTransform.Find("AllianceLogo");
                        friend.allianceData.FillCompleteIcon(allianceIconTransform);
                        rankingNamePlayerAlliance.text = friend.allianceData.name;
                        rankingAllianceLogo.gameObject.SetActive(true);
                        rankingNamePlayerAlliance.gameObject.SetActive(true);
                    }
                    else
                    {
                        rankingAllianceLogo.gameObject.SetActive(false);
                        rankingNamePlayerAlliance.gameObject.SetActive(false);
                    }

                    lineTransform.Find("FBAvatar/FriendFirstName").GetComponent<TextMeshProUGUI>().text = friend.friendName;
                    var avatar = lineTransform.Find("FBAvatar/AvatarImage").GetComponent<RawImage>();
                    FacebookManager.Instance.SetFriendsPicture(friend, avatar);

                    // The player's own entry is found by reference, since it is the object created
                    // above. It gets the highlight color and no visit or skip button.
                    if (friend == myself)
                    {
                        lineTransform.Find("Background").GetComponent<Image>().color = playerBackgroundColor;
                        lineTransform.Find("VisitButton").gameObject.SetActive(false);
                        lineTransform.Find("SkipButton").gameObject.SetActive(false);
                    }
                    else
                    {
                        FacebookFriend fbFriend = friend;

                        TitanButton scoutButton = lineTransform.Find("VisitButton").GetComponent<TitanButton>();

                        scoutButton.gameObject.SetActive(true);
                        AddScoutButtonListeners(scoutButton, fbFriend.shipID, fbFriend.name, GameSettingsManager.Instance.GameSettings.Xp2Level(fbFriend.xp), fbFriend.power, true);
                        // The visit button is disabled for the friend whose facebookId equals
                        // LunaFacebookId.
                        scoutButton.SetInteractable(fbFriend.facebookId != FacebookManager.Instance.LunaFacebookId);

                        // buildTimeReduction is in minutes. Example: 15 gives a TimeSpan of 900
                        // seconds, which is formatted into the skip label.
                        TimeSpan reductionTime = TimeSpan.FromMinutes(fbFriend.buildTimeReduction);
                        TitanButton skipButton = lineTransform.Find("SkipButton").GetComponent<TitanButton>();

                        skipButton.gameObject.SetActive(true);

                        TextMeshProUGUI skipButtonText = skipButton.GetComponentInChildren<TextMeshProUGUI>();

                        // The available time is converted to UTC before comparing it with
                        // TitanUtcNow. A time already passed, or DateTime.MaxValue, shows the skip
                        // label with the reduction amount.
                        if (fbFriend.buildTimeReductionAvailableAt.ToUniversalTime() <= TitanTime.TitanUtcNow() ||
                            fbFriend.buildTimeReductionAvailableAt == DateTime.MaxValue)
                        {
                            skipButtonText.text = string.Format(LocalizationController.instance.Localize("buildTimeBooster_SkipTime"),
                                                                    ((int)reductionTime.TotalSeconds).FormatAsDurationStatic());

                            skipButton.onClick.RemoveAllListeners();
                            // After the help window handles the skip, the whole friends list is
                            // rebuilt, so the button's new state and cooldown appear.
                            skipButton.onClick.AddListener(() =>
                            {
                                SocialHelpWindow.Instance.ReductionButtonListener(skipButton, fbFriend, reductionTime, currentlyUpgradingRoom);
                                UpdateUI();
                            });

                            // With DateTime.MaxValue, or when no room is upgrading, the label is
                            // shown but the button stays disabled.
                            skipButton.SetInteractable((fbFriend.buildTimeReductionAvailableAt != DateTime.MaxValue) && (currentlyUpgradingRoom != null));
                        }
                        else
                        {
                            skipButton.SetInteractable(false);
                            // During a cooldown, the label becomes a countdown. The interval
                            // callback ticks it until the time passes, then rebuilds the list.
                            timers.Add(skipButtonText, fbFriend.buildTimeReductionAvailableAt.ToUniversalTime());                           
                        }

                        lineTransform.Find("Background").GetComponent<Image>().color = Color.white;
                    }

                    i++;
                }

                // Called once right away, so the countdown labels show real values without waiting
                // for the next interval.
                TriggerAtInterval();

            }, false);
        }
    }

    /// <summary>
    /// index is zero-based and is matched directly to the container's children. A new row is made
    /// only when the index reaches the child count.
    /// </summary>
    private Transform GetFriendRankingLine(int index)
    {
        Transform retVal;

        if (index < friendsRankingContainer.childCount)
        {
            retVal = friendsRankingContainer.GetChild(index);
        }
        else
        {
            retVal = Instantiate(rankingPrefabFB);
            // SetParent without the second argument keeps world scale, so local scale is reset to
            // one after parenting under the scaled UI.
            retVal.SetParent(friendsRankingContainer);
            retVal.localScale = Vector3.one;
        }

        retVal.gameObject.SetActive(true);

        return retVal;
    }

    /// <summary>
    /// rank is one-based. Rows come from playerRankingItems, a single pool shared by the players
    /// and alliances grids. A row moves between the two grids when the tab changes. Example: a pool
    /// of 10 rows and rank 11 creates a new row and appends it at index 10.
    /// </summary>
    private Transform GetRankingLine(int rank, Transform container)
    {
        Transform retVal;

        if (playerRankingItems.Count >= rank)
        {
            retVal = playerRankingItems[rank - 1];
        }
        else
        {
            retVal = Instantiate(rankingPrefabNormal);
            playerRankingItems.Add(retVal);
        }

        // Reparenting only on a container change keeps the sibling order stable on repeated
        // refreshes. SetSiblingIndex places a moved row at its rank position in the target grid,
        // and the false argument keeps the prefab's local layout instead of its world position.
        if (retVal.parent != container)
        {
            retVal.SetParent(container, false);
            retVal.SetSiblingIndex(rank - 1);
        }

        retVal.gameObject.SetActive(true);

        return retVal;
    }

    /// <summary>
    /// The closure captures the id, name, level, power and friend flag at the time of the call.
    /// Clearing listeners first stops reused rows from scouting several ships per click.
    /// </summary>
    private void AddScoutButtonListeners(TitanButton scoutButton, string shipId, string playerName, int level, int power, bool isFriend)
    {
        scoutButton.onClick.RemoveAllListeners();
        scoutButton.onClick.AddListener(() =>
        {
            Debug.Log(String.Format("Scouting ship with the ID: {0} of the player: {1}", shipId, playerName));
            SceneController.Instance.ScoutPlayer(shipId, playerName, level, isFriend, power);
        });
    }

    /// <summary>
    /// For an OPEN alliance, the player's alliance is set locally at once. The rebuild then finds
    /// Alliance is no longer null, so it disables every join button and highlights the joined
    /// alliance.
    /// </summary>
    private void JoinOrApplyToAllianceClicked(AllianceData alliance, TitanButton button)
    {
        JoinAllianceWindow.Instance.JoinOrApplySelectedAlliance(alliance, button.gameObject);
        if (alliance.inviteType == AllianceType.OPEN)
        {
            PlayerDataManager.Instance.Alliance = alliance;
            UpdateUI();
        }
    }

    /// <summary>
    /// Each tab handler shows or hides its own panel and then rebuilds. UpdateUI decides which
    /// branch to draw from the panels that are active after the change.
    /// </summary>
    public void OnPlayersTabToggle(bool toggle)
    {
        if (toggle)
        {
            playersPanel.gameObject.SetActive(true);
        }
        else
        {
            playersPanel.gameObject.SetActive(false);
        }

        UpdateUI();
    }

    public void OnAlliancesTabToggle(bool toggle)
    {
        if (toggle)
        {
            alliancesPanel.gameObject.SetActive(true);
        }
        else
        {
            alliancesPanel.gameObject.SetActive(false);
        }

        UpdateUI();
    }

    /// <summary>
    /// Whether this targets the connected or disconnected panel depends on the login state when the
    /// toggle fires.
    /// </summary>
    public void OnFriendsTabToggle(bool toggle)
    {
        if (toggle)
        {
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(true);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(true);
            }
        }
        else
        {
            if (FacebookManager.Instance.isLoggedIn)
            {
                friendsPanelConnected.gameObject.SetActive(false);
            }
            else
            {
                friendsPanelDisconnected.gameObject.SetActive(false);
            }
        }

        UpdateUI();
    }

    /// <summary>
    /// The connected panel and loading text appear before the login request finishes. Once the
    /// callback runs, the connected panel's visibility follows the real login result. The friends
    /// toggle state is then applied again, which shows the disconnected panel after a failed login
    /// and starts a rebuild.
    /// </summary>
    public void ConnectToFacebook()
    {
        friendsPanelConnected.gameObject.SetActive(true);
        friendsPanelDisconnected.gameObject.SetActive(false);

        loadingText.gameObject.SetActive(true);
        loadingText.text = LocalizationController.instance.Localize("Application_Loading");

        FacebookManager.Instance.LoginToFB(() =>
        {
            Debug.Log("fb login callback ");
            friendsPanelConnected.gameObject.SetActive(FacebookManager.Instance.isLoggedIn);
            OnFriendsTabToggle(friendsButton.isOn);
        });
    }

    public void InviteFriends()
    {
        FacebookManager.Instance.InviteFriends();
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Each cooldown is shown as whole seconds left until its stored UTC time, and values at zero
    /// or below count as expired. Example: a time 90.7 seconds ahead shows 90. One flag is
    /// collected during the loop, so several expirations in the same tick lead to a single rebuild
    /// after it.
    /// </summary>
    public override void TriggerAtInterval()
    {
        if (timers != null)
        {
            var needUpdate = false;

            foreach (var timerText in timers.Keys)
            {
                var time = (int)timers[timerText].Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
                timerText.text = string.Format(LocalizationController.instance.Localize("DonationWindow_CoolDownRemaining"), time.FormatAsDurationDynamic());
                if (time <= 0)
                {
                    needUpdate = true;
                }
            }

            if (needUpdate)
            {
                UpdateUI();
            }
        }
    }

    /// <summary>
    /// This is the shape of one entry in the global player list. Json.NET fills it by matching
    /// field names to JSON keys, and UsedImplicitly marks it as created through reflection.
    /// </summary>
    [UsedImplicitly]
    private class Ranking
    {
        public string name;
        public int level;
        public int xp;
        public int score;
        public string ship;
        public int power;
        public AllianceData alliance;
    }
}
