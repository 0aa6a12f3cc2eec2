/*
 * Runs commands and installs or uninstalls a service from an executable path.
 */
namespace App.Interfaces
{
    public interface ICmdService
    {
        void Run(string command);

        void RunInstallService(string exePath);

        void RunUninstallService(string exePath);
    }
}
