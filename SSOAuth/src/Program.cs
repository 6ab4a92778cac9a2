using System.ServiceProcess;

namespace SSOAuth
{
    /// <summary>
    /// The service's start: hands the service to the Service Control Manager, and releases it
    /// once it has stopped.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            using (SSOAuthWinService service = new SSOAuthWinService())
            {
                ServiceBase.Run(service);
            }
        }
    }
}
