using System;
using System.Linq;

using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using System.Data;
using SPImportHelper.Settings;
using SPImportHelper.Helper;

namespace SPImportHelper.Import
{
    /// <summary>
    /// This sharepoint publishing page will transfer the data from the datasource into the root of the publishing 
    /// pages folder on SharePoint as a publishing page
    /// </summary>
    public class SharePointPublishingPageDestination : SharePointDestination
    {
        private string _DestinationFolderName;

        //Publishing Fields
        private PublishingWeb _PublishingWeb = null;
        private PublishingPageInformation _PublishingPageInformation = null;
        private PublishingPage _PublishingPage = null;
        private Microsoft.SharePoint.Client.File _File = null;

        public SharePointPublishingPageDestination(DestinationSharePointSettings DestinationSharePointSettings) 
            : base(DestinationSharePointSettings)
        {
        }

        /// <summary>
        /// Call overridden method from SharePointDestination and then get the publishing web for this web.
        /// </summary>
        protected override void GetContext()
        {
            base.GetContext();
            // The publishing web wraps the current web, so it is fetched only after the base class
            // has set up the context.
            _PublishingWeb = PublishingWeb.GetPublishingWeb(_ClientContext, _ClientContext.Web);
        }

        /// <summary>
        /// Create the publishing page on SharePoint
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Add(DataRow datarow)
        {
            // Any batched requests are sent first, so a failure from an earlier step is raised
            // here rather than during the page lookup.
            if (_ClientContext.HasPendingRequest) { _ClientContext.ExecuteQueryDefaultRetry(); }

            string pageLayoutASPXName = DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PageLayoutASPXName);
            
            // An empty or missing layout column falls back to the default layout name below.
            if (pageLayoutASPXName == String.Empty)
            {
                pageLayoutASPXName = "ArticleLeft.aspx";
            }

            // Page layouts are looked up in the root web's master page gallery, not the current
            // web. For example, a root of "/sites/a" gives
            // "/sites/a/_catalogs/masterpage/ArticleLeft.aspx".
            string pageLayoutFileRelativeUrl = string.Format("{0}_catalogs/masterpage/{1}", UrlHelper.EnsureTrailingSlash(_RootWeb.ServerRelativeUrl), pageLayoutASPXName);

            Microsoft.SharePoint.Client.File pageLayoutFile = _RootWeb.GetFileByServerRelativeUrl(pageLayoutFileRelativeUrl);
            ListItem pageLayoutListItem = pageLayoutFile.ListItemAllFields;
            _ClientContext.Load(pageLayoutFile);
            _ClientContext.Load(pageLayoutListItem);
            // The layout's list item must be loaded before it can be handed to AddPublishingPage;
            // a wrong layout name fails at this call.
            _ClientContext.ExecuteQueryDefaultRetry();
            
            _PublishingPageInformation = new PublishingPageInformation();
            // The page name comes straight from the DestinationFileName column; no ".aspx" suffix
            // is added here.
            _PublishingPageInformation.Name = datarow[_DestinationSharePointSettings.SourceColumns.DestinationFileName].ToString();
            _PublishingPageInformation.PageLayoutListItem = pageLayoutListItem;

            _PublishingPage = _PublishingWeb.AddPublishingPage(_PublishingPageInformation);
            _ListItem = _PublishingPage.ListItem;
            _File = _ListItem.File;
        }

        /// <summary>
        /// Over ride to do nothing because content type is created by default by Add-PublishingPage
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_SetContentType(DataRow datarow)
        {
            //do nothing because content type is created by default by Add-PublishingPage
        }

        /// <summary>
        /// update and check in and publish
        /// </summary>
        /// <param name="datarow"></param>
        protected override void DataRow_Update(DataRow datarow)
        {
            _ListItem.Update();
            // A minor check-in leaves a draft version. Publish below then raises it to a major
            // version only when the row asks for it.
            _File.CheckIn(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.CheckInComment), CheckinType.MinorCheckIn);
            // The check-in is sent on its own before publishing, because publishing needs a
            // checked-in file.
            _ClientContext.ExecuteQueryDefaultRetry();

            if (DataHelper.GetBooleanOrFalse(datarow, _DestinationSharePointSettings.SourceColumns.Publish))
            {
                _File.Publish(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));
                // Approval is only sent when the list requires content approval; otherwise a
                // published page is already visible.
                if (_List.EnableModeration)
                {
                    _File.Approve(DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));
                }
            }
            // The publish and approve calls are sent here; when Publish is false this sends
            // nothing new.
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        /// <summary>
        /// override this method to choose a different destination folder name
        /// </summary>
        /// <param name="datarow"></param>
        /// <returns></returns>
        protected virtual void GetDestinationFolderName(DataRow datarow)
        {
            this._DestinationFolderName = datarow[_DestinationSharePointSettings.SourceColumns.DestinationFileName].ToString();
        }
    }
}
