/*
 * Entry point that hands one Service instance to the Windows service control manager, which then
 * drives its start and stop.
 */
using System.ServiceProcess;

namespace Nortatra.Loodsman.NotificationService.WinService
{
    static class Program
    {
        private static Service _service;

        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Service() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
