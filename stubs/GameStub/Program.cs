/*
 * Stand-in for the game and the publishing side, run from the command line:
 *   GameStub.exe info DAZIP DATA_URL SEGMENT_SIZE PARENT_ID CONTENT_ID VERSION OUT_INFO
 *     writes the .info file (ArchiveInfo) of a package, its hashes taken from SegmentHasher.
 *   GameStub.exe MYDOCS SECONDS [COMMAND ARGS]
 *     connects to the service, sends Configure with MYDOCS, then the packet COMMAND names, and
 *     prints each packet the service sends back for SECONDS seconds. COMMAND is one of:
 *     create PARENT_ID CONTENT_ID VERSION INFO_URL [START], pause ID, resume ID, cancel ID,
 *     extract ID, consume ID [FORCED], manifest, zipname ID, external ID STATE
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using MivoVel.Engine.Content;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;

namespace GameStub
{
    public static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 8 && args[0] == "info")
            {
                WriteInfo(args[1], args[2], int.Parse(args[3]), args[4], args[5], args[6], args[7]);
                return 0;
            }
            if (args.Length < 2)
            {
                Console.WriteLine("usage: GameStub.exe info DAZIP DATA_URL SEGMENT_SIZE PARENT_ID CONTENT_ID VERSION OUT_INFO");
                Console.WriteLine("       GameStub.exe MYDOCS SECONDS [create|pause|resume|cancel|extract|consume|manifest|zipname|external ARGS]");
                return 2;
            }

            GameClient client = new GameClient();
            client.PacketReceived += packet => Console.WriteLine(Describe(packet));
            if (!client.Connect())
            {
                Console.WriteLine("Couldn't connect to the service on 127.0.0.1:" + AppSettings.TCPPort);
                return 1;
            }

            client.Send(CreatePacket(new string[] { "configure", args[0] }));
            if (args.Length > 2)
            {
                client.Send(CreatePacket(args.Skip(2).ToArray()));
            }
            Thread.Sleep(int.Parse(args[1]) * 1000);
            client.Close();
            return 0;
        }

        /// <summary>
        /// Writes the .info of a package: its ids, where to download it, its size and SHA1 hashes of
        /// the whole file and of each segment.
        /// </summary>
        public static void WriteInfo(string dazip, string dataUrl, int segmentSize, string parentId, string contentId, string version, string infoPath)
        {
            FileInfo file = new FileInfo(dazip);
            SegmentHasher hasher = new SegmentHasher(segmentSize, file);

            ArchiveInfo info = new ArchiveInfo();
            info.ParentContentID = parentId;
            info.ContentID = contentId;
            info.Version = version;
            info.DataFileName = file.Name;
            info.DownloadURL = dataUrl;
            info.FileSize = file.Length;
            info.FileHash = hasher.SHA1Hash;
            info.SegmentSize = segmentSize;
            foreach (SegmentInfo segment in hasher.Segments)
            {
                ArchiveInfoSegment infoSegment = new ArchiveInfoSegment();
                infoSegment.Offset = segment.Offset;
                infoSegment.Length = segment.Size;
                infoSegment.Hash = segment.SHA1;
                info.Segments.Add(infoSegment);
            }

            using (BinaryWriter writer = new BinaryWriter(File.Create(infoPath)))
            {
                info.Serialize(writer);
            }
        }

        public static IControlPacketSerializer CreatePacket(string[] command)
        {
            switch (command[0])
            {
                case "configure":
                    ControlPacketConfigure configure = new ControlPacketConfigure();
                    configure.Initialize();
                    configure.MyDocumentsDAPath = command[1];
                    return configure;
                case "create":
                    ControlPacketCreateRequest create = new ControlPacketCreateRequest();
                    create.Initialize();
                    create.ParentContentID = command[1];
                    create.ContentID = command[2];
                    create.Version = command[3];
                    create.DownloadURL = command[4];
                    create.bStartDownload = command.Length < 6 || bool.Parse(command[5]);
                    return create;
                case "pause":
                    ControlPacketPauseRequest pause = new ControlPacketPauseRequest();
                    pause.Initialize();
                    pause.RequestId = int.Parse(command[1]);
                    return pause;
                case "resume":
                    ControlPacketResumeRequest resume = new ControlPacketResumeRequest();
                    resume.Initialize();
                    resume.RequestId = int.Parse(command[1]);
                    return resume;
                case "cancel":
                    ControlPacketCancelRequest cancel = new ControlPacketCancelRequest();
                    cancel.Initialize();
                    cancel.RequestId = int.Parse(command[1]);
                    return cancel;
                case "extract":
                    ControlPacketExtractContent extract = new ControlPacketExtractContent();
                    extract.Initialize();
                    extract.RequestId = int.Parse(command[1]);
                    return extract;
                case "consume":
                    ControlPacketConsumeContent consume = new ControlPacketConsumeContent();
                    consume.Initialize();
                    consume.RequestId = int.Parse(command[1]);
                    consume.Forced = command.Length > 2 && bool.Parse(command[2]);
                    return consume;
                case "manifest":
                    ControlPacketRequestManifest manifest = new ControlPacketRequestManifest();
                    manifest.Initialize();
                    return manifest;
                case "zipname":
                    ControlPacketRequestZipFilename zipname = new ControlPacketRequestZipFilename();
                    zipname.Initialize();
                    zipname.RequestId = int.Parse(command[1]);
                    return zipname;
                case "external":
                    ControlPacketExternalConsume external = new ControlPacketExternalConsume();
                    external.Initialize();
                    external.RequestId = int.Parse(command[1]);
                    external.State = (ContentManifestState)Enum.Parse(typeof(ContentManifestState), command[2]);
                    return external;
                default:
                    throw new ArgumentException("unknown command: " + command[0]);
            }
        }

        private static string Describe(IControlPacketSerializer packet)
        {
            return packet.GetType().Name.Replace("ControlPacket", "") + " " + string.Join(" ",
                packet.GetType().GetFields().Where(f => f.Name != "Header").Select(f => f.Name + "=" + f.GetValue(packet)));
        }
    }
}
