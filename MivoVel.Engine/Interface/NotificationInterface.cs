/*
 * Carries events from the engine to the user interface: engine code calls the internal Raise
 * methods and any attached UI handlers run. Each raiser checks for subscribers first, so a raise
 * with none attached does nothing. The sender passed to handlers is the transaction or packet
 * serializer, not this object, so handlers cast sender to learn what the event is about.
 */
using System;

using MivoVel.Engine.Downloading;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Transactions.Framework;

namespace MivoVel.Engine.Interface
{
    /// <summary>
    /// The interface that responds to Service -> UI transactions.
    /// These are asynchronous, just like network transactions.
    /// </summary>
    public class NotificationInterface
    {
        #region Events
        public delegate void NotificationHandler_DownloadProgress(Object sender, DownloadEventArgs e);
        public event NotificationHandler_DownloadProgress OnNotification_FileDownloadProgress;
        public event EventHandler OnNotification_TransactionComplete;
        public event EventHandler OnNotification_TransactionFail;

        public event EventHandler OnNotification_PacketInterfaceReady;
        #endregion
        #region Notification Event Raisers
        internal void RaiseNotification_FileDownloadProgress(Transaction transaction, int currentStreamSize, int totalStreamSize, int currentFileSize, int totalFileSize)
        {
            if (OnNotification_FileDownloadProgress != null)
            {
                // The four sizes are wrapped unchanged in a new DownloadEventArgs, and handlers
                // run on whichever thread calls this method.
                OnNotification_FileDownloadProgress(transaction, new DownloadEventArgs(currentStreamSize, totalStreamSize, currentFileSize, totalFileSize));
            }
        }

        internal void RaiseNotification_TransactionComplete(Transaction transaction)
        {
            if (OnNotification_TransactionComplete != null)
            {
                // Completion and failure events carry no data beyond the transaction passed as
                // sender.
                OnNotification_TransactionComplete(transaction, new EventArgs());
            }
        }

        internal void RaiseNotification_TransactionFail(Transaction transaction)
        {
            if (OnNotification_TransactionFail != null)
            {
                OnNotification_TransactionFail(transaction, new EventArgs());
            }
        }

        internal void RaiseNotification_PacketInterfaceReady(IControlPacketSerializer packetInterface)
        {
            if (OnNotification_PacketInterfaceReady != null)
            {
                // The serializer arrives as sender, so handlers cast sender to
                // IControlPacketSerializer to use it.
                OnNotification_PacketInterfaceReady(packetInterface, new EventArgs());
            }
        }
        #endregion
    }
}
