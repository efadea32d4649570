/*
 * Shows the league window at login and grants the previous season's gem reward. Open picks the
 * invite layout when previousLeagueRank is 0 and the reward layout otherwise, marks the league
 * joined and shows the window as an overlay. When the window is disabled, OnDisable opens the
 * ranking window on the starmap, adds the reward locally and starts claimReward. claimReward asks
 * the server to claim the reward and then replaces the local League with the server's answer.
 * isActive stays true from Open until that request finishes or fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LeagueInfoOnLoginWindow : MonoBehaviour
{
    public const string FIRST_LEAGUE = "firstLeagueEver";

    public static LeagueInfoOnLoginWindow Instance;

    /// <summary>
    /// True from Open until the claim request started in OnDisable ends, whether it succeeds or
    /// fails.
    /// </summary>
    public bool isActive;

    public void Init()
    {
        Instance = this;
        transform.Find("BottomTextInvitation").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite_Info");
        transform.Find("LetsGoButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Reward_Button");
        isActive = false;
    }

    public void Open()
    {
        // A previous rank of 0 means no finished season to reward, so the invite layout is shown
        // instead.
        bool previousLeagueRankZero = PlayerDataManager.Instance.League.previousLeagueRank == 0;
        if (!previousLeagueRankZero)
        {
            LoadRewardLeagueWindow();
        }
        else
        {
            LoadFirstInviteLeagueWindow();
        }

        CommonUi.Instance.SwitchOverlay(gameObject);

        isActive = true;
        PlayerDataManager.Instance.League.joined = true; // needed to prevent second league opening, if intant switch to fight screen by pressing Continue in Tutorial
        Analytics.EventLeagueJoined(PlayerDataManager.Instance.League.level);
        MiscButtons.Instance.UpdateButtons();
    }

    private void LoadFirstInviteLeagueWindow()
    {
        // The sprite path ends in the league level, for example League/League_Symbol_3 for level
        // 3.
        transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + PlayerDataManager.Instance.League.level);
        transform.Find("Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite_Title");
        transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Invite");

        transform.Find("BottomText").gameObject.SetActive(false);
        transform.Find("Reward").gameObject.SetActive(false);

        transform.Find("BottomTextInvitation").gameObject.SetActive(true);
    }

    private void LoadRewardLeagueWindow()
    {
        transform.Find("LeagueLogo").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>("League/League_Symbol_" + PlayerDataManager.Instance.League.level);
        transform.Find("Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level);

        // Compares the current level with the finished season's level to pick the Stay, Demoted or
        // Promoted text; the current league name is uppercased into that text.
        if (PlayerDataManager.Instance.League.level == PlayerDataManager.Instance.League.previousLeagueLevel)
        {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_YouFinished"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Stay"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        }
        else if (PlayerDataManager.Instance.League.level < PlayerDataManager.Instance.League.previousLeagueLevel)
        {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_YouFinished"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Demoted"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        }
        else
        {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Congratulations"), PlayerDataManager.Instance.League.previousLeagueRank + ".");
            transform.Find("BottomText").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("League_Reward_Promoted"), LocalizationController.instance.Localize("League_Name" + PlayerDataManager.Instance.League.level).ToUpper());
        }

        // Level and rank are both 1-based: previous level 2 and rank 3 read
        // leagueLevels[1].rankingRewards[2]. OnDisable adds the same sum as the actual payout.
        var reward = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[PlayerDataManager.Instance.League.previousLeagueLevel - 1].rankingRewards[PlayerDataManager.Instance.League.previousLeagueRank - 1];
        // A high score replaces the top text set above and adds the record reward, so a ranking
        // reward of 50 with a record reward of 20 shows +70.
        if (PlayerDataManager.Instance.League.previousLeagueHighScore)
        {
            transform.Find("TopText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("League_CongratulationsHighScore");
            reward += GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[PlayerDataManager.Instance.League.previousLeagueLevel - 1].recordBreakRewards;
        }
        transform.Find("Reward/CostLabel").GetComponent<TextMeshProUGUI>().text = "+" + reward;

        transform.Find("BottomText").gameObject.SetActive(true);
        transform.Find("Reward").gameObject.SetActive(true);

        transform.Find("BottomTextInvitation").gameObject.SetActive(false);
    }

    public void LetsGoButtonClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    void OnDisable()
    {
        var backupPreviousLeague = PlayerDataManager.Instance.League;
		PlayerDataManager.Instance.League.joined = true; //Update the local client state to allow passing through the if block in StarMapSceneManager called only if joined is true

        // Assuming you'll reach the StarMap next, display League Ranking Window there
        // This Window can possibly switched to fight scene (tutorial case)
        if (SceneController.Instance.CurrentScene == Scene.STARMAP)
        {
            // Opens the ranking window only when the starmap is the current scene.
            LeagueRankingWindow.Instance.Open();
        }

        // Give reward for client
        if (backupPreviousLeague.previousLeagueRank > 0)
        {
            var reward = GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[backupPreviousLeague.previousLeagueLevel - 1].rankingRewards[backupPreviousLeague.previousLeagueRank - 1];
            if (backupPreviousLeague.previousLeagueHighScore)
            {
                reward += GameSettingsManager.Instance.GameSettings.leagueSettings.leagueLevels[backupPreviousLeague.previousLeagueLevel - 1].recordBreakRewards;
            }
            PlayerDataManager.Instance.WinResourcesLocal(new CurrencyBag{gems = reward}, CurrencySource.LEAGUE_REWARD);
        }

        // The coroutine runs on SceneController because this window's object is being disabled,
        // and coroutines do not run on an inactive object.
        SceneController.Instance.StartCoroutine(claimReward());
    }

    private IEnumerator claimReward()
    {
        var url = Properties.instance.urls.client.league.claimLeagueRewards;
        var titanWww = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));

        // On failure, isActive is cleared before the exception is thrown, so the window no longer
        // counts as active.
        if (!titanWww.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Claim_League"));
            isActive = false;
            throw new TitanException("Failed to claim league data", titanWww.answer.statusCode);
        }

        // The server's League replaces the local one, so the joined flag and previous-season
        // fields now come from the server.
        PlayerDataManager.Instance.League = JsonConvert.DeserializeObject<League>(titanWww.answer.text);
        isActive = false;
    }
}
