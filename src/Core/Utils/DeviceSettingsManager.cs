/*
 * Creates the DeviceSettings instance when the singleton initialises and hands it out through
 * Settings.
 */
namespace Core.Utils
{
    public class DeviceSettingsManager : MonoSingleton<DeviceSettingsManager>
    {
        public DeviceSettings Settings { get; private set; }

        protected override void Init()
        {
            Settings = new DeviceSettings();
        }
    }
}
