using System.Collections.Generic;

namespace SPImportHelper.Settings
{
    public class SourceFileSettings
    {
        /// <summary>
        /// File names, e.g. "Thumbs.db", that are never imported.
        /// </summary>
        public List<string> ExcludedFileNames { get; set; } = new List<string>();
    }
}
