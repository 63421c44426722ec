using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Content
{
    /// <summary>
    /// This class holds information about a specific archive.  Archives have unique ID's within
    /// the content system, and are actually the only objects that are acquired, and can have thier
    /// information updated.
    /// </summary>
    public class ArchiveInfo
    {
        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The archive file name. There is a one to one relationship between an archive file and a ArchiveInfo
        /// file.
        /// </summary>
        private string _loadedFromFileName = null;
        public string LoadedFromFileName
        {
            get { return _loadedFromFileName; }
            set { _loadedFromFileName = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// A container for install information.
		/// </summary>
		private InstallInfo _installInfo = null;
        public InstallInfo InstallerInfo
        {
            get { return _installInfo; }
			set { _installInfo = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The content ID that this archive belongs to.
        /// </summary>
        private string _parentContentID = null;
        public string ParentContentID
        {
            get { return _parentContentID; }
            set { _parentContentID = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The unique ID for the archive.
        /// </summary>
        private string _contentID = null;
        public string ContentID
        {
            get { return _contentID; }
            set { _contentID = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The version of this archive.
        /// </summary>
        private string _version = "0.0";
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The name of the downloaded file after it is successfully acquired.
        /// </summary>
        private string _dataFileName = null;
        public string DataFileName
        {
            get { return _dataFileName; }
            set { _dataFileName = value; }
        }

        public string SafeDataFileName
        {
            get
            {
                if ((DataFileName == null) || (DataFileName.Length == 0))
                {
                    // This is an old archive that doesn't specifically have a data filename, so we need to 
                    // generate one from the download URL.
                    try
                    {
                        string[] pathChunks = DownloadURL.Split('/');
                        if (pathChunks.Length > 0)
                        {
                            return pathChunks[pathChunks.Length - 1];
                        }
                    }
                    catch
                    {
                        return string.Empty;
                    }
                    return string.Empty;
                }
                else
                {
                    return DataFileName;
                }

            }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// An absolute URL path to download this archive from.
        /// </summary>
        private string _downloadURL = null;
        public string DownloadURL
        {
            get { return _downloadURL; }
            set { _downloadURL = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        private long _fileSize = 0;
        public long FileSize 
        {
            get { return _fileSize; }
            set { _fileSize = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The file hash is contains checksums for each segment, each item is 20 bytes + a 20 byte file hash.
        /// </summary>
        private byte[] _fileHash = new byte[20];
        public byte[] FileHash
        {
            get { return _fileHash; }
            set { _fileHash = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// How big each segment is.  Segments seem to be best at between 500k - 900k.
        /// </summary>
        private int _segmentSize = 0;
        public int SegmentSize
        {
            get { return _segmentSize; }
            set { _segmentSize = value; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// A list of segments, which correspond to a chunk of the file, together with hashes for those 
        /// chunks.
        /// </summary>
        private readonly List<ArchiveInfoSegment> _segments = new List<ArchiveInfoSegment>();
        public List<ArchiveInfoSegment> Segments
        {
            get { return _segments; }
        }

        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Create a new instance of ArchiveInfo
        /// </summary>
        public ArchiveInfo()
        {
        }
        /////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Serialize ArchiveInfo to a BinaryWrite stream.
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            Serialization.SerializeDynamicString(writer, ParentContentID);
            Serialization.SerializeDynamicString(writer, ContentID);
            Serialization.SerializeDynamicString(writer, Version);

            Serialization.SerializeDynamicString(writer, DataFileName);

            Serialization.SerializeDynamicString(writer, DownloadURL);
            writer.Write(FileSize);

            if (FileHash == null)
            {
                writer.Write(0);
            }
            else
            {
                writer.Write(FileHash.Length);
                if (FileHash.Length > 0)
                {
                    writer.Write(FileHash);
                }
            }

            writer.Write(SegmentSize);
            writer.Write(Segments.Count);
            foreach (ArchiveInfoSegment segment in Segments)
            {
                segment.Serialize(writer);
            }
        }// void Serialize(BinaryWriter writer)

        /////////////////////////////////////////////////////////////////////////////
        public void Deserialize(BinaryReader reader)
        {
            // Bug #74 Make sure the segments are cleared.  Not sure how they're
            // preserved from one invocation to the next, but we'll just be doubly 
            // sure that they are.
            Segments.Clear();

            ParentContentID = Serialization.DeserializeDynamicString(reader);
            ContentID = Serialization.DeserializeDynamicString(reader);
            Version = Serialization.DeserializeDynamicString(reader);

            DataFileName = Serialization.DeserializeDynamicString(reader);

            DownloadURL = Serialization.DeserializeDynamicString(reader);
            FileSize = reader.ReadInt64();
            int hashLength = reader.ReadInt32();
            if (hashLength > 0)
            {
                FileHash = reader.ReadBytes(hashLength);
            }
            else
            {
                // {A519C250-FE79-47bf-A54C-068D8066C078} 
                // Hash lengths of 0 are troublesome!  At least they were in the depths of the guts of
                // Hourglass.  If there's no file hash, just create an empty one:
                FileHash = new byte[20];
            }

            SegmentSize = reader.ReadInt32();
            int segmentCount = reader.ReadInt32();
            for (int index = 0; index < segmentCount; index++)
            {
                ArchiveInfoSegment segment = new ArchiveInfoSegment();
                segment.Deserialize(reader);
                Segments.Add(segment);
            }
        }// void Deserialize(BinaryReader reader)

        /////////////////////////////////////////////////////////////////////////////

        public static ArchiveInfo LoadFromFileInfo(FileInfo archiveFileInfo)
        {
            ArchiveInfo info = new ArchiveInfo();

            try
            {
                // Set the load filename:
                info.LoadedFromFileName = archiveFileInfo.Name;

                // Lame attempt to avoid out-of-disk disk-access-delay bug on async downloading
                // queue:
                Thread.Sleep(0);

                using (FileStream stream = archiveFileInfo.OpenRead())
                {
                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        info.Deserialize(reader);
                    }

                }// using (FileStream stream..
                return info;
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(null, EventLogEntryType.Error,
                    "Error loading archive information. Exception: " + ex.ToString());
                return null;
            }
        }// ArchiveInfo LoadFromFileInfo(FileInfo archiveFileInfo)
    }
}
