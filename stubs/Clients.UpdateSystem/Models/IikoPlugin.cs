// Stand-in for the update system's client library: a plugin of the organization's update manifest.
namespace Clients.UpdateSystem.Models
{
    public class IikoPlugin
    {
        public string Key { get; set; }

        public string Path { get; set; }

        public string Version { get; set; }

        public bool SpecificVersion { get; set; }
    }
}
