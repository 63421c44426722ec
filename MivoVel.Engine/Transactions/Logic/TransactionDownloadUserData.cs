/*
 * Two structs, each pairing a TransactionEngine and a Transaction with either an ArchiveInfo or a
 * download URL. As value types, they are copied on assignment and boxed when stored as object.
 */
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Downloading;

namespace MivoVel.Engine.Transactions.Logic
{
    public struct TransactionDownloadFileUserData
    {
        public TransactionEngine Engine;
        public Transaction Transaction;
        public ArchiveInfo Info;
    }

    public struct TransactionDownloadInfoUserData
    {
        public TransactionEngine Engine;
        public Transaction Transaction;
        public string DownloadURL;
    }
}
