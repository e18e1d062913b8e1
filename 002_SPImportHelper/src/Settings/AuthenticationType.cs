namespace SPImportHelper.Settings
{
  /// <summary>
  /// Types of supported authentication.
  /// </summary>
  public enum AuthenticationType
  {
    /// <summary>
    /// Default authentication (is [NTLM, Kerberos]).
    /// </summary>
    Current = 0x00,

    /// <summary>
    /// Specified credentials.
    /// </summary>
    Specified = 0x01,

    /// <summary>
    /// Forms based authentication (FBA).
    /// </summary>
    Forms = 0x02,

    /// <summary>
    /// Authentication of Office365 Api.
    /// </summary>
    Office365 = 0x03
  }
}
