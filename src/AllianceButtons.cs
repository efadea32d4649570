/*
 * Drives the alliance buttons on the main screen and the chat state behind their badges. Init
 * registers the instance, finds the buttons and badges, creates each alliance overlay from its
 * prefab and registers it with CommonUi, then hides the buttons until UpdateButtons runs. Update
 * starts a chat sync whenever the configured interval has passed since the last successful one.
 * The sync fetches messages newer than the latest server-confirmed one, merges them into
 * ChatMessages, replaces local-only copies and sets the unread badge. UpdateAllianceNotification
 * counts leader tasks and donation readiness for the info button badge.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class AllianceButtons : MonoBehaviour
{
	public AllianceWindow allianceWindowPrefab;
	private AllianceWindow allianceWindowInstance;
	public ChatOverlay chatOverlayPrefab;
	private ChatOverlay chatOverlayInstance;
	public JoinAllianceWindow joinAllianceWindowPrefab;
	private JoinAllianceWindow joinAllianceWindowInstance;
	public EditAllianceWindow editAllianceWindowPrefab;
	private EditAllianceWindow editAllianceWindowInstance;
	public DonationWindow donationWindowPrefab;
	private DonationWindow donationWindowInstance;
	public BoostsWindow boostWindowPrefab;
	private BoostsWindow boostWindowInstance;

	/// <summary>
	/// Chooses between the accurate and the normal chat sync interval from alliance settings when
	/// Update checks for a due sync.
	/// </summary>
	public bool UseAccurateChatSyncInterval;

	public AllianceWarState WarState;

	/// <summary>
	/// Holds server messages plus localOnly messages not yet confirmed. The sync reads it from the
	/// end, expecting newer messages there.
	/// </summary>
	public List<ChatMessage> ChatMessages;
	/// <summary>
	/// Stops a second sync coroutine from starting while one is still waiting for the server.
	/// </summary>
	private bool chatSyncInProgress = false;
	private GameObject infoButton;
	private TextMeshProUGUI allianceNotificationCount;
	private GameObject allianceNotification;
	private GameObject chatButton;
	private TextMeshProUGUI chatNotificationCount;
	private GameObject chatNotification;
	private TextMeshProUGUI warNotificationCount;
	private GameObject warNotification;

	public GameObject warButton { get; private set; }

	/// <summary>
	/// Starts at DateTime.MinValue, so the first Update syncs at once. It moves only on a
	/// successful answer, so after a failure the next Update starts another sync once the running
	/// one ends.
	/// </summary>
	private DateTime lastChatSync;

	public static AllianceButtons Instance { get; private set; }
	/// <summary>
	/// Must run before UpdateButtons, the notification methods or any click handler, since they all
	/// use the fields and window instances set here.
	/// </summary>
	public void Init()
	{
		Instance = this;
		infoButton = transform.Find("AllianceInfoButton").gameObject;
		allianceNotification = infoButton.transform.Find("Notification").gameObject;
		allianceNotificationCount = allianceNotification.transform.Find("Text").GetComponent<TextMeshProUGUI>();
		chatButton = transform.Find("ChatButton").gameObject;
		chatNotification = chatButton.transform.Find("Notification").gameObject;
		chatNotificationCount = chatNotification.transform.Find("Text").GetComponent<TextMeshProUGUI>();
		warButton = transform.Find("AllianceWarButton").gameObject;
		warNotification = warButton.transform.Find("Notification").gameObject;
		warNotificationCount = warNotification.transform.Find("Text").GetComponent<TextMeshProUGUI>();

		allianceWindowInstance = Instantiate(allianceWindowPrefab);
		allianceWindowInstance.Init();
		CommonUi.Instance.AddOverlay(allianceWindowInstance.gameObject);

		editAllianceWindowInstance = Instantiate(editAllianceWindowPrefab);
		editAllianceWindowInstance.Init();
		CommonUi.Instance.AddOverlay(editAllianceWindowInstance.gameObject);

		joinAllianceWindowInstance = Instantiate(joinAllianceWindowPrefab);
		joinAllianceWindowInstance.Init();
		CommonUi.Instance.AddOverlay(joinAllianceWindowInstance.gameObject);

		donationWindowInstance = Instantiate(donationWindowPrefab);
		donationWindowInstance.Init();
		CommonUi.Instance.AddOverlay(donationWindowInstance.gameObject);

		boostWindowInstance = Instantiate(boostWindowPrefab);
		boostWindowInstance.Init();
		CommonUi.Instance.AddOverlay(boostWindowInstance.gameObject);

		chatOverlayInstance = Instantiate(chatOverlayPrefab);
		chatOverlayInstance.Init();
		CommonUi.Instance.AddOverlay(chatOverlayInstance.gameObject);

		infoButton.SetActive(false);
		chatButton.SetActive(false);
		warButton.SetActive(false);

		UpdateChatNotification(0);
		UpdateAllianceNotification();

		ChatMessages = new List<ChatMessage>();
		UseAccurateChatSyncInterval = false;
	}

	public void UpdateButtons()
	{
		List<Room> rooms = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER);
		// The info button appears only with an alliance center of upgrade level 1 or more, and
		// only the first such room is checked.
		infoButton.SetActive(rooms.Count > 0 && rooms[0].data.upgradeLevel >= 1);
		chatButton.SetActive(PlayerDataManager.Instance.Alliance != null && !string.IsNullOrEmpty(PlayerDataManager.Instance.Alliance.allianceId));
		// The war button is kept hidden here regardless of alliance state.
		warButton.SetActive(false);
	}

	public void AllianceInfoClicked()
	{
		// Players in an alliance get the alliance window, and others get the join window.
		if (PlayerDataManager.Instance.Alliance != null &&  !string.IsNullOrEmpty(PlayerDataManager.Instance.Alliance.allianceId))
		{
			allianceWindowInstance.Open(true);
		}
		else
			joinAllianceWindowInstance.Open();
	}

	public void AllianceWarClicked()
	{
		SceneController.Instance.SwitchToAllianceWarScene();
	}

	internal void Update()
	{
		if (lastChatSync.AddSeconds(UseAccurateChatSyncInterval ? GameSettingsManager.Instance.GameSettings.allianceSettings.chatSyncIntervalAccurateInSeconds : GameSettingsManager.Instance.GameSettings.allianceSettings.chatSyncIntervalInSeconds) < TitanTime.TitanUtcNow())
			SyncChatData();
	}

	public void SyncChatData()
	{
		// With no alliance data there is no sync. This check also keeps Update from stacking syncs
		// every frame while one is running.
		if (chatSyncInProgress || PlayerDataManager.Instance.Alliance == null)
			return;

		// Runs on SceneController, so the sync does not depend on this component staying enabled.
		SceneController.Instance.StartCoroutine(syncChatDataInternal());
	}

	private IEnumerator syncChatDataInternal()
	{
		chatSyncInProgress = true;

		DateTime loadMessagesSince=DateTime.MinValue;
		// The newest server-confirmed message time is the lower bound. localOnly messages are
		// skipped because the server has not returned them yet. An empty list, or one holding only
		// local messages, leaves DateTime.MinValue as the bound.
		for(int i=ChatMessages.Count-1;i>=0;i--)
		{
			if (!ChatMessages[i].localOnly)
			{
				loadMessagesSince = ChatMessages[i].time;
				break;
			}
		}

		string url = Properties.instance.urls.client.alliance.loadAllianceChat;
		LoadChatDataRequest postData = new LoadChatDataRequest(loadMessagesSince);
		TitanWWW www = new TitanWWW(url, postData);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
		if (www.answer.isSuccess)
		{
			lastChatSync = TitanTime.TitanUtcNow();

			ChatMessage[] newMessages = JsonConvert.DeserializeObject<ChatMessage[]>(www.answer.text);
			if (newMessages != null && newMessages.Length > 0)
			{
				bool addedMessage = false;
				DateTime lastSeenDate = DateTime.MinValue;
				// Messages newer than the stored last-seen timestamp count as unread. Without the
				// key, every message from another player counts.
				if (PlayerPrefs.HasKey(ChatOverlay.PLAYER_PREFS_CHAT_LAST_SEEN_TIMESTAMP))
					lastSeenDate = DateTime.Parse(PlayerPrefs.GetString(ChatOverlay.PLAYER_PREFS_CHAT_LAST_SEEN_TIMESTAMP));
				if (ChatMessages.Count > 0)
				{
					foreach (ChatMessage newMessage in newMessages)
					{
						bool messageIsDuplicate = false;
						// search for the message from the end
						// we also remove local messages - which are created while the server request is executing
						for (int i = ChatMessages.Count - 1; i >= 0; i--)
						{
							ChatMessage lastMessage = ChatMessages[i];
							// A message matches on time, sender uuid and text. A matching
							// localOnly entry is removed so the server copy gets appended in its
							// place, while a matching server entry marks the new one as a
							// duplicate.
							if (lastMessage.time == newMessage.time
								&& lastMessage.uuid == newMessage.uuid
								&& lastMessage.msg == newMessage.msg)
							{
								if (lastMessage.localOnly)
									ChatMessages.Remove(lastMessage);
								else
									messageIsDuplicate = true;
								break;
							}
						}

						if (!messageIsDuplicate)
						{
							ChatMessages.Add(newMessage);
							addedMessage = true;
						}
					}
				}
				else
				{
					// With an empty list, every fetched message is taken without checks.
					ChatMessages.AddRange(newMessages);
					addedMessage = true;
				}
				// The overlay is redrawn only while it is open.
				if (addedMessage && chatOverlayInstance.gameObject.activeSelf)
					chatOverlayInstance.UpdateWindow();
				if (addedMessage)
				{
					int notificationCount = 0;
					// The count covers the whole fetched batch, from other players and newer than
					// the last-seen time. It replaces the badge value rather than adding to it.
					foreach (ChatMessage newMessage in newMessages)
					{
						if (newMessage.uuid != PlayerDataManager.Instance.playerUUID && newMessage.time.ToUniversalTime() > lastSeenDate)
							notificationCount++;
					}
					UpdateChatNotification(notificationCount);
				}
			}
		}
		chatSyncInProgress = false;
	}

	public void UpdateChatNotification(int notificationCount)
	{
		if (notificationCount == 0)
		{
			chatNotification.SetActive(false);
		}
		else
		{
			// Counts above 9 show as "9+", and zero hides the badge.
			chatNotificationCount.text = notificationCount > 9 ? "9+" : notificationCount.ToString();
			chatNotification.SetActive(true);
		}
	}

	public void UpdateAllianceNotification()
	{
		int notificationCount = 0;
		if (PlayerDataManager.Instance.Alliance != null)
		{
			// Member requests count only for the leader.
			if (PlayerDataManager.Instance.Alliance.memberRequests != null && PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER)
			{
				notificationCount = PlayerDataManager.Instance.Alliance.memberRequests.Length;
			}
			if (PlayerDataManager.Instance.Alliance != null && PlayerDataManager.Instance.CoinDonationReady())
			{
				notificationCount++;
			}
			// The level-up item needs a next level in allianceProgression, a treasury that covers
			// its levelUpCost, and the leader role. For example, at level 2 the array needs at
			// least 4 entries, and index 3 holds the cost.
			if (GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression.Length > ((PlayerDataManager.Instance.Alliance.level) + 1)
				&& PlayerDataManager.Instance.Alliance.treasury >= GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[(PlayerDataManager.Instance.Alliance.level) + 1].levelUpCost
				&& PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER)
			{
				notificationCount++;
			}
		}
		if (notificationCount == 0)
		{
			allianceNotification.SetActive(false);
		}
		else
		{
			allianceNotificationCount.text = notificationCount > 9 ? "9+" : notificationCount.ToString();
			allianceNotification.SetActive(true);
		}
	}

	public void ChatClicked()
	{
		// Chat and alliance data refresh in the background while the overlay opens at once, so it
		// may first show data that was already loaded.
		SyncChatData();
		StartCoroutine(AllianceWindow.Instance.SyncAllianceData());
		chatOverlayInstance.Open();
	}

	[Serializable]
	private class LoadChatDataRequest
	{
		public DateTime newMessagesSince;

		public LoadChatDataRequest(DateTime newMessagesSince)
		{
			// Converted to UTC here so the request carries a UTC time whatever the Kind of the
			// given value.
			this.newMessagesSince = newMessagesSince.ToUniversalTime();
		}
	}

	/// <summary>
	/// Clears the message list and the last-seen timestamp, so unread counting starts over and the
	/// next sync's lower bound is DateTime.MinValue.
	/// </summary>
	public void ResetChat()
	{
		ChatMessages = new List<ChatMessage>();
		PlayerPrefs.DeleteKey(ChatOverlay.PLAYER_PREFS_CHAT_LAST_SEEN_TIMESTAMP);
		UpdateButtons();
	}

	[Serializable]
	public class ChatMessage
	{
		public string uuid;
		public string msg;
		public DateTime time;
		public AllianceMessageType type;
		public string allianceId;
		public bool localOnly;
		public string[] param;

		/// <summary>
		/// Builds a message from the local player stamped with the current Titan UTC time. The
		/// other fields keep their default values.
		/// </summary>
		public ChatMessage(string message)
		{
			uuid = PlayerDataManager.Instance.playerUUID;
			msg = message;
			time = TitanTime.TitanUtcNow();
			type = AllianceMessageType.PLAYER_MESSAGE;
		}

	}

	[Serializable]
	public enum AllianceMessageType
	{
		PLAYER_MESSAGE,
		ALLIANCE_MEMBER_UPDATE,
		ALLIANCE_BOOST,
		ALLIANCE_SYS_MSG,
		PLAYER_SYS_MSG
	}
}
