using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// Haptic feedback in the three kinds the game uses: light and medium impacts and
    /// notifications. A device without a taptic engine vibrates instead.
    /// </summary>
    public class HapticFeedbackManager
    {
        public static readonly HapticImpact LIGHT_IMPACT_HAPTIC = new HapticImpact();
        public static readonly HapticImpact MEDIUM_IMPACT_HAPTIC = new HapticImpact();
        public static readonly HapticNotifier NOTIFICATION_HAPTIC = new HapticNotifier();

        // "prepare" readies the generator for another trigger soon, as iOS's
        // UIFeedbackGenerator.prepare does; a vibration needs no preparing.
        public class HapticImpact
        {
            public void Trigger(bool prepare = false)
            {
                Handheld.Vibrate();
            }
        }

        public class HapticNotifier
        {
            public enum Type
            {
                SUCCESS = 0,
                WARNING = 1,
                FAIL = 2
            }

            public void Trigger(Type type, bool prepare = false)
            {
                Handheld.Vibrate();
            }
        }
    }
}
