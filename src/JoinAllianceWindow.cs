/*
 * Lets a player without an alliance find, join or apply to alliances. Init caches the search field
 * and line container and must run before Open or a search. Open and SearchClicked both feed a URL
 * to LoadAlliances, which fetches a JSON array and refills a pool of line objects while the window
 * is still shown. Each line's button calls JoinOrApplySelectedAlliance. That method either joins,
 * storing the alliance and member role and opening the alliance window, or applies, recording the
 * id in PlayerDataManager.AllianceRequests. UpdateLines reads that same list to disable buttons
 * for pending requests.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// For a player without an alliance: lists suggested alliances or those found by name, joins open
/// ones and applies to request-only ones, and leads to creating a new alliance.
/// </summary>
public class JoinAllianceWindow : MonoBehaviour
{
    public static JoinAllianceWindow Instance { get; private set; }

    /// <summary>
    /// Instantiated only when the pool has fewer lines than alliances to show.
    /// </summary>
    public Transform allianceLinePrefab;

    private InputField searchInput;
    private Transform lineContainer;
    /// <summary>
    /// The pool grows but never shrinks; surplus lines are hidden instead.
    /// </summary>
    private List<Transform> lines;

    public void Init()
    {
        Instance = this;
        searchInput = transform.Find("SearchPanel/SearchInput").GetComponent<InputField>();
        lineContainer = transform.Find("ScrollRect/Content/Grid");
        lines = new List<Transform>();
    }

    public void Open()
    {
        if (!gameObject.activeSelf)
        {
            // The overlay is switched only when the window is hidden, but the suggestions reload
            // either way.
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
        SceneController.Instance.StartCoroutine(LoadAlliances(Properties.instance.urls.client.alliance.getSuggestedAlliances));
    }

    /// <summary>
    /// An empty search shows the suggestions again.
    /// </summary>
    public void SearchClicked()
    {
        // Trimming makes a whitespace-only search count as empty.
        string searchText = searchInput.text.Trim();
        string url = searchText.Length == 0 ? Properties.instance.urls.client.alliance.getSuggestedAlliances
            : string.Format(Properties.instance.urls.client.alliance.getSearchSuggestedAlliances, WWW.EscapeURL(searchText));
        SceneController.Instance.StartCoroutine(LoadAlliances(url));
    }

    public void CreateAllianceClicked()
    {
        EditAllianceWindow.Instance.Open(true);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    private IEnumerator LoadAlliances(string url)
    {
        TitanWWW www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_Alliances"));
            throw new TitanException("Failed to load alliances", www.answer.statusCode);
        }
        // A body that deserializes to null becomes an empty array, so every line is hidden.
        AllianceData[] alliances = JsonConvert.DeserializeObject<AllianceData[]>(www.answer.text) ?? new AllianceData[0];
        // The window may have closed while the request ran; lines are filled only while it is
        // still shown.
        if (gameObject.activeSelf)
        {
            UpdateLines(alliances);
        }
    }

    private void UpdateLines(AllianceData[] alliances)
    {
        Ship ship = SceneController.Instance.PlayerShip;
        List<Room> allianceCenters = ship.GetAllRoomsOfType(RoomType.ALLIANCE_CENTER);
        // Same conditions as the alliance ranking: no alliance yet, bridge level reached and a built
        // alliance center.
        bool canJoin = PlayerDataManager.Instance.Alliance == null
                       && ship.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.allianceSettings.requiredBridgeLevel
                       && allianceCenters.Count > 0 && allianceCenters[0].data.upgradeLevel > 0;

        for (int i = 0; i < alliances.Length; i++)
        {
            // Lines are pooled by position; only the shortfall is instantiated.
            if (i >= lines.Count)
            {
                Transform newLine = Instantiate(allianceLinePrefab);
                newLine.SetParent(lineContainer, false);
                lines.Add(newLine);
            }
            Transform line = lines[i];
            AllianceData alliance = alliances[i];
            int memberCount = alliance.members != null ? alliance.members.Length : 0;
            int maxMembers = GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression[alliance.level].maxMembers;
            line.gameObject.SetActive(true);
            line.Find("AllianceName").GetComponent<TextMeshProUGUI>().text = alliance.name;
            line.Find("Members").GetComponent<TextMeshProUGUI>().text = memberCount + "/" + maxMembers;
            alliance.FillCompleteIcon(line.Find("AllianceLogo"));

            TitanButton button = line.Find("ActionButton").GetComponent<TitanButton>();
            // Every condition must hold. A request-only alliance with 19 of 20 members and no
            // pending request gets an enabled button; at 20 of 20 it is disabled.
            button.SetInteractable(canJoin && alliance.inviteType != AllianceType.CLOSED && memberCount < maxMembers
                                   && !PlayerDataManager.Instance.AllianceRequests.Contains(alliance.allianceId));
            // OPEN alliances get the join label and any other type gets the apply label; CLOSED
            // ones are disabled above anyway.
            button.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(
                alliance.inviteType == AllianceType.OPEN ? "AllianceWindow_JoinAllianceButton" : "AllianceWindow_ApplyAllianceButton");
            // Pooled lines are reused, so old listeners are removed first; otherwise one click
            // would also act on an alliance shown earlier.
            button.onClick.RemoveAllListeners();
            // alliance and button are declared inside the loop, so each lambda captures its own
            // line's values.
            button.onClick.AddListener(() => JoinOrApplySelectedAlliance(alliance, button.gameObject));
        }
        // Lines beyond the current result count are hidden.
        for (int i = alliances.Length; i < lines.Count; i++)
        {
            lines[i].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// An open alliance is joined at once; to a request-only one the player applies, and its
    /// leader decides. The button is disabled right away so a request goes out only once.
    /// </summary>
    public void JoinOrApplySelectedAlliance(AllianceData alliance, GameObject button)
    {
        button.GetComponent<TitanButton>().SetInteractable(false);
        if (alliance.inviteType == AllianceType.OPEN)
        {
            SceneController.Instance.StartCoroutine(JoinInternal(alliance));
        }
        else
        {
            // The id is recorded before the request, so a refill while it is in flight already
            // disables the button.
            PlayerDataManager.Instance.AllianceRequests.Add(alliance.allianceId);
            SceneController.Instance.StartCoroutine(ApplyInternal(alliance));
        }
    }

    private IEnumerator JoinInternal(AllianceData alliance)
    {
        TitanWWW www = new TitanWWW(string.Format(Properties.instance.urls.client.alliance.tryJoinAlliance, alliance.allianceId));
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Join_Alliance"));
            // The sync is awaited before the exception ends the coroutine.
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
            throw new TitanException("Failed to join alliance " + alliance.allianceId, www.answer.statusCode);
        }
        // The response body is taken as the joined alliance, and the player's role is set to
        // MEMBER.
        PlayerDataManager.Instance.Alliance = JsonConvert.DeserializeObject<AllianceData>(www.answer.text);
        PlayerDataManager.Instance.AllianceRole = AllianceMemberType.MEMBER;
        AllianceButtons.Instance.ResetChat();
        if (gameObject.activeSelf)
        {
            AllianceWindow.Instance.Open(true);
        }
    }

    private IEnumerator ApplyInternal(AllianceData alliance)
    {
        TitanWWW www = new TitanWWW(string.Format(Properties.instance.urls.client.alliance.tryToApplyForAlliance, alliance.allianceId));
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            // Removing the id lets the next UpdateLines enable this alliance's button again.
            PlayerDataManager.Instance.AllianceRequests.Remove(alliance.allianceId);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Apply_Alliance"));
            throw new TitanException("Failed to apply to alliance " + alliance.allianceId, www.answer.statusCode);
        }
    }
}
