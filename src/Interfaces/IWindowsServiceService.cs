/*
 * Installs and deletes Windows services per organization key, and reads a service's installed
 * version by name.
 */
namespace App.Interfaces
{
    public interface IWindowsServiceService
    {
        string GetInstalledVersion(string serviceName);

        void InstallWindowsServices(string organizationKey);

        void DeleteWindowsServices(string organizationKey);

        void DeleteAllWindowsServices(string organizationKey);
    }
}
