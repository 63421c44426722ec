/*
 * Stand-in for the game's side of the control protocol: connects to the service with ControlClient
 * on 127.0.0.1 at AppSettings.TCPPort, sends ControlPacket structs framed by
 * ControlServer.CreatePacketData, and collects every packet the service sends back, read through
 * ControlContext and NotificationInterface.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using MivoVel.Engine.Interface;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;

namespace GameStub
{
    public class GameClient
    {
        private ControlClient _client = new ControlClient();
        private ControlServer _framing = new ControlServer();
        private NotificationInterface _notifications = new NotificationInterface();
        private List<IControlPacketSerializer> _received = new List<IControlPacketSerializer>();

        public event Action<IControlPacketSerializer> PacketReceived;

        public GameClient()
        {
            _client.OnNotifyDataReceived += OnDataReceived;
            _notifications.OnNotification_PacketInterfaceReady += OnPacket;
        }

        public bool Connect()
        {
            return _client.Connect("127.0.0.1", AppSettings.TCPPort);
        }

        public void Close()
        {
            _client.Close();
        }

        public bool Send(IControlPacketSerializer packet)
        {
            return _client.Send(_framing.CreatePacketData(packet));
        }

        /// <summary>
        /// Waits until a packet received so far matches, and returns it; null on timeout.
        /// </summary>
        public T? WaitFor<T>(Func<T, bool> match, int timeoutMs) where T : struct, IControlPacketSerializer
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (_received)
            {
                while (true)
                {
                    foreach (IControlPacketSerializer packet in _received)
                    {
                        if (packet is T && match((T)packet))
                        {
                            return (T)packet;
                        }
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left))
                    {
                        return null;
                    }
                }
            }
        }

        public int Count<T>() where T : IControlPacketSerializer
        {
            lock (_received)
            {
                return _received.FindAll(packet => packet is T).Count;
            }
        }

        private void OnDataReceived(ControlContext context, int bytesReceived)
        {
            byte[] data = new byte[bytesReceived];
            Array.Copy(context.DataBuffer, data, bytesReceived);
            context.AccumulateAndHandlePackets(_notifications, data);
        }

        private void OnPacket(object sender, EventArgs e)
        {
            IControlPacketSerializer packet = (IControlPacketSerializer)sender;
            lock (_received)
            {
                _received.Add(packet);
                Monitor.PulseAll(_received);
            }
            if (PacketReceived != null)
            {
                PacketReceived(packet);
            }
        }
    }
}
