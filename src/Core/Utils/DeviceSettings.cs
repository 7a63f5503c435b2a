using System.Globalization;
using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// The device's language and country, from the system's culture and region settings. The
    /// country answers come as events, as a native lookup would send them.
    /// </summary>
    public class DeviceSettings
    {
        public delegate void CountryCodeEvent(string countryCode);

        /// <summary>
        /// The country of the store account, asked for through a product's price locale.
        /// </summary>
        public static event CountryCodeEvent RecievedCountryCode;

        public static void SendRecievedCountryCodeEvent(string countryCode)
        {
            if (RecievedCountryCode != null)
            {
                RecievedCountryCode(countryCode);
            }
        }

        /// <summary>
        /// The country the device is in, asked for over the network.
        /// </summary>
        public static event CountryCodeEvent RecievedCountryCodeNetwork;

        public static void SendRecievedCountryCodeNetworkEvent(string countryCode)
        {
            if (RecievedCountryCodeNetwork != null)
            {
                RecievedCountryCodeNetwork(countryCode);
            }
        }

        /// <summary>
        /// The two-letter language code, e.g. "fr"; "en" when the system sets no culture.
        /// </summary>
        public string GetLanguageCode()
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            return culture.Name == "" ? "en" : culture.TwoLetterISOLanguageName;
        }

        public void RequestCountryCodeFromNetwork()
        {
            // Offline the lookup gets no answer.
            if (Application.internetReachability != NetworkReachability.NotReachable)
            {
                SendRecievedCountryCodeNetworkEvent(GetCountryCode());
            }
        }

        public void RequestProductLocale(string productId)
        {
            SendRecievedCountryCodeEvent(GetCountryCode());
        }

        /// <summary>
        /// The two-letter region code, e.g. "FR"; empty when the system sets no region.
        /// </summary>
        private string GetCountryCode()
        {
            return CultureInfo.CurrentCulture.Name == "" ? "" : RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
    }
}
