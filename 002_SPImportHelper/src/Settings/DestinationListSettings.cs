namespace SPImportHelper.Settings
{
    /// <summary>
    /// The site, list and folder that items and files are imported into.
    /// </summary>
    public class DestinationListSettings
    {
        /// <summary>
        /// The absolute URL of the web, e.g. "http://server/sites/a".
        /// </summary>
        public string DestinationWebUrlAbsolute { get; set; }
        public string DestinationListName { get; set; }

        /// <summary>
        /// The server relative URL of the folder, e.g. "/sites/a/Docs".
        /// </summary>
        public string DestinationFolderUrlRelative { get; set; }
    }
}
