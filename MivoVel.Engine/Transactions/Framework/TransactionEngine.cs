/*
 * Keeps a flat list of live transactions and moves each one through its states. The actual work is
 * delegated to the transaction's ITransactionBehavior, and completion and failure are reported
 * through the NotificationInterface. Parent links form trees: a parent counts its outstanding
 * children, and when the last child completes, is cancelled or fails, the engine tries to complete
 * or fail the parent in turn. Cancel, complete and fail each remove the transaction from the list.
 * Each operation does nothing unless the transaction's matching Can property allows it.
 */
using System.Collections.Generic;
using MivoVel.Engine.Interface;

namespace MivoVel.Engine.Transactions.Framework
{
    // The engine that drives the transaction system.
    public sealed class TransactionEngine
    {
        /// <summary>
        /// May be null, in which case completion and failure go unreported.
        /// </summary>
        private NotificationInterface _notificationInterface;
        public NotificationInterface NotificationInterface
        {
            get
            {
                return _notificationInterface;
            }
            set
            {
                _notificationInterface = value;
            }
        }

        // A list of all the transactions in the system.
        readonly List<Transaction> _transactions = new List<Transaction>();
        /// <summary>
        /// Returns the live list itself, not a copy, so callers that add or remove entries change
        /// what the engine tracks.
        /// </summary>
        public List<Transaction> Transactions
        {
            get
            {
                return _transactions;
            }
        }

        public TransactionEngine(NotificationInterface notificationInterface)
        {
            _notificationInterface = notificationInterface;
        }

        // A transaction is launched based on a behavior. An optional parent can be used to link several
        // transactions together.
        public Transaction LaunchTransaction(ITransactionBehavior behavior, Transaction parentTransaction)
        {
            // Can't start a transaction with nothing to do!
            if (behavior == null)
            {
                return null;
            }

            // The parent's count rises before the child exists, and it rises even if the child
            // cannot start. Such a child keeps the parent from reaching zero until a cancel,
            // complete or fail call ends that child.
            if (parentTransaction != null)
            {
                parentTransaction.ChildTransactionCount++;
            }

            Transaction transaction = new Transaction(behavior, parentTransaction);

            _transactions.Add(transaction);

            // A transaction that cannot start is still listed and returned, keeping whatever state
            // its constructor gave it, and its behavior is not started.
            if (transaction.CanStart)
            {
                transaction.State = TransactionState.Active;

                // Only activate the behavior if the transaction is active.
                if (transaction.Behavior != null)
                {
                    transaction.Behavior.Start(transaction, this);
                }
            }

            return transaction;
        }

        /// <summary>
        /// Scans the whole list, so it finds only direct children that are still live.
        /// Grandchildren are reached through the recursive cancel.
        /// </summary>
        private List<Transaction> GetChildTransactions(Transaction transaction)
        {
            List<Transaction> childTransactions = new List<Transaction>();

            foreach (Transaction currentTransaction in _transactions)
            {
                if (currentTransaction.ParentTransaction == transaction)
                {
                    childTransactions.Add(currentTransaction);
                }
            }
            return childTransactions;
        }

        // Halt a transaction. This does not necessarily mean un-doing the transaction.
        public void CancelTransaction(Transaction transaction)
        {
            // Order: mark cancelled, cancel children depth-first, tell the behavior, update the
            // parent, then remove from the list. Cancelling the last child of a live parent tries
            // to complete that parent, not cancel it. When a parent with two children is
            // cancelled, the children's cancels take its count from 2 to 0, and
            // CompleteTransaction is then tried on the already Cancelled parent, acting only if
            // CanComplete allows it.
            if (transaction != null && transaction.CanCancel)
            {
                foreach (Transaction currentTransaction in _transactions)
                {
                    if (currentTransaction == transaction)
                    {
                        transaction.State = TransactionState.Cancelled;

                        // Children transactions are considered cancelled once the parent transaction is cancelled.
                        List<Transaction> childTransactions = GetChildTransactions(transaction);
                        // GetChildTransactions returns a separate list, so the recursive calls
                        // that remove children from _transactions do not disturb this loop.
                        foreach (Transaction childTransaction in childTransactions)
                        {
                            CancelTransaction(childTransaction);
                        }

                        if (transaction.Behavior != null)
                        {
                            transaction.Behavior.Cancel(transaction, this);
                        }

                        if (transaction.ParentTransaction != null)
                        {
                            transaction.ParentTransaction.ChildTransactionCount--;
                            if (transaction.ParentTransaction.ChildTransactionCount <= 0)
                            {
                                transaction.ParentTransaction.ChildTransactionCount = 0;
                                CompleteTransaction(transaction.ParentTransaction);
                            }
                        }

                        // Leaving right after the match is required, because the nested calls
                        // above have modified _transactions and advancing this foreach afterwards
                        // would throw InvalidOperationException.
                        break;
                    }
                }

                // Runs even when the transaction was not found in the list, in which case
                // List.Remove just returns false.
                DestroyTransaction(transaction);
            }
        }

