namespace SPImportHelper.Import
{
    /// <summary>
    /// The values of a source row's ImportStatus column.
    /// </summary>
    public enum RowStatus
    {
        Import,
        Successful,
        Exception
    }
}
