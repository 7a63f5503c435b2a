using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// Local notifications through the native notification plugin, which the system shows after
    /// the delay even while the game is closed.
    /// </summary>
    public class LocalPushNotification
    {
        private const string PLUGIN_CLASS = "com.example.localnotification.LocalNotification";

        private static int s_lastID;

        public static void SendLocalPushNotification(long delayMilliseconds, string title, string message, string data)
        {
            new AndroidJavaClass(PLUGIN_CLASS).CallStatic("ScheduleNotification", ++s_lastID, delayMilliseconds, title, message, data);
        }

        public static void CancelAllLocalNotifications()
        {
            new AndroidJavaClass(PLUGIN_CLASS).CallStatic("CancelAllNotifications");
        }
    }
}
