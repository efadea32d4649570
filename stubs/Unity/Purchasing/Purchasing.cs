// Stand-in for Unity IAP (UnityEngine.Purchasing): the store initializes with each product priced in US dollars by its order of registration (0.99, 1.99, 2.99, ...), but every purchase answers unpaid (failed) at the next frame; only a test's call to UnityPurchasing.TestCompletePendingPurchaseAsPaid makes one paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable }

    public enum PurchaseProcessingResult { Complete, Pending }

    public enum PurchaseFailureReason { ExistingPurchasePending, ProductUnavailable, UserCancelled, PaymentDeclined }

    public enum InitializationFailureReason { PurchasingUnavailable }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }

        public string id { get; }
        public ProductType type { get; }
    }

    public class ProductMetadata
    {
        internal ProductMetadata(decimal price)
        {
            localizedPrice = price;
            localizedPriceString = "$" + price.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public string localizedPriceString { get; }
        public string isoCurrencyCode { get; } = "USD";
        public decimal localizedPrice { get; }
    }

    public class Product
    {
        internal Product(ProductDefinition definition, decimal price)
        {
            this.definition = definition;
            metadata = new ProductMetadata(price);
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        public string transactionID { get; internal set; }
        public string receipt { get; internal set; }
        public bool hasReceipt { get { return receipt != null; } }
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] all) { this.all = all; }

        public Product[] all { get; }

        internal Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        internal PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }

        public Product purchasedProduct { get; }
    }

    public interface IExtensionProvider { }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
    }

    public class StandardPurchasingModule
    {
        static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance() { return instance; }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> definitions = new List<ProductDefinition>();

        /// <summary>
        /// The module is ignored and each call gives a new, empty builder; Unity configures the
        /// builder's stores from the module.
        /// </summary>
        public static ConfigurationBuilder Instance(StandardPurchasingModule module) { return new ConfigurationBuilder(); }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            definitions.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        static IStoreListener listener;
        static Product pending;

        public static void Initialize(IStoreListener storeListener, ConfigurationBuilder builder)
        {
            listener = storeListener;
            pending = null;
            var store = new Store(new ProductCollection(builder.definitions.Select((d, i) => new Product(d, 0.99m + i)).ToArray()));
            EngineHost.AtNextFrameStart(() => listener.OnInitialized(store, store));
        }

        // For tests only: the store answers the pending purchase as paid, as a real store would after payment.
        public static bool TestCompletePendingPurchaseAsPaid()
        {
            if (pending == null) return false;
            Product product = pending;
            pending = null;
            product.transactionID = Guid.NewGuid().ToString();
            product.receipt = "{\"Store\":\"stand-in\",\"TransactionID\":\"" + product.transactionID + "\"}";
            // The listener's result is ignored and the product is not kept. In Unity, a Pending
            // result leaves the transaction open until ConfirmPendingPurchase; here nothing is
            // held or delivered again.
            listener.ProcessPurchase(new PurchaseEventArgs(product));
            return true;
        }

        // Unless a test paid it first, the pending purchase fails at the next frame, as a store answers later.
        static void AnswerUnpaid()
        {
            if (pending == null) return;
            Product product = pending;
            pending = null;
            listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
        }

        class Store : IStoreController, IExtensionProvider
        {
            public Store(ProductCollection products) { this.products = products; }

            public ProductCollection products { get; }

            public void InitiatePurchase(string productId)
            {
                Product product = products.WithID(productId);
                if (product == null) listener.OnPurchaseFailed(null, PurchaseFailureReason.ProductUnavailable);
                else if (pending != null) listener.OnPurchaseFailed(product, PurchaseFailureReason.ExistingPurchasePending);
                else
                {
                    pending = product;
                    EngineHost.AtNextFrameStart(AnswerUnpaid);
                }
            }

            /// <summary>
            /// Empty here, since no purchase is kept after ProcessPurchase; in Unity this call
            /// finishes a transaction left Pending.
            /// </summary>
            public void ConfirmPendingPurchase(Product product) { }
        }
    }
}
