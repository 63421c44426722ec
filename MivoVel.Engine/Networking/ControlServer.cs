/*
 * Runs a TCP control channel on the loopback interface. Start opens a listener whose accept
 * callback adds each client socket to a locked list and begins a receive loop on it. Each
 * completed receive raises OnNotifyDataReceived and re-arms the read. A zero-byte read or an error
 * closes and unlists the socket, and once the list is empty OnNotifyNoMoreClients is raised.
 * CreatePacketData frames a serialized packet behind a length prefix, SendPacketToConnectedClients
 * writes a frame to every connected client, and Stop closes the listener and then all workers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Networking
{
    public class ControlServer
    {
        public delegate void EventNotifyConnection(Socket socket);
        public delegate void EventNotifyDataReceived(ControlContext context, int bytesReceived);
        public delegate void EventNotifyNoMoreClients();

        public event EventNotifyConnection OnNotifyConnection;
        public event EventNotifyDataReceived OnNotifyDataReceived;
        public event EventNotifyNoMoreClients OnNotifyNoMoreClients;

        /// <summary>
        /// Passed to Listen as the limit on connections queued before they are accepted.
        /// </summary>
        private const int pendingConnectionBacklog = 4;
        /// <summary>
        /// Created on first use in WaitForData and reused for every receive on every socket.
        /// </summary>
        public AsyncCallback _workerCallBack;
        private Socket _listenSocket;
        /// <summary>
        /// Guards _workerSockets, which is touched from accept and receive callback threads as well
        /// as from Stop and SendPacketToConnectedClients.
        /// </summary>
        private object _workerListLock = new object();
        private List<Socket> _workerSockets = new List<Socket>();

        public int NumConnectedClients
        {
            get
            {
                return _workerSockets.Count;
            }
        }
        
        #region Server Management
        
        public bool Start(int port)
        {
            bool bSuccess = false;

            try
            {
                // Create the listening socket...
                _listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Binding to IPAddress.Loopback means only processes on this machine can connect.
                // If the port is already in use, Bind throws, the error is logged and Start
                // returns false.
                IPEndPoint ipLocal = new IPEndPoint(IPAddress.Loopback, port);

                // Bind to local IP Address...
                _listenSocket.Bind(ipLocal);

                // Start listening...
                _listenSocket.Listen(pendingConnectionBacklog);

                // Create the call back for any client connections...
                _listenSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);

                bSuccess = true;
            }
            catch (Exception exc)
            {
                // error, log it if required
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error starting control server: " + exc.ToString());
            }

            return bSuccess;
        }

        public void Stop()
        {
            try
            {
                // Closing the listener completes the pending BeginAccept. Its callback then fails,
                // and in the ObjectDisposedException case it stops accepting instead of re-arming.
                if (_listenSocket != null)
                {
                    _listenSocket.Close();
                }
            }
            catch (Exception exc)
            {
                // error, log it if required
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error stopping control server: " + exc.ToString());
            }
            // Closing each worker also ends its pending receive, so OnDataReceived later calls
            // OnSocketClosed for it. By then the list has been cleared and nothing matches, so
            // OnNotifyNoMoreClients can be raised again for each such socket.
            lock (_workerListLock)
            {
                // Close the Worker sockets...
                for (int i = 0; i < _workerSockets.Count; i++)
                {
                    try
                    {
                        if (_workerSockets[i] != null)
                        {
                            _workerSockets[i].Close();
                            _workerSockets[i] = null;
                        }
                    }
                    catch (Exception exc)
                    {
                        // error, log it if required
                        LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error closing worker socket: " + exc.ToString());
                    }
                }
                _workerSockets.Clear();
            }
        }

        #endregion

        #region Client Management
        /// <summary>
        /// Accept callback. The new socket is listed before its receive starts and before
        /// subscribers hear of it, so a receive that ends at once can still find and remove it.
        /// BeginAccept is then called again because each call accepts only one connection. An
        /// exception from a subscriber lands in the general catch, which logs it and still re-arms
        /// the accept.
        /// </summary>
        public void OnClientConnect(IAsyncResult result)
        {
            try
            {
                // connection was accepted
                Socket workerSocket = _listenSocket.EndAccept(result);

                // add to client collection
                lock (_workerListLock)
                {
                    _workerSockets.Add(workerSocket);
                }

                // wait for data from this client
                WaitForData(workerSocket);

                // notify if required
                if (OnNotifyConnection != null)
                {
                    OnNotifyConnection(workerSocket);
                }

                // start accepting new connections again
                _listenSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
            }
            catch (ObjectDisposedException)
            {
                // connection was closed
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Warning, "OnClientConnect Socket has been closed\n");
            }
            catch (Exception exc)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "OnClientConnect error: " + exc.ToString());

                // keep accepting new connections
                try
                {
                    _listenSocket.BeginAccept(new AsyncCallback(OnClientConnect), null);
                }
                catch (Exception acceptExc)
                {
                    LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "OnClientConnect accept error: " + acceptExc.ToString());
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh ControlContext, so every pending receive owns its buffer and
        /// carries its socket to OnDataReceived as the async state. At most DataBuffer.Length bytes
        /// arrive per callback.
        /// </summary>
        public void WaitForData(Socket socket)
        {
            try
            {
                if (_workerCallBack == null)
                {
                    _workerCallBack = new AsyncCallback(OnDataReceived);
                }

                // setup our state
                ControlContext context = new ControlContext();
                context.EndPoint = socket;

                // asynchronously retrieve data from the control client
                context.EndPoint.BeginReceive(context.DataBuffer, 0, context.DataBuffer.Length, SocketFlags.None, _workerCallBack, context);
            }
            catch (Exception exc)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error waiting for data: " + exc.ToString());
            }
        }

        /// <summary>
        /// A positive count goes to subscribers before the next read is armed, so one socket's data
        /// arrives in order and never overlaps a handler still running for it. TCP keeps no message
        /// boundaries, so one callback can hold part of a CreatePacketData frame or several frames.
        /// </summary>
        public void OnDataReceived(IAsyncResult result)
        {
            bool bSocketClosed = false;
            ControlContext context = result.AsyncState as ControlContext;
            try
            {
                int datalen = context.EndPoint.EndReceive(result);
                if (datalen > 0)
                {
                    context.ReceivedTime = DateTime.Now;

                    if (OnNotifyDataReceived != null)
                    {
                        OnNotifyDataReceived(context, datalen);
                    }

                    // start waiting on this socket again
                    WaitForData(context.EndPoint);
                }
                else
                {
                    // A zero-byte read is how a socket reports that the remote side has shut down
                    // sending.
                    LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Information, "Socket closed (normal shutdown of remote connection).");
                    bSocketClosed = true;
                }
            }
            catch (ObjectDisposedException)
            {
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Warning, "Socket closed (object disposed).");
                bSocketClosed = true;
            }
            catch (Exception exc)
            {
                // This also catches exceptions thrown by an OnNotifyDataReceived subscriber, so
                // such an exception closes the client as well.
                LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Warning, "OnDataReceived socket closed: " + exc.ToString());
                bSocketClosed = true;
            }
            finally
            {
                if (bSocketClosed)
                {
                    OnSocketClosed(context.EndPoint);
                }
            }
        }

        /// <summary>
        /// Closes and unlists the given socket, then raises OnNotifyNoMoreClients whenever the list
        /// is empty afterwards, even if the socket was not in it. The event is raised while
        /// _workerListLock is held, so other threads that call Stop or SendPacketToConnectedClients
        /// wait until the subscribers return.
        /// </summary>
        private void OnSocketClosed(Socket socket)
        {
            lock (_workerListLock)
            {
                // Walking backwards keeps indexes valid after RemoveAt, and the break stops at the
                // first match.
                for (int i = _workerSockets.Count - 1; i >= 0; --i)
                {
                    try
                    {
                        if (_workerSockets[i] != null && _workerSockets[i].Equals(socket))
                        {
                            LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Information, "Removing client socket at index: " + i);
                            socket.Close();
                            _workerSockets.RemoveAt(i);
                            break;
                        }
                    }
                    catch (Exception exc)
                    {
                        // error, log it if required
                        LogMessageGenerator.Generate(this, System.Diagnostics.EventLogEntryType.Error, "Error closing worker socket: " + exc.ToString());
                    }
                }

                // if no more clients, notify
                if (_workerSockets.Count == 0)
                {
                    if (OnNotifyNoMoreClients != null)
                    {
                        OnNotifyNoMoreClients();
                    }
                }
            }
        }

        #endregion

        #region IO
        // Control
        public byte[] CreatePacketData(IControlPacketSerializer packet)
        {
            // Header + 
            // Packet data
            byte[] buffer = null;
            using (MemoryStream dataBuffer = new MemoryStream())
            {
                // Frame layout is a 4-byte Int32 payload length, little-endian as BinaryWriter
                // writes it, followed by the payload bytes. For a 3-byte payload the result is 7
                // bytes beginning 03 00 00 00.
                using (BinaryWriter writer = new BinaryWriter(dataBuffer))
                {
                    // packet data
                    using (MemoryStream packetBuffer = new MemoryStream())
                    {
                        // Disposing the writer flushes it before the payload is copied out.
                        // MemoryStream.ToArray still works after the writer has closed the stream.
                        using (BinaryWriter packetWriter = new BinaryWriter(packetBuffer))
                        {
                            packet.Serialize(packetWriter);
                        }

                        byte[] packetData = packetBuffer.ToArray();

                        // get packet size...
                        writer.Write(packetData.Length);

                        // write actual data...
                        writer.Write(packetData);
                    }
                }

                // Final data buffer
                buffer = dataBuffer.ToArray();
            }

            return buffer;
        }

        /// <summary>
        /// Sends synchronously to each connected socket while holding _workerListLock, so accept
        /// and close handling waits until every send finishes. An exception on one socket is
        /// swallowed and the loop moves to the next, so the caller sees no failure. A null array
        /// sends nothing.
        /// </summary>
        public void SendPacketToConnectedClients(byte[] packetData)
        {
            if (packetData != null)
            {
                lock (_workerListLock)
                {
                    for (int i = 0; i < _workerSockets.Count; i++)
                    {
                        try
                        {
                            if (_workerSockets[i] != null && _workerSockets[i].Connected)
                            {
                                Thread.Sleep(0);
                                _workerSockets[i].DontFragment = true;
                                _workerSockets[i].ReceiveBufferSize = ControlContext.BUFFER_SIZE;
                                 _workerSockets[i].Send(packetData);
                                Thread.Sleep(0);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Serializes the message identifier as a single byte, so only its low 8 bits are written, and
    /// Deserialize reads it back from exactly one byte.
    /// </summary>
    public struct ControlPacketHeader : IControlPacketSerializer
    {
        public MessageIdentifier MessageId;

        public void Initialize()
        {
            MessageId = MessageIdentifier.Unknown;
        }

        public void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)MessageId);
        }

        public void Deserialize(BinaryReader reader)
        {
            MessageId = (MessageIdentifier)reader.ReadByte();
        }
    }
}
