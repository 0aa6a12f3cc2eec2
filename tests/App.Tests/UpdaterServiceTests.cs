using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace App.Tests
{
    public class UpdaterServiceTests : UpdaterTestBase
    {
        [Fact]
        public void UpdaterServices_AreLoadedInstalledVersionedAndDeleted()
        {
            // Only three of the five created folders are checked.
            UpdaterService.CreateAllNeedFolders();
            foreach (var folder in new[]
                     {
                         UpdaterPathService.ComponentsUpdaterPath, UpdaterPathService.TempFolderPath,
                         UpdaterPathService.ServiceLogsFolderPath
                     })
            {
                Assert.True(Directory.Exists(folder));
            }

            // The remote path "newpay_test" is a subfolder of the client's folder.
            var serverFolder = Path.Combine(UpdateSystemFolder, "newpay_test");
            Directory.CreateDirectory(serverFolder);
            // The test DLL serves as both executables, so FileVersionInfo reads DllVersion from
            // them.
            File.WriteAllBytes(Path.Combine(serverFolder, "Services.Updater.exe"), Dll);
            File.WriteAllBytes(Path.Combine(serverFolder, "Services.ComponentsUpdater.exe"), Dll);
            File.WriteAllText(Path.Combine(serverFolder, "Services.UpdaterPackages.zip"), "updater");
            File.WriteAllText(Path.Combine(serverFolder, "Services.ComponentsUpdaterPackages.zip"), "components");

            UpdaterService.LoadUpdaterExe(ComponentClient);
            UpdaterService.LoadUpdaterPackagesZip(ComponentClient);
            UpdaterService.LoadComponentUpdaterExe(ComponentClient);
            UpdaterService.LoadComponentUpdaterPackagesZip(ComponentClient);
            Assert.Equal("updater", File.ReadAllText(UpdaterPathService.TempUpdaterPackagesZipPath));
            Assert.Equal("components", File.ReadAllText(UpdaterPathService.TempComponentsUpdaterPackagesZipPath));
            Assert.Equal(DllVersion, UpdaterService.GetInstallVersionServiceUpdater());
            Assert.Equal(DllVersion, UpdaterService.GetInstallVersionComponentUpdater());

            UpdaterService.InstallAndRunUpdater();
            UpdaterService.InstallAndRunComponentUpdater();
            // The commands are checked through the log, with the "cmd.exe /c " prefix.
            Assert.True(Logged("cmd.exe /c " + UpdaterPathService.UpdaterExePath + " install"));
            Assert.True(Logged("cmd.exe /c Sc start BraleRia.Services.Updater"));
            Assert.True(Logged("cmd.exe /c " + UpdaterPathService.ComponentsUpdaterExePath + " install"));
            Assert.True(Logged("cmd.exe /c Sc start BraleRia.Services.ComponentsUpdater"));

            File.Delete(UpdaterPathService.UpdaterExePath);
            // /bin/sleep copied to the updater path gives a real process running from that path,
            // and "60" keeps it alive a minute. This needs a host with /bin/sleep.
            File.Copy("/bin/sleep", UpdaterPathService.UpdaterExePath);
            using (var updater = Process.Start(UpdaterPathService.UpdaterExePath, "60"))
            {
                UpdaterService.KillAndDeleteUpdaterProcess();
                Assert.True(updater.HasExited);
            }
            // Nothing runs the components updater, yet it is still uninstalled and its file
            // deleted.
            UpdaterService.KillAndDeleteComponentUpdaterProcess();
            Assert.True(Logged("cmd.exe /c " + UpdaterPathService.UpdaterExePath + " uninstall"));
            Assert.True(Logged("cmd.exe /c " + UpdaterPathService.ComponentsUpdaterExePath + " uninstall"));
            // Once the files are deleted, both versions are null.
            Assert.Null(UpdaterService.GetInstallVersionServiceUpdater());
            Assert.Null(UpdaterService.GetInstallVersionComponentUpdater());
        }

        [Fact]
        public void LoadUpdater_ThrowsWhereTheUpdateSystemHasNothing()
        {
            // The client's folder holds no "newpay_test" files here, so every load throws.
            UpdaterService.CreateAllNeedFolders();

            foreach (var load in new Action[]
                     {
                         () => UpdaterService.LoadUpdaterExe(ComponentClient),
                         () => UpdaterService.LoadUpdaterPackagesZip(ComponentClient),
                         () => UpdaterService.LoadComponentUpdaterExe(ComponentClient),
                         () => UpdaterService.LoadComponentUpdaterPackagesZip(ComponentClient)
                     })
            {
                Assert.Throws<FileNotFoundException>(load);
            }
        }
    }
}
