/*
 * Holds the settings file name shared across the plugin.
 */
namespace WebexPlugin
{
    public class Constants
    {

        public const string SettingsFileName = "WebexPluginSettings.xml";
    }
}
