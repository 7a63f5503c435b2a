/*
 * Initialise must come before FetchProducts, since every store callback reports to the delegate it
 * sets. FetchProducts registers the ids and starts Unity IAP, which answers through OnInitialized,
 * storing the controller and extensions, or through OnInitializeFailed, which only logs. Until
 * OnInitialized, GetProduct answers null, so a purchase fails at once and a restore is refused.
 * Purchases and restored products both arrive through ProcessPurchase.
 */
using System.Collections.Generic;
using Core.Debugging;
using UnityEngine.Purchasing;

namespace Core.Market
{
    /// <summary>
    /// The store through Unity IAP: products are fetched once, and each purchase or restore ends
    /// in one of the delegate's callbacks.
    /// </summary>
    public class AppStore : IStoreListener
    {
        public interface IDelegate
        {
            void OnFetchedAppStoreProducts(ProductCollection appStoreProducts);
            void OnAppStorePurchasedComplete(Product product);
            void OnAppStorePurchasedFailed();
        }

        private IDelegate m_delegate;
        private IStoreController m_controller;
        private IExtensionProvider m_extensions;
        /// <summary>
        /// Set by ProcessPurchase and cleared when a restore starts, so the restore callback can
        /// tell whether any product came back.
        /// </summary>
        private bool m_restoredAny;

        public void Initialise(IDelegate storeDelegate)
        {
            m_delegate = storeDelegate;
        }

        public void FetchProducts(List<string> nonConsumables, List<string> consumables)
        {
            ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());
            foreach (string id in nonConsumables)
            {
                builder.AddProduct(id, ProductType.NonConsumable);
            }
            foreach (string id in consumables)
            {
                builder.AddProduct(id, ProductType.Consumable);
            }
            UnityPurchasing.Initialize(this, builder);
        }

        public Product GetProduct(string productId)
        {
            // Null until the store has initialised, and for an id the store does not know.
            return m_controller != null ? m_controller.products.WithID(productId) : null;
        }

        public void BuyProductID(string productId)
        {
            if (GetProduct(productId) == null)
            {
                Debugger.Log("cannot buy " + productId + ": the store has no such product", LogType.IAP);
                m_delegate.OnAppStorePurchasedFailed();
                return;
            }
            m_controller.InitiatePurchase(productId);
        }

        public void RestorePurchases()
        {
            if (m_controller == null)
            {
                m_delegate.OnAppStorePurchasedFailed();
                return;
            }
            // Each restored product arrives through ProcessPurchase before the callback; a restore
            // that finds none ends as failed.
            m_restoredAny = false;
            m_extensions.GetExtension<IAppleExtensions>().RestoreTransactions(delegate (bool success)
            {
                Debugger.Log("restore finished: " + success + ", restored any: " + m_restoredAny, LogType.IAP);
                // A restore that succeeded with products sends nothing more here, as each product
                // already reached OnAppStorePurchasedComplete.
                if (!success || !m_restoredAny)
                {
                    m_delegate.OnAppStorePurchasedFailed();
                }
            });
        }

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            m_controller = controller;
            m_extensions = extensions;
            m_delegate.OnFetchedAppStoreProducts(controller.products);
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
            // The delegate is not told, so OnFetchedAppStoreProducts is never called and the
            // controller stays null.
            Debugger.Log("store initialisation failed: " + error, LogType.IAP);
        }

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
        {
            m_restoredAny = true;
            m_delegate.OnAppStorePurchasedComplete(e.purchasedProduct);
            // Complete tells Unity IAP the transaction is finished at once, so it is not left
            // pending.
            return PurchaseProcessingResult.Complete;
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
        {
            // product may be null, logged as "?"; each failure reaches the delegate.
            Debugger.Log("purchase failed: " + (product != null ? product.definition.id : "?") + " " + reason, LogType.IAP);
            m_delegate.OnAppStorePurchasedFailed();
        }
    }
}
