using System;

using Microsoft.SharePoint.Client;
using System.Data;
using SPImportHelper.Settings;
using SPImportHelper.Helper;

namespace SPImportHelper.Import
{
    /// <summary>
    /// Each row becomes a wiki page at the destination folder URL plus the row's file name. The
    /// page is checked out while it is filled in, then checked in and optionally published.
    /// </summary>
    public class SharePointWikiPageDestination : SharePointDestination
    {
        private string _DestinationFolderAndFileRelativeUrl;
        protected Microsoft.SharePoint.Client.File _File;

        public SharePointWikiPageDestination(DestinationSharePointSettings DestinationSharePointSettings)
            : base(DestinationSharePointSettings)
        {
        }

        /// <summary>
        /// copy source columns in to the file/item properties on SharePoint
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Init(DataRow datarow)
        {
            base.DataRow_Init(datarow);
            // This runs after the base setup because the URL is built from _DestinationFolder.
            GetDestinationFolderAndFileRelativeUrl(datarow);
        }

        /// <summary>
        /// Create the item on SharePoint
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Add(DataRow datarow)
        {
            if (_ClientContext.HasPendingRequest) { _ClientContext.ExecuteQueryDefaultRetry(); }
            
            //Create Item
            _DestinationFolder.Files.AddTemplateFile(_DestinationFolderAndFileRelativeUrl, TemplateFileType.WikiPage);

            //Get File and ListItem
            _File = _ClientContext.Web.GetFileByServerRelativeUrl(_DestinationFolderAndFileRelativeUrl);
            _ClientContext.Load(_File);
            // The file must exist on the server before it can be checked out, so the creation is
            // sent first.
            _ClientContext.ExecuteQueryDefaultRetry();
            // The page stays checked out until DataRow_Update checks it in.
            _File.CheckOut();
            _ListItem = _File.ListItemAllFields;
            _ClientContext.Load(_File);
            _ClientContext.Load(_ListItem);
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        /// <summary>
        /// Over ride to do nothing because content type is created by default by AddTemplateFile
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_SetContentType(DataRow datarow)
        {
            //do nothing because content type is created by default by AddTemplateFile
        }

        /// <summary>
        /// update and check in and publish
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Update(DataRow datarow)
        {
            _ListItem.Update();
            // An overwrite check-in replaces the current version instead of adding a new one.
            // Unlike the publishing page, check-in and publish go out in one request below.
            _File.CheckIn(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.CheckInComment), CheckinType.OverwriteCheckIn);

            if (DataHelper.GetBooleanOrFalse(datarow, _DestinationSharePointSettings.SourceColumns.Publish))
            {
                _File.Publish(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));

                if (_List.EnableModeration)
                {
                    _File.Approve(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));
                }
            }
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        /// <summary>
        /// override this method to choose a different destination folder name
        /// </summary>
        /// <param name="datarow"></param>
        protected virtual void GetDestinationFolderAndFileRelativeUrl(DataRow datarow)
        {
            this._DestinationFolderAndFileRelativeUrl =
                String.Format("{0}{1}", UrlHelper.EnsureTrailingSlash(_DestinationFolder.ServerRelativeUrl), 
                    datarow[_DestinationSharePointSettings.SourceColumns.DestinationFileName].ToString()
                    );
        }

    }
}
