/*
 * Runs one archive download as the behavior of a transaction. Start checks the archive info and
 * destination, opens a DownloadSession and hooks its events. The session carries the engine, the
 * transaction and the archive info as user data, so the handlers can complete or fail the right
 * transaction and pass progress to the engine's notification interface. Pause, Resume and Cancel
 * all drop the current session, Resume starts again through Start, and Complete records the file
 * the session wrote to.
 */
using System;
using System.IO;

using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Downloading;

namespace MivoVel.Engine.Transactions.Logic
{
    public class TransactionDownloadFile : ITransactionBehavior
    {
        /// <summary>
        /// Null before Start, after Complete and after any cancel but a pause; Cancel, Pause and
        /// Resume treat null as never started and fail the transaction.
        /// </summary>
        private DownloadSession _session;

        private ArchiveInfo _info;

        private FileInfo _downloadedFile;

        private DirectoryInfo _destinationDirectory;

        public DownloadSession Session
        {
            get { return _session; }
        }

        public ArchiveInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        public FileInfo DownloadedFile
        {
            get { return _downloadedFile; }
            set { _downloadedFile = value; }
        }

        public DirectoryInfo DestinationDirectory
        {
            get { return _destinationDirectory; }
            set { _destinationDirectory = value; }
        }

        public void Start(Transaction transaction, TransactionEngine engine)
        {
            // Any earlier session is cancelled first, so a restart never leaves two downloads
            // feeding the same transaction.
            CancelSession();
            // Fails at once when there is no URL or the destination folder does not exist; an
            // empty DownloadURL fails just as a null one does.
            if (Info == null ||
                Info.DownloadURL == null ||
                Info.DownloadURL.Length == 0 ||
                DestinationDirectory == null ||
                !DestinationDirectory.Exists)
            {
                //for some reason the transaction is invalid, fail it
                engine.FailTransaction(transaction);
                return;
            }

            _session = new DownloadSession() ;
            //setup user data
            TransactionDownloadFileUserData userData = new TransactionDownloadFileUserData();
            userData.Engine = engine;
            userData.Transaction = transaction;
            userData.Info = Info;
            // User data lets the shared handlers below find their transaction from the event
            // sender alone.
            _session.UserData = userData;

            //Hook up events
            _session.DownloadComplete += new EventHandler(OnDownloadComplete);
            _session.ProgressChanged += new MivoVel.Engine.Downloading.DownloadProgressHandler(OnProgressChanged);

            // The result is reported through the DownloadComplete handler hooked above, not by
            // this call.
            _session.ThreadedDownload(Info.DownloadURL, DestinationDirectory.FullName);
        }

        public void Cancel(Transaction transaction, TransactionEngine engine)
        {
            if (_session == null)
            {
                //it was specified to cancel, but we never got that far, so fail the transaction
                engine.FailTransaction(transaction);
                return;
            }
            CancelSession();
            // A cancel after the session has started counts as a completed transaction, not a
            // failed one.
            engine.CompleteTransaction(transaction);
        }

        public void Pause(Transaction transaction, TransactionEngine engine)
        {
            if (_session == null)
            {
                engine.FailTransaction(transaction);
                return;
            }
            // Pausing stops the session but keeps it, so Resume can restart the download.
            _session.Cancel();
        }

        public void Resume(Transaction transaction, TransactionEngine engine)
        {
            if (_session == null)
            {
                engine.FailTransaction(transaction);
                return;
            }

            CancelSession();
            Start(transaction, engine);
        }

        public void Complete(Transaction transaction, TransactionEngine engine)
        {
            // Needs the session still set, since its DownloadingTo gives the path of the finished
            // file; the reference is then dropped without cancelling it.
            _downloadedFile = new FileInfo(Session.DownloadingTo);
            _session = null;
        }

        public void Fail(Transaction transaction, TransactionEngine engine)
        {
            LogMessageGenerator.Generate( this, System.Diagnostics.EventLogEntryType.Error, "TransactionDownloadFile failed. transaction: " + (transaction == null).ToString());
            // Each piece of context is checked for null first because Fail can run before Start
            // has set anything.
            if (this._info != null)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "TransactionDownloadFile failure info: " + this._info.ContentID);
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "TransactionDownloadFile failure info url: " + this._info.DownloadURL);
            }
            if (this._destinationDirectory != null)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "TransactionDownloadFile failure destination dir: " + this._destinationDirectory.FullName + ", exists: " + this._destinationDirectory.Exists);
            }
            if (this._session != null)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "TransactionDownloadFile failure session: " + this._session.DownloadingTo);
            }
            CancelSession();
        }

        private void OnDownloadComplete(object sender, System.EventArgs e)
        {
            // Senders that are not a DownloadSession carrying this user data type are ignored, so
            // no result reaches any transaction from them.
            if (sender != null && sender is DownloadSession)
            {
                DownloadSession session = (DownloadSession)sender;

                if (session.UserData != null && session.UserData is TransactionDownloadFileUserData)
                {
                    TransactionDownloadFileUserData userData = (TransactionDownloadFileUserData)session.UserData;
                    FileInfo downloadedFile = new FileInfo(session.DownloadingTo);
                    // Success needs the file to exist and the archive info to list at least one
                    // segment; otherwise the transaction fails even when the download itself
                    // finished.
                    if (downloadedFile.Exists && userData.Info != null && userData.Info.Segments.Count > 0)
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

        private void OnProgressChanged(object sender, MivoVel.Engine.Downloading.DownloadEventArgs e)
        {
            if (sender != null && sender is DownloadSession)
            {
                DownloadSession session = (DownloadSession)sender;

                if (session.UserData != null && session.UserData is TransactionDownloadFileUserData)
                {
                    TransactionDownloadFileUserData userData = (TransactionDownloadFileUserData)session.UserData;

                    // Progress is passed on only when the engine has a notification interface; the
                    // four sizes go through unchanged.
                    if(userData.Engine != null && userData.Engine.NotificationInterface != null)
                    {
                        userData.Engine.NotificationInterface.RaiseNotification_FileDownloadProgress(userData.Transaction,
                            e.CurrentStreamSize, e.TotalStreamSize, e.CurrentFileSize, e.TotalFileSize);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels and forgets the session so later calls see null and start fresh.
        /// </summary>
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
