using System;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// This class is based on a sample on msdn to build very very very fast blockcopies
    /// using 64bit locations. This is migrated to 32 bit space for speed tests only. 
    /// </summary>
    public static class BlockHelpers
    {
        public unsafe static void BlockCopy(byte[] src, int srcIndex,
                                             byte[] dst, int dstIndex, int count)
        {
            if (src == null || srcIndex < 0 || dst == null || dstIndex < 0 || count < 0)
            {
                throw new System.ArgumentException();
            }

            int srcLen = src.Length;
            int dstLen = dst.Length;
            if (srcLen - srcIndex < count || dstLen - dstIndex < count)
            {
                throw new System.ArgumentException();
            }

            // Nothing to copy, and the indexes may lie at the end of the arrays
            if (count == 0)
            {
                return;
            }

            // The following fixed statement pins the location of the src and dst objects
            // in memory so that they will not be moved by garbage collection.
            fixed (byte* pSrc = &src[srcIndex], pDst = &dst[dstIndex])
            {
                byte* ps = pSrc;
                byte* pd = pDst;

                // Loop over the count in blocks of 4 bytes, copying an integer (4 bytes) at a time:
                for (int i = 0; i < count / 4; i++)
                {
                    *((int*)pd) = *((int*)ps);
                    pd += 4;
                    ps += 4;
                }

                // Complete the copy by moving any bytes that weren't moved in blocks of 4:
                for (int i = 0; i < count % 4; i++)
                {
                    *pd = *ps;
                    pd++;
                    ps++;
                }
            }
        }  // end BlockCopy

        public static bool ByteMatch(byte[] array1, int offset1, byte[] array2, int offset2, int count)
        {
            if (array1 == null)
            {
                throw new ArgumentNullException("array1");
            }

            if (array2 == null)
            {
                throw new ArgumentNullException("array2");
            }

            if (array1.Length - offset1 < count || array2.Length - offset2 < count)
            {
                return false;
            }

            for (int i = 0; i < count; i++)
            {
                if (array1[offset1 + i] != array2[offset2 + i])
                {
                    return false;
                }
            }

            return true;
        }
    }  // end class BlockHelpers
}
