/*
 * Shows the alliance chat from the message list that AllianceButtons holds, and sends new messages
 * to the server. UpdateWindow reuses a pool of message rows by index, creates rows only when there
 * are more messages than rows, and hides the rest. Sending adds the message locally and redraws
 * first, then after a successful reply swaps in the server's copy at the same list position. While
 * the overlay is enabled, AllianceButtons uses its accurate chat sync interval, and OnDisable
 * switches it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.UI;

public class ChatOverlay : MonoBehaviour {
	
	public static ChatOverlay Instance;

	public GameObject chatMessagePrefab;
	public Color chatMessageColor;
	public Color allianceMemberUpdateColor;
	public Color allianceBoostColor;

	private Transform chatMessagesContainer;
	private List<Transform> chatMessageGameObjects;

	private InputField messageInput;

	/// <summary>
	/// PlayerPrefs key under which the UTC time of the last view is stored as a string.
	/// </summary>
	public static string PLAYER_PREFS_CHAT_LAST_SEEN_TIMESTAMP = "CHAT_LAST_SEEN";

	public void Init() {
		Instance = this;

		chatMessagesContainer = transform.Find("ScrollRect/Grid");
		chatMessageGameObjects = new List<Transform>();
		messageInput = transform.Find("MessageEntryBox").GetComponent<InputField>();
	}

	public void Open() {
		CommonUi.Instance.SwitchOverlay(gameObject, false);
		
		UpdateWindow();

		AllianceButtons.Instance.UseAccurateChatSyncInterval = true;
	}

	void OnDisable() {
		AllianceButtons.Instance.UseAccurateChatSyncInterval = false;
	}

	public void UpdateWindow() {
		transform.Find("Title").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.Alliance.name;

		int chatIndex = 0;
		// Rows are reused in list order, and each one is moved to first sibling, so the last
		// message in the list ends up at the top of the container.
		foreach (AllianceButtons.ChatMessage chatMessage in AllianceButtons.Instance.ChatMessages) {
			Transform gameObject;
			if(chatMessageGameObjects.Count > chatIndex) {
				gameObject = chatMessageGameObjects[chatIndex];
			}
			else {
				gameObject = Instantiate(chatMessagePrefab).transform;
				// SetParent keeps the world transform by default, so the local scale is reset to
				// one after parenting.
				gameObject.SetParent(chatMessagesContainer);
				gameObject.localScale = Vector3.one;
				chatMessageGameObjects.Add(gameObject);
			}

			gameObject.gameObject.SetActive(true);
			var message = gameObject.Find("Message").GetComponent<TextMeshProUGUI>();
			message.text = chatMessage.msg;
			switch(chatMessage.type) {
				case AllianceButtons.AllianceMessageType.ALLIANCE_BOOST:
					message.color = allianceBoostColor;
					break;
				case AllianceButtons.AllianceMessageType.ALLIANCE_MEMBER_UPDATE:
					message.color = allianceMemberUpdateColor;
					break;
				default:
					message.color = chatMessageColor;
					break;
			}

			DateTime localTime = chatMessage.time.ToLocalTime();
			// Messages older than one day show only their date, and newer ones only their time. A
			// message sent 30 hours ago shows a date.
			gameObject.Find("Header/Timestamp").GetComponent<TextMeshProUGUI>().text = chatMessage.time.AddDays(1) < TitanTime.TitanUtcNow() ? localTime.ToShortDateString() : localTime.ToShortTimeString();
			AllianceMemberData player = PlayerDataManager.Instance.Alliance.GetPlayerById(chatMessage.uuid);
			// Senders no longer found in the alliance show as Unknown Player with an empty role.
			gameObject.Find("Header/PlayerName").GetComponent<TextMeshProUGUI>().text = player != null ? player.name : "Unknown Player";
			gameObject.Find("Header/PlayerName/PlayerRole").GetComponent<TextMeshProUGUI>().text = player != null ? LocalizationController.instance.Localize("AllianceRole_" + player.allianceRole.ToString().EnumNameToCamelCase()) : string.Empty;

			gameObject.SetAsFirstSibling();
			chatIndex++;
		}
		// Rows left over from a longer earlier list are hidden, not destroyed, so later refreshes
		// can reuse them.
		for(int i = chatIndex; i < chatMessageGameObjects.Count; i++) {
			chatMessageGameObjects[i].gameObject.SetActive(false);
		}

		//don't update if not shown
		if(gameObject.activeSelf) {
			// Viewing the chat clears the notification count and stores the time of this view.
			AllianceButtons.Instance.UpdateChatNotification(0);
			PlayerPrefs.SetString(PLAYER_PREFS_CHAT_LAST_SEEN_TIMESTAMP, TitanTime.TitanUtcNow().ToString());
			PlayerPrefs.Save();
		}
	}

	public void EndEditMessageInput() {
		// Ending the edit by cancelling does not send the message.
		if(!messageInput.wasCanceled) {
			SubmitMessage();
		}
	}

	public void SubmitMessage() {
		// The coroutine runs on SceneController, so the send keeps going even if this overlay is
		// disabled.
		SceneController.Instance.StartCoroutine(sendMessageInternal());
	}

	IEnumerator sendMessageInternal() {

		AllianceButtons.ChatMessage message = new AllianceButtons.ChatMessage(messageInput.text.Trim());

		// Input that is empty or whitespace only is ignored, and the field is left as it was.
		if(message.msg.Length == 0) {
			yield break;
		}

		messageInput.text = string.Empty;

		// The local copy is marked localOnly and shown before the server replies.
		message.localOnly = true;
		AllianceButtons.Instance.ChatMessages.Add(message);
		UpdateWindow();

		string url = Properties.instance.urls.client.alliance.sendAllianceChatMessage;

		TitanWWW www = new TitanWWW(url, message, false, false,string.Empty);

		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

		if(!www.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Send_Chat"));
			// On failure the text goes back into the input field, and the local copy stays in the
			// list.
			messageInput.text = message.msg;
		}
		else {
			AllianceButtons.ChatMessage serverVersion = JsonConvert.DeserializeObject<AllianceButtons.ChatMessage>(www.answer.text);
			serverVersion.localOnly = true;
			// Inserting the server copy at the local copy's index pushes the local copy one place
			// on, and removing it afterwards leaves the server copy in the same position. The
			// server copy is also marked localOnly.
			int index = AllianceButtons.Instance.ChatMessages.IndexOf(message);
			AllianceButtons.Instance.ChatMessages.Insert(index, serverVersion);
			AllianceButtons.Instance.ChatMessages.Remove(message);
		}
	}

	#region UI Event Methods

	public void CloseClicked() {
		CommonUi.Instance.CloseAllOverlays();
	}

	#endregion
}
