using System;
using System.IO;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.HighPerformanceIO;
using System.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
	/// <summary>
	/// A transaction to download a portion of a file.  When downloading archives, they are broken up into
	/// pieces and downloaded independently, this class represents one of those pieces, and downloads one
	/// single segment of an archive.
	/// </summary>
    public class TransactionDownloadPartialFile : ITransactionBehavior
    {
		/// <summary>
		/// Transaction Stream back to caller.
		/// </summary>
		private TransactionSwarmStream _swarmStream = null;
        public TransactionSwarmStream SwarmStream
        {
            get { return _swarmStream; }
            set { _swarmStream = value; }
        }

        /// <summary>
        /// Network download download session.
        /// </summary>
        private DownloadSession _session = null;
        public DownloadSession Session
        {
            get { return _session; }
        }

        /// <summary>
        /// URL to download from.
        /// </summary>
        private string _downloadURL = string.Empty;
        public string DownloadURL
        {
            get { return _downloadURL; }
            set { _downloadURL = value; }
        }

        /// <summary>
        /// The local base directory.
        /// </summary>
        private DirectoryInfo _destinationDirectory = null;
        public DirectoryInfo DestinationDirectory
        {
            get { return _destinationDirectory; }
            set { _destinationDirectory = value; }
        }

        /// <summary>
        /// Container for the segment information.
        /// </summary>
        private ArchiveInfoSegment _segment = null;
        public ArchiveInfoSegment Segment
        {
            get { return _segment; }
            set { _segment = value; }
        }

		/// <summary>
		/// Writes buffers to disk asynchronously
		/// </summary>
		private IBufferedIOWriter _bufferedWriter = null;
		public IBufferedIOWriter BufferedWriter
		{
			get { return _bufferedWriter; }
			set { _bufferedWriter = value; }
		}

        /// <summary>
        /// Called by TransactionEngine to start processing this transaction.  Transactions must be processed
        /// by calling Start() on them with a block of code that checks them for completion.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Start(Transaction transaction, TransactionEngine engine)
        {
            // Cancel any existing session:
            CancelSession();

            // Create a new session, and clean out any old events:
            _session = new DownloadSession();
            _session.UserData = this;
			_session.BufferedWriter = BufferedWriter;

            _session.DownloadComplete += new EventHandler(OnDownloadComplete);
            _session.DownloadCancelled += new EventHandler(OnDownloadCancelled);
            _session.DownloadFailed += new EventHandler(OnDownloadFailed);
            _session.ProgressChanged += new DownloadProgressHandler(OnProgressChanged);

            // Begin the downloading of this and we're done, just pass it on:
            try
            {
                if (!_session.ThreadedDownload(_downloadURL, DestinationDirectory.FullName, _segment.Offset,
                    _segment.Length))
                {
                    engine.FailTransaction(transaction);

                    // {A519C250-FE79-47bf-A54C-068D8066C078} Let the parent swarm stream
                    // know that the partial file download failed.  Yeah.. this part of the
                    // app is complex, this may be a redundant operation...
                    if (SwarmStream != null)
                    {
                        SwarmStream.OnPartialDownloadFail(this, new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_THREADED_DOWNLOAD_FAILED, string.Empty));
                    }
                }
            }
            catch
            {
                engine.FailTransaction(transaction);

                // {A519C250-FE79-47bf-A54C-068D8066C078} Let the parent swarm stream
                // know that the partial file download failed.  Yeah.. this part of the
                // app is complex, this may be a redundant operation...
                if (SwarmStream != null)
                {
                    SwarmStream.OnPartialDownloadFail(this, new DownloadEventArgs(DownloadEventArgs.eErrors.ERR_THREADED_DOWNLOAD_FAILED, string.Empty));
                }
            }
        } // void Start(Transaction transaction, TransactionEngine engine)

        /// <summary>
        /// Called by the TransactionEngine when this transaction is being cancelled.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Cancel(Transaction transaction, TransactionEngine engine)
        {
			if(_session == null)
			{
				engine.FailTransaction(transaction);
				return;
			}

            // Clean up the network seession:
            CancelSession();

            // Cancel completes transactions anyway:
            engine.CompleteTransaction(transaction);
        } // void Cancel(Transaction transaction, TransactionEngine engine)

        /// <summary>
        /// Called by the TransactionEngine when this transaction is being paused.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Pause(Transaction transaction, TransactionEngine engine)
        {
			if(_session == null)
			{
				engine.FailTransaction(transaction);
				return;
			}

            // Stop the network session, but keep it so Resume can restart the download:
            _session.Cancel();
        }

        /// <summary>
        /// Called by the TransactionEngine when this transaction is being resumed.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Resume(Transaction transaction, TransactionEngine engine)
        {
			if(_session == null)
			{
				engine.FailTransaction(transaction);
				return;
			}

            // Nuke the old network session:
            CancelSession();

            // Practically this is the same as "Start":
            Start(transaction, engine);
        } // void Resume(Transaction transaction, TransactionEngine engine)

        /// <summary>
        /// Called by the TransactionEngine when this transaction is being completed.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Complete(Transaction transaction, TransactionEngine engine)
        {
            // Clean up the network seession:
            CancelSession();
        } // void Complete(Transaction transaction, TransactionEngine engine)

        /// <summary>
        /// Called by the TransactionEngine when this transaction is being failed.
        /// </summary>
        /// <param name="transaction">The transaction being processed.</param>
        /// <param name="engine">The engine managing the transaction.</param>
        public void Fail(Transaction transaction, TransactionEngine engine)
        {
            // Clean up the network seession:
            CancelSession();

            LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                "TransactionDownloadPartialFile failed. transaction: " +
                (transaction == null));

            LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                "TransactionDownloadPartialFile download URL: " + _downloadURL);

            if (_destinationDirectory != null)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                    "TransactionDownloadPartialFile failure destination dir: " +
                    _destinationDirectory.FullName + ", exists: " +
                    _destinationDirectory.Exists);
            }

            if (_segment != null)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                    "TransactionDownloadPartialFile failure segment: " + _segment.Offset +
                    ", " + _segment.Length + ", " + _segment.DownloadAttempts);
            }
            
        } // void Fail(Transaction transaction, TransactionEngine engine)

        /// <summary>
        /// Got notification that the underlying download is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadComplete(object sender, EventArgs e)
        {
            // Tell the primary transaction engine that we're done here, and to move on up.
            if ((sender != null) && (sender is DownloadSession))
            {
                DownloadSession session = (DownloadSession)sender;

                // Recall that we set the user data to be the target arechive info.  So we immediately
                // need to cast them to be such so we can keep going and pass up contentInfos to the GUI:
                if (session.UserData is TransactionDownloadPartialFile)
                {
                    TransactionDownloadPartialFile me = (TransactionDownloadPartialFile)session.UserData;
                    if (me.SwarmStream != null)
                    {
                        me.SwarmStream.OnPartialDownloadComplete(me);
                    }
                }
            }
        } // OnDownloadComplete

        /// <summary>
        /// Got notification that the underlying download is cancelled.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadCancelled(object sender, EventArgs e)
        {
            // Just pass the error on for now:
            if ((sender != null) && (sender is DownloadSession))
            {
                DownloadSession session = (DownloadSession)sender;

                // Recall that we set the user data to be the target arechive info.  So we immediately
                // need to cast them to be such so we can keep going and pass up contentInfos to the GUI:
                if (session.UserData is TransactionDownloadPartialFile)
                {
                    TransactionDownloadPartialFile me = (TransactionDownloadPartialFile)session.UserData;
                    if (me.SwarmStream != null)
                    {
                        me.SwarmStream.OnPartialDownloadFail(me, new DownloadEventArgs(
                            DownloadEventArgs.eErrors.ERR_DOWNLOAD_CANCELLED, string.Empty));
                    }
                }
            }
        } // OnDownloadCancelled

        /// <summary>
        /// Got notification that the underlying download is failed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDownloadFailed(object sender, EventArgs e)
        {
            if ((sender != null) && (sender is DownloadSession) && (e is DownloadEventArgs))
            {
                // Save this on down:
                DownloadEventArgs genericArgs = (DownloadEventArgs)e;
                DownloadSession session = (DownloadSession)sender;

                // Recall that we set the user data to be the target arechive info.  So we immediately
                // need to cast them to be such so we can keep going and pass up contentInfos to the GUI:
                if (session.UserData is TransactionDownloadPartialFile)
                {
                    TransactionDownloadPartialFile me = (TransactionDownloadPartialFile)session.UserData;
                    if (me.SwarmStream != null)
                    {
                        me.SwarmStream.OnPartialDownloadFail(me, genericArgs);
                    }
                }
            }
        } // OnDownloadFailed

        /// <summary>
        /// Progress update, which really just gets passed up to the startup dialog for this
        /// point in time.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProgressChanged(object sender, DownloadEventArgs e)
        {
            if ((sender != null) && (sender is DownloadSession))
            {
                DownloadSession session = (DownloadSession)sender;

                // Recall that we set the user data to be the target arechive info.  So we immediately
                // need to cast them to be such so we can keep going and pass up contentInfos to the GUI:
                if (session.UserData is TransactionDownloadPartialFile)
                {
                    TransactionDownloadPartialFile me = (TransactionDownloadPartialFile)session.UserData;
                    if (me.SwarmStream != null)
                    {
                        me.SwarmStream.OnPartialDownloadProgress(me, e.CurrentStreamSize);
                    }
                }
            }
        } // OnProgressChanged

        /// <summary>
        /// Convenience function to close the network session.
        /// </summary>
        private void CancelSession()
        {
            if (_session != null)
            {
                // This closes the session out:
                _session.Cancel();

                // Clean out the reference so we don't get any more async fails unless we start another
                // download request:
                _session = null;
            }
        }

        /// <summary>
		/// Create a new instance of TransactionDownloadPartialFile.
		/// </summary>
		public TransactionDownloadPartialFile()
		{
		}
	}
}
