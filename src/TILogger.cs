using System;
using System.Diagnostics;

namespace CyleNia.Logging
{
    /// <summary>
    /// Writes one line per event to System.Diagnostics.Trace.
    /// </summary>
    public static class TILogger
    {
        public static void Warning(string message, string details)
        {
            Trace.WriteLine("Warning: " + message + " " + details);
        }

        public static void Error(string message, Exception exception, string details)
        {
            Trace.WriteLine("Error: " + message + " (" + exception?.GetType().Name + ") " + details);
        }
    }

    /// <summary>
    /// Facts about this process's session that a log reader wants.
    /// </summary>
    public static class TIUserSession
    {
        public static string ConnectionType { get; set; }
    }
}
