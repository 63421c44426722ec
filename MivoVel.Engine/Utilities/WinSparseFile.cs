using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// Creates empty files marked sparse, so the caller can grow them without writing the data.
    /// </summary>
    public static class WinSparseFile
    {
        const uint FSCTL_SET_SPARSE = 0x000900C4;

        [DllImport("kernel32", SetLastError = true)]
        static extern bool DeviceIoControl(
               SafeFileHandle hDevice,      // handle to file
               uint IoControlCode,          // operation
               IntPtr InBuffer,             // input data buffer
               int nInBufferSize,           // size of input data buffer
               IntPtr OutBuffer,            // output data buffer
               int nOutBufferSize,          // size of output data buffer
               out int pBytesReturned,      // byte count
               IntPtr Overlapped            // overlapped information
               );

        /// <summary>
        /// Creates the file at path with length 0 and marks it sparse; the caller grows it to size.
        /// Returns false, leaving no file behind, when the file can't be marked sparse.
        /// </summary>
        public static bool CreateSparse(string path, long size)
        {
            bool bSparse = false;
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    int bytesReturned;
                    bSparse = DeviceIoControl(fs.SafeFileHandle, FSCTL_SET_SPARSE, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytesReturned, IntPtr.Zero);
                }
            }
            catch (Exception)
            {
                // No kernel32 (Mono) or no file system support
                bSparse = false;
            }

            if (!bSparse)
            {
                try
                {
                    File.Delete(path);
                }
                catch { }
            }

            return bSparse;
        }
    }
}
