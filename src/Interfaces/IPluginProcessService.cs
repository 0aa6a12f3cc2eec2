/*
 * Queries, identifies or kills a plugin's process by its folder name, and checks access to Win32
 * process instances.
 */
using System.Diagnostics;

namespace App.Interfaces
{
    public interface IPluginProcessService
    {
        bool IsRun(string pluginFolderName);

        Process GetProcess(string pluginFolderName);

        void KillProcessAndWaitExit(string pluginFolderName);

        int GetProcessId(string pluginFolderName);

        bool CheckAccessWin32ProcessInstances();
    }
}
