using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;
using MivoVel.Engine.Transactions.Utilities;
using MivoVel.Engine.Security;

namespace MivoVel.Engine.Downloading
{
    public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);
}
