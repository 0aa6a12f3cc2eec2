/*
 * Builds paths for managed Windows services under RootFolderPath\windows_service, with one
 * subfolder per service that holds Service.exe and the downloaded Service.zip. For "Svc", the
 * executable is windows_service\Svc\Service.exe.
 */
using System.IO;
using App.Interfaces;

namespace App.Services.WindowsService
{
    public class WindowsServicePathService : IWindowsServicePathService
    {
        private readonly IUpdaterPathService _updaterPathService;

        public WindowsServicePathService(IUpdaterPathService updaterPathService)
        {
            _updaterPathService = updaterPathService;
        }

        public string WindowsServicesPath => Path.Combine(_updaterPathService.RootFolderPath, "windows_service");

        public string GetWindowsServicePath(string serviceFolderName) =>
            Path.Combine(WindowsServicesPath, serviceFolderName);

        public string GetWindowsServiceExePath(string serviceFolderName) =>
            Path.Combine(GetWindowsServicePath(serviceFolderName), "Service.exe");

        public string GetWindowsServiceZipPath(string serviceFolderName) =>
            Path.Combine(GetWindowsServicePath(serviceFolderName), "Service.zip");
    }
}
