/*
 * Wraps one text message, set at construction and read-only afterwards, for progress-message
 * handlers.
 */
using System;

namespace MivoVel.Engine.Content
{
	public class ProgressMessageEventArgs : EventArgs
	{
		private string m_sMsg;

		public string Message
		{
			get {return m_sMsg;}
		}
		
		public ProgressMessageEventArgs(string sMsg) 
		{
			m_sMsg = sMsg;
		}
	}
}
