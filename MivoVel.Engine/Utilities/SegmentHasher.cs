using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// Segment metainfo.
    /// </summary>
    [Serializable]
    public sealed class SegmentInfo
    {
        [NonSerialized]
        private long _offset = 0;
        [NonSerialized]
        private uint _size = 0;
        private byte[] _SHA1 = new byte[20];

        internal SegmentInfo() { }

        /// <summary>
        /// byte offset in original file.
        /// </summary>
        public long Offset
        {
            get { return _offset; }
            internal set { _offset = value; }
        }

        /// <summary>
        /// byte size of segment.
        /// </summary>
        public uint Size
        {
            get { return _size; }
            internal set { _size = value; }
        }

        /// <summary>
        /// SHA1 hash of segment.
        /// </summary>
        public byte[] SHA1
        {
            get { return _SHA1; }
            internal set { _SHA1 = value; }
        }
    }


    /// <summary>
    /// The segment hasher is used to compute SHA1 hashes for a file in segments of a certain size, so
    /// that they may be integrity checked individually as well as a whole. Zero size segments are
    /// not permitted, and are done so at you own risk. Deserialization is used to compute an empty
    /// hash. Which is too say, an empty hash isn't permitted.
    /// </summary>
    [Serializable]
    public sealed class SegmentHasher
    {

        private long _fileSize = 0;
        public long FileSize
        {
            get { return _fileSize; }
        }

        private byte[] _SHA1 = new byte[20];
        public byte[] SHA1Hash
        {
            get { return _SHA1; }
        }

        private long _segmentSize = 0;
        public long SegmentSize
        {
            get { return _segmentSize; }
        }

        private readonly List<SegmentInfo> _segments = new List<SegmentInfo>();
        public List<SegmentInfo> Segments
        {
            get { return _segments; }
        }

        /// <summary>
        /// For serialization only.
        /// </summary>
        internal SegmentHasher() { }

        /// <summary>
        /// Constructor begins the hash computation.
        /// </summary>
        /// <param name="segmentSize">Desired div size in bytes.</param>
        /// <param name="targetFile">File to hash.</param>
        public SegmentHasher(long segmentSize, FileInfo targetFile)
        {
            _segmentSize = segmentSize;

            // Store the size of the file that we're computing a hash on here:
            _fileSize = targetFile.Length;

            // Compute hashes for each of these bloody segments, goddamnit.
            // Open the file for reads as a binary stream:
            using (FileStream stream = targetFile.OpenRead())
            {
                // current file location index, used for seeking:
                long loc = 0;

                // buffer to load segments into
                byte[] segBuffer = new byte[_segmentSize];

                // segment hashing instance:
                SHA1 shaSegment = SHA1.Create();

                // file hashing instance:
                SHA1 shaFile = SHA1.Create();

                // Load up the bloody segments:
                while (loc < _fileSize)
                {
                    // Initialize a new segment:
                    SegmentInfo info = new SegmentInfo();
                    info.Offset = loc;
                    info.Size = (uint)Math.Min(_fileSize - loc, _segmentSize);

                    // Copy local data into the buffer:
                    loc += stream.Read(segBuffer, 0, (int)info.Size);

                    // Compute a SHA1 hash for this block of data:
                    info.SHA1 = shaSegment.ComputeHash(segBuffer, 0, (int)info.Size);

                    // Add this segment block into the big ol' file hash:
                    shaFile.TransformBlock(segBuffer, 0, (int)info.Size, segBuffer, 0);

                    // Go on to the next segment and hash it up:
                    _segments.Add(info);

                    // Thank you, that will be all, Mr. Bond.		
                }// while(loc < _fileSize)

                // Close off the file hash and get the result:
                shaFile.TransformFinalBlock(segBuffer, 0, 0);
                _SHA1 = shaFile.Hash;
                shaSegment.Clear();
                shaFile.Clear();
            }// using(FileStream stream...)

            // Offsets are used on the network side to request specific segments
            // so we need to populate them:
            CalculateSegmentOffsets();
        }// SegmentHasher(long segmentSize, FileInfo targetFile)

        /// <summary>
        /// This is used strictly during a deserialize, and Hourglass requires it because
        /// the sizes at least are important to hashing.
        /// </summary>
        internal void CalculateSegmentOffsets()
        {
            long curLoc = 0;

            foreach (SegmentInfo segment in _segments)
            {
                // Set the segment offset to the location in the original file:
                segment.Offset = curLoc;
                segment.Size = (uint)Math.Min(_fileSize - curLoc, _segmentSize);

                // Jump to the next segment location we're gonna loop to, assuming a
                // linear segment hashing model:
                curLoc += segment.Size;
            }
        }// void CalculateSegmentOffsets()
    }// class SegmentHasher
}// namespace MivoVel.Engine.Utilities
