using System;
using System.Collections.Generic;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// Sometimes its desirable to use local buffers to contain smaller segments of a larger find. This
    /// class helps with that process.
    /// </summary>
    public sealed class BufferSegmentBuilder
    {

        public const int PacketSegmentSize = 1048576; //kind of large but it makes Hourglass faster.
        

        /// <summary>
        /// Segments suitable for socket bufferlist
        /// </summary>
        private List<ArraySegment<byte>> segments = new List<ArraySegment<byte>>();
        /// <summary>
        /// Constructor calculates the segments
        /// </summary>
        /// <param name="rawBuffer"></param>
        /// <param name="segmentSize"></param>
        public BufferSegmentBuilder(byte[] rawBuffer, int segmentSize)
        {
            if (segmentSize <= 0 || rawBuffer == null)
            {
                return;
            }

            int nFull = rawBuffer.Length / segmentSize;
            for (int i = 0; i < nFull; i++)
            {
                segments.Add(new ArraySegment<byte>(rawBuffer, i * segmentSize, segmentSize));
            }

            int nLast = rawBuffer.Length - nFull * segmentSize;
            if (nLast > 0)
            {
                segments.Add(new ArraySegment<byte>(rawBuffer, nFull * segmentSize, nLast));
            }
        }
        /// <summary>
        /// List of ArraySegments represents the segments
        /// </summary>
        public List<ArraySegment<byte>> Segments
        {
            get
            {
                return segments;
            }
        }
    }
}
