using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Buys the store's products through the billing store (Unity IAP). The store is set up with every
/// product id of the store settings; a paid purchase is confirmed at the store only once the game
/// server has taken its receipt, so an unconfirmed one comes back at the next start.
/// </summary>
public class IapController : MonoBehaviour, IStoreListener
{
    public static IapController Instance { get; private set; }

    public bool PurchaseInProgress { get; private set; }
    public bool PurchasingAvailable { get { return storeController != null; } }

    private IStoreController storeController;
    private string purchaseTitanId;
    private string purchaseOriginalOffer;

    internal void Awake()
    {
        Instance = this;
    }

    public void InitializePurchasing()
    {
        if (storeController != null)
        {
            return;
        }
        var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
        foreach (string productId in GameSettingsManager.Instance.GameSettings.store.GetProductIds().Values.Distinct())
        {
            builder.AddProduct(productId, ProductType.Consumable);
        }
        UnityPurchasing.Initialize(this, builder);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
    {
        storeController = controller;
        foreach (Product product in controller.products.all)
        {
            string price = product.metadata.localizedPriceString;
            PlayerDataManager.Instance.availableInAppPurchases[product.definition.id] = new InAppPurchase
            {
                iapId = product.definition.id,
                price = price,
                priceInMajorUnit = (float)product.metadata.localizedPrice,
                priceInMinorUnits = (int)Math.Round(product.metadata.localizedPrice * 100),
                currency = product.metadata.isoCurrencyCode,
                // What is left of the price text without its digits is the currency symbol.
                currencySymbol = new string(price.Where(c => !char.IsDigit(c) && c != '.' && c != ',' && !char.IsWhiteSpace(c)).ToArray())
            };
        }
    }

    public void OnInitializeFailed(InitializationFailureReason error)
    {
        Debug.LogWarning("In-app purchasing is not available: " + error);
    }

    /// <summary>
    /// originalOffer is the id of the pack a discount offer is bought for, passed on to the server.
    /// </summary>
    public void Purchase(string titanId, string originalOffer = null)
    {
        Dictionary<string, string> productIds = GameSettingsManager.Instance.GameSettings.store.GetProductIds();
        if (!PurchasingAvailable || titanId == null || !productIds.ContainsKey(titanId))
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
            return;
        }
        if (PurchaseInProgress)
        {
            return;
        }
        purchaseTitanId = titanId;
        purchaseOriginalOffer = originalOffer;
        // Set before the loading wheel closes the shop, so the shop keeps its purchase callback.
        PurchaseInProgress = true;
        CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, true);
        // The debug menu's "Fail All Purchases" ends each purchase as failed before the store.
        if (DebugMenu.failAllPurchases)
        {
            OnPurchaseFailed(null, PurchaseFailureReason.PaymentDeclined);
            return;
        }
        storeController.InitiatePurchase(productIds[titanId]);
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
    {
        PurchaseInProgress = true;
        StartCoroutine(ValidatePurchase(e.purchasedProduct));
        return PurchaseProcessingResult.Pending;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
    {
        EndPurchase();
        Analytics.PurchaseFailed(product != null ? product.transactionID : null, product != null ? product.definition.id : null, reason.ToString(), null, product != null ? product.receipt : null);
        if (reason != PurchaseFailureReason.UserCancelled)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Purchase"));
        }
        PremiumShopMenu.Instance.PurchaseCompleted();
    }

    /// <summary>
    /// A product bought in an earlier session has no titan id recorded, so it is found from the
    /// product id.
    /// </summary>
    private IEnumerator ValidatePurchase(Product product)
    {
        string productId = product.definition.id;
        Dictionary<string, string> productIds = GameSettingsManager.Instance.GameSettings.store.GetProductIds();
        string titanId = purchaseTitanId != null && productIds.ContainsKey(purchaseTitanId) && productIds[purchaseTitanId] == productId
            ? purchaseTitanId : productIds.FirstOrDefault(pair => pair.Value == productId).Key;

        TitanWWW www = new TitanWWW(Properties.instance.urls.client.iapPurchase, new PurchaseRequest
        {
            titanId = titanId,
            productId = productId,
            transactionId = product.transactionID,
            receipt = product.receipt,
            originalOffer = titanId == purchaseTitanId ? purchaseOriginalOffer : null
        });
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        if (!www.answer.isSuccess)
        {
            EndPurchase();
            Analytics.PurchaseFailed(product.transactionID, productId, www.answer.error, null, product.receipt);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Purchase"));
            PremiumShopMenu.Instance.PurchaseCompleted();
            throw new TitanException("Server refused purchase of " + productId, www.answer.statusCode);
        }
        storeController.ConfirmPendingPurchase(product);

        int gemsBefore = PlayerDataManager.Instance.Premium;
        int gemsPurchasedBefore = PlayerDataManager.Instance.TotalGemsPurchased;
        int buyerLevelBefore = PlayerDataManager.Instance.BuyerLevel;
        SpecialOffer offer = PlayerDataManager.Instance.SpecialOffer;
        yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, true));

        Analytics.PurchaseEvent(titanId, product, PlayerDataManager.Instance.Premium - gemsBefore, offer);
        if (PlayerDataManager.Instance.availableInAppPurchases.ContainsKey(productId))
        {
            InAppPurchase iap = PlayerDataManager.Instance.availableInAppPurchases[productId];
            Analytics.TrackRevenue(iap, iap.priceInMajorUnit, product.transactionID);
        }
        EndPurchase();

        // Bought gems fill the gem meter, which then reports the purchase as completed.
        if (PlayerDataManager.Instance.TotalGemsPurchased > gemsPurchasedBefore)
        {
            MonetizationManager.Instance.ShowGemMeter(gemsPurchasedBefore, buyerLevelBefore);
        }
        else
        {
            PremiumShopMenu.Instance.PurchaseCompleted();
        }
    }

    private void EndPurchase()
    {
        PurchaseInProgress = false;
        purchaseTitanId = null;
        purchaseOriginalOffer = null;
        CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, true);
    }

    public void DebugConsumeAllPurchases()
    {
        if (storeController == null)
        {
            return;
        }
        foreach (Product product in storeController.products.all)
        {
            if (product.hasReceipt)
            {
                storeController.ConfirmPendingPurchase(product);
            }
        }
        PurchaseInProgress = false;
    }

    [Serializable]
    private class PurchaseRequest
    {
        public string titanId;
        public string productId;
        public string transactionId;
        public string receipt;
        public string originalOffer;
    }
}
