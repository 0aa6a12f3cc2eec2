// Stand-in for the update system's client library: the organization's update manifest from the maker's update server.
using System.Collections.Generic;
using Clients.UpdateSystem.Models;

namespace Clients.UpdateSystem.Interfaces
{
    public interface IUpdateManifestService
    {
        IEnumerable<IikoPlugin> GetPluginsToInstall(string organizationKey);

        IEnumerable<IikoPlugin> GetPluginsToUninstall(string organizationKey);

        IEnumerable<WindowsService> GetWindowsServicesToInstall(string organizationKey);

        IEnumerable<WindowsService> GetWindowsServicesToUninstall(string organizationKey);
    }
}
