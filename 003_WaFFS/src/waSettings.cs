using System;

namespace WaFFS
{
    /// <summary>
    /// XmlSerializer does not need this attribute; it uses the public read/write properties.
    /// </summary>
    [Serializable]
    public class waSettings
    {
        private string m_watchedfolder;
        private int    m_pollingintervalminutes;
        private string m_importconfigurationfile;
        private bool   m_fulllogging;
        private int    m_filelockattempts;
        private int    m_filelockintervalseconds;

        
        /// <summary>
        /// Folder polled and watched for incoming files. Subfolders are not included, and failed
        /// files go to Failed under it.
        /// </summary>
        public string watchedfolder
        {
            get
            {
                return m_watchedfolder;
            }
            set
            {
                this.m_watchedfolder = value;
            }
        }


        /// <summary>
        /// Dictates the time in minutes that the service will poll for newly arrived files that have not
        /// been processed by the file system watcher.Each instance can have its own 
        /// setting
        /// </summary>
        public int pollingintervalminutes
        {
            // Must be at least 1; the timer interval is this value times 60000 ms, and zero is
            // rejected.
            get
            {
                return this.m_pollingintervalminutes;
            }
            set
            {
                this.m_pollingintervalminutes = value;
            }
        }


        /// <summary>
        /// The importing configuration file to use for import
        /// </summary>
        public string importconfigurationfile
        {
            get
            {
                return this.m_importconfigurationfile;
            }
            set
            {
                this.m_importconfigurationfile = value;
            }
        }


        /// <summary>
        /// Whether full logging is enabled. It is important to note that full logging is applied 
        /// in all cases and it is the responsibility of the hosting application to specify the logging
        /// level in the trace listeners of its configuration
        /// </summary>
        public bool fulllogging
        {
            get
            {
                return this.m_fulllogging;
            }
            set
            {
                this.m_fulllogging = value;
            }
        }


        /// <summary>
        /// The number of attempts made at accessing a locked file before giving up on it
        /// </summary>
        public int filelockattempts
        {
            // Zero or less means no lock check is ever made, so every file is reported unavailable
            // and is never imported.
            get
            {
                return this.m_filelockattempts;
            }
            set
            {
                this.m_filelockattempts = value;
            }
        }


        /// <summary>
        /// The time between attempts on accessing file in seconds
        /// </summary>
        public int filelockintervalseconds
        {
            // Sleep time between lock attempts, multiplied by 1000 to give milliseconds; zero
            // retries right away.
            get
            {
                return this.m_filelockintervalseconds;
            }
            set
            {
                this.m_filelockintervalseconds = value;
            }
        }
    }
}
