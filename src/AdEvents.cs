/// <summary>
/// Static event hub for ad state. Each Send method raises its matching static event only when at
/// least one handler is subscribed, so calling it with no listeners does nothing. Two events carry
/// a bool for whether reward or interstitial ads are available. Three parameterless ones signal
/// that a reward ad was shown, that an ad was shown, or that an ad began showing.
/// </summary>
public class AdEvents
{
    public delegate void AvailabilityEvent(bool available);

    public static event AvailabilityEvent RewardAdAvailability;

    public static void SendRewardAdAvailabilityEvent(bool available)
    {
        if (RewardAdAvailability != null)
        {
            RewardAdAvailability(available);
        }
    }

    public static event AvailabilityEvent InterstitialAdAvailability;

    public static void SendInterstitialAdAvailabilityEvent(bool available)
    {
        if (InterstitialAdAvailability != null)
        {
            InterstitialAdAvailability(available);
        }
    }


    public delegate void BasicEvent();

    public static event BasicEvent RewardAdShown;

    public static void SendRewardAdShownEvent()
    {
        if (RewardAdShown != null)
        {
            RewardAdShown();
        }
    }

    public static event BasicEvent AdShown;

    public static void SendAdShownEvent()
    {
        if (AdShown != null)
        {
            AdShown();
        }
    }

    public static event BasicEvent AdStartedShow;

    public static void SendAdStartedShowEvent()
    {
        if (AdStartedShow != null)
        {
            AdStartedShow();
        }
    }
}
