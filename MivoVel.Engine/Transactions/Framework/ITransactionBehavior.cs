/*
 * Declares transaction states and a behavior interface with one step each for starting,
 * cancelling, pausing, resuming, completing and failing a transaction. Each step receives the
 * transaction and the engine.
 */
namespace MivoVel.Engine.Transactions.Framework
{
    public enum TransactionState { Inactive, Active, Paused, Failed, Cancelled, Completed }

    public interface ITransactionBehavior
    {
        void Start(Transaction transaction, TransactionEngine engine);
        void Cancel(Transaction transaction, TransactionEngine engine);
        void Pause(Transaction transaction, TransactionEngine engine);
        void Resume(Transaction transaction, TransactionEngine engine);
        void Complete(Transaction transaction, TransactionEngine engine);
        void Fail(Transaction transaction, TransactionEngine engine);
    }
}
