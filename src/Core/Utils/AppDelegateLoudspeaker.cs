namespace Core.Utils
{
    /// <summary>
    /// Passes on, as events, what the iOS app delegate is told.
    /// </summary>
    public class AppDelegateLoudspeaker
    {
        public delegate void RegisteredForRemoteNotificationsDelegate(string deviceToken);

        public static event RegisteredForRemoteNotificationsDelegate RegisteredForRemoteNotifications;

        public static void SendRegisteredForRemoteNotificationsEvent(string deviceToken)
        {
            if (RegisteredForRemoteNotifications != null)
            {
                RegisteredForRemoteNotifications(deviceToken);
            }
        }
    }
}
