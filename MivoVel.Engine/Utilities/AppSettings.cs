/*
 * Holds fixed process, executable, mutex and folder names plus a set of tunable settings whose
 * defaults can be overridden by values under a registry key in LocalMachine. The static
 * constructor lists one DARegistryEntry per overridable value, finds the key through
 * FindDARegistryKey, lets each entry read and clamp its value, and copies every valid one into the
 * matching backing field. Problems never throw out of the constructor; they are appended to
 * ErrorString instead. Several getters scale their stored number by 1000, while LogSettings prints
 * the unscaled values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Utilities
{
  /// <summary>
  /// Touching one of the const fields does not run the static constructor, because constants are
  /// copied into the calling code; reading any property or calling a method does.
  /// </summary>
  public static class AppSettings
  {
    public const string DRAGON_AGE_PROCESS_NAME = "DAOrigins";
    public const string DRAGON_AGE_EXE_NAME = "daorigins.exe";
    public const string DRAGON_AGE_MUTEX_NAME = "dragonage";
    public const string DRAGON_AGE_REBOOT_FLAGS = "-prcreboot";

    public const string DA_UPDATER_PROCESS_NAME = "MivoVel";
    public const string DA_UPDATER_EXE_NAME = "MivoVel.exe";
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so it is shared across user
    /// sessions.
    /// </summary>
    public const string DA_UPDATER_MUTEX_NAME = "Global\\DragonAgeOriginsUpdaterTool";

    public const string DA_UPDATER_SERVICE_PROCESS_NAME = "MivoVelSvc";
    public const string DA_UPDATER_SERVICE_EXE_NAME = "MivoVelSvc.Service.exe";
    public const string DA_UPDATER_SERVICE_MUTEX_NAME = "Global\\DragonAgeOriginsUpdaterService";

    public const string DA_ADDIN_XML_MUTEX_NAME = "DragonAgeAddInsXML";

    public const string DRAGON_AGE_EXE_FOLDER = "bin_ship";
    public const string DA_UPDATER_LOCALIZATION_XML_FOLDER = "data";
    public const string DA_UPDATER_LOCALIZATION_XML_FILENAME = "MivoVel.xml";
    public const string DA_INSTALL_PATH_VALUENAME = "Path";

    #region Property backing store
    /// <summary>
    /// Filled once by the static constructor; each entry names one registry value and its allowed
    /// range.
    /// </summary>
    private static List<DARegistryEntry> registryEntries = null;
    /// <summary>
    /// Collects newline-terminated messages from loading; it stays empty when the key was found,
    /// every present value had the expected type and nothing threw.
    /// </summary>
    private static string sErrorString = String.Empty;
    /// <summary>
    /// Set by FindDARegistryKey to the subkey path it opened or, when the first one failed, to the
    /// fallback path.
    /// </summary>
    private static string sDARegKey = String.Empty;
    /// <summary>
    /// The fields from here on are the defaults that remain whenever the key, a value or the
    /// value's type is missing.
    /// </summary>
    private static int nTCPPort = 8000;
    private static int nUDPPort = 8001;
    private static int nIdleShutdownTime = 60;
    private static bool bFinishDownloadsAfterShutdown = true;
    private static bool bDeleteDownloadsAfterInstall = true;
    private static int nMaxActiveDownloadSegments = 2;
    private static string sProxyURI = String.Empty;
    private static bool bDebug = false;
    private static int nMinDiskSpace = 16777216; // 16Mb

    private static int nHttpTimeout = 100;
    private static int nBinaryWriteRetryCount = 5;
    private static int nBinaryWriteRetryTimeout = 1;
    private static int nFileMoveRetryCount = 5;
    private static int nFileMoveRetryTimeout = 1;

    #endregion

    #region User Changeable Properties
    public static Int32 TCPPort
    {
      get { return nTCPPort; }
    }

    public static Int32 UDPPort
    {
      get { return nUDPPort; }
    }

    public static Int32 IdleShutdownTime
    {
      // Scaled by 1000 on read: a stored 60 returns 60000, and the registry range 60..3600 allows
      // 60000..3600000.
      get { return nIdleShutdownTime * 1000; }
    }

    public static bool FinishDownloadsAfterShutdown
    {
      get { return bFinishDownloadsAfterShutdown; }
    }

    public static bool DeleteDownloadsAfterInstall
    {
      get { return bDeleteDownloadsAfterInstall; }
    }

    public static Int32 MaxActiveDownloadSegments
    {
      get { return nMaxActiveDownloadSegments; }
    }

    public static String ProxyURI
    {
      get { return sProxyURI; }
    }

    public static bool Debug
    {
      get { return bDebug; }
    }

    /// <summary>
    /// Widened from an int field, so the registry range of 0..Int32.MaxValue caps it at 2147483647.
    /// </summary>
    public static Int64 MinDiskSpace
    {
      get { return nMinDiskSpace; }
    }
    #endregion

    #region IO Settings Getters
    public static String ErrorString
    {
      get { return sErrorString; }
    }

    public static Int32 HttpTimeout
    {
      // A stored 100 returns 100000; the clamp of 10..10000 gives 10000..10000000.
      get { return nHttpTimeout * 1000; }
    }

    public static Int32 BinaryWriteRetryCount
    {
      get { return nBinaryWriteRetryCount; }
    }

    public static Int32 BinaryWriteRetryTimeout
    {
      // Same scaling as HttpTimeout: the 1..100 range returns 1000..100000, and
      // FileMoveRetryTimeout below works the same way.
      get { return nBinaryWriteRetryTimeout * 1000; }
    }

    public static Int32 FileMoveRetryCount
    {
      get { return nFileMoveRetryCount; }
    }

    public static Int32 FileMoveRetryTimeout
    {
      get { return nFileMoveRetryTimeout * 1000; }
    }

    public static String DARegKeyName
    {
      get
      {
        return sDARegKey;
      }
    }
    #endregion

    private const String DA_REGISTRY_SUBKEY = @"SOFTWARE\IxvaNia\Dragon Age";
    /// <summary>
    /// Fallback path under Wow6432Node, the registry view where 32-bit programs' LocalMachine
    /// SOFTWARE entries are kept on 64-bit Windows.
    /// </summary>
    private const String DA_REGISTRY_SUBKEY_64BIT = @"SOFTWARE\Wow6432Node\IxvaNia\Dragon Age";
    private const String DAU_GAMETCPPORT_VALUENAME = "DAUGameTCPPort";
    private const String DAU_GAMEUDPPORT_VALUENAME = "DAUGameUDPPort";
    private const String DAU_IDLE_SHUTDOWN_TIME_VALUENAME = "DAUIdleShutdownTime";
    private const String DAU_FINISH_DOWNLOADS_VALUENAME = "DAUFinishDownloadsAfterShutdown";
    private const String DAU_DELETE_DOWNLOADS_VALUENAME = "DAUDeleteDownloadsAfterInstall";
    private const String DAU_MAX_ACTIVE_DOWNLOAD_SEGMENTS_VALUENAME = "DAUMaxActiveDownloadSegments";
    private const String DAU_PROXY_URI_VALUENAME = "DAUProxyURI";
    private const String DAU_DEBUG_VALUENAME = "DAUDebug";
    private const String DAU_MIN_DISK_SPACE_VALUENAME = "DAUMinDiskSpace";

    private const String DAU_HTTP_TIMEOUT_VALUENAME = "DAUHttpTimeout";
    private const String DAU_BINARY_WRITE_RETRY_COUNT_VALUENAME = "DAUBinaryWriteRetryCount";
    private const String DAU_BINARY_WRITE_RETRY_TIMEOUT_VALUENAME = "DAUBinaryWriteRetryTimeout";
    private const String DAU_FILE_MOVE_RETRY_COUNT_VALUENAME = "DAUFileMoveRetryCount";
    private const String DAU_FILE_MOVE_RETRY_TIMEOUT_VALUENAME = "DAUFileMoveRetryTimeout";

    /// <summary>
    /// Runs once before the first member use; every exception is caught here because one escaping a
    /// static constructor would surface as TypeInitializationException and leave the type unusable.
    /// </summary>
    static AppSettings()
    {
      registryEntries = new List<DARegistryEntry>();
      registryEntries.Add(new DARegistryEntry(DAU_GAMETCPPORT_VALUENAME, RegistryValueKind.DWord, 1, 65535));
      registryEntries.Add(new DARegistryEntry(DAU_GAMEUDPPORT_VALUENAME, RegistryValueKind.DWord, 1, 65535));
      registryEntries.Add(new DARegistryEntry(DAU_IDLE_SHUTDOWN_TIME_VALUENAME, RegistryValueKind.DWord, 60, 3600));
      registryEntries.Add(new DARegistryEntry(DAU_FINISH_DOWNLOADS_VALUENAME, RegistryValueKind.DWord, 0, 1));
      registryEntries.Add(new DARegistryEntry(DAU_DELETE_DOWNLOADS_VALUENAME, RegistryValueKind.DWord, 0, 1));
      registryEntries.Add(new DARegistryEntry(DAU_MAX_ACTIVE_DOWNLOAD_SEGMENTS_VALUENAME, RegistryValueKind.DWord, 1, 10));
      // No range is given, so the string entry keeps the full Int32 bounds, which only DWord
      // values are clamped to anyway.
      registryEntries.Add(new DARegistryEntry(DAU_PROXY_URI_VALUENAME, RegistryValueKind.String));
      registryEntries.Add(new DARegistryEntry(DAU_DEBUG_VALUENAME, RegistryValueKind.DWord, 0, 1));
      // A DWord with its top bit set reads as a negative Int32 and is clamped up to 0 by this
      // range.
      registryEntries.Add(new DARegistryEntry(DAU_MIN_DISK_SPACE_VALUENAME, RegistryValueKind.DWord, 0, Int32.MaxValue));

      registryEntries.Add(new DARegistryEntry(DAU_HTTP_TIMEOUT_VALUENAME, RegistryValueKind.DWord, 10, 10000));
      registryEntries.Add(new DARegistryEntry(DAU_BINARY_WRITE_RETRY_COUNT_VALUENAME, RegistryValueKind.DWord, 1, 100));
      registryEntries.Add(new DARegistryEntry(DAU_BINARY_WRITE_RETRY_TIMEOUT_VALUENAME, RegistryValueKind.DWord, 1, 100));
      registryEntries.Add(new DARegistryEntry(DAU_FILE_MOVE_RETRY_COUNT_VALUENAME, RegistryValueKind.DWord, 1, 100));
      registryEntries.Add(new DARegistryEntry(DAU_FILE_MOVE_RETRY_TIMEOUT_VALUENAME, RegistryValueKind.DWord, 1, 100));

      try
      {
        // OpenSubKey with one argument opens the key read-only, which is all this loop needs.
        RegistryKey key = FindDARegistryKey();
        if(key != null)
        {
          String sExtractError;

          foreach(DARegistryEntry entry in registryEntries)
          {
            sExtractError = String.Empty;
            // A value that is absent or of another kind leaves the entry without a value, so
            // IsValid below is false and the default field is kept.
            entry.ExtractFromKey(key, out sExtractError);
            if(sExtractError != String.Empty)
            {
              sErrorString += sExtractError;
            }
            if(entry.IsValid())
            {
              // Each case copies the already clamped value into its backing field; e.g. a
              // DAUGameTCPPort of 70000 has already become 65535 here.
              switch(entry.Name)
              {
                case DAU_GAMETCPPORT_VALUENAME:
                  nTCPPort = entry.AsInt();
                  break;
                case DAU_GAMEUDPPORT_VALUENAME:
                  nUDPPort = entry.AsInt();
                  break;
                case DAU_IDLE_SHUTDOWN_TIME_VALUENAME:
                  nIdleShutdownTime = entry.AsInt();
                  break;
                case DAU_FINISH_DOWNLOADS_VALUENAME:
                  bFinishDownloadsAfterShutdown = entry.AsBool();
                  break;
                case DAU_DELETE_DOWNLOADS_VALUENAME:
                  bDeleteDownloadsAfterInstall = entry.AsBool();
                  break;
                case DAU_MAX_ACTIVE_DOWNLOAD_SEGMENTS_VALUENAME:
                  nMaxActiveDownloadSegments = entry.AsInt();
                  break;
                case DAU_PROXY_URI_VALUENAME:
                  sProxyURI = entry.AsString();
                  break;
                case DAU_DEBUG_VALUENAME:
                  bDebug = entry.AsBool();
                  break;
                case DAU_MIN_DISK_SPACE_VALUENAME:
                  nMinDiskSpace = entry.AsInt();
                  break;
                case DAU_HTTP_TIMEOUT_VALUENAME:
                  nHttpTimeout = entry.AsInt();
                  break;
                case DAU_BINARY_WRITE_RETRY_COUNT_VALUENAME:
                  nBinaryWriteRetryCount = entry.AsInt();
                  break;
                case DAU_BINARY_WRITE_RETRY_TIMEOUT_VALUENAME:
                  nBinaryWriteRetryTimeout = entry.AsInt();
                  break;
                case DAU_FILE_MOVE_RETRY_COUNT_VALUENAME:
                  nFileMoveRetryCount = entry.AsInt();
                  break;
                case DAU_FILE_MOVE_RETRY_TIMEOUT_VALUENAME:
                  nFileMoveRetryTimeout = entry.AsInt();
                  break;
                // Reached only by an entry added to the list without a matching case here.
                default:
                  sErrorString += "Unhandled registry override setting: " + entry.Name + "\n";
                  break;
              }
            }
          }
          key.Close();
        }
        else
        {
          // Without the key every setting keeps its default.
          sErrorString += "Couldn't locate DA registry key.\n";
        }
      }
      catch(Exception e)
      {
        sErrorString += "Error reading settings from registry: " + e.ToString() + "\n";
      }
    }

    /// <summary>
    /// Tries to find the Dragon Age registry key.
    /// Tries LocalMachine/SOFTWARE/IxvaNia/Dragon Age first.
    /// Tries LocalMachine/SOFTWARE/WOW6432Node/IxvaNia/Dragon Age second.
    /// </summary>
    /// <returns>An opened RegistryKey, or null if the key can't be found.</returns>
    public static RegistryKey FindDARegistryKey()
    {
      RegistryKey key = Registry.LocalMachine.OpenSubKey(DA_REGISTRY_SUBKEY);
      if(key == null)
      {
        key = Registry.LocalMachine.OpenSubKey(DA_REGISTRY_SUBKEY_64BIT);
        sDARegKey = DA_REGISTRY_SUBKEY_64BIT;
      }
      else
      {
        sDARegKey = DA_REGISTRY_SUBKEY;
      }

      return key;
    }

    /// <summary>
    /// Prints the stored, unscaled values, so a timeout of 100 appears as 100 rather than the
    /// 100000 its getter returns; any exception from logging is swallowed so callers are never
    /// interrupted.
    /// </summary>
    public static void LogSettings()
    {
      try
      {
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUGameTCPPort: " + nTCPPort);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUGameUDPPort: " + nUDPPort);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUIdleShutdownTime: " + nIdleShutdownTime);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUFinishDownloadsAfterShutdown: " + bFinishDownloadsAfterShutdown);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUDeleteDownloadsAfterInstall: " + bDeleteDownloadsAfterInstall);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUMaxActiveDownloadSegments: " + nMaxActiveDownloadSegments);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUProxyURI: " + sProxyURI);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUDebug: " + bDebug);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUMinDiskSpace: " + nMinDiskSpace);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUHttpTimeout: " + nHttpTimeout);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUBinaryWriteRetryCount: " + nBinaryWriteRetryCount);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUBinaryWriteRetryTimeout: " + nBinaryWriteRetryTimeout);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUFileMoveRetryCount: " + nFileMoveRetryCount);
        LogMessageGenerator.Generate(null, EventLogEntryType.Information, "Settings: DAUFileMoveRetryTimeout: " + nFileMoveRetryTimeout);
      }
      catch(Exception)
      {
      }
    }
  }

  /// <summary>
  /// One overridable registry value: its name, the kind it must have, an inclusive clamp range for
  /// DWord values, and the value read, which stays null until ExtractFromKey accepts one.
  /// </summary>
  public class DARegistryEntry
  {
    String m_sName;
    RegistryValueKind m_Kind;
    Object m_Value;
    Int32 m_nMin;
    Int32 m_nMax;
    public String Name
    {
      get { return m_sName; }
    }

    /// <summary>
    /// Without bounds the clamp spans the whole Int32 range and changes nothing.
    /// </summary>
    public DARegistryEntry(String a_sName, RegistryValueKind a_Kind)
    {
      m_sName = a_sName;
      m_Kind = a_Kind;
      m_Value = null;
      m_nMin = Int32.MinValue;
      m_nMax = Int32.MaxValue;
    }

    public DARegistryEntry(String a_sName, RegistryValueKind a_Kind, Int32 a_nMin, Int32 a_nMax)
    {
      m_sName = a_sName;
      m_Kind = a_Kind;
      m_Value = null;
      m_nMin = a_nMin;
      m_nMax = a_nMax;
    }

    /// <summary>
    /// Reads this entry's value from the open key. A missing value changes nothing and reports no
    /// error; a value of another kind sets an error message and keeps any earlier value; a DWord of
    /// the right kind is clamped into min..max, e.g. 0 against the port range 1..65535 becomes 1.
    /// </summary>
    public void ExtractFromKey(RegistryKey key, out String sExtractError)
    {
      sExtractError = String.Empty;
      Object value = key.GetValue(this.Name);
      if(value != null)
      {
        RegistryValueKind Kind = key.GetValueKind(this.Name);
        if(Kind == m_Kind)
        {
          m_Value = value;
          if(m_Kind == RegistryValueKind.DWord)
          {
            // GetValue returns a DWord as a boxed Int32, so this unboxing cast matches it.
            Int32 val = (Int32)m_Value;
            val = Math.Min(val, m_nMax);
            val = Math.Max(val, m_nMin);
            m_Value = val;
          }
        }
        else
        {
          // Concatenating the key uses its ToString, which gives the key's full name.
          sExtractError = "Override for " + key + "\\" + this.Name + " found in registry but wrong type (expected: " + m_Kind.ToString() + ", found: " + Kind.ToString() + ")\n";
        }
      }
    }

    public bool IsValid()
    {
      return m_Value != null;
    }

    /// <summary>
    /// Casts the stored value directly, so call it only on a DWord entry after IsValid returned
    /// true.
    /// </summary>
    public Int32 AsInt()
    {
      return (Int32)m_Value;
    }

    /// <summary>
    /// Any nonzero value is true; the 0..1 ranges used for flags already clamp e.g. 5 to 1.
    /// </summary>
    public bool AsBool()
    {
      return ((Int32)m_Value) == 0 ? false : true;
    }

    public String AsString()
    {
      return (String)m_Value;
    }
  }
}
