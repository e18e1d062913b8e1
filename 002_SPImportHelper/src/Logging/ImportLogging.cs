using System;
using System.Diagnostics;

namespace SPImportHelper.Logging
{
    public static class ImportLogging
    {
        /// <summary>
        /// SourceLevels.All lets every event through this source; the configured listeners decide
        /// what is kept.
        /// </summary>
        internal static TraceSource tracesource = new TraceSource("SPImportHelper", System.Diagnostics.SourceLevels.All);
        internal static void LogInformationMessage(string strMessage)
        {
           tracesource.TraceEvent(TraceEventType.Information, 0, strMessage);
        }

        internal static void LogErrorMessage(string strMessage)
        {
            tracesource.TraceEvent(TraceEventType.Error, 0, strMessage);
        }

        /// <summary>
        /// Logging Exceptions as information as processing might continue
        /// Example E.G> Any Actual database, Web or File server Exception
        /// </summary>
        /// <param name="exception"></param>
        internal static void LogExceptionAsInformation(Exception exception)
        {
           // Traced at Information level because processing may go on after the exception; the
           // inner exception is written using its ToString.
           tracesource.TraceEvent(TraceEventType.Information, 0, "Exception  message: {0} : Inner exception {1} : Stack Trace {2} ", exception.Message, exception.InnerException, exception.StackTrace);
        }
    }
}
