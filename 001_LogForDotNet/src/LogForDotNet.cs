/*
 * Sends informational and error messages as events through one shared trace source, whose
 * listeners decide where they end up.
 */
using System.Linq;
using System.Diagnostics;

namespace LogForDotNet
{
    public static class LogForDotNet
    {
        /// <summary>
        /// SourceLevels.All lets both Information and Error events pass this source's filter.
        /// </summary>
        public static TraceSource tracesource = new TraceSource("WaFFS", SourceLevels.All);

        public static void LogInformationMessage(string strMessage)
        {
            // The event id is always 0, so only the event type tells the two kinds apart.
            tracesource.TraceEvent(TraceEventType.Information, 0, strMessage);
        }

        public static void LogErrorMessage(string strMessage)
        {
            tracesource.TraceEvent(TraceEventType.Error, 0, strMessage);
        }
    }
}
