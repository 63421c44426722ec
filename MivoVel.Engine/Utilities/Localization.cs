/*
 * Loads per-language string tables from an XML file and looks strings up by name in the current
 * language, falling back to "en". Load expects application/languagetable under the root element,
 * holding strings elements with a language attribute, each containing string elements with a name
 * attribute and text. Load lowercases the language attributes, but Language is compared exactly,
 * so only a lowercase Language can match a loaded table.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace MivoVel.Engine.Utilities
{
    public class Localization
    {
        /// <summary>
        /// The outer key is the lowercased language and the inner key is the string name.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_StringTables;

        private string m_sLanguage;
        public string Language
        {
            get
            {
                return m_sLanguage;
            }
            set
            {
                m_sLanguage = value;
            }
        }

        public Localization()
        {
            m_StringTables = new Dictionary<string, Dictionary<string, string>>();
            m_sLanguage = "en";
        }

        public bool Load(string sXMLFilename, out string sError)
        {
            bool bOK = true;
            sError = string.Empty;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched.
            xmlDoc.XmlResolver = null;
            // Tables are cleared before the file is read, so a failed load leaves no strings and
            // Get returns empty text for every key.
            m_StringTables.Clear();

            try
            {
                xmlDoc.Load(sXMLFilename);
            }
            catch (Exception exc)
            {
                bOK = false;
                sError = exc.ToString() + ", " + exc.StackTrace;
            }

            if (bOK)
            {
                // root node has to exist
                XmlElement root = xmlDoc.DocumentElement;
                if (root != null)
                {
                    XmlNode app = root.SelectSingleNode("application");
                    if (app != null)
                    {
                        XmlNode language = app.SelectSingleNode("languagetable");
                        if (language != null)
                        {
                            foreach (XmlNode node in language.SelectNodes("strings"))
                            {
                                string sLanguage = node.Attributes["language"].InnerText.ToLower();
                                if (sLanguage != null && sLanguage != string.Empty)
                                {
                                    foreach (XmlNode subnode in node.SelectNodes("string"))
                                    {
                                        string sName = subnode.Attributes["name"].InnerText;
                                        string sValue = subnode.InnerText;

                                        // Strings with an empty name or empty text are skipped. A
                                        // name repeated within one language makes Dictionary.Add
                                        // in AddLocalizedString throw, and because only the file
                                        // load is inside try, that exception leaves Load.
                                        if (sName != null && sName != string.Empty && sValue != null && sValue != string.Empty)
                                        {
                                            AddLocalizedString(sLanguage, sName, sValue);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            bOK = false;
                            sError = "Xml languagetable node was null!";
                        }
                    }
                    else
                    {
                        bOK = false;
                        sError = "Xml application node was null!";
                    }
                }
                else
                {
                    bOK = false;
                    sError = "Xml Root node was null!";
                }
            }

            return bOK;
        }

        //
        // Return whether the language in settings is available and OK
        //
        public bool LanguageOK()
        {
            Dictionary<string, string> langTable = null;
            // A table exists only after at least one string was added for that language, so true
            // means the current language has strings.
            m_StringTables.TryGetValue(m_sLanguage, out langTable);

            if (langTable == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: with Language "de" and no de table, the en table is used. A key missing from
        /// the table in use yields string.Empty rather than null, and a de table that lacks the key
        /// does not fall back to en.
        /// </summary>
        public string Get(string sKey)
        {
            string sResult = null;
            Dictionary<string, string> strTable = null;
            m_StringTables.TryGetValue(m_sLanguage, out strTable);

            if (strTable == null) // if we couldn't find our language, use english by default
            {
                m_StringTables.TryGetValue("en", out strTable);
            }

            if (strTable != null)
            {
                strTable.TryGetValue(sKey, out sResult);
            }

            if (sResult != null)
            {
                return sResult;
            }

            return string.Empty;
        }

        private void AddLocalizedString(string sLanguage, string sName, string sValue)
        {
            Dictionary<string, string> strTable = null;
            m_StringTables.TryGetValue(sLanguage, out strTable);

            if (strTable == null)
            {
                strTable = new Dictionary<string, string>();
                m_StringTables.Add(sLanguage, strTable);
            }

            strTable.Add(sName, sValue);
        }
    }
}
