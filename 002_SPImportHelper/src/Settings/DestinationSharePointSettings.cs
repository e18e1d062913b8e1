namespace SPImportHelper.Settings
{
    /// <summary>
    /// Where and how the rows of a data set are imported into SharePoint.
    /// </summary>
    public class DestinationSharePointSettings
    {
        public DestinationListSettings DestinationListSettings { get; set; } = new DestinationListSettings();
        public AuthenticationSettings AuthenticationSettings { get; set; } = new AuthenticationSettings();
        public DestinationItemSettings DestinationItemSettings { get; set; } = new DestinationItemSettings();
        public DestinationExecutionSettings DestinationExecutionSettings { get; set; } = new DestinationExecutionSettings();
        public SourceColumns SourceColumns { get; set; } = new SourceColumns();
    }
}
