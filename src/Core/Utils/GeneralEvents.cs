/*
 * Three argument-less static events, each raised by its Send method. Each Send method calls the
 * handlers only when at least one is subscribed, since invoking an event with no handlers would
 * throw a NullReferenceException.
 */
namespace Core.Utils
{
    public class GeneralEvents
    {
        public delegate void BasicEvent();

        public static event BasicEvent SystemBackPressed;

        public static void SendSystemBackPressedEvent()
        {
            if (SystemBackPressed != null)
            {
                SystemBackPressed();
            }
        }

        public static event BasicEvent ShowRateApp;

        public static void SendShowRateAppEvent()
        {
            if (ShowRateApp != null)
            {
                ShowRateApp();
            }
        }

        public static event BasicEvent LifeReplenished;

        public static void SendLifeReplenishedEvent()
        {
            if (LifeReplenished != null)
            {
                LifeReplenished();
            }
        }
    }
}
