/*
 * Collects trace events in memory and checks that the WaFFS logger and the data-set import write
 * to their trace sources. RecordingListener turns each TraceEvent into a "source|type|message"
 * string in a static list that the tests search.
 */
using System.Collections.Generic;
using System.Diagnostics;
using SPImportHelper.Import;
using SPImportHelper.Settings;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Keeps every event that reaches it; named in the tests' App.config for both trace sources.
    /// </summary>
    public class RecordingListener : TraceListener
    {
        /// <summary>
        /// Static, shared by all tests and never cleared, so the tests only check that an entry is
        /// present; every access locks the list.
        /// </summary>
        public static readonly List<string> Events = new List<string>();

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            lock (Events) Events.Add(string.Format("{0}|{1}|{2}", source, eventType, message));
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Formats first, so formatted events are recorded like plain ones.
            TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
        }

        /// <summary>
        /// Write and WriteLine are dropped, so only events raised through TraceEvent are recorded.
        /// </summary>
        public override void Write(string message) { }
        public override void WriteLine(string message) { }
    }

    public class LoggingTests
    {
        [Fact]
        public void ErrorMessageReachesTheWaFFSListenersAtErrorLevel()
        {
            LogForDotNet.LogForDotNet.LogErrorMessage("disk full");

            lock (RecordingListener.Events)
                Assert.Contains("WaFFS|Error|disk full", RecordingListener.Events);
        }

        [Fact]
        public void ImportMessagesReachTheSPImportHelperListeners()
        {
            TestSite.Copy();
            // A table with only a Title column and no rows; the import must still log that it is
            // loading the source data set.
            string table = TestSite.Table(new[] { "Title" });

            new DataSetImportToSharePoint(TestSite.Settings(table, DestinationType.ListItem, "Contacts", "/sites/import/Lists/Contacts")).StartImport();

            lock (RecordingListener.Events)
                Assert.Contains("SPImportHelper|Information|Loading the source data set", RecordingListener.Events);
        }
    }
}
