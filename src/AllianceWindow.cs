/*
 * Drives the alliance screen, which has two views: a member list, with pending join requests for
 * leaders, and an info view with level, treasury, rank and resource-bonus progress. UpdateWindow
 * reads PlayerDataManager.Instance.Alliance and the alliance progression settings and fills only
 * whichever view is active, reusing pooled row objects. Member actions change the local alliance
 * data first, redraw, and then send a server request. If the request fails, they show a message,
 * run SyncAllianceData and redraw if the window is still active. Init must run before anything
 * else, because every other method uses the child objects it resolves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AllianceWindow : MonoBehaviour
{
    /// <summary>
    /// Set by Init. Other scripts and callbacks reach the window through it.
    /// </summary>
    public static AllianceWindow Instance;

    /// <summary>
    /// Instantiated once per member row. It must contain the child paths that UpdateWindow looks
    /// up, such as PlayerLevel/PlayerLevelText, PlayerName, DonatedIcon and EditMemberButton.
    /// </summary>
    public GameObject AllianceMemberLinePrefab;
    /// <summary>
    /// Instantiated once per pending join request. It must contain PlayerLevel/PlayerLevelText,
    /// PlayerName, PlayerRankingPoints/PlayerRankingPointsText, AcceptPlayerButton and
    /// DeclinePlayerButton.
    /// </summary>
    public GameObject AlliancRequestLinePrefab;

    /// <summary>
    /// The member view. It and InfoContainer are switched as a pair by Init, Open, InfoClicked and
    /// CancelClicked, so normally only one of them is active.
    /// </summary>
    GameObject MemberContainer;
    GameObject InfoContainer;
    /// <summary>
    /// Shows coins still needed for the next level. It swaps places with LevelUpContainer when a
    /// leader can afford the level-up.
    /// </summary>
    GameObject ProgressSliderContainer;
    GameObject LevelUpContainer;

    /// <summary>
    /// Grid that parents the member rows, the member list footer and the request rows.
    /// </summary>
    private Transform allianceMemberContainer;
    /// <summary>
    /// Pool of member rows, index-aligned with the ordered member list. It grows by instantiating
    /// and shrinks from the end.
    /// </summary>
    private List<GameObject> allianceMemberLines;
    private Transform allianceRequestContainer;
    /// <summary>
    /// Pool of request rows, parented to the same grid as the member rows.
    /// </summary>
    private List<GameObject> allianceRequestLines;
    /// <summary>
    /// One shared floating panel with scout, promote, demote and kick buttons. It is moved
    /// vertically to the row whose edit button was clicked.
    /// </summary>
    private GameObject editPlayerPanel;
    private TitanButton editAllianceButton;

    /// <summary>
    /// Holds the member chosen for kicking between KickPlayerClicked and the confirmation
    /// callbacks, which take no arguments.
    /// </summary>
    private AllianceMemberData editedAllianceMember;
    /// <summary>
    /// True while SyncAllianceData is running its single retry after a failed request fetch.
    /// </summary>
    private bool retryingRequestSync;

    /// <summary>
    /// Resolves child objects by path. If a path is missing, Find returns null and the following
    /// .gameObject or GetComponent call fails. The window starts on the member view with the edit
    /// panel hidden.
    /// </summary>
    public void Init()
    {
        Instance = this;
        MemberContainer = transform.Find("MembersContainer").gameObject;
        InfoContainer = transform.Find("InfoContainer").gameObject;
        ProgressSliderContainer = transform.Find("InfoContainer/DonationBox/ProgressSlider").gameObject;
        LevelUpContainer = transform.Find("InfoContainer/DonationBox/LevelUpSlider").gameObject;
        MemberContainer.SetActive(true);
        InfoContainer.SetActive(false);

        allianceMemberContainer = transform.Find("MembersContainer/ScrollRect/Content/Grid");
        allianceMemberLines = new List<GameObject>();
        allianceRequestLines = new List<GameObject>();

        editPlayerPanel = transform.Find("MembersContainer/EditMemberPanel").gameObject;
        editPlayerPanel.SetActive(false);

        editAllianceButton = transform.Find("InfoContainer/EditAllianceButton").GetComponent<TitanButton>();
    }

    /// <summary>
    /// updates the alliance window
    /// </summary>
    public void UpdateWindow()
    {
        // Dereferenced right away, so UpdateWindow needs a non-null alliance.
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        GameSettings.AllianceProgression[] allianceProgression =
            GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
        //Set alliance info
        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = alliance.name;
        // Only officers and leaders can use the edit-alliance button.
        editAllianceButton.SetInteractable(PlayerDataManager.Instance.AllianceRole == AllianceMemberType.OFFICER										   
                                     || PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER);
        MemberContainer.transform.Find("DonateButton/Notification").gameObject
            .SetActive(PlayerDataManager.Instance.CoinDonationReady());
        // The info badge lights only when a next level exists, the treasury covers that level's
        // cost, and the player is leader. The length check comes first so that the index level + 1
        // is never read past the end. For example, with 5 progression entries at level 4, 5 > 5 is
        // false and the cost is not read.
        MemberContainer.transform.Find("InfoButton/Notification").gameObject.SetActive(
            allianceProgression.Length > alliance.level + 1
            && alliance.treasury >= allianceProgression[alliance.level + 1].levelUpCost
            && PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER);                                                                   

        Image AllianceLogoBackground1 = transform.Find("InfoPanel/Logo/Background1").GetComponent<Image>();
        // The two logo halves are rotated around Z by logoPattern degrees, the second 180 degrees
        // further. For example, a pattern of 45 gives 45 and 225.
        AllianceLogoBackground1.transform.eulerAngles = new Vector3(0, 0, alliance.logoPattern);
        AllianceLogoBackground1.color = GameSettings.AllianceSettings.GetColor(alliance.logoColor1);

        Image AllianceLogoBackground2 = transform.Find("InfoPanel/Logo/Background2").GetComponent<Image>();
        AllianceLogoBackground2.transform.eulerAngles = new Vector3(0, 0, alliance.logoPattern + 180);
        AllianceLogoBackground2.color = GameSettings.AllianceSettings.GetColor(alliance.logoColor2);

        transform.Find("InfoPanel/Logo/Symbol").GetComponent<Image>().sprite = alliance.GetSymbol();
        transform.Find("InfoPanel/Logo/Frame").GetComponent<Image>().sprite = alliance.GetFrame();
        //Alliance members overview
        if (MemberContainer.gameObject.activeSelf)
        {
            // The footer is a fixed child of the grid, not a pooled row.
            Transform MemberLineFooter = allianceMemberContainer.Find("MemberListFooter");

            // Counts filled member rows. After the loop it marks where the pool is trimmed.
            int i = 0;
            if (alliance.members != null)
            {
                //create correct order: Leader at top, officers at top of members list, members afterwards
                List<AllianceMemberData> orderedMembers = new List<AllianceMemberData>();
                int tmpIndex = 0;
                foreach (AllianceMemberData member in alliance.members.OrderBy(data => data.donations).Reverse()
                    .ToList())
                {
                    if (member.allianceRole == AllianceMemberType.LEADER)
                    {
                        orderedMembers.Insert(0, member);
                        tmpIndex++;
                    }
                    else if (member.allianceRole == AllianceMemberType.OFFICER)
                    {
                        orderedMembers.Insert(tmpIndex, member);
                        tmpIndex++;
                    }
                    else
                        orderedMembers.Add(member);
                }

                foreach (AllianceMemberData member in orderedMembers)
                {
                    Transform memberLine;
                    // Reuse an existing pooled row when there is one; otherwise create and
                    // register a new row.
                    if (allianceMemberLines.Count > i)
                    {
                        memberLine = allianceMemberLines[i].transform;
                    }
                    else
                    {
                        memberLine = Instantiate(AllianceMemberLinePrefab).transform;
                        memberLine.SetParent(allianceMemberContainer);
                        // Scale is reset after parenting because SetParent keeps the world
                        // transform by default, which can leave a scaled local size under a scaled
                        // canvas.
                        memberLine.localScale = Vector3.one;
                        allianceMemberLines.Add(memberLine.gameObject);
                    }
                                        
                    memberLine.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text
                        = member.level.ToString();
                    memberLine.Find("PlayerName").GetComponent<TextMeshProUGUI>().text = member.name;
                    // The localization key is "AllianceRole_" plus the camel-cased enum name of
                    // the role.
                    memberLine.Find("PlayerRole").GetComponent<TextMeshProUGUI>().text 
                        = LocalizationController.instance.Localize("AllianceRole_" + ExtensionMethods.Utils.EnumNameToCamelCase(member.allianceRole.ToString()));
                    memberLine.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text 
                        = member.score.ToString();
                    memberLine.Find("PlayerDonations/PlayerDonationsText").GetComponent<TextMeshProUGUI>().text
                        = Utils.FormatBigNumber(member.donations);
                    memberLine.Find("DonatedIcon").gameObject.SetActive(member.recentlyDonated);

                    // The row and button are captured by the listener so that a click edits the
                    // member shown in that row.
                    AllianceMemberData member1 = member;
                    TitanButton editBtn = memberLine.Find("EditMemberButton").GetComponent<TitanButton>();
                    
                    // The player's own row hides its edit button. Listeners are cleared before
                    // adding, because pooled rows otherwise accumulate handlers from earlier
                    // refreshes.
                    if (member1.playerId != PlayerDataManager.Instance.playerUUID)
                    {
                        editBtn.onClick.RemoveAllListeners();
                        editBtn.onClick.AddListener(() => { EditPlayerClicked(member1, editBtn.gameObject); });
                        editBtn.gameObject.SetActive(true);
                    }
                    else
                    {
                        editBtn.gameObject.SetActive(false);
                    }

                    i++;
                }

                // Shows "current/max" members, with the maximum taken from the current level's
                // progression entry. alliance.level must therefore be a valid index.
                MemberLineFooter.Find("MemberCount").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("AllianceWindow_FooterMemberCount"), alliance.members.Length, allianceProgression[alliance.level].maxMembers);
                // Shows how many member slots the next level adds. For example, a max of 20 at
                // level 2 and 25 at level 3 displays 5. At the top level this text is not
                // rewritten.
                if (alliance.level < allianceProgression.Length - 1)
                    MemberLineFooter.Find("NextLevel").GetComponent<TextMeshProUGUI>().text =
                        alliance.level >= allianceProgression.Length ? string.Empty 
                        : string.Format(LocalizationController.instance.Localize("AllianceWindow_FooterMembersAdded"), allianceProgression[alliance.level + 1].maxMembers 
                                                                                                                   - allianceProgression[alliance.level].maxMembers);
                MemberLineFooter.gameObject.SetActive(true);
            }
            else MemberLineFooter.gameObject.SetActive(false);

            // Extra rows left from a longer earlier list are removed from the end of the pool.
            // Destroy takes effect at the end of the frame, but the list entry is removed at once.
            while (i < allianceMemberLines.Count)
            {
                Destroy(allianceMemberLines[allianceMemberLines.Count - 1]);
                allianceMemberLines.RemoveAt(allianceMemberLines.Count - 1);
            }

            // The footer moves after the member rows. Each request row is then sent to the end in
            // turn, giving the order: members, footer, requests.
            MemberLineFooter.SetAsLastSibling();


            int j = 0;            
            var currentPlayer = alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
            // Request rows are drawn only when the member list is loaded and the player is found
            // in it. A non-leader keeps j at 0, so the loop below destroys every request row. If
            // either condition fails, existing request rows are left as they are.
            if (alliance.members != null && currentPlayer != null)
            {
                if (currentPlayer.allianceRole == AllianceMemberType.LEADER)
                {                
                    if (PlayerDataManager.Instance.Alliance.memberRequests != null)
                    {
                        foreach (AllianceMemberData requestData in PlayerDataManager.Instance.Alliance.memberRequests)
                        {
                            Transform allianceRequestLine;
                            if (allianceRequestLines.Count > j)
                            {
                                allianceRequestLine = allianceRequestLines[j].transform;
                            }
                            else
                            {
                                allianceRequestLine = Instantiate(AlliancRequestLinePrefab).transform;
                                allianceRequestLine.SetParent(allianceMemberContainer);
                                allianceRequestLine.localScale = Vector3.one;
                                allianceRequestLines.Add(allianceRequestLine.gameObject);
                            }
                            
                            // This keeps request rows in memberRequests order after the footer,
                            // even when a row is reused.
                            allianceRequestLine.SetAsLastSibling();     
                            allianceRequestLine.Find("PlayerLevel/PlayerLevelText").GetComponent<TextMeshProUGUI>().text
                                = requestData.level.ToString();
                            allianceRequestLine.Find("PlayerName").GetComponent<TextMeshProUGUI>().text
                                = requestData.name;
                            allianceRequestLine.Find("PlayerRankingPoints/PlayerRankingPointsText").GetComponent<TextMeshProUGUI>().text
                                = requestData.score.ToString();

                            // Captured by both listeners so that each button acts on this row's
                            // request.
                            AllianceMemberData tmp = requestData;
                            TitanButton acceptBtn = allianceRequestLine.Find("AcceptPlayerButton").GetComponent<TitanButton>();
                            acceptBtn.onClick.RemoveAllListeners();
                            acceptBtn.onClick.AddListener(() => { AcceptPlayerClicked(allianceRequestLine, tmp, acceptBtn); });
                            acceptBtn.gameObject.SetActive(true);
                        
                            TitanButton declineBtn = allianceRequestLine.Find("DeclinePlayerButton").GetComponent<TitanButton>();
                            declineBtn.onClick.RemoveAllListeners();
                            declineBtn.onClick.AddListener(() => { DeclinePlayerClicked(allianceRequestLine, tmp, declineBtn); });
                            declineBtn.gameObject.SetActive(true);
                        
                            j++;
                        }
                    }
                }
                while (j < allianceRequestLines.Count)
                {
                    Destroy(allianceRequestLines[allianceRequestLines.Count - 1]);
                    allianceRequestLines.RemoveAt(allianceRequestLines.Count - 1);
                }
            }

        }
        //Alliance info overview
        else if (InfoContainer.activeSelf && alliance.members != null)
        {
            transform.Find("InfoContainer/Language/Text").GetComponent<TextMeshProUGUI>().text 
                = LocalizationController.instance.Localize("EditAlliance_Language") + ":" + Environment.NewLine +
                  LocalizationController.instance.Localize("Language_" + alliance.language);
            transform.Find("InfoContainer/Type/Text").GetComponent<TextMeshProUGUI>().text 
                = LocalizationController.instance.Localize("InfoAlliance_InviteType") + ":" + Environment.NewLine + LocalizationController.instance.Localize("EditAlliance_InviteType_" + ExtensionMethods.Utils.EnumNameToCamelCase(alliance.inviteType.ToString()));
            transform.Find("InfoContainer/Description/Text").GetComponent<TextMeshProUGUI>().text = alliance.description.ToString();
            // The rank is shown only when positive; otherwise the label is cleared.
            transform.Find("InfoContainer/MemberListHeader/AllianceRank").GetComponent<TextMeshProUGUI>().text = alliance.rank > 0 ? LocalizationController.instance.Localize("InfoAlliance_AllianceRank") + ": " + alliance.rank : string.Empty;
            transform.Find("InfoContainer/MemberListHeader/MemberCount").GetComponent<TextMeshProUGUI>().text = alliance.members.Length.ToString() + "/" + allianceProgression[alliance.level].maxMembers + " " + LocalizationController.instance.Localize("AllianceWindow_HeaderMembers");

            transform.Find("InfoContainer/DonationBox/AllianceLevel").GetComponent<TextMeshProUGUI>().text
                = LocalizationController.instance.Localize("InfoAlliance_AllianceLevel") + ": " + alliance.level.ToString();
            transform.Find("InfoContainer/DonationBox/AllPlayerDonations/PlayerDonationsText").GetComponent<TextMeshProUGUI>().text = alliance.treasury.ToString();
            transform.Find("InfoContainer/DonationBox/DonateButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_DonateAlliance");
            transform.Find("InfoContainer/EditAllianceButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_EditAlliance");

            GameSettings.AllianceResourceBonus currentResourceBonus =
                GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus(PlayerDataManager.Instance.Alliance, false);
            // The bonus is a fraction shown as a percentage. For example, 0.25 becomes 25.
            double bonus = currentResourceBonus.resourceBonus * 100;
            transform.Find("InfoContainer/ResourceBonusBox/ResourceBonus").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_ResourceBonus") + ": " + bonus.ToString() + "%";

            // This second lookup supplies both the percentage in the member text and the
            // ranking-point requirement used by the slider below.
            GameSettings.AllianceResourceBonus resourceBonus =
                GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus(PlayerDataManager.Instance.Alliance, true);
            double combinedBonus = resourceBonus.resourceBonus * 100;

            transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_MemberRecieve") + " " + combinedBonus.ToString () + "% " + LocalizationController.instance.Localize("InfoAlliance_BonusResources");
            transform.Find("InfoContainer/ResourceBonusBox/RankingPoints/RankingPointsText").GetComponent<TextMeshProUGUI>().text = alliance.rankingPoints.ToString();

            GameSettings.AllianceProgression[] allianceProgressions =
                GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
            var progressSliderText = transform.Find("InfoContainer/ResourceBonusBox/Slider/Text")
                .GetComponent<TextMeshProUGUI>();
            int rankingPointsReq = resourceBonus.rankingPointsRequirement;
            // For example, a requirement of 1000 with 750 points leaves 250 missing, so the text
            // shows 250. At 1000 or more, the bonus text is cleared and the maxed message is shown
            // instead.
            int rankingPointsMissing = rankingPointsReq - alliance.rankingPoints.Value;

            if (rankingPointsMissing > 0)
            {
                transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("InfoAlliance_MemberRecieve") + " " + combinedBonus.ToString() + "% " + LocalizationController.instance.Localize("InfoAlliance_BonusResources");
                progressSliderText.text = rankingPointsMissing + " " + LocalizationController.instance.Localize("InfoAlliance_RankingPtsToLvlUp");
            }
            else
            {
                transform.Find("InfoContainer/ResourceBonusBox/Text").GetComponent<TextMeshProUGUI>().text = string.Empty;
                progressSliderText.text = LocalizationController.instance.Localize("InfoAlliance_RankingPointsMaxed");
            }

            // The fill is points divided by the requirement, clamped to 0..1. For example, 750 /
            // 1000 gives 0.75.
            transform.Find("InfoContainer/ResourceBonusBox/Slider").GetComponent<Slider>().value =
                Mathf.Clamp01(alliance.rankingPoints.Value / (float)rankingPointsReq);
            // The current player's member entry. Its role decides whether the level-up control
            // replaces the coin slider.
            var player = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);

            Slider progressSlider = transform.Find("InfoContainer/DonationBox/ProgressSlider/Slider")
                .GetComponent<Slider>();
            TextMeshProUGUI progressText = transform
                .Find("InfoContainer/DonationBox/ProgressSlider/Slider/Text")
                .GetComponent<TextMeshProUGUI>();

            // Coin progress applies only while a higher level exists.
            if (alliance.level < allianceProgression.Length - 1)
            {
                // Coins still needed for the next level, floored at 0. For example, a cost of 5000
                // with a treasury of 3200 leaves 1800, and the slider shows 0.64.
                int coinsMissing = allianceProgression[alliance.level + 1].levelUpCost - alliance.treasury;
                if (coinsMissing < 0)
                {
                    coinsMissing = 0;
                }
                progressText.text = coinsMissing + " " + LocalizationController.instance.Localize("InfoAlliance_CoinsToLvlUp");

                progressSlider.value = Mathf.Clamp01(alliance.treasury / (float)allianceProgression[alliance.level + 1].levelUpCost);

                // A leader who can afford the next level gets the level-up control instead of the
                // progress bar. The reverse swap happens in levelUpClicked.
                if (alliance.treasury >= allianceProgression[alliance.level + 1].levelUpCost
                    &&  player.allianceRole == AllianceMemberType.LEADER)
                {
                    LevelUpContainer.SetActive(true);
                    ProgressSliderContainer.SetActive(false);
                }
            }
            else
            {
                // At the top level, the level-up control and the progress slider itself are
                // hidden.
                LevelUpContainer.SetActive(false);
                progressSlider.gameObject.SetActive(false);
            }

            TitanButton editAllianceButton = transform.Find("InfoContainer/EditAllianceButton").GetComponent<TitanButton>();
            editAllianceButton.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Clicking the edit button of the row where the panel is already open closes it, matched by
    /// equal world y. Otherwise the buttons are set up for the viewer and the target. A leader sees
    /// promote, demote and kick where they apply; other viewers see only scout. The panel then
    /// moves to the clicked row's height.
    /// </summary>
    private void EditPlayerClicked(AllianceMemberData member, GameObject editButton)
    {
        if (editPlayerPanel.activeSelf)
        {
            if (editPlayerPanel.transform.position.y == editButton.transform.position.y)
            {
                editPlayerPanel.SetActive(false);
                return;
            }
        }
        var allianceMemberData = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
        TitanButton scoutButton = editPlayerPanel.transform.Find("Content/Grid/ScoutButton").GetComponent<TitanButton>();
        if (member.playerId != PlayerDataManager.Instance.playerUUID)
        {
            scoutButton.gameObject.SetActive(true);
            scoutButton.onClick.RemoveAllListeners();
            scoutButton.onClick.AddListener(() => { ScoutPlayerClicked(member); });
        }
        else
        {
            scoutButton.gameObject.SetActive(false);
        }

        TitanButton promoteButton = editPlayerPanel.transform.Find("Content/Grid/PromoteButton").GetComponent<TitanButton>();
        // A leader can promote anyone who is not the leader.
        if (allianceMemberData.allianceRole == AllianceMemberType.LEADER &&
            member.allianceRole != AllianceMemberType.LEADER)
        {
            promoteButton.gameObject.SetActive(true);
            promoteButton.onClick.RemoveAllListeners();
            promoteButton.onClick.AddListener(() => { PromotePlayerClicked(member); });
        }
        else
        {
            promoteButton.gameObject.SetActive(false);
        }

        TitanButton demoteButton = editPlayerPanel.transform.Find("Content/Grid/DemoteButton").GetComponent<TitanButton>();
        // Demote applies only to another member who is currently an officer.
        if (allianceMemberData.allianceRole == AllianceMemberType.LEADER &&
            member.playerId != PlayerDataManager.Instance.playerUUID &&
            member.allianceRole == AllianceMemberType.OFFICER)
        {
            demoteButton.gameObject.SetActive(true);
            demoteButton.onClick.RemoveAllListeners();
            demoteButton.onClick.AddListener(() => { DemotePlayerClicked(member); });
        }
        else
        {
            demoteButton.gameObject.SetActive(false);
        }

        TitanButton kickButton = editPlayerPanel.transform.Find("Content/Grid/KickButton").GetComponent<TitanButton>();
        // A leader can kick anyone except themselves or another leader.
        if (allianceMemberData.allianceRole == AllianceMemberType.LEADER &&
            member.playerId != PlayerDataManager.Instance.playerUUID &&
            member.allianceRole != AllianceMemberType.LEADER)
        {
            kickButton.gameObject.SetActive(true);
            kickButton.onClick.RemoveAllListeners();
            kickButton.onClick.AddListener(() => { KickPlayerClicked(member); });
        }
        else
        {
            kickButton.gameObject.SetActive(false);
        }

        editPlayerPanel.transform.position = new Vector3(editPlayerPanel.transform.position.x, editButton.transform.position.y,
            editPlayerPanel.transform.position.z);
        editPlayerPanel.SetActive(true);
    }

    private void ScoutPlayerClicked(AllianceMemberData member)
    {
        // The panel is closed after the scout request so that it does not stay open over the list.
        SceneController.Instance.ScoutPlayer(member.shipId, member.name, member.level, true, member.power);
        editPlayerPanel.SetActive(false);
    }

    /// <summary>
    /// Promoting an officer hands over leadership, so it asks for confirmation first. Promoting a
    /// plain member happens at once. The confirmed path runs the coroutine on SceneController; the
    /// direct path runs it on this object and stops if this window is deactivated.
    /// </summary>
    private void PromotePlayerClicked(AllianceMemberData member)
    {
        editPlayerPanel.SetActive(false);
        if (member.allianceRole == AllianceMemberType.OFFICER)
        {
            ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Alliance_Promote"),
                string.Format(LocalizationController.instance.Localize("Alliance_ConfirmLeaderPromotionText"), member.name), () =>
                {
                    // Both the confirm and the cancel callback call SwitchOverlay to show this
                    // window again.
                    CommonUi.Instance.SwitchOverlay(gameObject, true);
                    SceneController.Instance.StartCoroutine(PremoteAllianceMemberInternal(member.playerId));
                }, () => { CommonUi.Instance.SwitchOverlay(gameObject, true); });
        }
        else
        {
            StartCoroutine(PremoteAllianceMemberInternal(member.playerId));
        }
    }

    private void DemotePlayerClicked(AllianceMemberData member)
    {
        editPlayerPanel.SetActive(false);
        StartCoroutine(DemoteAllianceMemberInternal(member.playerId));
    }

    /// <summary>
    /// The target is stored in a field and the window is hidden while the confirmation is up. Both
    /// callbacks show the window again.
    /// </summary>
    private void KickPlayerClicked(AllianceMemberData member)
    {
        editedAllianceMember = member;
        editPlayerPanel.SetActive(false);
        gameObject.SetActive(false);
        
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Title_KickAllianceMember"),
            LocalizationController.instance.Localize("Confirm_Message_KickAllianceMember"),
            KickPlayerConfirmed,
            KickPlayerNotConfirmed);
    }

    private void KickPlayerConfirmed()
    {
        // The overlay is switched back on before StartCoroutine because Unity cannot start a
        // coroutine on an inactive GameObject.
        CommonUi.Instance.SwitchOverlay(gameObject, true);
        StartCoroutine(KickAllianceMemberInternal(editedAllianceMember.playerId));
    }

    private void KickPlayerNotConfirmed()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    /// <summary>
    /// Applies the acceptance locally first: the role becomes MEMBER, the player is appended to
    /// members and removed from memberRequests, and the window redraws. The server call follows.
    /// Members and memberRequests are non-null here, because request rows are only built when both
    /// are present.
    /// </summary>
    private void AcceptPlayerClicked(Transform requestLine, AllianceMemberData player, TitanButton acceptBtn)
    {
        player.allianceRole = AllianceMemberType.MEMBER;
        List<AllianceMemberData> memberList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        memberList.Add(player);
        PlayerDataManager.Instance.Alliance.members = memberList.ToArray();
        List<AllianceMemberData> requestList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.memberRequests);
        requestList.Remove(player);
        PlayerDataManager.Instance.Alliance.memberRequests = requestList.ToArray();
        UpdateWindow();
        StartCoroutine(AcceptAllianceMemberInternal(player.playerId));
        AllianceButtons.Instance.UpdateAllianceNotification();
    }

    /// <summary>
    /// Removes the request locally and redraws before telling the server. A failed request resyncs
    /// from the server.
    /// </summary>
    private void DeclinePlayerClicked(Transform requestLine, AllianceMemberData player, TitanButton declineBtn)
    {
        List<AllianceMemberData> requestList = new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.memberRequests);
        requestList.Remove(player);
        PlayerDataManager.Instance.Alliance.memberRequests = requestList.ToArray();
        UpdateWindow();
        StartCoroutine(DeclineAllianceMemberInternal(player.playerId));
        AllianceButtons.Instance.UpdateAllianceNotification();
    }

    /// <summary>
    /// Edits the same member objects the alliance already holds; the list only copies the
    /// references, so role changes take effect on those objects. A member becomes officer. An
    /// officer becomes leader and the current player drops to officer. Any other role gets an error
    /// message. If no member matches, nothing changes locally but the request is still sent.
    /// </summary>
    IEnumerator PremoteAllianceMemberInternal(string targetedPlayerId)
    {
        List<AllianceMemberData> newMemberList =
            new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        foreach (AllianceMemberData member in newMemberList)
        {
            if (member.playerId == targetedPlayerId)
            {
                if (member.allianceRole == AllianceMemberType.MEMBER)
                {
                    member.allianceRole = AllianceMemberType.OFFICER;
                    break;
                }
                if (member.allianceRole == AllianceMemberType.OFFICER)
                {
                    member.allianceRole = AllianceMemberType.LEADER;
                    var newLeader = PlayerDataManager.Instance.Alliance.GetPlayerById(PlayerDataManager.Instance.playerUUID);
                    newLeader.allianceRole = AllianceMemberType.OFFICER;
                    break;
                }
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Unable_To_Premote"));
                break;
            }

            
        }

        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();


        // The server endpoint is a format string filled with the target's id.
        var url = string.Format(Properties.instance.urls.client.alliance.premoteAllianceMember, targetedPlayerId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure, server data replaces the local change. The redraw happens only if the window
        // is still open.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Premote"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
    }

    /// <summary>
    /// Only an officer can drop to plain member. Any other role shows an error, but the local list
    /// is still written back and the request still sent.
    /// </summary>
    IEnumerator DemoteAllianceMemberInternal(string playerId)
    {
        List<AllianceMemberData> newMemberList =
            new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        foreach (AllianceMemberData member in newMemberList)
        {
            if (member.playerId == playerId)
            {
                if (member.allianceRole == AllianceMemberType.OFFICER)
                {
                    member.allianceRole = AllianceMemberType.MEMBER;
                    break;
                }
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Unable_To_Demote"));
                break;
            }
        }
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();

        var url = string.Format(Properties.instance.urls.client.alliance.demoteAllianceMember, playerId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Demote"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
    }

    /// <summary>
    /// Removes the member from a copy of the list and writes the copy back, then redraws and calls
    /// the server.
    /// </summary>
    IEnumerator KickAllianceMemberInternal(string playerId)
    {
        List<AllianceMemberData> newMemberList =
            new List<AllianceMemberData>(PlayerDataManager.Instance.Alliance.members);
        foreach (AllianceMemberData member in newMemberList)
        {
            if (member.playerId == playerId)
            {
                newMemberList.Remove(member);
                // Leaving the loop right after Remove avoids the enumerator's exception when the
                // list changes during iteration.
                break;
            }
        }
        PlayerDataManager.Instance.Alliance.members = newMemberList.ToArray();
        UpdateWindow();

        var url = string.Format(Properties.instance.urls.client.alliance.kickAllianceMember, playerId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Kick"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
    }

    /// <summary>
    /// No local change is made here because AcceptPlayerClicked already applied it.
    /// </summary>
    IEnumerator AcceptAllianceMemberInternal(string playerId)
    {
        var url = string.Format(Properties.instance.urls.client.alliance.acceptAllianceMember, playerId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Accept"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
    }

    /// <summary>
    /// Like AcceptAllianceMemberInternal, only the server call and failure resync are done here.
    /// DeclinePlayerClicked already removed the request locally.
    /// </summary>
    IEnumerator DeclineAllianceMemberInternal(string playerId)
    {
        var url = string.Format(Properties.instance.urls.client.alliance.declineAllianceMember, playerId);
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Decline"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
    }

    /// <summary>
    /// The alliance reference is read before the request. On success, its level, already raised by
    /// levelUpClicked, is reported to analytics.
    /// </summary>
    private IEnumerator levelUpAlliance()
    {
        var alliance = PlayerDataManager.Instance.Alliance;
        var url = Properties.instance.urls.client.alliance.levelUpAlliance;
        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_LevelUp_Alliance"));
            yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
            if (gameObject.activeSelf)
            {
                UpdateWindow();
            }
        }
        else
        {
            Analytics.AllianceLevelUp(alliance.level);
        }
    }

    /// <summary>
    /// Chooses the member view when the argument is true and the info view otherwise. It draws
    /// cached data immediately, shows the overlay, and then starts a server sync that redraws when
    /// done. The sync starts only if the window ended up active, since a coroutine cannot start on
    /// an inactive object.
    /// </summary>
    public void Open(bool originalWindow)
    {
        if (originalWindow)
        {
            MemberContainer.SetActive(true);
            InfoContainer.SetActive(false);
        }
        else if (!originalWindow)
        {
            MemberContainer.SetActive(false);
            InfoContainer.SetActive(true);
        }

        editPlayerPanel.SetActive(false);
        UpdateWindow();

        CommonUi.Instance.SwitchOverlay(gameObject, true);


        if (gameObject.activeSelf)
            StartCoroutine(SyncAllianceData());
    }

    /// <summary>
    /// Refreshes alliance info and, for a leader, pending requests, then redraws if open. Because
    /// this is an iterator, the exception for a missing alliance is raised when the coroutine is
    /// first advanced, not when SyncAllianceData() is called.
    /// </summary>
    public IEnumerator SyncAllianceData()
    {
        string url;
        if (PlayerDataManager.Instance.Alliance != null)
            url = string.Format(Properties.instance.urls.client.alliance.getAllianceInfo,
                PlayerDataManager.Instance.Alliance.allianceId);
        else
            throw new TitanException("syncing alliance data although player is not in an alliance!", -1);

        var www = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // If the info fetch fails, a full player sync runs instead, and the method carries on to
        // the request fetch.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Sync_Alliance"));
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
        }
        else
        {
            // A new AllianceData object replaces the stored one. References read earlier still
            // point to the old object.
            AllianceData tmp = JsonConvert.DeserializeObject<AllianceData>(www.answer.text);  
            PlayerDataManager.Instance.Alliance = tmp;
            if (ChatOverlay.Instance.gameObject.activeSelf)
                ChatOverlay.Instance.UpdateWindow();
        }

        // Only leaders fetch pending requests, matching UpdateWindow, which draws request rows
        // only for the leader.
        if (PlayerDataManager.Instance.AllianceRole == AllianceMemberType.LEADER)
        {
            var urlRequests = string.Format(Properties.instance.urls.client.alliance.getPendingAllianeRequests,
                PlayerDataManager.Instance.Alliance.allianceId);
            var www2 = new TitanWWW(urlRequests);
            yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www2));
            if (!www2.answer.isSuccess)
            {
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Get_Requests"));
                // If fetching requests fails, the whole sync runs again once. A failure inside
                // that second sync does not start another one.
                if (!retryingRequestSync)
                {
                    // The flag is cleared after the retry finishes, so a later sync can retry
                    // again. The outer sync still redraws after the retry.
                    retryingRequestSync = true;
                    yield return SceneController.Instance.StartCoroutine(SyncAllianceData());
                    retryingRequestSync = false;
                }
            }
            else
            {
                // The fetched list replaces memberRequests outright, and the alliance notification
                // badge is refreshed.
                var requests = JsonConvert.DeserializeObject<AllianceMemberData[]>(www2.answer.text);
                PlayerDataManager.Instance.Alliance.memberRequests = requests;
                AllianceButtons.Instance.UpdateAllianceNotification();
            }
        }

        if (gameObject.activeSelf)
        {
            UpdateWindow();
        }
    }

    /// <summary>
    /// Applies the level-up locally before the server call. For example, level 2 with a treasury of
    /// 6000 and a next cost of 5000 becomes level 3 with 1000. It then restores the coin progress
    /// bar in place of the level-up control and refreshes the window and notification.
    /// </summary>
    public void levelUpClicked()
    {
        AllianceData alliance = PlayerDataManager.Instance.Alliance;
        GameSettings.AllianceProgression[] allianceProgression =
            GameSettingsManager.Instance.GameSettings.allianceSettings.allianceProgression;
        GameSettings.AllianceProgression nextProgression = allianceProgression[alliance.level + 1];

        if (alliance.level < allianceProgression.Length - 1)
        {
            alliance.level++;
            alliance.treasury -= nextProgression.levelUpCost;
            StartCoroutine(levelUpAlliance());
        }

        LevelUpContainer.SetActive(false);
        ProgressSliderContainer.SetActive(true);
        UpdateWindow();
        AllianceButtons.Instance.UpdateAllianceNotification();
    }

    /// <summary>
    /// Switching views needs a redraw because UpdateWindow fills only the active container.
    /// </summary>
    public void InfoClicked()
    {
        MemberContainer.SetActive(false);
        InfoContainer.SetActive(true);
        UpdateWindow();
    }

    /// <summary>
    /// Opens the boosts window and hides this one.
    /// </summary>
    public void BoostsClicked()
    {
        BoostsWindow.Instance.Open();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Asks before leaving. Confirm and cancel go to the two handlers below.
    /// </summary>
    public void LeaveAllianceClicked()
    {
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_Title_LeaveAlliance"),
            LocalizationController.instance.Localize("Confirm_Content_LeaveAlliance"), LeaveAllianceConfirmed,
            LeaveAllianceCancelled);
    }

    public void LeaveAllianceConfirmed()
    {
        // Runs on SceneController so the leave request does not depend on this window staying
        // active once the overlays close.
        SceneController.Instance.StartCoroutine(LeaveAllianceInternal());
        CommonUi.Instance.CloseAllOverlays();
    }

    public void LeaveAllianceCancelled()
    {
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    /// <summary>
    /// Clears boosts and the local alliance, and updates the alliance buttons before contacting the
    /// server. On failure, a full player sync restores the server state and the buttons update
    /// again. The role is set once the request has finished.
    /// </summary>
    IEnumerator LeaveAllianceInternal()
    {
        BoostsWindow.Instance.clearActiveBoosts();
        PlayerDataManager.Instance.Alliance = null;
        AllianceButtons.Instance.UpdateButtons();
        
        var url = Properties.instance.urls.client.alliance.leaveAlliance;
        var www = new TitanWWW(url);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Leave_Alliance"));
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
            AllianceButtons.Instance.UpdateButtons();
        }
        PlayerDataManager.Instance.AllianceRole = AllianceMemberType.NO_ALLIANCE;
    }

    public void DonateClicked()
    {
        DonationWindow.Instance.Open();
    }

    public void EditAllianceClicked()
    {
        EditAllianceWindow.Instance.Open(false);
    }

    /// <summary>
    /// Returns to the member view and redraws it.
    /// </summary>
    public void CancelClicked()
    {
        MemberContainer.SetActive(true);
        InfoContainer.SetActive(false);
        UpdateWindow();
    }

    /// <summary>
    /// The panel is placed at a row's height when opened, so it is hidden on scroll, where it would
    /// no longer line up with that row.
    /// </summary>
    public void MemberListScrolled()
    {
        editPlayerPanel.SetActive(false);
    }

    /// <summary>
    /// Closes this window along with every other overlay.
    /// </summary>
    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
