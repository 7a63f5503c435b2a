using System;
using System.Collections;

namespace Core.Analytics
{
    /// <summary>
    /// The game's analytics events. Each is stamped and handed to the Handler, which sends them to
    /// the game server in batches.
    /// </summary>
    public static class Dispatcher
    {
        public class Param
        {
            public string name;
            public object value;
        }

        public static void SendEvent(string eventName)
        {
            SendEvent(eventName, new Param[0]);
        }

        public static void SendEvent(string eventName, string paramName, object paramValue)
        {
            SendEvent(eventName, new Param[] { new Param { name = paramName, value = paramValue } });
        }

        public static void SendEvent(string eventName, Param[] eventParams)
        {
            Handler.AddEvent(CreateEvent(eventName, "game", eventParams));
        }

        /// <summary>
        /// Milestones the ad campaigns are measured by (games played, scores, challenges completed).
        /// </summary>
        public static void SendAdEvent(string eventName)
        {
            Handler.AddEvent(CreateEvent(eventName, "ad", new Param[0]));
        }

        private static Hashtable CreateEvent(string eventName, string type, Param[] eventParams)
        {
            Hashtable parameters = new Hashtable();
            foreach (Param param in eventParams)
            {
                parameters[param.name] = param.value;
            }

            Hashtable analyticsEvent = new Hashtable();
            analyticsEvent.Add("name", eventName);
            analyticsEvent.Add("type", type);
            analyticsEvent.Add("time", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            analyticsEvent.Add("params", parameters);
            return analyticsEvent;
        }
    }
}
