/*
 * Describes what an offer grants, namely currencies, concrete heroes, potential heroes, a builder,
 * random module parts and "fill to max" flags for three currencies, and converts it into
 * LootDisplay entries, an item count, a Loot or debug text. PotentialHero stores only a type id
 * and star and level caps, and resolves its hero type through GachaUi each time it is asked.
 * GetDisplays builds entries in a fixed order and synthesizes display entries for items that have
 * no display of their own, reusing CurrencyBag and Loot display logic for icons.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class PotentialHero
{
    /// <summary>
    /// Shown as the current star count of the potential hero's display entry.
    /// </summary>
    public int maxCurrentStars;
    public int maxLevel;
    public string heroTypeId;

    public Hero.HeroType GetHeroType()
    {
        return GachaUi.Instance.GetHeroType(heroTypeId, false);
    }
}

[Serializable]
public class UniversalReward
{
    public CurrencyBag currencyBag;
    public Hero.HeroData[] heroes;
    public PotentialHero[] potentialHeroes;
    public bool builder;
    public int[] randomModuleParts;

    //for enhanced special offers
    public bool maxCoins;
    public bool maxTitanium;
    public bool maxUranium;

    /// <summary>
    /// Entries come in this order: heroes, potential heroes, builder, currency bag, module parts,
    /// then max coins, titanium and uranium; excludeCurrencyBag drops only the currency bag
    /// entries.
    /// </summary>
    public LootDisplay[] GetDisplays(bool excludeCurrencyBag = false)
    {
        List<LootDisplay> result = new List<LootDisplay>();

        if (heroes != null)
        {
            foreach (Hero.HeroData heroData in heroes)
            {
                LootDisplay display = heroData.GetDisplay();
                result.Add(display);
            }
        }

        if (potentialHeroes != null)
        {
            foreach (PotentialHero potentialHero in potentialHeroes)
            {
                Hero.HeroType heroType = potentialHero.GetHeroType();
                LootDisplay heroDisplay = new LootDisplay();
                // A fixed marker string rather than a localized name, like the other synthesized
                // fieldName values here.
                heroDisplay.fieldName = "Potential Hero";
                heroDisplay.amount = 1;
                heroDisplay.icon = heroType.GetSmallImage(true);
                heroDisplay.localizedName = heroType.GetLocalizedName();
                heroDisplay.toolTip = heroType.GetLocalizedFlavorText();
                heroDisplay.displayString = heroDisplay.localizedName;
                heroDisplay.heroDisplay = new LootHeroDisplay();
                // Each of these fields calls GetHeroType again, so each is a separate lookup
                // through GachaUi.
                heroDisplay.heroDisplay.heroRarityType = potentialHero.GetHeroType().GetRarityType();
                heroDisplay.heroDisplay.currentStars = potentialHero.maxCurrentStars;
                heroDisplay.heroDisplay.maxStars = potentialHero.GetHeroType().maxStars;
                heroDisplay.heroDisplay.weaponTypeImage = potentialHero.GetHeroType().GetWeaponTypeImage();

                result.Add(heroDisplay);
            }
        }

        if (builder)
        {
            // A temporary Loot with only builder set is used so the builder entries come from
            // Loot's own display logic.
            Loot builderLoot = new Loot();
            builderLoot.builder = true;
            result.AddRange(builderLoot.GetDisplays(false));
        }

        if ( !excludeCurrencyBag && currencyBag != null)
            result.AddRange(currencyBag.GetDisplays());

        if (randomModuleParts != null)
        {
            // Walks from the highest index down and skips non-positive counts; for {0, 3, 2} it
            // adds Offer_Part formatted with (2, 3) and then (3, 2), so index i is shown as i + 1.
            for (int i = randomModuleParts.Length - 1; i >= 0; i--)
            {
                if (randomModuleParts[i] > 0)
                {
                    LootDisplay risposteModuleDisplay = new LootDisplay();
                    risposteModuleDisplay.fieldName = "moduleParts";
                    risposteModuleDisplay.amount = randomModuleParts[i];
                    risposteModuleDisplay.icon = ResourceLoader.Instance.Load<Sprite>("Techlab/Textures/Graphic_Parts");
                    risposteModuleDisplay.localizedName = string.Format(LocalizationController.instance.Localize("Offer_Part"), randomModuleParts[i], i + 1);
                    risposteModuleDisplay.toolTip = LocalizationController.instance.Localize("Tooltip_SpecialOfferRandomModuleParts");
                    risposteModuleDisplay.displayString = risposteModuleDisplay.localizedName;
                    risposteModuleDisplay.heroDisplay = null;
                    result.Add(risposteModuleDisplay);
                }
            }
        }

        if (maxCoins)
        {
            LootDisplay item = new LootDisplay();
            item.fieldName = "Max Coins";
            item.amount = 1;
            // A one-coin temporary bag exists only to fetch the coin icon from its first display
            // entry.
            CurrencyBag tempBag = new CurrencyBag();
            tempBag.coins = 1;
            item.icon = tempBag.GetDisplays()[0].icon;
            item.localizedName = LocalizationController.instance.Localize("Offer_FullCoins");
            // The shared tooltip key is formatted with the localized currency name, so all three
            // max flags reuse one text.
            item.toolTip = string.Format(LocalizationController.instance.Localize("Tooltip_SpecialOfferMaxResources"), LocalizationController.instance.Localize("CurrencyName_coins"));
            item.displayString = item.localizedName;
            item.heroDisplay = null;
            result.Add(item);
        }

        if (maxTitanium)
        {
            LootDisplay item = new LootDisplay();
            item.fieldName = "Max Titanium";
            item.amount = 1;
            CurrencyBag tempBag = new CurrencyBag();
            tempBag.titanium = 1;
            item.icon = tempBag.GetDisplays()[0].icon;
            item.localizedName = LocalizationController.instance.Localize("Offer_FullTitanium");
            item.toolTip = string.Format(LocalizationController.instance.Localize("Tooltip_SpecialOfferMaxResources"), LocalizationController.instance.Localize("CurrencyName_titanium"));
            item.displayString = item.localizedName;
            item.heroDisplay = null;
            result.Add(item);
        }

        if (maxUranium)
        {
            LootDisplay item = new LootDisplay();
            item.fieldName = "Max Uranium";
            item.amount = 1;
            CurrencyBag tempBag = new CurrencyBag();
            tempBag.uranium = 1;
            item.icon = tempBag.GetDisplays()[0].icon;
            item.localizedName = LocalizationController.instance.Localize("Offer_FullUranium");
            item.toolTip = string.Format(LocalizationController.instance.Localize("Tooltip_SpecialOfferMaxResources"), LocalizationController.instance.Localize("CurrencyName_uranium"));
            item.displayString = item.localizedName;
            item.heroDisplay = null;
            result.Add(item);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Each hero, potential hero, set flag and every randomModuleParts slot counts as one,
    /// including zero slots that GetDisplays skips, and the currency bag adds its own count.
    /// </summary>
    public int GetContentCount()
    {
        int result = 0;

        if (heroes != null)
        {
            result += heroes.Length;
        }

        if (potentialHeroes != null)
        {
            result += potentialHeroes.Length;
        }

        if (builder)
        {
            ++result;
        }
        
        if (maxCoins)
        {
            ++result;
        }

        if (maxTitanium)
        {
            ++result;
        }

        if (maxUranium)
        {
            ++result;
        }

        if (randomModuleParts != null)
        {
            result += randomModuleParts.Length;
        }

        if (currencyBag != null)
        {
            result += currencyBag.GetContentCount();
        }

        return result;
    }

    /// <summary>
    /// Only the currency bag, builder flag and heroes array are carried over, as shared references;
    /// potential heroes, module parts and the max flags are dropped.
    /// </summary>
    public Loot ConvertToLoot()
    {
        Loot result = new Loot();

        result.currency = currencyBag;
        result.builder = builder;
        result.heroes = heroes;

        return result;
    }

    public string DumpInfo()
    {
        string dumpedInfo = string.Empty;

        dumpedInfo += "Currency: " + currencyBag.ToString() + "\n";
        // Arrays print through their default ToString, which gives the array's type name rather
        // than its elements.
        dumpedInfo += "activeHeroes: " + heroes.ToString() + "\n";
        dumpedInfo += "potentialHeroes: " + potentialHeroes.ToString() + "\n";
        dumpedInfo += "Builder: " + builder.ToString() + "\n";

        if (randomModuleParts != null)
        {
            // Module slots are listed from index 0 upward, the reverse of the order GetDisplays
            // uses.
            for (int i = 0; i < randomModuleParts.Length; ++i)
            {
                dumpedInfo += "RandomModule " + i + ": " + randomModuleParts[i] + "\n";
            }
        }

        dumpedInfo += "MaxCoins: " + maxCoins.ToString() + "\n";
        dumpedInfo += "MaxTitanium: " + maxTitanium.ToString() + "\n";
        dumpedInfo += "MaxUranium: " + maxUranium.ToString() + "\n";

        return dumpedInfo;
    }
}
