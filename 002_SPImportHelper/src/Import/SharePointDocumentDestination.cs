/*
 * Imports one local file per data row into a SharePoint document library, using the row handling
 * of SharePointDestination. For each row, DataRow_Init builds the destination server-relative URL
 * and the local FileInfo. DataRow_Add uploads the file with SaveBinaryDirect, checks it out, loads
 * its list item and stamps the local creation and write times on it. DataRow_Update then saves the
 * list item and checks the file in, and it may also publish and approve the file. The fields carry
 * the current row's file, list item and URL from one of these steps to the next.
 */
using Microsoft.SharePoint.Client;
using SPImportHelper.Helper;
using SPImportHelper.Settings;
using System.Data;

using System.IO;

namespace SPImportHelper.Import
{
    /// <summary>
    /// A special SharePoint Destination for handling Documents
    /// </summary>
    public class SharePointDocumentDestination : SharePointDestination
    {
        protected Microsoft.SharePoint.Client.File _File;
        protected FileInfo _FileInfo;
        protected FileCreationInformation _FileCreationInformation;
        bool _DestinationFileExists;
        /// <summary>
        /// This is the target folder's URL joined to the destination file name. Both the upload and
        /// the file lookup use it.
        /// </summary>
        protected string _DestinationFolderAndFileRelativeUrl;

        public SharePointDocumentDestination(SPImportHelper.Settings.DestinationSharePointSettings DestinationSharePointSettings)
            : base(DestinationSharePointSettings)
        {
        }

        protected override void DataRow_Init(DataRow datarow)
        {
            // The base initialisation runs first, and then the URL and FileInfo that DataRow_Add
            // will need are computed.
            base.DataRow_Init(datarow);
            GetDestinationFolderAndFileRelativeUrl(datarow);
            GetFileInfo(datarow);
        }

        /// <summary>
        /// Add a document with SaveBinaryDirect
        /// </summary>
        protected override void DataRow_Add(DataRow datarow)
        {
            DataRow_Add_SaveBinaryDirect(datarow);

            // These values stay on the client until DataRow_Update calls _ListItem.Update and runs
            // the query.
            _ListItem["Created"] = _FileInfo.CreationTime;
            _ListItem["Modified"] = _FileInfo.LastWriteTime;
        }

        /// <summary>
        /// Adds a Document with FileCreationInformation
        /// </summary>
        /// <param name="datarow"></param>
        private void DataRow_Add_FileCreationInformation(DataRow datarow)
        {
            _FileCreationInformation = new FileCreationInformation();
            _FileCreationInformation.Url = _FileInfo.Name;
            _FileCreationInformation.Content = System.IO.File.ReadAllBytes(_FileInfo.FullName);
            _File = _List.RootFolder.Files.Add(_FileCreationInformation);
            _File.CheckOut();
            _ListItem = _File.ListItemAllFields;
        }

        /// <summary>
        /// Adds a Document with SaveBinaryDirect
        /// </summary>
        /// <param name="datarow"></param>
        private void DataRow_Add_SaveBinaryDirect(DataRow datarow)
        {
            //Execute pending requests
            if (_ClientContext.HasPendingRequest)
            {
                // SaveBinaryDirect sends its own request outside the queued batch, so any queued
                // operations are run first.
                _ClientContext.ExecuteQueryDefaultRetry();
            }

            using (FileStream fs = _FileInfo.OpenRead())
            {
                // An existing file is replaced only when ItemExistsBehaviour is Overwrite.
                Microsoft.SharePoint.Client.File.SaveBinaryDirect(_ClientContext, _DestinationFolderAndFileRelativeUrl, fs, _DestinationSharePointSettings.DestinationItemSettings.ItemExistsBehaviour == ItemExistsBehaviour.Overwrite);
                fs.Close();
            }
            _File = _ClientContext.Web.GetFileByServerRelativeUrl(_DestinationFolderAndFileRelativeUrl);
            _ClientContext.Load(_File);
            // The file must be loaded before CheckOutType can be read. It is checked out only if
            // it is not already checked out.
            _ClientContext.ExecuteQueryDefaultRetry();
            if (_File.CheckOutType == CheckOutType.None)
            {
                _File.CheckOut();
            }


            _ListItem = _File.ListItemAllFields;
            _ClientContext.Load(_File);
            _ClientContext.Load(_ListItem);
            // This loads the list item so that later field assignments apply to the uploaded
            // file's item.
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        protected override void DataRow_Update(DataRow datarow)
        {
            _ListItem.Update();
            // The field changes, the check-in, the publish and the approval are all queued and
            // then sent together by the single ExecuteQueryDefaultRetry call at the end.
            _File.CheckIn(SPImportHelper.Helper.DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.CheckInComment), CheckinType.OverwriteCheckIn);
            // Publishing happens only when the row's Publish value, as read by GetBooleanOrTrue,
            // is true and the list keeps minor versions. Approval is added only when the list also
            // uses moderation.
            if (DataHelper.GetBooleanOrTrue(datarow, _DestinationSharePointSettings.SourceColumns.Publish) && _List.EnableMinorVersions)
            {
                _File.Publish(SPImportHelper.Helper.DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));
                if (_List.EnableModeration)
                {
                    _File.Approve(SPImportHelper.Helper.DataHelper.GetStringOrEmpty(datarow, _DestinationSharePointSettings.SourceColumns.PublishComment));
                }
            }
            _ClientContext.ExecuteQueryDefaultRetry();
        }

        private void GetDestinationFileExists()
        {
            _DestinationFileExists = false;

            try
            {
                _File = _ClientContext.Web.GetFileByServerRelativeUrl(_DestinationFolderAndFileRelativeUrl);
                _ClientContext.ExecuteQueryDefaultRetry();
                if (_File.Exists)
                {
                    _DestinationFileExists = true;
                }
            }
            catch
            {
                _DestinationFileExists = false;
            }
        }

        protected virtual void GetDestinationFolderAndFileRelativeUrl(DataRow datarow)
        {
            // For example, if the folder URL yields "/Docs/" and the row names "a.pdf", the result
            // is "/Docs/a.pdf".
            _DestinationFolderAndFileRelativeUrl = string.Format("{0}{1}", Helper.UrlHelper.EnsureTrailingSlash(_DestinationFolder.ServerRelativeUrl), datarow[_DestinationSharePointSettings.SourceColumns.DestinationFileName].ToString());
        }

        protected virtual void GetFileInfo(DataRow datarow)
        {
            // The FileInfo constructor does not check that the path exists. A missing file shows
            // up later, when OpenRead is called.
            _FileInfo = new FileInfo(datarow[_DestinationSharePointSettings.SourceColumns.SourceFileNameAndPath].ToString());
        }
    }
}
