using System.Collections.Generic;

namespace MivoVel.Engine.Diagnostics
{
    /// <summary>
    /// This is like a generic log file that allows listeners to receive events as log events are added.
    /// This does not flush any containing log data, so data must be removed by client (or this can
    /// lead to a memory leak).
    /// </summary>
    public class GenericLog
    {
        List<LogMessageEventArgs> m_logEvents;
        LogMessageEventHandler m_listeners;

        public List<LogMessageEventArgs> Events
        {
            get { return m_logEvents; }
        }


        public GenericLog() 
        {
            m_logEvents = new List<LogMessageEventArgs>();
        }

        public void LogMessage(LogMessageEventArgs e)
        {
            m_logEvents.Add(e);

            if (m_listeners != null)
                m_listeners(e);
        }

        public void AddListener(LogMessageEventHandler listener)
        {
            m_listeners += listener;
        }

        public void RemoveListener(LogMessageEventHandler listener)
        {
            m_listeners -= listener;
        }
    }
}
