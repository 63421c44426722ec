/*
 * Runs the service's request jobs end to end. Each Session starts a ServiceEngine in-process,
 * connects a GameClient, sends configure and waits for the manifest-ready packet. The tests then
 * send command words through GameStub.Program.CreatePacket and wait for manifest entries in states
 * such as PartiallyDownloaded, Verified or ExtractSuccess. Publish places a generated .dazip and
 * its .info in the shared DownloadServer's folder, using a "slow/" URL for downloads that must be
 * caught partway. Lower layers are tested directly too: DownloadSession ranges, transactions under
 * a TransactionEngine, and FileHelpers segment checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GameStub;
using MivoVel.Engine.Content;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.HighPerformanceIO;
using MivoVel.Engine.Interface;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Service;
using MivoVel.Engine.Transactions.Framework;
using MivoVel.Engine.Transactions.Logic;
using MivoVel.Engine.Utilities;
using Xunit;

namespace MivoVel.Tests
{
    /// <summary>
    /// The service's request jobs: the real ServiceEngine and its ControlServer, the game's side
    /// through ControlClient (GameStub.GameClient), and the nginx stand-in as download server.
    /// </summary>
    public class ServiceRequestTests : IClassFixture<DownloadServer>, IDisposable
    {
        /// <summary>
        /// Timeout in milliseconds for every wait on the service, 30 seconds.
        /// </summary>
        const int WAIT = 30000;
        readonly DownloadServer _server;
        /// <summary>
        /// Content ids published by this test instance. xUnit builds a new instance for each test,
        /// so Dispose deletes only this test's staged files.
        /// </summary>
        readonly List<string> _published = new List<string>();

        /// <summary>
        /// Removes the files of this test's packages from the staging folder.
        /// </summary>
        public void Dispose()
        {
            foreach (string contentId in _published)
            {
                // Deletes by content id in the engine's info and data folders, whichever session
                // staged them.
                File.Delete(Path.Combine(InstallEnvironment.GetInfoDirectory().FullName, contentId + ".info"));
                DataFile(contentId).Delete();
            }
        }

        public ServiceRequestTests(DownloadServer server)
        {
            _server = server;
        }

        /// <summary>
        /// One running engine together with the game side connected to it. Disposing closes the
        /// client before stopping the engine.
        /// </summary>
        class Session : IDisposable
        {
            public readonly string MyDocs;
            public readonly ServiceEngine Engine = new ServiceEngine();
            public readonly GameClient Game = new GameClient();

            /// <summary>
            /// Starts the engine and configures it from the game's side, after the packets of before.
            /// </summary>
            public Session(string myDocs, params string[] before)
            {
                MyDocs = myDocs;
                Directory.CreateDirectory(Path.Combine(myDocs, "Settings"));
                Engine.OnStart(new string[0]);
                Assert.True(Game.Connect());
                // The before packets go out ahead of configure, so a test can see how the engine
                // treats requests made before it is configured.
                if (before.Length > 0)
                {
                    Send(before);
                }
                Send("configure", MyDocs);
                // The predicate accepts any ManifestReady, so getting one back means configure was
                // handled.
                Assert.NotNull(Game.WaitFor<ControlPacketManifestReady>(p => true, WAIT));
            }

            public void Send(params string[] command)
            {
                Game.Send(GameStub.Program.CreatePacket(command));
            }

            public ControlPacketContentManifestEntry WaitForState(string contentId, ContentManifestState state)
            {
                // Only an entry with both this id and this state satisfies the wait. A null result
                // fails the test with the id and state in the message.
                ControlPacketContentManifestEntry? entry = Game.WaitFor<ControlPacketContentManifestEntry>(p => p.ContentID == contentId && p.State == state, WAIT);
                Assert.True(entry.HasValue, contentId + " never reached " + state);
                return entry.Value;
            }

            public void Dispose()
            {
                Game.Close();
                Engine.OnStop();
            }
        }

        /// <summary>
        /// Publishes a package on the server with its .info; returns the .info URL.
        /// </summary>
        string Publish(string contentId, bool slow, int size, int segmentSize, string dataUrl = null)
        {
            // The id is recorded first, so Dispose still deletes the staged files if a later step
            // throws.
            _published.Add(contentId);
            string dazip = TestDirs.MakeDazip(_server.Files, contentId, size);
            // The .info points at dataUrl when one is given. Otherwise it points at the served
            // .dazip, with "slow/" inserted after URL for slow downloads.
            GameStub.Program.WriteInfo(dazip, dataUrl ?? DownloadServer.URL + (slow ? "slow/" : "") + contentId + ".dazip",
                segmentSize, "parent", contentId, "1.0", Path.Combine(_server.Files, contentId + ".info"));
            return DownloadServer.URL + contentId + ".info";
        }

        static string NewId()
        {
            // "c" plus the first 12 hex digits of a new GUID. This gives each test its own package
            // names in the shared served and staging folders.
            return "c" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        static FileInfo DataFile(string contentId)
        {
            return new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + contentId + ".dazip");
        }

        int Create(Session session, string contentId, string infoUrl)
        {
            // The request id is taken from the PartiallyDownloaded manifest entry, so later
            // commands can address this request by number.
            session.Send("create", "parent", contentId, "1.0", infoUrl);
            return session.WaitForState(contentId, ContentManifestState.PartiallyDownloaded).RequestId;
        }

        [Fact]
        public void CreateRequestDownloadsSegmentsAndVerifies()
        {
            string id = NewId();
            // 200000 bytes in 16384-byte segments: 12 full segments (196608 bytes) and a last one
            // of 3392.
            string infoUrl = Publish(id, false, 200000, 16384);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestResponse>(p => p.RequestId == requestId && p.Response == RequestResponse.Created, WAIT));
                session.WaitForState(id, ContentManifestState.Downloaded);
                session.WaitForState(id, ContentManifestState.Verified);
                // A progress packet whose current size equals the total shows the download reached
                // its end.
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId && p.CurrentFileSize == p.TotalFileSize, WAIT));

                // Created again once verified: kept as it is, not downloaded again
                List<ContentManifestState> states = new List<ContentManifestState>();
                // From here on, every manifest entry state for this id is recorded. The list is
                // locked because packets are handled apart from the test thread, and the check
                // below takes the same lock.
                session.Game.PacketReceived += p => { if (p is ControlPacketContentManifestEntry entry && entry.ContentID == id) lock (states) states.Add(entry.State); };
                session.Send("create", "parent", id, "1.0", infoUrl);
                // Two seconds for the repeated create to be answered. Verified must come back, and
                // PartiallyDownloaded must not appear.
                Thread.Sleep(2000);
                lock (states)
                {
                    Assert.Contains(ContentManifestState.Verified, states);
                    Assert.DoesNotContain(ContentManifestState.PartiallyDownloaded, states);
                }
            }
            // After the session is disposed, the staged data file must match the served .dazip
            // byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Files, id + ".dazip")), File.ReadAllBytes(DataFile(id).FullName));
        }

        [Fact]
        public void PauseStopsDownloadAndResumeFinishesIt()
        {
            string id = NewId();
            // 400000 bytes on the slow path in 65536-byte segments, so the download lasts long
            // enough to pause it mid-way.
            string infoUrl = Publish(id, true, 400000, 65536);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId, WAIT));
                session.Send("pause", requestId.ToString());
                // One second lets progress already in flight arrive before counting. The count
                // must then stay unchanged over the next three seconds.
                Thread.Sleep(1000);
                int progress = session.Game.Count<ControlPacketRequestProgress>();
                Thread.Sleep(3000);
                Assert.Equal(progress, session.Game.Count<ControlPacketRequestProgress>());
                // A timeout of 0 checks for a Verified entry without waiting.
                Assert.Null(session.Game.WaitFor<ControlPacketContentManifestEntry>(p => p.ContentID == id && p.State == ContentManifestState.Verified, 0));

                session.Send("resume", requestId.ToString());
                session.WaitForState(id, ContentManifestState.Verified);
            }
        }

        [Fact]
        public void CancelDeletesLocalFilesAndReportsDeleted()
        {
            string id = NewId();
            string infoUrl = Publish(id, true, 400000, 65536);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId, WAIT));
                session.Send("cancel", requestId.ToString());
                // Cancelling mid-download ends in a Deleted entry. After the engine stops, both
                // the data file and the .info are gone.
                session.WaitForState(id, ContentManifestState.Deleted);
            }
            Assert.False(DataFile(id).Exists);
            Assert.False(File.Exists(Path.Combine(InstallEnvironment.GetInfoDirectory().FullName, id + ".info")));
        }

        [Fact]
        public void ExtractAndConsumeInstallThePackageIntoMyDocs()
        {
            string id = NewId();
            // 20000 bytes give two segments: 16384 and 3616.
            string infoUrl = Publish(id, false, 20000, 16384);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                session.WaitForState(id, ContentManifestState.Verified);

                session.Send("zipname", requestId.ToString());
                ControlPacketZipFilenameResponse? zip = session.Game.WaitFor<ControlPacketZipFilenameResponse>(p => p.RequestId == requestId, WAIT);
                // Both paths go through FileInfo.FullName, so they are compared as full paths.
                Assert.Equal(DataFile(id).FullName, new FileInfo(zip.Value.ZipFilename).FullName);

                session.Send("extract", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ExtractSuccess);
                // Extraction unpacks under MyDocs/temp/<id> and keeps the archive's
                // Contents/addins/<id> layout.
                Assert.True(File.Exists(Path.Combine(session.MyDocs, "temp", id, "Contents", "addins", id, "readme.txt")));

                session.Send("consume", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ConsumeSuccess);
                // Consuming places the addin in MyDocs/AddIns/<id> and writes its UID into
                // Settings/AddIns.xml.
                Assert.True(File.Exists(Path.Combine(session.MyDocs, "AddIns", id, "readme.txt")));
                Assert.Contains("UID=\"" + id + "\"", File.ReadAllText(Path.Combine(session.MyDocs, "Settings", "AddIns.xml")));
            }
            // Once the package is consumed, the staged data file is gone after the session ends.
            Assert.False(DataFile(id).Exists);
        }

        [Fact]
        public void ExternalConsumeSetsAnExtractedEntryOnly()
        {
            string id = NewId();
            string infoUrl = Publish(id, false, 20000, 16384);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                session.WaitForState(id, ContentManifestState.Verified);
                // ConsumeSuccess is sent while the entry is only Verified, and extract must still
                // reach ExtractSuccess afterwards.
                session.Send("external", requestId.ToString(), "ConsumeSuccess");
                session.Send("extract", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ExtractSuccess);
                session.Send("external", requestId.ToString(), "ConsumeFail");
                // The pause gives the ConsumeFail time to be handled before manifest asks for the
                // list, where the entry must read ConsumeFail.
                Thread.Sleep(500);
                session.Send("manifest");
                session.WaitForState(id, ContentManifestState.ConsumeFail);
            }
        }

        [Fact]
        public void RestartedServiceResumesPartialDownloadAndListsManifest()
        {
            string done = NewId();
            string partial = NewId();
            string myDocs = TestDirs.New();
            string doneUrl = Publish(done, false, 20000, 16384);
            // partial is on the slow path, so it is still downloading when the first session
            // stops.
            string partialUrl = Publish(partial, true, 400000, 65536);
            using (Session session = new Session(myDocs))
            {
                Create(session, done, doneUrl);
                session.WaitForState(done, ContentManifestState.Verified);
                int requestId = Create(session, partial, partialUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId, WAIT));
            }

            // The second engine on the same MyDocs finishes partial to Verified without another
            // create.
            using (Session session = new Session(myDocs))
            {
                session.WaitForState(partial, ContentManifestState.Verified);
                // The manifest request lists the finished package again, still Verified.
                session.Send("manifest");
                session.WaitForState(done, ContentManifestState.Verified);
            }
        }

        [Fact]
        public void UnreachableInfoOrDataEndsInDownloadFailed()
        {
            string id = NewId();
            // The .info is served but names a data URL under "missing/" that the server does not
            // hold.
            string infoUrl = Publish(id, false, 20000, 16384, DownloadServer.URL + "missing/" + id + ".dazip");
            string missingInfo = NewId();
            // A manifest request before the configure packet is answered by nothing
            using (Session session = new Session(TestDirs.New(), "manifest"))
            {
                Create(session, id, infoUrl);
                session.WaitForState(id, ContentManifestState.DownloadFailed);
                // No .info was published for missingInfo, so this request fails at the .info
                // download.
                session.Send("create", "parent", missingInfo, "1.0", DownloadServer.URL + missingInfo + ".info");
                int requestId = session.WaitForState(missingInfo, ContentManifestState.DownloadFailed).RequestId;

                // No .info yet, so no zip file name
                session.Send("zipname", requestId.ToString());
                ControlPacketZipFilenameResponse? zip = session.Game.WaitFor<ControlPacketZipFilenameResponse>(p => p.RequestId == requestId, WAIT);
                // The engine still answers, with an empty name.
                Assert.Equal(string.Empty, zip.Value.ZipFilename);
            }
        }

        /// <summary>
        /// Writer that only keeps each queued buffer, so tests can check the offsets and lengths a
        /// download produced. QueueWrite always reports success.
        /// </summary>
        class Collector : IBufferedIOWriter
        {
            public readonly List<BufferedIO> Writes = new List<BufferedIO>();
            public bool QueueWrite(BufferedIO buffer) { lock (Writes) Writes.Add(buffer); return true; }
            public void Flush() { }
        }

        [Fact]
        public void DownloadSessionReadsExactlyTheRangeAndStopsOnCancel()
        {
            string id = NewId();
            Publish(id, false, 300000, 65536);
            byte[] file = File.ReadAllBytes(Path.Combine(_server.Files, id + ".dazip"));

            Collector writer = new Collector();
            DownloadSession session = new DownloadSession();
            session.BufferedWriter = writer;
            ManualResetEvent complete = new ManualResetEvent(false);
            session.DownloadComplete += (s, e) => complete.Set();
            // Downloads 5000 bytes starting at offset 1000 of the file.
            Assert.True(session.ThreadedDownload(DownloadServer.URL + id + ".dazip", TestDirs.New(), 1000, 5000));
            Assert.True(complete.WaitOne(WAIT));
            byte[] range = new byte[5000];
            int total = 0;
            foreach (BufferedIO write in writer.Writes)
            {
                // Each write carries its absolute file offset. Subtracting 1000 places it in
                // range, so a write at offset 1000 lands at index 0.
                Array.Copy(write.Buffer, 0, range, write.Offset - 1000, write.Length);
                total += (int)write.Length;
            }
            Assert.Equal(5000, total);
            // The bytes must equal file[1000..6000) and total exactly 5000, so nothing outside the
            // range was written.
            Assert.Equal(new ArraySegment<byte>(file, 1000, 5000), range);

            DownloadSession slow = new DownloadSession();
            slow.BufferedWriter = new Collector();
            ManualResetEvent cancelled = new ManualResetEvent(false);
            bool finished = false;
            slow.DownloadCancelled += (s, e) => cancelled.Set();
            slow.DownloadComplete += (s, e) => finished = true;
            slow.DownloadFailed += (s, e) => finished = true;
            // A 250000-byte range on the slow path, still running after one second.
            Assert.True(slow.ThreadedDownload(DownloadServer.URL + "slow/" + id + ".dazip", TestDirs.New(), 0, 250000));
            Thread.Sleep(1000);
            slow.Cancel();
            // WaitOne(0) requires the cancelled event to have fired by the time Cancel returns.
            Assert.True(cancelled.WaitOne(0));
            Thread.Sleep(1000);
            // A second later neither complete nor failed has fired for the cancelled download.
            Assert.False(finished);
        }

        /// <summary>
        /// Spins until behavior shows up in the list the notification handler fills, under the same
        /// lock. It returns behavior so callers can read its results.
        /// </summary>
        static T WaitForTransactionEnd<T>(List<object> ended, T behavior)
        {
            Assert.True(SpinWait.SpinUntil(() => { lock (ended) return ended.Contains(behavior); }, WAIT));
            return behavior;
        }

        [Fact]
        public void PausedDownloadTransactionsRestartOnResume()
        {
            string id = NewId();
            string infoUrl = Publish(id, true, 100000, 65536);
            ArchiveInfo info = ArchiveInfo.LoadFromFileInfo(new FileInfo(Path.Combine(_server.Files, id + ".info")));
            NotificationInterface notifications = new NotificationInterface();
            TransactionEngine engine = new TransactionEngine(notifications);
            List<object> completed = new List<object>();
            List<object> failed = new List<object>();
            notifications.OnNotification_TransactionComplete += (s, e) => { lock (completed) completed.Add(((Transaction)s).Behavior); };
            notifications.OnNotification_TransactionFail += (s, e) => { lock (failed) failed.Add(((Transaction)s).Behavior); };

            TransactionDownloadInfo infoDownload = new TransactionDownloadInfo { DownloadURL = infoUrl, DestinationDirectory = new DirectoryInfo(TestDirs.New()) };
            TransactionDownloadFile fileDownload = new TransactionDownloadFile { Info = info, DestinationDirectory = new DirectoryInfo(TestDirs.New()) };
            Collector writer = new Collector();
            // Only segment 1 is fetched here, into the collecting writer.
            TransactionDownloadPartialFile partial = new TransactionDownloadPartialFile { DownloadURL = info.DownloadURL, Segment = info.Segments[1], DestinationDirectory = new DirectoryInfo(TestDirs.New()), BufferedWriter = writer };
            foreach (ITransactionBehavior behavior in new ITransactionBehavior[] { infoDownload, fileDownload, partial })
            {
                // Each transaction is paused and resumed right after launch, and must still
                // finish.
                Transaction t = engine.LaunchTransaction(behavior, null);
                engine.PauseTransaction(t);
                engine.ResumeTransaction(t);
            }

            Assert.NotNull(WaitForTransactionEnd(completed, infoDownload).Info);
            Assert.Equal(info.FileSize, WaitForTransactionEnd(completed, fileDownload).DownloadedFile.Length);
            // The partial transaction is judged by its writer holding at least segment 1's length.
            Assert.True(SpinWait.SpinUntil(() => { lock (writer.Writes) return writer.Writes.Sum(w => w.Length) >= info.Segments[1].Length; }, WAIT));
            Assert.Empty(failed);
        }

        [Fact]
        public void SwarmWaitsForItsOtherSegmentsWhenOneFails()
        {
            string id = NewId();
            // 131072 bytes, which split into two 65536-byte segments with the segment size below.
            byte[] data = new byte[131072];
            new Random(1).NextBytes(data);
            string folder = TestDirs.New();
            string whole = Path.Combine(folder, id + ".dazip");
            File.WriteAllBytes(whole, data);
            // The server holds the first segment only, so the second one fails at once
            File.WriteAllBytes(Path.Combine(_server.Files, id + ".dazip"), data.Take(65536).ToArray());
            // The .info is built from the whole local file, so it describes two segments while the
            // server holds only the first.
            GameStub.Program.WriteInfo(whole, DownloadServer.URL + "slow/" + id + ".dazip", 65536, "parent", id, "1.0", Path.Combine(folder, id + ".info"));

            TransactionSwarmStream swarm = new TransactionSwarmStream();
            swarm.Info = ArchiveInfo.LoadFromFileInfo(new FileInfo(Path.Combine(folder, id + ".info")));
            // Every segment is marked missing, so the swarm asks for both.
            swarm.MissingSegments = swarm.Info.Segments;
            swarm.DestinationDirectory = new DirectoryInfo(TestDirs.New());
            NotificationInterface notifications = new NotificationInterface();
            List<object> completed = new List<object>();
            notifications.OnNotification_TransactionComplete += (s, e) => { lock (completed) completed.Add(((Transaction)s).Behavior); };
            new TransactionEngine(notifications).LaunchTransaction(swarm, null);

            WaitForTransactionEnd(completed, swarm);
            // The swarm still completes with exactly one recorded failure, and the first segment
            // reaches the destination file intact.
            Assert.Single(swarm.Failures);
            byte[] local = File.ReadAllBytes(Path.Combine(swarm.DestinationDirectory.FullName, id + ".dazip"));
            Assert.Equal(new ArraySegment<byte>(data, 0, 65536), new ArraySegment<byte>(local, 0, 65536));
        }

        [Fact]
        public void MissingSegmentsFlagOnlyTheCorruptedSegment()
        {
            string folder = TestDirs.New();
            // 100000 bytes in 16384-byte segments: six full segments, 0 to 5, and a short segment
            // 6 of 1696 bytes.
            string dazip = TestDirs.MakeDazip(folder, "seg", 100000);
            string infoPath = Path.Combine(folder, "seg.info");
            GameStub.Program.WriteInfo(dazip, DownloadServer.URL + "seg.dazip", 16384, "parent", "seg", "1.0", infoPath);
            ArchiveInfo info = ArchiveInfo.LoadFromFileInfo(new FileInfo(infoPath));

            // Segment 5's bytes past the length of the short last segment 6 are changed too
            using (FileStream stream = File.OpenWrite(dazip))
            {
                // Offset 2 * 16384 + 10 = 32778, inside segment 2.
                stream.Seek(2 * 16384 + 10, SeekOrigin.Begin);
                stream.WriteByte(0xFF);
                stream.WriteByte(0x00);
                // Offset 5 * 16384 + 16000 = 97920, which is 16000 bytes into segment 5 (81920 to
                // 98303).
                stream.Seek(5 * 16384 + 16000, SeekOrigin.Begin);
                stream.WriteByte(0xFF);
                stream.WriteByte(0x00);
            }

            // One flag per segment, true where the segment still matches the .info. Only segments
            // 2 and 5 must be false.
            List<bool> present = FileHelpers.DetermineMissingFileSegments(new FileInfo(dazip), info);
            Assert.Equal(info.Segments.Count, present.Count);
            for (int i = 0; i < present.Count; i++)
            {
                Assert.Equal(i != 2 && i != 5, present[i]);
            }

            // A block for a missing file, or past the end of the file, is refused at once
            long end = new FileInfo(dazip).Length;
            foreach (string target in new[] { dazip + ".missing", dazip })
            {
                // Each call runs on a task with a five-second limit. A call that blocks instead of
                // refusing fails the test rather than hanging it.
                Task<bool> write = Task.Run(() => FileHelpers.WriteBinaryBlockToFileSegment(new FileInfo(target), new byte[10], end - 5, 10));
                Assert.True(write.Wait(5000));
                Assert.False(write.Result);
            }
        }
    }
}
