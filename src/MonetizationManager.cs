using System.Collections;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Holds the gem meter levels from the server, shows the gem meter filling after a gem purchase,
/// and names the premium abilities at the player's bridge level. InProgress stays set while that
/// gem meter is open.
/// </summary>
public class MonetizationManager : MonoBehaviour
{
    public static MonetizationManager Instance { get; private set; }

    public GemMeterWindow gemMeterWindowPrefab;

    public bool InProgress { get; set; }
    public bool IsReady { get; private set; }

    public PremiumAbility MegaBomb { get { return GetPremiumAbility(PremiumAbilityButton.PremiumAbilityType.MEGABOMB); } }
    public PremiumAbility ThermalBeam { get { return GetPremiumAbility(PremiumAbilityButton.PremiumAbilityType.THERMALBEAM); } }

    private GameSettings.GemMeterLevel[] gemMeterLevels;
    private GemMeterWindow gemMeterWindow;

    internal void Awake()
    {
        Instance = this;
        IsReady = false;
        InProgress = false;
    }

    internal void Start()
    {
        StartCoroutine(Load());
    }

    /// <summary>
    /// Waits for the player's first sync, which also signs the client in.
    /// </summary>
    private IEnumerator Load()
    {
        while (PlayerDataManager.Instance == null || !PlayerDataManager.Instance.IsReady)
        {
            yield return new WaitForSeconds(0.2f);
        }
        TitanWWW www = new TitanWWW(Properties.instance.urls.client.data.getGemMeterData);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_GemMeter"));
            throw new TitanException("Failed to load gem meter data", www.answer.statusCode);
        }
        gemMeterLevels = JsonConvert.DeserializeObject<GameSettings.GemMeterLevel[]>(www.answer.text);
        IsReady = true;
    }

    /// <summary>
    /// Entry level is the gems bought needed to reach it; a level past the last one gives the last.
    /// </summary>
    public GameSettings.GemMeterLevel GetNextGemMeterLevel(int level)
    {
        return gemMeterLevels[Mathf.Clamp(level, 0, gemMeterLevels.Length - 1)];
    }

    /// <summary>
    /// Fills the meter from the gems bought before the purchase to the player's new total; closing
    /// it ends the purchase flow.
    /// </summary>
    public void ShowGemMeter(int gemsPurchasedBefore, int buyerLevelBefore)
    {
        if (!IsReady)
        {
            PremiumShopMenu.Instance.PurchaseCompleted();
            return;
        }
        InProgress = true;
        if (gemMeterWindow == null)
        {
            gemMeterWindow = Instantiate(gemMeterWindowPrefab);
            CommonUi.Instance.AddOverlay(gemMeterWindow.gameObject);
            gemMeterWindow.Init();
        }
        if (!gemMeterWindow.gameObject.activeSelf)
        {
            CommonUi.Instance.SwitchOverlay(gemMeterWindow.gameObject);
        }
        gemMeterWindow.StartCoroutine(gemMeterWindow.UpdateGemMeter(gemsPurchasedBefore, PlayerDataManager.Instance.TotalGemsPurchased,
            buyerLevelBefore, GetNextGemMeterLevel(buyerLevelBefore + 1)));
    }

    private PremiumAbility GetPremiumAbility(PremiumAbilityButton.PremiumAbilityType type)
    {
        return GameSettingsManager.Instance.GameSettings.GetPremiumAbilities()[type][SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel];
    }
}
