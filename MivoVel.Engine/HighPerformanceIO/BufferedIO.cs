/*
 * Describes a window into a byte array, given as an offset and a length, together with a settable
 * ManualResetEvent. Only code inside this assembly can create instances, because the constructor
 * is internal.
 */
using System;
using System.Threading;

namespace MivoVel.Engine.HighPerformanceIO
{
    public sealed class BufferedIO : ICloneable
    {
        internal byte[] _buffer;
        long _length;
        long _offset;

        ManualResetEvent _waitHandle;

        public byte[] Buffer
        {
            get
            {
                return _buffer;
            }
        }

        public long Length
        {
            get
            {
                return _length;
            }
            set
            {
                _length = value;
            }
        }

        public long Offset
        {
            get
            {
                return _offset;
            }
            set
            {
                _offset = value;
            }
        }

        public ManualResetEvent WaitHandle
        {
            get
            {
                return _waitHandle;
            }
            set
            {
                _waitHandle = value;
            }
        }

        internal BufferedIO(byte[] buffer, long offset, long length)
        {
            _buffer = buffer;
            _length = length;
            _offset = offset;
        }

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone is shallow. The copy gets its own Offset and Length, but it shares the
        /// same byte array and wait handle, so writes through either one are visible to both.
        /// </summary>
        object ICloneable.Clone()
        {
            return MemberwiseClone();
        }

        #endregion
    }
}
