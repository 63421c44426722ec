/*
 * Opens an existing file for reading through the Win32 CreateFile call, using P/Invoke, and
 * releases the handle later with CloseHandle. Open stores the raw handle in a field that Close
 * passes on, so each instance must be opened before it is closed.
 */
using System;
using System.Runtime.InteropServices;

namespace MivoVel.Engine.HighPerformanceIO
{
    public class OptimizedFileReader
    {
        #region Constants 
        const uint GENERIC_READ = 0x80000000;
        const uint OPEN_EXISTING = 3;
        #endregion

        private IntPtr handle;

        #region P/Invoke Function Declarations

        [DllImport("kernel32", SetLastError = true)]
        static extern IntPtr CreateFile(
               string FileName,          // file name
               uint DesiredAccess,       // access mode
               uint ShareMode,           // share mode
               uint SecurityAttributes,  // Security Attributes
               uint CreationDisposition, // how to create
               uint FlagsAndAttributes,  // file attributes
               int hTemplateFile         // handle to template file
               );

        [DllImport("kernel32", SetLastError = true)]
        static extern unsafe bool ReadFile(
                IntPtr hFile,        // handle to file
                void* pBuffer,        // data buffer
                int NumberOfBytesToRead,    // number of bytes to read
                int* pNumberOfBytesRead,    // number of bytes read
                int Overlapped          // overlapped buffer
                );

        [DllImport("kernel32", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject); // handle to object
        #endregion

        public bool Open(string FileName)
        {
            // A share mode of 0 keeps any other open of the file from succeeding while this handle
            // is held. OPEN_EXISTING makes the call fail instead of creating a file that is
            // missing.
            handle = CreateFile(
                                FileName,
                                GENERIC_READ,
                                0,
                                0,
                                OPEN_EXISTING,
                                0,
                                0
                                );

            // CreateFile reports failure as INVALID_HANDLE_VALUE (-1). Zero is also counted as
            // failure, so only a usable handle gives true.
            return (handle != System.IntPtr.Zero && handle != new System.IntPtr(-1));
        }

        public bool Close()
        {

            return CloseHandle(handle);
        }
    }
}
