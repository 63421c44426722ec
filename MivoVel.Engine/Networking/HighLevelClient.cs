/*
 * Talks to the local MivoVelSvc Windows service: it checks whether the service runs, starts it,
 * connects to it over TCP on the loopback address, and sends it binary messages. Each SendMsg
 * method builds a payload whose first byte is a MessageIdentifier, followed by that message's
 * fields. SendPacketDataToControlServer then puts a 4-byte length in front of the payload.
 * Received bytes arrive through the ControlClient's data event and are handed, cut to the received
 * count, to the context's packet accumulator together with the NotificationInterface, where
 * callers register for the packet-interface-ready notification.
 */
using System;

using MivoVel.Engine.Interface;
using MivoVel.Engine.Utilities;
using System.IO;

namespace MivoVel.Engine.Networking
{
    /// <summary>
    /// Abstraction of the services provided by the service class.
    /// </summary>
    public class HighLevelClient
    {
        //networking
        ControlClient _controlClient;

        // callback
        NotificationInterface _notificationInterface;


        /// <summary>
        /// Basic contructor.
        /// </summary>
        public HighLevelClient()
        {
            _controlClient = new ControlClient();
             // The events are hooked up in the constructor, before any Connect, so no received
             // data or disconnect goes unhandled.
             _controlClient.OnNotifyDataReceived += new ControlClient.EventNotifyDataReceived(this.OnNotifyDataReceived);
             _controlClient.OnNotifyServerDisconnected += new ControlClient.EventNotifyServerDisconnected(this.OnNotifyServerDisconnected);

             _notificationInterface = new NotificationInterface();
        }

        /// <summary>
        /// Register for the packet interface's ready notification.
        /// </summary>
        public void RegisterPacketHandler(EventHandler handler)
        {
            // The handler is combined into the notification event, so registering the same handler
            // twice makes it run twice.
            _notificationInterface.OnNotification_PacketInterfaceReady += new EventHandler(handler);
        }

        /// <summary>
        /// Checks if the service process is running.
        /// </summary>
        public bool IsServiceRunning()
        {
            bool bRunning = false;

            try
            {
                // All installed services are listed and matched by exact name. If none matches,
                // the result stays false.
                System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

                foreach (System.ServiceProcess.ServiceController service in services)
                {
                    if (service.ServiceName == "MivoVelSvc")
                    {
                        bRunning = service.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return bRunning;
        }

        /// <summary>
        /// Starts the service process.
        /// </summary>
        public bool StartService()
        {

            bool bRunning = false;

            try
            {
                System.ServiceProcess.ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();

                foreach (System.ServiceProcess.ServiceController service in services)
                {
                    // Start is called only when the service exists and is not running. True means
                    // a start was requested, because ServiceController.Start does not wait for the
                    // Running status. False covers both an already running service and a missing
                    // one.
                    if (service.ServiceName == "MivoVelSvc" && service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                    {
                        service.Start();
                        bRunning = true;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return bRunning;
        }

        /// <summary>
        /// Connect to the service.
        /// </summary>
        public bool Connect()
        {
            bool connected = true;
            // The connection always goes to the loopback address, on the port taken from
            // AppSettings.
            if (!_controlClient.Connect("127.0.0.1", AppSettings.TCPPort))
                connected = false;

            return connected;
        }

        void OnNotifyDataReceived(Networking.ControlContext context, int bytesReceived)
        {
            // The receive buffer may be only partly filled. For example, with a 4096-byte buffer
            // and 100 bytes received, a 100-byte copy is made, so the accumulator never sees stale
            // trailing bytes.
            if (bytesReceived == context.DataBuffer.Length)     //not a partial receive
            {
                context.AccumulateAndHandlePackets(_notificationInterface, context.DataBuffer);
            }
            else
            {
                byte[] newBuf = new byte[bytesReceived];
                Array.Copy(context.DataBuffer, newBuf, bytesReceived);
                context.AccumulateAndHandlePackets(_notificationInterface, newBuf);
            }
        }

        /// <summary>
        /// A disconnect is received but not acted on here.
        /// </summary>
        void OnNotifyServerDisconnected()
        {
        }

        #region Message Senders

        public void SendMsgConfigure(string sMyDocsPath)
        {
            byte[] packetData = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    //write message ID
                    bw.Write((byte)MessageIdentifier.Configure);

                    //write mydocs path
                    Serialization.UnicodeSerializeDynamicString(bw, sMyDocsPath);

                    packetData = ms.ToArray();
                }

            }

            SendPacketDataToControlServer(packetData);
        }

        /// <summary>
        /// The payload is only the 1-byte identifier, so the framed message is 5 bytes: a length of
        /// 1, then the identifier.
        /// </summary>
        public void SendMsgRequestManifest()
        {
            byte[] packetData = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    //write message ID
                    bw.Write((byte)MessageIdentifier.RequestManifest);

                    packetData = ms.ToArray();
                }

            }

            SendPacketDataToControlServer(packetData);
        }

        /// <summary>
        /// Request a filename for a zip file to send to the app.
        /// </summary>
        public void SendMsgRequestZipFilename(int nRequestId)
        {
            // The payload is 1 identifier byte plus a 4-byte request ID, 5 bytes in all. It goes
            // out as 9 bytes with a length prefix of 5.
            byte[] packetData = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    //write message ID
                    bw.Write((byte)MessageIdentifier.RequestZipFilename);

                    //write request ID
                    bw.Write(nRequestId);

                    packetData = ms.ToArray();
                }

            }

            SendPacketDataToControlServer(packetData);
        }

        /// <summary>
        /// Sends an external consume to the control server.
        /// </summary>
        public void SendMsgExternalConsume(int nRequestId, int nState)
        {
            // The payload is the identifier, the request ID and the state, 1 + 4 + 4 = 9 bytes.
            // The framed message is 13 bytes.
            byte[] packetData = null;
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    //write message ID
                    bw.Write((byte)MessageIdentifier.ExternalConsume);

                    //write request ID
                    bw.Write(nRequestId);

                    //write state value
                    bw.Write(nState);

                    packetData = ms.ToArray();
                }
            }
            
            SendPacketDataToControlServer(packetData);
        }

        private void SendPacketDataToControlServer(byte[] packetData)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // The prefix counts only the payload, not its own 4 bytes. The receiving side
                    // needs it to separate messages within the TCP stream.
                    bw.Write(packetData.Length);
                    bw.Write(packetData);
                }

                // MemoryStream.ToArray still returns the data after the writer has closed the
                // stream, so the whole frame goes out in one Send.
                _controlClient.Send(ms.ToArray());
            }
        }
        #endregion

    }
}
