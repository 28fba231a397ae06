using Newtonsoft.Json;
using System.ServiceProcess;

namespace IntegrateService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs this single service under the service control manager. Main returns when it
            // stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new IntegrateService()
            });
        }
    }
}
