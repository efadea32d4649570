/*
 * Fills the event expedition reward window. UpdateUI lays out one tier box for each reward and
 * sets the progress slider from the player's expedition tokens. Init must run first to set
 * Instance, the one-unit interval and the cached timer text. TriggerAtInterval then rewrites the
 * countdown to the event's end time each time the timed base class calls it.
 */
using ExtensionMethods;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class EventExpeditionRewardWindow : TimedScript {

    public static EventExpeditionRewardWindow Instance;

    private TextMeshProUGUI timerText;

    public void Init() {
        Instance = this;

        // One interval unit between countdown refreshes.
        interval = 1;

        // The header gets the localized ends-in text with an empty argument, because the time
        // itself goes in the separate timer text.
        transform.Find("Window/InfoPanel/Timer/Header").GetComponent<TextMeshProUGUI>().text = 
            string.Format(LocalizationController.instance.Localize("Event_EndsIn"), string.Empty);

        timerText = transform.Find("Window/InfoPanel/Timer/TimerPanel/Text").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>
    /// Each reward fills up an equal share of the slider. A tier is unlocked once tokens reach its
    /// requirement. Only the current tier adds partial progress, scaled between the previous tier's
    /// requirement and its own. With requirements 10, 20, 40 and 80 and 25 tokens, tiers 1 and 2
    /// give 0.5. If tier 3 is current, it adds (25 − 20) / (40 − 20) / 4 = 0.0625, so the slider
    /// shows 0.5625 and tier 3 shows "25/40".
    /// </summary>
    public void UpdateUI() {

        GameSettings.ExpeditionSettings expSettings = 
            GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];

        transform.Find("Window/InfoPanel/Description/Character").GetComponent<Image>().sprite =
                expSettings.eventExpeditionSettings.GetHeroType().GetSmallImage();

        // Plus one so the zero-based tier index matches the one-based rewardNumber used in the box
        // names.
        int rewardTierIndex = expSettings.eventExpeditionSettings.GetCurrentRewardTierIndex() + 1;

        int rewardNumber = 1;

        float progressValue = 0;

        foreach (GameSettings.EventExpeditionReward reward in expSettings.eventExpeditionSettings.rewards)
        {
            bool unlocked = PlayerDataManager.Instance.CurrencyBag.expeditionToken >= reward.expeditionTokensRequired;

            // Boxes are looked up as "EventRewardTiersBox (n)" from n = 1, so the grid needs one
            // box per reward.
            Transform tierRoot = transform.Find($"Window/RewardPanel/Grid/EventRewardTiersBox ({rewardNumber})");

            tierRoot.Find("Locked").gameObject.SetActive(!unlocked);
            tierRoot.Find("Locked").GetComponent<TextMeshProUGUI>().text = 
                string.Format(LocalizationController.instance.Localize("ExpeditionEvent_RewardLocked"), reward.expeditionTokensRequired);

            tierRoot.Find("Unlocked").gameObject.SetActive(unlocked);

            LootDisplay lootDisplay = reward.GetLootDisplay();

            LootDisplayContainer lootContainer = tierRoot.Find("LootDisplayContainer").GetComponent<LootDisplayContainer>();
            lootContainer.Set( new LootDisplay[] { lootDisplay });

            tierRoot.Find("RewardText").GetComponent<TextMeshProUGUI>().text = lootDisplay.displayString;

            string tierProgressText = string.Empty;


            // Each unlocked tier adds an equal share of the slider's 0 to 1 range.
            if (unlocked){progressValue += 1.0f/expSettings.eventExpeditionSettings.rewards.Length;}

            if (!unlocked && rewardNumber == rewardTierIndex)
            {

                // rewardNumber is one-based, so rewardNumber − 2 is the previous reward's index;
                // the first tier counts from zero tokens.
                int previousTokenAmount = (rewardNumber == 1) ? 
                    0 : expSettings.eventExpeditionSettings.rewards[rewardNumber-1 -1].expeditionTokensRequired;

                tierProgressText = PlayerDataManager.Instance.CurrencyBag.expeditionToken + "/" + reward.expeditionTokensRequired;
                progressValue +=
                    (float)(PlayerDataManager.Instance.CurrencyBag.expeditionToken - previousTokenAmount) /
                    (reward.expeditionTokensRequired - previousTokenAmount) / 
                    expSettings.eventExpeditionSettings.rewards.Length;
            }

            tierRoot.Find("ProgressText").GetComponent <TextMeshProUGUI>().text = tierProgressText;

            rewardNumber++;
        }

        transform.Find("Window/ProgressPanel/Panel").GetComponent<Slider>().value = progressValue;
    }

    public override void TriggerAtInterval()
    {
        // Remaining time is the event end converted to UTC minus the game's UTC clock; casting to
        // int drops fractional seconds and goes negative after the end.
        var timespan = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId]
                            .eventExpeditionSettings.availableUntil.ToUniversalTime().Subtract(TitanTime.TitanUtcNow());

        var secondsLeft = (int)timespan.TotalSeconds;

        timerText.text = secondsLeft.FormatAsDurationDynamic();
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

}
