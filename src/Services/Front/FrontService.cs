using System.Diagnostics;
using System.Linq;
using App.Interfaces;

namespace App.Services.Front
{
    public class FrontService : IFrontService
    {
        internal const string IikoFrontProcessName = "iikoFront.Net";

        public bool IsFrontRun
        {
            get
            {
                var processes = Process.GetProcesses();
                var processNames = processes.Select(item => item.ProcessName);
                var flag = processNames.Contains(IikoFrontProcessName);
                return flag;
            }
        }
    }
}
