using System;

/// <summary>
/// The category an offer belongs to.
/// </summary>
[Serializable]
public enum OfferCategory
{
    /// <summary>
    /// PACK is zero, so an unset or default category reads as PACK.
    /// </summary>
    PACK,
    PACK_SMALL,
    PACK_LARGE,
    DISCOUNT,
    NON_MONEY_PACK
}
