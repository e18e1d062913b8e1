namespace SPImportHelper.Settings
{
    /// <summary>
    /// Where single files from disk are imported to.
    /// </summary>
    public class FileSystemImportSettings
    {
        public SourceFileSettings SourceFileSettings { get; set; } = new SourceFileSettings();
        public DestinationListSettings DestinationListSettings { get; set; } = new DestinationListSettings();
        public AuthenticationSettings AuthenticationSettings { get; set; } = new AuthenticationSettings();
    }
}
