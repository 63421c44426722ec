using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using GameStub;
using MivoVel.Engine.Content;
using MivoVel.Engine.Downloading;
using MivoVel.Engine.HighPerformanceIO;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Service;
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
        const int WAIT = 30000;
        readonly DownloadServer _server;
        readonly List<string> _published = new List<string>();

        /// <summary>
        /// Removes the files of this test's packages from the staging folder.
        /// </summary>
        public void Dispose()
        {
            foreach (string contentId in _published)
            {
                File.Delete(Path.Combine(InstallEnvironment.GetInfoDirectory().FullName, contentId + ".info"));
                DataFile(contentId).Delete();
            }
        }

        public ServiceRequestTests(DownloadServer server)
        {
            _server = server;
        }

        class Session : IDisposable
        {
            public readonly string MyDocs;
            public readonly ServiceEngine Engine = new ServiceEngine();
            public readonly GameClient Game = new GameClient();

            public Session(string myDocs)
            {
                MyDocs = myDocs;
                Directory.CreateDirectory(Path.Combine(myDocs, "Settings"));
                Engine.OnStart(new string[0]);
                Assert.True(Game.Connect());
                Send("configure", MyDocs);
                Assert.NotNull(Game.WaitFor<ControlPacketManifestReady>(p => true, WAIT));
            }

            public void Send(params string[] command)
            {
                Game.Send(GameStub.Program.CreatePacket(command));
            }

            public ControlPacketContentManifestEntry WaitForState(string contentId, ContentManifestState state)
            {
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
            _published.Add(contentId);
            string dazip = TestDirs.MakeDazip(_server.Files, contentId, size);
            GameStub.Program.WriteInfo(dazip, dataUrl ?? DownloadServer.URL + (slow ? "slow/" : "") + contentId + ".dazip",
                segmentSize, "parent", contentId, "1.0", Path.Combine(_server.Files, contentId + ".info"));
            return DownloadServer.URL + contentId + ".info";
        }

        static string NewId()
        {
            return "c" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        static FileInfo DataFile(string contentId)
        {
            return new FileInfo(InstallEnvironment.GetDataDirectory().FullName + "\\" + contentId + ".dazip");
        }

        int Create(Session session, string contentId, string infoUrl)
        {
            session.Send("create", "parent", contentId, "1.0", infoUrl);
            return session.WaitForState(contentId, ContentManifestState.PartiallyDownloaded).RequestId;
        }

        [Fact]
        public void CreateRequestDownloadsSegmentsAndVerifies()
        {
            string id = NewId();
            string infoUrl = Publish(id, false, 200000, 16384);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestResponse>(p => p.RequestId == requestId && p.Response == RequestResponse.Created, WAIT));
                session.WaitForState(id, ContentManifestState.Downloaded);
                session.WaitForState(id, ContentManifestState.Verified);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId && p.CurrentFileSize == p.TotalFileSize, WAIT));
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Files, id + ".dazip")), File.ReadAllBytes(DataFile(id).FullName));
        }

        [Fact]
        public void PauseStopsDownloadAndResumeFinishesIt()
        {
            string id = NewId();
            string infoUrl = Publish(id, true, 400000, 65536);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId, WAIT));
                session.Send("pause", requestId.ToString());
                Thread.Sleep(1000);
                int progress = session.Game.Count<ControlPacketRequestProgress>();
                Thread.Sleep(3000);
                Assert.Equal(progress, session.Game.Count<ControlPacketRequestProgress>());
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
                session.WaitForState(id, ContentManifestState.Deleted);
            }
            Assert.False(DataFile(id).Exists);
            Assert.False(File.Exists(Path.Combine(InstallEnvironment.GetInfoDirectory().FullName, id + ".info")));
        }

        [Fact]
        public void ExtractAndConsumeInstallThePackageIntoMyDocs()
        {
            string id = NewId();
            string infoUrl = Publish(id, false, 20000, 16384);
            using (Session session = new Session(TestDirs.New()))
            {
                int requestId = Create(session, id, infoUrl);
                session.WaitForState(id, ContentManifestState.Verified);

                session.Send("zipname", requestId.ToString());
                ControlPacketZipFilenameResponse? zip = session.Game.WaitFor<ControlPacketZipFilenameResponse>(p => p.RequestId == requestId, WAIT);
                Assert.Equal(DataFile(id).FullName, new FileInfo(zip.Value.ZipFilename).FullName);

                session.Send("extract", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ExtractSuccess);
                Assert.True(File.Exists(Path.Combine(session.MyDocs, "temp", id, "Contents", "addins", id, "readme.txt")));

                session.Send("consume", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ConsumeSuccess);
                Assert.True(File.Exists(Path.Combine(session.MyDocs, "AddIns", id, "readme.txt")));
                Assert.Contains("UID=\"" + id + "\"", File.ReadAllText(Path.Combine(session.MyDocs, "Settings", "AddIns.xml")));
            }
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
                session.Send("external", requestId.ToString(), "ConsumeSuccess");
                session.Send("extract", requestId.ToString());
                session.WaitForState(id, ContentManifestState.ExtractSuccess);
                session.Send("external", requestId.ToString(), "ConsumeFail");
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
            string partialUrl = Publish(partial, true, 400000, 65536);
            using (Session session = new Session(myDocs))
            {
                Create(session, done, doneUrl);
                session.WaitForState(done, ContentManifestState.Verified);
                int requestId = Create(session, partial, partialUrl);
                Assert.NotNull(session.Game.WaitFor<ControlPacketRequestProgress>(p => p.RequestId == requestId, WAIT));
            }

            using (Session session = new Session(myDocs))
            {
                session.WaitForState(partial, ContentManifestState.Verified);
                session.Send("manifest");
                session.WaitForState(done, ContentManifestState.Verified);
            }
        }

        [Fact]
        public void UnreachableInfoOrDataEndsInDownloadFailed()
        {
            string id = NewId();
            string infoUrl = Publish(id, false, 20000, 16384, DownloadServer.URL + "missing/" + id + ".dazip");
            string missingInfo = NewId();
            using (Session session = new Session(TestDirs.New()))
            {
                Create(session, id, infoUrl);
                session.WaitForState(id, ContentManifestState.DownloadFailed);
                session.Send("create", "parent", missingInfo, "1.0", DownloadServer.URL + missingInfo + ".info");
                session.WaitForState(missingInfo, ContentManifestState.DownloadFailed);
            }
        }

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
            Assert.True(session.ThreadedDownload(DownloadServer.URL + id + ".dazip", TestDirs.New(), 1000, 5000));
            Assert.True(complete.WaitOne(WAIT));
            byte[] range = new byte[5000];
            int total = 0;
            foreach (BufferedIO write in writer.Writes)
            {
                Array.Copy(write.Buffer, 0, range, write.Offset - 1000, write.Length);
                total += (int)write.Length;
            }
            Assert.Equal(5000, total);
            Assert.Equal(new ArraySegment<byte>(file, 1000, 5000), range);

            DownloadSession slow = new DownloadSession();
            slow.BufferedWriter = new Collector();
            ManualResetEvent cancelled = new ManualResetEvent(false);
            bool finished = false;
            slow.DownloadCancelled += (s, e) => cancelled.Set();
            slow.DownloadComplete += (s, e) => finished = true;
            slow.DownloadFailed += (s, e) => finished = true;
            Assert.True(slow.ThreadedDownload(DownloadServer.URL + "slow/" + id + ".dazip", TestDirs.New(), 0, 250000));
            Thread.Sleep(1000);
            slow.Cancel();
            Assert.True(cancelled.WaitOne(0));
            Thread.Sleep(1000);
            Assert.False(finished);
        }

        [Fact]
        public void MissingSegmentsFlagOnlyTheCorruptedSegment()
        {
            string folder = TestDirs.New();
            string dazip = TestDirs.MakeDazip(folder, "seg", 100000);
            string infoPath = Path.Combine(folder, "seg.info");
            GameStub.Program.WriteInfo(dazip, DownloadServer.URL + "seg.dazip", 16384, "parent", "seg", "1.0", infoPath);
            ArchiveInfo info = ArchiveInfo.LoadFromFileInfo(new FileInfo(infoPath));

            using (FileStream stream = File.OpenWrite(dazip))
            {
                stream.Seek(2 * 16384 + 10, SeekOrigin.Begin);
                stream.WriteByte(0xFF);
                stream.WriteByte(0x00);
            }

            List<bool> present = FileHelpers.DetermineMissingFileSegments(new FileInfo(dazip), info);
            Assert.Equal(info.Segments.Count, present.Count);
            for (int i = 0; i < present.Count; i++)
            {
                Assert.Equal(i != 2, present[i]);
            }
        }
    }
}
