/*
 * Starts AppsFlyer with the fixed key and app ID and reports purchases to it as rich purchase
 * events.
 */
using System.Collections.Generic;
using Core.Utils;

namespace Core.Analytics
{
    /// <summary>
    /// Starts AppsFlyer install attribution, whose answers go to AppsFlyerTrackerCallbacks, and
    /// reports purchases to it.
    /// </summary>
    public class AppsFlyerSetup : MonoSingleton<AppsFlyerSetup>
    {
        private const string DEV_KEY = "YOUR_APPSFLYER_DEV_KEY";
        private const string APP_ID = "YOUR_APP_ID";

        protected override void Init()
        {
            AppsFlyer.setAppsFlyerKey(DEV_KEY);
            AppsFlyer.setAppID(APP_ID);
            // AppsFlyer is given the GameObject name of the callbacks singleton as the target for
            // its replies.
            AppsFlyer.init(DEV_KEY, AppsFlyerTrackerCallbacks.Instance.gameObject.name);
        }

        public void ProductPurchased(string price, string currency, string title)
        {
            Dictionary<string, string> values = new Dictionary<string, string>
            {
                { AFInAppEvents.REVENUE, price },
                { AFInAppEvents.CURRENCY, currency },
                { AFInAppEvents.CONTENT_ID, title }
            };
            // Price, currency and title are all sent as strings in one purchase event; the price
            // string is passed through unchanged.
            AppsFlyer.trackRichEvent(AFInAppEvents.PURCHASE, values);
        }
    }
}
