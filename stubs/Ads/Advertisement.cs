// Stands in for the Unity Ads SDK (UnityEngine.Advertisements), the ad network: a placement asked
// to load is filled on a later frame (never while the device is offline), and a shown ad plays
// until a later frame, where it finishes and has to be loaded again.
using System;
using System.Collections.Generic;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public interface IUnityAdsListener
    {
        void OnUnityAdsReady(string placementId);
        void OnUnityAdsDidError(string message);
        void OnUnityAdsDidStart(string placementId);
        void OnUnityAdsDidFinish(string placementId, ShowResult showResult);
    }

    public static class Advertisement
    {
        private static readonly List<IUnityAdsListener> s_listeners = new List<IUnityAdsListener>();
        private static readonly HashSet<string> s_loading = new HashSet<string>();
        private static readonly HashSet<string> s_ready = new HashSet<string>();
        private static readonly List<KeyValuePair<int, Action>> s_later = new List<KeyValuePair<int, Action>>();
        private static AdvertisementRunner s_runner;

        public static bool isInitialized { get; private set; }
        public static bool isShowing { get; private set; }

        /// <summary>
        /// gameId and testMode are ignored here, and the SDK counts as initialized at once, whereas
        /// Unity Ads initializes asynchronously with the game ID.
        /// </summary>
        public static void Initialize(string gameId, bool testMode = false)
        {
            isInitialized = true;
        }

        public static void AddListener(IUnityAdsListener listener)
        {
            if (!s_listeners.Contains(listener))
            {
                s_listeners.Add(listener);
            }
        }

        public static void RemoveListener(IUnityAdsListener listener)
        {
            s_listeners.Remove(listener);
        }

        public static bool IsReady(string placementId)
        {
            return !isShowing && s_ready.Contains(placementId);
        }

        public static void Load(string placementId)
        {
            if (!isInitialized)
            {
                Tell(l => l.OnUnityAdsDidError("Unity Ads is not initialized"));
                return;
            }
            if (s_ready.Contains(placementId) || !s_loading.Add(placementId))
            {
                return;
            }
            Later(() =>
            {
                s_loading.Remove(placementId);
                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    Tell(l => l.OnUnityAdsDidError("No fill for placement " + placementId + ": no internet connection"));
                    return;
                }
                // Any placement ID fills in this stub, whereas Unity Ads reports an error for a
                // placement the game does not have.
                s_ready.Add(placementId);
                Tell(l => l.OnUnityAdsReady(placementId));
            });
        }

        public static void Show(string placementId)
        {
            if (!IsReady(placementId))
            {
                Tell(l => l.OnUnityAdsDidError("Placement " + placementId + " is not ready"));
                Tell(l => l.OnUnityAdsDidFinish(placementId, ShowResult.Failed));
                return;
            }
            s_ready.Remove(placementId);
            isShowing = true;
            Tell(l => l.OnUnityAdsDidStart(placementId));
            // Every shown ad ends with Finished in the frame after it starts; this stub never
            // reports Skipped, unlike Unity Ads, where the player may skip a skippable ad.
            Later(() =>
            {
                isShowing = false;
                Tell(l => l.OnUnityAdsDidFinish(placementId, ShowResult.Finished));
            });
        }

        private static void Tell(Action<IUnityAdsListener> message)
        {
            foreach (IUnityAdsListener listener in s_listeners.ToArray())
            {
                message(listener);
            }
        }

        // Runs the action in the first frame after this one.
        private static void Later(Action action)
        {
            if (s_runner == null)
            {
                GameObject holder = new GameObject("UnityAds");
                Object.DontDestroyOnLoad(holder);
                s_runner = holder.AddComponent<AdvertisementRunner>();
            }
            s_later.Add(new KeyValuePair<int, Action>(Time.frameCount, action));
        }

        internal static void Tick()
        {
            foreach (KeyValuePair<int, Action> entry in s_later.ToArray())
            {
                if (entry.Key != Time.frameCount)
                {
                    s_later.Remove(entry);
                    entry.Value();
                }
            }
        }
    }

    internal class AdvertisementRunner : MonoBehaviour
    {
        private void Update()
        {
            Advertisement.Tick();
        }
    }
}
