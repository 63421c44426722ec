/*
 * Opens a zip archive, measures it, checks there is room to install it, then reads and validates
 * its Manifest.xml and builds a map from each listed item UID to the folders it installs. All of
 * this runs in the constructor in a fixed order. A first zip scan sums uncompressed file sizes,
 * and the disk check uses that sum. LoadManifest then reopens the archive, tests it while
 * reporting progress through ZipTestHandler, and extracts the manifest via UnZipHelpers.
 * ParseManifest fills the type, required game version, UID-to-node map and install map, stopping
 * at the first problem; callers read the outcome through Error, ValidManifest, UIDs and
 * GetFolderEntry.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using ICSharpCode.SharpZipLib.Zip;

using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Content
{
    public class InstallInfo
    {
        /// <summary>
        /// Values are compared as ints against the list type returned by the parent installer's
        /// GetListDetails, so their order (UNKNOWN 0, OFFER 1, ADDIN 2, MODULE 3) must stay fixed;
        /// ParseManifest sets only OFFER or ADDIN, and any other list type leaves UNKNOWN.
        /// </summary>
        public enum eInstallType
        {
            UNKNOWN,
            OFFER,
            ADDIN,
            MODULE,
        }

        /// <summary>
        /// Only the first error met is kept, because the constructor and ParseManifest return as
        /// soon as one is found; ErrorString turns the value into text.
        /// </summary>
        public enum eErrors
        {
            ERR_NONE,               // No errors
            ERR_NO_MANIFEST,        // Couldn't load manifest file (could be bad dazip archive)
            ERR_MANIFEST_ROOT_MISSING, // No <manifest> node found in manifest.xml
            ERR_LIST_DETAILS_MISSING,  // Couldn't get list details from manifest.xml
            ERR_UID_VERSION_MISSING,   // Couldn't find UID or Version in manifest.xml
            ERR_FILELIST_MISSING,      // Couldn't find FileList in Manifest.xml
            ERR_FILEITEM_DETAILS_MISSING,  // Couldn't get FileItem details in manifest.xml
            ERR_UNKNOWN_FILETYPE_DETECTED, // Unknown FileType detected in manifest.xml
            ERR_INVALID_ARCHIVE,        // Invalid zip archive detected.
            ERR_NO_DST_FOR_TYPE,        // Typically means argument structure wasn't correctly filled - i.e. filetype not identifiable for destination.
            ERR_NOT_ENOUGH_DISK_SPACE,  // Detected not enough disk space
        }

        /// <summary>
        /// Supplies MyDocsPath for the disk check and the list and item parsing helpers, and
        /// receives test progress; a null parent makes the disk check throw, which is logged and
        /// reported as ERR_NOT_ENOUGH_DISK_SPACE.
        /// </summary>
        private ContentInstaller m_ParentInstaller; // back reference to parent
        private string m_sArchiveName;
        /// <summary>
        /// Sum of the uncompressed sizes of file entries; stays -1 if the archive could not be
        /// opened.
        /// </summary>
        private long m_nArchiveSize;
        /// <summary>
        /// Kept as a Major.Minor string and only ever raised while parsing items, never lowered.
        /// </summary>
        private string m_sGameVersionRequired;
        /// <summary>
        /// Zip entry count including folder entries; stays -1 when the archive can't be opened.
        /// </summary>
        private long m_nNumEntries;
        private long m_nNumFiles;   // total number of entries less folder names
        /// <summary>
        /// True only when ParseManifest returned ERR_NONE.
        /// </summary>
        private bool m_bValidManifest;
        /// <summary>
        /// Keys are added only by AddFolderEntry, so a UID whose FileList has no folder items is
        /// absent here though present in m_UIDNodeMap.
        /// </summary>
        private Dictionary<string, List<FolderEntry>> m_InstallMap; // list stored as: UID (i.e. filter, module), src, dst
        private Dictionary<string, XmlNode> m_UIDNodeMap;       // UID to node BRIEF list map
        /// <summary>
        /// Shared by all instances and filled once by the static constructor; keys are lower-case
        /// file types, values relative folder paths ending in a backslash.
        /// </summary>
        private static Dictionary<string, string> m_TypePathMap;
        private eInstallType m_nType;
        private eErrors m_nError;

        public eInstallType Type { get { return m_nType; } }
        public long ArchiveSize { get { return m_nArchiveSize; } }
        public long NumEntries { get { return m_nNumEntries; } }
        public long NumFiles { get { return m_nNumFiles; } }
        public string ArchiveName { get { return m_sArchiveName; } }
        public string GameVersionRequired { get { return m_sGameVersionRequired; } }
        /// <summary>
        /// Drops everything from the last dot and keeps any directory part, e.g. C:\mods\foo.dazip
        /// gives C:\mods\foo; a name without a dot comes back unchanged.
        /// </summary>
        public string ArchiveNameNoExtension
        {
            get
            {
                int i = m_sArchiveName.LastIndexOf(".");
                if(i != -1)
                {
                    return m_sArchiveName.Substring(0, i);
                }
                else
                {
                    return m_sArchiveName;
                }
            }
        }

        // same as above but with no file paths
        public string ArchiveNameNoExtensionNoPath
        {
            // Takes the text between the last separator and the last dot: for C:\mods\foo.dazip, p
            // is 7 and i is 11, so Substring(8, 3) gives foo. With no separator p is -1 and the
            // slice starts at 0; with no dot after the last separator the full name, path
            // included, is returned.
            get
            {
                int i = m_sArchiveName.LastIndexOf(".");
                int p = m_sArchiveName.LastIndexOf(Path.DirectorySeparatorChar);
                if (i > p)
                {
                    return m_sArchiveName.Substring(p + 1, i - p - 1);
                }
                else
                {
                    return m_sArchiveName;
                }
            }
        }
        /// <summary>
        /// Queries the file system on every read rather than caching the result.
        /// </summary>
        public bool ArchiveExists { get { FileInfo fi = new FileInfo(m_sArchiveName); return fi.Exists; } }
        public bool ValidManifest { get { return m_bValidManifest; } }
        public eErrors Error { get { return m_nError; } }

        // Enumerator methods to get UID's and associated lists
        public IEnumerable<string> UIDs
        {
            // Yields only UIDs that received at least one folder entry, in the dictionary's key
            // order.
            get
            {
                foreach (string sUID in m_InstallMap.Keys)
                    yield return sUID;
            }
        }
        /// <summary>
        /// Yields the UID's folder pairs in the order the manifest listed them; an unknown UID
        /// yields an empty sequence instead of throwing, and as an iterator the lookup runs only
        /// when enumeration starts.
        /// </summary>
        public IEnumerable<FolderEntry> GetFolderEntry(string sUID)
        {
            List<FolderEntry> lEntries = null;
            bool bFound = m_InstallMap.TryGetValue(sUID, out lEntries);
            if (bFound)
            {
                for (int i = 0; i < lEntries.Count; ++i)
                {
                    yield return lEntries[i];
                }
            }
        }

        public string ErrorString
        {
            get
            {
                switch (m_nError)
                {
                    case eErrors.ERR_NONE:
                        return "OK";
                    case eErrors.ERR_NO_MANIFEST:
                        return "Couldn't load manifest file (could be bad dazip archive)";
                    case eErrors.ERR_MANIFEST_ROOT_MISSING:
                        return "No <manifest> node found in manifest.xml";
                    case eErrors.ERR_LIST_DETAILS_MISSING:
                        return "Couldn't get list details from manifest.xml";
                    case eErrors.ERR_UID_VERSION_MISSING:
                        return "Couldn't find UID or Version in manifest.xml";
                    case eErrors.ERR_FILELIST_MISSING:
                        return "Couldn't find FileList in manifest.xml";
                    case eErrors.ERR_FILEITEM_DETAILS_MISSING:
                        return "Couldn't get FileItem details in manifest.xml";
                    case eErrors.ERR_UNKNOWN_FILETYPE_DETECTED:
                        return "Unknown FileType detected in manifest.xml";
                    case eErrors.ERR_INVALID_ARCHIVE:
                        return "Invalid zip archive detected.";
                    case eErrors.ERR_NO_DST_FOR_TYPE:
                        return "No destination folder could be found for one or more filetypes specified.";
                    case eErrors.ERR_NOT_ENOUGH_DISK_SPACE:
                        return "Not enough disk space for installation.";
                    default:
                        return "Unknown error";
                }
            }
        }

        /// <summary>
        /// Returns the list item node stored for the UID, or null when no item had it; this covers
        /// every parsed item, including those without folder entries.
        /// </summary>
        public XmlNode GetItemNode(string UID)
        {
            XmlNode node;
            m_UIDNodeMap.TryGetValue(UID, out node);
            return node;
        }


        /// <summary>
        /// Lookups lower-case the file type first, so every key here must stay lower-case; several
        /// keys may point to the same folder.
        /// </summary>
        static InstallInfo()
        {
            m_TypePathMap = new Dictionary<string, string>();
            m_TypePathMap.Add("addin", @"AddIns\");
            m_TypePathMap.Add("package", @"packages\");
            m_TypePathMap.Add("module", @"modules\");
            m_TypePathMap.Add("offer", @"offers\");
            m_TypePathMap.Add("addins", @"AddIns\");        // for older manifests
        }

        /// <summary>
        /// A bad archive or a failed disk check is reported through Error rather than thrown.
        /// Defaults are set before any I/O so an early return still leaves empty maps and -1
        /// counters for callers to inspect.
        /// </summary>
        public InstallInfo(string a_sArchiveName, ContentInstaller a_parentInstaller)
        {
            m_sArchiveName = a_sArchiveName;
            m_sGameVersionRequired = "1.0";     // default is 1.0 (i.e. unless overridden by details in manifest file)
            m_ParentInstaller = a_parentInstaller;
            m_bValidManifest = false;
            m_nError = eErrors.ERR_NONE;
            m_nType = eInstallType.UNKNOWN;
            m_InstallMap = new Dictionary<string, List<FolderEntry>>();
            m_UIDNodeMap = new Dictionary<string, XmlNode>();
            m_nNumEntries = -1;     // early indication of failure
            m_nArchiveSize = -1;
            m_nNumFiles = 0;
            ZipFile zipArchive = null;
            try
            {
                zipArchive = new ZipFile(m_sArchiveName);
                // Count includes folder entries, so NumEntries can exceed NumFiles.
                m_nNumEntries = zipArchive.Count;
                m_nArchiveSize = 0;
                foreach (ZipEntry zipEntry in zipArchive)
                {
                    // Folder entries carry no data, so only files add to the size and the file
                    // count.
                    if (zipEntry.IsFile)
                    {
                        // ZipEntry.Size is the uncompressed size, so the sum is the space the
                        // extracted files need, e.g. files of 3 KB and 5 KB give 8192 bytes
                        // whatever their compressed size.
                        m_nArchiveSize += zipEntry.Size;
                        m_nNumFiles++;
                    }
                }
            }
            catch(Exception)
            {
                // Any failure opening or walking the archive ends construction here; the finally
                // block still closes the file before the return completes.
                m_nError = eErrors.ERR_INVALID_ARCHIVE;
                return;
            }
            finally
            {
                if (zipArchive != null)
                {
                    zipArchive.Close();    // required to release file lock
                }
            }

            //check the archive size against available disk space
            bool diskSpaceAvailable = false;

            try
            {
                // Checks the volume holding MyDocsPath against the uncompressed total computed
                // above.
                diskSpaceAvailable = FileHelpers.DiskSpaceCheck(m_nArchiveSize, new DirectoryInfo(m_ParentInstaller.MyDocsPath));
            }
            catch (Exception e)
            {
                // A throw here is only logged; diskSpaceAvailable stays false, so the install is
                // refused below as if space were short.
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error,
                    "InstallInfo: Error checking free disk space for " + a_sArchiveName + " install, aborting. Error: " + e.ToString());
            }

            if(!diskSpaceAvailable)
            {
                m_nError = eErrors.ERR_NOT_ENOUGH_DISK_SPACE;
                return;
            }

            // keep going if there is disk space...
            XmlDocument manifest = LoadManifest(m_sArchiveName);
            // LoadManifest returns null for a missing file, a failed archive test, no Manifest.xml
            // entry or unparsable XML, and all of these become ERR_NO_MANIFEST.
            if (manifest != null)
            {
                // ParseManifest may leave the type and maps partly filled when it returns an
                // error.
                m_nError = ParseManifest(manifest.DocumentElement);
                m_bValidManifest = (m_nError == eErrors.ERR_NONE);
            }
            else
                m_nError = eErrors.ERR_NO_MANIFEST;
        }

        /// <summary>
        /// Passed to TestArchive by LoadManifest; on each finished entry it reports bytes tested
        /// against ArchiveSize, which the constructor has already set from the first scan. With no
        /// parent installer it does nothing.
        /// </summary>
        public void ZipTestHandler(TestStatus status, string message)
        {
            if (m_ParentInstaller != null && status.Operation == TestOperation.EntryComplete)
            {
                m_ParentInstaller.NotifyManifestProgressListeners(ArchiveSize, status.BytesTested);
            }
        }

        /// <summary>
        /// Opens the archive a second time, tests it fully before extracting, and returns the
        /// parsed Manifest.xml or null; every exception is swallowed so callers only see null.
        /// </summary>
        public XmlDocument LoadManifest(string sArchiveName)
        {
            FileInfo fi = new FileInfo(sArchiveName);
            XmlDocument doc = null;
            if (fi.Exists)
            {
                ZipFile zipFile = null;
                try
                {
                    zipFile = new ZipFile(fi.FullName);
                    if(zipFile != null)
                    {
                       // Testing with data checks drives the progress callbacks; a failed test
                       // returns false and doc stays null.
                       if(zipFile.TestArchive(true, TestStrategy.FindFirstError, ZipTestHandler))
                       {
                            // get manifest from archive and init the Dazip archive in memory
                            byte[] fileData = UnZipHelpers.LocateAndUnZipFileToMemory(zipFile, "Manifest.xml");
                            // Null here means no entry named Manifest.xml or an extraction error.
                            if (fileData != null)
                            {
                               //Get the file data into a string
                               string sManifest = System.Text.Encoding.UTF8.GetString(fileData);
                               //Read that string into an 
                               //xml doc
                               doc = new XmlDocument();
                               // The bytes are decoded as UTF-8 first; malformed XML throws here
                               // and the catch below turns it into a null result.
                               doc.LoadXml(sManifest);
                            }
                       }
                    }
                }
                catch { doc = null; } //no specific handling here
                finally
                {
                    if (zipFile != null)
                    {
                        zipFile.Close();    // required to release file lock
                        zipFile = null;
                    }
                }
            }
            return doc;
        }

        /// <summary>
        /// Compares two versions using a standard convention of Major.Minor i.e. 1.08
        /// </summary>
        /// <param name="sVersionA">Version A</param>
        /// <param name="sVersionB">Version B</param>
        /// <param name="bValid">returns true if the args were valid versions</param>
        /// <returns>1 if a is greater than b, -1 if b is greater than a, 0 if they match</returns>
        public static int IsVersionGreater(string sVersionA, string sVersionB, out bool bValid)
        {
            bValid = false;
            // Only the first dot splits the string, so 1.0.2 gives a minor part of 0.2, which
            // Int32.Parse rejects with an exception.
            int pointIndexA = sVersionA.IndexOf('.');
            int pointIndexB = sVersionB.IndexOf('.');

            // Missing dot or empty input returns 0 with bValid false, so callers must check bValid
            // before reading 0 as equal.
            if (sVersionA == string.Empty || sVersionB == string.Empty ||
                pointIndexA == -1 || pointIndexB == -1)
            {
                return 0;
            }

            // Each part is parsed as a whole integer, so minors compare numerically: 1.10 beats
            // 1.9 (10 > 9) and 1.08 beats 1.1 (8 > 1). Non-numeric parts throw before bValid is
            // set.
            Int32 numA1 = Int32.Parse(sVersionA.Substring(0, pointIndexA));
            Int32 numA2 = Int32.Parse(sVersionA.Substring(pointIndexA + 1, sVersionA.Length - (pointIndexA + 1)));

            Int32 numB1 = Int32.Parse(sVersionB.Substring(0, pointIndexB));
            Int32 numB2 = Int32.Parse(sVersionB.Substring(pointIndexB + 1, sVersionB.Length - (pointIndexB + 1)));

            bValid = true;

            // Major decides first; minor only breaks a major tie.
            if (numA1 > numB1)
            {
                return 1;
            }
            else if (numA1 == numB1)
            {
                if (numA2 > numB2)
                {
                    return 1;
                }
                else if (numA2 == numB2)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return -1;
            }
        }

        // Extract the important infomation from manifest XML
        private eErrors ParseManifest(XmlElement manifestRoot)
        {
            // Returns the first error met; maps, type and game version already filled from earlier
            // items are kept.
            if (manifestRoot == null)
            {
                return eErrors.ERR_NO_MANIFEST;
            }


            // The root name is compared case-insensitively.
            if (manifestRoot.Name.ToLower() != "manifest")
            {
                return eErrors.ERR_MANIFEST_ROOT_MISSING;
            }

            // Get install type attribute from root
            XmlAttribute installTypeAttrib = manifestRoot.Attributes["Type"];
            // With no Type attribute nothing is parsed and ERR_NONE is returned, leaving the type
            // UNKNOWN and both maps empty.
            if (installTypeAttrib != null)
            {
                // get UID list details
                string sListItemXPath;
                string sListType;
                int nListType;
                XmlNode rootList;
                // The parent installer decides, from the root and its Type attribute, which list
                // node holds the items, the XPath that selects each item, and the numeric list
                // type.
                if (!m_ParentInstaller.GetListDetails(manifestRoot, installTypeAttrib, out sListType, out sListItemXPath, out nListType, out rootList))
                {
                    return eErrors.ERR_LIST_DETAILS_MISSING;
                }

                if (nListType == (int)eInstallType.OFFER)
                {
                    m_nType = eInstallType.OFFER;
                }
                else if (nListType == (int)eInstallType.ADDIN)
                {
                    m_nType = eInstallType.ADDIN;
                }

                // set item list to be searched (units, offers, AddIns)
                // this list can have multiple items in it
                foreach (XmlNode rootListItem in rootList.SelectNodes(sListItemXPath))
                {
                    // get items UID and Version
                    string UID;
                    string Version;
                    // Every item needs a UID and Version; one bad item aborts the whole parse.
                    if (!ContentInstaller.GetUIDAndVersion(rootListItem, out UID, out Version))
                    {
                        return eErrors.ERR_UID_VERSION_MISSING;
                    }

                    // Dictionary.Add throws on a repeated UID, and neither this method nor the
                    // constructor catches that exception.
                    StoreItemNode(UID, rootListItem);
                    
                    // Note that multiple AddIn/Offer Details now match to one Manifest
                    // so if GameVersion is greater than the old game version detected
                    // we need to replace the game version required
                    
                    // Newer manifests include GameVersion element
                    XmlNode gameVersion = rootListItem.SelectSingleNode("GameVersion");
                    // Across items the highest GameVersion wins: starting from 1.0, items
                    // declaring 1.2 then 1.1 leave 1.2.
                    if (gameVersion != null)
                    {
                        try
                        {
                            //GameVersion is currently (Dragon's Age: Origins) a float in a string
                            //i.e. "1.0"
                            //To support this we need to set the game version required
                            //in this installinfo object to whichever is
                            //greater between the two
                            bool bisValidCompare = false;
                            // Values that fail to compare (no dot, bValid false) are ignored; a
                            // parse exception is logged and the item is still processed.
                            int nRes = IsVersionGreater(gameVersion.InnerText, m_sGameVersionRequired, out bisValidCompare);
                            if (bisValidCompare && nRes > 0)
                            {
                                m_sGameVersionRequired = gameVersion.InnerText;
                            }
                        }
                        catch (Exception e)
                        {
                            LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error,
                                "Error checking game version required: " + e.ToString());
                        }
                    }

                    // Get file list
                    XmlNode lstFiles = rootListItem.SelectSingleNode("FileList");
                    // Every item must have a FileList, even one that holds no folders.
                    if (lstFiles == null)
                    {
                        return eErrors.ERR_FILELIST_MISSING;
                    }

                    // Look through file items and extract install stuff
                    foreach (XmlNode nodeFileItem in lstFiles.ChildNodes)
                    {
                        string contentsSource;
                        string fileType;
                        string xmlType;
                        string fileSource;
                        // Any FileItem whose details can't be read aborts the parse.
                        if (!ContentInstaller.GetFileItemDetails(nodeFileItem, out contentsSource, out fileType, out xmlType, out fileSource))
                        {
                            LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "ExtractManifest Unknown FileItem type: " + xmlType);
                            return eErrors.ERR_FILEITEM_DETAILS_MISSING;
                        }

                        // Only folder items become install entries; other item types are skipped
                        // here.
                        if (xmlType == "folder")
                        {
                            string destinationFolder = GetDestinationFolder(fileType);
                            // An unmapped folder type aborts the parse with ERR_NO_DST_FOR_TYPE.
                            if (destinationFolder == null)
                            {
                                // unknown filetype for folder
                                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error: ignoring folder entry for src: " + fileSource + ", type: " + fileType + " (no destination folder for this type).");
                                return eErrors.ERR_NO_DST_FOR_TYPE;
                            }
                            AddFolderEntry(UID, fileSource, destinationFolder);
                        }
                    }
                }

            }

            return eErrors.ERR_NONE;
        }

        /// <summary>
        /// Case-insensitive through ToLower: Modules resolves to modules\, and an unknown type
        /// returns null.
        /// </summary>
        private string GetDestinationFolder(string sFileType)
        {
            if (!m_TypePathMap.TryGetValue(sFileType.ToLower(), out string folder))
            {
                folder = null;
            }
            return folder;
        }

        private void StoreItemNode(string UID, XmlNode rootListItem)
        {
            m_UIDNodeMap.Add(UID, rootListItem);
        }

        /// <summary>
        /// Creates the UID's list on first use and appends to it, so folders keep manifest order.
        /// </summary>
        private void AddFolderEntry(string UID, string srcFolder, string dstFolder)
        {
            // search this list for matching UID
            List<FolderEntry> matchingFolderArray = null;
            bool bFound = m_InstallMap.TryGetValue(UID, out matchingFolderArray);
            if (!bFound)
            {
                matchingFolderArray = new List<FolderEntry>();
                m_InstallMap.Add(UID, matchingFolderArray);
            }

            matchingFolderArray.Add(new FolderEntry(srcFolder, dstFolder));
        }
    }

    /// <summary>
    /// Immutable pair of a source folder as named in the manifest and the destination folder taken
    /// from m_TypePathMap.
    /// </summary>
    public class FolderEntry
    {
        private string m_sSrc;
        private string m_sDst;

        public string Source { get { return m_sSrc; } }
        public string Destination { get { return m_sDst; } }

        public FolderEntry(string sSrc, string sDst)
        {
            m_sSrc = sSrc;
            m_sDst = sDst;
        }
    }
}
