/*
 * Starts one folder instance per XML settings file found in the folder named by the appSettings
 * key, keeps the started ones in a list, and stops them on request.
 * CreateAndStartAll_WaFFSFolderInstance must run before StopAll_WaFFSFolderInstance, which walks
 * that list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Configuration;

namespace WaFFS
{
    public class WaFFSInstanceHelper
    {
        List<WaFFSFolderInstance> waffsfolderinstancelist;

        public void CreateAndStartAll_WaFFSFolderInstance()
        {
            // Each call begins a new list, so StopAll_WaFFSFolderInstance stops only the instances
            // started by the latest call.
            this.waffsfolderinstancelist = new List<WaFFSFolderInstance>();            
            
            foreach (FileInfo fileInfo in this.GetAll_WaFFSFolderInstance_Settings())
            {
                try
                {               
                    // Start reads the settings, so a file that does not load is logged here and
                    // left out, while the others still start.
                    WaFFSFolderInstance instance = new WaFFSFolderInstance(fileInfo.FullName);
                    instance.Start();
                    this.waffsfolderinstancelist.Add(instance);                    
                }   
                catch (Exception ex)
                {   
                    LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error adding instance for settings file {0} the error was {1}",fileInfo.FullName,ex.Message));
                }  
            }
        }

        public void StopAll_WaFFSFolderInstance()
        {
            // Stop disposes each instance's watcher and timer; after the loop a full collection is
            // forced and pending finalizers are awaited.
            foreach (WaFFSFolderInstance instance in this.waffsfolderinstancelist)
            {
                instance.Stop();
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #region private functions
        private FileInfo[] GetAll_WaFFSFolderInstance_Settings()
        {
            // If the key is absent, AppSettings returns null and ToString throws; GetFiles with
            // this pattern searches only the top folder, not subfolders.
            var di = new System.IO.DirectoryInfo(ConfigurationManager.AppSettings[Constants.WaFFSFolderInstance_Settings].ToString());
            //The first part of Files.GetFiles is the searchpattern (ie what is being monitored for)
            System.IO.FileInfo[] Files = di.GetFiles(Constants.WaFFSFolderInstance_Settings_SearchPattern);

            return Files;
        }
        #endregion
    }
}
