namespace SPImportHelper.Settings
{
    /// <summary>
    /// The names of the source columns that steer the import of a row; an empty name means the
    /// data set has no such column.
    /// </summary>
    public class SourceColumns
    {
        public string DestinationSubFolder { get; set; } = string.Empty;
        public string DestinationFileName { get; set; }
        public string SourceFileNameAndPath { get; set; }
        public string CheckInComment { get; set; }
        public string Publish { get; set; }
        public string PublishComment { get; set; }
        public string PageLayoutASPXName { get; set; }
        public string ContentType { get; set; }
    }
}
