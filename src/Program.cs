using System.ServiceProcess;

namespace SyncAD
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The service only runs under the Service Control Manager. OnDebug exists so OnStart
            // can be called directly when debugging.
            ServiceBase.Run(new ADService());
        }
    }
}
