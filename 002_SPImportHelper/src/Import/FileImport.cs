/*
 * Uploads one local file into the configured SharePoint destination folder under its local file
 * name, unless that name is excluded. Each call opens its own ClientContext for the destination
 * web and applies the configured authentication. It then streams the file with SaveBinaryDirect
 * and disposes the context afterwards.
 */
using System;
using SPImportHelper.Logging;

using System.IO;
using Microsoft.SharePoint.Client;
using SPImportHelper.Settings;
using SPImportHelper.Helper;

namespace SPImportHelper.Import
{
    public static class FileImport
    {
        /// <summary>
        /// Copy a file from the local file system to the destination as configured.
        /// </summary>
        public static void SingleFileImport(FileSystemImportSettings _FileSystemImportSettings, FileInfo _FileInfo)
        {
            // The check uses the bare file name, not the path. An excluded file returns silently,
            // before any context is created.
            if (!_FileSystemImportSettings.SourceFileSettings.ExcludedFileNames.Contains(_FileInfo.Name))
            {
                ClientContext clientContext = new ClientContext(_FileSystemImportSettings.DestinationListSettings.DestinationWebUrlAbsolute);
                try
                {
                    clientContext.AuthenticationSettings(_FileSystemImportSettings.AuthenticationSettings);
                    // Sends any request already queued on the context before the upload, which
                    // SaveBinaryDirect performs outside the context's request batch.
                    if (clientContext.HasPendingRequest) { clientContext.ExecuteQueryDefaultRetry(); }

                    // The target is the destination folder URL, passed through
                    // EnsureTrailingSlash, with the local file name appended unchanged.
                    string destinationFileUrlRelative = String.Format(@"{0}{1}", UrlHelper.EnsureTrailingSlash(_FileSystemImportSettings.DestinationListSettings.DestinationFolderUrlRelative), _FileInfo.Name);
                    using (FileStream fileStream = _FileInfo.OpenRead())
                    {
                        // The false argument means an existing file at the same URL is not
                        // overwritten.
                        Microsoft.SharePoint.Client.File.SaveBinaryDirect(clientContext, destinationFileUrlRelative, fileStream, false);
                        fileStream.Close();
                    }
                }
                finally
                {
                    // A new context is created and disposed for every file, whether or not it
                    // was imported.
                    clientContext.Dispose();
                }
            }
        }
    }
}
