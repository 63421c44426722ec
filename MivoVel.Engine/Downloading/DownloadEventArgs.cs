/*
 * Carries one download notification, whose kind depends on the constructor used: a state text,
 * progress given as byte counts with derived percentages or as ready-made percentages, or an error
 * code with extra text. Fields the chosen constructor does not set keep their defaults, so a
 * progress instance has a null DownloadState and an error instance reports zero sizes. ErrorString
 * joins the fixed message for the code with the extra text.
 */
using System;

namespace MivoVel.Engine.Downloading
{
    public class DownloadEventArgs : EventArgs
    {
        /// <summary>
        /// Each code maps to a fixed English message in ErrorToString. Because _eError starts as
        /// ERR_DOWNLOAD_DATA_NULL, non-error instances also report that code as Error.
        /// </summary>
        public enum eErrors
        {
            ERR_DOWNLOAD_DATA_NULL = 0,
            ERR_COULDNT_CREATE_SPARSE_FILE,
            ERR_URI_FORMAT_EXCEPTION,
            ERR_UNKNOWN_EXCEPTION,
            ERR_NOT_ENOUGH_DISK_SPACE,
            ERR_THREADED_DOWNLOAD_FAILED,
            ERR_DOWNLOAD_CANCELLED,
            ERR_DOWNLOAD_STREAM_NULL
        }

        // data state changed
        string _downloadState = null;
        public string DownloadState
        {
            get
            {
                return _downloadState;
            }
        }

        // data progress changed
        int _streamPercent;
        public int StreamPercent
        {
            get
            {
                return _streamPercent;
            }
        }

        int _filePercent;
        public int FilePercent
        {
            get
            {
                return _filePercent;
            }
        }

        /// <summary>
        /// The size setters let a handler change counts after construction, but StreamPercent and
        /// FilePercent are computed once in the constructor and do not follow later changes.
        /// </summary>
        int _currentStreamSize;
        public int CurrentStreamSize
        {
            get
            {
                return _currentStreamSize;
            }
            set
            {
                _currentStreamSize = value;
            }
        }

        int _totalStreamSize;
        public int TotalStreamSize
        {
            get
            {
                return _totalStreamSize;
            }
            set
            {
                _totalStreamSize = value;
            }
        }

        int _currentFileSize;
        public int CurrentFileSize
        {
            get
            {
                return _currentFileSize;
            }
            set
            {
                _currentFileSize = value;
            }
        }

        int _totalFileSize;
        public int TotalFileSize
        {
            get
            {
                return _totalFileSize;
            }
            set
            {
                _totalFileSize = value;
            }
        }

        // data error occurred
        eErrors _eError = eErrors.ERR_DOWNLOAD_DATA_NULL;
        public eErrors Error
        {
            get
            {
                return _eError;
            }
        }

        string _sError;
        public string ErrorString
        {
            get
            {
                // Example: ERR_NOT_ENOUGH_DISK_SPACE with extra text "need 40 MB" gives "Not
                // enough disk space. need 40 MB". An empty extra text leaves just the fixed
                // message.
                string sReturnString = ErrorToString(_eError);
                if (_sError != string.Empty)
                {
                    sReturnString = sReturnString + " " + _sError;
                }
                return sReturnString;
            }
        }

        public DownloadEventArgs(eErrors eError, string sError)
        {
            _eError = eError;
            _sError = sError;
        }

        /// <summary>
        /// Percentages are truncated toward zero after scaling to 100. For example, 512 of 2048
        /// stream bytes gives 25, and 2047 of 2048 gives 99, not 100. A total of 0 or less yields 0
        /// instead of dividing by zero.
        /// </summary>
        public DownloadEventArgs(int currentStreamSize, int totalStreamSize, int currentFileSize, int totalFileSize)
        {
            _currentStreamSize = currentStreamSize;
            _totalStreamSize = totalStreamSize;
            _currentFileSize = currentFileSize;
            _totalFileSize = totalFileSize;
            _streamPercent = totalStreamSize > 0 ? (int)(((double)currentStreamSize / (double)totalStreamSize) * 100.0) : 0;
            _filePercent = totalFileSize > 0 ? (int)(((double)currentFileSize / (double)totalFileSize) * 100.0) : 0;
        }

        public DownloadEventArgs(string downloadState)
        {
            _downloadState = downloadState;
        }

        /// <summary>
        /// Takes percentages already computed by the caller, so the byte-count properties stay 0.
        /// </summary>
        public DownloadEventArgs(int streamPercent, int filePercent, string downloadState)
        {
            _streamPercent = streamPercent;
            _filePercent = filePercent;
            _downloadState = downloadState;
        }

        /// <summary>
        /// A value with no listed case, such as an int cast to eErrors that matches no member,
        /// falls through to the generic message.
        /// </summary>
        public string ErrorToString(eErrors eError)
        {
            switch (eError)
            {
                case eErrors.ERR_COULDNT_CREATE_SPARSE_FILE:
                    return "Couldn't create sparse file for download.";
                case eErrors.ERR_DOWNLOAD_DATA_NULL:
                    return "Download data was null.";
                case eErrors.ERR_NOT_ENOUGH_DISK_SPACE:
                    return "Not enough disk space.";
                case eErrors.ERR_UNKNOWN_EXCEPTION:
                    return "Unknown exception.";
                case eErrors.ERR_URI_FORMAT_EXCEPTION:
                    return "URI Format Exception.";
                case eErrors.ERR_THREADED_DOWNLOAD_FAILED:
                    return "Threaded download failed.";
                case eErrors.ERR_DOWNLOAD_CANCELLED:
                    return "Download cancelled.";
                case eErrors.ERR_DOWNLOAD_STREAM_NULL:
                    return "Download stream was null.";
            }
            return "Unknown error.";
        }
    }
}
