/*
 * Holds one row of the installer's content list: an id, either a filename or a service request id,
 * an install status and the service's manifest state. Both public constructors chain to the
 * private one, which takes the next id from a static counter. The FILENAME form sets RequestId to
 * -1, and the CONTENTID form leaves Filename empty. StatusString looks up localized text for the
 * status each time it is read.
 */
using MivoVel.Engine.Utilities;

namespace DAContentInstaller
{
   /// <summary>
   /// One row of the content list: a package named by its file, or by a request id that the
   /// service resolves to a file.
   /// </summary>
   public class InstallerEntry
   {
      public enum eStatus
      {
         PREPARING,
         READY_TO_INSTALL,
         QUEUED,
         INSTALLING,
         INSTALLED,
         ERROR,
      }

      public enum eType
      {
         FILENAME,
         CONTENTID,
      }

      /// <summary>
      /// Incremented before use in the private constructor, so the first entry gets id 1 and each
      /// later entry in the process gets the next number.
      /// </summary>
      private static int s_nNextId = 0;

      private Localization m_locStrings;
      private int          m_nId;
      private string       m_sFilename;
      private int          m_nRequestId;
      private int          m_nManifestState = -1;
      private eStatus      m_nStatus;
      private eType        m_nType;

      public int Id { get { return m_nId; } }
      public string Filename { get { return m_sFilename; } set { m_sFilename = value; } }
      public int RequestId { get { return m_nRequestId; } }
      /// <summary>
      /// The service's ContentManifestState as an int; -1 until the service reports one.
      /// </summary>
      public int ManifestState { get { return m_nManifestState; } set { m_nManifestState = value; } }
      public eStatus Status { get { return m_nStatus; } set { m_nStatus = value; } }
      public eType Type { get { return m_nType; } }
      /// <summary>
      /// The key is the prefix plus the enum member's name; for example, READY_TO_INSTALL looks up
      /// DAU_STATUS_READY_TO_INSTALL.
      /// </summary>
      public string StatusString { get { return m_locStrings.Get("DAU_STATUS_" + m_nStatus); } }

      public InstallerEntry(string sFilename, eStatus nStatus, Localization locStrings)
         : this(nStatus, locStrings)
      {
         m_sFilename = sFilename;
         m_nRequestId = -1;
         m_nType = eType.FILENAME;
      }

      public InstallerEntry(int nRequestId, eStatus nStatus, Localization locStrings)
         : this(nStatus, locStrings)
      {
         m_sFilename = string.Empty;
         m_nRequestId = nRequestId;
         m_nType = eType.CONTENTID;
      }

      private InstallerEntry(eStatus nStatus, Localization locStrings)
      {
         m_nId = ++s_nNextId;
         m_nStatus = nStatus;
         m_locStrings = locStrings;
      }
   }
}
