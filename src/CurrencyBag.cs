/*
 * Holds an integer count for each currency, material, ticket and module part, one public field
 * each. Most operations walk the reflected list of public fields, so a new public int field joins
 * copying, adding, removing, comparing, analytics and display with no other change. Module parts
 * are also reachable by type and level through switch-based accessors. Pricing, display and bonus
 * methods read the player's bag, game settings and alliance data from shared singletons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[Serializable]
public class CurrencyBag {
	/// <summary>
	/// Filled on first use of Fields. GetFields returns only public fields, so this private cache
	/// is not in the list, and every listed field is an int, which the casts throughout rely on.
	/// </summary>
	private static FieldInfo[] fields;
	public static FieldInfo[] Fields{
		get{
			if(fields == null)
			{
				fields = typeof(CurrencyBag).GetFields();
			}
			return fields;
		}
	}
	public int gems;
	public int titanium;
	public int coins;
	public int uranium;
	public int gachaShard4;
    public int gachaShard5;
    public int expeditionToken;
    public int moduleChip1;
    public int moduleChip2;
    public int moduleChip3;
    public int moduleFuse1;
    public int moduleFuse2;
    public int moduleFuse3;
    public int moduleGear1;
    public int moduleGear2;
    public int moduleGear3;
    public int modulePower1;
    public int modulePower2;
    public int modulePower3;
    public int stardust;
    public int megaBombCharges;
    public int thermalBeamCharges;
    public int normalGachaTicket;
    public int premiumGachaTicket;
    public int eventGachaTicket;
    public int evolutionMaterial2;
    public int evolutionMaterial4;
    public int evolutionMaterial6;
    public int evolutionMaterial8;
    public int evolutionMaterial1;
    public int evolutionMaterial3;
    public int evolutionMaterial5;
    public int evolutionMaterial7;
    public int chronoSphere;

    public CurrencyBag() {
	}

	// Copy constructor
	public CurrencyBag(CurrencyBag toCopy) {
		// Copies every field through reflection; a null source throws inside GetValue.
		foreach (FieldInfo field in Fields) {
			int value = (int)field.GetValue(toCopy);
			field.SetValue (this, value);
		}
	}

	/// <summary>
	/// Counts currencies with a positive amount: 5 coins and 2 gems give 2, and zero or negative
	/// fields are not counted.
	/// </summary>
	public int GetContentCount() {
		int count = 0;

		foreach (FieldInfo field in Fields) {
			int value = (int)field.GetValue(this);
			if(value > 0)
				count++;
		}
		return count;
	}

	/// <summary>
	/// One name : value line per field, zeros included.
	/// </summary>
	override public string ToString() {
		string returnValue = string.Empty;
		foreach (FieldInfo field in Fields) {
			returnValue += field.Name + " : " +  field.GetValue(this) + "\n";
		}
		return returnValue;
	}

	/// <summary>
	/// Lists this bag's value, then the other's, for every field, such as coins : 50 - 80.
	/// </summary>
	public string Compare(CurrencyBag other){ 
		string returnValue = string.Empty;
		foreach (FieldInfo field in Fields) {
			returnValue += field.Name + " : " + field.GetValue(this) + " - " + field.GetValue(other) + "\n";
		}
		return returnValue;
	}

	/// <summary>
	/// Adds field by field with no cap.
	/// </summary>
	public void Add(CurrencyBag otherBag) {
		foreach (FieldInfo field in Fields) {
			int value = (int)field.GetValue(this);
			int otherValue = (int)field.GetValue (otherBag);
			field.SetValue (this, value + otherValue);
		}
	}

	/// <summary>
	/// No clamping: removing 80 coins from 50 leaves -30.
	/// </summary>
	public void Remove(CurrencyBag otherBag) {
		foreach (FieldInfo field in Fields) {
			int value = (int)field.GetValue(this);
			int otherValue = (int)field.GetValue (otherBag);
			field.SetValue (this, value - otherValue);
		}
	}
	/// <summary>
	/// True when every field is at least the other's; equal bags count as higher, and the first
	/// shortfall returns false at once.
	/// </summary>
	public bool IsHigher(CurrencyBag otherBag) {
		foreach (FieldInfo field in Fields) {
			if ((int)field.GetValue (this) < (int)field.GetValue (otherBag))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Builds the bag actually charged: each field is limited to what this bag holds, and
	/// shortfalls are priced in gems on top of the cost's own gems. Holding 50 coins against a cost
	/// of 80 coins and 10 gems gives 50 coins and 10 + ConvertResourcesToPremium(30) gems.
	/// </summary>
	public CurrencyBag ConvertMissingToPremium(CurrencyBag cost, CurrencySink reason) {
		CurrencyBag returnBag = new CurrencyBag();
        foreach (FieldInfo _field in Fields) {
			int fieldValue = (int)_field.GetValue(this);
			int costFieldValue = (int)_field.GetValue (cost);

		    // Every non-gem shortfall is reported here, but only coins, titanium, uranium, module
		    // parts, stardust and chronoSphere add gems below; other short fields are just capped.
		    if (_field.Name != "gems" && fieldValue < costFieldValue)
		    {
			    Analytics.MissingResourcesToPremium(_field, reason);
		    }

		    _field.SetValue(returnBag, Mathf.Min(fieldValue, costFieldValue));
		}

        // Replaces the capped gem value from the loop, so gems are charged at full cost and can
        // exceed what this bag holds.
        returnBag.gems = cost.gems;

        if (coins < cost.coins)
            returnBag.gems += GameSettingsManager.Instance.ConvertResourcesToPremium(cost.coins - coins);
        if (titanium < cost.titanium)
            returnBag.gems += GameSettingsManager.Instance.ConvertResourcesToPremium(cost.titanium - titanium);
        if (uranium < cost.uranium)
            returnBag.gems += GameSettingsManager.Instance.ConvertResourcesToPremium(cost.uranium - uranium);

        foreach (ModulePartType type in Enum.GetValues(typeof(ModulePartType)))
        {
            // The level index i selects modulePartGemCosts[i], so that array needs at least three
            // entries; 2 missing level-3 parts add 2 * modulePartGemCosts[2].
            for (int i = 0; i < 3; i++)
            {
                int partCount = GetPartCount(type, i + 1);
                int costCount = cost.GetPartCount(type, i + 1);
                if (partCount < costCount)
                {
                    returnBag.gems += (costCount - partCount) * GameSettingsManager.Instance.GameSettings.moduleSettings.modulePartGemCosts[i];
                }
            }
        }

        if (stardust < cost.stardust)
            returnBag.gems += (cost.stardust - stardust) * GameSettingsManager.Instance.GameSettings.moduleSettings.stardustGemPrice;

        if (chronoSphere < cost.chronoSphere)
            returnBag.gems += (cost.chronoSphere - chronoSphere) * GameSettingsManager.Instance.GameSettings.chronosphereGemPrice;

        return returnBag;
	}

	/// <summary>
	/// GetField returns null for an unknown or differently cased name, and the following GetValue
	/// then throws.
	/// </summary>
	public int GetFieldAmount(string fieldName){
		FieldInfo f = typeof(CurrencyBag).GetField (fieldName);
		return (int)f.GetValue(this);
	}

	public void SetFieldAmount(string fieldName,int newAmount){
		FieldInfo field = typeof(CurrencyBag).GetField (fieldName);
		field.SetValue (this, newAmount);
	}

	/// <summary>
	/// Gives a bag with a single nonzero field, which CostDisplay uses for its per-currency
	/// affordability checks.
	/// </summary>
	public static CurrencyBag GetCurrencyBagFromField(string fieldName, int amount) {
		FieldInfo field = typeof(CurrencyBag).GetField (fieldName);
		CurrencyBag bag = new CurrencyBag ();
		field.SetValue (bag, amount);
		return bag;
	}

    /// <summary>
    /// Only levels 1 to 3 are mapped; any other type or level falls through to the exception.
    /// </summary>
    public int GetPartCount(ModulePartType partType, int level)
    {
        switch (partType)
        {
            case ModulePartType.CHIP:
                switch (level)
                {
                    case 1:
                        return moduleChip1;
                    case 2:
                        return moduleChip2;
                    case 3:
                        return moduleChip3;
                }
                break;
            case ModulePartType.FUSE:
                switch (level)
                {
                    case 1:
                        return moduleFuse1;
                    case 2:
                        return moduleFuse2;
                    case 3:
                        return moduleFuse3;
                }
                break;
            case ModulePartType.GEAR:
                switch (level)
                {
                    case 1:
                        return moduleGear1;
                    case 2:
                        return moduleGear2;
                    case 3:
                        return moduleGear3;
                }
                break;
            case ModulePartType.POWER:
                switch (level)
                {
                    case 1:
                        return modulePower1;
                    case 2:
                        return modulePower2;
                    case 3:
                        return modulePower3;
                }
                break;
        }

        throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
    }

    /// <summary>
    /// Adds in lower levels at one per 7, recursively, with integer division. With 16 level-1, 5
    /// level-2 and 2 level-3 parts, level 2 gives 5 + 16/7 = 7 and level 3 gives 2 + 7/7 = 3.
    /// </summary>
    public int GetPartCountWithFuse(ModulePartType type, int level)
    {
        if (level <= 1)
            return GetPartCount(type, level);
        else
            return GetPartCount(type, level) + GetPartCountWithFuse(type, level - 1) / 7;
    }

    /// <summary>
    /// Returns this so calls can be chained; an unknown combination throws before any field
    /// changes.
    /// </summary>
    public CurrencyBag SetPartCount(ModulePartType partType, int level, int newCount)
    {
        switch (partType)
        {
            case ModulePartType.CHIP:
                switch (level)
                {
                    case 1:
                        moduleChip1 = newCount;
                        break;
                    case 2:
                        moduleChip2 = newCount;
                        break;
                    case 3:
                        moduleChip3 = newCount;
                        break;
                    default:
                        throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
                }
                break;
            case ModulePartType.FUSE:
                switch (level)
                {
                    case 1:
                        moduleFuse1 = newCount;
                        break;
                    case 2:
                        moduleFuse2 = newCount;
                        break;
                    case 3:
                        moduleFuse3 = newCount;
                        break;
                    default:
                        throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
                }
                break;
            case ModulePartType.GEAR:
                switch (level)
                {
                    case 1:
                        moduleGear1 = newCount;
                        break;
                    case 2:
                        moduleGear2 = newCount;
                        break;
                    case 3:
                        moduleGear3 = newCount;
                        break;
                    default:
                        throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
                }
                break;
            case ModulePartType.POWER:
                switch (level)
                {
                    case 1:
                        modulePower1 = newCount;
                        break;
                    case 2:
                        modulePower2 = newCount;
                        break;
                    case 3:
                        modulePower3 = newCount;
                        break;
                    default:
                        throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
                }
                break;
            default:
                throw new TitanException("Unknown part level combination : " + partType + ", " + level, -1);
        }

        return this;
    }

	/// <summary>
	/// Reports to analytics, per field, how much this bag rose compared with before.
	/// </summary>
	public void FireCurrencyInEvents(CurrencyBag before, CurrencyBag received, CurrencySource source) {
		foreach (FieldInfo field in Fields)
		{
            var total = (int)field.GetValue(this);
            var beforeAmount = (int)field.GetValue(before);
            var receivedAmount = (int)field.GetValue(received);
		    
			// Fields that stayed level or fell are not reported.
			if (total <= beforeAmount)
				continue;

            string name = field.Name;

            if (field.Name == "coins" || field.Name == "titanium" || field.Name == "uranium")
            {
                if (total - beforeAmount < receivedAmount)
                    name += "_caphit";
            }

            // The gain can be smaller than received: before 90, received 20 and now 100 reports
            // 10.
            int differenceBetweenBeforeAndAfter = total - beforeAmount;
            Analytics.TrackResourcesRecieved(field.Name, source, differenceBetweenBeforeAndAfter);
		}
	}

	/// <summary>
	/// One entry per field with a positive amount; zero and negative fields are left out.
	/// </summary>
	public LootDisplay[] GetDisplays() {
		List<LootDisplay> lootDisplays = new List<LootDisplay>();

        CurrencyBag playerBag = PlayerDataManager.Instance.CurrencyBag;
		foreach (FieldInfo field in Fields)
		{
			int amount = (int)field.GetValue(this);

		    if (amount <= 0)
		        continue;

		    // playerComparison pairs the player's current holding with this amount, such as
		    // 40/100, and the tooltip key is Tooltip_ plus the field name.
		    lootDisplays.Add(new LootDisplay { 
                fieldName = field.Name,
                amount = amount,
			    icon = GetCurrencyIcon(field.Name),
			    localizedName = GetLocalizedName(field.Name),
                displayString = amount.ToString(),
                playerComparison = string.Format("{0}/{1}", (int)field.GetValue(playerBag), (int)field.GetValue(this)),
                toolTip = LocalizationController.instance.Localize(string.Format("Tooltip_{0}", field.Name)),
                heroDisplay = null
            });
		}

		return lootDisplays.ToArray();
	}

	/// <summary>
	/// The key is CurrencyName_ plus the field name, such as CurrencyName_coins.
	/// </summary>
	public static string GetLocalizedName(string currencyName) {
		return LocalizationController.instance.Localize ("CurrencyName_" + currencyName);
	}

    /// <summary>
    /// The resource path is CurrencyIcons/Graphic_Currency_ plus the field name.
    /// </summary>
    public static Sprite GetCurrencyIcon(string currencyName)
    {
		return ResourceLoader.Instance.Load<Sprite>("CurrencyIcons/Graphic_Currency_" + currencyName);
	}

	/// <summary>
	/// Exact, case-sensitive match against the public field names.
	/// </summary>
	public static bool IsCurrency(string name) {
		foreach (FieldInfo field in Fields)
		{
			if (field.Name == name)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Scales only coins, titanium and uranium by 1 plus the alliance resource bonus, on a copy; a
	/// 0.1 bonus turns 100 coins into 110. With no alliance this same instance is returned, so
	/// changing the result changes this bag.
	/// </summary>
	public CurrencyBag GetRewardsWithAllianceBonus() {
		float bonusMultiplier;

		if (PlayerDataManager.Instance.Alliance != null)
			bonusMultiplier = 1f + (float)GameSettingsManager.Instance.GameSettings.allianceSettings.GetResourceBonus (PlayerDataManager.Instance.Alliance, false).resourceBonus;
		else
			return this;

		CurrencyBag rewards = new CurrencyBag (this);

		rewards.coins = Mathf.RoundToInt (rewards.coins * bonusMultiplier);
		rewards.titanium = Mathf.RoundToInt (rewards.titanium * bonusMultiplier);
		rewards.uranium = Mathf.RoundToInt (rewards.uranium * bonusMultiplier);

		return rewards;
	}
}
