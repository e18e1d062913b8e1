/*
 * Holds the counters and status of a running import as public mutable fields. GetCopy produces a
 * snapshot of them for readers that must not see later updates.
 */
namespace SPImportHelper.Report
{
    public class ImportProgress
    {
        public enum Status
        {
            New,
            Loading,
            Importing,
            Paused,
            Completed
        }

        public int TotalItems = 0;
        public int PercentageProcessed = 0;
        public int TotalProcessed = 0;
        public int ExceptionItems = 0;
        public int SuccessfulItems = 0;
        public string Activity = "";
        public int ActivityLevel = 0;
        public Status ImportStatus = Status.New;

        /// <summary>
        /// Every field is a value type or a string, so copying each one gives a copy that shares no
        /// mutable state with the original.
        /// </summary>
        public ImportProgress GetCopy()
        {
            ImportProgress copy = new ImportProgress();
            copy.TotalItems = this.TotalItems;
            copy.PercentageProcessed = this.PercentageProcessed;
            copy.TotalProcessed = this.TotalProcessed;
            copy.ExceptionItems = this.ExceptionItems;
            copy.SuccessfulItems = this.SuccessfulItems;
            copy.Activity = this.Activity;
            copy.ActivityLevel = this.ActivityLevel;
            copy.ImportStatus = this.ImportStatus;
            return copy;
        }
    }
}
