using System.ServiceProcess;

namespace WaFFS
{
    /// <summary>
    /// Starts a folder instance for each settings file when the service starts, and stops them
    /// when it stops.
    /// </summary>
    public class WaFFSService : ServiceBase
    {
        WaFFSInstanceHelper waffsinstancehelper = new WaFFSInstanceHelper();

        public WaFFSService()
        {
            this.ServiceName = "WaFFS";
        }

        protected override void OnStart(string[] args)
        {
            this.waffsinstancehelper.CreateAndStartAll_WaFFSFolderInstance();
        }

        protected override void OnStop()
        {
            this.waffsinstancehelper.StopAll_WaFFSFolderInstance();
        }
    }
}
