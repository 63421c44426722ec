/*
 * Sends one UDP datagram to the local machine on the configured port, and swallows any exception
 * so a failed send never reaches the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MivoVel.Engine.Utilities;

namespace MivoVel.Engine.Networking
{
    public static class HeartBeat
    {
        public static void SendHeartBeat()
        {
            try
            {

                IPEndPoint server = new IPEndPoint(IPAddress.Parse("127.0.0.1"),
                    AppSettings.UDPPort);

                // Create a new udp socket to connect on:
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
                    ProtocolType.Udp);

                // The trailing space is a placeholder that the next line overwrites with a zero
                // byte, so the datagram carries a null-terminated string of the same length.
                byte[] buffer = Encoding.ASCII.GetBytes("DADMALIVE ");
                buffer[buffer.Length - 1] = 0;

                sock.SendTo(buffer, buffer.Length, SocketFlags.None, server);

                sock.Close();
            }
            catch
            {
            }
        } // void SendHeartBeat()
    }// class HeartBeat
}// namespace MivoVel.Engine.Networking
