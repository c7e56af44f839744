/*
 * Started interactively, it runs the service in console mode until Enter is pressed; otherwise it
 * hands the service to the Windows service control manager.
 */
using System.ServiceProcess;

namespace AufgabenServer
{
    internal static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        private static void Main(string[] args)
        {
            if (System.Environment.UserInteractive)
            {
                AufgabenService service = new AufgabenService();
                service.TestStartupAndStop(args);
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[] { new AufgabenService() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
