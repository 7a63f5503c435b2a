/*
 * Decides when interstitial and timed ad popups may appear and schedules local reminders, using
 * values read fresh from the shared game settings on each call. Interstitial checks combine
 * counters stored in PlayerPrefs, wall-clock timestamps kept in static fields, and the time since
 * the app started. The reward-ad timestamp is only refreshed through the event subscribed in Init,
 * so reward cooldowns only take effect once the singleton has initialised. Location checks build
 * on the general interstitial check. Pausing queues the reminders, and resuming cancels them.
 */
using UnityEngine;
using Core.Utils;
using Core.Debugging;
using Core.Localisation;
using Core.Ads;
using TensServerObjects;

public class GameSettingsUtils : MonoSingleton<GameSettingsUtils>
{
    /// <summary>
    /// Epoch milliseconds of the last challenge interstitial. It changes only through
    /// SetInterstialTimeChallenges, and from 0 the challenge delay compares against the full epoch
    /// time.
    /// </summary>
    private static long m_timeSinceLastChallengeInterstitial = 0;
    /// <summary>
    /// Also starts at 0, so before any reward ad the reward cooldown check compares against the
    /// full epoch time.
    /// </summary>
    private static long m_timeSinceLastRewardAd;

    public const string BEFORE_GAME_OVER_POPUP = "interstitial_before_game_over_popup";
    public const string GAME_OVER_RETRY = "interstitial_game_over_retry";
    public const string GAME_OVER_HOME = "interstitial_game_over_home";
    public const string PAUSE_RETRY = "interstitial_pause_retry";
    public const string PAUSE_QUIT = "interstitial_pause_quit";
    public const string NEXT_LEVEL = "interstitial_next_level";
    private const string INTERSTITIAL_START_DELAY = "interstitial_start_delay";
    private const string BANNER_REFRESH_TIMER = "banner_refresh_timer";
    /// <summary>
    /// Both counter keys are read with a default of 0 when nothing has been stored.
    /// </summary>
    public const string GAMES_SINCE_LAST_INTERSTITIAL = "games_since_last_interstitial";
    public const string CHALLENGES_SINCE_LAST_INTERSTITIAL = "challenges_since_last_interstitial";

    protected override void Init()
    {
        // The handler is static, so the timestamp it writes is shared by every static check in
        // this class.
        AdEvents.RewardAdShown += UpdateLastRewardAdTime;
    }

    public static void SetInterstialTimeChallenges(long time)
    {
        m_timeSinceLastChallengeInterstitial = time;
    }

    public static bool CanShowAnyInterstitial()
    {
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        long currentTime = Date.GetEpochTimeMills();
        // Milliseconds since the app started, so the start delay counts from launch and not from
        // the epoch; 45.2 seconds becomes 45200.
        long currentGameTime = (long)(Time.realtimeSinceStartup * 1000);
        int gamesSinceLastInterstitial = PlayerPrefs.GetInt(GAMES_SINCE_LAST_INTERSTITIAL, 0);
        int challengesSinceLastInterstitial = PlayerPrefs.GetInt(CHALLENGES_SINCE_LAST_INTERSTITIAL, 0);

        // The counters pass once they reach the maximum: with a maximum of 3, a count of 3 passes.
        bool isOverMaxGames = gamesSinceLastInterstitial >= settings.maxGamesBetweenInterstitials;
        bool isOverMaxChallenges = challengesSinceLastInterstitial >= settings.maxChallengesBetweenInterstitials;
        bool isOverStartDelay = currentGameTime > settings.interstitialStartDelay;
        bool isOverChallengeDelay = currentTime - m_timeSinceLastChallengeInterstitial > settings.minTimeBetweenInterstitialChallenges;
        bool isOverRewardInterstitialCooldown = currentTime - m_timeSinceLastRewardAd > settings.rewardAdInterstitialCooldown;
        Debugger.Log("isOverMaxGames " + isOverMaxGames +
                    ", isOverMaxChallenges " + isOverMaxChallenges + ", isOverStartDelay " + isOverStartDelay +
                    ", isOverChallengeDelay " + isOverChallengeDelay + ", isOverRewardInterstitialCooldown " + isOverRewardInterstitialCooldown, Debugger.AD);

        // A negative level number uses the games-played rule. Any level from 0 upward uses the
        // challenge count and the challenge delay instead.
        if (LevelManager.Instance.GetLevelNumber() < 0)
        {
            return isOverStartDelay && isOverMaxGames && isOverRewardInterstitialCooldown;
        }

        return isOverStartDelay && isOverMaxChallenges && isOverChallengeDelay && isOverRewardInterstitialCooldown;
    }

