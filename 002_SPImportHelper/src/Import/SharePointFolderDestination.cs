using System;

using Microsoft.SharePoint.Client;
using System.Data;
using SPImportHelper.Settings;

namespace SPImportHelper.Import
{
    /// <summary>
    /// This module will transfer the data from the datasource into the specified folder on SharePoint
    /// </summary>
    public class SharePointFolderDestination : SharePointDestination
    {
        private string _DestinationFolderName;

        public SharePointFolderDestination(DestinationSharePointSettings DestinationSharePointSettings) 
            : base(DestinationSharePointSettings)
        {
        }

        /// <summary>
        /// copy source columns in to the file/item properties on SharePoint
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Init(DataRow datarow)
        {
            // The base setup runs first, so the folder name is taken after the base class has
            // prepared the row.
            base.DataRow_Init(datarow);
            GetDestinationFolderName(datarow);
        }

        /// <summary>
        /// Create the item on SharePoint
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Add(DataRow datarow)
        {
            // Any batched requests are sent first, so a failure from an earlier step is raised
            // here rather than mixed into this row's folder creation.
            if (_ClientContext.HasPendingRequest) { _ClientContext.ExecuteQueryDefaultRetry(); }

            _ListItemCreationInformation = new ListItemCreationInformation();
            // The new item is a folder, not a file; LeafName gives its name and FolderUrl the
            // parent folder it is created in.
            _ListItemCreationInformation.UnderlyingObjectType = FileSystemObjectType.Folder;
            _ListItemCreationInformation.FolderUrl = _DestinationFolder.ServerRelativeUrl;
            _ListItemCreationInformation.LeafName = _DestinationFolderName;
            _ListItem = _List.AddItem(_ListItemCreationInformation);
        }

        /// <summary>
        /// override this method to choose a different destination folder name
        /// </summary>
        /// <param name="datarow"></param>
        /// <returns></returns>
        protected virtual void GetDestinationFolderName(DataRow datarow)
        {
            // The name is the DestinationFileName column's text, used as it stands; a DBNull value
            // gives an empty name.
            this._DestinationFolderName = datarow[_DestinationSharePointSettings.SourceColumns.DestinationFileName].ToString();
        }
    }
}
