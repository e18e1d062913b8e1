namespace SPImportHelperInternal
{
    /// <summary>
    /// Claims sign-in for SharePoint Online; SharePointDestination holds a field of this type.
    /// </summary>
    public class MsOnlineClaimsHelper
    {
    }
}
