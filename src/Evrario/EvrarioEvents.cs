/*
 * Broadcasts a new player to every NewPlayer subscriber; sending with no subscribers does nothing.
 */
using EvrarioObjects;

namespace Evrario
{
    public class EvrarioEvents
    {
        public delegate void PlayerEvent(Player player);

        public static event PlayerEvent NewPlayer;

        public static void SendNewPlayerEvent(Player player)
        {
            if (NewPlayer != null)
            {
                NewPlayer(player);
            }
        }
    }
}
