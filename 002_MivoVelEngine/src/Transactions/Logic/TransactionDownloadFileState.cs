using MivoVel.Engine.Transactions.Busses;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Transactions.Utilities;
using MivoVel.Engine.Content;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.Utilities.XML;
using MivoVel.Engine.Security;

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
