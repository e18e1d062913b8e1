namespace SPImportHelper.Settings
{
    public class SourceDataSetSettings
    {
        public OleDbSourceDataSetSettings OleDbSourceDataSetSettings { get; set; } = new OleDbSourceDataSetSettings();
        public OleDbTableSourceDataSetSettings OleDbTableSourceDataSetSettings { get; set; } = new OleDbTableSourceDataSetSettings();
    }

    public class OleDbSourceDataSetSettings
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// The table needs the columns ImportKey, ImportStatus and Exception beside its data.
    /// </summary>
    public class OleDbTableSourceDataSetSettings
    {
        public string TableName { get; set; }
    }
}
