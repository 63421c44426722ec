/*
 * Checks a file hash against the expected hash in an ArchiveInfo as one transaction step. Info and
 * FileHash must be set before Start runs. Start fails the transaction if either hash is missing.
 * Otherwise it compares the bytes and completes the transaction whatever the result, so a mismatch
 * shows only as FileComplete being false. Fail logs an error and, when Info is set, its ContentID.
 */
using System.Diagnostics;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
    /// <summary>
    /// Compares a calculated file hash with the hash of the archive info. FileComplete tells the
    /// result once the transaction completes.
    /// </summary>
    public class TransactionVerifyIntegrity : ITransactionBehavior
    {
        ArchiveInfo _info;
        public ArchiveInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }

        byte[] _fileHash;
        public byte[] FileHash
        {
            get { return _fileHash; }
            set { _fileHash = value; }
        }

        bool _fileComplete;
        public bool FileComplete
        {
            get { return _fileComplete; }
        }

        public void Start(Transaction transaction, TransactionEngine engine)
        {
            // Cleared first, so a run that fails or repeats never keeps a true result from an
            // earlier run.
            _fileComplete = false;
            if (_info == null || _info.FileHash == null || _fileHash == null)
            {
                engine.FailTransaction(transaction);
                return;
            }

            // Compares as many bytes as the expected hash holds, starting at index 0 of both
            // arrays, so FileHash needs at least that length.
            _fileComplete = BlockHelpers.ByteMatch(_fileHash, 0, _info.FileHash, 0, _info.FileHash.Length);
            engine.CompleteTransaction(transaction);
        }

        public void Cancel(Transaction transaction, TransactionEngine engine)
        {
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
            // The text ends with whether transaction is null, written as True or False.
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionVerifyIntegrity failed. transaction: " + (transaction == null));
            if (_info != null)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionVerifyIntegrity failure info: " + _info.ContentID);
            }
        }
    }
}
