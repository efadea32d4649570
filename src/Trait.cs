/*
 * Describes one hero trait: its id, type, per-level value table, localization keys and effect
 * name. The owning hero sets the trait's position in its array through SetIndex, and GetTraitIndex
 * returns it for trait-level lookups. Each row of values holds one number per level, read as
 * values[k][level - 1].
 */
using UnityEngine;

public class Trait
{
    public string id;
    public TraitType type;
    public float[][] values;
    public string name, description;
    public string effectName;
    int traitIndex;

    public Trait()
    {

    }

    public Sprite GetIcon()
    {
        // Special-ability traits load their icon from the ability folder, and other traits load
        // from the trait icon folder.
        if (type.IsSpecialAbility())
            return ResourceLoader.Instance.Load<Sprite>(string.Format("AbilityIcons/Graphic_Ability_{0}", type));
        else
            return ResourceLoader.Instance.Load<Sprite>(string.Format("Heroes/UI/TraitIcons/Graphic_Trait_{0}", type));
    }


    /// <summary>
    ///     When you want to get the index of this trait, which is used for 'active' and level stuff, please call GetTraitIndex
    /// </summary>
    /// <param name="traitIndexIn"></param>
    public void SetIndex(int traitIndexIn)
    {
        this.traitIndex = traitIndexIn;
    }


    /// <summary>
    ///     index of this trait
    /// </summary>
    /// <returns></returns>
    public int GetTraitIndex()
    {
        return traitIndex;
    }

    public string GetLocalizedName()
    {
        return LocalizationController.instance.Localize(name);
    }

    public string GetLocalizedDescription(int level)
    {
        // The level is 1-based, and up to four value rows fill placeholders {0} to {3} of the
        // localized text. For example, values [[5,10]] at level 2 inserts 10. Any other row count,
        // including zero, throws.
        switch (values.Length)
        {
            case 1:
                return string.Format(LocalizationController.instance.Localize(description),values[0][level - 1]);
            case 2:
                return string.Format(LocalizationController.instance.Localize(description), values[0][level - 1], values[1][level - 1]);
            case 3:
                return string.Format(LocalizationController.instance.Localize(description), values[0][level - 1], values[1][level - 1], values[2][level - 1]);
            case 4:
                return string.Format(LocalizationController.instance.Localize(description), values[0][level - 1], values[1][level - 1], values[2][level - 1], values[3][level - 1]);
        }

        throw new TitanException("Invalid trait values length : " + values.Length);
    }
}
