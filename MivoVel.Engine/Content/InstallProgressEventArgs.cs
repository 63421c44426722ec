/*
 * Holds the counts for one install progress callback; ContentInstaller sends 1 as ProcessedFiles
 * after each moved file, with the archive's file count as TotalFiles.
 */
using System;

namespace MivoVel.Engine.Content
{
	public class InstallProgressEventArgs : EventArgs
	{
		private long m_nTotalFiles;
		private long m_nProcessedFiles;

		public long ProcessedFiles
		{
			get {return m_nProcessedFiles;}
		}		
		public long TotalFiles
		{
			get {return m_nTotalFiles;}
		}		
		
		public InstallProgressEventArgs(long a_nProcessedFiles, long a_nTotalFiles) 
		{
			m_nProcessedFiles = a_nProcessedFiles;
			m_nTotalFiles = a_nTotalFiles;
		}
	}
}
