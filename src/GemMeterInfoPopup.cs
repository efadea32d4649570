/*
 * Fills a small gem-meter summary from the player's buyer level and total gems purchased, and can
 * switch to the detailed meter on request.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GemMeterInfoPopup : MonoBehaviour
{
    public Slider progressSlider;
    public TextMeshProUGUI amountLabel;
    public static GemMeterInfoPopup Instance;
    public bool gemMeterDetailsOpen;

    void Awake()
    {
        Instance = this;
    }

    public void Open()
    {
        int currentLevel = PlayerDataManager.Instance.BuyerLevel + 1;
        int amountBought = PlayerDataManager.Instance.TotalGemsPurchased;

        var nextLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel);

        // Level used for the lower threshold, never below 0.
        int level = currentLevel - 1;
        if (level <= 0)
        {
            level = 0;
        }
        var currentLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(level);

        // minValue equals the current level's threshold, so the slider shows progress within that
        // level: thresholds of 100 and 250 with 175 bought give 0.5 and the label "175/250".
        int gemsRequired = nextLevelValues.gemsBought - currentLevelValues.gemsBought;
        int minValue = nextLevelValues.gemsBought - gemsRequired;

        float counter = amountBought;
        
        progressSlider.value = Mathf.Clamp(((float)amountBought - minValue) / gemsRequired, 0, 1);
        amountLabel.text = counter + "/" + nextLevelValues.gemsBought;
        gemMeterDetailsOpen = false;
    }

    public void MoreInfoClicked()
    {
        gemMeterDetailsOpen = true;

        CommonUi.Instance.CloseAllOverlays();
        MiscButtons.Instance.OpenGemMeterDetail();
    }
}
