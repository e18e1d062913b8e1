using Microsoft.SharePoint.Client;

namespace SPImportHelper.Helper
{
    public static class MetaDataHelper
    {
        /// <summary>
        /// The id of the item of the looked-up list whose lookup field holds the text, or 0 where
        /// none does.
        /// </summary>
        public static int GetIDfor_Lookup(ClientContext clientContext, Settings.ImportMapping_Lookup importmapping, string text)
        {
            var items = clientContext.Web.Lists.GetByTitle(importmapping.LookupList).GetItems(CamlQuery.CreateAllItemsQuery());
            clientContext.Load(items);
            clientContext.ExecuteQueryDefaultRetry();

            foreach (ListItem item in items)
            {
                if (string.Equals(string.Format("{0}", item[importmapping.LookupField]), text))
                    return item.Id;
            }
            return 0;
        }
    }
}
