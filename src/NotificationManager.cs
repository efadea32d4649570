/*
 * Schedules and cancels local Android notifications for game timers: retention reminders, events,
 * expeditions, free gacha rolls, loyalty-card claims, research, room builds and upgrades, and
 * uranium reactor fill-up. Each Set method works out a fire date and a localized message from
 * player or settings data, then calls FireNotification. FireNotification first cancels any pending
 * notification of the same NotificationType, so at most one is pending per type. IDs and fire
 * dates are saved in PlayerPrefs under keys built from the type name, so CancelNotification and
 * the periodic TriggerAtInterval cleanup can find them in later sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Area730.Notifications;


[Serializable]
public class NotificationTypeSoundPairing
{
	public NotificationType[] types;
	public string[] names;
	public string defaultName;
}

public class NotificationManager : TimedScript
{
	public static NotificationManager Instance { get; private set; }
	/// <summary>
	/// Awake writes status 2 as the first-run default, so both properties are true until the player
	/// picks a value; 0 blocks scheduling and any other value allows it.
	/// </summary>
	public bool AskForNotification { get { return notificationStatus == 2; } }
	public bool AllowNotifications { get { return notificationStatus != 0; } }

	int notificationStatus;
	public NotificationTypeSoundPairing pairings;
	
	/// <summary>
	/// Holds at most one entry per type, because FireNotification cancels (and so removes) the
	/// entry before adding; without that, Dictionary.Add would throw on a duplicate key.
	/// </summary>
	Dictionary<NotificationType, TitanNotification> allNotifications;
	/// <summary>
	/// Used as the title until the coroutine started in Awake replaces it with the localized one.
	/// </summary>
	string notificationTitle = "Star Squad";
	private void Awake()
	{
		Instance = this;
		if (!PlayerPrefs.HasKey("Notifications"))
		{
			PlayerPrefs.SetInt("Notifications", 2);
		}
		notificationStatus = PlayerPrefs.GetInt("Notifications");
		allNotifications = new Dictionary<NotificationType, TitanNotification>();
		// Clears every pending Android notification at start, so anything from an earlier session
		// must be scheduled again by the Set methods; the PlayerPrefs keys are left in place.
		AndroidNotifications.clearAll();
		StartCoroutine(updateDetaultTitle());
	}

	/// <summary>
	/// Polls every 0.2 seconds until the localization controller exists and has loaded, then swaps
	/// in the localized generic title; notifications fired before that keep the default title.
	/// </summary>
	private IEnumerator updateDetaultTitle()
	{
		while (LocalizationController.instance == null || !LocalizationController.instance.loaded)
		{
			yield return new WaitForSeconds(0.2f);
		}

		notificationTitle = LocalizationController.instance.Localize("DeviceNotification_GenericTitle");
	}

	/// <summary>
	/// Saves the status, reads it back so the cached field matches PlayerPrefs, and reports the
	/// stored value to analytics.
	/// </summary>
	public void SetNotificationStatus(int status)
	{
		PlayerDataManager.Instance.SetNotificationStatus();
		PlayerPrefs.SetInt("Notifications", status);
		notificationStatus = PlayerPrefs.GetInt("Notifications");
		Analytics.EventSetNotifications(notificationStatus);
	}
	#region notification generation Stuff
	class TitanNotification
	{
		public string title;
		public string message;
		public bool repeatDaily;
		public bool repeatWeekly;
		public NotificationType type;
		public DateTime fireDate;
	}
	/// <summary>
	/// Schedules three reminders at 3, 4 and 7 days from TitanNow; each localization key is the
	/// prefix plus the enum name, e.g. NOTIFICATION_RETENTION_3D.
	/// </summary>
	public void SetRetentionNotifications()
	{
		FireNotification(LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.RETENTION_3D),
			notificationTitle, TitanTime.TitanNow() + TimeSpan.FromDays(3), NotificationType.RETENTION_3D);
		FireNotification(LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.RETENTION_4D),
			notificationTitle, TitanTime.TitanNow() + TimeSpan.FromDays(4), NotificationType.RETENTION_4D);
		FireNotification(LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.RETENTION_7D),
			notificationTitle, TitanTime.TitanNow() + TimeSpan.FromDays(7), NotificationType.RETENTION_7D);
	}

	public void SetEventNotifications()
	{
		if (PlayerDataManager.Instance.EventState != null)
		{
			int i = 1;
			foreach (var availableAt in PlayerDataManager.Instance.EventState.availableAt)
			{
				if (availableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
				{
					// Each future start takes the next slot name EVENT1, EVENT2 and so on, while
					// past starts take none. With starts [past, +1 day, +2 days], EVENT1 fires at
					// +1 day and EVENT2 at +2 days. Enum.Parse throws if the built name is not a
					// defined NotificationType.
					NotificationType type = (NotificationType) Enum.Parse(typeof(NotificationType), "EVENT" + i);
					FireNotification(LocalizationController.instance.Localize("NOTIFICATION_EVENT"), notificationTitle,
						availableAt.ToLocalTime(), type);
					i++;
					// Stops once seven event slots have been used.
					if (i > 7) break;
				}
			}
		}

		if (PlayerDataManager.Instance.ExpeditionState != null)
		{
			int i = 1;
			foreach (var multiStateKey in GameSettingsManager.Instance.GameSettings.expeditions.Keys)
			{
				var expeditionSettings = GameSettingsManager.Instance.GameSettings.expeditions[multiStateKey];
				if (expeditionSettings.eventExpeditionSettings != null &&
					expeditionSettings.eventExpeditionSettings.availableAt.ToUniversalTime() > TitanTime.TitanUtcNow())
				{
					// Expedition slots run from EVENT_EXPEDITION1 to EVENT_EXPEDITION4 over
					// expeditions whose event start is still ahead. They use the localized
					// expedition name as the title instead of the generic one.
					NotificationType type = (NotificationType) Enum.Parse(typeof(NotificationType), "EVENT_EXPEDITION" + i);
					FireNotification(LocalizationController.instance.Localize("NOTIFICATION_EVENT_EXPEDITION"),
						LocalizationController.instance.Localize("ExpeditionName_" + multiStateKey),
						expeditionSettings.eventExpeditionSettings.availableAt.ToLocalTime(), type);
					i++;
					if (i > 4) break;
				}
			}
		}
	}

	public void SetFreeNormalGachaRollNotification()
	{
		// The fire date is the last normal roll plus the cooldown from game settings, read as
		// seconds.
		var availableAt = PlayerDataManager.Instance.LatestNormalGachaRoll.AddSeconds(GameSettingsManager.Instance.GameSettings.gacha.normalFreeRollCooldown);
		var message = LocalizationController.instance.Localize("NOTIFICATION_FREE_STANDARD_GACHA_ROLL_AVAILABLE");

		FireNotification(message, notificationTitle, availableAt.ToLocalTime(), NotificationType.FREE_STANDARD_GACHA_ROLL_AVAILABLE);
	}

	public void SetFreePremiumGachaRollNotification()
	{
		var availableAt = PlayerDataManager.Instance.LatestPremiumGachaRoll.AddSeconds(GameSettingsManager.Instance.GameSettings.gacha.premiumFreeRollCooldown);
		var message = LocalizationController.instance.Localize("NOTIFICATION_FREE_PREMIUM_GACHA_ROLL_AVAILABLE");

		FireNotification(message, notificationTitle, availableAt.ToLocalTime(), NotificationType.FREE_PREMIUM_GACHA_ROLL_AVAILABLE);
	}

	public void SetLoyaltyCardCollectionNotifications()
	{
		if (PlayerDataManager.Instance.CurrentLoyaltyCard != null && PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd.ToUniversalTime() > TitanTime.TitanUtcNow())
		{
			string message = LocalizationController.instance.Localize("Notification_LoyaltyCardClaimReady");
			DateTime fireDate = PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime();
			// A claim time that has already passed is moved exactly one day later: a next time two
			// hours ago becomes 22 hours from now, but one three days ago stays in the past.
			if (fireDate < TitanTime.TitanUtcNow())
			{
				fireDate = fireDate.AddDays(1);
			}

			// If the pushed date falls after the card's end, nothing is left to claim, so any
			// pending reminder is cancelled instead.
			if (fireDate > PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd.ToUniversalTime())
			{
				CancelNotification(NotificationType.LOYALTY_CARD_COLLECT);
			}
			else
			{
				// The final true is dailyRepeat, so this reminder repeats every day from its first
				// fire date.
				FireNotification(message, notificationTitle,
					fireDate.ToLocalTime(), NotificationType.LOYALTY_CARD_COLLECT, false, true);
			}
		}
		else
		{
			CancelNotification(NotificationType.LOYALTY_CARD_COLLECT);
		}
	}

	public void SetResearchFinishedNotification()
	{
		if (PlayerDataManager.Instance.CurrentResearchType == null)
		{
			Debug.LogWarning("Trying to fire a research finished notification while non is in progress");
			return;
		}
		
		var researchType = PlayerDataManager.Instance.CurrentResearchType.Value;
		// The finish time is the start plus CurrentResearchTime seconds; the localized template
		// gets the research name as its {0} argument.
		var finishedDate = PlayerDataManager.Instance.CurrentResearchStartDate + TimeSpan.FromSeconds(PlayerDataManager.Instance.CurrentResearchTime);
		var message = String.Format(LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.RESEARCH_FINISHED), LocalizationController.instance.Localize("ResearchName_" + researchType));

		FireNotification(message, notificationTitle, finishedDate.ToLocalTime(), NotificationType.RESEARCH_FINISHED);
	}

	/// <summary>
	/// Moves start forward to the next given weekday, or returns start itself when it is already
	/// that weekday. From a Friday (5) to Monday (1) it adds (1 - 5 + 7) % 7 = 3 days, and the time
	/// of day is kept.
	/// </summary>
	static DateTime GetNextWeekday(DateTime start, DayOfWeek day)
	{
		// The (... + 7) % 7 ensures we end up with a value in the range [0, 6]
		int daysToAdd = ((int) day - (int) start.DayOfWeek + 7) % 7;
		return start.AddDays(daysToAdd);
	}

	public void SetUpgradeFinishedNotification(RoomType roomType, int upgradedLevel)
	{
		string finishedMessage = LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.UPGRADE_FINISHED);
		// The template gets the room name as {0} and the new level as {1}; the delay is the
		// upgradeTime of the level being reached, counted from now.
		finishedMessage = string.Format(finishedMessage, roomType.GetLocalizedName(), upgradedLevel);
		var upgradeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(roomType, upgradedLevel);
		float timeToUpgrade = upgradeValues.upgradeTime;
		FireNotification(finishedMessage, notificationTitle, TitanTime.TitanNow() + TimeSpan.FromSeconds(timeToUpgrade), NotificationType.UPGRADE_FINISHED);
	}
	
	public void SetBuildFinishedNotification(RoomType roomType)
	{
		string finishedMessage = LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.BUILD_FINISHED);
		finishedMessage = string.Format(finishedMessage, roomType.GetLocalizedName());
		
		// A new build takes its duration from the level 1 upgrade values.
		var upgradeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(roomType, 1);
		float timeToUpgrade = upgradeValues.upgradeTime;
		FireNotification(finishedMessage, notificationTitle, TitanTime.TitanNow() + TimeSpan.FromSeconds(timeToUpgrade), NotificationType.BUILD_FINISHED);
	}

	public void SetUraniumReactorFullNotification()
	{
		// Cancels first, so a stale reminder is dropped even when no new one is scheduled below.
		CancelNotification(NotificationType.URANIUM_REACTOR_FULL);
		var reactors = SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.URANIUM_REACTOR);
		if (reactors == null || reactors.Count == 0) return;
		// Only the first reactor returned is considered.
		var reactor = reactors[0];
		var upgradeValue = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.UraniumReactorRoomUpgradeValue>(RoomType.URANIUM_REACTOR, reactor.data.upgradeLevel);

		float speed = upgradeValue.speed;
		float roomResources = reactor.data.resources;

		float reactorCapacity = upgradeValue.capacity;
		float freeCapacity = reactorCapacity - roomResources;

		// Schedules only when the reactor is producing, is not already full, and stored uranium is
		// below total storage capacity.
		if (speed > 0 && freeCapacity > 0 && PlayerDataManager.Instance.Uranium < SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE))
		{
			// Speed is read as units per hour: capacity 100, resources 40 and speed 20 give 60 /
			// 20 = 3 hours.
			float hoursToFull = freeCapacity / speed;

			var message = LocalizationController.instance.Localize("NOTIFICATION_URANIUM_REACTOR_FULL");
			FireNotification(message, notificationTitle, TitanTime.TitanNow() + TimeSpan.FromHours(hoursToFull), NotificationType.URANIUM_REACTOR_FULL);
		}
	}

	public void SetTutorialNotification()
	{
		var message = LocalizationController.instance.Localize("NOTIFICATION_" + NotificationType.POST_TUTORIAL);

		FireNotification(message, notificationTitle, TitanTime.TitanNow()+TimeSpan.FromHours(3), NotificationType.POST_TUTORIAL);
	}

	#endregion
	public int getNotificationId()
	{
		// Adds milliseconds since startup to a random int in [0, 1073741823), so IDs from one run
		// are unlikely to collide.
		return (int)(Time.time * 1000) + UnityEngine.Random.Range(0, 1073741823);
	}

	public void FireNotification(string message, string title, DateTime fireDate, NotificationType type,
		bool weeklyRepeat = false, bool dailyRepeat = false)
	{
		var toSet = new TitanNotification
		{
			message = message,
			title = title,
			fireDate = fireDate,
			type = type,
			repeatWeekly = weeklyRepeat,
			repeatDaily = dailyRepeat
		};

		// The cancel comes before the permission check, so with notifications turned off a new
		// request still clears the older one of this type.
		CancelNotification(type);//Cancel current one if available

		if (!AllowNotifications)
		{
			return;
		}

		allNotifications.Add(type, toSet);
		int unID = getNotificationId();


		// The delay is the milliseconds from TitanNow to the fire date plus 30 seconds: a fire
		// date three days ahead gives 259,200,000 + 30,000 = 259,230,000.
		long delay = (long)fireDate.Subtract(TitanTime.TitanNow()).TotalMilliseconds + 30 * 1000;// Add 30 seconds

		var builder = new NotificationBuilder(unID, title, message)
			.setDelay(delay)
			.setSmallIcon(
				"ic_stat_google_spaceempire_icon")
			.setAutoCancel(true)
			.setColor(
				"#4ec6fc");
		if (weeklyRepeat || dailyRepeat)
		{
			// A daily repeat uses 86,400,000 ms and a weekly one 604,800,000; if both flags are
			// set, weekly wins.
			long timeInMilliSeconds = (24 * 60 * 60 * 1000);//1 Day
			if (weeklyRepeat)
				timeInMilliSeconds *= 7;//x 7 if weeks
			builder.setRepeating(true).setInterval(timeInMilliSeconds);
		}
		AndroidNotifications.scheduleNotification(builder.build());

		// Saving the ID and fire date under keys named after the type lets CancelNotification and
		// TriggerAtInterval reach this notification in a later session.
		PlayerPrefs.SetInt(type + "-ID", unID);
		PlayerPrefs.SetString(type + "-FIREDATE", fireDate.ToString());
	}
	public void CancelNotification(NotificationType type)
	{
		// Remove does nothing for an absent type; the Android cancel runs only when an ID was
		// stored.
		allNotifications.Remove(type);

		if (PlayerPrefs.HasKey(type + "-ID"))
		{
			int unID = PlayerPrefs.GetInt(type + "-ID");
			AndroidNotifications.cancelNotification(unID);
			PlayerPrefs.DeleteKey(type + "-ID");
			PlayerPrefs.DeleteKey(type + "-FIREDATE");
		}
	}

	/// <summary>
	/// Walks every NotificationType and cancels those whose stored fire date, written by
	/// FireNotification with DateTime.ToString, has already passed; this also deletes their
	/// PlayerPrefs keys.
	/// </summary>
	public override void TriggerAtInterval()
	{
		//Cleanup old notifications in case they dident fire yet    
		foreach (NotificationType type in Enum.GetValues(typeof(NotificationType)))
		{
			if (PlayerPrefs.HasKey(type + "-FIREDATE"))
			{
				DateTime legacyNotification = DateTime.Parse(PlayerPrefs.GetString(type + "-FIREDATE"));
				if (legacyNotification < TitanTime.TitanNow())
				{
					CancelNotification(type);
				}
			}
		}
	}

	protected override void Update()
	{
		base.Update();
	}
}
