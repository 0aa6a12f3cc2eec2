/*
 * Holds a plugin's current screen name, read from plugin_state.xml.
 */
namespace App.Models
{
    public class PluginState
    {
        public string CurrentScreen { get; set; }
    }
}
