/*
 * Describes one byte range of a downloaded archive, with its offset, length, a hash buffer and a
 * retry counter, and writes or reads it in a fixed binary layout. Serialize and Deserialize must
 * be used as a pair: two Int64 values, an Int32 hash length, then that many hash bytes. A 20-byte
 * hash therefore takes 8 + 8 + 4 + 20 = 40 bytes.
 */
using System.IO;

namespace MivoVel.Engine.Content
{
    public class ArchiveInfoSegment
    {
        /// <summary>
        /// Declared for callers; nothing in this class compares DownloadAttempts with it.
        /// </summary>
        public const int MAX_SEGMENT_DOWNLOAD_ATTEMPTS = 5;

        #region Properties that require public access
        private long _offset = 0;
        private long _length = 0;
        private int _downloadAttempts = 0;

        public int DownloadAttempts
        {
            get { return _downloadAttempts; }
            set { _downloadAttempts = value; }
        }

        public long Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }

        public long Length
        {
            get { return _length; }
            set { _length = value; }
        }
        #endregion


        /// <summary>
        /// Stores a hash of this segment of the download.
        /// </summary>
        private byte[] _hash = new byte[20];
        /// <summary>
        /// Stores a hash of this segment of the download.
        /// </summary>
        public byte[] Hash
        {
            get { return _hash; }
            set { _hash = value; }
        }
        #region Serialization
        public void Serialize(BinaryWriter writer)
        {
            writer.Write(this.Offset);
            writer.Write(this.Length);
            if (this.Hash == null)
            {
                // A null hash is written as length 0, which Deserialize reads back as a new
                // zero-filled 20-byte array rather than null.
                writer.Write(0);
            }
            else
            {
                writer.Write(this.Hash.Length);
                if (this.Hash.Length > 0)
                {
                    writer.Write(this.Hash);
                }
            }
        }

        public void Deserialize(BinaryReader reader)
        {
            this.Offset = reader.ReadInt64();
            this.Length = reader.ReadInt64();
            int hashSize = reader.ReadInt32();
            if (hashSize > 0)
            {
                this.Hash = reader.ReadBytes(hashSize);
            }
            else
            {
                this.Hash = new byte[20];
            }
        }
        #endregion
    }
}
