/*
 * Drives one alliance form that can create a new alliance or edit the player's current one. Open
 * sets the mode. UpdateWindow localizes the labels and builds the working AllianceData held in
 * editedAlliance. Each toggle button changes one field of that data and calls UpdateLogo to redraw
 * the preview. CreateClicked checks the name and the coin cost, then either pays and sends the
 * create request or hands off to the premium confirmation panel, which calls back through
 * IConfirmPremiumListener. Saving sends the edited data to the server, and both requests run as
 * coroutines hosted on SceneController.
 */
using ExtensionMethods;
using Newtonsoft.Json;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class EditAllianceWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    /// <summary>
    /// Set in Init, so it stays null until Init has run on this window.
    /// </summary>
    public static EditAllianceWindow Instance = null;
    InputField nameInput = null;
    InputField descriptionInput = null;

    /// <summary>
    /// Position of the settings panel as laid out in the scene, captured in Init so creation mode
    /// can put the panel back after edit mode has moved it up.
    /// </summary>
    private Vector3 initialEditPanelPos;

    /// <summary>
    /// Working data that the toggles change; UpdateWindow replaces it each time, so unsaved choices
    /// are discarded whenever the window is reopened.
    /// </summary>
    AllianceData editedAlliance;
    /// <summary>
    /// Set by Open and read by UpdateWindow and CancelClicked; true means creation, false means
    /// editing the current alliance.
    /// </summary>
    bool isCreation;

    /// <summary>
    /// Must run before Open or UpdateWindow, which rely on the cached input fields and on
    /// initialEditPanelPos.
    /// </summary>
    public void Init()
    {
        Instance = this;
        nameInput = (InputField)transform.Find("EditNamePanel/NameEntryBox").GetComponent<InputField>();
        descriptionInput = (InputField)transform.Find("EditOtherAllianceSettingsPanel/DescriptionEntryBox").GetComponent<InputField>();

        initialEditPanelPos = transform.Find("EditOtherAllianceSettingsPanel").localPosition;
    }

    public void UpdateWindow()
    {
        RectTransform name = (RectTransform)transform.Find("EditNamePanel");
        RectTransform description = (RectTransform)transform.Find("EditOtherAllianceSettingsPanel");

        //title
        transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Alliance_CreateTitle");

        //Name Edit
        name.Find("NameHeader").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_Name");
        name.Find("NameEntryBox/Placeholder").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Alliance_CreateNamePlaceholder");
        name.Find("Warning").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_NameChangeWarning");

        //Description edit
        description.Find("DescriptionHeader").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_Description");
        description.Find("DescriptionEntryBox/DescriptionEntry").GetComponent<Text>().text = LocalizationController.instance.Localize("Alliance_CreateButton");
        description.Find("DescriptionEntryBox/Placeholder").GetComponent<Text>().text = LocalizationController.instance.Localize("EditAlliance_DescriptionPlaceholder");

        //Misc Settings
        description.Find("TypeHeader").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_InviteType");
        description.Find("LanguageHeader").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_Language");

        //buttons
        transform.Find("SaveButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_SaveButton");
        transform.Find("CancelButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_CancelButton");
        transform.Find("CreateButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Alliance_CreateButton");

        // Creation shows only the Create button, while editing shows Save and Cancel.
        transform.Find("SaveButton").gameObject.SetActive(!isCreation);
        transform.Find("CancelButton").gameObject.SetActive(!isCreation);
        transform.Find("CreateButton").gameObject.SetActive(isCreation);

        // The name can be entered only when creating; in edit mode the name panel is hidden.
        transform.Find("EditNamePanel").gameObject.SetActive(isCreation);

        if (isCreation)
        {
            // Defaults for a new alliance: colour indices 0 and 1, the first symbol, an unrotated
            // pattern, open invites and the first configured language.
            editedAlliance = new AllianceData();
            editedAlliance.logoColor1 = 0;
            editedAlliance.logoColor2 = 1;
            editedAlliance.logoSymbol = 0;
            editedAlliance.logoPattern = 0;

            editedAlliance.inviteType = AllianceType.OPEN;
            // Indexing [0] throws if the configured language list is empty.
            editedAlliance.language = GameSettingsManager.Instance.GameSettings.allianceSettings.languages[0];

            transform.Find("CreateButton/CostLabel").GetComponent<TMPro.TextMeshProUGUI>().text = GameSettingsManager.Instance.GameSettings.allianceSettings.creationCost.ToString();

            // Puts the settings panel back below the name panel, undoing a move made by an earlier
            // opening in edit mode.
            description.localPosition = initialEditPanelPos;
        }
        else
        {
            // Built from the player's current alliance, and the generic title set above is
            // replaced by the alliance's name.
            editedAlliance = new AllianceData(PlayerDataManager.Instance.Alliance);
            transform.Find("Title").GetComponent<TMPro.TextMeshProUGUI>().text = editedAlliance.name;

            // With the name panel hidden, the settings panel moves into its place.
            description.localPosition = name.localPosition;
        }

        // A missing description shows as an empty box instead of keeping text left over from an
        // earlier opening.
        if (editedAlliance.description != null)
        {
            descriptionInput.text = editedAlliance.description;
        }
        else
        {
            descriptionInput.text = string.Empty;
        }

        UpdateLogo();
    }

    /// <summary>
    /// Redraws the composite logo, each toggle's preview, and the invite type and language labels
    /// from editedAlliance; every toggle method calls it after changing a field.
    /// </summary>
    private void UpdateLogo()
    {
        editedAlliance.FillCompleteIcon(transform.Find("LogoPanel/Logo"));

        transform.Find("LogoPanel/SymbolToggle/Visual").GetComponent<Image>().sprite = editedAlliance.GetSymbol();
        // logoPattern is applied directly as a Z rotation in degrees.
        transform.Find("LogoPanel/BackgroundToggle/Visual").transform.eulerAngles = new Vector3(0, 0, editedAlliance.logoPattern);
        transform.Find("LogoPanel/Color1Toggle/Visual").GetComponent<Image>().color = GameSettings.AllianceSettings.GetColor(editedAlliance.logoColor1);
        transform.Find("LogoPanel/Color2Toggle/Visual").GetComponent<Image>().color = GameSettings.AllianceSettings.GetColor(editedAlliance.logoColor2);

        // The key is the EditAlliance_InviteType_ prefix followed by the enum name as converted by
        // EnumNameToCamelCase.
        transform.Find("EditOtherAllianceSettingsPanel/TypeToggle/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("EditAlliance_InviteType_" + editedAlliance.inviteType.ToString().EnumNameToCamelCase());
        transform.Find("EditOtherAllianceSettingsPanel/LanguageToggle/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize("Language_" + editedAlliance.language);
    }

    /// <summary>
    /// isCreation must be set before UpdateWindow runs, because UpdateWindow reads it to choose the
    /// buttons, the layout and the defaults.
    /// </summary>
    public void Open(bool createAlliance)
    {
        isCreation = createAlliance;
        UpdateWindow();
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    #region Logo handling
    /// <summary>
    /// Steps to the next symbol and wraps around: with 5 logos, index 4 goes to 0.
    /// </summary>
    public void ToggleSymbolRight()
    {
        editedAlliance.logoSymbol++;
        if (editedAlliance.logoSymbol >= GameSettingsManager.Instance.GameSettings.allianceSettings.logos.Length)
        {
            editedAlliance.logoSymbol = 0;
        }
        UpdateLogo();
    }

    /// <summary>
    /// Steps back and wraps around: index 0 goes to the last logo, which is 4 when there are 5.
    /// </summary>
    public void ToggleSymbolLeft()
    {
        editedAlliance.logoSymbol--;
        if (editedAlliance.logoSymbol < 0)
        {
            editedAlliance.logoSymbol = GameSettingsManager.Instance.GameSettings.allianceSettings.logos.Length - 1;
        }
        UpdateLogo();
    }

    public void ToggleBackgroundPatternRight()
    {
        // Rotates by -45 degrees. C# % keeps the sign of the left operand, so values run from -315
        // to 315: 0 becomes -45, and -315 becomes -360 % 360 = 0.
        editedAlliance.logoPattern = (editedAlliance.logoPattern - 45) % 360;
        UpdateLogo();
    }

    public void ToggleBackgroundPatternLeft()
    {
        // Rotates by +45 degrees and wraps at 360, so 315 becomes 0.
        editedAlliance.logoPattern = (editedAlliance.logoPattern + 45) % 360;
        UpdateLogo();
    }

    /// <summary>
    /// Uses the same wrap rule as the symbol, over the configured colour list.
    /// </summary>
    public void ToggleColor1Right()
    {
        editedAlliance.logoColor1++;
        if (editedAlliance.logoColor1 >= GameSettingsManager.Instance.GameSettings.allianceSettings.colors.Length)
        {
            editedAlliance.logoColor1 = 0;
        }
        UpdateLogo();
    }

    public void ToggleColor1Left()
    {
        editedAlliance.logoColor1--;
        if (editedAlliance.logoColor1 < 0)
        {
            editedAlliance.logoColor1 = GameSettingsManager.Instance.GameSettings.allianceSettings.colors.Length - 1;
        }
        UpdateLogo();
    }

    /// <summary>
    /// The second colour wraps the same way, independently of the first.
    /// </summary>
    public void ToggleColor2Right()
    {
        editedAlliance.logoColor2++;
        if (editedAlliance.logoColor2 >= GameSettingsManager.Instance.GameSettings.allianceSettings.colors.Length)
        {
            editedAlliance.logoColor2 = 0;
        }
        UpdateLogo();
    }

    public void ToggleColor2Left()
    {
        editedAlliance.logoColor2--;
        if (editedAlliance.logoColor2 < 0)
        {
            editedAlliance.logoColor2 = GameSettingsManager.Instance.GameSettings.allianceSettings.colors.Length - 1;
        }
        UpdateLogo();
    }

    /// <summary>
    /// Cycles OPEN, REQUEST_ONLY, CLOSED and back to OPEN; any other value throws.
    /// </summary>
    public void ToggleInviteTypeRight()
    {
        switch (editedAlliance.inviteType)
        {
            case AllianceType.OPEN:
                editedAlliance.inviteType = AllianceType.REQUEST_ONLY;
                break;
            case AllianceType.REQUEST_ONLY:
                editedAlliance.inviteType = AllianceType.CLOSED;
                break;
            case AllianceType.CLOSED:
                editedAlliance.inviteType = AllianceType.OPEN;
                break;
            default:
                throw new TitanException("Unknown Alliance invite type " + editedAlliance.inviteType, -1);
        }

        UpdateLogo();
    }

    /// <summary>
    /// Cycles in the reverse order of ToggleInviteTypeRight.
    /// </summary>
    public void ToggleInviteTypeLeft()
    {
        switch (editedAlliance.inviteType)
        {
            case AllianceType.OPEN:
                editedAlliance.inviteType = AllianceType.CLOSED;
                break;
            case AllianceType.REQUEST_ONLY:
                editedAlliance.inviteType = AllianceType.OPEN;
                break;
            case AllianceType.CLOSED:
                editedAlliance.inviteType = AllianceType.REQUEST_ONLY;
                break;
            default:
                throw new TitanException("Unknown Alliance invite type " + editedAlliance.inviteType, -1);
        }

        UpdateLogo();
    }

    /// <summary>
    /// old counts the index while scanning for the current language, then moves one step right with
    /// wrap: with 3 languages, index 2 goes to 0. If the current language is not in the list,
    /// nothing is assigned and only the labels are redrawn.
    /// </summary>
    public void ToggleLanguageRight()
    {
        int old = 0;

        foreach (string lang in GameSettingsManager.Instance.GameSettings.allianceSettings.languages)
        {
            if (lang == editedAlliance.language)
            {
                if (old >= (GameSettingsManager.Instance.GameSettings.allianceSettings.languages.Length - 1))
                {
                    old = 0;
                }
                else
                {
                    old++;
                }

                editedAlliance.language = GameSettingsManager.Instance.GameSettings.allianceSettings.languages[old];
                break;
            }
            else
            {
                old++;
            }
        }

        UpdateLogo();
    }

    /// <summary>
    /// Mirrors ToggleLanguageRight, with index 0 wrapping to the last language.
    /// </summary>
    public void ToggleLanguageLeft()
    {
        int old = 0;
        foreach (string lang in GameSettingsManager.Instance.GameSettings.allianceSettings.languages)
        {
            if (lang == editedAlliance.language)
            {
                if (old <= 0)
                {
                    old = GameSettingsManager.Instance.GameSettings.allianceSettings.languages.Length - 1;
                }
                else
                {
                    old--;
                }

                editedAlliance.language = GameSettingsManager.Instance.GameSettings.allianceSettings.languages[old];
                break;
            }
            else
            {
                old++;
            }
        }

        UpdateLogo();
    }
    #endregion

    /// <summary>
    /// Create a new alliance
    /// </summary>
    public void CreateClicked()
    {
        string name = nameInput.text;

        // Names shorter than 3 characters after trimming are rejected; for example, "  ab " trims
        // to a length of 2.
        if (name.Trim().Length < 3)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Alliance_InvalidName"));
            return;
        }

        // Creation is priced in coins only, using the amount from the alliance settings.
        CurrencyBag cost = new CurrencyBag();
        cost.coins = GameSettingsManager.Instance.GameSettings.allianceSettings.creationCost;

        // Without enough coins, the window is hidden and the premium panel takes over, later
        // calling back PremiumPaymentConfirmed or PremiumPaymentCancelled on this object.
        if (!PlayerDataManager.Instance.CanPay(cost))
        {
            gameObject.SetActive(false);
            BuildUi.Instance.ShowConfirmPremiumPanelMissingResources(cost, this, CurrencySink.CREATE_ALLIANCE);
        }
        else
        {
            // The cost is deducted locally before the request is sent, and the failure paths in
            // CreateAllianceInternal then sync with the server.
            PlayerDataManager.Instance.PayLocal(cost, CurrencySink.CREATE_ALLIANCE, false);
            // Hosted on SceneController rather than on this window, so the request does not depend
            // on this object staying active after the overlays close.
            SceneController.Instance.StartCoroutine(CreateAllianceInternal(false));
            CommonUi.Instance.CloseAllOverlays();
        }
    }

    /// <summary>
    /// usePremium chooses the premium creation URL instead of the plain one; the edited data is
    /// passed to TitanWWW together with that URL.
    /// </summary>
    IEnumerator CreateAllianceInternal(bool usePremium)
    {
        // The name and description are read from the input fields at send time and trimmed.
        editedAlliance.name = nameInput.text.Trim();
        editedAlliance.description = descriptionInput.text.Trim();

        string url = usePremium ? Properties.instance.urls.client.alliance.createAllianceRestWithPremium : Properties.instance.urls.client.alliance.createAlliance;

        TitanWWW www = new TitanWWW(url,
                                    editedAlliance,
                                    false,
                                    false,
                                    string.Empty);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        if (!www.answer.isSuccess)
        {
            if(www.answer.errorCode == 626) //alliance name taken
            {
                // The window reopens in creation mode so another name can be tried. UpdateWindow
                // rebuilds editedAlliance with the default logo and settings, but it does not
                // touch the name field, so the typed name remains.
                SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));

                MessageSystem.Instance.Message(LocalizationController.instance.Localize("Alliance_NameAlreadyTaken"));
                Open(true);
            }
            else
            {
                // Other failures show a message, start a sync and then throw with the answer's
                // status code, which ends the coroutine.
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Create_Alliance"));

                SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));

                throw new TitanException("Failed to create alliance with name " + editedAlliance.name, www.answer.statusCode);
            }
        }
        else
        {
            // On success, the answer text is parsed as the new alliance, which replaces the
            // player's alliance, and the player's role becomes leader.
            AllianceData newAlliance = JsonConvert.DeserializeObject<AllianceData>(www.answer.text);

            PlayerDataManager.Instance.Alliance = newAlliance;
            AllianceButtons.Instance.ResetChat();
            AllianceWindow.Instance.Open(true);
            
            PlayerDataManager.Instance.AllianceRole = AllianceMemberType.LEADER;

            Analytics.AllianceCreation(newAlliance);
        }
    }

    /// <summary>
    /// The cost argument is not read; the payment is recomputed as all current coins plus the gem
    /// price of the shortfall. For example, a cost of 1000 with 600 coins pays 600 coins and
    /// ConvertResourcesToPremium(400) gems.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag cost)
    {
        CommonUi.Instance.CloseAllOverlays();

        //Create alliance with resources + remaining premium
        int missingCoins = GameSettingsManager.Instance.GameSettings.allianceSettings.creationCost - PlayerDataManager.Instance.Coins;

        PlayerDataManager.Instance.PayLocal(new CurrencyBag()
        {
            coins = PlayerDataManager.Instance.Coins,
            gems = GameSettingsManager.Instance.ConvertResourcesToPremium(missingCoins)
        }, CurrencySink.CREATE_ALLIANCE, false);

        // This path sends the request to the premium creation URL.
        SceneController.Instance.StartCoroutine(CreateAllianceInternal(true));
    }

    /// <summary>
    /// Does nothing, so the window hidden in CreateClicked stays hidden.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
        
    }

    /// <summary>
    /// Starts the save and closes the overlays immediately, without waiting for the answer.
    /// </summary>
    public void SaveAllianceClicked()
    {
        SceneController.Instance.StartCoroutine(saveAllianceSettingsInternal());
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Save changes to alliance
    /// </summary>
    IEnumerator saveAllianceSettingsInternal()
    {
        // Only the description is read from input; the name panel is hidden in edit mode, and the
        // logo, invite type and language come from the toggles.
        editedAlliance.description = descriptionInput.text.Trim();

        // The player's alliance is replaced before the server replies, so the UI shows the changes
        // at once; a failed save is followed by a sync with the server.
        PlayerDataManager.Instance.Alliance = editedAlliance;

        string url = Properties.instance.urls.client.alliance.saveAllianceSettings;

        TitanWWW www = new TitanWWW(url,
                                    editedAlliance,
                                    false,
                                    false,
                                    string.Empty);

        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Save_Alliance"));

            // The coroutine waits for the sync to finish before it ends.
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
        }
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Opens the join-alliance window in creation mode and the alliance window in edit mode.
    /// </summary>
    public void CancelClicked()
    {
        if (isCreation)
        {
            JoinAllianceWindow.Instance.Open();
        }
        else
        {
            AllianceWindow.Instance.Open(false);
        }
    }

}
