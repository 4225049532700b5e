using System;
using System.Diagnostics;

namespace BRARETEC.Module.Core.Logging
{
    public static class Log
    {
        /// <summary>
        /// Writes the exception's message, and its stack trace when withStackTrace, to the trace
        /// listeners under the name of the place it was caught.
        /// </summary>
        public static void WriteException(string source, Exception ex, bool withStackTrace)
        {
            Trace.TraceError("{0}: {1}", source, withStackTrace ? ex.ToString() : ex.Message);
        }
    }
}
