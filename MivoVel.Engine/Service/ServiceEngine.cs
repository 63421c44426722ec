/*
 * Runs a background service that takes control packets from local clients over a TCP control
 * server and moves downloadable archives through a chain of transactions. The chain is: fetch the
 * info file, compute missing segments, stream them, hash the data file, verify it, and then, on
 * client request, extract and consume it. Completion and failure notifications from the
 * transaction engine come back into handlers that launch the next step and push each state change
 * to every connected client. Clients name content by request ids, which are indexes into a list of
 * (parent id, content id, version) triples with its own lock. Manifest entries are guarded by the
 * shared manifest lock. The manifest exists only after a configure packet is handled, and an idle
 * timer stops the service when no clients remain.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Timers;
using System.ServiceProcess;
using System.Net.Sockets;

using System.Collections.Generic;
using System.Threading;

using MivoVel.Engine.Utilities;
using MivoVel.Engine.Content;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Service
{
    /// <summary>
    /// Owns the control server, the notification interface, the transaction engine and the current
    /// manifest, and is the single place where transaction results are turned into manifest states
    /// and client packets.
    /// </summary>
    public class ServiceEngine
    {
        /// <summary>
        /// Created in the constructor and never replaced, so the null checks on it elsewhere only
        /// guard against a failed construction.
        /// </summary>
        ControlServer _controlServer;
        Interface.NotificationInterface _notificationInterface;
        TransactionEngine _transactionEngine;
        /// <summary>
        /// Null until a configure packet loads or creates a manifest, and set back to null for a
        /// moment while reconfiguring for a new path.
        /// </summary>
        ContentManifest _contentManifest;
        ContentInstaller _contentInstaller;
        /// <summary>
        /// Empty until the first configure packet arrives. It is compared with each new configure
        /// path to decide whether to reconfigure, and an empty value means there is no previous
        /// manifest to save.
        /// </summary>
        string myDocsPath = string.Empty;

        /// <summary>
        /// Guards only the request list. Manifest entries use ContentManifest.ManifestLock, and
        /// this lock is taken while ManifestLock is held, never the other way round, which keeps
        /// the two locks in one order.
        /// </summary>
        object requestlock = new object();
        /// <summary>
        /// A request id is the position of a triple in this list. This class only appends to the
        /// list, so an id stays valid and keeps pointing to the same triple for the life of the
        /// engine, even after its manifest entry is removed.
        /// </summary>
        List<DownloadRequest> _requests = new List<DownloadRequest>();

        /// <summary>
        /// Interval is set in the constructor and reset on each connection. It is started only by
        /// TryStartShutdownTimer and stopped when a client connects, and its Elapsed handler runs
        /// on a thread-pool thread.
        /// </summary>
        System.Timers.Timer shutdownTimer = new System.Timers.Timer();

        /// <summary>
        /// A value type, so each list slot holds its own copy and the three strings are compared
        /// field by field to find a match.
        /// </summary>
        internal struct DownloadRequest
        {
            internal string ParentContentId;
            internal string ContentId;
            internal string Version;
        }

        /// <summary>
        /// Takes the triple from an archive info object and forwards it, so info-based and
        /// packet-based lookups share one id space.
        /// </summary>
        public int FindRequestId(ArchiveInfo info, bool createIfMissing, out bool foundExisting)
        {
            return FindRequestId(info.ParentContentID, info.ContentID, info.Version, createIfMissing, out foundExisting);
        }

        /// <summary>
        /// Scans the request list in order and returns the index of the first exact match of all
        /// three strings. string.Equals is ordinal here, and two nulls count as equal. With no
        /// match and createIfMissing set, the triple is appended and the new last index is
        /// returned. For example, with two stored triples and a new one, the result is 2 and
        /// foundExisting is false. With no match and createIfMissing clear, the result is -1.
        /// </summary>
        public int FindRequestId(string parentContentId, string contentId, string version, bool createIfMissing, out bool foundExisting)
        {
            int result = -1;
            
            // The search and the append run under one lock, so two threads asking for the same new
            // triple cannot both append it and get different ids.
            lock (requestlock)
            {
                foundExisting = false;
                for (int i = 0; i < _requests.Count; i++)
                {
                    DownloadRequest downloadRequest = _requests[i];
                    if (string.Equals(parentContentId, downloadRequest.ParentContentId) &&
                        string.Equals(contentId, downloadRequest.ContentId) &&
                        string.Equals(version, downloadRequest.Version))
                    {
                        result = i;
                        foundExisting = true;
                        break;
                    }
                }

                if (result == -1)
                {
                    if (createIfMissing)
                    {
                        DownloadRequest downloadRequest = new DownloadRequest();
                        downloadRequest.ParentContentId = parentContentId;
                        downloadRequest.ContentId = contentId;
                        downloadRequest.Version = version;

                        _requests.Add(downloadRequest);
                        result = _requests.Count - 1;
                    }
                }
            }

            return result;
        }

        #region Setup
        /// <summary>
        /// Wires events in a fixed order: log forwarding first, then control server connection,
        /// data and disconnect events, then the notification interface and the engine that reports
        /// through it. The server is not started here; OnStart or a completed startup transaction
        /// does that. The timer gets its interval but is left stopped.
        /// </summary>
        public ServiceEngine()
        {
            LogMessageGenerator.AddLogMessageEventHandler(LogMessageEventHandler);
            _controlServer = new ControlServer();
            _controlServer.OnNotifyConnection += new ControlServer.EventNotifyConnection(OnNotifyConnection);
            _controlServer.OnNotifyDataReceived += new ControlServer.EventNotifyDataReceived(OnNotifyDataReceived);
            _controlServer.OnNotifyNoMoreClients += new ControlServer.EventNotifyNoMoreClients(OnNotifyNoMoreClients);

            // Setup the notification interface and transaction engine
            _notificationInterface = new Interface.NotificationInterface();
            // The engine is handed the same notification interface whose events are subscribed
            // below, which is how transaction completions, failures and progress come back into
            // this class.
            _transactionEngine = new TransactionEngine(_notificationInterface);

            _notificationInterface.OnNotification_FileDownloadProgress += new Interface.NotificationInterface.NotificationHandler_DownloadProgress(OnNotification_FileDownloadProgress);
            _notificationInterface.OnNotification_PacketInterfaceReady += new EventHandler(OnNotification_PacketInterfaceReady);
            _notificationInterface.OnNotification_TransactionComplete += new EventHandler(OnNotification_TransactionComplete);
            _notificationInterface.OnNotification_TransactionFail += new EventHandler(OnNotification_TransactionFail);
            
            shutdownTimer.Interval = AppSettings.IdleShutdownTime;
            shutdownTimer.Elapsed += new ElapsedEventHandler(OnShutdownTimerElapsed);
        }

        /// <summary>
        /// Dispatches on the completed transaction's behavior type, and each branch launches the
        /// next step of the chain. Info download leads to missing-segment computation, segment
        /// computation leads to swarm streaming or hashing, swarm streaming loops back to segment
        /// computation, a file download leads to hashing, and hashing leads to verification.
        /// Verification, extraction and consumption only record a final state. Senders that are not
        /// transactions, and behavior types not listed, are ignored.
        /// </summary>
        void OnNotification_TransactionComplete(object sender, EventArgs e)
        {
            if (sender is Transaction)
            {
                Transaction t = (Transaction)sender;
                // A completed startup transaction starts the TCP server. A throw is logged and not
                // rethrown, so it cannot break the engine's notification call.
                if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionStartup)
                {
                    try
                    {
                        this.StartServer();
                    }
                    catch (Exception ex)
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                            "Error starting server: " + ex.ToString());
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)t.Behavior;
                    if (transactionBehavior.Info != null)
                    {
                        // An empty safe file name gives no data file path to work on, so the chain
                        // stops here with only a log entry and the manifest state is left as it
                        // was.
                        if (transactionBehavior.Info.SafeDataFileName.Length > 0)
                        {
                            // Data files always sit directly in the data directory under their
                            // safe file name. This path is built the same way wherever the data
                            // file is opened.
                            FileInfo newFileInfo = new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + transactionBehavior.Info.SafeDataFileName);
                            TryStartComputeMissingSegments(transactionBehavior.Info, newFileInfo, InstallEnvironment.GetDataDirectory());
                        }
                        else
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "DownloadInfo fail: filename length 0 for: "
                                + transactionBehavior.Info.DownloadURL);
                        }
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "DownloadInfo.Info null for:"
                            + transactionBehavior.DownloadURL);
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionDownloadFile transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)t.Behavior;
                    // The entry is marked Downloaded before hashing starts. The hash segment size
                    // comes from the first segment's length, while the other hash launches use
                    // Info.SegmentSize.
                    this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.Downloaded);
                    MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash tHash = new MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash();
                    tHash.TargetFile = transactionBehavior.DownloadedFile;
                    tHash.SegmentSize = transactionBehavior.Info.Segments[0].Length;
                    tHash.Info = transactionBehavior.Info;
                    _transactionEngine.LaunchTransaction(tHash, null);
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Launching CalculateHash for: "
                        + transactionBehavior.Info.DownloadURL);
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash)t.Behavior;
                    MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity tVerify = new MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity();
                    // The hash result is carried straight into the verify transaction together
                    // with the same info, so verification compares against this run's hash and not
                    // a stored one.
                    tVerify.FileHash = transactionBehavior.FileHash;
                    tVerify.Info = transactionBehavior.Info;
                    _transactionEngine.LaunchTransaction(tVerify, null);
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Launching VerifyIntegrity for: "
                        + transactionBehavior.Info.DownloadURL);
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity)t.Behavior;
                    // Verification only picks between two states: a complete file becomes
                    // Verified, and anything else falls back to PartiallyDownloaded so a later
                    // resume recomputes the missing segments.
                    if (transactionBehavior.FileComplete)
                    {
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.Verified);
                    }
                    else
                    {
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.PartiallyDownloaded);
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionExtractContent)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionExtractContent transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionExtractContent)t.Behavior;
                    // Extraction outcome maps to ExtractSuccess or ExtractFail. On failure the
                    // installer's error string is logged for diagnosis before the state change
                    // reaches clients.
                    if (transactionBehavior.ExtractSuccess)
                    {
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.ExtractSuccess);
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                            "Extraction failed for: " + transactionBehavior.Info.ContentID + " possible reason: " + transactionBehavior.Info.InstallerInfo.ErrorString);
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.ExtractFail);
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionConsumeContent)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionConsumeContent transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionConsumeContent)t.Behavior;
                    // Consumption mirrors extraction: InstallSuccess decides between
                    // ConsumeSuccess and ConsumeFail. ConsumeSuccess is one of the states that
                    // also saves the manifest right away.
                    if (transactionBehavior.InstallSuccess)
                    {
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.ConsumeSuccess);
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                            "Install failed for: " + transactionBehavior.Info.ContentID + " possible reason: " + transactionBehavior.Info.InstallerInfo.ErrorString);
                        this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.ConsumeFail);
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments)t.Behavior;
                    // The flag list is read only when it has one flag per segment. If the counts
                    // differ, this completion changes nothing and the entry keeps its current
                    // state.
                    if ( transactionBehavior.MissingSegments.Count == transactionBehavior.Info.Segments.Count)
                    {
                        List<ArchiveInfoSegment> needSegments = new List<ArchiveInfoSegment>();
                        for (int i = 0; i < transactionBehavior.MissingSegments.Count; i++)
                        {
                            // A false flag selects the segment at the same index for download. For
                            // example, flags [true, false, false] for three segments give a list
                            // with segments 1 and 2, and a swarm is launched for those two.
                            if (transactionBehavior.MissingSegments[i] == false)
                            {
                                needSegments.Add(transactionBehavior.Info.Segments[i]);
                            }
                        }

                        if (needSegments.Count > 0)
                        {
                            bool foundExisting = false;
                            // No entry is created here, so content removed by a cancel request in
                            // the meantime ends up in the null-entry branch below.
                            ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(transactionBehavior.Info, false, out foundExisting);
                            
                            bool bCanSwarm = false;
                            if (entry != null)
                            {
                                // The attempt counter is tested and increased under the manifest
                                // lock, so two completions racing for the same entry cannot both
                                // pass the limit. Swarm completion leads back to this computation,
                                // and this counter is what bounds that loop. If the limit were 3,
                                // attempts 0, 1 and 2 would launch and the fourth would be
                                // refused. A resume request resets it to zero.
                                lock (ContentManifest.ManifestLock)
                                {
                                    if (entry.SwarmAttempts < MivoVel.Engine.Transactions.Logic.TransactionSwarmStream.MAX_DOWNLOAD_FAILS)
                                    {
                                        entry.SwarmAttempts++;
                                        bCanSwarm = true;
                                    }
                                }

                                if (bCanSwarm)
                                {
                                    this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.PartiallyDownloaded);

                                    MivoVel.Engine.Transactions.Logic.TransactionSwarmStream tSwarm = new MivoVel.Engine.Transactions.Logic.TransactionSwarmStream();
                                    tSwarm.DestinationDirectory = InstallEnvironment.GetDataDirectory();
                                    tSwarm.Info = transactionBehavior.Info;
                                    tSwarm.MissingSegments = needSegments;
                                    _transactionEngine.LaunchTransaction(tSwarm, null);

                                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Launching SwarmStream for: "
                                        + tSwarm.Info.DownloadURL);
                                }
                                else
                                {
                                    // Once the retry budget is used up, the entry is marked
                                    // DownloadFailed. Because no download transaction follows,
                                    // this is a point where the service may have become idle,
                                    // hence the shutdown check.
                                    this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.DownloadFailed);
                                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Won't launch SwarmStream for: "
                                        + transactionBehavior.Info.DownloadURL + " (too many failures)");

                                    this.TryStartShutdownTimer();
                                }
                            }
                            else
                            {
                                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "ComputeMissingSegments entry is null: "
                                    +transactionBehavior.Info.ParentContentID
                                    + ", "
                                    +transactionBehavior.Info.ContentID
                                    + ", "
                                    +transactionBehavior.Info.Version
                                    + ", "
                                    +transactionBehavior.Info.DownloadURL);

                                this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.DownloadFailed);
                            }
                        }
                        else
                        {
                            // No segment is missing, so the file is complete on disk. The shutdown
                            // check runs before the hash launch, which does not count as a
                            // critical transaction in TryStartShutdownTimer anyway.
                            this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.Downloaded);
                            this.TryStartShutdownTimer();

                            // Here we launch check integrity if we already have all the segments
                           
                            MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash tHash = new MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash();
                            // Unlike the file-download branch, this hash uses Info.SegmentSize,
                            // and it targets the same file the segment computation examined.
                            tHash.TargetFile = transactionBehavior.TargetFile;
                            tHash.SegmentSize = transactionBehavior.Info.SegmentSize;
                            tHash.Info = transactionBehavior.Info;
                            _transactionEngine.LaunchTransaction(tHash, null);
                            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Launching CalculateHash for: "
                                + transactionBehavior.Info.DownloadURL);

                        }
                    }
                }
                else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)
                {
                    MivoVel.Engine.Transactions.Logic.TransactionSwarmStream transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)t.Behavior;
                    bool diskSpaceError = false;
                    string errorString = string.Empty;
                    // All failure messages are joined with newlines for one log entry. Any single
                    // not-enough-disk-space failure sets the flag, and that flag stops the retry
                    // loop below.
                    for (int i = 0; i < transactionBehavior.Failures.Count; i++)
                    {
                        errorString += transactionBehavior.Failures[i].ErrorString + "\n";
                        diskSpaceError |= (transactionBehavior.Failures[i].Error == DownloadEventArgs.eErrors.ERR_NOT_ENOUGH_DISK_SPACE);
                    }

                    if (transactionBehavior.Info != null)
                    {
                        if (errorString != string.Empty)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                                "SwarmStream completed with errors for " + transactionBehavior.Info.DownloadURL + ": " + errorString);
                        }

                        // Without a disk-space error and with a usable file name, missing segments
                        // are recomputed from the file on disk. That leads back to the swarm
                        // branch above, bounded by SwarmAttempts. Otherwise the entry is marked
                        // DownloadFailed.
                        if (diskSpaceError == false && transactionBehavior.Info.SafeDataFileName.Length > 0)
                        {
                            FileInfo f = new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + transactionBehavior.Info.SafeDataFileName);
                            MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments tCompute = new MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments();
                            tCompute.Info = transactionBehavior.Info;
                            tCompute.TargetFile = f;
                            _transactionEngine.LaunchTransaction(tCompute, null);
                            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Launching ComputeMissingSegments for: "
                                + transactionBehavior.Info.DownloadURL);
                        }
                        else
                        {
                            this.UpdateManifestEntryState(transactionBehavior.Info, ContentManifestState.DownloadFailed);
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "SwarmStream completed, but won't launch ComputMissingSegments Transaction, (SafeDataFileName.Length == 0) or disk space low.");
                        }
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error, "SwarmStream completed, but won't launch ComputMissingSegments Transaction, SwarmStream.Info is null.");
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the archive info on the five behavior types that carry one for the download
        /// and verify steps. A failed extract, consume or swarm transaction, or one without a
        /// behavior, only produces a log entry and leaves the manifest state unchanged.
        /// </summary>
        void OnNotification_TransactionFail(object sender, EventArgs e)
        {
            if (sender is Transaction)
            {
                Transaction t = (Transaction)sender;
                ArchiveInfo failedInfo = null;

                if (t.Behavior != null)
                {
                    if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)
                    {
                        failedInfo = ((MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)t.Behavior).Info;
                    }
                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)
                    {
                        failedInfo = ((MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)t.Behavior).Info;
                    }
                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash)
                    {
                        failedInfo = ((MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash)t.Behavior).Info;
                    }
                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments)
                    {
                        failedInfo = ((MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments)t.Behavior).Info;
                    }
                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity)
                    {
                        failedInfo = ((MivoVel.Engine.Transactions.Logic.TransactionVerifyIntegrity)t.Behavior).Info;
                    }
                }

                if (failedInfo != null)
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                        "TransactionFailure: type: " + t.Behavior + ", setting " + failedInfo.ContentID + " to DownloadFailed. User will get retry button in-game.");
                    // DownloadFailed is the state a resume request accepts, so a failed step can
                    // be retried from the client.
                    this.UpdateManifestEntryState(failedInfo, ContentManifestState.DownloadFailed);
                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TransactionFailure: type: " + t.Behavior + ", could not get ArchiveInfo from transaction.");
                }
            }
        }

        /// <summary>
        /// The packet is serialized once and the same bytes go to every connected client. A null
        /// serialization result sends nothing. Sleep(0) then gives up the rest of the current time
        /// slice.
        /// </summary>
        void MultiCastPacketToConnectedClients(IControlPacketSerializer packetSerializer)
        {
            if (this._controlServer != null)
            {
                byte[] packetData = this._controlServer.CreatePacketData(packetSerializer);
                if (packetData != null)
                {
                    this._controlServer.SendPacketToConnectedClients(packetData);
                }
            }

            System.Threading.Thread.Sleep(0);
        }

        /// <summary>
        /// Sets an entry's state and tells clients about it. The packet's request id comes from a
        /// lookup that does not create ids, so content no client has asked about goes out with id
        /// -1. Clients are notified only when the state really changes. The manifest is saved at
        /// once only for NotDownloaded, PartiallyDownloaded and ConsumeSuccess; other states reach
        /// disk on reconfigure or stop.
        /// </summary>
        void UpdateManifestEntryState(ContentManifestEntry entry, ContentManifestState state)
        {
            if (entry != null)
            {
                ControlPacketContentManifestEntry entryUpdate = new ControlPacketContentManifestEntry();
                entryUpdate.Initialize();

                bool foundExisting = false;
                int requestId = FindRequestId(entry.ParentContentID, entry.ContentID, entry.Version, false, out foundExisting);
                entryUpdate.RequestId = requestId;
                entryUpdate.ParentContentId = entry.ParentContentID;
                entryUpdate.ContentID = entry.ContentID;
                entryUpdate.Version = entry.Version;
                entryUpdate.State = state;

                ContentManifestState oldState;
                // Reading the old state and writing the new one in one locked block makes oldState
                // the value this call replaced, so two threads setting the same state send only
                // one update.
                lock (ContentManifest.ManifestLock)
                {
                    oldState = entry.State;
                    entry.State = state;
                }

                bool manifestNeedsSaving = false;
                if (oldState != state)
                {
                    this.MultiCastPacketToConnectedClients(entryUpdate);
                    // Only these three states trigger a save. The save happens after the broadcast
                    // and takes the manifest lock again inside UpdateContentManifest.
                    switch (state)
                    {
                        case ContentManifestState.NotDownloaded:
                        case ContentManifestState.PartiallyDownloaded:
                        case ContentManifestState.ConsumeSuccess:
                            manifestNeedsSaving = true;
                            break;
                        default:
                            break;
                    }
                }

                if (manifestNeedsSaving)
                {
                    this.UpdateContentManifest();
                }
            }
        }

        /// <summary>
        /// Looks the entry up with creation enabled, so a state update for an archive not yet in
        /// the manifest adds an entry for it before setting the state.
        /// </summary>
        void UpdateManifestEntryState(ArchiveInfo info, ContentManifestState state)
        {
            bool foundExisting = false;
            ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(info, true, out foundExisting);
            if (entry != null)
            {
                this.UpdateManifestEntryState(entry, state);
            }

        }

        /// <summary>
        /// Gates a missing-segment computation on disk space and on the sparse data file matching
        /// the archive size. A throw during the disk check is logged and treated as not enough
        /// space. If either check fails, or the engine returns no transaction, the entry is marked
        /// DownloadFailed. Returns the launched transaction or null.
        /// </summary>
        Transaction TryStartComputeMissingSegments(ArchiveInfo info, FileInfo dataFile, DirectoryInfo dataFolder)
        {
            Transaction t = null;

            bool bDiskSpaceOK = false;
            try
            {
                bDiskSpaceOK = FileHelpers.DiskSpaceCheck(info.FileSize, dataFolder);
            }
            catch(Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TryStartComputeMissingSegments: Error checking free disk space for " + info.DownloadURL + ", aborting. Error: " + ex.ToString());
            }

            if (bDiskSpaceOK)
            {
                if (FileHelpers.SynchronizeSparseFileWithArchive(info.FileSize, dataFile))
                {
                    // FileInfo caches attributes such as length from its first query, so it is
                    // refreshed after synchronization has possibly resized or created the file.
                    dataFile.Refresh();
                    MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments tcmp = new MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments();
                    tcmp.Info = info;
                    tcmp.TargetFile = dataFile;
                    t = _transactionEngine.LaunchTransaction(tcmp, null);

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "TryStartComputeMissingSegments: Launching for: " + info.DownloadURL);
                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TryStartComputeMissingSegments: synch failed for: " + info.DownloadURL);
                }
            }
            else
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TryStartComputeMissingSegments: (bDiskSpaceOK == false) for: "
                    + info.DownloadURL);
            }

            if (t == null)
            {
                UpdateManifestEntryState(info, ContentManifestState.DownloadFailed);
            }

            return t;
        }

        /// <summary>
        /// Asks the download URL for the remote size and checks that the target folder can hold it.
        /// A size of -1 counts as failure. On any failure, including a throw, the entry is marked
        /// DownloadFailed and null is returned. Otherwise the info transaction is launched and its
        /// handle returned.
        /// </summary>
        Transaction TryStartDownloadInfo(ContentManifestEntry entry, string sDownloadURL, DirectoryInfo downloadFolder)
        {
            Transaction result = null;
            
            bool bDiskSpaceOK = false;
            try
            {
                long fileSize =  DownloadData.GetFileSize(sDownloadURL);
                // The -1 test comes first, so the disk check never runs with the unknown-size
                // value.
                bDiskSpaceOK = fileSize != -1 && FileHelpers.DiskSpaceCheck(fileSize, downloadFolder);
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TryStartDownloadInfo: Error checking free disk space for " + sDownloadURL + ", aborting. Error: " + ex.ToString());
            }
            

            if (bDiskSpaceOK)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Information, "TryStartDownloadInfo: Downloading " + sDownloadURL);
                MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo info = new MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo();
                info.DownloadURL = sDownloadURL;
                info.DestinationDirectory = downloadFolder;
                result = _transactionEngine.LaunchTransaction(info, null);
            }
            else
            {
                this.UpdateManifestEntryState(entry, ContentManifestState.DownloadFailed);
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "TryStartDownloadInfo: Error (bDiskSpaceOK == false) for: "
                    + sDownloadURL);
            }

            return result;
        }
        #endregion

        #region Events
        /// <summary>
        /// Forwards every generated log message to the service log, which decides whether to write
        /// it.
        /// </summary>
        public void LogMessageEventHandler(MivoVel.Engine.Diagnostics.LogMessageEventArgs e)
        {
            ServiceLog.ConditionalLog(e.Source, e.Type, e.Message);
        }

        /// <summary>
        /// Handles each parsed control packet; the sender is the packet object itself, and the
        /// branches below pick by its type. Nothing is done if the transaction engine is missing.
        /// </summary>
        void OnNotification_PacketInterfaceReady(object sender, EventArgs e)
        {
            if (this._transactionEngine != null)
            {
                if (sender is ControlPacketConfigure)
                {
                    ControlPacketConfigure packetConfigure = (ControlPacketConfigure)sender;
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                                        "Configure Packet Received for MyDocs: " + packetConfigure.MyDocumentsDAPath);

                    // Reconfiguring runs in a fixed order. It cancels running root transactions,
                    // saves the old manifest under the old path, clears the field, switches the
                    // path, ensures the Settings folder, loads or creates the manifest, reconciles
                    // it with the files on disk, and builds a new installer for the path. The save
                    // must come before the path changes because it writes to the path it is given.
                    if (myDocsPath != packetConfigure.MyDocumentsDAPath)
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                                            "Reconfiguring for path: " + packetConfigure.MyDocumentsDAPath);

                        try
                        {
                            this.CloseAllTransactions();
                        }
                        catch (Exception ex)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Closing transaction failed: " + ex.ToString());
                        }

                        if (myDocsPath != string.Empty)
                        {
                            lock (ContentManifest.ManifestLock)
                            {
                                this.SaveContentManifest(myDocsPath);
                            }
                        }

                        // The field is cleared before loading. When no manifest file exists,
                        // LoadContentManifest leaves the field null and returns early, instead of
                        // merging info files into the previous path's manifest.
                        _contentManifest = null;
                        myDocsPath = packetConfigure.MyDocumentsDAPath;
                        this.CreateManifestFolder(myDocsPath);

                        bool manifestLoaded = false;
                        lock (ContentManifest.ManifestLock)
                        {
                            manifestLoaded = this.LoadContentManifest(myDocsPath);
                        }

                        if (manifestLoaded == false)
                        {
                            CreateNewManifest();
                        }

                        ProcessContentManifest();
                        _contentInstaller = new ContentInstaller(myDocsPath);
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                                            "Already configured for path: " + packetConfigure.MyDocumentsDAPath);
                    }

                    // ManifestReady is broadcast after every configure packet, whether or not the
                    // path changed, so a reconnecting client is told the manifest can be
                    // requested.
                    ControlPacketManifestReady manifestReady = new ControlPacketManifestReady();
                    manifestReady.Initialize();
                    this.MultiCastPacketToConnectedClients(manifestReady);
                }
                else if (sender is ControlPacketRequestManifest)
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "RequestManifest packet received");
                    ControlPacketRequestManifest packet = (ControlPacketRequestManifest)sender;
                    // Each entry gets a request id here, created if needed, and is broadcast with
                    // its current state. This is how clients learn the ids that later pause,
                    // resume, extract and consume packets refer to.
                    lock (ContentManifest.ManifestLock)
                    {
                        if (_contentManifest != null)
                        foreach (ContentManifestEntry entry in _contentManifest.Entries)
                        {
                            ControlPacketContentManifestEntry entryUpdate = new ControlPacketContentManifestEntry();
                            entryUpdate.Initialize();

                            bool foundExisting = false;
                            int requestId = this.FindRequestId(entry.ParentContentID, entry.ContentID, entry.Version, true, out foundExisting);

                            entryUpdate.RequestId = requestId;
                            entryUpdate.ParentContentId = entry.ParentContentID;
                            entryUpdate.ContentID = entry.ContentID;
                            entryUpdate.Version = entry.Version;
                            entryUpdate.State = entry.State;
                            this.MultiCastPacketToConnectedClients(entryUpdate);
                        }
                    }
                }
                else if (sender is ControlPacketCreateRequest)
                {
                    ControlPacketCreateRequest packetCreateRequest = (ControlPacketCreateRequest)sender;

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                                        "CreateRequest packet received for: " + packetCreateRequest.ContentID);

                    bool foundExisting = false;
                    // The id is created if missing, so a new triple gets the next index in the
                    // request list before any manifest work.
                    int requestId = this.FindRequestId(packetCreateRequest.ParentContentID, packetCreateRequest.ContentID, packetCreateRequest.Version, true, out foundExisting);

                    lock (ContentManifest.ManifestLock)
                    {
                        // Any matching transaction counts, whatever its state, and makes the
                        // answer AlreadyCreated without touching the entry.
                        List<Transaction> activeTransactions = this.GetActiveTransactionsForRequestId(requestId);

                        if (activeTransactions.Count == 0)
                        {
                            bool needToCancelTransactions = false;
                            bool contentAlreadyVerified = false;
                            bool entryFound = false;

                            // Creation is enabled, so a new request adds a manifest entry for the
                            // triple with an empty fourth field.
                            ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                                packetCreateRequest.ParentContentID,
                                packetCreateRequest.ContentID,
                                packetCreateRequest.Version,
                                string.Empty, true, out entryFound);

                            if (entry != null)
                            {
                                // Monitor locks are re-entrant for the thread that holds them, so
                                // taking ManifestLock again inside the outer block just re-enters
                                // it.
                                lock (ContentManifest.ManifestLock)
                                {
                                    // Verified and every extract or consume state mean the data is
                                    // already complete. Such an entry keeps its state and no
                                    // download is started for it.
                                    if (entry.State == ContentManifestState.Verified ||
                                        entry.State == ContentManifestState.Extracting ||
                                        entry.State == ContentManifestState.ExtractSuccess ||
                                        entry.State == ContentManifestState.ExtractFail ||
                                        entry.State == ContentManifestState.Consuming ||
                                        entry.State == ContentManifestState.ConsumeSuccess ||
                                        entry.State == ContentManifestState.ConsumeFail ||
                                        entry.State == ContentManifestState.ConsumeCancel)
                                    {
                                        contentAlreadyVerified = true;
                                    }
                                }
                            }

                            if (!contentAlreadyVerified)
                            {
                                // The state is set directly and not through
                                // UpdateManifestEntryState, so no save happens here; the broadcast
                                // below is what tells clients. A start request gives
                                // PartiallyDownloaded, and anything else gives NotDownloaded.
                                entry.State = packetCreateRequest.bStartDownload ? ContentManifestState.PartiallyDownloaded : ContentManifestState.NotDownloaded;
                            }

                            ControlPacketContentManifestEntry entryUpdate = new ControlPacketContentManifestEntry();
                            entryUpdate.Initialize();
                            entryUpdate.RequestId = requestId;
                            // The info URL is kept on the entry so a later resume without info can
                            // fetch it again from this address.
                            entry.InfoURL = packetCreateRequest.DownloadURL;
                            entryUpdate.ParentContentId = packetCreateRequest.ParentContentID;
                            entryUpdate.ContentID = packetCreateRequest.ContentID;
                            entryUpdate.Version = packetCreateRequest.Version;
                            entryUpdate.State = entry.State;

                            this.MultiCastPacketToConnectedClients(entryUpdate);

                            if (needToCancelTransactions || contentAlreadyVerified == false)
                            {
                                if (packetCreateRequest.bStartDownload)
                                {
                                    if (needToCancelTransactions && entry != null)
                                    {
                                        try 
                                        {
                                            lock (ContentManifest.ManifestLock)
                                            {
                                                DeleteArchiveInfoLocalFiles(entry.Info);
                                            }

                                            System.Threading.Thread.Sleep(0);
                                        }
                                        catch 
                                        { 
                                        }                                        
                                    }

                                    // The info file is fetched into the info directory. On a
                                    // disk-space or size failure, TryStartDownloadInfo marks the
                                    // entry DownloadFailed itself.
                                    TryStartDownloadInfo(entry, packetCreateRequest.DownloadURL, InstallEnvironment.GetInfoDirectory());
                                }
                            }

                            // Created is sent whether or not a download was launched; the entry
                            // update above carries the actual state.
                            SendTransactionResponse(requestId, RequestResponse.Created);
                        }
                        else
                        {
                            SendTransactionResponse(requestId, RequestResponse.AlreadyCreated);
                            LogMessageGenerator.Generate(this, EventLogEntryType.Warning, "CreateRequest received for existing entry: " + packetCreateRequest.ContentID);
                        }
                    }
                }
                else if (sender is ControlPacketCancelRequest)
                {
                    ControlPacketCancelRequest packetCancelRequest = (ControlPacketCancelRequest)sender;
                    // Cancel stops the request's active transactions, deletes local files for a
                    // partially downloaded entry, removes the entry from the manifest, and
                    // broadcasts the Deleted state. The request id stays in the list, so
                    // recreating the same triple later gets the same id back.
                    List<Transaction> activeTransactions = GetActiveTransactionsForRequestId(packetCancelRequest.RequestId);

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                            "CancelRequest received for entry: " + packetCancelRequest.RequestId);

                    foreach (Transaction t in activeTransactions)
                    {
                        if (t.State == TransactionState.Active)
                        {
                            _transactionEngine.CancelTransaction(t);
                        }
                    }

                    if(_contentManifest != null && packetCancelRequest.RequestId >= 0 && packetCancelRequest.RequestId < _requests.Count)
                    {
                        bool entryFound = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                            _requests[packetCancelRequest.RequestId].ParentContentId,
                            _requests[packetCancelRequest.RequestId].ContentId,
                            _requests[packetCancelRequest.RequestId].Version,
                            string.Empty, false, out entryFound);

                        if (entry != null)
                        {
                            lock (ContentManifest.ManifestLock)
                            {
                                if (entry.State == ContentManifestState.PartiallyDownloaded)
                                {
                                    // Deleting the files also sets the entry to NotDownloaded
                                    // through UpdateManifestEntryState, which broadcasts that
                                    // state before Deleted is sent.
                                    this.DeleteArchiveInfoLocalFiles(entry.Info);
                                }
                            }
                        }

                        _contentManifest.Entries.Remove(entry);
                        ControlPacketContentManifestEntry entryUpdate = new ControlPacketContentManifestEntry();
                        entryUpdate.Initialize();
                        entryUpdate.RequestId = packetCancelRequest.RequestId;
                        entryUpdate.ParentContentId = _requests[packetCancelRequest.RequestId].ParentContentId;
                        entryUpdate.ContentID = _requests[packetCancelRequest.RequestId].ContentId;
                        entryUpdate.Version = _requests[packetCancelRequest.RequestId].Version;
                        entryUpdate.State = ContentManifestState.Deleted;

                        MultiCastPacketToConnectedClients(entryUpdate);
                    }
                }
                else if (sender is ControlPacketPauseRequest)
                {
                    // Pause only cancels the active transactions and keeps the entry and its
                    // partial file. A later resume recomputes missing segments from whatever is on
                    // disk.
                    ControlPacketPauseRequest packetPauseRequest = (ControlPacketPauseRequest)sender;
                    
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                        "PauseRequest received for entry: " + packetPauseRequest.RequestId);

                    List<Transaction> activeTransactions = this.GetActiveTransactionsForRequestId(packetPauseRequest.RequestId);
                    foreach (Transaction t in activeTransactions)
                    {
                        if (t.State == TransactionState.Active)
                        {
                            _transactionEngine.CancelTransaction(t);
                        }
                    }
                }
                else if (sender is ControlPacketResumeRequest)
                {
                    ControlPacketResumeRequest packetResumeRequest = (ControlPacketResumeRequest)sender;

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                        "ResumeRequest received for entry: " + packetResumeRequest.RequestId);

                    // The id is range-checked against the request list before it is used as an
                    // index. An id no client was given is logged and ignored.
                    if (_contentManifest != null && packetResumeRequest.RequestId >= 0 && packetResumeRequest.RequestId < this._requests.Count)
                    {
                        bool entryFound = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                            _requests[packetResumeRequest.RequestId].ParentContentId,
                            _requests[packetResumeRequest.RequestId].ContentId,
                            _requests[packetResumeRequest.RequestId].Version,
                            string.Empty, false, out entryFound);

                        if (entry != null)
                        {
                            lock (ContentManifest.ManifestLock)
                            {
                                Transaction tNew = null;
                                // Resuming resets the swarm retry budget, so an entry that ran out
                                // of attempts can try again.
                                entry.SwarmAttempts = 0;
                                if (entry.State == ContentManifestState.PartiallyDownloaded || entry.State == ContentManifestState.NotDownloaded || entry.State == ContentManifestState.DownloadFailed)
                                {
                                    // Without archive info, the info file is fetched again from
                                    // the stored URL. With info, the entry goes back to
                                    // PartiallyDownloaded and the missing segments are recomputed.
                                    // When the safe file name is empty, nothing is launched.
                                    if (entry.Info == null)
                                    {
                                        LogMessageGenerator.Generate(this, EventLogEntryType.Information, "ResumeRequest - Launching DownloadInfo for entry: " + entry.InfoURL);
                                        this.UpdateManifestEntryState(entry, ContentManifestState.PartiallyDownloaded);
                                        this.TryStartDownloadInfo(entry, entry.InfoURL, InstallEnvironment.GetInfoDirectory());
                                    }
                                    else
                                    {
                                        if (entry.Info.SafeDataFileName.Length > 0)
                                        {
                                            FileInfo f = new FileInfo(InstallEnvironment.GetDataDirectory().FullName
                                                + "\\" + entry.Info.SafeDataFileName);

                                            this.UpdateManifestEntryState(entry.Info, ContentManifestState.PartiallyDownloaded);
                                            this.TryStartComputeMissingSegments(entry.Info, f, InstallEnvironment.GetDataDirectory());
                                        }
                                    }
                                } 
                                else if (entry.State == ContentManifestState.ConsumeFail || entry.State == ContentManifestState.ExtractFail)
                                {
                                    if (entry.Info == null)
                                    {
                                        LogMessageGenerator.Generate(this, EventLogEntryType.Information, "ResumeRequest - Launching DownloadInfo for entry: " + entry.InfoURL);
                                        this.UpdateManifestEntryState(entry, ContentManifestState.PartiallyDownloaded);
                                        this.TryStartDownloadInfo(entry, entry.InfoURL, InstallEnvironment.GetInfoDirectory());
                                    }
                                    else
                                    {
                                        this.UpdateManifestEntryState(entry.Info, ContentManifestState.Downloaded);
                                        FileInfo f = new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + entry.Info.SafeDataFileName);
                                        MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash tHash = new MivoVel.Engine.Transactions.Logic.TransactionCalculateFileHash();
                                        tHash.TargetFile = f;
                                        tHash.SegmentSize = entry.Info.SegmentSize;
                                        tHash.Info = entry.Info;
                                        tNew = _transactionEngine.LaunchTransaction(tHash, null);

                                        LogMessageGenerator.Generate(this, EventLogEntryType.Information, "ResumeRequest - Launching CalculateHash for entry: " + tHash.Info.DownloadURL);
                                    }
                                }

                                // Only the re-hash branch assigns tNew, so Resumed is sent only
                                // for entries that were in ConsumeFail or ExtractFail and had
                                // info.
                                if (tNew != null)
                                {
                                    SendTransactionResponse(packetResumeRequest.RequestId, RequestResponse.Resumed);
                                }
                            }
                        }
                        else
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "ResumeRequest ignored - manifest entry null for id: " + packetResumeRequest.RequestId);
                            return;
                        }
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                            "ResumeRequest ignored: manifest null? " + (this._contentManifest == null) + " requestId: " + packetResumeRequest.RequestId + " (array size " + this._requests.Count + ")");
                    }
                }
                else if (sender is ControlPacketExtractContent)
                {
                    ControlPacketExtractContent packetExtractContent = (ControlPacketExtractContent)sender;
                    // The active-transaction list is used here only for the log line; extraction
                    // does not wait for or cancel those transactions.
                    List<Transaction> activeTransactions = this.GetActiveTransactionsForRequestId(packetExtractContent.RequestId);

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                        "ExtractRequest received for: " + packetExtractContent.RequestId + " active transaction count: " + activeTransactions.Count);

                    if (_contentManifest != null && packetExtractContent.RequestId >= 0 && packetExtractContent.RequestId < _requests.Count)
                    {
                        bool entryFound = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                            _requests[packetExtractContent.RequestId].ParentContentId,
                            _requests[packetExtractContent.RequestId].ContentId,
                            _requests[packetExtractContent.RequestId].Version,
                            string.Empty, false, out entryFound);

                        bool launchedExtract = false;
                        if (entry != null)
                        {
                            lock (ContentManifest.ManifestLock)
                            {
                                // Extraction needs info and the Verified state. The entry is
                                // marked Extracting before the file check, so a missing file or a
                                // length different from Info.FileSize goes from Extracting to
                                // ExtractFail through the failure branch below.
                                if (entry.Info != null && entry.State == ContentManifestState.Verified)
                                {
                                    this.UpdateManifestEntryState(entry.Info, ContentManifestState.Extracting);
                                    FileInfo archiveFile = new FileInfo(InstallEnvironment.GetDataDirectory().FullName
                                        + "\\" + entry.Info.SafeDataFileName);

                                    if (archiveFile.Exists && archiveFile.Length == entry.Info.FileSize)
                                    {
                                        LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Extracting: " + archiveFile.FullName);
                                        MivoVel.Engine.Transactions.Logic.TransactionExtractContent tExtract = new MivoVel.Engine.Transactions.Logic.TransactionExtractContent();
                                        tExtract.Info = entry.Info;
                                        tExtract.Installer = this._contentInstaller;
                                        tExtract.TargetFile = archiveFile;
                                        launchedExtract = true;
                                        _transactionEngine.LaunchTransaction(tExtract, null);
                                    }
                                }
                            }
                        }

                        // Covers a wrong state and a failed file check. An entry without info is
                        // left untouched and only gets no reply.
                        if (!launchedExtract && entry != null && entry.Info != null)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                                "Couldn't launch extraction: " + entry.Info.DataFileName + ", entry state: " + entry.State);
                            this.UpdateManifestEntryState(entry.Info, ContentManifestState.ExtractFail);
                        }
                    }
                }
                else if (sender is ControlPacketConsumeContent)
                {
                    ControlPacketConsumeContent packetConsumeContent = (ControlPacketConsumeContent)sender;

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information,
                        "ConsumeRequest received for: " + packetConsumeContent.RequestId);

                    if (_contentManifest != null && packetConsumeContent.RequestId >= 0 && packetConsumeContent.RequestId < _requests.Count)
                    {
                        bool entryFound = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                            _requests[packetConsumeContent.RequestId].ParentContentId,
                            _requests[packetConsumeContent.RequestId].ContentId,
                            _requests[packetConsumeContent.RequestId].Version,
                            string.Empty, false, out entryFound);

                        bool launchedInstall = false;
                        if (entry != null)
                        {
                            lock (ContentManifest.ManifestLock)
                            {
                                if (entry.Info != null)
                                {
                                    // Normal consumption needs ExtractSuccess. With Forced set, an
                                    // entry already in ConsumeCancel, ConsumeFail or
                                    // ConsumeSuccess can be consumed again.
                                    if (entry.State == ContentManifestState.ExtractSuccess || ((entry.State == ContentManifestState.ConsumeCancel || entry.State == ContentManifestState.ConsumeFail || entry.State == ContentManifestState.ConsumeSuccess) && packetConsumeContent.Forced))
                                    {
                                        this.UpdateManifestEntryState(entry.Info, ContentManifestState.Consuming);
                                        FileInfo archiveFile = new FileInfo(InstallEnvironment.GetDataDirectory().FullName
                                            + "\\" + entry.Info.SafeDataFileName);

                                        if (archiveFile.Exists && archiveFile.Length == entry.Info.FileSize)
                                        {
                                            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Consuming: " + archiveFile.FullName);
                                            
                                            MivoVel.Engine.Transactions.Logic.TransactionConsumeContent tInstall = new MivoVel.Engine.Transactions.Logic.TransactionConsumeContent();
                                            tInstall.Info = entry.Info;
                                            tInstall.Installer = this._contentInstaller;
                                            tInstall.TargetFile = archiveFile;
                                            launchedInstall = true;
                                            _transactionEngine.LaunchTransaction(tInstall, null);
                                        }
                                    }
                                }
                            }
                        }

                        // As with extraction, an entry moved to Consuming whose archive file is
                        // missing or the wrong size ends in ConsumeFail through this branch.
                        if (!launchedInstall && entry != null && entry.Info != null)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                                "Couldn't launch install: " + entry.Info.DataFileName + ", entry state: " + entry.State);
                            this.UpdateManifestEntryState(entry.Info, ContentManifestState.ConsumeFail);
                        }
                    }
                }
                else if (sender is ControlPacketRequestZipFilename)
                {
                    // A reply is always sent, carrying the request id. The file name is empty when
                    // the id is out of range, the entry is missing, or it has no info.
                    ControlPacketRequestZipFilename packetRequestZipFilename = (ControlPacketRequestZipFilename)sender;

                    bool bFoundEntry = false;
                    lock (ContentManifest.ManifestLock)
                    {
                        ContentManifestEntry entry = null;
                        if (_contentManifest != null && packetRequestZipFilename.RequestId >= 0 && packetRequestZipFilename.RequestId < _requests.Count)
                        {
                            entry = this._contentManifest.FindEntryForInfo(
                                _requests[packetRequestZipFilename.RequestId].ParentContentId, 
                                _requests[packetRequestZipFilename.RequestId].ContentId,
                                _requests[packetRequestZipFilename.RequestId].Version,
                                string.Empty, false, out bFoundEntry);
                        }

                        ControlPacketZipFilenameResponse packetResponseZipFilename = new ControlPacketZipFilenameResponse();
                        packetResponseZipFilename.Initialize();
                        packetResponseZipFilename.RequestId = packetRequestZipFilename.RequestId;
                        packetResponseZipFilename.ZipFilename = string.Empty;
                        if (entry != null && entry.Info != null)
                        {
                            packetResponseZipFilename.ZipFilename = InstallEnvironment.GetDataDirectory().FullName
                                + "\\" + entry.Info.SafeDataFileName;
                        }
                        MultiCastPacketToConnectedClients(packetResponseZipFilename);
                    }
                }
                else if (sender is ControlPacketExternalConsume)
                {
                    // A client may report only ConsumeSuccess or ConsumeFail, and only for an
                    // entry in ExtractSuccess. The state is written directly, so no update is
                    // broadcast and nothing is saved at once.
                    ControlPacketExternalConsume packetExternalConsume = (ControlPacketExternalConsume)sender;

                    if (packetExternalConsume.State == ContentManifestState.ConsumeSuccess ||
                        packetExternalConsume.State == ContentManifestState.ConsumeFail)
                    {
                        bool bFoundEntry = false;
                        lock (ContentManifest.ManifestLock)
                        {
                            ContentManifestEntry entry = null;
                            if (_contentManifest != null && packetExternalConsume.RequestId >= 0 && packetExternalConsume.RequestId < _requests.Count)
                            {
                                entry = this._contentManifest.FindEntryForInfo(
                                    _requests[packetExternalConsume.RequestId].ParentContentId,
                                    _requests[packetExternalConsume.RequestId].ContentId,
                                    _requests[packetExternalConsume.RequestId].Version,
                                    string.Empty, false, out bFoundEntry);
                            }

                            if (entry != null && entry.State == ContentManifestState.ExtractSuccess)
                            {
                                entry.State = packetExternalConsume.State;
                            }
                            else
                            {
                                LogMessageGenerator.Generate(this, EventLogEntryType.Warning,
                                    "ExternalConsume failed to set state: " + packetExternalConsume.State + " for " + packetExternalConsume.RequestId);
                            }
                        }
                    }
                    else
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Warning,
                            "Attempt to use ExternalConsume to set state: " + packetExternalConsume.State + " ignored.");
                    }
                }
            }
        }

        /// <summary>
        /// Forwards progress only for entries that exist and are in PartiallyDownloaded.
        /// File-download progress carries file sizes only, while swarm progress also carries the
        /// version and stream sizes. The request id is created if missing, so a progress packet
        /// always has a valid id.
        /// </summary>
        void OnNotification_FileDownloadProgress(object sender, DownloadEventArgs e)
        {
            if (sender != null && sender is Transaction && _contentManifest != null)
            {
                Transaction t = (Transaction)sender;
                if (t.Behavior != null)
                {
                    if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)
                    {
                        MivoVel.Engine.Transactions.Logic.TransactionDownloadFile transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)t.Behavior;

                        bool bFoundEntry = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(transactionBehavior.Info, false, out bFoundEntry);
                        if (entry == null)
                        {
                            return;
                        }

                        // The state check and the send are not in one locked block. A state change
                        // between them can still let one progress packet through after the entry
                        // has left PartiallyDownloaded.
                        lock (ContentManifest.ManifestLock)
                        {
                            if (entry.State != ContentManifestState.PartiallyDownloaded)
                            {
                                return;
                            }
                        }

                        ControlPacketRequestProgress packetRequestProgress = new ControlPacketRequestProgress();
                        packetRequestProgress.Initialize();

                        bool bFoundExisting = false;
                        int requestId = this.FindRequestId(transactionBehavior.Info, true, out bFoundExisting);
                        packetRequestProgress.RequestId = requestId;
                        packetRequestProgress.ParentContentId = transactionBehavior.Info.ParentContentID;
                        packetRequestProgress.ContentID = transactionBehavior.Info.ContentID;
                        packetRequestProgress.CurrentFileSize = e.CurrentFileSize;
                        packetRequestProgress.TotalFileSize = e.TotalFileSize;
                        MultiCastPacketToConnectedClients(packetRequestProgress);
                    }
                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)
                    {
                        MivoVel.Engine.Transactions.Logic.TransactionSwarmStream transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)t.Behavior;

                        bool bFoundEntry = false;
                        ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(transactionBehavior.Info, false, out bFoundEntry);
                        if (entry == null)
                        {
                            return;
                        }

                        lock (ContentManifest.ManifestLock)
                        {
                            if (entry.State != ContentManifestState.PartiallyDownloaded)
                            {
                                return;
                            }
                        }

                        ControlPacketRequestProgress packetRequestProgress = new ControlPacketRequestProgress();
                        packetRequestProgress.Initialize();

                        bool bFoundExisting = false;
                        int requestId = this.FindRequestId(transactionBehavior.Info, true, out bFoundExisting);
                        packetRequestProgress.RequestId = requestId;
                        packetRequestProgress.ParentContentId = transactionBehavior.Info.ParentContentID;
                        packetRequestProgress.ContentID = transactionBehavior.Info.ContentID;
                        packetRequestProgress.Version = transactionBehavior.Info.Version;
                        packetRequestProgress.CurrentStreamSize = e.CurrentStreamSize;
                        packetRequestProgress.TotalStreamSize = e.TotalStreamSize;
                        packetRequestProgress.CurrentFileSize = e.CurrentFileSize;
                        packetRequestProgress.TotalFileSize = e.TotalFileSize;
                        MultiCastPacketToConnectedClients(packetRequestProgress);
                    }
                }
            }
        }

        void OnNotification_InfoDownloadComplete(object sender, EventArgs e)
        {
            if (sender != null && sender is Transaction)
            {
                Transaction t = (Transaction)sender;
                if (t.Behavior != null)
                {
                    if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)
                    {
                        MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo transactionBehavior = (MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)t.Behavior;
                    }
                }
            }
        }

        void OnNotification_FileDownloadComplete(object sender, EventArgs e)
        {
            if (sender != null && sender is Transaction)
            {
                Transaction t = (Transaction)sender;
                if (t.Behavior != null)
                {
                    if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)
                    {
                        SendTransactionResponse(t.ParentTransaction.ID, RequestResponse.Completed);
                    }
                }
            }
        }

        /// <summary>
        /// The response goes to every connected client and not only the one that asked, so clients
        /// must match it by request id.
        /// </summary>
        void SendTransactionResponse(int requestId, RequestResponse response)
        {
            ControlPacketRequestResponse packetResponse = new ControlPacketRequestResponse();
            packetResponse.Initialize();
            packetResponse.RequestId = requestId;
            packetResponse.Response = response;
            MultiCastPacketToConnectedClients(packetResponse);
        }

        /// <summary>
        /// Zero bytes are ignored. A full buffer is handed over as it is. A partial read is copied
        /// into an array of exactly the received length, so the packet accumulator sees only real
        /// data; for example, 100 bytes read into a 4096-byte buffer become a 100-byte array.
        /// </summary>
        void OnNotifyDataReceived(ControlContext context, int bytesReceived)
        {
            if (bytesReceived != 0)
            {
                if (bytesReceived == context.DataBuffer.Length)
                {
                    context.AccumulateAndHandlePackets(_notificationInterface, context.DataBuffer);
                }
                else
                {
                    byte[] data = new byte[bytesReceived];
                    Array.Copy(context.DataBuffer, data, bytesReceived);
                    context.AccumulateAndHandlePackets(_notificationInterface, data);
                }
            }
        }

        /// <summary>
        /// Any new connection stops a pending idle shutdown. Setting the interval again makes the
        /// next idle countdown start from the full configured time.
        /// </summary>
        public void OnNotifyConnection(System.Net.Sockets.Socket socket)
        {
            shutdownTimer.Stop();
            shutdownTimer.Interval = AppSettings.IdleShutdownTime;
        }

        public void OnNotifyNoMoreClients()
        {
            this.TryStartShutdownTimer();
        }

        /// <summary>
        /// Starts the idle timer only when no client is connected and no critical transaction is
        /// running. Only info download, missing-segment computation and swarm streaming count as
        /// critical, and only when FinishDownloadsAfterShutdown is set; otherwise active
        /// transactions never delay the timer. For example, with the setting on, zero clients and
        /// an active swarm, the timer stays stopped.
        /// </summary>
        public void TryStartShutdownTimer()
        {
            int numClients = 0;
            bool criticalTransaction = false;
            if (_controlServer != null)
            {
                numClients = _controlServer.NumConnectedClients;
            }

            if (AppSettings.FinishDownloadsAfterShutdown)
            {
                foreach (Transaction t in _transactionEngine.Transactions)
                {
                    if (t.Behavior != null && t.State == TransactionState.Active)
                    {
                        if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo ||
                            t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments ||
                            t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)
                        {
                            criticalTransaction = true;
                            break;
                        }
                    }
                }
            }

            if (numClients == 0 && criticalTransaction == false)
            {
                shutdownTimer.Start();
            }
        }

        /// <summary>
        /// Finds the installed service with the name compared below and asks the service controller
        /// to stop it, which leads to OnStop. Any failure, such as missing rights, is logged and
        /// the service keeps running.
        /// </summary>
        public void OnShutdownTimerElapsed(object source, ElapsedEventArgs e)
        {
            try
            {
                ServiceController[] serviceControllers = ServiceController.GetServices();
                foreach (ServiceController controller in serviceControllers)
                {
                    if (controller.ServiceName == "MivoVelSvc")
                    {
                        controller.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                                "Couldn't shutdown MivoVelSvc: " + ex.ToString());
            }
        }

        /// <summary>
        /// Opens the log before anything else so start-up errors can be recorded, then sets up the
        /// download proxy and starts the server. Settings are logged only if StartServer does not
        /// throw; a false return does not throw. A settings error string is logged as a warning
        /// either way.
        /// </summary>
        public void OnStart(string[] args)
        {
            ServiceLog.OpenLog();

            DownloadSession.InitProxy();

            try
            {
                this.StartServer();
                AppSettings.LogSettings();
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error,
                    "Error starting server: " + ex.ToString());
            }

            if (AppSettings.ErrorString != string.Empty)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Warning, AppSettings.ErrorString);
            }
        }

        /// <summary>
        /// Hook to start the network server.
        /// </summary>
        /// <returns>True if successful</returns>
        bool StartServer()
        {
            bool result = false;
            if (this._controlServer != null)
            {
                if (_controlServer.Start(AppSettings.TCPPort))
                {
                    result = true;
                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "MivoVelSvc has started with .NET " + Environment.Version.ToString());
                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Could not start MivoVelSvc on port " + AppSettings.TCPPort);
                }
            }
            else
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Could not start MivoVelSvc, null control server.");
            }

            // The heartbeat is sent whether or not the server started.
            Networking.HeartBeat.SendHeartBeat();

            return result;
        }

        /// <summary>
        /// Stops the server first so no new packets arrive, then cancels every active root
        /// transaction. Each cancel has its own try, so one failure does not stop the rest. The
        /// manifest is saved under the lock if a path was ever configured, and the log is closed
        /// last so every earlier error can still be written.
        /// </summary>
        public void OnStop()
        {
            try
            {
                // Shut down the server
                if (_controlServer != null)
                {
                    _controlServer.Stop();

                    List<Transaction> ourTransactions = new List<Transaction>();
                    foreach (Transaction t in _transactionEngine.Transactions)
                    {
                        // Only transactions without a parent are cancelled; child transactions are
                        // left to the engine's handling of their root.
                        if (t.ParentTransaction == null && t.State == TransactionState.Active)
                        {
                            ourTransactions.Add(t);
                        }
                    }

                    for (int i = 0; i < ourTransactions.Count; i++)
                    {
                        try
                        {
                            _transactionEngine.CancelTransaction(ourTransactions[i]);
                        }
                        catch (Exception ex)
                        {
                            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "MivoVelSvc Cancel transaction exception: " + ex.ToString());
                        }
                    }

                    LogMessageGenerator.Generate(this, EventLogEntryType.Information, "MivoVelSvc has been stopped.");
                }
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error stopping service: " + ex.ToString());
            }

            try
            {
                lock (ContentManifest.ManifestLock)
                {
                    if (myDocsPath != string.Empty)
                    {
                        this.SaveContentManifest(myDocsPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error saving manifest at shutdown: " + ex.ToString());
            }
            ServiceLog.CloseLog();
        }
        #endregion 

        #region Content Manifest
        /// <summary>
        /// Manifest files live in a Settings subfolder of the configured path. DirectoryInfo.Create
        /// does nothing when the folder already exists, so this is safe to call on every
        /// reconfigure.
        /// </summary>
        void CreateManifestFolder(string sPath)
        {
            string sManifestPath = sPath + "\\Settings";
            DirectoryInfo path = new DirectoryInfo(sManifestPath);
            path.Create();
        }

        void CreateNewManifest()
        {
            this._contentManifest = new ContentManifest();
        }

        /// <summary>
        /// Loads Settings\Manifest.xml into the field and then merges in every info file from the
        /// info directory. Each info whose parent id, content id and version match no entry gets a
        /// new entry in the Unknown state. The result is true only when the XML itself loaded. If
        /// no manifest object exists, the merge is skipped and the caller creates an empty
        /// manifest.
        /// </summary>
        bool LoadContentManifest(string sPath)
        {
            bool result = false;

            string sManifestPath = sPath + "\\Settings";
            DirectoryInfo path = new DirectoryInfo(sManifestPath);
            if (path.Exists)
            {
                FileInfo info = new FileInfo(path.FullName + "\\Manifest.xml");
                if (info.Exists)
                {
                    this._contentManifest = ContentManifest.LoadFromXml(info);
                    if (_contentManifest != null)
                    {
                        result = true;
                    }
                }
            }

            if (_contentManifest == null)
            {
                return result;
            }


            List<ArchiveInfo> infoList = this.LoadAllInfoFiles();
            foreach (ArchiveInfo info in infoList)
            {
                //make sure entries don't already exist for these info files...
                bool bEntryExists = false;
                foreach (ContentManifestEntry entry in _contentManifest.Entries)
                {
                    if (entry.ParentContentID == info.ParentContentID
                        && entry.ContentID == info.ContentID
                        && entry.Version == info.Version)
                    {
                        bEntryExists = true;
                        break;
                    }
                    else if (entry.ContentID == info.ContentID)
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Warning, "Will add duplicate manifest entry for: "
                            + entry.ContentID);
                    }
                }

                if (!bEntryExists)
                {
                    ContentManifestEntry entry = new ContentManifestEntry();
                    entry.ParentContentID = info.ParentContentID;
                    entry.ContentID = info.ContentID;
                    entry.InfoFileName = info.LoadedFromFileName;
                    entry.InfoURL = "";
                    entry.Info = info;
                    // Unknown is resolved by ProcessContentManifest, which hashes the data file to
                    // decide between NotDownloaded, PartiallyDownloaded and Verified.
                    entry.State = ContentManifestState.Unknown;
                    entry.Version = info.Version;
                    _contentManifest.Entries.Add(entry);
                }
            }

            return result;
        }

        /// <summary>
        /// Writes the manifest only when one exists and the Settings folder is already present; it
        /// does not create the folder. Returns the result of the XML save, or false when skipped.
        /// </summary>
        bool SaveContentManifest(string sPath)
        {
            bool result = false;
            string sManifestPath = sPath + "\\Settings";
            DirectoryInfo path = new DirectoryInfo(sManifestPath);
            if (this._contentManifest != null && path.Exists)
            {
                FileInfo info = new FileInfo(path.FullName + "\\Manifest.xml");
                result = MivoVel.Engine.Content.ContentManifest.SaveToXml(this._contentManifest, info);
            }
            return result;
        }

        /// <summary>
        /// Tries to parse every file in the info directory. Files that fail to parse or throw are
        /// skipped silently, so one bad file cannot block the rest. A missing directory is created,
        /// and an empty list is returned in that case.
        /// </summary>
        List<ArchiveInfo> LoadAllInfoFiles()
        {
            List<ArchiveInfo> result = new List<ArchiveInfo>();
            DirectoryInfo infoPath = InstallEnvironment.GetInfoDirectory();
            // Always load from info directory
            if (infoPath.Exists)
            {
                FileInfo[] files = infoPath.GetFiles();
                foreach (FileInfo f in files)
                {
                    try
                    {
                        if (f.Exists)
                        {
                            ArchiveInfo info = ArchiveInfo.LoadFromFileInfo(f);
                            if (info != null)
                            {
                                result.Add(info);
                            }
                        }
                    }
                    catch { }
                }
            }
            else
            {
                infoPath.Create();
            }

            return result;
        }

        /// <summary>
        /// Saves the manifest for the current path under the manifest lock. It is used after the
        /// state changes that UpdateManifestEntryState persists at once.
        /// </summary>
        void UpdateContentManifest()
        {
            lock (ContentManifest.ManifestLock)
            {
                this.SaveContentManifest(myDocsPath);
            }
        }

        /// <summary>
        /// Finds transactions working on a request's triple: file downloads, info downloads and
        /// swarm streams whose info matches all three ids. Transactions are returned in any state,
        /// so callers that cancel check for Active themselves. An out-of-range id, a missing entry
        /// or info, or an entry past downloading gives an empty list.
        /// </summary>
        List<Transaction> GetActiveTransactionsForRequestId(int requestId)
        {
            List<Transaction> results = new List<Transaction>();

            if (_contentManifest != null && requestId >= 0 && requestId < _requests.Count)
            {
                bool entryFound = false;
                ContentManifestEntry entry = this._contentManifest.FindEntryForInfo(
                    _requests[requestId].ParentContentId,
                    _requests[requestId].ContentId,
                    _requests[requestId].Version,
                    string.Empty, false, out entryFound);

                lock (ContentManifest.ManifestLock)
                {
                    if (entry != null && entry.Info != null)
                    {
                        // Only these states can have download work running. For example, a
                        // Verified entry always yields an empty list even if an old transaction
                        // object is still held by the engine.
                        if (entry.State == ContentManifestState.NotDownloaded ||
                            entry.State == ContentManifestState.PartiallyDownloaded ||
                            entry.State == ContentManifestState.Downloaded ||
                            entry.State == ContentManifestState.Extracting ||
                            entry.State == ContentManifestState.Consuming)
                        {
                            foreach (Transaction t in _transactionEngine.Transactions)
                            {
                                if (t.Behavior != null)
                                {
                                    if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)
                                    {
                                        MivoVel.Engine.Transactions.Logic.TransactionDownloadFile tdf = (MivoVel.Engine.Transactions.Logic.TransactionDownloadFile)t.Behavior;
                                        if (tdf.Info != null && tdf.Info.ParentContentID == _requests[requestId].ParentContentId
                                            && tdf.Info.ContentID == _requests[requestId].ContentId && 
                                             tdf.Info.Version == _requests[requestId].Version)
                                        {
                                            results.Add(t);
                                        }
                                    }
                                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)
                                    {
                                        MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo tdi = (MivoVel.Engine.Transactions.Logic.TransactionDownloadInfo)t.Behavior;
                                        if (tdi.Info != null && tdi.Info.ParentContentID == _requests[requestId].ParentContentId
                                            && tdi.Info.ContentID == _requests[requestId].ContentId &&
                                            tdi.Info.Version == _requests[requestId].Version)
                                        {
                                            results.Add(t);
                                        }
                                    }
                                    else if (t.Behavior is MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)
                                    {
                                        MivoVel.Engine.Transactions.Logic.TransactionSwarmStream tss = (MivoVel.Engine.Transactions.Logic.TransactionSwarmStream)t.Behavior;
                                        if (tss.Info != null && tss.Info.ParentContentID == _requests[requestId].ParentContentId
                                            && tss.Info.ContentID == _requests[requestId].ContentId &&
                                            tss.Info.Version == _requests[requestId].Version)
                                        {
                                            results.Add(t);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Removes the info file and the data file, each in its own try so a failure on one still
        /// lets the other go. The entry is then set to NotDownloaded, which broadcasts and, when
        /// the state changed, saves the manifest. Errors in all three steps are swallowed.
        /// </summary>
        void DeleteArchiveInfoLocalFiles(ArchiveInfo info)
        {
            try
            {
                FileInfo infoFile = new FileInfo(InstallEnvironment.GetInfoDirectory().FullName + "\\" + info.LoadedFromFileName);
                if (infoFile.Exists)
                {
                    infoFile.Delete();
                    infoFile.Refresh();
                }
            }
            catch { }

            try
            {
                FileInfo dataFile = new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + info.SafeDataFileName);
                if (dataFile.Exists)
                {
                    dataFile.Delete();
                    dataFile.Refresh();
                }
            }
            catch { }

            try
            {
                this.UpdateManifestEntryState(info, ContentManifestState.NotDownloaded);
            }
            catch { }
        }

        /// <summary>
        /// Cancels every active root transaction while iterating the engine's collection directly.
        /// Each cancel failure is logged as a warning and the loop goes on.
        /// </summary>
        void CloseAllTransactions()
        {
            foreach (Transaction t in _transactionEngine.Transactions)
            {
                if (t.ParentTransaction == null && t.State == TransactionState.Active)
                {
                    try
                    {
                        _transactionEngine.CancelTransaction(t);
                    }
                    catch (Exception ex)
                    {
                        LogMessageGenerator.Generate(this, EventLogEntryType.Warning, "MivoVelSvc Cancel transaction exception: " + ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Reconciles the loaded manifest with the files on disk in two passes under the manifest
        /// lock. The first pass marks interrupted consume or extract runs as failed and classifies
        /// other unfinished entries by hashing their data files. The second pass launches
        /// missing-segment computation for every entry left in PartiallyDownloaded.
        /// </summary>
        void ProcessContentManifest()
        {
            lock (ContentManifest.ManifestLock)
            {
                if (_contentManifest != null)
                {
                    // 1st pass, configure all entries that are not
                    // installed, and not extracted.
                    foreach (ContentManifestEntry entry in _contentManifest.Entries)
                    {
                        // Entries that finished or failed extraction or consumption keep their
                        // state; only earlier or interrupted states are looked at.
                        if (entry.State != ContentManifestState.ConsumeSuccess &&
                            entry.State != ContentManifestState.ConsumeFail &&
                            entry.State != ContentManifestState.ConsumeCancel &&
                            entry.State != ContentManifestState.ExtractSuccess &&
                            entry.State != ContentManifestState.ExtractFail)
                        {
                            // A Consuming or Extracting state read from disk means the run was cut
                            // off, so it becomes ConsumeFail or ExtractFail and a client can
                            // resume or force it.
                            if (entry.State == ContentManifestState.Consuming)
                            {
                                entry.State = ContentManifestState.ConsumeFail;
                            }
                            else if (entry.State == ContentManifestState.Extracting)
                            {
                                entry.State = ContentManifestState.ExtractFail;
                            }
                            else
                            {
                                try
                                {
                                    if (entry.InfoFileName != null && entry.InfoFileName.Length > 0)
                                    {
                                        FileInfo infoFile = new FileInfo(InstallEnvironment.GetInfoDirectory().FullName + "\\" + entry.InfoFileName);
                                        if (infoFile.Exists)
                                        {
                                            ArchiveInfo ai = ArchiveInfo.LoadFromFileInfo(infoFile);
                                            if (ai != null)
                                            {
                                                entry.Info = ai;
                                                if (entry.Info.SafeDataFileName.Length > 0)
                                                {
                                                    FileInfo dataFile = new FileInfo(InstallEnvironment.GetDataDirectory().FullName
                                                        + "\\" + entry.Info.SafeDataFileName);

                                                    // A missing data file means NotDownloaded.
                                                    // Synchronization still runs afterwards, but hashing
                                                    // is skipped for that state.
                                                    if (dataFile.Exists == false)
                                                    {
                                                        entry.State = ContentManifestState.NotDownloaded;
                                                    }

                                                    if (FileHelpers.SynchronizeSparseFileWithArchive(ai.FileSize, dataFile))
                                                    {
                                                        if (entry.State != ContentManifestState.NotDownloaded)
                                                        {
                                                            // The whole file is hashed with the first segment's
                                                            // length and compared byte for byte with the info's
                                                            // stored hash. A match gives Verified, and anything
                                                            // else, including a null hash, gives
                                                            // PartiallyDownloaded. For example, a complete file
                                                            // left in Unknown becomes Verified, and a truncated
                                                            // one becomes PartiallyDownloaded.
                                                            byte[] fileHash = HashComputation.CalculateFileHash(dataFile, ai.Segments[0].Length);
                                                            if (fileHash != null && BlockHelpers.ByteMatch(fileHash, 0, ai.FileHash, 0, ai.FileHash.Length))
                                                            {
                                                                entry.State = ContentManifestState.Verified;
                                                            }
                                                            else
                                                            {
                                                                entry.State = ContentManifestState.PartiallyDownloaded;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            LogMessageGenerator.Generate(this, EventLogEntryType.Warning, "Info file doesn't exist for: " + entry.InfoFileName);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error processing manifest: " + ex.ToString());
                                }
                            }
                        }
                    }

                    // 2nd pass, if we want to install/swarm any incomplete downloads..
                    foreach (ContentManifestEntry entry in _contentManifest.Entries)
                    {
                        if (entry.State == ContentManifestState.PartiallyDownloaded)
                        {
                            // Entries already PartiallyDownloaded in the manifest skipped the
                            // first pass's info load only if an exception stopped it, so the info
                            // is reloaded here when still missing.
                            if (entry.Info == null && entry.InfoFileName != null && entry.InfoFileName.Length > 0)
                            {
                                FileInfo infoFile = new FileInfo(InstallEnvironment.GetInfoDirectory().FullName
                                    + "\\" + entry.InfoFileName);

                                if (infoFile.Exists)
                                {
                                    entry.Info = ArchiveInfo.LoadFromFileInfo(infoFile);
                                }
                            }

                            if (entry.Info != null && entry.Info.SafeDataFileName.Length > 0)
                            {
                                FileInfo dataFile = new FileInfo(InstallEnvironment.GetDataDirectory().FullName
                                    + "\\" + entry.Info.SafeDataFileName);

                                // Now launch the missing segment transaction
                                MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments tNeedSegments = new MivoVel.Engine.Transactions.Logic.TransactionComputeMissingSegments();
                                tNeedSegments.Info = entry.Info;
                                tNeedSegments.TargetFile = dataFile;
                                // Unlike TryStartComputeMissingSegments, this launch does no
                                // disk-space check or sparse-file synchronization, and a null info
                                // leaves the entry without any transaction.
                                this._transactionEngine.LaunchTransaction(tNeedSegments, null);
                            }
                        }
                    }

                }
                else
                {
                    LogMessageGenerator.Generate(this, EventLogEntryType.Error, "No content manifest in ProcessContentManifest.");
                }
            }
        }

        #endregion 
    }
}
