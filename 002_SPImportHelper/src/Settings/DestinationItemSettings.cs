using System.Collections.Generic;

namespace SPImportHelper.Settings
{
    /// <summary>
    /// Which source columns set which fields, and what happens to a file that already exists.
    /// </summary>
    public class DestinationItemSettings
    {
        public List<ImportMapping> ImportMappings { get; set; } = new List<ImportMapping>();
        public ItemExistsBehaviour ItemExistsBehaviour { get; set; }
    }
}
