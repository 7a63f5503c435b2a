/*
 * Wraps Unity Ads for two placements: one for interstitials and one for rewarded video. Init
 * registers this object as the Unity Ads listener and loads the rewarded video at once, while
 * interstitials load only through LoadInterstitial and again after each one ends. Each placement
 * has a single pending callback field, set just before Show and taken and cleared in
 * OnUnityAdsDidFinish. Ready and start notifications become availability events on AdEvents.
 */
using System;
using Core.Debugging;
using Core.Market;
using Core.Utils;
using UnityEngine;
using UnityEngine.Advertisements;

namespace Core.Ads
{
    /// <summary>
    /// Interstitials and rewarded videos through Unity Ads. Interstitials stop once no ads is
    /// owned; rewarded videos, which the player asks for, stay.
    /// </summary>
    public class AdsManager : MonoSingleton<AdsManager>, IUnityAdsListener
    {
        // In the order of Unity Ads' ShowResult, which is cast to it.
        public enum VideoResult { Failed, Skipped, Finished }

        private const string GAME_ID = "YOUR_UNITY_ADS_GAME_ID";
        private const string INTERSTITIAL = "video";
        private const string REWARDED_VIDEO = "rewardedVideo";

        /// <summary>
        /// Set by OnPurchasedNoAds, and never cleared here; it disables ads for this instance even
        /// if ProductManager does not yet report the purchase.
        /// </summary>
        private bool m_noAdsPurchased;
        /// <summary>
        /// One pending callback per placement; a second Show before the first finishes replaces it,
        /// so the earlier callback never runs.
        /// </summary>
        private Action m_interstitialClosed;
        private Action<VideoResult> m_videoFinished;

        protected override void Init()
        {
            Advertisement.AddListener(this);
            Advertisement.Initialize(GAME_ID);
            Advertisement.Load(REWARDED_VIDEO);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Stops Unity Ads from calling the listener methods on a destroyed object.
            Advertisement.RemoveListener(this);
        }

        public bool GetAdsEnabled()
        {
            // Ads stay on only while neither the local flag nor ProductManager reports the
            // purchase.
            return !m_noAdsPurchased && !ProductManager.Instance.HasPurchasedNoAds();
        }

        public void OnPurchasedNoAds()
        {
            m_noAdsPurchased = true;
        }

        public void LoadInterstitial()
        {
            if (GetAdsEnabled())
            {
                Advertisement.Load(INTERSTITIAL);
            }
        }

        public bool IsInterstitialReady()
        {
            return GetAdsEnabled() && Advertisement.IsReady(INTERSTITIAL);
        }

        /// <summary>
        /// Shows a loaded interstitial if the settings allow one at this location, and returns
        /// whether it shows. The callback runs when the ad closes, or at once when none shows.
        /// </summary>
        public bool TryToShowInterstitial(string location, Action onClosed = null)
        {
            if (IsInterstitialReady() && GameSettingsUtils.CanShowInterstitialAtLocation(location))
            {
                // Stored before Show so OnUnityAdsDidFinish can find it when the interstitial
                // closes.
                m_interstitialClosed = onClosed;
                AdEvents.SendAdStartedShowEvent();
                Advertisement.Show(INTERSTITIAL);
                return true;
            }
            // With no ad shown, the callback runs synchronously, before false is returned.
            if (onClosed != null)
            {
                onClosed();
            }
            return false;
        }

        public bool CanShowUserRequestedAd()
        {
            if (Advertisement.IsReady(REWARDED_VIDEO))
            {
                return true;
            }
            // Asks again, e.g. once the network is back; nothing happens while one is loading.
            Advertisement.Load(REWARDED_VIDEO);
            return false;
        }

        public void ShowUserRequestedAd(Action<VideoResult> onFinished)
        {
            m_videoFinished = onFinished;
            Advertisement.Show(REWARDED_VIDEO);
        }

        public void OnUnityAdsReady(string placementId)
        {
            // Any placement other than the rewarded one is reported as interstitial availability.
            if (placementId == REWARDED_VIDEO)
            {
                AdEvents.SendRewardAdAvailabilityEvent(true);
            }
            else
            {
                AdEvents.SendInterstitialAdAvailabilityEvent(true);
            }
        }

        public void OnUnityAdsDidError(string message)
        {
            Debugger.Log("Unity Ads: " + message, DebugFilter.ADS);
        }

        public void OnUnityAdsDidStart(string placementId)
        {
            // Starting a show counts the placement as no longer available until Unity Ads reports
            // it ready again.
            if (placementId == REWARDED_VIDEO)
            {
                AdEvents.SendRewardAdAvailabilityEvent(false);
            }
            else
            {
                AdEvents.SendInterstitialAdAvailabilityEvent(false);
            }
        }

        public void OnUnityAdsDidFinish(string placementId, ShowResult showResult)
        {
            if (placementId == REWARDED_VIDEO)
            {
                if (showResult == ShowResult.Finished)
                {
                    AdEvents.SendRewardAdShownEvent();
                }
                // Reloads after every result, failure included, so the next request can find a
                // video ready.
                Advertisement.Load(REWARDED_VIDEO);
                // The callback is taken and cleared before it runs, so a callback that starts
                // another video keeps the new callback it stores.
                Action<VideoResult> videoFinished = m_videoFinished;
                m_videoFinished = null;
                if (videoFinished != null)
                {
                    videoFinished((VideoResult)showResult);
                }
            }
            else
            {
                // Skipped and finished interstitials both reset the two counters in PlayerPrefs to
                // 0; a failed one leaves them unchanged.
                if (showResult != ShowResult.Failed)
                {
                    PlayerPrefs.SetInt(GameSettingsUtils.GAMES_SINCE_LAST_INTERSTITIAL, 0);
                    PlayerPrefs.SetInt(GameSettingsUtils.CHALLENGES_SINCE_LAST_INTERSTITIAL, 0);
                    AdEvents.SendAdShownEvent();
                }
                // This does nothing once ads are disabled, so no further interstitial is loaded
                // after a no-ads purchase.
                LoadInterstitial();
                Action interstitialClosed = m_interstitialClosed;
                m_interstitialClosed = null;
                if (interstitialClosed != null)
                {
                    interstitialClosed();
                }
            }
        }
    }
}
