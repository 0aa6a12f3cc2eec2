/*
 * Reports whether the front application is running by checking every process on the machine for
 * the exact name iikoFront.Net, which is compared without the .exe extension.
 */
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
                return Process.GetProcesses().Select(item => item.ProcessName).Contains(IikoFrontProcessName);
            }
        }
    }
}
