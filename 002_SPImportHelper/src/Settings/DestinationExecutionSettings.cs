namespace SPImportHelper.Settings
{
    public class DestinationExecutionSettings
    {
        /// <summary>
        /// Pause after each row, in milliseconds.
        /// </summary>
        public int PerItemImportThrottle { get; set; }
    }
}
