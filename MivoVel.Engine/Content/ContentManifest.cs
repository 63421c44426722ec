/*
 * Holds a list of content entries, each keyed by parent ID, content ID and version, and stores it
 * as XML. Lookups run under one static lock shared by every instance. A lookup can add a
 * NotDownloaded entry, and it loads the entry's details from the install info directory when none
 * are attached. LoadFromXml and SaveToXml return null or false instead of throwing on read, parse
 * or write failures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;

using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Content
{
    [Serializable]
    public class ContentManifest
    {
	    /// <summary>
	    /// Entries hands out this same list, so callers and the setter work on it without taking
	    /// ManifestLock.
	    /// </summary>
	    private List<ContentManifestEntry> _entries = new List<ContentManifestEntry>();
	    public List<ContentManifestEntry> Entries
	    {
		    get { return _entries; }
		    set { _entries = value; }
	    }

	    public ContentManifest()
	    {
	    }
	    /// <summary>
	    /// Static, so a single lock guards every manifest in the process.
	    /// </summary>
	    public static object ManifestLock = new object();

	    /// <summary>
	    /// Delegates the lookup, then attaches the given info to the found or new entry, replacing
	    /// any details read from disk; a null result leaves the info unattached.
	    /// </summary>
	    public ContentManifestEntry FindEntryForInfo(ArchiveInfo info, bool createIfMissing,
		    out bool bFoundExistingEntry)
	    {
		    ContentManifestEntry result = FindEntryForInfo(info.ParentContentID, info.ContentID, 
		    info.Version, info.LoadedFromFileName, createIfMissing,
		    out bFoundExistingEntry);
		    lock(ManifestLock)
		    {
			if(result != null)
				result.Info = info;
		    }
		    return result;
	    }

	    public ContentManifestEntry FindEntryForInfo(string parentContentId,
		    string contentId, string version, string infoFileName, bool createIfMissing,
		    out bool bFoundExistingEntry)
	    {
		    ContentManifestEntry entry = null;
		    bFoundExistingEntry = false;

		    lock(ManifestLock)
		    {

			    // The first entry matching all three keys wins, so a later duplicate is never
			    // returned; a null key matches only a null key.
			    for(int i = 0; i < _entries.Count; i ++)
			    {
				    ContentManifestEntry compareEntry = _entries[i];
				    if(compareEntry != null &&
					    String.Equals(compareEntry.ParentContentID, parentContentId) &&
					    String.Equals(compareEntry.ContentID, contentId) &&
					    String.Equals(compareEntry.Version, version))
				    {
					    // An existing entry keeps its recorded file name; the caller's name only
					    // fills an empty one.
					    if(compareEntry.InfoFileName.Length == 0)
						    compareEntry.InfoFileName = infoFileName;

					    entry = compareEntry;
					    bFoundExistingEntry = true;
					    break;
				    }
			    }
			    if(entry == null)
			    {
				    if(createIfMissing)
				    {
					    ContentManifestEntry newEntry = new ContentManifestEntry();

					    newEntry.State = ContentManifestState.NotDownloaded;
					    newEntry.ParentContentID = parentContentId;
					    newEntry.ContentID = contentId;
					    newEntry.Version = version;

					    newEntry.InfoFileName = infoFileName;

					    _entries.Add(newEntry);

					    entry = newEntry;
				    }
			    }

			    // Details load from the entry's stored name, not the caller's: a found entry
			    // holding "a.xml" loads "a.xml" even when "b.xml" is passed.
			    if(entry != null && entry.Info == null &
				    infoFileName != String.Empty && entry.InfoFileName.Length > 0)
			    {
				    // A failed load leaves Info null, so the next lookup tries again.
				    try
				    {
					    FileInfo newInfoFile = new FileInfo(InstallEnvironment.GetInfoDirectory().FullName +
						    @"\" + entry.InfoFileName);
					    if(newInfoFile.Exists)
						    entry.Info = ArchiveInfo.LoadFromFileInfo(newInfoFile);
				    }
				    catch(Exception)
				    {
				    }
			    }

		    }
		    



		    return entry;
	    }



        public static ContentManifest LoadFromXml(FileInfo manifestFile)
        {
            ContentManifest manifest = null;

            try
            {
                string xmlData = File.ReadAllText(manifestFile.FullName, Encoding.UTF8);
                // An empty file gives null, the same result as a failed parse.
                if (xmlData.Length > 0)
                    manifest = Serialization.DeserializeObjectFromXml<ContentManifest>(xmlData);
            }
            catch (Exception)
            {
                manifest = null;
            }

            return manifest;
        }

        public static bool SaveToXml(ContentManifest manifest, FileInfo manifestFile)
        {
            bool bSuccess = false;
            try
            {
                string xmlData = Serialization.SerializeObjectToXml(manifest);
                File.WriteAllText(manifestFile.FullName, xmlData);

                // A new FileInfo is needed because FileInfo caches Exists from when it was first
                // read.
                manifestFile = new FileInfo(manifestFile.FullName);
                bSuccess = manifestFile.Exists;
            }
            catch (Exception)
            {
                bSuccess = false;
            }

            return bSuccess;
        }


	    /// <summary>
	    /// Logs one line per non-null entry as "parent, id, version", without taking ManifestLock.
	    /// </summary>
	    public void dump()
	    {
		    for(int i = 0; i < _entries.Count; i ++)
		    {
			    ContentManifestEntry entry = _entries[i];
			    if(entry != null)
				    LogMessageGenerator.Generate(this, EventLogEntryType.Information, entry.ParentContentID + ", " +
					    entry.ContentID + ", " + entry.Version);
		    }
	    }
    }
}
