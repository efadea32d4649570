/*
 * Lists Facebook friends who have the app installed and lets the player spend each friend's help
 * to shorten the build time of the selected room. UpdateUI asks FacebookManager for the list,
 * sorts it by when each friend's help is available, and fills a pool of reused line objects.
 * Friends still on cooldown get a disabled button and a countdown that TriggerAtInterval refreshes
 * on each tick. A click adds the speedup to the room locally, marks the friend as used and sends
 * the reduction to the server in a coroutine. If any reduction was applied while the window was
 * open, closing it forces a fresh sync of the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using ExtensionMethods;

public class SocialHelpWindow : TimedScript
{
    
	/// <summary>
	/// Set in Awake; the last window to wake is the one returned.
	/// </summary>
	public static SocialHelpWindow Instance {
		get;
		private set;
	}

    [SerializeField] Transform helpLine;
    Transform friendsContainer;
    /// <summary>
    /// Pool of line objects, created lazily by GetLine and kept in list order.
    /// </summary>
    List<Transform> lines = null;
    /// <summary>
    /// Maps each cooldown button label to the UTC time its help becomes available; rebuilt as a new
    /// dictionary on every list refresh.
    /// </summary>
    Dictionary<TextMeshProUGUI, DateTime> timers;
    /// <summary>
    /// Cleared while a friend list request is pending, so ticks don't write stale countdowns; set
    /// again once the lines are filled.
    /// </summary>
    bool timerRunning;
    /// <summary>
    /// Reset in OnEnable and set by a click, so OnDisable knows whether the cached friend data has
    /// changed.
    /// </summary>
    bool reductionApplied;
    void Awake(){
        Instance = this;
        friendsContainer = transform.Find("FriendsContainer/ScrollRect/Content/Grid");

        // Sets the tick spacing for TriggerAtInterval; the countdown is recomputed from the clock
        // on each tick, so its accuracy does not depend on this value.
        interval = 1;
    }

    public void UpdateUI(bool forceSyncingData = false)
    {
        timerRunning = false;
        if (lines == null)
        {
            lines = new List<Transform>();
        }
        FacebookManager.Instance.GetFriendsListWithInstalledApp((List<FacebookFriend> friendsList) =>
                                                                {
                                                                    timers = new Dictionary<TextMeshProUGUI, DateTime>();
                                                                    // Sorting puts the earliest availability first;
                                                                    // friends whose help has been used hold
                                                                    // DateTime.MaxValue and so sort last.
                                                                    friendsList = friendsList.OrderBy(f => f.buildTimeReductionAvailableAt).ToList();
                                                                    int i = 0;
                                                                    for (; i < friendsList.Count; i++)
                                                                    {
                                                                        FacebookFriend fb = friendsList[i];
                                                                        Transform line = GetLine(i);
                                                                        line.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = fb.name;
                                                                        line.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.Xp2Level(fb.xp).ToString();
                                                                        line.Find("FBAvatar/FriendFirstName").GetComponent<TextMeshProUGUI>().text = fb.friendName;
                                                                        FacebookManager.Instance.SetFriendsPicture(fb, line.Find("FBAvatar/AvatarImage").GetComponent<RawImage>());

                                                                        var button = line.Find("ActionButton").GetComponent<TitanButton>();
                                                                        var text = line.Find("ActionButton/Text").GetComponent<TextMeshProUGUI>();

                                                                        // Seconds left until this friend's help is
                                                                        // available; zero or negative means it can be used
                                                                        // now.
                                                                        var cooldown = (float)(fb.buildTimeReductionAvailableAt.ToUniversalTime() - TitanTime.TitanUtcNow()).TotalSeconds;

                                                                        if (cooldown > 0 && fb.buildTimeReductionAvailableAt != DateTime.MaxValue)
                                                                        {
                                                                            button.SetInteractable(false);
                                                                            timers.Add(text, fb.buildTimeReductionAvailableAt.ToUniversalTime());
                                                                        }
                                                                        else
                                                                        {
                                                                            // A MaxValue time marks help already used, so that
                                                                            // button stays disabled while still showing the
                                                                            // amount.
                                                                            button.SetInteractable(fb.buildTimeReductionAvailableAt != DateTime.MaxValue);
                                                                            // buildTimeReduction is in minutes; for example 15
                                                                            // becomes 900 seconds before formatting.
                                                                            var reductionTime = TimeSpan.FromMinutes(fb.buildTimeReduction);
                                                                            text.text = string.Format(LocalizationController.instance.Localize("buildTimeBooster_SkipTime"), ((int)reductionTime.TotalSeconds).FormatAsDurationStatic(2));

                                                                            // Lines are reused across refreshes, so old
                                                                            // listeners are cleared first, or a single click
                                                                            // would fire each earlier handler too.
                                                                            button.onClick.RemoveAllListeners();
                                                                            button.onClick.AddListener(() =>
                                                                                {
                                                                                    // The room is read when the button is clicked, not
                                                                                    // when the list is built, so the reduction goes to
                                                                                    // whichever room is selected at that moment.
                                                                                    ReductionButtonListener(button, fb, reductionTime, BuildUi.Instance.WorldInput.Selected.Room);
                                                                                });
                                                                        }

                                                                    }


                                                                    // Lines left over from a longer earlier list are
                                                                    // hidden rather than destroyed.
                                                                    for (; i < lines.Count; i++)
                                                                    {
                                                                        GetLine(i).gameObject.SetActive(false);
                                                                    }

                                                                    timerRunning = true;
                                                                    // Ticks once right away so cooldown labels show
                                                                    // their time at once instead of after the first
                                                                    // interval.
                                                                    TriggerAtInterval();

                                                                }, forceSyncingData);
    }

    public void ReductionButtonListener(TitanButton button, FacebookFriend fbFriend, TimeSpan timeReduction, Room room)
    {
        button.SetInteractable(false);
        reductionApplied = true;

        // The speedup is applied to the room before the server answers; a failed request is only
        // logged.
        room.data.speedupInSeconds += (int)timeReduction.TotalSeconds;
        // MaxValue marks this friend as used, which the next refresh sorts last and shows
        // disabled.
        fbFriend.buildTimeReductionAvailableAt = DateTime.MaxValue;
        string url = String.Format(Properties.instance.urls.client.facebook.applyTimeReduction, room.data.roomId, fbFriend.facebookId);
        // Runs on SceneController, so the request keeps going after this window is deactivated,
        // which would stop its own coroutines.
        SceneController.Instance.StartCoroutine(ApplyReduction(url));

        room.BuildRoom.CheckBuildState();
        // Once the reduction finishes the build, the overlays close and the pending finish
        // notification is cancelled; the upgrade one if the room has an upgrade level, otherwise
        // the build one.
        if (room.data.buildFinished && gameObject.activeSelf)
        {
            CommonUi.Instance.CloseAllOverlays();
            if (room.data.upgradeLevel > 0)
            {
                NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
            }
            else
            {
                NotificationManager.Instance.CancelNotification(NotificationType.BUILD_FINISHED);
            }
        }

        MiscButtons.Instance.UpdateButtons();
    }

    IEnumerator ApplyReduction(string url)
    {
        var tWww = new TitanWWW(url, null);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));
        if (tWww.answer.isSuccess) 
        {
            // The URL contains the friend's id, so finding the built-in helper's id marks the help
            // as coming from the AI rather than a friend.
            string provider = url.IndexOf(FacebookManager.Instance.LunaFacebookId) == -1 ? "friend" : "AI";
            Analytics.DeltaTrackSocial("fbHelperUsed", provider);

            Debug.Log("Time reduction appled succesfully");
        }
        else {
            Debug.LogError("Timer reduction failed!");
        }

    }

    /// <summary>
    /// Returns the pooled line at index, creating and parenting a new one when the pool is too
    /// short.
    /// </summary>
    Transform GetLine(int index)
    {
        Transform line;
        if (lines.Count <= index)
        {
            line = Instantiate(helpLine);
            lines.Add(line);
            line.SetParent(friendsContainer);
        }
        else
        {
            line = lines[index];
        }
        line.gameObject.SetActive(true);
        // SetParent keeps the world transform by default, which can leave an odd local scale under
        // the grid, so it is reset.
        line.localScale = Vector3.one;
        return line;
    }

    public void InviteClicked()
    {
        FacebookManager.Instance.InviteFriends();
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }


    public override void TriggerAtInterval()
    {
        if (timerRunning && timers != null && timers.Count > 0)
        {
            foreach (var timer in timers)
            {
                var val = (int)timer.Value.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
                // An expired cooldown shows zero and triggers a full refresh; that refresh builds
                // a new dictionary rather than editing the one being looped over.
                if (val <= 0)
                {
                    timer.Key.text = String.Format(LocalizationController.instance.Localize("DonationWindow_CoolDownRemaining"), 0.FormatAsDurationDynamic());
                    UpdateUI();
                }
                else
                {
                    timer.Key.text = String.Format(LocalizationController.instance.Localize("DonationWindow_CoolDownRemaining"), val.FormatAsDurationDynamic());
                }
            }
        }
    }

    void OnEnable()
    {
        reductionApplied = false;
    }

    /// <summary>
    /// A forced sync replaces the locally changed friend data with the server's.
    /// </summary>
    void OnDisable(){
        if(reductionApplied){
            UpdateUI(true);
        }
    }
}
