/*
 * The signature of events that report download progress through a DownloadEventArgs.
 */
using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Downloading
{
    public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);
}
