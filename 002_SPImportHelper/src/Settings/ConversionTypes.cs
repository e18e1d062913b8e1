namespace SPImportHelper.Settings
{
  /// <summary>
  /// Types of supported value conversions.
  /// </summary>
  public enum ConversionTypes
  {
    /// <summary>
    /// No conversion type is defined.
    /// </summary>
    None = 0x00,

    /// <summary>
    /// Content type (name to Guid) conversion.
    /// </summary>
    ContentType = 0x01,

    /// <summary>
    /// String conversion (culture) is requested.
    /// </summary>
    String = 0x02,

    /// <summary>
    /// The specific string to DateTime conversion is requested.
    /// </summary>
    DateTimeAsString = 0x03,

    /// <summary>
    /// The managed meta data adding is requested.
    /// </summary>
    ManagedMetaDataAutoAdd = 0x04,

    /// <summary>
    /// Lookup field where a term "Label" is specified instead of the id.
    /// </summary>
    Lookup = 0x05
  }
}
