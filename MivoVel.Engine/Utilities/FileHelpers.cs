/*
 * Helpers that prepare and patch a local copy of a downloaded archive.
 * SynchronizeSparseFileWithArchive makes the file exactly the archive's size, as a sparse file
 * when WinSparseFile.CreateSparse succeeds and otherwise by writing zero bytes.
 * DetermineMissingFileSegments calls it when the size is wrong, then hashes the file segment by
 * segment and compares each hash with the archive's list, giving one flag per segment.
 * WriteBinaryBlockToFileSegment only writes inside a file that already has its full length, so the
 * file must be sized before blocks arrive. DiskSpaceCheck tests free space on the drive that holds
 * a directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;

using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.HighPerformanceIO;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// A set of helper functions for manipulating files.
    /// </summary>
    public static class FileHelpers
    {
        /// <summary>
        /// Writes a block of binary data to a segment within a specified file.
        /// </summary>
        /// <param name="sparseFile">The file to modify.</param>
        /// <param name="block">The block to write.</param>
        /// <param name="offset">The offset in the file where the block starts.</param>
        /// <param name="length">The number of bytes of the block to write.</param>
        /// <returns>true if successful, false otherwise.</returns>
        public static bool WriteBinaryBlockToFileSegment(FileInfo sparseFile, byte[] block, long offset, int length)
        {
            bool bSuccess = false;
            // nFailCount counts only caught exceptions; each one is logged and followed by a pause
            // of AppSettings.BinaryWriteRetryTimeout before the next attempt, up to
            // AppSettings.BinaryWriteRetryCount attempts. A missing file or a block outside it
            // fails at once.
            int nFailCount = 0;

            while (!bSuccess && nFailCount < AppSettings.BinaryWriteRetryCount)
            {
                try
                {
                    // The write must stay inside the current file length, so the file is never
                    // grown here; e.g. with a 1000-byte file and offset 900, length 100 passes
                    // (900 + 100 = 1000) while length 101 does not.
                    if (sparseFile.Exists && offset >= 0 && offset + length <= sparseFile.Length)
                    {
                        // FileShare.ReadWrite lets other handles on the same file, for reading or
                        // writing, stay open while this block is written.
                        using (FileStream fs = sparseFile.Open(FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        {
                            fs.Seek(offset, SeekOrigin.Begin);
                            fs.Write(block, 0, length);
                            // The flush comes before bSuccess is set, so an exception while
                            // flushing is caught and retried like a failed write.
                            fs.Flush();
                            bSuccess = true;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    LogMessageGenerator.Generate(null, System.Diagnostics.EventLogEntryType.Error,
                        "Error writing block to file segment! File=" + sparseFile.Name + " Offset=" + offset.ToString() + " Length=" + length.ToString() + " FailCount=" +
                        nFailCount + " Exception=" + e.ToString());
                    nFailCount++;
                    Thread.Sleep(AppSettings.BinaryWriteRetryTimeout);
                    bSuccess = false;
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Compares the given file with ArchiveInfo and determines which segments are missing.
        /// </summary>
        /// <param name="file">The file to compare to the archive.</param>
        /// <param name="info">The archive info for the archive.</param>
        /// <returns>A list where each entry represents a segment of the file.</returns>
        public static List<bool> DetermineMissingFileSegments(FileInfo file, ArchiveInfo info)
        {
            // Any exception, including one from resizing or hashing, gives null, the same result
            // as a missing file or a segment count mismatch, so a null result only means no
            // comparison was made.
            try
            {
                if (file == null ||
                    info == null)
                { return null; }

                if (!file.Exists)
                { return null; }

                if(file.Length != info.FileSize)
                {
                    //Need to create a sparse file if it doesn't exist, as SegmentHasher will not work
                    //on the file if it's not the right size.
                    if (!FileHelpers.SynchronizeSparseFileWithArchive(info.FileSize, file))
                    { return null; }
                }

                // The FileInfo is rebuilt because the resize may have deleted and recreated the
                // file, and the old instance keeps the length it had already read.
                file = new FileInfo(file.FullName);
                if (file.Exists && file.Length == info.FileSize)
                {
                    SegmentHasher LocalFileInfoHash = new SegmentHasher(info.SegmentSize, file);
                    // Segments are compared index by index, so both lists must have the same
                    // count; otherwise null is returned rather than a partial list.
                    if (LocalFileInfoHash.Segments.Count == info.Segments.Count)
                    {
                        List<bool> segments = new List<bool>();
                        for (int i = 0; i < LocalFileInfoHash.Segments.Count; i++)
                        {
                            // true means segment i's local SHA1 equals the archive's hash over the
                            // archive hash's length, so the segment is already present; e.g. a
                            // result of [true, false, true] means only the second segment differs
                            // from the archive.
                            segments.Add(BlockHelpers.ByteMatch(LocalFileInfoHash.Segments[i].SHA1, 0, info.Segments[i].Hash, 0, info.Segments[i].Hash.Length));
                        }
                        return segments;
                    }
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Verifies that the sparse file is of the expected size.
        /// </summary>
        /// <param name="expectedSize">The expected size.</param>
        /// <param name="sparseFile">The sparse file to verify (and resize if not correct).</param>
        /// <returns>True if the file was verified, false if not.</returns>
        public static bool SynchronizeSparseFileWithArchive(long expectedSize, FileInfo sparseFile)
        {
            // A file of the right size is kept as is, without checking its contents; one of the
            // wrong size is deleted so it is rebuilt below from scratch.
            if (sparseFile.Exists)
            {
                //If a file exists and the size is wrong, attempt to delete it and start over.
                if (expectedSize != sparseFile.Length)
                {
                    sparseFile.Delete();
                    sparseFile.Refresh();
                }
            }

            //Create a brand new sparse file
            sparseFile = new FileInfo(sparseFile.FullName);
            if (!sparseFile.Exists)
            {
                //try to create a file
                bool bSparseFileCreated = false;

                // CreateSparse reports whether a sparse file could be made; false sends the method
                // to the fallback branch that writes real zero bytes.
                bSparseFileCreated = WinSparseFile.CreateSparse(sparseFile.FullName, expectedSize);
                Thread.Sleep(0);

                //Sparsly create a file.
                if (bSparseFileCreated)
                {
                    FileStream fs = null;
                    try
                    {
                        bool bExists = false;
                        // Polls until the new file is visible, yielding the thread with Sleep(0)
                        // on each pass; exceptions while probing are swallowed and the poll goes
                        // on.
                        while (!bExists)
                        {
                            try
                            {
                                sparseFile = new FileInfo(sparseFile.FullName);
                                bExists = sparseFile.Exists;
                                Thread.Sleep(0);
                            }
                            catch { }
                        }

                        // Any exception from opening or writing is swallowed, and the length wait
                        // below decides when the method moves on.
                        fs = File.Open(sparseFile.FullName, FileMode.Open, FileAccess.ReadWrite);
                        fs.Seek(expectedSize - 1, SeekOrigin.End);
                        fs.WriteByte(0);
                    }
                    catch
                    { }
                    finally
                    {
                        // The stream is flushed and disposed whether or not the write threw.
                        if (fs != null)
                        {
                            fs.Flush();
                            fs.Dispose();
                        }
                    }
                    sparseFile = new FileInfo(sparseFile.FullName);
                    // Waits until the length on disk equals expectedSize, building a new FileInfo
                    // each pass because an instance keeps the length it already read.
                    while (sparseFile.Length != expectedSize)
                    {
                        Thread.Sleep(0);
                        sparseFile = new FileInfo(sparseFile.FullName);
                    }
                }
                else
                {
                    //Non-sparse file, just keep allocating until it's the right size.
                    //This is generally only done on non-NTFS file systems.
                    int WRITE_BLOCK_SIZE = (1024 * 1024);
                    long nCumulativeWriteBlockSize = 0;
                    byte[] dummyBlock = new byte[WRITE_BLOCK_SIZE];
                    // FileMode.Append starts at the end of the file; the file does not exist on
                    // this path, so appending builds it from zero length.
                    using (FileStream fs = File.Open(sparseFile.FullName, FileMode.Append, FileAccess.Write))
                    {
                        while (nCumulativeWriteBlockSize < expectedSize)
                        {
                            int nWriteBlockSize = 0;
                            // The last pass writes only the remainder so the file ends at exactly
                            // expectedSize; e.g. for 2.5 MB the passes write 1 MB, 1 MB, then 0.5
                            // MB.
                            if (nCumulativeWriteBlockSize + WRITE_BLOCK_SIZE > expectedSize)
                            {
                                nWriteBlockSize = (int)(expectedSize - nCumulativeWriteBlockSize);
                                byte[] lastDummyBlock = new byte[nWriteBlockSize];
                                fs.Write(lastDummyBlock, 0, nWriteBlockSize);
                            }
                            else
                            {
                                nWriteBlockSize = WRITE_BLOCK_SIZE;
                                fs.Write(dummyBlock, 0, nWriteBlockSize);
                            }

                            fs.Flush();

                            nCumulativeWriteBlockSize += nWriteBlockSize;
                        }
                    }
                }
            }

            // Reports only whether the file exists, not whether its length matches expectedSize.
            sparseFile.Refresh();

            return sparseFile.Exists;
        }

        /// <summary>
        /// Checks that enough disk space exists in the target directory based on the given filesize.
        /// </summary>
        /// <param name="nFileSize">The filesize to validate.</param>
        /// <param name="dirInfo">The directory that will be tested.</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool DiskSpaceCheck(long nFileSize, DirectoryInfo dirInfo)
        {
            bool bResult = true;

            // The check is made on the drive root of the directory, so any folder on the same
            // volume gives the same result.
            DriveInfo drive = new DriveInfo(dirInfo.Root.FullName);
            // The file must fit while still leaving AppSettings.MinDiskSpace free; e.g. with 5 GB
            // free, a 4 GB file and a 2 GB margin, 5 < 6, so the check fails.
            if ((drive.AvailableFreeSpace) < (nFileSize + AppSettings.MinDiskSpace))
            {
                bResult = false;
            }

            return bResult;
        }
    }
}
