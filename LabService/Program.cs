using System.ServiceProcess;

namespace LabService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new LabService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
