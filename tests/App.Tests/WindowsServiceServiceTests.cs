using System.IO;
using Xunit;

namespace App.Tests
{
    public class WindowsServiceServiceTests : UpdaterTestBase
    {
        [Fact]
        public void InstallWindowsServices_InstallsAndStartsTheServiceAndDeleteUninstallsIt()
        {
            var service = AddWindowsService("Service");
            var exePath = WindowsServicePathService.GetWindowsServiceExePath("Service");
            WriteManifest(services: new[] { service });

            WindowsServiceService.InstallWindowsServices(Organization);
            Assert.Equal(DllVersion, WindowsServiceService.GetInstalledVersion("Service"));
            // The stub cmd.exe stands behind these messages, so nothing is actually installed or
            // started.
            Assert.True(Logged("cmd.exe /c " + exePath + " install"));
            Assert.True(Logged("cmd.exe /c Sc start Service"));

            WindowsServiceService.DeleteAllWindowsServices(Organization);
            Assert.False(Directory.Exists(WindowsServicePathService.GetWindowsServicePath("Service")));
            Assert.True(Logged("cmd.exe /c " + exePath + " uninstall"));

            // The rewritten manifest lists the service only for removal, so DeleteWindowsServices
            // must act on that list alone.
            WindowsServiceService.InstallWindowsServices(Organization);
            WriteManifest(servicesToUninstall: new[] { service });
            WindowsServiceService.DeleteWindowsServices(Organization);
            Assert.False(Directory.Exists(WindowsServicePathService.GetWindowsServicePath("Service")));
        }

        [Fact]
        public void InstallWindowsServices_SkipsTheInstalledVersionAndAServiceWithoutVersion()
        {
            WriteManifest(services: new[] { AddWindowsService("Service"), AddWindowsService("NoVersion", false) });
            WindowsServiceService.InstallWindowsServices(Organization);
            var marker = Path.Combine(WindowsServicePathService.GetWindowsServicePath("Service"), "marker");
            // The marker is left in the installed folder. It survives only if the second install
            // does not replace the same version.
            File.WriteAllText(marker, string.Empty);

            WindowsServiceService.InstallWindowsServices(Organization);

            Assert.True(File.Exists(marker));
            // NoVersion has an archive but no version.txt, so it is never installed.
            Assert.False(Directory.Exists(WindowsServicePathService.GetWindowsServicePath("NoVersion")));
        }
    }
}
