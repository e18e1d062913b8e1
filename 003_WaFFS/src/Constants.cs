/*
 * Shared string constants: an appSettings key and file pattern for locating per-instance settings
 * files, and labels logged to show which source detected a file.
 */
namespace WaFFS
{
    public class Constants
    {
        #region AppSettings keys on the installed instance
        public const string WaFFSFolderInstance_Settings = "SettingsLocation_WatchedFolders";
        public const string WaFFSFolderInstance_Settings_SearchPattern = "*.xml";
        #endregion

        #region DetectedBy

        public const string ProcessedByFileSystemWatcher = "FileSystemWatcher";
        public const string ProcessedByTimer = "Timer";

        #endregion
    }
}
