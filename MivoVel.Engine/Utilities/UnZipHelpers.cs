/*
 * Extracts one named entry from an already opened SharpZipLib ZipFile, either to a file or to a
 * byte array. Both methods copy in 2048-byte chunks until Read returns 0 and report failure by
 * return value rather than by exception. The caller keeps ownership of the ZipFile and must close
 * it.
 */
using System.IO;

using ICSharpCode.SharpZipLib.Zip;

namespace MivoVel.Engine.Utilities
{
    public static class UnZipHelpers
    {
        // Finds the named entry in the archive and writes it out to the destination file
        public static bool LocateAndUnZipFileToDisk(ZipFile zipFile, string name, FileInfo destination)
        {
            // True only when the entry was found and fully copied; a missing entry returns false
            // without an exception.
            bool bSuccess = false;
            try
            {
                ZipEntry entry = zipFile.GetEntry(name);
                if (entry != null)
                {
                    using (Stream inputStream = zipFile.GetInputStream(entry))
                    {
                        // FileInfo.OpenWrite does not truncate, so an existing file is deleted
                        // first to avoid leftover bytes from a longer old file; Refresh clears the
                        // cached Exists state.
                        if (destination.Exists)
                        {
                            destination.Delete();
                            destination.Refresh();
                        }

                        using (FileStream outputStream = destination.OpenWrite())
                        {
                            int size = 2048;
                            byte[] buffer = new byte[size];
                            while (true)
                            {
                                // Read may return fewer bytes than the buffer holds, so only size
                                // bytes are written.
                                size = inputStream.Read(buffer, 0, buffer.Length);
                                if (size <= 0)
                                {
                                    break;
                                }
                                outputStream.Write(buffer, 0, size);
                            }
                        }
                    }
                    bSuccess = true;
                }
            }
            catch
            {
                bSuccess = false;
            }
            return bSuccess;
        }

        // Finds the named entry in the archive and returns its contents, or null on failure
        public static byte[] LocateAndUnZipFileToMemory(ZipFile zipFile, string name)
        {
            // Null means a missing entry or an error; an empty entry yields a zero-length array,
            // not null.
            byte[] fileData = null;
            try
            {
                ZipEntry entry = zipFile.GetEntry(name);
                if (entry != null)
                {
                    using (Stream inputStream = zipFile.GetInputStream(entry))
                    {
                        using (MemoryStream outputStream = new MemoryStream())
                        {
                            int size = 2048;
                            byte[] buffer = new byte[size];
                            while (true)
                            {
                                size = inputStream.Read(buffer, 0, buffer.Length);
                                if (size <= 0)
                                {
                                    break;
                                }
                                outputStream.Write(buffer, 0, size);
                            }
                            fileData = outputStream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                fileData = null;
            }
            return fileData;
        }
    }
}
