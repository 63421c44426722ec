/*
 * Holds a transaction's numeric ID, its state, its behavior object and an optional parent link,
 * and works out from the current state which moves (start, pause, resume, cancel, complete, fail)
 * are allowed. The state is only stored here; nothing in this class changes it, so whoever drives
 * the transaction must set it.
 */
namespace MivoVel.Engine.Transactions.Framework
{
    /// <summary>
    /// High Level Transactions
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// Shared by all instances; each constructor call increments it before copying it, so IDs
        /// start at 1 and rise by one per transaction created.
        /// </summary>
        static int TransactionIdCounter = 0;
        int _id;
        public int ID
        {
            get { return _id; }
        }

        TransactionState _state;
        public TransactionState State
        {
            get { return _state; }
            set { _state = value; }
        }

        ITransactionBehavior _behavior;
        public ITransactionBehavior Behavior
        {
            get { return _behavior; }
        }

        Transaction _parentTransaction;
        public Transaction ParentTransaction
        {
        	get { return _parentTransaction; }
        	set { _parentTransaction = value; }
        }

        int _childTransactionCount;
        public int ChildTransactionCount
        {
        	get { return _childTransactionCount; }
        	set { _childTransactionCount = value; }
        }

        /// <summary>
        /// ChildTransactionCount is not set here, so it starts at 0 until a caller assigns it.
        /// </summary>
        public Transaction(ITransactionBehavior behavior, Transaction parentTransaction)
        {
            TransactionIdCounter++;
            _id = TransactionIdCounter;
            _behavior = behavior;
            _parentTransaction = parentTransaction;
        }

        /// <summary>
        /// Cancel and fail are allowed from Active or Paused, pause and complete only from Active,
        /// resume only from Paused, and start only from Inactive.
        /// </summary>
        public bool CanCancel { get { return (_state == TransactionState.Active) || (_state == TransactionState.Paused); } }
        public bool CanPause { get { return (_state == TransactionState.Active ); } }
        public bool CanResume { get { return (_state == TransactionState.Paused); } }
        public bool CanComplete { get { return (_state == TransactionState.Active); } }
        public bool CanStart { get { return (_state == TransactionState.Inactive); } }
        public bool CanFail { get { return (_state == TransactionState.Active || _state == TransactionState.Paused); } }

    }
}
