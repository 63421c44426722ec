/*
 * Process-wide log dispatch: callers subscribe handlers, and Generate wraps the sender, severity
 * and text in a LogMessageEventArgs and invokes the subscribers synchronously on the calling
 * thread.
 */
using System.Diagnostics;

namespace MivoVel.Engine.Diagnostics
{
    public class LogMessageGenerator
    {
        /// <summary>
        /// Static multicast delegate shared by every caller. A handler added twice runs twice for
        /// each message, and with no subscribers the message is dropped.
        /// </summary>
        private static LogMessageEventHandler _logMessageDelegates;

        public static void AddLogMessageEventHandler(LogMessageEventHandler eventHandler)
        {
            _logMessageDelegates += eventHandler;
        }

        public static void RemoveLogMessageEventHandler(LogMessageEventHandler eventHandler)
        {
            _logMessageDelegates -= eventHandler;
        }

        public static void Generate(
          object sender,
          EventLogEntryType eType,
          string sMsg)
        {
            LogMessageEventArgs logMessageEventArgs =
              new LogMessageEventArgs(sender, eType, sMsg);

            if (_logMessageDelegates != null)
            {
                _logMessageDelegates(logMessageEventArgs);
            }
        }
    }
}
