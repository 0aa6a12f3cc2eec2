/*
 * Downloads, installs, runs and removes the service updater and the component updater. Program
 * treats a null installed version as not installed, and then calls the exe and zip loads, unzips
 * the zip, and calls InstallAndRun, in that order.
 */
using Clients.UpdateSystem.Interfaces;

namespace App.Interfaces
{
    public interface IUpdaterService
    {
        void InstallAndRunComponentUpdater();

        void InstallAndRunUpdater();

        void CreateAllNeedFolders();

        void LoadUpdaterExe(IComponentClient componentClient);

        void LoadUpdaterPackagesZip(IComponentClient componentClient);

        void LoadComponentUpdaterExe(IComponentClient componentClient);

        void LoadComponentUpdaterPackagesZip(IComponentClient componentClient);

        void KillAndDeleteComponentUpdaterProcess();

        void KillAndDeleteUpdaterProcess();

        void KillAndDeleteProcess(string processModulePath);

        string GetInstallVersionServiceUpdater();

        string GetInstallVersionComponentUpdater();
    }
}
