/*
 * Event args wrapping a PluginSettings reference; it is stored, not copied, so sender and receiver
 * share one dictionary.
 */
namespace MuteApp.PluginContracts
{
    public class SettingsChangedEventArgs : System.EventArgs
    {
        public SettingsChangedEventArgs(PluginSettings _settings)
        {
            settings = _settings;
        }

        public PluginSettings settings { get; set; }
    }
}
