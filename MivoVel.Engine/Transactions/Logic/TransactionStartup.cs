/*
 * A transaction behavior that completes as soon as it starts: Start passes the same transaction
 * straight to engine.CompleteTransaction. Cancel, Pause, Resume, Complete and Fail have empty
 * bodies, so they do nothing for this transaction.
 */
using MivoVel.Engine.Transactions.Framework;

namespace MivoVel.Engine.Transactions.Logic
{
    /// <summary>
    /// Marks the start of the service; its completion starts the control server.
    /// </summary>
    public class TransactionStartup : ITransactionBehavior
    {
        public void Start(Transaction transaction, TransactionEngine engine)
        {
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
        }
    }
}
