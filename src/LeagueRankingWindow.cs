/*
 * Shows the player's league as a list ranked by honor points with a countdown, and keeps the
 * league held in PlayerDataManager up to date from the server. SyncLeagueData runs its request as
 * a coroutine on SceneController, so deactivating this overlay does not stop it; the coroutine
 * stores the league, refreshes MiscButtons' badges, redraws the list if the window is visible and,
 * for an open league not yet joined, starts a coroutine that waits for a quiet moment to announce
 * it. Open draws the cached league at once, shows the overlay and then syncs, so the list can be
 * redrawn when fresh data arrives. Init must run before Open or any redraw, since it finds the
 * container and timer and creates the line list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The player's current league: its rank list by honor points, the time left, and a scout (with
/// attack) button on every other player's line. SyncLeagueData fetches the league from the server.
/// </summary>
public class LeagueRankingWindow : MonoBehaviour
{
    /// <summary>
    /// Set in Init, so it stays null until the window has been initialized.
    /// </summary>
    public static LeagueRankingWindow Instance { get; private set; }

    /// <summary>
    /// One rank line; UpdateUI expects children named Rank, Name, Alliance, HonorPoints, Highlight
    /// and ScoutButton, the last with a TitanButton.
    /// </summary>
    public Transform playerLinePrefab;

    private Transform lineContainer;
    private TextMeshProUGUI timerText;
    /// <summary>
    /// Every line made so far, in display order; the list never shrinks, and surplus lines are only
    /// hidden.
    /// </summary>
    private List<Transform> lines;
    /// <summary>
    /// Stops a second request from starting while one is running.
    /// </summary>
    private bool syncInProgress;
    /// <summary>
    /// Keeps several syncs before the player is free from queuing more than one waiting
    /// announcement.
    /// </summary>
    private bool infoWindowPending;

    public void Init()
    {
        Instance = this;
        lineContainer = transform.Find("ScrollRect/Content/Grid");
        timerText = transform.Find("Timer/Text").GetComponent<TextMeshProUGUI>();
        lines = new List<Transform>();
    }

    public void SyncLeagueData()
    {
        if (!syncInProgress)
        {
            SceneController.Instance.StartCoroutine(SyncLeagueDataInternal());
        }
    }

    private IEnumerator SyncLeagueDataInternal()
    {
        syncInProgress = true;
        TitanWWW www = new TitanWWW(Properties.instance.urls.client.league.getLeagueData);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // Cleared before the success check, so a failed request does not block later syncs.
        syncInProgress = false;
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_League"));
            // The throw ends the coroutine, so the league from the last successful sync stays in
            // PlayerDataManager and nothing below runs.
            throw new TitanException("Failed to load league data", www.answer.statusCode);
        }

        // Stored before UpdateButtons, which reads this league to show or hide the league button.
        PlayerDataManager.Instance.League = JsonConvert.DeserializeObject<League>(www.answer.text);
        MiscButtons.Instance.UpdateButtons();
        // A hidden window is not redrawn here; Open redraws it when it is shown.
        if (gameObject.activeSelf)
        {
            UpdateUI();
        }
        if (IsLeagueOpen() && !PlayerDataManager.Instance.League.joined && !infoWindowPending)
        {
            SceneController.Instance.StartCoroutine(OpenInfoWindowWhenFree());
        }
    }

    /// <summary>
    /// A league counts only once the bridge has the level the league settings ask for.
    /// </summary>
    public static bool IsLeagueOpen()
    {
        Ship ship = SceneController.Instance.PlayerShip;
        // A null league or an unloaded ship gives false before Bridge is read. With
        // bridgeLevelRequired 5, a bridge at level 4 gives false and one at level 5 gives true.
        return PlayerDataManager.Instance.League != null && ship.Loaded
            && ship.Bridge.data.upgradeLevel >= GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired;
    }

    /// <summary>
    /// A league not yet joined is announced once the player is at home or on the starmap with
    /// nothing else open and no tutorial running.
    /// </summary>
    private IEnumerator OpenInfoWindowWhenFree()
    {
        infoWindowPending = true;
        // Any one of these conditions keeps it waiting; it checks every half second and never
        // gives up.
        while (!SceneController.Instance.Loaded || SceneController.Instance.LoadingScene || TutorialController.Instance != null
               || (SceneController.Instance.CurrentScene != Scene.BUILD && SceneController.Instance.CurrentScene != Scene.STARMAP)
               || !CommonUi.Instance.AutoPopDone())
        {
            yield return new WaitForSeconds(0.5f);
        }
        infoWindowPending = false;
        // Checked again after the wait, because a later sync may have replaced the league with a
        // joined one or with null.
        if (PlayerDataManager.Instance.League != null && !PlayerDataManager.Instance.League.joined)
        {
            LeagueInfoOnLoginWindow.Instance.Open();
        }
    }

    public void Open()
    {
        // Without a cached league nothing is shown and no sync starts, so Open cannot fetch a
        // first league by itself.
        if (PlayerDataManager.Instance.League == null)
        {
            return;
        }
        UpdateUI();
        // Called only when hidden, because SwitchOverlay would close an overlay that is already
        // open.
        if (!gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }
        SyncLeagueData();
    }

    private void UpdateUI()
    {
        League league = PlayerDataManager.Instance.League;
        if (league == null)
        {
            return;
        }
        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Name" + league.level);
        transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + league.level);

        // The highest honor points get rank 1; OrderByDescending is stable, so ties keep the
        // server's order. Example: A 120, B 300, C 300 gives B 1, C 2, A 3. A null player list
        // shows no lines.
        LeaguePlayer[] players = league.players != null ? league.players.OrderByDescending(p => p.honorPoints).ToArray() : new LeaguePlayer[0];
        for (int i = 0; i < players.Length; i++)
        {
            // Lines are pooled by position; only the shortfall is instantiated.
            if (i >= lines.Count)
            {
                Transform newLine = Instantiate(playerLinePrefab);
                newLine.SetParent(lineContainer, false);
                lines.Add(newLine);
            }
            Transform line = lines[i];
            LeaguePlayer player = players[i];
            bool isSelf = player.playerId == PlayerDataManager.Instance.playerUUID;
            line.gameObject.SetActive(true);
            line.Find("Rank").GetComponent<TextMeshProUGUI>().text = (i + 1).ToString();
            line.Find("Name").GetComponent<TextMeshProUGUI>().text = isSelf ? PlayerDataManager.Instance.PlayerName : player.encounterData.name;
            line.Find("Alliance").GetComponent<TextMeshProUGUI>().text = player.alliance != null ? player.alliance.name : string.Empty;
            line.Find("HonorPoints").GetComponent<TextMeshProUGUI>().text = player.honorPoints.ToString();
            line.Find("Highlight").gameObject.SetActive(isSelf);

            TitanButton scoutButton = line.Find("ScoutButton").GetComponent<TitanButton>();
            // Hidden on the player's own line and for players without encounter data, so
            // ScoutClicked is reached only with an encounter.
            scoutButton.gameObject.SetActive(!isSelf && player.encounterData != null);
            // Lines are reused, so old listeners must go; otherwise a click would also scout the
            // players who held this line before. The lambda captures this iteration's player.
            scoutButton.onClick.RemoveAllListeners();
            scoutButton.onClick.AddListener(() => ScoutClicked(player));
        }
        // Lines left over from a longer list are hidden.
        for (int i = players.Length; i < lines.Count; i++)
        {
            lines[i].gameObject.SetActive(false);
        }
        UpdateTimer();
    }

    internal void Update()
    {
        UpdateTimer();
    }

    private void UpdateTimer()
    {
        League league = PlayerDataManager.Instance.League;
        if (league == null)
        {
            return;
        }
        // Seconds until endDate, compared in UTC with TitanTime's clock and floored at 0. Example:
        // an end 90.7 seconds away shows 90; an end already passed shows 0, never a negative
        // value. Update calls this every frame while the window is active.
        int secondsLeft = Mathf.Max(0, (int)league.endDate.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds);
        timerText.text = ExtensionMethods.Utils.FormatAsDurationStatic(secondsLeft);
    }

    /// <summary>
    /// League opponents are scouted with the attack allowed; a fight started there counts for the
    /// league through its fake location.
    /// </summary>
    private void ScoutClicked(LeaguePlayer player)
    {
        EncounterData encounter = player.encounterData;
        // Set before ScoutPlayer, so the scouted encounter already sits at the league's fake
        // location.
        SceneController.Instance.CurrentLocation = new DiscoveredLocationData
        {
            locationId = StarmapManager.Instance.leagueFakeLocationID,
            encounter = encounter
        };
        SceneController.Instance.ScoutPlayer(encounter.shipId, encounter.name, encounter.level, false, encounter.power, true);
    }

    public void CloseClicked()
    {
        // Closes every overlay, not only this window.
        CommonUi.Instance.CloseAllOverlays();
    }
}
