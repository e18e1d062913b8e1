using System;
using System.Linq;
using System.Timers;
using System.IO;
using System.Threading;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace WaFFS
{
    /// <summary>
    /// An instance of a WaFFSFolder
    /// Each instance reads a XML file for settings and then acts upon it accordingly
    /// </summary>
    class WaFFSFolderInstance
    {
        /// <summary>
        /// Replaced in Start_FileSystemWatcher, so this first watcher is never given a path or
        /// events.
        /// </summary>
        FileSystemWatcher filesystemwatcher = new FileSystemWatcher();
        System.Timers.Timer timer           = new System.Timers.Timer();

        /// <summary>
        /// Held while a file is imported, so the watcher and the poll never import the same file
        /// at once.
        /// </summary>
        readonly object importlock = new object();
        
        /// <summary>
        /// Null until Start runs, so Stop and the log calls that read it assume Start has already
        /// been called.
        /// </summary>
        waSettings                      wasettings;
        string                          settingsfile;
        SPImportHelper.ImportSettings   importingsettings;

        /// <summary>
        /// Not referenced by Available, which tracks retry state with two bools instead.
        /// </summary>
        enum fileavailable
        {
            Retry,
            Quit,
            Available
        }

        #region Constructor

        /// <summary>
        /// Only records the path; settings are read in Start, so a bad settings file fails there,
        /// not here.
        /// </summary>
        public WaFFSFolderInstance(string settingsFile)
        {
            this.settingsfile = settingsFile;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Called when a WaFFSFolder instance is to be monitored
        /// </summary>
        public void Start()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Starting Folder Instance for {0}",this.settingsfile));

            // The import settings depend on a path from the folder settings, so this load must
            // come first.
            this.wasettings        = WaFFSHelper.LoadSettings(this.settingsfile) ;
            this.importingsettings = SPImportHelper.ImportHelp.LoadImportSettings(this.wasettings.importconfigurationfile);

            // The timer starts before the watcher; a poll that fires in between pauses a watcher
            // that does not exist yet, and that error is caught and logged.
            this.Start_Timer();
            this.Start_FileSystemWatcher();
        }

        public void Stop()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Stopping Folder Watching Instance for {0}",this.settingsfile));
            
            // The watcher is stopped first, so no new Created events begin while the timer is
            // being disposed.
            this.Stop_FileSystemWatcher();
            this.Stop_Timer();   
        }
        #endregion

        #region FileSystemWatcher

        /// <summary>
        /// This method creates the filesystemwatcher and related events, start folder watching and automatically 
        /// logs if an error starting occurs.
        /// </summary>
        private void Start_FileSystemWatcher()
        {
            try
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Starting to watch folder {0}", this.wasettings.watchedfolder));
                
                //Create a new filesystemwatcher
                this.filesystemwatcher = new FileSystemWatcher();
                this.filesystemwatcher.Path = this.wasettings.watchedfolder;
                this.filesystemwatcher.IncludeSubdirectories = false;
                // Events are enabled before the handler is attached, so a file created in that gap
                // raises no handler and waits for the next poll.
                this.filesystemwatcher.EnableRaisingEvents   = true;

                //Add the created event
                this.filesystemwatcher.Created += new FileSystemEventHandler(filesystemwatcher_Created);
            }
            catch (Exception ex)
            {
                // A bad folder path only logs here; polling still runs and fails on every tick.
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error starting to watch folder {0} the error was {1}", this.wasettings.watchedfolder, ex.Message));
            }
        }


        /// <summary>
        /// This method resumes the filewatcher if it is not disposed or doesnt exist
        /// Typically called after the timer event has paused folder watching.
        /// </summary>
        private void Resume_FileSystemWatcher()
        {
            // Stop sets the watcher to null, so a poll still running after Stop does not resume it.
            if (!this.ResumingFileSystemWatcherPermitted())
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Not resuming to watch folder {0}", this.wasettings.watchedfolder));
                return;
            }

            try
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Resuming to watch folder {0}", this.wasettings.watchedfolder));
                this.filesystemwatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error resuming to watch folder {0} the error was {1}", this.wasettings.watchedfolder, ex.Message));
            }
        }


        /// <summary>
        /// Called to stop the filesystem watcher - typically on disposal of the instance
        /// </summary>
        private void Stop_FileSystemWatcher()
        {
            try
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Stopping file system watcher for folder {0}", this.wasettings.watchedfolder));
                this.filesystemwatcher.EnableRaisingEvents = false;
                this.filesystemwatcher.Dispose();
                this.filesystemwatcher = null;
            }
            catch (Exception ex)
            {
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error stopping file system watcher for folder {0} the error was {1}", this.wasettings.watchedfolder, ex.Message));
            }
        }


        /// <summary>
        /// Called by the timer event to pause the filesystemwatcher. Uses separate error handling from Stop_FileSystemWatcher as additional logging is required
        /// for Debug purposes in Pause_FileSystemWatcher
        /// </summary>
        private void Pause_FileSystemWatcher()
        {
            try
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Pausing file system watcher for folder {0}", this.wasettings.watchedfolder));
                this.filesystemwatcher.EnableRaisingEvents = false;
            }
            catch (Exception ex)
            {
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error pausing file system watcher for folder {0} the error was {1}", this.wasettings.watchedfolder, ex.Message));
            }
        }


        /// <summary>
        /// fires when the file system watcher detects a file
        /// has "Created" (that is, creeated OR copied!)
        /// </summary>
        private void filesystemwatcher_Created(object sender, FileSystemEventArgs e)
        {
            // Events already queued when a poll pauses the watcher are dropped here, and the poll
            // picks those files up instead.
            if (!this.ProcessingFileSystemWatcherEventsPermitted())
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Processing of file detected by timer abandoned as file system watcher stopped.  The file was {0}", e.FullPath));
                return;
            }

            try
            {
                // A failure here is only logged; the file is not moved aside, unlike failures
                // inside FileDetected.
                FileInfo fileInfo = new System.IO.FileInfo(e.FullPath);
                this.FileDetected(fileInfo, Constants.ProcessedByFileSystemWatcher);
            }
            catch (Exception ex)
            {   
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error importing file {0} the error was {1}", e.FullPath, ex.Message));
            }   
        }

        #endregion

        #region Polling Timer

        /// <summary>
        /// This method creates the timer and related events, start folder watching and automatically 
        /// logs if an error starting occurs.
        /// </summary>
        private void Start_Timer()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Starting to poll folder {0} every {1} minutes", this.wasettings.watchedfolder, this.wasettings.pollingintervalminutes));
                
            //Ceate a new timer
            this.timer      = new System.Timers.Timer();
            this.timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
            // Minutes to milliseconds, e.g. 5 gives 5 * 1000 * 60 = 300000. Zero or less makes the
            // Interval setter throw, which Start does not catch.
            this.timer.Interval = this.wasettings.pollingintervalminutes * 1000 * 60; //Convert to milliseconds
            this.timer.Enabled = true;

            // Enabled = true already starts the timer, so this call repeats it.
            this.timer.Start();
        }


        /// <summary>
        /// Can be used to resume the timer, typically call after Pause_Timer has been used to stop this off as
        /// part of folder down polling
        /// </summary>
        private void Resume_Timer()
        {
            if (!this.ResumingTimerPermitted())
            {
                LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Polling not resumed for folder {0} since folder polling not permitted at this time.", this.wasettings.watchedfolder));
                return;
            }
                
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Resuming to poll folder {0} every {1} minutes", this.wasettings.watchedfolder, this.wasettings.pollingintervalminutes));
            this.timer.Enabled = true;
        }


        /// <summary>
        /// Pauses the timer so events fired whilst the timer is busy are dropped
        /// </summary>
        private void Pause_Timer()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Pausing poll folder {0} every {1} minutes", this.wasettings.watchedfolder, this.wasettings.pollingintervalminutes));
            this.timer.Enabled = false;
        }

        
        /// <summary>
        /// Called to stop the instance of the timer - typically used on destroy of the timer
        /// </summary>
        private void Stop_Timer()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Stopping folder polling for {0}", this.wasettings.watchedfolder));
            this.timer.Enabled = false;
            this.timer.Stop();
            // The field is set to null after Dispose, so the permitted checks below fail for a
            // stopped timer.
            this.timer.Dispose();
            this.timer = null;
        }


        /// <summary>
        /// Fired by the timer call up, this method pauses the timer, calls folder polling 
        /// for unprocessed files then re-enables to the timer
        /// </summary>
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // This check fails once Stop has set the timer field to null.
            if (!this.ProcessingTimerEventsPermitted())
            {
                LogForDotNet.LogForDotNet.LogInformationMessage("Folder polling abandoned as the processing of timer events is not permitted at this time.");
                return;
            }

            // Both sources are paused so no new watcher events start during the poll; a file that
            // the watcher is still importing is held by importlock in FileDetected.
            this.Pause_FileSystemWatcher();    //Prevents the filewatcher and the timer firing simultaneously
            this.Pause_Timer();

            try
            {
                this.PollFolder();
            }
            catch (Exception ex)
            {
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error polling folder {0} the error was {1}", this.wasettings.watchedfolder, ex.Message));
            }

            this.Resume_FileSystemWatcher();
            this.Resume_Timer();
        }

        #endregion

        #region Private methods and functions


        /// <summary>
        /// This method get called when the timer elapses, the local folder is polled and any files
        /// found are processed accordingly
        /// </summary>
        private void PollFolder()
        {
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Starting PollFolder {0}", this.wasettings.watchedfolder));
                
            var di = new System.IO.DirectoryInfo(this.wasettings.watchedfolder);

            //The first part of Files.GetFiles is the searchpattern (ie what is being monitored for)
            
            FileInfo[] Files = di.GetFiles("*", SearchOption.TopDirectoryOnly);

            foreach (System.IO.FileInfo fileinfo in Files)
            {
                try
                {   
                    // Each file has its own try, so one failure does not stop the rest of the
                    // poll.
                    this.FileDetected(fileinfo,Constants.ProcessedByTimer);
                }
                catch (Exception ex)
                {
                    LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error importing file {0} the error was {1}", fileinfo.FullName, ex.Message));
                }
            }

            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("End PollFolder {0}", this.wasettings.watchedfolder));
        }


        /// <summary>
        /// Called by the timer or file watcher when a file is detected, the method 
        /// then imports the file to SharePoint
        /// </summary>
        /// <param name="fileinfo"></param>
        private void FileDetected(FileInfo fileinfo, string strDetectedBy)
        {                    
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("A new file was detected {0} by {1}",fileinfo.FullName, strDetectedBy));

            lock (this.importlock)
            {
                try
                {                
                    //Import the file to SharePoint
                    this.ImportSingleFile(fileinfo);
                }
                catch (Exception ex)
                {
                    LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Error importing file {0} by {1}", fileinfo.FullName, strDetectedBy));
                    // Any exception from the import, including a failed delete, moves the file aside
                    // with the message.
                    this.MoveErrorFile(fileinfo, ex.Message);
                }
            }

        }


        /// <summary>
        /// Imports a single file
        /// </summary>
        private void ImportSingleFile(FileInfo fileinfo)
        {
            //Import the file into SharePoint providing it is available on disk - NB the import could fail this is
            //a valid state.
            bool blAvailable = this.Available(fileinfo.FullName);

            // A locked or missing file is left where it is without error, and a later poll tries
            // it again.
            if (!blAvailable)
            {
               LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("The file could not be imported since it is locked or unavailable {0}",fileinfo.FullName));
               return;
            }
            
            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Start import to SharePoint of {0}", fileinfo.FullName));

            SPImportHelper.ImportHelp.ImportSingleFile(this.importingsettings, fileinfo);

            LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Completed import to SharePoint of {0}", fileinfo.FullName));

            //Remove the single file if its available
            blAvailable = this.Available(fileinfo.FullName);

            if (blAvailable)
            {
                fileinfo.Delete();
            }
            else
            {
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("The file could not be deleted after import since it is either locked or unavailable {0}", fileinfo.FullName));
            }
        }


        /// <summary>
        /// This method checks whether the file specified is available,
        /// it is also responsible for retying and returning whether the file is available after
        /// a set number of retries
        /// </summary>
        /// <param name="strFileName"></param>
        /// <returns></returns>
        private bool Available(string strFileName)
        {
            bool blAvailable = false;

            bool blRetry        = true;

            // With filelockattempts at 0 or less, the loop never runs and the file counts as
            // unavailable.
            for (int intAttempts = 0; intAttempts < this.wasettings.filelockattempts; intAttempts++)
            {
                // Once the file is opened or found missing, the remaining loop passes do nothing.
                if (blRetry)
                {
                    try
                    {
                        // Exclusive write access shows that no writer still has the file open.
                        // Other readers are allowed.
                        FileStream stream = new FileStream(strFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Read);
                        stream.Close();
                        stream.Dispose();
                        blAvailable = true;
                        blRetry = false;
                        Thread.Sleep(500); //To avoid access issues on some file systems we pause half a second after atty successfull use of a file allowing the file system to recover
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        blAvailable = false;
                        blRetry = false;
                        //The file may be missing if it has just been processed by the timer and the filewatcher has kicked in so we just log and move on
                        LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Could not find file {0} this can happen when the file has already been imported on another thread.", strFileName));
                    }
                    catch (Exception ex)
                    {
                        blAvailable = false;
                        blRetry = true;

                        LogForDotNet.LogForDotNet.LogInformationMessage(string.Format("Retrying on locked file {0} error obtain lock {1}", strFileName, ex.Message));
                        //This will throw if the file isnt available so loop back and try again
                        Thread.Sleep(this.wasettings.filelockintervalseconds * 1000);
                    }
                  
                }
            }
            return blAvailable;
        }

        #endregion

        #region Boolean State methods

        /// <summary>
        /// Flag property on whether processing this instance's timer events is permitted
        /// </summary>
        /// <returns></returns>
        private bool ProcessingTimerEventsPermitted()
        {
            // Same test as ResumingTimerPermitted; both turn false once Stop_Timer has disposed the
            // timer.
            if (this.timer == null)
            {  return false ;}
            return true;
        }


        /// <summary>
        /// Flag property on whether processing this instance's filesystem watcher events is permitted
        /// </summary>
        /// <returns></returns>
        private bool ProcessingFileSystemWatcherEventsPermitted()
        {
            // Disabled events count as not permitted, so a paused or stopped watcher ignores
            // Created events.
            if (!(this.filesystemwatcher != null && this.filesystemwatcher.EnableRaisingEvents))
            { return false; }
            return true;
        }


        /// <summary>
        /// Flag property on whether resuming the instance's timer is permitted
        /// </summary>
        /// <returns></returns>
        private bool ResumingTimerPermitted()
        {
            if ((this.timer == null))
            { return false; }
            return true;
        }


        /// <summary>
        /// Flag property on whether resuming the instance's filesystem watcher events is permitted
        /// </summary>
        /// <returns></returns>
        private bool ResumingFileSystemWatcherPermitted()
        {
            if ((this.filesystemwatcher == null))
            { return false; }
            return true;
        }
        #endregion

        #region MoveErrorFile

        /// <summary>
        /// Moves an error file to a subfolder called failed which is created on a per instance basis, 
        /// the error is also written to an error.txt file to accompany the file to its new home
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <param name="exception"></param>
        private void MoveErrorFile(FileInfo fileinfo, string exception)
        {
            try
            {
                var strFolderGUID = Guid.NewGuid().ToString();
                // A new GUID folder per failure keeps files with the same name, and their
                // error.txt, from overwriting each other.
                var di = fileinfo.Directory.CreateSubdirectory(string.Format(@"Failed\{0}", strFolderGUID));
                string fullpathforbackup = string.Format(@"{0}\{1}", di.FullName, fileinfo.Name);
                // The move comes before the note is written, so a failed move leaves no error.txt
                // behind.
                fileinfo.MoveTo(fullpathforbackup);
                System.IO.File.WriteAllText(string.Format(@"{0}\error.txt", di.FullName), exception);
            }
            catch
            {
                // The exception is dropped; the file stays in place and the next poll imports it
                // again.
                LogForDotNet.LogForDotNet.LogErrorMessage(string.Format("Could not move error file {0}",fileinfo.FullName));
            }
        }
        #endregion
    }       
}
