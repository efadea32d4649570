using System;

/// <summary>
/// A store product as the billing store priced it, keyed by its product id in
/// PlayerDataManager.availableInAppPurchases.
/// </summary>
[Serializable]
public class InAppPurchase
{
    public string iapId;
    public string price;
    public float priceInMajorUnit;
    public int priceInMinorUnits;
    public string currency;
    public string currencySymbol;
}
