/*
 * Paths for the updater's root, service, component-updater, temp, backup and log folders and
 * files; Program unzips each temp packages zip into ComponentsUpdaterPath or ServiceFolderPath and
 * reads config.json from ServiceFolderPath.
 */
namespace App.Interfaces
{
    public interface IUpdaterPathService
    {
        string ApplicationDataPath { get; }

        string RootFolderPath { get; }

        string ServiceFolderPath { get; }

        string UpdaterExePath { get; }

        string ComponentsUpdaterPath { get; }

        string ComponentsUpdaterExePath { get; }

        string TempFolderPath { get; }

        string BackupFolderPath { get; }

        string TempUpdaterPackagesZipPath { get; }

        string TempComponentsUpdaterPackagesZipPath { get; }

        string ServiceLogsFolderPath { get; }

        string CurrentLogFilePath { get; }
    }
}
