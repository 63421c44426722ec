/*
 * Immutable record of one log message: the object that raised it, its EventLogEntryType severity
 * and its text, all fixed by the constructor and exposed read-only. LogMessageGenerator creates
 * one for each Generate call and hands it to every subscriber.
 */
using System;
using System.Diagnostics;

namespace MivoVel.Engine.Diagnostics
{
    public class LogMessageEventArgs
    {
        private object m_Source;
        public object Source
        {
            get
            {
                return m_Source;
            }
        }

        private EventLogEntryType m_nType;
        public EventLogEntryType Type
        {
            get
            {
                return m_nType;
            }
        }

        private string m_sMsg;
        public string Message
        {
            get
            {
                return m_sMsg;
            }
        }

        public LogMessageEventArgs(object a_Source, EventLogEntryType a_nType, string a_sMsg)
        {
            m_Source = a_Source;
            m_nType = a_nType;
            m_sMsg = a_sMsg;
        }
    }
}
