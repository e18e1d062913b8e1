namespace SPImportHelper.Settings
{
    /// <summary>
    /// A data set import: the source table, the destination and what each row becomes.
    /// </summary>
    public class DataSetImportSettings
    {
        public SourceDataSetSettings SourceDataSetSettings { get; set; } = new SourceDataSetSettings();
        public DestinationSharePointSettings DestinationSharePointSettings { get; set; } = new DestinationSharePointSettings();
        public DestinationType DestinationType { get; set; }
    }
}
