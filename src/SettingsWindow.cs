/*
 * Drives a settings window: music and sound toggles, a language cycler, credits, a support email,
 * a terms link and a Facebook login toggle. Init must run first, since it looks up every child
 * control, creates the credits overlay, loads saved choices from PlayerPrefs and sets the
 * initiated flag that OnEnable and OnDisable check. The toggles keep the button label, the sprite
 * and an AudioMixer volume in step, and save each change. A language change is saved and shown
 * right away; when the window is disabled with a different language than it started with, the
 * whole application reloads.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class SettingsWindow : MonoBehaviour
{
    /// <summary>
    /// Created once in Init and opened by CreditsClicked.
    /// </summary>
    public GameObject creditsWindowPrefab;
    public AudioMixer audioMixer;
    /// <summary>
    /// The off state uses this sprite and the on state uses buttonGreen, as set through
    /// overrideSprite.
    /// </summary>
    public Sprite buttonRed;
    public Sprite buttonGreen;

    private TextMeshProUGUI languageButtonText;
    private GameObject creditsWindowInstance;
    private bool musicOn;
    private bool soundOn;
    private TextMeshProUGUI musicButtonText;
    private TextMeshProUGUI soundButtonText;
    private Image musicButtonImage;
    private Image soundButtonImage;
    /// <summary>
    /// The language as it was at the end of Init; OnDisable compares it with the current language
    /// to decide whether to reload.
    /// </summary>
    private string previousLanguageSetting;
    /// <summary>
    /// Set at the end of Init so that OnEnable and OnDisable do nothing before the child lookups
    /// exist.
    /// </summary>
    private bool initiated;
    private TextMeshProUGUI facebookButtonText;
    TitanButton closeButton;

    public void Init(){
        closeButton = transform.Find("CloseButton").GetComponent<TitanButton>();
        languageButtonText = transform.Find("LanguageButton/Text").GetComponent<TextMeshProUGUI>();
        // The label is set again further down, once the saved language has been applied.
        languageButtonText.text = LocalizationController.instance.Localize("Language_"+LocalizationController.instance.language.ToString().ToUpper());

        creditsWindowInstance = Instantiate(creditsWindowPrefab);        
        CommonUi.Instance.AddOverlay(creditsWindowInstance);

        musicButtonText = transform.Find("MusicButton/Text").GetComponent<TextMeshProUGUI>();
        musicButtonImage = transform.Find("MusicButton").GetComponent<Image>();
        // A missing key defaults to 1, so music starts on; any stored value other than 0 counts as
        // on.
        musicOn = PlayerPrefs.GetInt("MusicState", 1) != 0;
        SetMusic();

        soundButtonText = transform.Find("SoundButton/Text").GetComponent<TextMeshProUGUI>();
        soundButtonImage = transform.Find("SoundButton").GetComponent<Image>();
        soundOn = PlayerPrefs.GetInt("SoundState", 1) != 0;
        SetSound();

        // A forced language keeps its value; otherwise the saved choice is applied, upper-cased to
        // match the language names.
        if (!LocalizationController.instance.forceLanguage)
        {
            LocalizationController.instance.language = PlayerPrefs.GetString("Language", "ENGLISH").ToUpper();
        }

        languageButtonText.text = LocalizationController.instance.Localize("Language_Self");
        // This must follow the PlayerPrefs load, or loading the saved language would look like a
        // change and trigger a reload.
        previousLanguageSetting = LocalizationController.instance.language;
        facebookButtonText = transform.Find("Facebook/Text").GetComponent<TextMeshProUGUI>();
        UpdateFBState();

        initiated = true;
    }

    void OnEnable()
    {
        if (initiated)
        {
            UpdateFBState();
        }
    }

    /// <summary>
    /// The label offers logout when logged in and connect otherwise.
    /// </summary>
    void UpdateFBState()
    {
        facebookButtonText.text = FacebookManager.Instance.isLoggedIn ? LocalizationController.instance.Localize("FB_logout_button") : LocalizationController.instance.Localize("fb_connect_button");
    }

    public void MusicClicked()
    {
        musicOn = !musicOn;        
        PlayerPrefs.SetInt("MusicState", musicOn ? 1 : 0);
        SetMusic();
    }

    void SetMusic()
    {
        musicButtonText.text = musicOn ? LocalizationController.instance.Localize("Settings_On") : LocalizationController.instance.Localize("Settings_Off");
        musicButtonImage.overrideSprite = musicOn ? buttonGreen : buttonRed;
        // 0 dB leaves the mixer group at full level and -80 dB is the mixer's floor, which
        // silences it.
        audioMixer.SetFloat("MusicVolume", musicOn ? 0 : -80);
    }

    public void SoundClicked()
    {
        soundOn = !soundOn;
        PlayerPrefs.SetInt("SoundState", soundOn ? 1 : 0);
        SetSound();

    }

    void SetSound()
    {
        soundButtonText.text = soundOn ? LocalizationController.instance.Localize("Settings_On") : LocalizationController.instance.Localize("Settings_Off");
        soundButtonImage.overrideSprite = soundOn ? buttonGreen : buttonRed;
        audioMixer.SetFloat("SoundVolume", soundOn ? 0 : -80);
    }


    /// <summary>
    /// Steps to the next entry in the language list and wraps around. For example, with 3 languages
    /// at index 2, (2+1) % 3 gives 0. An unknown current language gives IndexOf -1, which becomes
    /// 0.
    /// </summary>
    public void LanguageClicked()
    {
        string lang = LocalizationController.instance.language;
        List<string> langs = LocalizationController.languages;
        int index = langs.IndexOf(lang);
        index++;
        index %= langs.Count;

        LocalizationController.instance.language = langs[index];

        languageButtonText.text = LocalizationController.instance.Localize("Language_Self");
        PlayerPrefs.SetString("Language", LocalizationController.instance.language);

        // The On/Off and Facebook labels are localized, so they are refreshed in the new language,
        // and LocalizeText is broadcast to every child.
        SetSound();
        SetMusic();
        UpdateFBState();
        BroadcastMessage("LocalizeText");
    }

    public void CreditsClicked()
    {
        gameObject.SetActive(false);
        creditsWindowInstance.gameObject.SetActive(true);

    }

    public void HelpClicked()
    {
        var supportMail = "support@helpdesk.example";
        var subject = MyEscapeURL("Support Ticket Star Squad " + PlayerDataManager.Instance.playerUUID);
        var body = MyEscapeURL("\n\n\nPlayer Info:\nPlayer ID: " + PlayerDataManager.Instance.playerUUID + "\nPlayer Name: " + PlayerDataManager.Instance.PlayerName);

        Application.OpenURL("mailto:" + supportMail + "?subject=" + subject + "&body=" + body);

    }



    string MyEscapeURL(string url)
    {
        return WWW.EscapeURL(url).Replace("+", "%20");
    }

    public void TermsClicked()
    {
        Application.OpenURL("http://www.game-studio.example/terms");
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Reloading applies the new language across the whole application; the initiated check skips
    /// windows that were never set up.
    /// </summary>
    public void OnDisable()
    {
        if(previousLanguageSetting != LocalizationController.instance.language && initiated){
            SceneController.Instance.ReloadApplication();
        }
    }

    public void OnFacebookButton()
    {
        if(FacebookManager.Instance.isLoggedIn)
        {
            FacebookManager.Instance.Logout();
            facebookButtonText.text = LocalizationController.instance.Localize("fb_connect_button");
        }
        else{
            TitanButton fbButton = transform.Find("Facebook").GetComponent<TitanButton>();
            // The overlay's fade-out button sits two levels up and can also close the window.
            TitanButton overlayCloseButton = transform.parent.parent.Find("OverlayFadeOut").GetComponent<TitanButton>();

            // All three buttons stay disabled until the login callback runs, so the window can't
            // be closed or login started twice in the meantime.
            fbButton.SetInteractable(false);
            closeButton.SetInteractable(false);
            overlayCloseButton.SetInteractable(false);

            FacebookManager.Instance.LoginToFB(() => 
                {
                    UpdateFBState();
                    fbButton.SetInteractable(true);
                    closeButton.SetInteractable(true);
                    overlayCloseButton.SetInteractable(true);
                });
        }
    }


}
