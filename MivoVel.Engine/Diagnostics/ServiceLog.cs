/*
 * Appends timestamped text lines to a log file in the logs directory. OpenLog picks a new file
 * name from the current time and enables logging. CloseLog disables it, and entries written while
 * it is closed are dropped. All writers share one lock, so lines from different threads are not
 * interleaved, and each entry is retried a few times before it is given up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using MivoVel.Engine.Utilities;


namespace MivoVel.Engine.Diagnostics
{
    /// <summary>
    /// A logging utility for the MivoVel Service.
    /// </summary>
    public static class ServiceLog
    {
        //Static data.
        private static string sCurrentLog = string.Empty;
        /// <summary>
        /// Guards the file appends only; the path and the flag are read and set without it.
        /// </summary>
        static private object logLock = new object();
        static bool bLogAvailable = false;

        public static void OpenLog()
        {
            DirectoryInfo logDir = InstallEnvironment.GetLogsDirectory();
            string sLogPath = logDir.FullName + Path.DirectorySeparatorChar +
                String.Format("MivoVelSvcLog_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
            // Only the path is stored; the file itself is created by the first append.
            sCurrentLog = sLogPath;
            bLogAvailable = true;
        }

        public static void CloseLog()
        {
            sCurrentLog = string.Empty;
            bLogAvailable = false;
        }

        /// <summary>
        /// Outputs text to the log when in debug mode.
        /// </summary>
        /// <param name="sender">The object that initiated the log call. (ie "this")</param>
        /// <param name="type">The event type.</param>
        /// <param name="text">The text to log.</param>
        public static void ConditionalLog(Object sender, EventLogEntryType type, string text)
        {
            // Drops the entry unless AppSettings.Debug is set.
            if(AppSettings.Debug)
            {
                OutputLogEntry(sender, type, text);
            }
        }

        /// <summary>
        /// Outputs text to the log.
        /// </summary>
        /// <param name="sender">The object that initiated the log call. (ie "this")</param>
        /// <param name="type">The event type.</param>
        /// <param name="text">The text to log.</param>
        public static void Log(Object sender, EventLogEntryType type, string text)
        {
            OutputLogEntry(sender, type, text);
        }

        public static void LogWithStack(Object sender, EventLogEntryType type, string text)
        {
            StackTrace stackTrace = new StackTrace();           // get call stack
            StackFrame[] stackFrames = stackTrace.GetFrames();  // get method calls (frames)

            string stackStr = "";
            // write call stack method names
            foreach (StackFrame stackFrame in stackFrames)
            {
                // Lists only method names, innermost first and starting with LogWithStack itself,
                // each on its own line after an arrow.
                stackStr += "\n -> " + stackFrame.GetMethod().Name;   // write method name
            }
            OutputLogEntry(sender, type, text + ", " + stackStr);
        }

        #region Internal utility functions

        /// <summary>
        /// Generates a formatted log entry.
        /// </summary>
        /// <param name="sender">The object that initiated the log call. (ie "this")</param>
        /// <param name="entryType">The event type.</param>
        /// <param name="text">The text to log.</param>
        private static void OutputLogEntry(Object sender, EventLogEntryType entryType, string text)
        {
            if (bLogAvailable)
            {
                string strSender = string.Empty;

                if (sender != null)
                {
                    strSender = sender.GetType().ToString();
                }

                // An entry holds the time, the entry type, the sender's full type name and the
                // text, ending in CRLF; a null sender leaves the name empty.
                string entry = String.Format(
                    "{0:HH:mm:ss}", DateTime.Now)
                    + " " + entryType +
                    " from " + strSender + " - " +
                    text + "\r\n";

                lock (logLock)
                {
                    int nTries = 0;
                    bool bSuccess = false;
                    // Up to three attempts with 200 ms pauses; if all fail the entry is lost and
                    // no error reaches the caller, and the lock is held through the pauses so
                    // other loggers wait.
                    while (nTries < 3 && !bSuccess)
                    {
                        try
                        {
                            File.AppendAllText(sCurrentLog, entry);
                            bSuccess = true;
                        }
                        catch (Exception)
                        {
                            nTries++;
                            Thread.Sleep(200);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
