/*
 * Runs an nginx process for the test class. It uses the first stubs/nginx.conf found by walking up
 * from the test binaries' folder and a new prefix folder, whose files subfolder is served at URL.
 * The constructor starts the process, then polls the port until it accepts a connection. Dispose
 * sends the stop signal with the same prefix and configuration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace MivoVel.Tests
{
    /// <summary>
    /// Starts the nginx stand-in (stubs/nginx.conf) on 127.0.0.1:18080, serving Files.
    /// </summary>
    public class DownloadServer : IDisposable
    {
        public const string URL = "http://127.0.0.1:18080/";
        /// <summary>
        /// Folder whose contents the server hands out at URL; tests write packages here.
        /// </summary>
        public readonly string Files;
        readonly string _prefix;
        readonly string _config;

        public DownloadServer()
        {
            _prefix = TestDirs.New();
            Files = Path.Combine(_prefix, "files");
            Directory.CreateDirectory(Files);
            Directory.CreateDirectory(Path.Combine(_prefix, "logs"));
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up through parent folders until one holds stubs/nginx.conf.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "nginx.conf")))
            {
                dir = dir.Parent;
            }
            _config = Path.Combine(dir.FullName, "stubs", "nginx.conf");
            // The starting process is disposed without waiting for it. Readiness is judged only by
            // the port probe below.
            Nginx("").Dispose();
            // Up to 50 tries 100 ms apart, about five seconds, before the constructor throws.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (TcpClient probe = new TcpClient("127.0.0.1", 18080))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("nginx did not start");
        }

        Process Nginx(string args)
        {
            // Every call passes the same prefix, config and error log, so "-s stop" reaches the
            // server started here.
            return Process.Start(new ProcessStartInfo("nginx", "-p " + _prefix + "/ -c " + _config + " -e " + _prefix + "/logs/error.log " + args) { UseShellExecute = false });
        }

        public void Dispose()
        {
            using (Process stop = Nginx("-s stop"))
            {
                stop.WaitForExit(10000);
            }
        }
    }
}
