// Stands in for Unity IAP (UnityEngine.Purchasing) over a store that is never paid: every product
// asked for is listed with a price of $0.99 and its id as title, a purchase fails as
// declined, a restore finds nothing and no product has a receipt. Only a test may make the store
// pay, through PurchasingHost.Store.PaysPurchases.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Initialize and InitiatePurchase call the listener before they return here, while Unity IAP
    /// reports initialization and purchase results asynchronously.
    /// </summary>
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public enum PurchaseFailureReason { PurchasingUnavailable, ExistingPurchasePending, ProductUnavailable, SignatureInvalid, UserCancelled, PaymentDeclined, DuplicateTransaction, Unknown }

    public enum PurchaseProcessingResult { Complete, Pending }

    public class ProductDefinition
    {
        public string id { get; private set; }
        public string storeSpecificId { get; private set; }
        public ProductType type { get; private set; }

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            storeSpecificId = id;
            this.type = type;
        }
    }

    public class ProductMetadata
    {
        public string localizedPriceString { get; private set; }
        public string localizedTitle { get; private set; }
        public string localizedDescription { get; private set; }
        public string isoCurrencyCode { get; private set; }
        public decimal localizedPrice { get; private set; }

        public ProductMetadata(string priceString, string title, string description, string currencyCode, decimal price)
        {
            localizedPriceString = priceString;
            localizedTitle = title;
            localizedDescription = description;
            isoCurrencyCode = currencyCode;
            localizedPrice = price;
        }
    }

    public class Product
    {
        public ProductDefinition definition { get; private set; }
        public ProductMetadata metadata { get; private set; }
        public string receipt { get; internal set; }
        public string transactionID { get; internal set; }
        public bool hasReceipt { get { return !string.IsNullOrEmpty(receipt); } }

        internal Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
        }
    }

    public class ProductCollection
    {
        public Product[] all { get; private set; }

        internal ProductCollection(Product[] products)
        {
            all = products;
        }

        public Product WithID(string id)
        {
            return Array.Find(all, p => p.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }

        internal PurchaseEventArgs(Product product)
        {
            purchasedProduct = product;
        }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
    }

    public interface IStoreExtension { }

    public interface IAppleExtensions : IStoreExtension
    {
        void RestoreTransactions(Action<bool> callback);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>() where T : IStoreExtension;
    }

    public interface IPurchasingModule { }

    public class StandardPurchasingModule : IPurchasingModule
    {
        private static readonly StandardPurchasingModule s_instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance()
        {
            return s_instance;
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> m_products = new List<ProductDefinition>();

        /// <summary>
        /// The module argument is ignored.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            m_products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (builder.m_products.Count == 0)
            {
                listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
                return;
            }
            PurchasingHost.Store store = new PurchasingHost.Store(listener, builder.m_products);
            listener.OnInitialized(store, store);
        }
    }
}

namespace PurchasingHost
{
    using UnityEngine.Purchasing;

    // The store behind the stand-in: it keeps which products were bought (only ever when a test
    // turned PaysPurchases on) for as long as the process runs.
    public class Store : IStoreController, IExtensionProvider, IAppleExtensions
    {
        public static bool PaysPurchases;

        private static readonly HashSet<string> s_owned = new HashSet<string>();
        private static int s_transactions;

        private readonly IStoreListener m_listener;

        public ProductCollection products { get; private set; }

        public static void Reset()
        {
            PaysPurchases = false;
            s_owned.Clear();
        }

        internal Store(IStoreListener listener, List<ProductDefinition> definitions)
        {
            m_listener = listener;
            // Price, currency, title and description are fixed here instead of coming from a
            // store: every product shows $0.99 in USD, with its id as both title and description.
            products = new ProductCollection(definitions.ConvertAll(d => new Product(d,
                new ProductMetadata("$0.99", d.id, d.id, "USD", 0.99m))).ToArray());
            foreach (Product product in products.all)
            {
                if (s_owned.Contains(product.definition.id))
                {
                    GiveReceipt(product);
                }
            }
        }

        public void InitiatePurchase(string productId)
        {
            Product product = products.WithID(productId);
            if (product == null)
            {
                m_listener.OnPurchaseFailed(product, PurchaseFailureReason.ProductUnavailable);
            }
            else if (!PaysPurchases)
            {
                m_listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
            }
            else
            {
                GiveReceipt(product);
                if (product.definition.type != ProductType.Consumable)
                {
                    s_owned.Add(product.definition.id);
                }
                // The returned PurchaseProcessingResult is ignored here; in Unity IAP a Pending
                // result leaves the purchase open until the game confirms it.
                m_listener.ProcessPurchase(new PurchaseEventArgs(product));
            }
        }

        public T GetExtension<T>() where T : IStoreExtension
        {
            return this is T extension ? extension : default(T);
        }

        public void RestoreTransactions(Action<bool> callback)
        {
            foreach (Product product in products.all)
            {
                if (product.definition.type != ProductType.Consumable && s_owned.Contains(product.definition.id))
                {
                    m_listener.ProcessPurchase(new PurchaseEventArgs(product));
                }
            }
            callback(true);
        }

        private static void GiveReceipt(Product product)
        {
            product.transactionID = "standin-" + (++s_transactions);
            // Unity IAP receipts also carry a Payload field from the store; this one has only
            // Store and TransactionID.
            product.receipt = "{\"Store\":\"standin\",\"TransactionID\":\"" + product.transactionID + "\"}";
        }
    }
}
