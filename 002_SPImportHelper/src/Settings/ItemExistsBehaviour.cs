namespace SPImportHelper.Settings
{
    /// <summary>
    /// What a document import does with a file that already exists at the destination.
    /// </summary>
    public enum ItemExistsBehaviour
    {
        /// <summary>
        /// The existing file is kept and the row fails.
        /// </summary>
        Keep = 0x00,

        /// <summary>
        /// The existing file is replaced.
        /// </summary>
        Overwrite = 0x01
    }
}
