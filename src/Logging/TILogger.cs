using System.Diagnostics;

namespace CyleNia.Logging
{
    /// <summary>The library's log: warnings go to the trace listeners.</summary>
    public static class TILogger
    {
        public static void Warning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
