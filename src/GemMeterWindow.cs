/*
 * Shows the gem meter either as a reward screen after a purchase or, when isDetail is set, as a
 * detail view. StartAnimation sets a static snapshot of progress toward the next threshold.
 * UpdateGemMeter animates the bar and counter from the old total to the new one and, on the reward
 * screen, grants the next level's loot once the threshold is reached. The two share currentLevel.
 * OnDisable clears the purchase-in-progress flag and returns to the premium shop.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GemMeterWindow : MonoBehaviour
{
    /// <summary>
    /// True for the detail view, where no loot is granted and disabling reopens the shop instead of
    /// completing the purchase.
    /// </summary>
    public bool isDetail;
    public Slider progressSlider;
    public TextMeshProUGUI amountLabel;
    public TextMeshProUGUI levelLabel;
    public TextMeshProUGUI topInfoLabel;
    private int currentLevel = 0;

    RectTransform prefabTransform;
    public GameObject GridGameObject;
    LootDisplayContainer lootDisplayContainer;

    public void Init()
    {
        if (GridGameObject != null)
        {
            lootDisplayContainer = GridGameObject.GetComponent<LootDisplayContainer>();
        }
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    /// <summary>
    /// Runs on every disable, so closing by any route ends the purchase flow.
    /// </summary>
    public void OnDisable()
    {
        CommonUi.Instance.CloseAllOverlays();
        MonetizationManager.Instance.InProgress = false;

        if (GemMeterInfoPopup.Instance != null)
        {
            GemMeterInfoPopup.Instance.gemMeterDetailsOpen = false;
        }

        if (isDetail)
        {
            CommonUi.Instance.SwitchOverlay(PremiumShopMenu.Instance.gameObject, true);
        }
        else
        {
            PremiumShopMenu.Instance.PurchaseCompleted();
        }
    }

    public void StartAnimation()
    {
        if (!isDetail && lootDisplayContainer != null)
        {
            lootDisplayContainer.Clear();
        }

        // Outside detail mode, these use the currentLevel left by an earlier UpdateGemMeter, or 0
        // if none has run.
        var nextLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel + 1);
        var currentLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel);

        if (isDetail)
        {
            // Detail mode derives the level from BuyerLevel instead; for example, BuyerLevel 2
            // compares the thresholds of levels 3 and 2.
            currentLevel = PlayerDataManager.Instance.BuyerLevel + 1;
            nextLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel);
            currentLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel - 1);
        }

        int amountBought = PlayerDataManager.Instance.TotalGemsPurchased;

        int gemsRequired = nextLevelValues.gemsBought - currentLevelValues.gemsBought;
        int minValue = nextLevelValues.gemsBought - gemsRequired;

        float counter = amountBought;

        progressSlider.value = Mathf.Clamp(((float)amountBought - minValue) / gemsRequired, 0, 1);
        amountLabel.text = counter + "/" + nextLevelValues.gemsBought;
        levelLabel.text = string.Format(LocalizationController.instance.Localize("GemMeter_Level"), currentLevel + 1);
        var restGems = nextLevelValues.gemsBought - counter;
        if (restGems < 0)
        {
            restGems = 1;
        }
        topInfoLabel.text = string.Format(LocalizationController.instance.Localize("GemMeter_More"), restGems);
    }

    public IEnumerator UpdateGemMeter(int oldGemsPurchased, int gemsPurchased, int previousLevel, GameSettings.GemMeterLevel nextLevelValues)
    {
        // previousLevel is clamped to 0 and becomes the level whose threshold marks the start of
        // the bar.
        currentLevel = previousLevel;
        if (currentLevel < 0)
        {
            currentLevel = 0;
        }
        var currentLevelValues = MonetizationManager.Instance.GetNextGemMeterLevel(currentLevel);

        int gemsRequired = nextLevelValues.gemsBought - currentLevelValues.gemsBought;
        int minValue = nextLevelValues.gemsBought - gemsRequired;

        float counter = oldGemsPurchased;

        // Equal thresholds leave no range to divide by, so the bar is shown full.
        if (gemsRequired == 0)
        {
            progressSlider.value = 1;
        }
        else
        {
            progressSlider.value = Mathf.Clamp(((float) oldGemsPurchased - (float)minValue) / gemsRequired, 0, 1);
        }
        amountLabel.text = counter + "/" + nextLevelValues.gemsBought;

        float startSlider = Mathf.Clamp(((float)oldGemsPurchased - (float)minValue) / gemsRequired, 0, 1);
        float endSlider = Mathf.Clamp(((float)gemsPurchased - (float)minValue) / gemsRequired, 0, 1);

        float timer = 0;
        // timer rises by 0.75 per second, so the animation lasts about 1.33 seconds; the counter
        // stops at the next threshold even when more gems were bought.
        while (timer < 1)
        {
            timer += Time.deltaTime * 0.75f;
            counter = Mathf.Lerp(oldGemsPurchased, Mathf.Clamp(gemsPurchased, oldGemsPurchased, nextLevelValues.gemsBought), timer);
            amountLabel.text = ((int)counter) + "/" + nextLevelValues.gemsBought;

            progressSlider.value = Mathf.Lerp(startSlider, endSlider, timer);

            yield return 0;
        }
        // Stops here, granting no reward and leaving the labels unchanged, when the window has
        // been deactivated.
        if (!gameObject.activeSelf)
        {
            yield break;
        }

        // Reaching the threshold on the reward screen adds each loot display with an animation and
        // advances currentLevel, which the level label below then shows.
        if (!isDetail && gemsPurchased >= nextLevelValues.gemsBought)
        {
          LootDisplay[] loots = nextLevelValues.loot.GetDisplays(false);
          foreach (var loot in loots)
          {
            StartCoroutine(lootDisplayContainer.AddAnimatedDisplay(loot));
          }

          if (loots.Length == 0)
          {
            Debug.Log("NOOOOOOO REWAAAAARD!!!!");
          }

          currentLevel++;
        }

        levelLabel.text = string.Format(LocalizationController.instance.Localize("GemMeter_Level"), currentLevel + 1);
        topInfoLabel.text = string.Format(LocalizationController.instance.Localize("GemMeter_More"), nextLevelValues.gemsBought - counter);
    }
}
