/*
 * Loads the source table and connects the SharePoint destination that CreateDestination picks for
 * the DestinationType. It then passes the rows to DataRow_Process one by one in table order,
 * writes each outcome back through the source and counts it in ImportProgress. Report and RowFinal
 * are empty virtual hooks that a subclass overrides to publish progress and to act after each row.
 * A row's exception is logged and recorded, and the loop goes on. An exception while loading or
 * connecting leaves StartImport unhandled.
 */
using System;
using SPImportHelper.Logging;
using SPImportHelper.Report;
using SPImportHelper.Settings;

namespace SPImportHelper.Import
{
    /// <summary>
    /// Imports the rows of the source table that are marked Import into SharePoint, one row at a
    /// time, and marks each row Successful or Exception in the table.
    /// </summary>
    public class DataSetImportToSharePoint
    {
        protected DataSetImportSettings _DataSetImportSettings;
        protected ImportProgress _ImportProgress;
        protected OleDbDataSetSource _DataSetSource;
        protected SharePointDestination _SharePointDestination;
        /// <summary>
        /// Read once per row at the head of the loop, so a pause asked for during a row takes
        /// effect only after that row is recorded and reported.
        /// </summary>
        bool _Pause;

        public DataSetImportToSharePoint(DataSetImportSettings importsettings)
        {
            _DataSetImportSettings = importsettings;
        }

        /// <summary>
        /// Runs the import until every row is processed, or until the row during which
        /// PauseImport was called is finished.
        /// </summary>
        public void StartImport()
        {
            // Each call resets the flag and the counters and reloads the source, so a second
            // StartImport starts again from whatever rows Fill returns.
            _Pause = false;
            _ImportProgress = new ImportProgress();
            SetActivity(ImportProgress.Status.Loading, "Loading the source data set");
            _DataSetSource = new OleDbTableDataSetSource(_DataSetImportSettings.SourceDataSetSettings);
            _DataSetSource.Connect();
            _DataSetSource.Fill();
            // With zero rows the loop never runs, which also keeps the percentage below from
            // dividing by zero.
            _ImportProgress.TotalItems = _DataSetSource.DataTable.Rows.Count;

            SetActivity(ImportProgress.Status.Loading, "Connecting to " + _DataSetImportSettings.DestinationSharePointSettings.DestinationListSettings.DestinationWebUrlAbsolute);
            _SharePointDestination = CreateDestination();
            _SharePointDestination.Connect();

            for (int row = 0; row < _ImportProgress.TotalItems && !_Pause; row++)
            {
                try
                {
                    _SharePointDestination.DataRow_Process(_DataSetSource.DataTable.Rows[row]);
                    // SuccessfulRow is inside the try, so an exception from it is recorded like a
                    // failure of the row.
                    _DataSetSource.SuccessfulRow(row);
                    _ImportProgress.SuccessfulItems++;
                    SetActivity(ImportProgress.Status.Importing, string.Format("Row {0} imported", row + 1));
                }
                catch (Exception ex)
                {
                    ImportLogging.LogExceptionAsInformation(ex);
                    _DataSetSource.ExceptionRow(row, ex.Message);
                    _ImportProgress.ExceptionItems++;
                    SetActivity(ImportProgress.Status.Importing, string.Format("Row {0} failed: {1}", row + 1, ex.Message));
                }
                _ImportProgress.TotalProcessed++;
                // Multiplying before dividing keeps integer precision: 7 of 9 rows gives 700 / 9 =
                // 77.
                _ImportProgress.PercentageProcessed = _ImportProgress.TotalProcessed * 100 / _ImportProgress.TotalItems;
                Report();
                // Report sees the updated counters before RowFinal runs.
                RowFinal();
            }

            // A pause asked for during the last row still gives Paused: with 5 rows the activity
            // reads "5 of 5 rows processed".
            SetActivity(_Pause ? ImportProgress.Status.Paused : ImportProgress.Status.Completed, string.Format("{0} of {1} rows processed", _ImportProgress.TotalProcessed, _ImportProgress.TotalItems));
            Report();
        }

        /// <summary>
        /// Asks the import to stop after the current row; the rows left stay marked Import.
        /// </summary>
        public void PauseImport()
        {
            _Pause = true;
        }

        protected virtual void Report()
        {
        }

        protected virtual void RowFinal()
        {
        }

        protected virtual SharePointDestination CreateDestination()
        {
            DestinationSharePointSettings destination = _DataSetImportSettings.DestinationSharePointSettings;
            switch (_DataSetImportSettings.DestinationType)
            {
                case DestinationType.Document:
                    return new SharePointDocumentDestination(destination);
                case DestinationType.Folder:
                    return new SharePointFolderDestination(destination);
                case DestinationType.PublishingPage:
                    return new SharePointPublishingPageDestination(destination);
                case DestinationType.WikiPage:
                    return new SharePointWikiPageDestination(destination);
                // ListItem, and any value not listed above, gets the plain list-item destination.
                default:
                    return new SharePointDestination(destination);
            }
        }

        /// <summary>
        /// Only sets the fields and logs. In this class no Report call follows the Loading
        /// messages, so they reach only the log.
        /// </summary>
        void SetActivity(ImportProgress.Status status, string activity)
        {
            _ImportProgress.ImportStatus = status;
            _ImportProgress.Activity = activity;
            ImportLogging.LogInformationMessage(activity);
        }
    }
}
