/*
 * Describes one reward entry for the UI as a serializable set of icon, texts, amount and optional
 * hero details, and provides static factories for ranking points, honor points and expedition
 * chests. Each factory loads the icon from a fixed resource path, copies the amount into
 * displayString as plain digits and localizes a tooltip key.
 */
using System;
using UnityEngine;

[Serializable]
public class LootDisplay
{
    public Sprite icon;
    public string localizedName;
	public int amount;
	public string playerComparison;
    public string toolTip;
    public string displayString;
    public string fieldName;
    /// <summary>
    /// Holds rarity and star details only for hero entries; the factories here leave it null.
    /// </summary>
    public LootHeroDisplay heroDisplay;

    public LootDisplay()
    {
    }

    public static LootDisplay GetRankingPointsLootDisplay(int rankingPointsReward)
    {
        LootDisplay result = new LootDisplay();
        result.icon = ResourceLoader.Instance.Load<Sprite>("Fight/Graphic_Misc_Medal");
        result.amount = rankingPointsReward;
        result.displayString = result.amount.ToString();
		result.toolTip = LocalizationController.instance.Localize("Tooltip_RankingPoints");
        return result;
    }

    public static LootDisplay GetHonorPointsLootDisplay(int honorPointsReward)
    {
        LootDisplay result = new LootDisplay();
        result.icon = ResourceLoader.Instance.Load<Sprite>("Fight/Graphic_Misc_Honor");
        result.amount = honorPointsReward;
        result.displayString = result.amount.ToString();
		result.toolTip = LocalizationController.instance.Localize("Tooltip_HonorPoints");
        return result;
    }

	public static LootDisplay GetExpeditionChestLootDisplay()
	{
		string imagePath = "Graphic_Treasure";
		// The chest turns premium when the current expedition stage, converted to a string, is a
		// key in bossStages; for example stage 5 looks up the key "5".
		ExpeditionState state = PlayerDataManager.Instance.GetExpeditionState(SceneController.Instance.CurrentLocation.locationId);
		if(state.bossStages.ContainsKey(state.stage.ToString()))
		{
			imagePath = "Graphic_TreasurePremium";
		}

		LootDisplay result = new LootDisplay();
        // Resolves to "Fight/Graphic_Treasure_Closed" or "Fight/Graphic_TreasurePremium_Closed".
        result.icon = ResourceLoader.Instance.Load<Sprite>("Fight/"+imagePath+"_Closed");
        // A chest reward always counts as one item, so displayString becomes "1".
        result.amount = 1;
        result.displayString = result.amount.ToString();
		result.toolTip = LocalizationController.instance.Localize("Tooltip_ExpeditionChestReward");
        return result;
	}
}

[Serializable]
public class LootHeroDisplay
{
    public Sprite weaponTypeImage;
    public Hero.HeroRarityType heroRarityType;
    public int currentStars;
    public int maxStars;
}
