/*
 * Computes a hash of a file on a thread-pool thread and reports the result to the transaction
 * engine. Start checks that a target file is set, then queues WaitCallbackMethod with the file,
 * segment size, transaction and engine packed into an object array. The worker computes the hash
 * through HashComputation, and HashCalculated stores it in FileHash of the transaction's behavior
 * and completes the transaction, or fails it. Cancel, Pause, Resume and Complete do nothing, so a
 * queued hash runs to its end whatever the state; Fail only logs.
 */
using System.IO;
using System.Threading;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Diagnostics;
using System.Diagnostics;

namespace MivoVel.Engine.Transactions.Logic
{
	/// <summary>
    /// Encapsulates the task of calculating file hash data for an archive info as a transaction. The result is applied to the archive info in question.
    /// </summary>
    public class TransactionCalculateFileHash : ITransactionBehavior
    {
        FileInfo _targetFile;
        public FileInfo TargetFile
        {
        	get { return _targetFile; }
        	set { _targetFile = value; }
        }

        long _segmentSize;
        public long SegmentSize
        {
        	get { return _segmentSize; }
        	set { _segmentSize = value; }
        }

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

        public void Start(Transaction transaction, TransactionEngine engine)
        {
            // A missing file fails the transaction at once, without queueing any work.
            if (_targetFile == null)
            {
                engine.FailTransaction(transaction);
                return;
            }
            WaitCallback waitCallback = new WaitCallback(WaitCallbackMethod);
            // The current TargetFile reference and SegmentSize value are captured when queued, so
            // setting the properties later doesn't affect this run; the order of the four items
            // must match the casts in WaitCallbackMethod.
            ThreadPool.QueueUserWorkItem(waitCallback, new object[] { TargetFile, SegmentSize, transaction, engine } );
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
			// The expression logs True or False for whether the transaction is null, not the
			// transaction itself.
			LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionCalculateFileHash failed. transaction: " + (transaction == null));
			if( _targetFile != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionCalculateFileHash failure targetfile: " + _targetFile.FullName );
			}
			if( _info != null )
			{
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionCalculateFileHash failure info: " + _info.ContentID );
			}
        }

        private void WaitCallbackMethod(object data)
        {
            // Data of any other shape is ignored, and then the transaction is neither completed
            // nor failed.
            if (data != null && data is object[])
            {
                object[] dataArray = (object[])data;
                FileInfo targetFile = (FileInfo)dataArray[0];
                long segmentSize = (long)dataArray[1];
                byte[] fileHash = HashComputation.CalculateFileHash(targetFile, segmentSize);
                HashCalculated(fileHash, (Transaction)dataArray[2], (TransactionEngine)dataArray[3]);
            }
        }

        private void HashCalculated(byte[] fileHash, Transaction transaction, TransactionEngine engine)
        {
            bool success = false;
            if (fileHash != null && transaction != null && engine != null)
            {
                TransactionCalculateFileHash transactionBehavior = transaction.Behavior as TransactionCalculateFileHash;
                // Info must be set even though the hash is not written into it here; without Info
                // the transaction fails.
                if (transactionBehavior != null && transactionBehavior.Info != null)
                {
                    transactionBehavior.FileHash = fileHash;
                    success = true;
                }
                else
                {
					LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionCalculateFileHash will fail because calculateHash or info is null.");
                }
            }
            else
            {
				LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionCalculateFileHash will fail because filehash: " + (fileHash == null) + " transaction: " + (transaction == null) + " engine: " + (engine == null) );
            }
            
            if (success)
            {
                engine.CompleteTransaction(transaction);
            }
            else
            {
                engine.FailTransaction(transaction);
            }
        }

    }
}
