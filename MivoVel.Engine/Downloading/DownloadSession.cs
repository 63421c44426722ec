/*
 * Runs one download on a background thread and reports the outcome through DownloadComplete,
 * DownloadFailed or DownloadCancelled, with ProgressChanged raised for each block.
 * ThreadedDownload stores the url, the folder and an optional byte range, then starts Download.
 * Download opens a DownloadData, checks disk space and the stream, and calls ReadStream.
 * ReadStream copies blocks either into the file at DownloadingTo or, when BufferedWriter is set,
 * into queued writes at their file offsets. _stateLock guards _running and _data, which the worker
 * and Cancel share. Whichever of them clears _running first raises the one final event.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.HighPerformanceIO;

namespace MivoVel.Engine.Downloading
{
    /// <summary>
    /// One download on a worker thread: a whole file into DownloadingTo, or one byte range handed
    /// to a buffered writer. The result is reported through the events.
    /// </summary>
    public class DownloadSession
    {
        const int READ_BLOCK_SIZE = 8192;

        private static IWebProxy _proxyOverride = null;
        public static IWebProxy ProxyOverride
        {
            get { return _proxyOverride; }
        }

        /// <summary>
        /// The override is set only when AppSettings.ProxyURI is not empty; otherwise the earlier
        /// value stays, and it starts as null.
        /// </summary>
        public static void InitProxy()
        {
            if (AppSettings.ProxyURI != string.Empty)
            {
                _proxyOverride = new WebProxy(AppSettings.ProxyURI);
            }
        }

        public event EventHandler DownloadComplete;
        public event EventHandler DownloadCancelled;
        public event EventHandler DownloadFailed;
        public event DownloadProgressHandler ProgressChanged;

        private object _userData;
        public object UserData
        {
            get { return _userData; }
            set { _userData = value; }
        }

        private IBufferedIOWriter _bufferedWriter;
        public IBufferedIOWriter BufferedWriter
        {
            get { return _bufferedWriter; }
            set { _bufferedWriter = value; }
        }

        private string _downloadingTo = string.Empty;
        public string DownloadingTo
        {
            get { return _downloadingTo; }
        }

        private object _stateLock = new object();
        private bool _running;
        private DownloadData _data;
        private string _url;
        private string _destFolder;
        private long _offset;
        private long _length;

        /// <summary>
        /// Downloads the whole file at url into destFolder.
        /// </summary>
        public bool ThreadedDownload(string url, string destFolder)
        {
            // An offset of -1 selects whole-file mode everywhere: the file is created fresh,
            // reading runs until the stream ends, and the total comes from DownloadData.FileSize.
            return ThreadedDownload(url, destFolder, -1, -1);
        }

        /// <summary>
        /// Downloads length bytes from offset of the file at url.
        /// </summary>
        public bool ThreadedDownload(string url, string destFolder, long offset, long length)
        {
            _url = url;
            _destFolder = destFolder;
            _offset = offset;
            _length = length;
            string[] urlParts = url.Split('/');
            // The local name is the url's last '/' segment; for example, a url ending in
            // /a/pack.dazip with the folder C:\dl gives C:\dl\pack.dazip.
            _downloadingTo = destFolder + "\\" + urlParts[urlParts.Length - 1];

            try
            {
                // _running is set before the thread starts, so the worker's first check sees a
                // live session. If starting the thread throws, the flag is cleared and false is
                // returned, and no event follows.
                _running = true;
                Thread worker = new Thread(new ThreadStart(Download));
                worker.IsBackground = true;
                worker.Start();
            }
            catch (Exception)
            {
                _running = false;
            }
            return _running;
        }

        /// <summary>
        /// Clears _running and closes _data if the worker has opened one, which ends ReadStream's
        /// loop at its next check. The worker then returns without an event, so DownloadCancelled
        /// is the only final event. A second Cancel, or one made after the worker finished, does
        /// nothing.
        /// </summary>
        public void Cancel()
        {
            lock (_stateLock)
            {
                if (!_running)
                {
                    return;
                }
                _running = false;
                if (_data != null)
                {
                    _data.Close();
                }
            }

            // Raised outside the lock, on the thread that called Cancel.
            if (DownloadCancelled != null)
            {
                DownloadCancelled(this, EventArgs.Empty);
            }
        }

        private void Download()
        {
            DownloadEventArgs failure = null;
            try
            {
                // Created outside the lock. If Cancel ran in the meantime, _running is already
                // false, so the new data is closed here and the worker exits silently.
                DownloadData data = (_offset == -1) ? DownloadData.Create(_url, _destFolder) : DownloadData.Create(_url, _destFolder, _offset, _length);
                lock (_stateLock)
                {
                    _data = data;
                    if (!_running)
                    {
                        if (data != null)
                        {
                            data.Close();
                        }
                        return;
                    }
                }

                // For a range, the total is the requested length. For a whole file, it is the size
                // DownloadData reports, and the disk space check uses the same figure.
                long total = (_offset == -1 && data != null) ? data.FileSize : _length;
                if (data == null)
                {
                    failure = new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_DOWNLOAD_DATA_NULL, _url);
                }
                else if (!FileHelpers.DiskSpaceCheck(total, new DirectoryInfo(_destFolder)))
                {
                    failure = new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_NOT_ENOUGH_DISK_SPACE, _url);
                }
                else if (data.DownloadStream == null)
                {
                    failure = new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_DOWNLOAD_STREAM_NULL, _url);
                }
                else
                {
                    failure = ReadStream(data.DownloadStream, total);
                }
            }
            catch (UriFormatException ex)
            {
                failure = new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_URI_FORMAT_EXCEPTION, ex.Message);
            }
            catch (Exception ex)
            {
                failure = new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_UNKNOWN_EXCEPTION, ex.Message);
            }

            // Every path that reaches this point closes _data. Only a session that was not
            // cancelled then clears _running and raises Failed or Complete.
            lock (_stateLock)
            {
                if (_data != null)
                {
                    _data.Close();
                }
                if (!_running)
                {
                    return;
                }
                _running = false;
            }

            if (failure != null)
            {
                if (DownloadFailed != null)
                {
                    DownloadFailed(this, failure);
                }
            }
            else if (DownloadComplete != null)
            {
                DownloadComplete(this, EventArgs.Empty);
            }
        }

        private DownloadEventArgs ReadStream(Stream stream, long total)
        {
            // fileOffset is 0 for a whole file and the range start otherwise. received counts the
            // bytes taken from the stream, so fileOffset + received is where each block belongs.
            long fileOffset = Math.Max(_offset, 0);
            long received = 0;
            FileStream file = null;
            try
            {
                if (_bufferedWriter == null)
                {
                    // A range opens the file without truncating it and seeks to its start, so
                    // sessions for different ranges can each fill their part of one file.
                    // ReadWrite sharing lets them hold it at the same time.
                    file = new FileStream(_downloadingTo, (_offset == -1) ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
                    file.Seek(fileOffset, SeekOrigin.Begin);
                }

                // Whole-file mode stops when Read returns 0 or less. Range mode also stops once
                // total bytes have arrived. Both modes stop when Cancel clears _running.
                while (_running && (_offset == -1 || received < total))
                {
                    // Range reads are capped at what is left; for example, with a total of 20000
                    // and 16384 already received, the read asks for 3616 bytes instead of 8192.
                    int toRead = (_offset == -1) ? READ_BLOCK_SIZE : (int)Math.Min(READ_BLOCK_SIZE, total - received);
                    byte[] chunk = new byte[toRead];
                    int count = stream.Read(chunk, 0, toRead);
                    if (count <= 0)
                    {
                        break;
                    }

                    if (file != null)
                    {
                        file.Write(chunk, 0, count);
                    }
                    else if (!_bufferedWriter.QueueWrite(new BufferedIO(chunk, fileOffset + received, count)))
                    {
                        // A refused queued write fails the download, and the message gives the
                        // file offset of that block.
                        return new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_UNKNOWN_EXCEPTION, "write refused at " + (fileOffset + received));
                    }

                    received += count;
                    if (ProgressChanged != null)
                    {
                        // The arguments are the size of this block, then total, received and total
                        // again, each cast to int.
                        ProgressChanged(this, new DownloadEventArgs(count, (int)total, (int)received, (int)total));
                    }
                }
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                }
            }

            // Only range mode checks for a short count; in whole-file mode, the end of the stream
            // counts as success. A cancelled range also comes here with a short count, but
            // Download drops that result because _running is already false.
            if (_offset != -1 && received < total)
            {
                return new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_UNKNOWN_EXCEPTION, "stream ended at " + received + " of " + total);
            }
            return null;
        }
    }
}
