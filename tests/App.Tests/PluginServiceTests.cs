using System.IO;
using App.Models;
using Xunit;

namespace App.Tests
{
    public class PluginServiceTests : UpdaterTestBase
    {
        [Fact]
        public void LoadPlugins_UnpacksTheVersionThatTheUpdateSystemOrThePluginNames()
        {
            // This plugin has no version.txt, so its version can only come from the manifest's
            // Version.
            var specific = AddPlugin("Specific", withVersionFile: false);
            specific.SpecificVersion = true;
            specific.Version = DllVersion;
            WriteManifest(new[] { AddPlugin("Plugin"), specific });

            PluginService.LoadPlugins(Organization);

            Assert.Equal(DllVersion, PluginService.GetLoadedVersion("Plugin"));
            Assert.Equal(DllVersion, PluginService.GetLoadedVersion("Specific"));
        }

        [Fact]
        public void LoadPlugins_SkipsALoadedVersionAndLeavesNothingOfAMissingOrBrokenOne()
        {
            var loaded = AddPlugin("Loaded");
            WriteManifest(new[] { loaded });
            PluginService.LoadPlugins(Organization);
            // The marker surviving the second load shows that an already loaded version is not
            // unpacked again.
            var marker = Path.Combine(PluginPathService.GetPluginTempPath("Loaded"), "marker");
            File.WriteAllText(marker, string.Empty);
            var missing = AddPlugin("Missing");
            // version.txt now names 9.9.9, a version for which the test writes no zip.
            File.WriteAllText(Path.Combine(UpdateSystemFolder, "plugins", "Missing", "version.txt"), "9.9.9");
            var broken = AddPlugin("Broken");
            // A zip file that holds plain text.
            File.WriteAllText(Path.Combine(UpdateSystemFolder, "plugins", "Broken", DllVersion + ".zip"), "not a zip");
            WriteManifest(new[] { loaded, AddPlugin("NoVersion", withVersionFile: false), missing, broken });

            PluginService.LoadPlugins(Organization);

            Assert.True(File.Exists(marker));
            foreach (var key in new[] { "NoVersion", "Missing", "Broken" })
            {
                // None of the three failures leaves a temp folder or a zip behind.
                Assert.False(Directory.Exists(PluginPathService.GetPluginTempPath(key)));
                Assert.False(File.Exists(PluginPathService.GetPluginTempZipFilePath(key)));
            }
        }

        [Fact]
        public void InstallPlugins_MovesTheLoadedPluginIntoThePluginsFolder()
        {
            WriteManifest(new[] { AddPlugin("Plugin") });
            PluginService.LoadPlugins(Organization);

            PluginService.InstallPlugins(Organization);

            Assert.Equal(DllVersion, PluginService.GetInstalledVersion("Plugin"));
            Assert.Null(PluginService.GetLoadedVersion("Plugin"));
        }

        [Fact]
        public void InstallPlugins_WaitsForTheFrontAndTheLoadAndRepairsAMissingDll()
        {
            WriteManifest(new[] { AddPlugin("Plugin") });
            PluginService.LoadPlugins(Organization);
            var extraDll = Path.Combine(PluginsFolder, "Plugin", "Extra.dll");

            // Install does nothing while the front runs or while the plugin is marked as loading.
            // Extra.dll appears only once the plugin is marked loaded.
            WhileFrontRuns(() => PluginService.InstallPlugins(Organization));
            PluginService.AsLoading("Plugin");
            PluginService.InstallPlugins(Organization);
            Assert.False(File.Exists(extraDll));

            PluginService.AsLoaded("Plugin");
            PluginService.InstallPlugins(Organization);
            Assert.True(File.Exists(extraDll));

            // Loading again restores a deleted file of an installed plugin, even though its
            // version has not changed.
            File.Delete(extraDll);
            PluginService.LoadPlugins(Organization);
            PluginService.InstallPlugins(Organization);
            Assert.True(File.Exists(extraDll));
        }

        [Fact]
        public void DeletePlugins_RemovesThoseToUninstallAndDeleteAllPluginsThoseToInstallToo()
        {
            Directory.CreateDirectory(Path.Combine(PluginsFolder, "Installed"));
            Directory.CreateDirectory(Path.Combine(PluginsFolder, "Uninstalled"));
            WriteManifest(new[] { AddPlugin("Installed") }, new[] { AddPlugin("Uninstalled") });

            // DeletePlugins removes only the uninstall list, while DeleteAllPlugins removes both
            // lists.
            PluginService.DeletePlugins(Organization);
            Assert.True(Directory.Exists(Path.Combine(PluginsFolder, "Installed")));
            Assert.False(Directory.Exists(Path.Combine(PluginsFolder, "Uninstalled")));

            Directory.CreateDirectory(Path.Combine(PluginsFolder, "Uninstalled"));
            PluginService.DeleteAllPlugins(Organization);
            Assert.False(Directory.Exists(Path.Combine(PluginsFolder, "Installed")));
            Assert.False(Directory.Exists(Path.Combine(PluginsFolder, "Uninstalled")));
        }

        [Fact]
        public void GetConfigFile_ReadsThePluginConfigOrGivesANewOne()
        {
            var folder = Path.Combine(CashServerFolder, "PluginConfigs", "Plugin");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "plugin_state.xml"),
                "<PluginState><CurrentScreen>LockScreen</CurrentScreen></PluginState>");
            File.WriteAllText(Path.Combine(folder, "other.xml"), "<Other />");

            Assert.Equal("LockScreen", PluginService.GetConfigFile<PluginState>("Plugin", "plugin_state.xml").CurrentScreen);
            // An empty key, an empty file name, a missing file and a file with another root
            // element all give a new object, never null.
            Assert.Null(PluginService.GetConfigFile<PluginState>("", "plugin_state.xml").CurrentScreen);
            Assert.Null(PluginService.GetConfigFile<PluginState>("Plugin", "").CurrentScreen);
            Assert.Null(PluginService.GetConfigFile<PluginState>("Plugin", "missing.xml").CurrentScreen);
            Assert.Null(PluginService.GetConfigFile<PluginState>("Plugin", "other.xml").CurrentScreen);
        }

        [Fact]
        public void GetInstalledVersion_IsNullWithoutTheManifestOrItsDllAndZerosForABrokenManifest()
        {
            var manifestPath = Path.Combine(PluginsFolder, "Plugin", "Manifest.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
            // With no Manifest.xml the result is null. A manifest naming a dll that is not there
            // also gives null. An unparsable manifest gives "0.0.0".
            Assert.Null(PluginService.GetInstalledVersion("Plugin"));

            File.WriteAllText(manifestPath, "<Manifest><FileName>Plugin.dll</FileName></Manifest>");
            Assert.Null(PluginService.GetInstalledVersion("Plugin"));

            File.WriteAllText(manifestPath, "<Manifest>");
            Assert.Equal("0.0.0", PluginService.GetInstalledVersion("Plugin"));
        }
    }
}
