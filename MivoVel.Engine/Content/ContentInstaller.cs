/*
 * Installs content packages from zip archives into a per-user documents folder in three steps.
 * GetInstallInfo constructs an InstallInfo for an archive. ExtractContent unpacks the archive into
 * temp\<archive name>\ under that folder. InstallContent then moves each listed folder out of the
 * extracted Contents subfolder to its destination and records each item in Settings\Offers.xml or
 * Settings\AddIns.xml. Because both steps derive the same temp path and InstallContent deletes
 * that folder at the end, extraction must run before every install. The loaded XML documents are
 * held in fields shared by the load, update and version-check methods, and extraction and
 * file-move progress is raised synchronously through multicast delegate fields.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using ICSharpCode.SharpZipLib.Zip;

using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Content
{
public class ContentInstaller
{
	// DELEGATE DEFINITIONS
	public delegate void ProgressMessageEventHandler(object sender, ProgressMessageEventArgs e);
	public delegate void ManifestProgressEventHandler(object sender, ManifestProgressEventArgs e);
	public delegate void ExtractProgressEventHandler(object sender, ExtractProgressEventArgs e);
	public delegate void InstallProgressEventHandler(object sender, InstallProgressEventArgs e);

	// CONSTANTS
	private const string _tempRelativePath = @"\temp\";



	///////////////////////////////////////
	//  DATA MEMBERS
	///////////////////////////////////////

	// DELEGATE EVENT LIST
	ManifestProgressEventHandler _manifestProgressDelegates = null;
	ExtractProgressEventHandler _extractProgressDelegates = null;
	InstallProgressEventHandler _installProgressDelegates = null;



	///////////////////////////////////////
	//  VARIABLES
	///////////////////////////////////////

	public string MyDocsPath
	{
		get { return this._myDocumentsDAPath; }
	}
	/// <summary>
	/// Root for the temp extraction folder, the Settings XML files and every install destination;
	/// it is set once in the constructor and never changed here.
	/// </summary>
	private string _myDocumentsDAPath = string.Empty;

	/// <summary>
	/// Both documents stay null until their Load method succeeds. The update methods do nothing
	/// while their document is null, and DoesItemNeedInstalling returns false unless both are
	/// loaded.
	/// </summary>
	private XmlDocument _offersXml = null;
	private XmlDocument _addInsXml = null;
	/// <summary>
	/// Serializes ExtractContent calls on this instance. InstallContent does not take this lock and
	/// relies on the named system mutex instead.
	/// </summary>
	private Object installlock = new Object();



	///////////////////////////////////////
	//  CONSTRUCTORS
	///////////////////////////////////////
		
	public ContentInstaller(string myDocumentsDAPath)
	{
		this._myDocumentsDAPath = myDocumentsDAPath;
	}



	///////////////////////////////////////
	//  METHODS
	// -----------------------------------
	//  DELEGATE HANDLERS
	///////////////////////////////////////

	public void AddManifestProgressHandler(ManifestProgressEventHandler eventHandler)
	{
		// Delegate combination, so a handler added twice is invoked twice, and one Remove call
		// takes off one copy.
		this._manifestProgressDelegates += eventHandler;
	}

	public void RemoveManifestProgressHandler(ManifestProgressEventHandler eventHandler)
	{
		this._manifestProgressDelegates -= eventHandler;
	}

	public void AddExtractProgressHandler(ExtractProgressEventHandler eventHandler) 
	{
		this._extractProgressDelegates += eventHandler;
	}

	public void RemoveExtractProgressHandler(ExtractProgressEventHandler eventHandler)
	{
		this._extractProgressDelegates -= eventHandler;
	}

	public void AddInstallProgressHandler(InstallProgressEventHandler eventHandler)
	{
		this._installProgressDelegates += eventHandler;
	}

	public void RemoveInstallProgressHandler(InstallProgressEventHandler eventHandler)
	{
		this._installProgressDelegates -= eventHandler;
	}


	/// <summary>
	/// Public, unlike the other two notifiers, so it can be raised from outside this class; the
	/// event args are built even when no handler is attached.
	/// </summary>
	public void NotifyManifestProgressListeners(long nArchiveSize, long nBytesTested)
	{
		// Create the event arguments
		ManifestProgressEventArgs args = new ManifestProgressEventArgs(nArchiveSize, nBytesTested);

		// Call the delegates
		if (this._manifestProgressDelegates != null)
		{
			// Handlers run synchronously on the caller's thread, and an exception thrown by a
			// handler propagates to the caller.
			this._manifestProgressDelegates(this, args);
		}
	}

	/// <summary>
	/// Called once per read chunk in ExtractManifest with the running total for the entry, the
	/// entry's declared size, the archive size and the length of the last chunk.
	/// </summary>
	private void NotifyExtractProgressListeners(long nCurrentFileSize, long nTotalFileSize, long nArchiveSize, long nBytesRead) 
	{
		// Create the event arguments
		ExtractProgressEventArgs args = new ExtractProgressEventArgs(nCurrentFileSize, nTotalFileSize, nArchiveSize, nBytesRead);

		// Call the delegates
		if (this._extractProgressDelegates != null)
		{
			this._extractProgressDelegates(this, args);
		}
	}
		

	/// <summary>
	/// MergeDirectoryContents calls this after each successful move with a processed count of 1,
	/// not a running total, so any total has to be kept by the handler.
	/// </summary>
	private void NotifyInstallProgressListeners(long nProcessedFiles, long nTotalFiles) 
	{
		// Create the event arguments
		InstallProgressEventArgs args = new InstallProgressEventArgs(nProcessedFiles, nTotalFiles);

		// Call the delegates
		if (this._installProgressDelegates != null)
		{
			this._installProgressDelegates(this, args);
		}
	}
		


	///////////////////////////////////////
	//  PROCESSING METHODS
	///////////////////////////////////////

	public InstallInfo GetInstallInfo(string sArchiveName)
	{
		LogMessageGenerator.Generate(this, EventLogEntryType.Information, "-----------------------------------------------------------------------------------");
		LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Processing manifest for: " + sArchiveName);


		// The installer passes itself to InstallInfo. A result whose Error is not ERR_NONE is
		// returned to the caller without a further log entry here.
		InstallInfo retInfo = new InstallInfo(sArchiveName, this);

		if (retInfo.Error == InstallInfo.eErrors.ERR_NONE)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Successfully processed manifest.");
		}

		return retInfo;
	}

	/// <summary>
	/// Returns true only when the archive exists and every entry was extracted. A missing archive
	/// or a rejected entry gives false and logs "Extraction failed!", while an exception, such as a
	/// failure opening the zip, is logged as unexpected.
	/// </summary>
	public bool ExtractContent(InstallInfo installInfo)
	{
		// Extracts archive to: myDocsDA_Path\temp\ArchiveName\

		bool bRetVal = false;

		try
		{
			// Only the extraction itself runs under the lock; logging happens after the lock is
			// released.
			lock (installlock)
			{
				// check file exists
				if (installInfo.ArchiveExists)
				{
					// extract and parse archive
					bRetVal = ExtractManifest(installInfo);
				}
			}

            if (bRetVal)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Extraction successful.");
            }
            else
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Extraction failed!");
            }		
        }
		catch (Exception ex)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Unexpected error extracting content: " + ex.ToString());
			bRetVal = false;
		}

		return bRetVal;
	}

	/// <summary>
	/// Opens an existing named mutex and waits up to 20 seconds for it. Returns true only when
	/// ownership was obtained. bInvalidName is set when no mutex of that name exists, and a timeout
	/// or any other exception leaves both flags false. AddInXMLMutex can be non-null even when
	/// false is returned, so callers decide whether to release it from the return value alone.
	/// </summary>
	private bool AcquireXMLMutex(string sMutexName, out Mutex AddInXMLMutex, out bool bInvalidName)
	{
		bool bRetVal = false;
		bInvalidName = false;
		AddInXMLMutex = null;

		try
		{
			AddInXMLMutex = Mutex.OpenExisting(sMutexName);
			// WaitOne returns false after 20000 ms without gaining ownership; the second argument
			// is the exitContext flag.
			bRetVal = AddInXMLMutex.WaitOne(20000, false);
			LogMessageGenerator.Generate(this, EventLogEntryType.Information, "After waiting on mutex signal value is: " + bRetVal);
		}
		catch (WaitHandleCannotBeOpenedException)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Install mutex not found.");
			bInvalidName = true;
		}
		catch (Exception ex)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Exception trying to acquire install mutex: " + ex.ToString());
		}
		return bRetVal;
	}

	/// <summary>
	/// For each UID in installInfo.UIDs, moves that UID's extracted folders into place and then
	/// records its item in the matching XML list. Processing stops at the first failure, so UIDs
	/// handled before it stay installed and their XML entries stay saved. After the loop the mutex
	/// is released if it was acquired and the temp folder is deleted, both only when no exception
	/// reaches the outer catch. The archive is deleted only on success and only when
	/// bDeleteAfterInstall is true.
	/// </summary>
	public bool InstallContent(InstallInfo installInfo, bool bDeleteAfterInstall)
	{
		bool bRetVal = false;

		try
		{
			// Copy the content, only if the mutex could be acquired
			Mutex AddInXMLMutex = null;			
			bool bInvalidParameter = false;

            // First time acquire may be null, this is ok we still want to continue and install content
			bool bMutexOpen = AcquireXMLMutex(AppSettings.DA_ADDIN_XML_MUTEX_NAME, out AddInXMLMutex, out bInvalidParameter);
			// Installation goes ahead when the mutex was acquired or when no mutex by that name
			// exists. A timeout or another acquisition error installs nothing and returns false,
			// but the temp folder is still deleted.
			bool bMutexOk = bMutexOpen ? true : bInvalidParameter;

            // Must match sLocalPath in ExtractManifest. With ArchiveNameNoExtensionNoPath "Pack"
            // this is <docs>\temp\Pack\.
            string sTempExtractLocation = _myDocumentsDAPath + _tempRelativePath + installInfo.ArchiveNameNoExtensionNoPath + Path.DirectorySeparatorChar;

			// Loop through each UID
			if (bMutexOk && this.LoadOffersXml() && this.LoadAddInsXml())
			{
				// If the temp folder is missing, nothing is installed and false is returned.
				DirectoryInfo tempDirInfo = new DirectoryInfo(sTempExtractLocation);
				if (tempDirInfo.Exists)
				{
					// Starts true and is cleared on the first failure; both loops check it before
					// each iteration and stop.
					bRetVal = true;
					foreach (string UID in installInfo.UIDs)
					{
						// Exit if an error occurred
						if (!bRetVal) break;

						// Loop through new content
						foreach (FolderEntry fld in installInfo.GetFolderEntry(UID))
						{
							// Exit if an error occurred
							if (!bRetVal) break;

							// Process folders
							if (fld.Source != string.Empty && fld.Destination != string.Empty)
							{
								// Example: Source "Scripts" gives <temp>\Contents\Scripts, and
								// Destination "AddIns\%UID" with UID "abc" gives
								// <docs>\AddIns\abc. Only the literal "%UID" is replaced,
								// case-sensitively.
								string sSource = sTempExtractLocation + "Contents" + Path.DirectorySeparatorChar + fld.Source;
                                string sDestination = _myDocumentsDAPath + Path.DirectorySeparatorChar + fld.Destination.Replace("%UID", UID);

								// Source and destination must stay inside their folders
								if (!IsPathInsideFolder(sSource, sTempExtractLocation) || !IsPathInsideFolder(sDestination, _myDocumentsDAPath))
								{
									// Breaking here makes the outer loop stop at its next check,
									// and the XML update for this UID is skipped because bRetVal
									// is false.
									bRetVal = false;
									LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error installing " + UID + " folder: " + fld.Source + ", path lies outside its folder.");
									break;
								}

								// A source folder missing from the extracted archive is skipped
								// without failing the install.
								if (DoesDirectoryExist(sSource))
								{
									// Debug info
									LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Installing " + UID + " folder: " + sSource + " to: " + sDestination);

									// Copy all folder contents to destination
									try
									{
										// &= keeps any earlier false. Because
										// MergeDirectoryContents moves files, a partial failure
										// leaves some files already at the destination and gone
										// from the temp folder.
										bRetVal &= MergeDirectoryContents(sSource, sDestination, installInfo);
									}
									catch (Exception ex)
									{
										LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error installing directory: " + sSource + " to: " + sDestination + ", exception: " + ex.ToString() + ", stacktrace: " + ex.StackTrace);
										bRetVal = false;
									}
								}
								else
								{
									LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Skipping folder " + sSource + " (doesn't exist).");
								}
							}
							else
							{
								// An entry with an empty Source or Destination is logged as an
								// error but does not clear bRetVal, so the install continues.
								LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Folder for " + UID + " couldn't be processed (src: " + fld.Source + ", dst: " + fld.Destination);
							}
						}

						// Update xml file

                        try
                        {
						    // The XML entry is written only when every folder of this UID
						    // installed. The update methods save to disk immediately, so each
						    // UID's entry is persisted before the next UID starts.
						    if (bRetVal)
						    {
							    XmlNode UIDListItem = installInfo.GetItemNode(UID);

							    // Sanity check
							    if (installInfo.Type == InstallInfo.eInstallType.OFFER)
							    {
								    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Updating Offers.xml");
								    this.UpdateOffersXml(UID, UIDListItem);
							    }
							    else if (installInfo.Type == InstallInfo.eInstallType.ADDIN)
							    {
								    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Updating AddIns.xml");
								    this.UpdateAddInsXml(UID, UIDListItem);
							    }
							    else
							    {
								    // Any other type, such as MODULE from GetListDetails, only
								    // logs here and leaves bRetVal unchanged.
								    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't update XML file, unknown install type: " + installInfo.Type);
							    }
						    }
                        }
                        catch (Exception ex)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't update XML file, error: " + ex.ToString());
                            bRetVal = false;                            
                        }
					}
				}
			}
	
			// Release the mutex
            try
            {
                // Released only if this call acquired it; when no mutex existed, AddInXMLMutex is
                // null.
                if (bMutexOpen)
                {
				    AddInXMLMutex.ReleaseMutex();
                }
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't release install mutex, error: " + ex.ToString());
            }

			// Delete file
			if (bRetVal)
			{
				if (bDeleteAfterInstall)
				{
					// Delete temp file
					try
					{
						File.Delete(installInfo.ArchiveName);
					}
					catch (Exception ex)
					{
						LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error attempting to delete content after install: " + ex.ToString());
					}
				}
				
				LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Install successful.");
			}
			else
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Install failed!");
			}

			// Delete temp folder
			try
			{
				// The recursive delete runs on success and failure alike, so a failed install has
				// to be extracted again before it can be retried.
				Directory.Delete(sTempExtractLocation, true);
			}
			catch (Exception ex)
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error attempting to delete temp zip folder: " + ex.ToString());
			}
		}
		catch (Exception ex)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Unexpected error installing content: " + ex.ToString());
			bRetVal = false;
		}

		return bRetVal;
	}

	/// <summary>
	/// Replaces or adds the OfferItem for UID in the loaded Offers document and saves it. The first
	/// existing OfferItem whose UID attribute matches case-insensitively is removed. A deep clone
	/// of newOfferItem, minus its first FileList child, is then imported and appended, so a
	/// reinstalled item moves to the end of the list. Does nothing unless LoadOffersXml has
	/// succeeded.
	/// </summary>
	public void UpdateOffersXml(string UID, XmlNode newOfferItem)
	{
		if (this._offersXml != null)
		{
			XmlElement root = this._offersXml.DocumentElement;

			// Remove existing item, if present
			foreach (XmlNode childNode in root.SelectNodes("OfferItem"))
			{
				XmlAttribute itemUID = childNode.Attributes["UID"];
				if (itemUID != null)
				{
					if (UID.ToLower() == itemUID.InnerText.ToLower())
					{
						root.RemoveChild(childNode);
						// Stopping at the first match also avoids enumerating further a node list
						// the loop has just changed; any later duplicates stay in place.
						break;
					}
				}
			}
		
			// Clone item
			XmlNode cloneNode = newOfferItem.Clone();
			if (cloneNode != null)
			{
				// Remove file list it's really annoying keeping both updated
				XmlNode childNode = cloneNode.SelectSingleNode("FileList");
				if (childNode != null)
				{
					cloneNode.RemoveChild(childNode);
				}

				// Add item
				root.AppendChild(this._offersXml.ImportNode(cloneNode, true));
			
				// Save document
				this._offersXml.Save(GetOffersXmlFileInfo().FullName);
			}
		}
	}

	/// <summary>
	/// Same replace-and-append procedure as UpdateOffersXml, applied to AddInItem elements of the
	/// AddIns document and saved to AddIns.xml.
	/// </summary>
	public void UpdateAddInsXml(string UID, XmlNode newAddInItem)
	{
		if (this._addInsXml != null)
		{
			XmlElement root = this._addInsXml.DocumentElement;

			// Remove existing item, if present
			foreach (XmlNode childNode in root.SelectNodes("AddInItem"))
			{
				XmlAttribute itemUID = childNode.Attributes["UID"];
				if (itemUID != null)
				{
					if (UID.ToLower() == itemUID.InnerText.ToLower())
					{
						root.RemoveChild(childNode);
						break;
					}
				}
			}
		
			// Clone item
			XmlNode cloneNode = newAddInItem.Clone();
			if (cloneNode != null)
			{
			
				// Remove file list it's really annoying keeping both updated
				XmlNode childNode = cloneNode.SelectSingleNode("FileList");
				if (childNode != null)
				{
					cloneNode.RemoveChild(childNode);
				}

				// Add item
				root.AppendChild(this._addInsXml.ImportNode(cloneNode, true));
			
				// Save document
				this._addInsXml.Save(GetAddInsXmlFileInfo().FullName);
			}
		}
	}

	public FileInfo GetOffersXmlFileInfo()
	{
		return new FileInfo(_myDocumentsDAPath + @"\Settings\Offers.xml");
	}

	public FileInfo GetAddInsXmlFileInfo()
	{
		return new FileInfo(_myDocumentsDAPath + @"\Settings\AddIns.xml");
	}

	/// <summary>
	/// Reloads Offers.xml into _offersXml and returns whether a document is now loaded. A missing
	/// file is first created with an XML declaration and an empty OfferList root, then read back
	/// like any existing file. A parse or I/O error, including a missing Settings folder, is logged
	/// and leaves _offersXml null.
	/// </summary>
	public bool LoadOffersXml()
	{
		try
		{
			// Cleared first so that a failed load never leaves a previous document in place.
			this._offersXml = null;
			FileInfo fi = GetOffersXmlFileInfo();

			// If file doesn't exist create a blank content list file
			if (!fi.Exists)
			{
				this._offersXml = new XmlDocument();

				XmlNode declareNode = this._offersXml.CreateXmlDeclaration("1.0", "UTF-8", null);
				XmlNode assetList = this._offersXml.CreateElement("OfferList");

				this._offersXml.AppendChild(declareNode);
				this._offersXml.AppendChild(assetList);
				this._offersXml.Save(fi.FullName);

				// Dropped so the new file is loaded through the same path as an existing one;
				// Refresh is needed because FileInfo caches Exists.
				this._offersXml = null;
				fi.Refresh();
			}

            // Load the file
            if (fi.Exists)
            {
                this._offersXml = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                this._offersXml.XmlResolver = null;
                this._offersXml.Load(fi.FullName);
            }
           
		}
		catch (Exception ex)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error loading Offers XML: " + ex.ToString());
		}

		return (this._offersXml != null);
	}

	/// <summary>
	/// Same as LoadOffersXml for AddIns.xml, with an empty AddInsList root when the file is
	/// created.
	/// </summary>
	public bool LoadAddInsXml()
	{
		try
		{
			this._addInsXml = null;
			FileInfo fi = GetAddInsXmlFileInfo();

			// If file doesn't exist create a blank content list file
			if (!fi.Exists)
			{
				this._addInsXml = new XmlDocument();

				XmlNode declareNode = this._addInsXml.CreateXmlDeclaration("1.0", "UTF-8", null);
				XmlNode assetList = this._addInsXml.CreateElement("AddInsList");

				this._addInsXml.AppendChild(declareNode);
				this._addInsXml.AppendChild(assetList);
				this._addInsXml.Save(fi.FullName);

				this._addInsXml = null;
				fi.Refresh();
			}

			// Load the file
			if (fi.Exists)
			{
				this._addInsXml = new XmlDocument();
				this._addInsXml.XmlResolver = null;
				this._addInsXml.Load(fi.FullName);
			}
		}
		catch (Exception ex)
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error loading AddIns XML: " + ex.ToString());
		}

		return (this._addInsXml != null);
	}


	/// <summary>
	/// Maps the manifest's type attribute, compared in lower case, to the item element name, the
	/// install type and the list node under rootNode. "offer" selects OfferList; "prc", "addins"
	/// and "addin" select AddInsList; "module" selects ModulesList. An unknown type, or a known
	/// type whose list element is missing, logs and returns false. A null typeAttribute throws.
	/// </summary>
	internal bool GetListDetails(XmlElement rootNode, XmlAttribute typeAttribute, out string sListType, out string sListItemType, out int nListType, out XmlNode itemList)
	{
		bool bManifestInvalid = false;
		sListItemType = string.Empty;

		// Read list type
		sListType = typeAttribute.InnerText.ToLower();

		nListType = (int)InstallInfo.eInstallType.UNKNOWN;
		itemList = null;

		if (sListType == "offer")
		{
			sListItemType = "OfferItem";
			nListType = (int)InstallInfo.eInstallType.OFFER;
			itemList = rootNode.SelectSingleNode("OfferList");
			if (itemList == null) 
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Process manifest failed (missing OfferList)");
				bManifestInvalid = true;
			}
		}
		else if (sListType == "prc"
		     ||  sListType == "addins"
		     ||  sListType == "addin")
		{
			sListItemType = "AddInItem";
			nListType = (int)InstallInfo.eInstallType.ADDIN; 
			itemList = rootNode.SelectSingleNode("AddInsList");
			if (itemList == null) 
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Process manifest failed (missing AddInsList)");
				bManifestInvalid = true;
			}
		}

        else if (sListType == "module")
        {
            sListItemType = "ModuleItem";
            nListType = (int)InstallInfo.eInstallType.MODULE;
            itemList = rootNode.SelectSingleNode("ModulesList");
            if (itemList == null)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Process manifest failed (missing ModulesList)");
                bManifestInvalid = true;
            }
        }

        else
		{
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Process manifest failed (unknown type)");
			bManifestInvalid = true;
		}

		return !bManifestInvalid;
	}

	/// <summary>
	/// Reads one file item's "src" and "Type" attributes. At most one trailing "/" or "\" is
	/// trimmed, so src "Scripts/" gives sFolder "Scripts" and sSource "Contents/Scripts". It
	/// returns true whenever it completes; a missing "src" or "Type" attribute throws a
	/// NullReferenceException.
	/// </summary>
	internal static bool GetFileItemDetails(XmlNode fileItem, out string sSource, out string sFileItemType, out string sFileType, out string sFolder)
	{
		bool bManifestInvalid = false;
	
		// Get folder attributes		
		sFolder = fileItem.Attributes["src"].InnerText;
		
		// Prune '/' or '\' from end of string
		if (sFolder.EndsWith(@"\") || sFolder.EndsWith(@"/"))
		{
			sFolder = sFolder.Remove(sFolder.Length - 1);
		}

		// Construct source
		sSource = @"Contents/" + sFolder;

		// Read file item type
		sFileItemType = fileItem.Attributes["Type"].InnerText.ToLower();

		// Read file type
		sFileType = fileItem.Name.ToLower();

		return !bManifestInvalid;
	}

	/// <summary>
	/// Needs both XML documents loaded, otherwise returns false. MODULE always returns true, and an
	/// unknown type returns false. OFFER and ADDIN look up the first item with a case-insensitively
	/// equal UID and return true when the incoming version is the same or later, with a missing
	/// Version counted as "0.0"; an item that isn't found returns true. Example: incoming "2.1"
	/// against installed "2.0.5" has minor 1 &gt; 0 and installs, while an unparsable version on
	/// either side compares as -1 and does not.
	/// </summary>
	internal bool DoesItemNeedInstalling(string UID, string version, int type)
	{
        if (this._addInsXml != null && this._offersXml != null)
        {
	        string sUIDListItemType = string.Empty;
	        XmlNode xmlDoc = null;
	
	        // Get item details
	        if (type == (int)InstallInfo.eInstallType.OFFER)
	        {
		        // Item
		        sUIDListItemType = "OfferItem";
		        xmlDoc = this._offersXml.DocumentElement;
	        }
	        else if (type == (int)InstallInfo.eInstallType.ADDIN)
	        {
		        // Item
		        sUIDListItemType = "AddInItem";
		        xmlDoc = this._addInsXml.DocumentElement;
	        }
	        else if (type == (int)InstallInfo.eInstallType.MODULE)
	        {
		        // If its a module we can only install everytime there is no versioning support
		        return true;
	        }
	
	        if (xmlDoc == null)
	        {
		        return false;
	        }
	
	        // Find
	        foreach (XmlNode UIDItem in xmlDoc.SelectNodes(sUIDListItemType))
	        {
		        XmlAttribute itemUID = UIDItem.Attributes["UID"];
		        if (itemUID != null)
		        {
                   string sItemUID =  itemUID.InnerText.ToLower();
			        if (UID.ToLower() == sItemUID.ToLower())
			        {
				        string sItemVersion = string.Empty;

				        XmlNode itemVer = UIDItem.SelectSingleNode("Version");
				        if (itemVer != null) 
				        {
					        sItemVersion = itemVer.InnerText;
				        }
				        else
				        {
					        sItemVersion = "0.0";
				        }

				        return (CompareVersionStrings(version, sItemVersion) >= 0);
			        }
		        }
	        }

	        return true;
        }

        return false;
	}

	/// <summary>
	/// Rejects a path that equals C:\ or C:\Documents and Settings, contains C:\Windows or
	/// C:\Program Files (all compared in lower case), or contains ".." anywhere; every other path
	/// is accepted.
	/// </summary>
	internal bool SafeToDeleteDirectory(string sFolderPath)
	{
		bool bRetVal = true;

		// Check we don't delete application folders
		if (sFolderPath.ToLower().Equals(@"c:\") ||
			sFolderPath.ToLower().Contains(@"c:\windows") ||
			sFolderPath.ToLower().Contains(@"c:\program files") ||
			sFolderPath.ToLower().Equals(@"c:\documents and settings") ||
			sFolderPath.Contains(".."))
		{
			bRetVal = false;
		}

		return bRetVal;
	}


	/// <summary>
	/// Streams every zip entry into the temp folder shared with InstallContent, creating parent
	/// folders as needed and overwriting existing files. Extraction stops with false at the first
	/// entry that resolves outside that folder or cannot be written, and entries already written
	/// stay on disk. A failure opening the archive itself throws to the caller.
	/// </summary>
	internal bool ExtractManifest(InstallInfo installInfo)
	{
		bool bRetVal = true;
		bool bForceStop = false;

		// Folder to extract to
		string sLocalPath = _myDocumentsDAPath + _tempRelativePath + installInfo.ArchiveNameNoExtensionNoPath + Path.DirectorySeparatorChar;

		// Verbose logging
		LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Extracting: " + installInfo.ArchiveName);
		LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Location: " + sLocalPath);

		// Open archive
		using (ZipInputStream s = new ZipInputStream(File.OpenRead(installInfo.ArchiveName)))
		{
			// Process entries
			ZipEntry theEntry;
			while ((theEntry = s.GetNextEntry()) != null)
			{
				// Calc save folder and filename of entry
				string fileName = sLocalPath + theEntry.Name;

				// Entry must resolve to a location inside the extraction folder
				if (!IsPathInsideFolder(fileName, sLocalPath))
				{
					// An entry name such as "..\x" resolves above sLocalPath and stops the whole
					// extraction, not just this entry.
					bRetVal = false;
					LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error extracting " + theEntry.Name + ", entry path lies outside: " + sLocalPath);
					break;
				}

				// Is it a directory
				if (theEntry.IsDirectory)
				{
					// Create directory
					Directory.CreateDirectory(fileName);

					// Dump output
					LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Extracted dir: " + theEntry.Name);
				}
				else
				{
					// Create root folders
					FileInfo fInfo = new FileInfo(fileName);
					// Zip archives may omit directory entries, so each file's parent folder is
					// created here.
					if (!fInfo.Directory.Exists)
					{
						fInfo.Directory.Create();
					}
			
					// Open file
					try
					{
						using (FileStream streamWriter = fInfo.Create())
						{
							// ZipInputStream.Read decompresses only the current entry and returns
							// 0 at its end.
							int size = 8192;
							byte[] data = new byte[size];
							int nTotalBytesRead = 0;

							// Read data from stream
							while (true)
							{
								size = s.Read(data, 0, data.Length);
								// Listeners are notified before the end check, so each entry ends
								// with a call whose BytesRead is 0. For example, reads of 8192,
								// 8192 and 3616 bytes for a 20000-byte file are followed by a
								// fourth call with 0 and a running total of 20000.
								nTotalBytesRead += size;

								// Notify progress listeners
								NotifyExtractProgressListeners(nTotalBytesRead, theEntry.Size, installInfo.ArchiveSize, size);

								// Break if complete
								if (size <= 0)
								{
									break;
								}

								// write to stream
								streamWriter.Write(data, 0, size);
							}

							// Dump output
							LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Extracted file: " + theEntry.Name);
						}
					}
					catch (Exception ex)
					{
						// A read or write failure, including one thrown by a progress handler,
						// stops extraction after this entry, and the partly written file is left
						// in place.
						bRetVal = false;
						bForceStop = true;

						LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error extracting " + theEntry.Name + ", exception: " + ex.ToString());
					}
				}

				// Break if an error occurred
				if (bForceStop) break;
			}
		}

		return bRetVal;
	}

	/// <summary>
	/// Resolves both paths with Path.GetFullPath, which collapses "." and ".." segments, then
	/// requires the path to start with the folder plus a trailing separator, ignoring case. The
	/// separator keeps &lt;docs&gt;\temp2\x from matching the folder &lt;docs&gt;\temp. The second
	/// test accepts the folder itself given without a trailing separator. Any path that GetFullPath
	/// rejects counts as outside.
	/// </summary>
	private static bool IsPathInsideFolder(string sPath, string sFolder)
	{
		try
		{
			string sFullFolder = Path.GetFullPath(sFolder);
			if (!sFullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				sFullFolder += Path.DirectorySeparatorChar;
			}

			string sFullPath = Path.GetFullPath(sPath);
			return sFullPath.StartsWith(sFullFolder, StringComparison.OrdinalIgnoreCase)
				|| (sFullPath + Path.DirectorySeparatorChar).Equals(sFullFolder, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Parses up to four dot-separated integers into major, minor, stage and revision, leaving
	/// missing parts at 0 and ignoring parts after the fourth; "1.2" gives 1, 2, 0, 0. Returns
	/// false when any present part fails int.Parse, such as "1.a" or an empty string, and parts
	/// parsed before the failure keep their values.
	/// </summary>
	internal static bool GetVersionFromString(string version, out int major, out int minor, out int stage, out int revision)
	{
		major = 0;
		minor = 0;
		stage = 0;
		revision = 0;
		bool isValid = false;

		string[] sVals = version.Split('.');
		if (sVals.Length > 0)
		{
			try
			{
				if (sVals.Length > 0)
				{
					major = int.Parse(sVals[0]);
				}
				if (sVals.Length > 1)
				{
					minor = int.Parse(sVals[1]);
				}
				if (sVals.Length > 2)
				{
					stage = int.Parse(sVals[2]);
				}
				if (sVals.Length > 3)
				{
					revision = int.Parse(sVals[3]);
				}
				isValid = true;
			}
			catch
			{
				isValid = false;
			}
		}

		return isValid;
	}

	internal static int IntCastBool(bool input)
	{
		if (input) return 1;
		else return 0;
	}

	internal static int CompareVersionStrings(string versionA, string versionB)
	{
		// Return values: 
		// -1 invalid data sent
		//  0 versions are the same
		//  1 versionA is later than versionB
		// -1 versionA is earlier than versionB

		int majorA, minorA, stageA, revisionA, majorB, minorB, stageB, revisionB;
		if (GetVersionFromString(versionA, out majorA, out minorA, out stageA, out revisionA) &&
			GetVersionFromString(versionB, out majorB, out minorB, out stageB, out revisionB))
		{
			if (majorA == majorB)
			{
				if (minorA == minorB)
				{
					if (stageA == stageB)
					{
						if (revisionA == revisionB)
						{
							return 0;
						}
						else
						{
							return (IntCastBool(revisionA > revisionB) * 2) - 1; 
						}
					}
					else
					{
						return (IntCastBool(stageA > stageB) * 2) - 1; 
					}
				}
				else
				{
					return (IntCastBool(minorA > minorB) * 2) - 1; 
				}
			}
			else
			{
				return (IntCastBool(majorA > majorB) * 2) - 1; 
			}
		}

		return -1;
	}

	/// <summary>
	/// Returns false, with both outputs empty, when the item has no UID attribute. A missing
	/// Version gives "0.0", the same default DoesItemNeedInstalling uses for installed items, so
	/// both sides compare alike.
	/// </summary>
	internal static bool GetUIDAndVersion(XmlNode rootListItem, out string UID, out string version)
	{
		bool retVal = false;
		
		UID = string.Empty;
		version = string.Empty;

		XmlAttribute UIDItem = rootListItem.Attributes["UID"];
		XmlNode itemVer = rootListItem.SelectSingleNode("Version");
		if (UIDItem != null)
		{
			UID = UIDItem.InnerText;
			
			version = string.Empty;
			if (itemVer != null) 
			{
				version = itemVer.InnerText;
			}
			else
			{
				version = "0.0";
			}
			
			retVal = true;
		}

		return retVal;
	}

	///////////////////////////////////////
	//  File helpers
	///////////////////////////////////////
	public bool MergeDirectoryContents(string srcDir, string dstDir, InstallInfo installInfo)
	{
		// Moves, not copies, every file under srcDir to the matching place under dstDir, recursing
		// into subfolders and creating destination folders; the emptied source folders stay
		// behind. An existing destination file is deleted first. Both the delete and the move are
		// tried up to AppSettings.FileMoveRetryCount times, sleeping FileMoveRetryTimeout between
		// attempts. Returns false once any file can't be moved, and the remaining entries at that
		// level are skipped.
		bool bRetVal = true;
		
		if (!dstDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
		{
			// The trailing separator lets file and folder names be appended by plain concatenation
			// below.
			dstDir += Path.DirectorySeparatorChar;
		}

		if (!DoesDirectoryExist(dstDir))
		{
			Directory.CreateDirectory(dstDir);
		}

		{
			string[] fileEntries = Directory.GetFileSystemEntries(srcDir);
			foreach (string srcEntry in fileEntries)
			{
				// Short circuit if we should stop
				if (!bRetVal) break;

				// Is it a sub folder (we recursion inception?)
				if (DoesDirectoryExist(srcEntry))
				{
					// Recurse
					bRetVal &= MergeDirectoryContents(srcEntry, dstDir + Path.GetFileName(srcEntry), installInfo);
				}
				else
				{
					// Construct destination path
					string destEntry = dstDir + Path.GetFileName(srcEntry);

					// Delete file first
					if (File.Exists(destEntry))
					{
						// A delete that still fails after every retry is only logged. The move
						// below then fails as well, since File.Move does not overwrite, and that
						// failure is reported.
						for (int nFailCount = 0; nFailCount < AppSettings.FileMoveRetryCount; nFailCount++)
						{
						    try
						    {
							    File.Delete(destEntry);
                                break;
						    }
						    catch (Exception ex)
						    {
							    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't delete old file: " + destEntry + ", FailCount=" + nFailCount + ", error: " + ex.ToString());
							    System.Threading.Thread.Sleep(AppSettings.FileMoveRetryTimeout);
						    }
						}
					}

					// Copy file down
					bool bMoved = false;
					// With FileMoveRetryCount at 0, no move is attempted and the entry counts as
					// failed.
					for (int nFailCount = 0; !bMoved && nFailCount < AppSettings.FileMoveRetryCount; nFailCount++)
					{
					    try
					    {
						    File.Move(srcEntry, destEntry);
						    bMoved = true;

						    // Notify delegates
						    NotifyInstallProgressListeners(1, installInfo.NumFiles);
					    }
					    catch (Exception ex)
					    {
						    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't move file: " + srcEntry + " to: " + destEntry + ", FailCount=" + nFailCount + ", error: " + ex.ToString());
						    System.Threading.Thread.Sleep(AppSettings.FileMoveRetryTimeout);
					    }
					}

					if (!bMoved)
					{
						bRetVal = false;
					}
				}
			}
		}

		return bRetVal;
	}
		
	
	/// <summary>
	/// True only when the path is an existing directory whose entries can also be listed. A file
	/// path, a missing folder or a folder that can't be read gives false, so MergeDirectoryContents
	/// handles an unreadable subfolder as a file.
	/// </summary>
	public bool DoesDirectoryExist(string sSrcPath)
	{
		bool bRetVal = false;

		try
		{
			if (Directory.Exists(sSrcPath))
			{
				Directory.GetFileSystemEntries(sSrcPath);
				bRetVal = true;
			}
		}
		catch(Exception)
		{
		}
		return bRetVal;
	}
}
}
