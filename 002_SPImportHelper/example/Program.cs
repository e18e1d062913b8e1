/*
 * Deserializes DataSetImportSettings from the one file named on the command line, wraps a
 * DataSetImportToSharePoint_Worker around a BackgroundWorker, and blocks the main thread on an
 * event until the worker completes. Progress reports, completion and Ctrl+C each reach the program
 * through an event. The synchronization context set before the start decides which thread the
 * report and completion handlers run on. The exit code is 2 for wrong usage, 1 when the import
 * threw, and 0 otherwise.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using SPImportHelper.Import;
using SPImportHelper.Report;
using SPImportHelper.Settings;

namespace Example
{
    /// <summary>
    /// Imports a data set into SharePoint as a desktop caller does: the worker runs in a
    /// BackgroundWorker, each progress report is printed, and Ctrl+C pauses after the current row.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe <DataSetImportSettings file>");
                return 2;
            }

            DataSetImportSettings settings;
            using (FileStream fs = File.OpenRead(args[0]))
                settings = (DataSetImportSettings)new XmlSerializer(typeof(DataSetImportSettings)).Deserialize(fs);

            BackgroundWorker backgroundworker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            DataSetImportToSharePoint_Worker worker = new DataSetImportToSharePoint_Worker(settings, backgroundworker);
            ManualResetEvent finished = new ManualResetEvent(false);
            Exception failure = null;

            // DoWork runs on a pool thread. An exception out of StartImport is caught by
            // BackgroundWorker and arrives as e.Error in RunWorkerCompleted, so it does not end
            // the process.
            backgroundworker.DoWork += (sender, e) => worker.StartImport();
            backgroundworker.ProgressChanged += (sender, e) =>
            {
                // The worker must pass an ImportProgress as the user state of every report; any
                // other user state makes this cast throw.
                ImportProgress progress = (ImportProgress)e.UserState;
                Console.WriteLine("{0,3}% {1}/{2} processed, {3} successful, {4} exceptions - {5}: {6}", e.ProgressPercentage, progress.TotalProcessed,
                    progress.TotalItems, progress.SuccessfulItems, progress.ExceptionItems, progress.ImportStatus, progress.Activity);
            };
            backgroundworker.RunWorkerCompleted += (sender, e) =>
            {
                // failure is assigned before the event is set, so the main thread sees it as soon
                // as WaitOne returns.
                failure = e.Error;
                finished.Set();
            };
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps Ctrl+C from ending the process, so the request reaches the
                // worker and Main still returns its exit code.
                e.Cancel = true;
                Console.WriteLine("Pausing after the current row");
                backgroundworker.CancelAsync();
            };

            // BackgroundWorker captures the current context when RunWorkerAsync is called, so this
            // line must come first. Without it, a console program posts the reports to the thread
            // pool, where they may print out of order or at the same time.
            SynchronizationContext.SetSynchronizationContext(new InOrderSynchronizationContext());
            backgroundworker.RunWorkerAsync();
            finished.WaitOne();
            if (failure != null)
            {
                Console.Error.WriteLine("The import failed: {0}", failure.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Hands the worker's reports on one after another, in the order they were made, as a
        /// desktop program's UI thread does.
        /// </summary>
        class InOrderSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                // The callback runs on the posting thread before Post returns, so the worker waits
                // for each line to print. The lock keeps callbacks from different threads from
                // overlapping.
                lock (this)
                    d(state);
            }
        }
    }
}
