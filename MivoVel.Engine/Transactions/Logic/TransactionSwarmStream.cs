using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.HighPerformanceIO;
using MivoVel.Engine.Diagnostics;
using System.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
    /// <summary>
    /// This transaction breaks up a target archive info into multiple download groups, and begins downloading them.
    /// Some of the downloads are managed by this class, and some are spun out into individual download operations.
    /// This effectively makes one logical download into many parallel downloads.
    /// </summary>
    public class TransactionSwarmStream : ITransactionBehavior, IBufferedIOWriter
    {
        public const int MAX_DOWNLOAD_FAILS = 5;
        private object _threadLock = new object();
        private TransactionEngine _engine;
        private Transaction _transaction;
        private List<TransactionDownloadPartialFile> _pendingTransactions = new List<TransactionDownloadPartialFile>();
        private List<TransactionDownloadPartialFile> _activeTransactions = new List<TransactionDownloadPartialFile>();
        private ArchiveInfo _info;
        private List<ArchiveInfoSegment> _missingSegments;
        private DirectoryInfo _destinationDirectory;
        private FileInfo _targetFile;
        private int _currentStreamSize;
        private int _totalStreamSize;
        private int _currentFileSize;
        private int _totalFileSize;
        private List<DownloadEventArgs> _failures;
        
        public ArchiveInfo Info
        {
        	get { return _info; }
        	set { _info = value; }
        }
        
        public List<DownloadEventArgs> Failures
        {
            get { return _failures; }
        }
        
        public List<ArchiveInfoSegment> MissingSegments
        {
        	get { return _missingSegments; }
        	set { _missingSegments = value; }
        }
        
        public DirectoryInfo DestinationDirectory
        {
        	get { return _destinationDirectory; }
        	set { _destinationDirectory = value; }
        }

        public TransactionSwarmStream()
        {
            _failures = new List<DownloadEventArgs>();
        }

        /// <summary>
        /// This method is called when the download operation has successfully completed. It fires internally per individual download.
        /// </summary>
        public void OnPartialDownloadComplete(TransactionDownloadPartialFile partialDownload)
        {
            lock (_threadLock)
            {
                FinalizeTransaction(partialDownload);
            }
        }

        /// <summary>
        /// This method is called when the download operation has failed. It fires internally per individual download.
        /// </summary>
        public void OnPartialDownloadFail(TransactionDownloadPartialFile partialDownload, DownloadEventArgs e)
        {
            lock (_threadLock)
            {
                FailTransaction(partialDownload, e);
            }
        }

        /// <summary>
        /// This method is called whenever a download operation makes progress. It fires internally per individual download.
        /// </summary>
        public void OnPartialDownloadProgress(TransactionDownloadPartialFile partialDownload, int amountDownloaded)
        {
            // This process is multithreaded, so lock on our busy "swarm" object.
            lock (_threadLock)
            {
                _currentStreamSize += amountDownloaded;
                _currentFileSize += amountDownloaded;
                // Fire a notification event so that the environment can respond.
                if (_engine.NotificationInterface != null)
                {
                    _engine.NotificationInterface.RaiseNotification_FileDownloadProgress(_transaction, _currentStreamSize, _totalStreamSize, _currentFileSize, _totalFileSize);
                }
            }
        }
        
        /// <summary>
        /// Fail the transaction by setting all the appropriate states as told by the engine.
        /// </summary>
        public void FailTransaction(TransactionDownloadPartialFile partialFile, DownloadEventArgs e)
        {
            RemoveTransactionFromList(_activeTransactions, partialFile);
            _failures.Add(e);
            
            // If not enough disk space, empty everything.
            if (e.Error == DownloadEventArgs.eErrors.ERR_NOT_ENOUGH_DISK_SPACE)
            {
                RemoveAllTransactionsFromList(_pendingTransactions);
            }
            
            // While we still have workable downloads, keep going
            // otherwise, end the whole transaction.

            bool shouldFail = _activeTransactions.Count == 0;
            if (_activeTransactions.Count == 0)
            {
                if (LaunchNextBatch(AppSettings.MaxActiveDownloadSegments))
                {
                    shouldFail = false;
                }
            }

            if (shouldFail)
            {
                _engine.CompleteTransaction(_transaction);
            }
        }

        /// <summary>
        /// Complete the transaction by setting all the appropriate states as told by the engine.
        /// </summary>
        public void FinalizeTransaction(TransactionDownloadPartialFile partialFile)
        {
            RemoveTransactionFromList(_activeTransactions, partialFile);

            // If there are no pending downloads were done and we can complete the transaction
            // Otherwise, if there are pending downloads, start queueing them.

            if (_activeTransactions.Count == 0)
            {
                if (!LaunchNextBatch(AppSettings.MaxActiveDownloadSegments))
                {
                    _engine.CompleteTransaction(_transaction);
                }
            }
        }

        public static bool RemoveTransactionFromList(List<TransactionDownloadPartialFile> list, TransactionDownloadPartialFile partialFile)
        {
            bool result = false;
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == partialFile)
                    {
                        list.RemoveAt(i);
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        public static void RemoveAllTransactionsFromList(List<TransactionDownloadPartialFile> list)
        {
            if (list != null)
            {
                list.Clear();
            }
        }

        public static TransactionDownloadPartialFile CreateTransactionDownloadPartialFile(TransactionSwarmStream parent, ArchiveInfoSegment segment)
        {
            TransactionDownloadPartialFile partial = new TransactionDownloadPartialFile();
            partial.Segment = segment;
            partial.SwarmStream = parent;
            partial.DestinationDirectory = parent.DestinationDirectory;
            partial.BufferedWriter = parent;
            partial.DownloadURL = parent._info.DownloadURL;
            return partial;
        }

        /// <summary>
        /// Start the transaction by creating smaller ranged downloads that compose the target archive info.
        /// </summary>
        public void Start(Transaction transaction, TransactionEngine engine)
        {
            _transaction = transaction;
            _engine = engine;

            bool success = false;
            if (_info.SafeDataFileName.Length > 0)
            {
                _targetFile = new FileInfo(DestinationDirectory.FullName + "\\" + _info.SafeDataFileName);
                if (FileHelpers.SynchronizeSparseFileWithArchive(_info.FileSize, _targetFile))
                {
                    _targetFile = new FileInfo(_targetFile.FullName);
                    // Compute the total stream size. This is the download size including any already completed segments that are subtracted from _info.FileSize
                    foreach (ArchiveInfoSegment segment in _missingSegments)
                    {
                        segment.DownloadAttempts = 0;
                        TransactionDownloadPartialFile partial = CreateTransactionDownloadPartialFile(this, segment);
                        _totalStreamSize += (int)segment.Length;
                        _pendingTransactions.Add(partial);
                    }
                    success = true;
                }
                else
                {
					LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream will fail because sync failed for: " + _info.DownloadURL );
                }
            }
            else
            {
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream will fail because filename 0 length for: " + _info.DownloadURL );
            }

            if (success)
            {
                _totalFileSize = (int)_info.FileSize;
                _currentFileSize = _totalFileSize - _totalStreamSize;

                if (!LaunchNextBatch(AppSettings.MaxActiveDownloadSegments))
                {
                    _engine.CompleteTransaction(transaction);
                }
            }
            else
            {
                engine.FailTransaction(transaction);
            }

        }

        /// <summary>
        /// This method is called when the transaction is trying to prime more downloads.
        /// It finds and activates the next batch of pending downloads according to the specified batch size.
        /// </summary>
        private bool LaunchNextBatch(int batchSize)
        {
            if (_pendingTransactions.Count == 0 || _transaction.State != TransactionState.Active)
            {
                return false;
            }

            int launchCount = Math.Min(_pendingTransactions.Count, batchSize);
            for (int i = 0; i < launchCount; i++)
            {
                _activeTransactions.Add(_pendingTransactions[i]);
                _engine.LaunchTransaction(_pendingTransactions[i], _transaction);
            }
            _pendingTransactions.RemoveRange(0, launchCount);

            return true;
        }

        public void Cancel(Transaction transaction, TransactionEngine engine)
        {
            engine.CompleteTransaction(transaction);
        }

        public void Pause(Transaction transaction, TransactionEngine engine)
        {
        }

        public void Resume(Transaction transaction, TransactionEngine engine)
        {
        }

        public void Complete(Transaction transaction, TransactionEngine engine)
        {
        }

        public void Fail(Transaction transaction, TransactionEngine engine)
        {
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream failed. transaction: " + (transaction == null));
			if( _info != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream failure download URL: " + _info.DownloadURL );
			}
			if( _targetFile != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream failure targetfile: " + _targetFile.FullName );
			}
			if( _destinationDirectory != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionSwarmStream failure destination dir: " + _destinationDirectory.FullName + ", exists: " + _destinationDirectory.Exists );
			}
        }

        #region IBufferedIOWriter Members

        public bool QueueWrite(BufferedIO buffer)
        {
            bool result = false;
            lock (_threadLock)
            {
                Thread.Sleep(0);
                if (_targetFile.Exists && FileHelpers.WriteBinaryBlockToFileSegment(_targetFile, buffer.Buffer, buffer.Offset, (int)buffer.Length))
                {
                    result = true;
                }
            }
            return result;
        }

        public void Flush()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
