using System.ServiceProcess;

namespace WaFFS
{
    static class Program
    {
        /// <summary>
        /// Runs the service; under Mono it is started with mono-service.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new WaFFSService());
        }
    }
}
