/*
 * Reads the game's install path from a value under a registry key in HKEY_LOCAL_MACHINE, then the
 * file version of the game executable below that path, and keeps both for later queries. Init must
 * be called first. Until it finds the executable, ValidVersion is false and ExeMajorMinorVersion
 * returns the default version. The exceptions caught in each step are logged rather than passed to
 * the caller, so later steps go on with empty or default values.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;

using Microsoft.Win32;

using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// A class that extracts information from the DA version.
    /// </summary>
    public class DAGameInfo
    {
        /// <summary>
        /// Stays empty if the registry lookup fails; the version step checks for that and skips.
        /// </summary>
        private string m_sInstallPath = "";

        public string InstallPath
        {
            get { return m_sInstallPath; }
        }

        /// <summary>
        /// Null until Init finds the executable; ValidVersion and ExeMajorMinorVersion both depend
        /// on whether it is null.
        /// </summary>
        private FileVersionInfo m_VersionInfo;
        public FileVersionInfo ExeVersionInfo
        {
            get { return m_VersionInfo; }
        }

        //We only care about the major and minor version right now.
        public string ExeMajorMinorVersion
        {
            get
            {
                if (m_VersionInfo != null)
                {
                    return m_VersionInfo.FileMajorPart + "." + m_VersionInfo.FileMinorPart;
                }

                return DEFAULT_VERSION;
            }
        }

        public bool ValidVersion
        {
            get
            {
                return (m_VersionInfo != null);
            }
        }

        private const string DEFAULT_VERSION = "1.0";

        /// <summary>
        /// Default ctor.
        /// </summary>
        public DAGameInfo()
        {

        }

        /// <summary>
        /// This performs a bunch of reads operations to determine information about the install.
        /// </summary>
        public void Init()
        {
            //First try to find the DA install path.
            try
            {
                // OpenSubKey returns null when the key is absent, which leads to the error branch
                // below rather than an exception.
                RegistryKey daKey = Registry.LocalMachine.OpenSubKey(AppSettings.DARegKeyName);
                if (daKey != null)
                {
                    string value;
                    DARegistryEntry pathReg = new DARegistryEntry(AppSettings.DA_INSTALL_PATH_VALUENAME, RegistryValueKind.String);
                    pathReg.ExtractFromKey(daKey, out value);
                    // Only a valid registry entry sets the install path; otherwise the path stays
                    // empty and the version step below logs and skips.
                    if (pathReg.IsValid())
                    {
                        this.m_sInstallPath = pathReg.AsString();
                        LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                            "Found Dragon Age install path: " + this.m_sInstallPath);
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                            "Couldn't locate Dragon Age install path in registry: " + daKey.Name + ", Path");
                    }
                    daKey.Close();
                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                        "Couldn't find Dragon Age registry key: " + AppSettings.DARegKeyName);
                }
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString(), "blah");
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                    "Couldn't open Dragon Age registry key: " + AppSettings.DARegKeyName + ". error: " + e.ToString());
            }

            //Extract the DA EXE version info.
            try
            {
                if (!String.IsNullOrEmpty(m_sInstallPath))
                {
                    // The executable is looked up in the bin_ship subfolder of the install path,
                    // with the platform separator between the parts.
                    string exePath = m_sInstallPath + Path.DirectorySeparatorChar + AppSettings.DRAGON_AGE_EXE_FOLDER + Path.DirectorySeparatorChar + AppSettings.DRAGON_AGE_EXE_NAME;
                    FileInfo DaExeFileInfo = new FileInfo(exePath);
                    if (DaExeFileInfo.Exists)
                    {
                        // Version info is read only when the file exists, so a missing executable
                        // leaves m_VersionInfo null and the default version in effect.
                        m_VersionInfo = FileVersionInfo.GetVersionInfo(exePath);
                        LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Found Dragon Age exe version: " + ExeMajorMinorVersion);
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find Dragon Age executable at: " + exePath);
                    }
                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find Dragon Age executable to check version because Install Path is invalid: " + m_sInstallPath);
                }
            }
            catch (Exception e)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                        "Couldn't check Dragon Age version (defaulting to: " + DEFAULT_VERSION + "), error: " + e.ToString());
            }
        }
    }
}
