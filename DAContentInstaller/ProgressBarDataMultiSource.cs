using System;

namespace DAContentInstaller
{
   /// <summary>
   /// Combines the progress of a batch of archives into one value for the total bar. Each archive
   /// takes an equal share, split evenly over its test, extract and install stages.
   /// </summary>
   public class ProgressBarDataMultiSource
   {
      public const int MAX_VALUE = 500;

      private int  m_nDivisions = 0;
      private int  m_nArchivesStarted = 0;

      public int Divisions { get { return m_nDivisions; } set { m_nDivisions = value; } }
      public long CurrentArchiveSize;
      public long CurrentArchiveBytesTested;
      public long CurrentArchiveBytesRead;
      public long CurrentArchiveTotalFiles;
      public long CurrentArchiveFilesInstalled;

      public void Reset()
      {
         m_nDivisions = 0;
         m_nArchivesStarted = 0;
         ResetCurrentArchive();
      }

      public void OnNewInstallStart()
      {
         m_nArchivesStarted++;
         ResetCurrentArchive();
      }

      /// <summary>
      /// Archives done plus the current archive's share, scaled to 0..MAX_VALUE.
      /// </summary>
      public int GetValue()
      {
         if (m_nDivisions <= 0)
         {
            return 0;
         }

         double dCurrent = (Fraction(CurrentArchiveBytesTested, CurrentArchiveSize) +
                            Fraction(CurrentArchiveBytesRead, CurrentArchiveSize) +
                            Fraction(CurrentArchiveFilesInstalled, CurrentArchiveTotalFiles)) / 3.0;
         double dDone = Math.Max(m_nArchivesStarted - 1, 0) + dCurrent;
         int nValue = (int)(dDone * MAX_VALUE / m_nDivisions);
         return Math.Min(Math.Max(nValue, 0), MAX_VALUE);
      }

      private void ResetCurrentArchive()
      {
         CurrentArchiveSize = 0;
         CurrentArchiveBytesTested = 0;
         CurrentArchiveBytesRead = 0;
         CurrentArchiveTotalFiles = 0;
         CurrentArchiveFilesInstalled = 0;
      }

      private static double Fraction(long nPart, long nWhole)
      {
         return (nWhole <= 0) ? 0.0 : Math.Min((double)nPart / nWhole, 1.0);
      }
   }
}
