/// <summary>
/// Events of the game's own server data.
/// </summary>
public class TensServerEvents
{
    public delegate void BasicEvent();

    /// <summary>
    /// Sent when the game settings documents have been loaded.
    /// </summary>
    public static event BasicEvent GameSettingsUpdated;

    public static void SendGameSettingsUpdatedEvent()
    {
        if (GameSettingsUpdated != null)
        {
            GameSettingsUpdated();
        }
    }
}
