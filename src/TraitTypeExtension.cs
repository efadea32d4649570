/// <summary>
/// Classifies trait types. The eleven listed laser, plasma, rocket, EMP and shield types are
/// special abilities and every other TraitType is not. Hero uses this to find special traits, and
/// Trait uses it to choose icon folders.
/// </summary>
public static class TraitTypeExtension
{
    public static bool IsSpecialAbility(this TraitType type)
    {
        switch (type)
        {
            case TraitType.LASERPROTON:
            case TraitType.LASERGAMMARAY:
            case TraitType.PLASMASUPERNOVACANNON:
            case TraitType.PLASMATACHYONBEAM:
            case TraitType.ROCKETDISRUPTORTORPEDO:
            case TraitType.ROCKETQUANTUMBARRAGE:
            case TraitType.EMPBLACKHOLE:
            case TraitType.SHIELDGRAVITON:
            case TraitType.LASERDELTARAY:
            case TraitType.PLASMASHURIKEN:
            case TraitType.ROCKETSTRINGBARRAGE:
                return true;
            default:
                return false;
        }
    }
}
