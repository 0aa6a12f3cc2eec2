/*
 * Installs, starts, downloads, stops and removes the two updater executables, the updater and the
 * components updater, at paths supplied by IUpdaterPathService. Downloads go through LoadData,
 * which pulls bytes from an IComponentClient and writes them to a local path. Installing and
 * starting go through ICmdService. CreateAllNeedFolders should run before the downloads, since
 * File.WriteAllBytes does not create missing directories. KillAndDeleteProcess uninstalls the
 * service, kills the matching running processes and deletes the executable, so a new copy can then
 * be written to the same path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Serilog;
using App.Interfaces;
using Clients.UpdateSystem.Interfaces;

namespace App.Services.Updater
{
    public class UpdaterService : IUpdaterService
    {
        /// <summary>
        /// Prefix for the service names passed to "Sc start".
        /// </summary>
        public const string ServiceName = "BraleRia";
        private readonly IUpdaterPathService _updaterPathService;
        private readonly ICmdService _cmdService;
        private readonly ILogger _logger;

        /// <summary>
        /// Evaluates to "BraleRia.Services.ComponentsUpdater".
        /// </summary>
        public static string ComponentsServiceName => $"{ServiceName}.Services.ComponentsUpdater";

        public static string UpdaterServiceName => $"{ServiceName}.Services.Updater";

        public UpdaterService(
            IUpdaterPathService updaterPathService,
            ICmdService cmdService,
            ILogger logger)
        {
            _updaterPathService = updaterPathService;
            _cmdService = cmdService;
            _logger = logger;
        }

        public void InstallAndRunComponentUpdater()
        {
            _cmdService.RunInstallService(_updaterPathService.ComponentsUpdaterExePath);
            // Sc start addresses the service by name, so this starts it only if the installed
            // service is registered under ComponentsServiceName.
            _cmdService.Run("Sc start " + ComponentsServiceName);
        }

        public void InstallAndRunUpdater()
        {
            _cmdService.RunInstallService(_updaterPathService.UpdaterExePath);
            _cmdService.Run("Sc start " + UpdaterServiceName);
        }

        /// <summary>
        /// Each folder is created only if missing, parents before children.
        /// Directory.CreateDirectory would also create any missing parents on its own.
        /// </summary>
        public void CreateAllNeedFolders()
        {
            if (!Directory.Exists(_updaterPathService.RootFolderPath))
            {
                Directory.CreateDirectory(_updaterPathService.RootFolderPath);
            }

            if (!Directory.Exists(_updaterPathService.ServiceFolderPath))
            {
                Directory.CreateDirectory(_updaterPathService.ServiceFolderPath);
            }

            if (!Directory.Exists(_updaterPathService.ComponentsUpdaterPath))
            {
                Directory.CreateDirectory(_updaterPathService.ComponentsUpdaterPath);
            }

            if (!Directory.Exists(_updaterPathService.TempFolderPath))
            {
                Directory.CreateDirectory(_updaterPathService.TempFolderPath);
            }

            if (!Directory.Exists(_updaterPathService.ServiceLogsFolderPath))
            {
                Directory.CreateDirectory(_updaterPathService.ServiceLogsFolderPath);
            }
        }

        public void LoadUpdaterExe(IComponentClient componentClient)
        {
            // Every download passes the same remote source value "newpay_test". The message
            // becomes the FileNotFoundException text when the client returns nothing.
            LoadData(componentClient.GetServiceUpdaterData, "newpay_test", _updaterPathService.UpdaterExePath,
                "Update service not loaded.");
        }

        public void LoadUpdaterPackagesZip(IComponentClient componentClient)
        {
            LoadData(componentClient.GetServiceUpdaterPackagesData, "newpay_test",
                _updaterPathService.TempUpdaterPackagesZipPath,
                "Failed to download packages for update service.");
        }

        public void LoadComponentUpdaterExe(IComponentClient componentClient)
        {
            LoadData(componentClient.GetComponentUpdaterData, "newpay_test",
                _updaterPathService.ComponentsUpdaterExePath,
                "Failed to load update service.");
        }

        public void LoadComponentUpdaterPackagesZip(IComponentClient componentClient)
        {
            LoadData(componentClient.GetComponentUpdaterPackagesData, "newpay_test",
                _updaterPathService.TempComponentsUpdaterPackagesZipPath,
                "Failed to download packages for update service.");
        }

        public void KillAndDeleteComponentUpdaterProcess()
        {
            KillAndDeleteProcess(_updaterPathService.ComponentsUpdaterExePath);
        }

        public void KillAndDeleteUpdaterProcess()
        {
            KillAndDeleteProcess(_updaterPathService.UpdaterExePath);
        }

        /// <summary>
        /// Uninstalls first, then kills the processes running this executable, then deletes the
        /// file. Killing before deleting releases the lock a running executable holds, which would
        /// otherwise make File.Delete fail.
        /// </summary>
        public void KillAndDeleteProcess(string processModulePath)
        {
            var processFileName = Path.GetFileName(processModulePath);
            _cmdService.RunUninstallService(processModulePath);

            // Candidates are processes whose name occurs inside the executable's file name, such
            // as "Services.Updater" inside "Services.Updater.exe". The full module path comparison
            // below then narrows them to this exact file.
            Process.GetProcesses()
                .Where(item => processFileName.Contains(item.ProcessName))
                .Where(item =>
                {
                    // Reading MainModule can throw for processes the caller cannot inspect. Such
                    // processes are logged and skipped.
                    try
                    {
                        return item.MainModule.FileName == processModulePath;
                    }
                    catch (Exception ex)
                    {
                        _logger.Information("Failed to get executable file name for process {Process}: {ErrorMessage}",
                            item.ProcessName, ex.Message);
                        return false;
                    }
                })
                .ToList()
                .ForEach(item =>
                {
                    try
                    {
                        item.Kill();
                        // Waits up to 5 seconds for each killed process.
                        item.WaitForExit((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to kill process for executable {Process}: {ErrorMessage}",
                            item.MainModule.FileName, ex.Message);
                    }
                });
            if (File.Exists(processModulePath))
            {
                File.Delete(processModulePath);
            }
        }

        /// <summary>
        /// Returns the file version of the installed updater executable, or null when the file does
        /// not exist.
        /// </summary>
        public string GetInstallVersionServiceUpdater()
        {
            if (File.Exists(_updaterPathService.UpdaterExePath))
            {
                return FileVersionInfo.GetVersionInfo(_updaterPathService.UpdaterExePath).FileVersion;
            }

            return null;
        }

        public string GetInstallVersionComponentUpdater()
        {
            if (File.Exists(_updaterPathService.ComponentsUpdaterExePath))
            {
                return FileVersionInfo.GetVersionInfo(_updaterPathService.ComponentsUpdaterExePath).FileVersion;
            }

            return null;
        }

        /// <summary>
        /// The load delegate receives fromPath as its argument. A null result throws
        /// FileNotFoundException with errorMessage and nothing is written. Otherwise the file at
        /// toPath is created or overwritten.
        /// </summary>
        internal void LoadData(Func<string, byte[]> load, string fromPath, string toPath, string errorMessage)
        {
            var data = load(fromPath);
            if (data == null)
            {
                throw new FileNotFoundException(errorMessage);
            }

            File.WriteAllBytes(toPath, data);
            _logger.Information("Resource {Resource} in {LocalPath} has been loaded.", fromPath, toPath);
        }
    }
}
