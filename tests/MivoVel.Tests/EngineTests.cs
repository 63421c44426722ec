/*
 * Tests the engine from four sides. The real service runs under mono-service and is checked
 * through its UDP heartbeat, a configure exchange and the manifest saved on SIGTERM.
 * ControlContext has to reassemble packets from split byte chunks, ControlClient has to notice a
 * closed connection, and FileHelpers has to grow a short file to an archive size.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using MivoVel.Engine.Interface;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;
using Xunit;

namespace MivoVel.Tests
{
    public class EngineTests
    {
        [Fact]
        public void ServiceStartsBeatsAnswersConfigureAndSavesManifestOnStop()
        {
            string myDocs = TestDirs.New();
            // The test binds the heartbeat port itself before starting the service, so it catches
            // the first datagram sent there. The 30 second receive timeout makes a silent service
            // fail the test instead of hanging it.
            using (UdpClient heartbeat = new UdpClient(new IPEndPoint(IPAddress.Loopback, AppSettings.UDPPort)))
            {
                heartbeat.Client.ReceiveTimeout = 30000;
                // "-l:" places the lock file in the test folder. MONO_IOMAP=all has Mono tolerate
                // differences in path case and separators.
                ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(myDocs, "svc.lock") + " MivoVelSvc.Service.exe");
                psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                psi.UseShellExecute = false;
                psi.EnvironmentVariables["MONO_IOMAP"] = "all";
                using (Process service = Process.Start(psi))
                {
                    IPEndPoint from = null;
                    Assert.Equal("DADMALIVE\0", Encoding.ASCII.GetString(heartbeat.Receive(ref from)));

                    HighLevelClient client = new HighLevelClient();
                    ManualResetEvent ready = new ManualResetEvent(false);
                    // ready is set only when a ControlPacketManifestReady arrives, and the
                    // configure message below is expected to bring one.
                    client.RegisterPacketHandler((sender, e) => { if (sender is ControlPacketManifestReady) ready.Set(); });
                    Assert.True(client.Connect());
                    client.SendMsgConfigure(myDocs);
                    Assert.True(ready.WaitOne(10000));

                    // SIGTERM makes mono-service run the service's stop path. The Manifest.xml
                    // check after the using block shows that stopping saved the manifest.
                    Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                    Assert.True(service.WaitForExit(30000));
                }
            }
            Assert.True(File.Exists(Path.Combine(myDocs, "Settings", "Manifest.xml")));
        }

        [Fact]
        public void ControlContextJoinsSplitPacketAndSplitsJoinedPackets()
        {
            NotificationInterface notifications = new NotificationInterface();
            List<object> packets = new List<object>();
            notifications.OnNotification_PacketInterfaceReady += (sender, e) => packets.Add(sender);

            ControlPacketCancelRequest cancel = new ControlPacketCancelRequest();
            cancel.Initialize();
            cancel.RequestId = 7;
            ControlPacketExtractContent extract = new ControlPacketExtractContent();
            extract.Initialize();
            extract.RequestId = 9;
            ControlServer server = new ControlServer();
            // Both packets' bytes are joined into one buffer, then fed as a first 3-byte chunk
            // followed by the rest.
            byte[] data = server.CreatePacketData(cancel).Concat(server.CreatePacketData(extract)).ToArray();

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Three bytes do not complete a packet, so nothing is raised. The second call uses
                // a new ControlContext on the same socket and must still join these bytes with the
                // rest.
                new ControlContext { EndPoint = socket }.AccumulateAndHandlePackets(notifications, data.Take(3).ToArray());
                Assert.Empty(packets);
                new ControlContext { EndPoint = socket }.AccumulateAndHandlePackets(notifications, data.Skip(3).ToArray());
            }

            // The remaining bytes complete the cancel packet and hold the whole extract packet, so
            // both are raised in send order.
            Assert.Equal(2, packets.Count);
            Assert.Equal(7, ((ControlPacketCancelRequest)packets[0]).RequestId);
            Assert.Equal(9, ((ControlPacketExtractContent)packets[1]).RequestId);
        }

        [Fact]
        public void ClientReportsTheServerClosingTheConnection()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ControlClient client = new ControlClient();
            ManualResetEvent disconnected = new ManualResetEvent(false);
            client.OnNotifyServerDisconnected += () => disconnected.Set();

            Assert.True(client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            // Accepting and closing at once ends the connection from the server side. The client
            // must raise OnNotifyServerDisconnected within five seconds.
            listener.AcceptSocket().Close();
            Assert.True(disconnected.WaitOne(5000));
            client.Close();
            listener.Stop();
        }

        [Fact]
        public void SparseFileIsRebuiltToTheArchiveSize()
        {
            FileInfo file = new FileInfo(Path.Combine(TestDirs.New(), "data.dazip"));
            File.WriteAllBytes(file.FullName, new byte[10]);
            // 2 * 1024 * 1024 + 12345 = 2109497 bytes, so the 10-byte file has to grow to exactly
            // that length.
            long size = 2 * 1024 * 1024 + 12345;

            Assert.True(FileHelpers.SynchronizeSparseFileWithArchive(size, file));
            Assert.Equal(size, new FileInfo(file.FullName).Length);
        }
    }
}
