/*
 * Runs the dataset import under a BackgroundWorker. Each progress report is also forwarded to the
 * worker, and after each row a pending cancellation request pauses the import.
 */
using Microsoft.SharePoint.Client;
using System.Data.Common;
using SPImportHelper.Report;
using SPImportHelper.Helper;
using SPImportHelper.Settings;
using System.ComponentModel;

namespace SPImportHelper.Import
{
    public class DataSetImportToSharePoint_Worker : DataSetImportToSharePoint
    {
        BackgroundWorker _backgroundworker = null;
        public DataSetImportToSharePoint_Worker(DataSetImportSettings importsettings, BackgroundWorker backgroundworker)
            : base(importsettings)
        {
            _backgroundworker = backgroundworker;
        }

        protected override void Report()
        {
            base.Report();
            // The worker receives a field-by-field copy rather than the live progress object, so
            // the handler reading it does not see values change while the import keeps updating
            // them.
            _backgroundworker.ReportProgress(_ImportProgress.PercentageProcessed, _ImportProgress.GetCopy());
        }

        /// <summary>
        /// Called after each row; pauses the import when cancellation is pending.
        /// </summary>
        protected override void RowFinal()
        {
            base.RowFinal();
            if (_backgroundworker.CancellationPending)
            {
                // Cancellation is checked only here, after the base row handling, so a row is
                // never cut off halfway.
                PauseImport();
            }
        }
    }
}