    public static bool CanShowInterstitialAtLocation(string location)
    {
        // The location rule is consulted only when the general check passes. The first matching
        // entry decides, and a location that is not listed gives false.
        if (CanShowAnyInterstitial())
        {
            GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
            for (int i = 0; i < settings.interstitialLocations.Length; ++i)
            {
                if (settings.interstitialLocations[i].location == location)
                {
                    Debugger.Log("found location " + location + ", can show = " + settings.interstitialLocations[i].canShow, Debugger.AD);
                    return settings.interstitialLocations[i].canShow;
                }
            }
        }
        return false;
    }

    public void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
            // When the general list is null nothing is scheduled, even if an in-progress list
            // exists.
            if (settings.pushNotificationInfos != null)
            {
                // A saved value of 1 picks the in-progress reminder set, where the settings have
                // one, instead of the general one.
                if (SaveDataManager.GetInt("game_in_progress_key", 0) == 1 && settings.inProgressPushNotificationInfos != null)
                {
                    for (int i = 0; i < settings.inProgressPushNotificationInfos.Length; ++i)
                    {
                        // Title and message are text keys, resolved through TextManager at the
                        // moment of pausing.
                        LocalPushNotification.SendLocalPushNotification(settings.inProgressPushNotificationInfos[i].timeInMilliSeconds, TextManager.Get(settings.inProgressPushNotificationInfos[i].title),
                            TextManager.Get(settings.inProgressPushNotificationInfos[i].message), string.Empty);
                    }
                }
                else
                {
                    for (int i = 0; i < settings.pushNotificationInfos.Length; ++i)
                    {
                        LocalPushNotification.SendLocalPushNotification(settings.pushNotificationInfos[i].timeInMilliSeconds, TextManager.Get(settings.pushNotificationInfos[i].title),
                            TextManager.Get(settings.pushNotificationInfos[i].message), string.Empty);
                    }
                }
            }
        }
        else 
        {
            // Returning to the app clears every pending local notification, including ones queued
            // by earlier pauses.
            LocalPushNotification.CancelAllLocalNotifications();
        }
    }

    public static float GetShifterBlockSpeed()
    {
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        return settings.shifterCellPushSpeed;
    }

    public static void UpdateLastRewardAdTime()
    {
        m_timeSinceLastRewardAd = Date.GetEpochTimeMills();
    }

    public static bool CanDisplayTimedAdPopup(long cumulativeGameTime, long currentGameTime, int turnsCompleted)
    {
        if (!AdsManager.Instance.GetAdsEnabled())
        {
            return false;
        }
        GameSettings settings = GameSettingsManager.Instance.GetGameSettings();
        // Nothing shows until currentGameTime reaches the start cooldown, whatever the other rules
        // say.
        if (!settings.showTimedAd || (settings.timedAdPopupStartCooldown > currentGameTime))
        {
            return false;
        }
        // The game-time rule needs a strict excess, while the dice rule accepts equality. With 5
        // turns and a count of 5 the dice rule passes. If both flags are off, the result is false.
        if (settings.useGameTimeForTimedAdPopup && cumulativeGameTime > settings.timedAdPopupGameTime)
        {
            return true;
        }
        else if(settings.useDicePlacedForTimedAdPopup && turnsCompleted >= settings.timedAdDicePlacedCount)
        {
            return true;
        }
        return false;
    }
}
