// Stand-in for the update system's client library: instead of the maker's update server,
// the organization's update manifest is read from <folder>/organizations/<organizationKey>.json.
using System.Collections.Generic;
using System.IO;
using Clients.UpdateSystem.Interfaces;
using Clients.UpdateSystem.Models;
using Newtonsoft.Json;

namespace Clients.UpdateSystem
{
    public class UpdateManifestService : IUpdateManifestService
    {
        private readonly string _folderPath;

        public UpdateManifestService(string folderPath)
        {
            _folderPath = folderPath;
        }

        public IEnumerable<IikoPlugin> GetPluginsToInstall(string organizationKey) =>
            Read(organizationKey).PluginsToInstall;

        public IEnumerable<IikoPlugin> GetPluginsToUninstall(string organizationKey) =>
            Read(organizationKey).PluginsToUninstall;

        public IEnumerable<WindowsService> GetWindowsServicesToInstall(string organizationKey) =>
            Read(organizationKey).WindowsServicesToInstall;

        public IEnumerable<WindowsService> GetWindowsServicesToUninstall(string organizationKey) =>
            Read(organizationKey).WindowsServicesToUninstall;

        private UpdateManifest Read(string organizationKey)
        {
            var filePath = Path.Combine(_folderPath, "organizations", organizationKey + ".json");
            return File.Exists(filePath)
                ? JsonConvert.DeserializeObject<UpdateManifest>(File.ReadAllText(filePath))
                : new UpdateManifest();
        }

        private class UpdateManifest
        {
            public List<IikoPlugin> PluginsToInstall { get; set; } = new List<IikoPlugin>();

            public List<IikoPlugin> PluginsToUninstall { get; set; } = new List<IikoPlugin>();

            public List<WindowsService> WindowsServicesToInstall { get; set; } = new List<WindowsService>();

            public List<WindowsService> WindowsServicesToUninstall { get; set; } = new List<WindowsService>();
        }
    }
}
