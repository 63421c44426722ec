/*
 * Read-only values for one extract progress callback: ContentInstaller fills them per chunk with
 * the entry's running byte total, its declared size, the archive size and the last read length,
 * which is 0 on each entry's final call.
 */
using System;

namespace MivoVel.Engine.Content
{
	public class ExtractProgressEventArgs : EventArgs
	{
		private long m_nCurrentFileSize;
		private long m_nTotalFileSize;
		private long m_nArchiveSize;
		private long m_nBytesRead;

		public long CurrentFileSize
		{
			get {return m_nCurrentFileSize;}
		}		
		public long TotalFileSize
		{
			get {return m_nTotalFileSize;}
		}
		public long ArchiveSize
		{
			get {return m_nArchiveSize;}
		}		
		public long BytesRead
		{
			get {return m_nBytesRead;}
		}		
		
		public ExtractProgressEventArgs(long a_nCurrentFileSize, long a_nTotalFileSize, long a_nArchiveSize, long a_nBytesRead) 
		{
			m_nCurrentFileSize = a_nCurrentFileSize;
			m_nTotalFileSize = a_nTotalFileSize;
			m_nArchiveSize = a_nArchiveSize;
			m_nBytesRead = a_nBytesRead;
		}
	}
}