        // Pause a transaction.
        public void PauseTransaction(Transaction transaction)
        {
            // Only the state and behavior change. The parent's child count and the list are
            // untouched, so a paused child still counts as outstanding.
            if (transaction != null && transaction.CanPause)
            {
                foreach (Transaction currentTransaction in _transactions)
                {
                    if (currentTransaction == transaction)
                    {
                        transaction.State = TransactionState.Paused;

                        if (transaction.Behavior != null)
                        {
                            transaction.Behavior.Pause(transaction, this);
                        }

                        break;
                    }
                }
            }
        }

        // Resume a transaction.
        public void ResumeTransaction(Transaction transaction)
        {
            if (transaction != null && transaction.CanResume)
            {
                foreach (Transaction currentTransaction in _transactions)
                {
                    if (currentTransaction == transaction)
                    {
                        transaction.State = TransactionState.Active;

                        if (transaction.Behavior != null)
                        {
                            transaction.Behavior.Resume(transaction, this);
                        }

                        break;
                    }
                }
            }
        }

        // Delete a transaction. This does not necessarily mean un-doing the transaction.
        public void DestroyTransaction(Transaction transaction)
        {
            _transactions.Remove(transaction);
            transaction = null;
        }

        // A transaction has completed.
        public void CompleteTransaction(Transaction transaction)
        {
            // Each completed child decrements its parent's count, and the last one to finish
            // completes the parent recursively, so one call can complete a whole chain of
            // ancestors. The behavior hears Complete before the notification is raised, and both
            // happen before the transaction leaves the list.
            if (transaction != null && transaction.CanComplete)
            {
                foreach (Transaction currentTransaction in _transactions)
                {
                    if (currentTransaction == transaction)
                    {
                        transaction.State = TransactionState.Completed;

                        if (transaction.Behavior != null)
                        {
                            transaction.Behavior.Complete(transaction, this);
                        }

                        if (_notificationInterface != null)
                        {
                            _notificationInterface.RaiseNotification_TransactionComplete(transaction);
                        }

                        if (transaction.ParentTransaction != null)
                        {
                            transaction.ParentTransaction.ChildTransactionCount--;
                            if (transaction.ParentTransaction.ChildTransactionCount <= 0)
                            {
                                transaction.ParentTransaction.ChildTransactionCount = 0;
                                CompleteTransaction(transaction.ParentTransaction);
                            }
                        }

                        break;
                    }
                }

                DestroyTransaction(transaction);
            }
        }

        // A transaction has failed.
        public void FailTransaction(Transaction transaction)
        {
            // Failure reaches the parent only through its last outstanding child. With two
            // children, a first failure takes the count from 2 to 1 and leaves the parent alone,
            // and if the sibling then completes, the parent is completed, not failed.
            if (transaction != null && transaction.CanFail)
            {
                foreach (Transaction currentTransaction in _transactions)
                {
                    if (currentTransaction == transaction)
                    {
                        transaction.State = TransactionState.Failed;

                        if (transaction.Behavior != null)
                        {
                            transaction.Behavior.Fail(transaction, this);
                        }

                        if (_notificationInterface != null)
                        {
                            _notificationInterface.RaiseNotification_TransactionFail(transaction);
                        }

                        if (transaction.ParentTransaction != null)
                        {
                            transaction.ParentTransaction.ChildTransactionCount--;
                            if (transaction.ParentTransaction.ChildTransactionCount <= 0)
                            {
                                transaction.ParentTransaction.ChildTransactionCount = 0;
                                FailTransaction(transaction.ParentTransaction);
                            }
                        }

                        break;
                    }
                }

                DestroyTransaction(transaction);
            }
        }
    }
}
