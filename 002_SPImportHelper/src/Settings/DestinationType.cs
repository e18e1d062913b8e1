namespace SPImportHelper.Settings
{
    /// <summary>
    /// What each row of a data set becomes.
    /// </summary>
    public enum DestinationType
    {
        ListItem = 0x00,
        Document = 0x01,
        Folder = 0x02,
        PublishingPage = 0x03,
        WikiPage = 0x04
    }
}
