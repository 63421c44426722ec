/*
 * Defines the states a content package can be in, and a manifest entry that holds one package's
 * state, identifiers, version and file names. The state and string values are ordinary serialized
 * members. The swarm attempt count and the archive info are kept out of both binary and XML
 * serialization, so a deserialized entry has 0 and null for them. Info loads the archive info on
 * first read from a file named by InfoFileName inside the install environment's info directory,
 * then caches it.
 */
using System;
using System.Xml.Serialization;
using System.IO;

using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Content
{ 
    /// <summary>
    /// A finite set of states.
    /// </summary>
    [Serializable]
    public enum ContentManifestState : byte
    {
        /// <summary>
        /// Each state has a fixed byte value, so keep existing numbers unchanged for already stored
        /// values to keep mapping to the same states.
        /// </summary>
        Unknown                         = 0x00,
        NotDownloaded                   = 0x01,
        Downloaded                      = 0x02,
        PartiallyDownloaded             = 0x03,
        Verified                        = 0x04,
        ConsumeSuccess                  = 0x05,
        ConsumeFail                     = 0x06,
        ConsumeCancel                   = 0x07,
        Deleted                         = 0x08,
        Consuming                       = 0x09,
        DownloadFailed                  = 0x0A,
        Extracting                      = 0x0B,
        ExtractSuccess                  = 0x0C,
        ExtractFail                     = 0x0D
        
    }

    /// <summary>
    /// An entry of the content manifest, holding the state and the identifying properties of a content package.
    /// </summary>
    [Serializable]
    public class ContentManifestEntry
    {
        //serialized
        ContentManifestState _state;

        /// <summary>
        /// Cache that the Info getter fills on demand; it stays null until a load succeeds or a
        /// value is assigned.
        /// </summary>
        [NonSerialized]
        ArchiveInfo _info;

        /// <summary>
        /// Runtime-only counter; it is not persisted, and the constructor sets it to 0.
        /// </summary>
        [NonSerialized]
        int _swarmAttempts;

        [XmlIgnore]
        public int SwarmAttempts
        {
            get { return _swarmAttempts; }
            set { _swarmAttempts = value; }
        }
        public ContentManifestState State
        {
            get { return _state; }
            set { _state = value; }
        }
        public string ParentContentID
        {
            get { return this._parentContentID; }
            set { this._parentContentID = value; }
        }
        public string ContentID
        {
            get { return this._contentID; }
            set { this._contentID = value; }
        }
        public string Version
        {
            get { return this._version; }
            set { this._version = value; }
        }
        public string InfoURL
        {
            get { return this._infoURL; }
            set { this._infoURL = value; }
        }
        public string InfoFileName
        {
            get { return this._infoFileName; }
            set { this._infoFileName = value; }
        }
        public string ContentFileName
        {
            get { return this._contentFileName; }
            set { this._contentFileName = value; }
        }

        /// <summary>
        /// The strings start empty rather than null because the Info getter reads
        /// InfoFileName.Length before trying a load.
        /// </summary>
        string _parentContentID = String.Empty;
        string _contentID = String.Empty;
        string _version = String.Empty;
        string _infoURL = String.Empty;
        string _infoFileName = String.Empty;
        string _contentFileName = String.Empty;


        //non-serialized
        [XmlIgnore]
        public ArchiveInfo Info
        {
            get
            {
                // A load is tried only while nothing is cached and a file name is set. A missing
                // file or a failed load leaves _info null, so the next read tries again.
                if (_info == null && InfoFileName.Length > 0)
                {
                    try
                    {
                        // The path is the info directory's full name, a backslash, then
                        // InfoFileName. Any exception from building it or loading the file is
                        // swallowed, and the getter returns null.
                        FileInfo archiveInfo = new FileInfo(InstallEnvironment.GetInfoDirectory().FullName + "\\" + InfoFileName);
                        if (archiveInfo.Exists)
                            _info = ArchiveInfo.LoadFromFileInfo(archiveInfo);
                    }
                    catch { }
                }
                return _info;
            }
            set
            {
                _info = value;
            }
        }



        public const int WRITER_LOCK_TIMEOUT = 1000;
        public const int READER_LOCK_TIMEOUT = 1000;

        public ContentManifestEntry()
        {
            this.SwarmAttempts = 0;
        }
    }
}
