using System.Xml.Serialization;

namespace SPImportHelper.Settings
{
    /// <summary>
    /// Sets the destination field from the source column; the kind of mapping says how the value
    /// is converted.
    /// </summary>
    [XmlInclude(typeof(ImportMapping_String)), XmlInclude(typeof(ImportMapping_DateTimeFromString)), XmlInclude(typeof(ImportMapping_Native))]
    [XmlInclude(typeof(ImportMapping_Lookup)), XmlInclude(typeof(ImportMapping_User)), XmlInclude(typeof(ImportMapping_ManagedMetaDataCSOM))]
    [XmlInclude(typeof(ImportMapping_ManagedMetaDataAutoAdd)), XmlInclude(typeof(ImportMapping_ManagedMetaDataAutoAddCSOM))]
    public class ImportMapping
    {
        public string SourceColumn { get; set; }
        public string DestinationField { get; set; }
    }

    public class ImportMapping_String : ImportMapping { }

    /// <summary>
    /// The text is parsed with ConversionMask in the culture named by Culture, e.g. "de-DE".
    /// </summary>
    public class ImportMapping_DateTimeFromString : ImportMapping
    {
        public string Culture { get; set; }
        public string ConversionMask { get; set; }
    }

    public class ImportMapping_Native : ImportMapping { }

    /// <summary>
    /// The text names the item of LookupList whose LookupField holds it.
    /// </summary>
    public class ImportMapping_Lookup : ImportMapping
    {
        public string LookupList { get; set; }
        public string LookupField { get; set; }
    }

    public class ImportMapping_User : ImportMapping { }

    public class ImportMapping_ManagedMetaDataCSOM : ImportMapping { }

    public class ImportMapping_ManagedMetaDataAutoAdd : ImportMapping { }

    public class ImportMapping_ManagedMetaDataAutoAddCSOM : ImportMapping { }
}
