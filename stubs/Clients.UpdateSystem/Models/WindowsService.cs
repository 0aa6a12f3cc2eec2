// Stand-in for the update system's client library: a Windows service of the organization's update manifest.
namespace Clients.UpdateSystem.Models
{
    public class WindowsService
    {
        public string ServiceName { get; set; }

        public string Path { get; set; }

        public string Version { get; set; }

        public bool SpecificVersion { get; set; }
    }
}
