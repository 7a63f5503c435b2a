/*
 * Wraps the app-store layer for in-app purchases: it holds a Products catalogue, asks an AppStore
 * to fetch the store items, and tracks which non-consumable products are owned in a bool array
 * that follows the order of GetNonConsumableProductNames. Ownership is saved through
 * SaveDataManager under keys built from an HMAC-SHA256 of each product's enum name, keyed with the
 * advertising identifier and Base64-encoded. Buying and restoring keep one pending callback, which
 * Finish calls and then clears when the AppStore reports success or failure. RegisterProducts
 * should run before ownership queries, because the ownership array is only created in
 * TryFetchProducts.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Core.Analytics;
using Core.Debugging;
using Core.Utils;
using UnityEngine.Purchasing;

namespace Core.Market
{
    /// <summary>
    /// Acts as the AppStore's delegate, so the store's fetch, purchase and failure reports arrive
    /// in the On... methods below.
    /// </summary>
    public class ProductManager : MonoSingleton<ProductManager>, AppStore.IDelegate
    {
        private Products m_products;

        private AppStore m_appStore;

        private Action<PurchaseResult> m_finishedCallback;

        /// <summary>
        /// Stays null until TryFetchProducts finds at least one non-consumable name.
        /// </summary>
        private bool[] m_productsPurchased;

        /// <summary>
        /// The identifier returned by the async request replaces this value. It is the HMAC key for
        /// saving purchases, so any purchase saved before the request returns is stored under a key
        /// made from "default".
        /// </summary>
        private string m_advertisingID = "default";

        public enum PurchaseResult
        {
            SUCCESS = 0,
            CANNOT_AFFORD = 1,
            ERROR = 2
        }

        /// <summary>
        /// The base Products lists are empty, and Init does not fetch, so nothing reaches the store
        /// until RegisterProducts supplies a filled catalogue.
        /// </summary>
        protected override void Init()
        {
            m_products = new Products();
            m_appStore = new AppStore();
            m_appStore.Initialise(this);
        }

        private void TryFetchProducts()
        {
            string[] productNames = m_products.GetNonConsumableProductNames();
            if (productNames != null && productNames.Length > 0)
            {
                m_productsPurchased = new bool[productNames.Length];

                // The callback runs later. Owned flags are only restored once it returns, so
                // HasPurchasedProduct can report false until then.
                UnityEngine.Application.RequestAdvertisingIdentifierAsync(
                    delegate (string advertisingId, bool trackingEnabled, string error)
                    {
                        m_advertisingID = advertisingId;

                        for (int i = 0; i < productNames.Length; i++)
                        {
                            // This derivation must match the one in SaveProductPurchased, or saved
                            // purchases are not found. The 32-byte digest becomes a 44-character
                            // Base64 key.
                            HMACSHA256 hMACSHA = new HMACSHA256(Encoding.ASCII.GetBytes(advertisingId));
                            string enumName = m_products.GetEnumName(i);
                            string key = Convert.ToBase64String(hMACSHA.ComputeHash(Encoding.ASCII.GetBytes(enumName)));
                            if (SaveDataManager.GetInt(key) == 1)
                            {
                                m_productsPurchased[i] = true;
                            }
                        }
                    });

                List<string> nonConsProds = new List<string>(productNames);
                List<string> consProds = new List<string>(m_products.GetConsumableProductNames());
                // The fetch starts at once and does not wait for the advertising identifier.
                m_appStore.FetchProducts(nonConsProds, consProds);
            }
        }

        public void RegisterProducts(Products products)
        {
            m_products = products;
            TryFetchProducts();
        }

        public bool HasPurchasedNoAds()
        {
            return m_products.HasPurchasedNoAds();
        }

        /// <summary>
        /// Any index at or past the non-consumable count returns false rather than reading past the
        /// array. For example, with three non-consumables, index 3 gives false.
        /// </summary>
        public bool HasPurchasedProduct(int product)
        {
            if (product >= m_products.GetNumberOfNonConsumableProducts())
            {
                return false;
            }

            return m_productsPurchased[product];
        }

        /// <summary>
        /// Out-of-range indices return without calling the callback. Only one callback slot exists,
        /// so a second call made before the store answers replaces the first callback.
        /// </summary>
        public void BuyProduct(int product, Action<PurchaseResult> finishedCallback)
        {
            if (product < 0 || product >= m_products.GetNumberOfProducts())
                return;
            string strProduct = m_products.GetProductName(product);
            Debugger.Log("BuyProduct " + strProduct, LogType.IAP);
            
            m_finishedCallback = finishedCallback;

            m_appStore.BuyProductID(strProduct);
        }

        public string GetNoAdsProduct()
        {
            return m_products.GetProductName(m_products.GetNoAdsProduct());
        }

        public int GetNoAdsProductID()
        {
            return m_products.GetNoAdsProduct();
        }

        /// <summary>
        /// The base catalogue gives -1 here, which BuyProduct rejects silently.
        /// </summary>
        public void BuyNoAds(Action<PurchaseResult> finishedCallback)
        {
            int noAdsProduct = m_products.GetNoAdsProduct();
            BuyProduct(noAdsProduct, finishedCallback);
        }

        /// <summary>
        /// Shares the single callback slot with BuyProduct, so its result goes to whichever
        /// callback was stored last.
        /// </summary>
        public void RestorePurchases(Action<PurchaseResult> finishedCallback)
        {
            m_finishedCallback = finishedCallback;
            m_appStore.RestorePurchases();
        }

        private void Finish(PurchaseResult result)
        {
            // Clearing the slot after the call means a later store report cannot invoke the same
            // callback twice.
            if (m_finishedCallback != null)
            {
                m_finishedCallback(result);
            }

            m_finishedCallback = null;
        }

        /// <summary>
        /// Matches the store-specific id against the non-consumable names. Consumable ids match
        /// nothing and are not saved, and every matching entry is flagged.
        /// </summary>
        private void SaveProductPurchased(string product)
        {
            string[] productNames = m_products.GetNonConsumableProductNames();

            for (int i = 0; i < productNames.Length; i++)
            {
                if (productNames[i] == product)
                {
                    m_productsPurchased[i] = true;

                    HMACSHA256 hMACSHA = new HMACSHA256(Encoding.ASCII.GetBytes(m_advertisingID));
                    string enumName = m_products.GetEnumName(i);
                    string key = Convert.ToBase64String(hMACSHA.ComputeHash(Encoding.ASCII.GetBytes(enumName)));
                    SaveDataManager.SetInt(key, 1);
                }
            }
        }

        public string GetLocalisedPrice(int product)
        {
            // Indexes the name array directly, unlike GetTitle, which goes through GetProductName.
            // An index past the array throws here.
            string[] productsNames = m_products.GetProductNames();
            string productName = productsNames[product];

            Product storeProduct = m_appStore.GetProduct(productName);
            if (storeProduct != null)
            {
                return storeProduct.metadata.localizedPriceString;
            }
            else
            {
                // A dash is shown while the store has not returned this product.
                return "-";
            }
        }

        public decimal GetPrice(int product)
        {
            string[] productsNames = m_products.GetProductNames();
            string productName = productsNames[product];

            Product storeProduct = m_appStore.GetProduct(productName);
            if (storeProduct != null)
            {
                return storeProduct.metadata.localizedPrice;
            }
            else
            {
                // Zero is returned when the store has no entry for the product.
                return 0;
            }
        }

        public string ProductName(int product)
        {
            string[] productsNames = m_products.GetProductNames();
            string productName = productsNames[product];

            return productName;
        }

        public string GetTitle(int product)
        {
            string productName = m_products.GetProductName(product);
            Product storeProduct = m_appStore.GetProduct(productName);
            if (storeProduct != null)
            {
                return storeProduct.metadata.localizedTitle;
            }
            else
            {
                return "-";
            }
        }

        public string GetDescription(int product)
        {
            string productName = m_products.GetProductName(product);
            Product storeProduct = m_appStore.GetProduct(productName);
            if (storeProduct != null)
            {
                return storeProduct.metadata.localizedDescription;
            }
            else
            {
                return "-";
            }
        }

        /// <summary>
        /// Ons the fetched products.
        /// </summary>
        public void OnFetchedAppStoreProducts(ProductCollection appStoreProducts)
        {
            Debugger.Log("Found app store products, total: " + appStoreProducts.all.Length, LogType.IAP);

            for (int i = 0; i < appStoreProducts.all.Length; i++)
            {
                Product product2 = appStoreProducts.all[i];
                Debugger.Log("id: " + product2.definition.storeSpecificId, LogType.IAP);
                Debugger.Log("has receipt: " + product2.hasReceipt, LogType.IAP);
                // Every fetched product that carries a receipt is recorded as owned before
                // listeners are told the products are ready.
                if (product2.hasReceipt)
                {
                    SaveProductPurchased(product2.definition.storeSpecificId);
                }
            }
            MarketEvents.SendProductsFetchedEvent();
        }

        /// <summary>
        /// Ons the purchase complete.
        /// </summary>
        public void OnAppStorePurchasedComplete(Product product)
        {
			// Reports the price string, currency code and title to AppsFlyerSetup before saving
			// anything.
			AppsFlyerSetup.Instance.ProductPurchased (
				product.metadata.localizedPriceString,
				product.metadata.isoCurrencyCode,
				product.metadata.localizedTitle
			);
            
            Debugger.Log("purchase complete " + product.definition.storeSpecificId, LogType.IAP);

            // Saving comes before Finish so that a callback which checks HasPurchasedProduct
            // already sees the product as owned.
            SaveProductPurchased(product.definition.storeSpecificId);

            Finish(PurchaseResult.SUCCESS);
            MarketEvents.SendProductsFetchedEvent();

            Dispatcher.SendEvent("purchased_product", "product_id", product.definition.storeSpecificId);
        }

        /// <summary>
        /// Ons the purchase failed.
        /// </summary>
        public void OnAppStorePurchasedFailed()
        {
            // Any failure the store reports reaches the caller as ERROR.
            Finish(PurchaseResult.ERROR);
        }
    }
}
