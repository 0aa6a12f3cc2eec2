/*
 * Derives every updater location from the machine-wide CommonApplicationData folder:
 * VersionControl below it, then the UpdateSystem service folder. The service folder holds the
 * updater executable, the components updater subfolder, and the temp, backup and logs folders.
 * Each property recomputes its path on every access. CurrentLogFilePath is the only one with a
 * side effect: it creates the logs folder when it is missing.
 */
using System;
using System.Diagnostics;
using System.IO;
using App.Helpers;
using App.Interfaces;

namespace App.Services.Updater
{
    public class UpdaterPathService : IUpdaterPathService
    {
        private const string ComponentsUpdaterPackagesZipName = "Services.ComponentsUpdaterPackages.zip";

        private const string ComponentsUpdaterExeName = "Services.ComponentsUpdater.exe";

        private const string UpdaterPackagesZipName = "Services.UpdaterPackages.zip";
        private const string ComponentsUpdaterFolder = "ComponentsUpdater";
        private const string ServiceFolderName = "UpdateSystem";
        private const string UpdaterExeName = "Services.Updater.exe";
        private const string RootFolderName = "VersionControl";
        private const string LogsFolderName = "logs";
        private const string TempFolderName = "temp";
        private const string BackupFolderName = "backup";
        /// <summary>
        /// Supplies the date that goes into the log file name.
        /// </summary>
        private readonly IDateTimeService _dateTimeService;

        /// <summary>
        /// A folder shared by all users of the machine, unlike a per-user application data folder.
        /// </summary>
        public string ApplicationDataPath =>
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public string RootFolderPath => Path.Combine(ApplicationDataPath, RootFolderName);

        public string ServiceFolderPath => Path.Combine(RootFolderPath, ServiceFolderName);

        public string UpdaterExePath => Path.Combine(ServiceFolderPath, UpdaterExeName);

        public string ComponentsUpdaterPath => Path.Combine(ServiceFolderPath, ComponentsUpdaterFolder);

        public string ComponentsUpdaterExePath => Path.Combine(ComponentsUpdaterPath, ComponentsUpdaterExeName);

        public string TempFolderPath => Path.Combine(ServiceFolderPath, TempFolderName);
        
        public string BackupFolderPath => Path.Combine(ServiceFolderPath, BackupFolderName);

        public string TempUpdaterPackagesZipPath => Path.Combine(TempFolderPath, UpdaterPackagesZipName);

        public string TempComponentsUpdaterPackagesZipPath =>
            Path.Combine(TempFolderPath, ComponentsUpdaterPackagesZipName);

        public string ServiceLogsFolderPath => Path.Combine(ServiceFolderPath, LogsFolderName);

        public string CurrentLogFilePath
        {
            get
            {
                // Putting the process name in the file name gives each executable its own log
                // file.
                var processName = Process.GetCurrentProcess().ProcessName;
                // Creates the folder on first use, so callers can open the returned path for
                // writing without preparing it.
                if (!Directory.Exists(ServiceLogsFolderPath))
                {
                    DirectoryHelper.CreateDirectoryRecursively(ServiceLogsFolderPath);
                }

                // The dd.MM.yyyy pattern puts the day first, giving one file per day and process,
                // named like DD.MM.YYYY_ProcessName.log.
                return Path.Combine(ServiceLogsFolderPath, $"{_dateTimeService.Now:dd.MM.yyyy}_{processName}.log");
            }
        }

        public UpdaterPathService(IDateTimeService dateTimeService)
        {
            _dateTimeService = dateTimeService;
        }
    }
}
