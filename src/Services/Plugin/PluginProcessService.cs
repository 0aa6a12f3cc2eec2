/*
 * Finds the process that hosts a given plugin by querying WMI Win32_Process instances, then maps
 * it to a System.Diagnostics.Process so it can be checked, identified or killed.
 * GetPluginManagementObject is the shared lookup. IsRun and GetProcessId call it directly, and
 * GetProcess and KillProcessAndWaitExit reach it through GetProcessId.
 * CheckAccessWin32ProcessInstances runs the same query only to report whether it returns any
 * instances. Lookup failures are logged and turned into null, -1 or false instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Serilog;
using App.Interfaces;

namespace App.Services.Plugin
{
    public class PluginProcessService : IPluginProcessService
    {
        private const string RestoFrontApiHostProcessName = "Resto.Front.Api.Host";
        private const string Win32ProcessPath = "Win32_Process";
        private readonly ILogger _logger;

        public PluginProcessService(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// True only when a host process whose command line or path contains the folder name is
        /// found.
        /// </summary>
        public bool IsRun(string pluginFolderName) => GetPluginManagementObject(pluginFolderName) != null;

        public Process GetProcess(string pluginFolderName)
        {
            // When nothing matches, the id is -1, which no running process has, so the result is
            // null.
            var pId = GetProcessId(pluginFolderName);
            return Process.GetProcesses().FirstOrDefault(item => item.Id == pId);
        }

        public void KillProcessAndWaitExit(string pluginFolderName)
        {
            var pluginProcess = GetProcess(pluginFolderName);
            if (pluginProcess != null)
            {
                pluginProcess.Kill();
                // Waits at most 5 seconds (5000 ms), and the method returns whether or not the
                // process has exited by then.
                pluginProcess.WaitForExit((int)TimeSpan.FromSeconds(5).TotalMilliseconds);
            }
        }

        public int GetProcessId(string pluginFolderName)
        {
            var pluginProcess = GetPluginManagementObject(pluginFolderName);
            if (pluginProcess != null)
            {
                // WMI hands back the id as a boxed value, which is converted through its string
                // form.
                return int.Parse(pluginProcess["ProcessId"].ToString());
            }

            return -1;
        }

        /// <summary>
        /// Returns false when WMI throws a ManagementException (which is not logged) and when the
        /// query yields null or zero instances. Any other exception is logged and also gives false.
        /// </summary>
        public bool CheckAccessWin32ProcessInstances()
        {
            try
            {
                var processes = new ManagementClass(Win32ProcessPath);
                var objects = processes.GetInstances();
                if (objects == null)
                {
                    return false;
                }

                if (objects.Count <= 0)
                {
                    return false;
                }

                return true;
            }
            catch (ManagementException)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the first Win32_Process whose Name contains the host process name and whose
        /// CommandLine, ExecutablePath or Path contains the plugin folder name. Returns null when
        /// nothing matches or the query fails.
        /// </summary>
        internal ManagementObject GetPluginManagementObject(string pluginFolderName)
        {
            try
            {
                var processes = new ManagementClass(Win32ProcessPath);
                var objects = processes.GetInstances();
                if (objects == null)
                {
                    return null;
                }

                if (objects.Count <= 0)
                {
                    return null;
                }

                return objects
                    .OfType<ManagementObject>()
                    .Where(item =>
                    {
                        // A try around each item lets an unreadable process entry be skipped
                        // without ending the scan.
                        try
                        {
                            return item["Name"].ToString().Contains(RestoFrontApiHostProcessName);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, ex.Message);
                            return false;
                        }
                    })
                    .FirstOrDefault(item =>
                    {
                        try
                        {
                            // Only the first non-null property among CommandLine, ExecutablePath
                            // and Path is tested. If CommandLine is present but lacks the folder
                            // name, ExecutablePath is not consulted and the item is rejected.
                            var value = item["CommandLine"];
                            if (value != null)
                            {
                                // Matching is an ordinal, case-sensitive substring test, and the
                                // first process that passes wins.
                                return value.ToString().Contains(pluginFolderName);
                            }

                            value = item["ExecutablePath"];
                            if (value != null)
                            {
                                return value.ToString().Contains(pluginFolderName);
                            }

                            value = item["Path"];
                            return value != null && value.ToString().Contains(pluginFolderName);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, ex.Message);
                            return false;
                        }
                    });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                return null;
            }
        }
    }
}
