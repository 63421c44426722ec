/*
 * Reads a flat key=value text file into an in-memory map and answers lookups from it. Load must
 * run before TryGetValue can find anything, and it reports problems through LogMessageGenerator as
 * well as through its bool result.
 */
using System;
using System.IO;
using System.Collections.Generic;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Utilities
{
    public class IniFile
    {
        private string m_sPath;
        private Dictionary<string, string> m_iniMap;

        public string Path
        {
            get
            {
                return m_sPath;
            }
        }

        public IniFile(string sPath)
        {
            m_sPath = sPath;
            m_iniMap = new Dictionary<string, string>();
        }

        /// <summary>
        /// The map is never cleared, so earlier values survive another Load and every repeated key
        /// is logged as a duplicate. Entries read before an exception also stay.
        /// </summary>
        public bool Load()
        {
            bool bOK = true;

            try
            {
                FileInfo iniInfo = new FileInfo(m_sPath);

                if (iniInfo.Exists)
                {
                    LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Information, "Reading ini: " + m_sPath);

                    using (StreamReader sr = File.OpenText(m_sPath))
                    {
                        string sData = string.Empty;
                        while ((sData = sr.ReadLine()) != null)
                        {
                            // read key/value
                            string[] sKeyVal = sData.Split(new char[] { '=' }, 2);

                            // ignore duplicates of keys
                            string sTemp;
                            // Each line splits at the first '=' only, so "path=a=b" stores key
                            // "path" with value "a=b". Nothing is trimmed, so "key = v" stores key
                            // "key ". Lines without '=' are skipped, and the first value read for
                            // a key wins.
                            if (!m_iniMap.TryGetValue(sKeyVal[0], out sTemp))
                            {
                                if (sKeyVal.Length == 2)
                                {
                                    m_iniMap.Add(sKeyVal[0], sKeyVal[1]);
                                }
                            }
                            else
                            {
                                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Warning, "Duplicate ini key ignored: " + sKeyVal[0]);
                            }
                        }
                    }
                }
                else
                {
                    bOK = false;
                    LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Couldn't find ini: " + m_sPath);
                }
            }
            catch (Exception exc)
            {
                bOK = false;
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Exception loading ini: " + m_sPath + ", error: " + exc.ToString());
            }

            return bOK;
        }

        /// <summary>
        /// Exact, case-sensitive match on the key text as Load stored it.
        /// </summary>
        public bool TryGetValue(string sKey, out string sValue)
        {
            sValue = string.Empty;
            return m_iniMap.TryGetValue(sKey, out sValue);
        }
    }
}
