using System;
using UnityEngine;

namespace Core.Debugging
{
    // Channels are numbers of the systems enum given to Debugger.Init (SharedSystems.Systems).
    public static class DebugFilter
    {
        public const int ADS = (int)SharedSystems.Systems.ADS;
    }

    public static class LogType
    {
        public const int IAP = (int)SharedSystems.Systems.MARKET;
    }

    /// <summary>
    /// Writes through Unity's Debug, prefixed with the channel's name. A channel is a number (-1 for
    /// none); once Init names the systems, only the enabled ones log. Errors always show.
    /// </summary>
    public static class Debugger
    {
        public const int NO_CHANNEL = -1;
        public const int AD = DebugFilter.ADS;

        public static class Channel
        {
            public const int Ellavio = (int)SharedSystems.Systems.EVRARIO;
            public const int Facebook = (int)SharedSystems.Systems.FACEBOOK_HELPER;
        }

        private static Type s_systems;
        private static int[] s_enabledChannels;

        /// <summary>
        /// systems is the enum naming the channels; enabledChannels null means all channels log.
        /// </summary>
        public static void Init(Type systems, int[] enabledChannels)
        {
            s_systems = systems;
            s_enabledChannels = enabledChannels;
        }

        public static void Log(string message, int channel = NO_CHANNEL)
        {
            if (s_enabledChannels == null || channel == NO_CHANNEL || Array.IndexOf(s_enabledChannels, channel) >= 0)
            {
                Debug.Log(Prefix(channel) + message);
            }
        }

        public static void Error(string message, int channel = NO_CHANNEL)
        {
            Debug.LogError(Prefix(channel) + message);
        }

        public static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                Debug.LogError("Assertion failed: " + message);
            }
        }

        private static string Prefix(int channel)
        {
            if (channel == NO_CHANNEL)
            {
                return string.Empty;
            }

            string name = s_systems != null ? Enum.GetName(s_systems, channel) : null;
            return "[" + (name ?? channel.ToString()) + "] ";
        }
    }
}
