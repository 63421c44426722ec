/*
 * Carries an archive size and a count of bytes tested to manifest progress handlers, exactly as
 * passed to NotifyManifestProgressListeners.
 */
using System;

namespace MivoVel.Engine.Content
{
	public class ManifestProgressEventArgs : EventArgs
	{
		private long m_nArchiveSize;
		private long m_nBytesTested;

		public long ArchiveSize
		{
			get {return m_nArchiveSize;}
		}		
		public long BytesTested
		{
			get {return m_nBytesTested;}
		}
		
		public ManifestProgressEventArgs(long a_nArchiveSize, long a_nBytesTested) 
		{
			m_nArchiveSize = a_nArchiveSize;
			m_nBytesTested = a_nBytesTested;
		}
	}
}
