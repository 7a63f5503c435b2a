/// <summary>
/// Lists named subsystems with consecutive integer values starting at zero, so EVRARIO is 0 and
/// SAVE_DATA is 24.
/// </summary>
public class SharedSystems
{
    public enum Systems
    {
        EVRARIO = 0,
        OS_MESSAGES,
        HTTP_REQUEST,
        HTTP_RESPONSE,
        HTTP_PRETTY_RESPONSE,
        SERVER_OBJECT,
        SERVER_CACHE,
        ANALYTICS,
        AUDIO,
        SCREEN_MANAGER,
        POPUP_MANAGER,
        DRAG_AND_DROP,
        QUEST,
        UIIMAGE_PICKER,
        CAMERA_FEED,
        CORE,
        WEB_IMAGE,
        FACEBOOK_HELPER,
        MARKET,
        ADS,
        TEXT_MANAGER,
        APPS_FLYER,
        DEBUG_UTILS,
        MENU_MEDIATOR,
        SAVE_DATA,
        /// <summary>
        /// Kept last, so its value, 25, equals the number of entries above it; inserting an entry
        /// anywhere shifts this value and every value after that entry.
        /// </summary>
        MAX_SYSTEMS
    }
}
