/*
 * Keeps the Windows services that the update manifest lists for an organization key in line with
 * the versions the component client offers. For each service to install, it compares the file
 * version of the local Service.exe with the wanted version. When they differ, it removes the old
 * copy, downloads and unzips the package, then installs and starts the service. Deleting a service
 * uninstalls its executable and removes its folder. A failure while installing one service is
 * logged and does not stop the others.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Clients.UpdateSystem.Interfaces;
using Serilog;
using App.Interfaces;

namespace App.Services.WindowsService
{
    public class WindowsServiceService : IWindowsServiceService
    {
        private readonly IWindowsServicePathService _servicePathService;
        private readonly IUpdateManifestService _updateManifestService;
        private readonly IZipArchiveService _archiveService;
        private readonly IComponentClient _componentClient;
        private readonly ICmdService _cmdService;
        private readonly ILogger _logger;

        public WindowsServiceService(
            IWindowsServicePathService servicePathService,
            IUpdateManifestService updateManifestService,
            IZipArchiveService archiveService,
            IComponentClient componentClient,
            ICmdService cmdService,
            ILogger logger)
        {
            _servicePathService = servicePathService;
            _updateManifestService = updateManifestService;
            _archiveService = archiveService;
            _componentClient = componentClient;
            _cmdService = cmdService;
            _logger = logger;
        }

        public string GetInstalledVersion(string serviceName) => GetVersion(serviceName);

        public void InstallWindowsServices(string organizationKey)
        {
            // Created up front so the per-service folders can be made beneath it.
            if (!Directory.Exists(_servicePathService.WindowsServicesPath))
            {
                Directory.CreateDirectory(_servicePathService.WindowsServicesPath);
            }

            _updateManifestService
                .GetWindowsServicesToInstall(organizationKey)
                .ToList()
                .ForEach(InstallWindowsService);
        }

        public void DeleteWindowsServices(string organizationKey)
        {
            _updateManifestService
                .GetWindowsServicesToUninstall(organizationKey)
                .Select(item => item.ServiceName)
                .ToList()
                .ForEach(item => { DeleteWindowsService(item); });
        }

        /// <summary>
        /// Removes both the services the manifest lists for installation and those it lists for
        /// removal.
        /// </summary>
        public void DeleteAllWindowsServices(string organizationKey)
        {
            _updateManifestService
                .GetWindowsServicesToInstall(organizationKey)
                .Select(item => item.ServiceName)
                .ToList()
                .ForEach(item => { DeleteWindowsService(item); });

            DeleteWindowsServices(organizationKey);
        }

        internal void InstallWindowsService(Clients.UpdateSystem.Models.WindowsService windowsService)
        {
            try
            {
                var serviceName = windowsService.ServiceName;
                var installedVersion = GetInstalledVersion(serviceName);
                string actualVersion;

                // A pinned version from the manifest is used as given. Otherwise the client is
                // asked for the current version at the service's remote path.
                if (windowsService.SpecificVersion)
                {
                    actualVersion = windowsService.Version;
                }
                else
                {
                    actualVersion = _componentClient.GetComponentVersion(windowsService.Path);
                }

                // With no known target version, nothing is changed.
                if (string.IsNullOrWhiteSpace(actualVersion))
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(installedVersion) || installedVersion != actualVersion)
                {
                    var path = _servicePathService.GetWindowsServicePath(serviceName);
                    var exePath = _servicePathService.GetWindowsServiceExePath(serviceName);
                    var archivePath = _servicePathService.GetWindowsServiceZipPath(serviceName);

                    // The old service is uninstalled and its folder deleted before the folder is
                    // recreated and the zip is written into it.
                    DeleteWindowsService(serviceName);
                    Directory.CreateDirectory(path);
                    LoadZip(windowsService.Path, actualVersion, serviceName);
                    _archiveService.Unzip(archivePath, path);
                    _cmdService.RunInstallService(exePath);
                    // Quotes are stripped from the name so it can be wrapped in quotes as a single
                    // sc argument.
                    _cmdService.Run("Sc start \"" + serviceName.Replace("\"", string.Empty) + "\"");
                    _logger.Information("{ComponentProjectName} version {ActualVersion} installed", serviceName,
                        actualVersion);
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                _logger.Information(ex.Message);
            }
            catch (IOException ex)
            {
                _logger.Information(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Returns true in every case. When the service folder is absent, nothing is uninstalled or
        /// deleted.
        /// </summary>
        internal bool DeleteWindowsService(string serviceName)
        {
            var path = _servicePathService.GetWindowsServicePath(serviceName);
            var exePath = _servicePathService.GetWindowsServiceExePath(serviceName);

            if (Directory.Exists(path))
            {
                _cmdService.RunUninstallService(exePath);
                Directory.Delete(path, true);
            }

            return true;
        }

        /// <summary>
        /// File version of the installed Service.exe, or null when it is not present.
        /// </summary>
        internal string GetVersion(string serviceName)
        {
            var path = _servicePathService.GetWindowsServiceExePath(serviceName);
            if (File.Exists(path))
            {
                return FileVersionInfo.GetVersionInfo(path).FileVersion;
            }

            return null;
        }

        /// <summary>
        /// Writes the package to Service.zip inside the service folder, which must already exist.
        /// Null data throws FileNotFoundException and writes nothing.
        /// </summary>
        internal void LoadZip(string remoteDeployFolder, string version, string serviceName)
        {
            var data = _componentClient.GetComponentData(remoteDeployFolder, version);
            if (data == null)
            {
                throw new FileNotFoundException("Failed to download packages for update service.");
            }

            File.WriteAllBytes(_servicePathService.GetWindowsServiceZipPath(serviceName), data);
        }
    }
}
