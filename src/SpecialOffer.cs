/*
 * Models a shop offer with a cost, a main reward, a bonus reward, per-pack discounts and a worth
 * factor, and turns it into UI text, images and a discount percent. Titles and descriptions are
 * localized from keys built on localizationKey. Image selection follows fixed priority chains over
 * both rewards: heroes first, then evolution materials from currency bags, and finally icons held
 * by the offer window. The discount percent comes from a worth factor taken either from the
 * discounts table for one standard pack or from the offer's own field.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class SpecialOffer
{
    public string titanId;
	public OfferCategory offerCategory;
    public string localizationKey;
    public DateTime startDate;
    public int duration;
    public string trackingEvent;
    public CurrencyBag cost;
    public UniversalReward universalRewards;
    public UniversalReward universalRewardsBonus;
    /// <summary>
    /// Keyed by a standard pack's titanId; each value is a worth factor read by
    /// GetDiscountInPercent for DISCOUNT offers.
    /// </summary>
    public Dictionary<string, float> discounts;
    public int packsLeft;
    /// <summary>
    /// Ratio of worth to price; a value of 2 yields a 50 percent discount.
    /// </summary>
    public float originalWorthFactor;
    public bool displayTimer;
    public string bannerLocalizationKey;
    public bool newShopOffer;

    public SpecialOffer()
    {
    }

    public string GetLocalizedTitle()
    {
        // A key of "X" looks up "X_Title"; the description uses "X_Description".
        return LocalizationController.instance.Localize(localizationKey + "_Title");
    }

    public string GetLocalizedDescription()
    {
        return LocalizationController.instance.Localize(localizationKey + "_Description");
    }

    public int GetPackContentCount()
    {
        // Either reward may be null and then adds nothing, so an offer with neither returns 0.
        int result = 0;

        if (universalRewards != null)
        {
            result += universalRewards.GetContentCount();
        }

        if (universalRewardsBonus != null)
        { 
            result += universalRewardsBonus.GetContentCount();
        }

        return result;
    }

    /// <summary>
    /// The main reward's first potential hero wins over the bonus reward's; only an evolution
    /// material icon changes scale away from Vector3.one.
    /// </summary>
    public Sprite GetLargeImage(out Vector3 scale)
    {
        scale = Vector3.one;
         //if specialoffer a ou b ont un heroe, on le prend en premier
        if (universalRewards != null && universalRewards.potentialHeroes != null && universalRewards.potentialHeroes.Length > 0)
        {
            return universalRewards.potentialHeroes[0].GetHeroType().GetFullImage();
        }
        if (universalRewardsBonus != null && universalRewardsBonus.potentialHeroes != null && universalRewardsBonus.potentialHeroes.Length > 0)
        {
            return universalRewardsBonus.potentialHeroes[0].GetHeroType().GetFullImage();
        }

        Sprite matA = getEvolutionMaterialIcon(universalRewards, out scale);
        // This second call overwrites scale with the bonus reward's value, which is why the matA
        // branch calls again to restore the main reward's scale.
        Sprite matB = getEvolutionMaterialIcon(universalRewardsBonus, out scale);
        // Two different materials, compared by sprite name, show the badge icon at full scale;
        // identical names fall through to matA.
        if (matA != null && matB != null && matB.name != matA.name)
        {
            scale = Vector3.one;
            return SpecialOfferWindow.Instance.badgeIcon;
        }
        else if (matA != null)
        {
            getEvolutionMaterialIcon(universalRewards, out scale);
            return matA;
        }
        else if (matB != null)
        {
            return matB;
        }

        //Default
        scale = Vector3.one;
        Sprite result = SpecialOfferWindow.Instance.defaultIcon;
        return result;
    }

    /// <summary>
    /// Returns the icon of the single evolution material display in the reward's currency bag at
    /// 0.55 scale, badgeIcon at scale one when two or more displays match, and null when none match
    /// or there is no bag.
    /// </summary>
    private Sprite getEvolutionMaterialIcon(UniversalReward reward, out Vector3 scale)
    {
        scale = Vector3.one;
        if (reward != null && reward.currencyBag != null)
        {
            var evolutionFilter = "evolutionMaterial";
            LootDisplay displayEvoMat1 = null;
            foreach (var displayItem in reward.currencyBag.GetDisplays())
            {
                // Matching is a substring test on fieldName, so any field containing
                // "evolutionMaterial" counts.
                if (displayItem.fieldName.Contains(evolutionFilter))
                {
                    if (displayEvoMat1 == null)//save first
                        displayEvoMat1 = displayItem;
                    else //found a second, so no more 
                    {
                        return SpecialOfferWindow.Instance.badgeIcon;
                    }
                }


            }

            if (displayEvoMat1 != null)
            {
                scale = Vector3.one * 0.55f;
                return displayEvoMat1.icon;
            }
        }
        return null;
    }

    /// <summary>
    /// Priority order: bonus heroes, bonus potential heroes, main heroes, main potential heroes, a
    /// builder in either reward, then the first currency display of the main and then the bonus
    /// bag; a TitanException is thrown when none apply.
    /// </summary>
    public Sprite GetIcon()
    {
        if (universalRewardsBonus != null && universalRewardsBonus.heroes != null && universalRewardsBonus.heroes.Length > 0)
        {
            return universalRewardsBonus.heroes[0].heroType.GetSmallImage(true);
        }
        else if (universalRewardsBonus != null && universalRewardsBonus.potentialHeroes != null && universalRewardsBonus.potentialHeroes.Length > 0)
        {
            return universalRewardsBonus.potentialHeroes[0].GetHeroType().GetSmallImage(true);
        }
        else if (universalRewards != null && universalRewards.heroes != null && universalRewards.heroes.Length > 0)
        {
            return universalRewards.heroes[0].heroType.GetSmallImage(true);
        }
        else if (universalRewards != null && universalRewards.potentialHeroes != null && universalRewards.potentialHeroes.Length > 0)
        {
            return universalRewards.potentialHeroes[0].GetHeroType().GetSmallImage(true);
        }
        else if ((universalRewards != null && universalRewards.builder) || (universalRewardsBonus != null && universalRewardsBonus.builder))
        {
            return ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Builder_1");
        }
        else if (universalRewards != null && universalRewards.currencyBag != null)
        {
            return universalRewards.currencyBag.GetDisplays()[0].icon;
        }
        else if (universalRewardsBonus != null && universalRewardsBonus.currencyBag != null)
        {
			return universalRewardsBonus.currencyBag.GetDisplays()[0].icon;
		}
		else
			throw new TitanException("Don't know what icon to send for special offer", -1);


    }

    public float GetDiscountInPercent(string discountedStandardProductId = null)
    {
        float originalWorthFactor = 0f;

        // The per-pack table is used only for DISCOUNT offers with a non-null table and product
        // id; every other case uses the offer's own worth factor.
        if(offerCategory == OfferCategory.DISCOUNT && discounts != null && discountedStandardProductId != null)
        {
            // First get titanId of standard pack with given product id.
            foreach(GameSettings.StandardPack standardPack in GameSettingsManager.Instance.GameSettings.store.standardPacks)
            {
                // Each standard pack's titanId is mapped to its product id, and the first pack
                // with that product id that also has a discounts entry supplies the factor.
                if( GameSettingsManager.Instance.GameSettings.store.GetProductIds()[standardPack.titanId] == discountedStandardProductId )
                {
                    if(discounts.ContainsKey(standardPack.titanId))
                    {
                        originalWorthFactor = discounts[standardPack.titanId];
                        break;
                    }
                }
            }
        }
        else
        {
            originalWorthFactor = this.originalWorthFactor;
        }

        // For example, a factor of 2 gives 100 * (1 - 0.5) = 50, a factor of 1.25 gives 20, and a
        // factor of 1 gives 0.
        float discountPercent = 100f * (1f - 1f / originalWorthFactor);

        return discountPercent;
    }

    public string DumpInfo()
    {
        string output = string.Empty;

        output += "titanId: " + titanId + "\n";
        // ToLongTimeString prints only the time of day, not the date.
        output += "StartDate: " + startDate.ToLongTimeString() + "\n";
        output += "Duration: " + duration + "\n";
        output += "TrackingEvent: " + trackingEvent + "\n";
        if (universalRewards != null)
        {
            // Only the main reward is dumped; the bonus reward and the cost are left out.
            output += universalRewards.DumpInfo();
        }
        else
        {
            output += "REWARDS ARE NULL!!!";
        }

        return output;
    }
}
