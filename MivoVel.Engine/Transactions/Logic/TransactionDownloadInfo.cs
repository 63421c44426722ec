/*
 * Downloads a single file from DownloadURL into DestinationDirectory as a transaction, then parses
 * it with ArchiveInfo.LoadFromFileInfo and exposes the result as Info. Start cancels any earlier
 * session, creates a DownloadSession carrying the engine, transaction and URL as user data,
 * subscribes OnDownloadComplete and starts the threaded download. The handler completes the
 * transaction if the file parses and fails it otherwise. Pause cancels the session but keeps the
 * object, and Resume discards it and calls Start again, which builds a new session for the same
 * URL. Cancel completes rather than fails the transaction when a session exists.
 */
using System;
using System.IO;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.Diagnostics;
using System.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
    /// <summary>
    /// Encapsulates the task of fetching an archive info file as a transaction.
    /// </summary>
    public class TransactionDownloadInfo : ITransactionBehavior
    {
        /// <summary>
        /// Starts empty, so Start fails the transaction until a URL is assigned.
        /// </summary>
        string _downloadURL = string.Empty;

        /// <summary>
        /// The download URL to fetch from
        /// </summary>
        public string DownloadURL
        {
            get { return _downloadURL; }
            set { _downloadURL = value; }
        }

        private DownloadSession _session;
        public DownloadSession Session
        {
            get { return _session; }
        }

        private ArchiveInfo _info;
        public ArchiveInfo Info
        {
            get { return _info; }
        }
        
        private DirectoryInfo _destinationDirectory;
        public DirectoryInfo DestinationDirectory
        {
            get { return _destinationDirectory; }
            set { _destinationDirectory = value; }
        }
        
        /// <summary>
        /// Begin the transaction by launching a new download and listening for its completion.
        /// </summary>
        public void Start(Transaction transaction, TransactionEngine engine)
        {
            // Cancels and forgets a session left from an earlier Start, so each instance holds at
            // most one session.
            CancelSession();
            // A null or empty URL, or a missing or nonexistent directory, fails the transaction
            // before any session is created.
            if (DownloadURL == null || DownloadURL.Length == 0 ||
                DestinationDirectory == null || DestinationDirectory.Exists == false)
            {
                engine.FailTransaction(transaction);
                return;
            }
            _session = new DownloadSession();
            // The engine and transaction travel with the session so OnDownloadComplete can report
            // to them without relying on this instance's fields.
            TransactionDownloadInfoUserData sessionUserData = new TransactionDownloadInfoUserData();
            sessionUserData.Engine = engine;
            sessionUserData.Transaction = transaction;
            sessionUserData.DownloadURL = DownloadURL;
            _session.UserData = sessionUserData;
            _session.DownloadComplete += OnDownloadComplete;
            _session.ThreadedDownload(DownloadURL, DestinationDirectory.FullName);
        }
        
        public void Cancel(Transaction transaction, TransactionEngine engine)
        {
            // With no session there is nothing to stop, so cancelling is reported as failure;
            // otherwise the session is stopped and the transaction completed.
            if (_session == null)
            {
                engine.FailTransaction(transaction);
            }
            else
            {
                CancelSession();
                engine.CompleteTransaction(transaction);
            }
        }
        
        public void Pause(Transaction transaction, TransactionEngine engine)
        {
            if (_session == null)
            {
                engine.FailTransaction(transaction);
            }
            else
            {
                // Keep the session, so Resume can restart the download
                _session.Cancel();
            }
        }
        
        public void Resume(Transaction transaction, TransactionEngine engine)
        {
            if (_session == null)
            {
                engine.FailTransaction(transaction);
            }
            else
            {
                // Clears the paused session first; Start then creates a fresh session and
                // subscribes to it again.
                CancelSession();
                Start(transaction, engine);
            }
        }
        
        public void Complete(Transaction transaction, TransactionEngine engine)
        {
            // Drops the reference without cancelling the session, since its download has already
            // finished.
            _session = null;
        }
        
        public void Fail(Transaction transaction, TransactionEngine engine)
        {
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo failed. transaction: " + (transaction == null));
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo download URL: " + _downloadURL );
			if( _info != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo failure info: " + _info.ContentID );
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo failure info url: " + _info.DownloadURL );
			}
			if( _destinationDirectory != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo failure destination dir: " + _destinationDirectory.FullName + ", exists: " + _destinationDirectory.Exists );
			}
			if( _session != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionDownloadInfo failure session: " + _session.DownloadingTo );
			}
            // Runs after the logging above, which still reads _session, then stops any running
            // download.
            CancelSession();

        }
        
        private void OnDownloadComplete(object sender, EventArgs e)
        {
            // Events from a sender that isn't a DownloadSession carrying this user-data type are
            // ignored, leaving the transaction unresolved.
            if (sender != null && sender is DownloadSession)
            {
                DownloadSession session = (DownloadSession)sender;
                if (session.UserData != null && session.UserData is TransactionDownloadInfoUserData)
                {
                    TransactionDownloadInfoUserData userData = (TransactionDownloadInfoUserData)session.UserData;
                    // DownloadingTo gives the local path the session wrote the file to.
                    FileInfo fileInfo = new FileInfo(session.DownloadingTo);
                    // Info stays null when parsing fails, and that alone decides between
                    // completing and failing.
                    _info = ArchiveInfo.LoadFromFileInfo(fileInfo);
                    if (_info != null)
                    {
                        userData.Engine.CompleteTransaction(userData.Transaction);
                    }
                    else
                    {
                        userData.Engine.FailTransaction(userData.Transaction);
                    }
                }
            }
        }
        
        private void CancelSession()
        {
            if (_session != null)
            {
                _session.Cancel();
                _session = null;
            }
        }
    }
}
