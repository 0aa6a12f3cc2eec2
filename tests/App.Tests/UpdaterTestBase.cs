using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using App.Models.Config;
using App.Services.Common;
using App.Services.Configuration;
using App.Services.Front;
using App.Services.Plugin;
using App.Services.Updater;
using App.Services.WindowsService;
using Clients.UpdateSystem;
using Clients.UpdateSystem.Models;
using LazyCache;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    // Joins the program's classes as Program does, over folders that each test makes and removes.
    public abstract class UpdaterTestBase : IDisposable, ILogEventSink
    {
        protected const string Organization = "organization";
        /// <summary>
        /// A real assembly is used so that it has a file version. That version names every archive
        /// and version.txt, and the tests expect it back as the installed version.
        /// </summary>
        protected static readonly string DllPath = typeof(JsonConvert).Assembly.Location;
        protected static readonly string DllVersion = FileVersionInfo.GetVersionInfo(DllPath).FileVersion;
        protected static readonly byte[] Dll = File.ReadAllBytes(DllPath);

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "App.Tests." + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Logs = new List<string>();
        protected readonly ILogger Logger;
        protected readonly UpdaterPathService UpdaterPathService = new UpdaterPathService(new DateTimeService());
        protected readonly FrontPathService FrontPathService;
        protected readonly ConfigurationService ConfigurationService;
        protected readonly FrontService FrontService = new FrontService();
        protected readonly PluginPathService PluginPathService;
        protected readonly WindowsServicePathService WindowsServicePathService;
        protected readonly ComponentClient ComponentClient;
        protected readonly PluginService PluginService;
        protected readonly WindowsServiceService WindowsServiceService;
        protected readonly UpdaterService UpdaterService;

        static UpdaterTestBase()
        {
            // The walk needs some ancestor folder to hold stubs/cmd.exe. At the root, Parent
            // becomes null and the loop throws.
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "cmd.exe")))
            {
                folder = folder.Parent;
            }

            // The stubs folder goes first on PATH, so every cmd.exe started by CmdService is the
            // stub. This changes the whole process's environment.
            Environment.SetEnvironmentVariable("PATH",
                Path.Combine(folder.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        protected UpdaterTestBase()
        {
            // UpdaterPathService.RootFolderPath is the same for every test, so anything a previous
            // test or run left there is removed first.
            RemoveFolders();
            Directory.CreateDirectory(PluginsFolder);
            // The plugins and CashServer paths point inside Folder. Only the plugins folder is
            // created.
            File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(new UpdaterConfig
            {
                IikoPluginsFolderPath = PluginsFolder,
                IikoCashServerFolderPath = CashServerFolder
            }));

            // This instance is the sink, so every rendered message lands in Logs for Logged to
            // search.
            Logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
            FrontPathService = new FrontPathService(Logger);
            ConfigurationService = new ConfigurationService(ConfigFilePath, FrontPathService, Logger);
            PluginPathService = new PluginPathService(UpdaterPathService, ConfigurationService);
            WindowsServicePathService = new WindowsServicePathService(UpdaterPathService);
            // Both the client and the manifest service read from UpdateSystemFolder, which
            // AddComponent and WriteManifest fill.
            ComponentClient = new ComponentClient(UpdateSystemFolder);
            var updateManifestService = new UpdateManifestService(UpdateSystemFolder);
            var zipArchiveService = new ZipArchiveService();
            var cmdService = new CmdService(Logger);
            PluginService = new PluginService(PluginPathService, ConfigurationService,
                new PluginProcessService(Logger), FrontPathService, FrontService, ComponentClient,
                updateManifestService, zipArchiveService, new CachingService(), Logger);
            WindowsServiceService = new WindowsServiceService(WindowsServicePathService, updateManifestService,
                zipArchiveService, ComponentClient, cmdService, Logger);
            UpdaterService = new UpdaterService(UpdaterPathService, cmdService, Logger);
        }

        protected string ConfigFilePath => Path.Combine(Folder, "config.json");

        protected string PluginsFolder => Path.Combine(Folder, "plugins");

        protected string CashServerFolder => Path.Combine(Folder, "CashServer");

        protected string UpdateSystemFolder => Path.Combine(Folder, "update_system");

        public void Emit(LogEvent logEvent)
        {
            // Emit and Logged lock the same list, so adding a message never overlaps a search.
            lock (Logs)
            {
                Logs.Add(logEvent.RenderMessage());
            }
        }

        protected bool Logged(string text)
        {
            lock (Logs)
            {
                // This is a substring match, so a message only has to contain the text.
                return Logs.Any(item => item.Contains(text));
            }
        }

        // A plugin's <version>.zip holds <key>/ with Manifest.xml, the dll it names and one more dll.
        protected IikoPlugin AddPlugin(string key, bool withVersionFile = true)
        {
            AddComponent("plugins/" + key, withVersionFile, new Dictionary<string, byte[]>
            {
                [key + "/Manifest.xml"] = Encoding.UTF8.GetBytes("<Manifest><FileName>" + key + ".dll</FileName></Manifest>"),
                [key + "/" + key + ".dll"] = Dll,
                [key + "/Extra.dll"] = Dll
            });
            return new IikoPlugin { Key = key, Path = "plugins/" + key };
        }

        protected Clients.UpdateSystem.Models.WindowsService AddWindowsService(string name, bool withVersionFile = true)
        {
            AddComponent("services/" + name, withVersionFile, new Dictionary<string, byte[]> { ["Service.exe"] = Dll });
            return new Clients.UpdateSystem.Models.WindowsService { ServiceName = name, Path = "services/" + name };
        }

        private void AddComponent(string path, bool withVersionFile, Dictionary<string, byte[]> entries)
        {
            var folder = Path.Combine(UpdateSystemFolder, path);
            Directory.CreateDirectory(folder);
            using (var archive = ZipFile.Open(Path.Combine(folder, DllVersion + ".zip"), ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var stream = archive.CreateEntry(entry.Key).Open())
                    {
                        stream.Write(entry.Value, 0, entry.Value.Length);
                    }
                }
            }

            // Without version.txt, the component has an archive but no version to install.
            if (withVersionFile)
            {
                // The file ends with a newline, but the tests still expect exactly DllVersion as
                // the installed version.
                File.WriteAllText(Path.Combine(folder, "version.txt"), DllVersion + Environment.NewLine);
            }
        }

        protected void WriteManifest(IikoPlugin[] plugins = null, IikoPlugin[] pluginsToUninstall = null,
            Clients.UpdateSystem.Models.WindowsService[] services = null,
            Clients.UpdateSystem.Models.WindowsService[] servicesToUninstall = null)
        {
            // Null lists are written as empty arrays, so the JSON always carries all four lists.
            Directory.CreateDirectory(Path.Combine(UpdateSystemFolder, "organizations"));
            File.WriteAllText(Path.Combine(UpdateSystemFolder, "organizations", Organization + ".json"),
                JsonConvert.SerializeObject(new
                {
                    PluginsToInstall = plugins ?? new IikoPlugin[0],
                    PluginsToUninstall = pluginsToUninstall ?? new IikoPlugin[0],
                    WindowsServicesToInstall = services ?? new Clients.UpdateSystem.Models.WindowsService[0],
                    WindowsServicesToUninstall = servicesToUninstall ?? new Clients.UpdateSystem.Models.WindowsService[0]
                }));
        }

        // Runs the action while a process named as the Front's runs.
        protected void WhileFrontRuns(Action action)
        {
            var path = Path.Combine(Folder, FrontService.IikoFrontProcessName);
            // File.Copy throws if the copy already exists, so this can run only once per test.
            File.Copy("/bin/sleep", path);
            // The argument makes the sleep last 60 seconds, which is long enough to outlast the
            // action.
            using (var front = Process.Start(path, "60"))
            {
                try
                {
                    action();
                }
                finally
                {
                    // Killing the process in finally means a failing action never leaves it
                    // running. Waiting ensures it has exited before the test goes on.
                    front.Kill();
                    front.WaitForExit();
                }
            }
        }

        private void RemoveFolders()
        {
            // RootFolderPath lies outside Folder and is shared, which relies on tests never
            // running in parallel.
            foreach (var folder in new[] { UpdaterPathService.RootFolderPath, Folder })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        public void Dispose()
        {
            RemoveFolders();
        }
    }
}
