/*
 * Hands one Service1 instance to the Windows service controller.
 */
using System.ServiceProcess;

namespace CMSWinService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service1() });
        }
    }
}
