using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MivoVel.Engine.Networking
{
    public class ControlClient
    {
        public delegate void EventNotifyDataReceived(ControlContext context, int bytesReceived);
        public event EventNotifyDataReceived OnNotifyDataReceived;

        public delegate void EventNotifyServerDisconnected();
        public event EventNotifyServerDisconnected OnNotifyServerDisconnected;

        private IAsyncResult _asyncResult;
        private AsyncCallback _asyncCallBack;
        private Socket _clientSocket;

        public void Close()
        {
            try
            {
                if (_clientSocket != null)
                {
                    _clientSocket.Close();
                    _clientSocket = null;
                }
            }
            catch (Exception)
            {
            }
        }

        public bool Connect(string address, int portNumber)
        {
            bool isConnected = false;

            Close();

            try
            {
                IPAddress ipAddress = IPAddress.Parse(address);
                isConnected = Connect(ipAddress, portNumber);
            }
            catch (ArgumentNullException)
            {
                // Address not in correct format?
                isConnected = false;
            }
            catch (FormatException)
            {               
                // Address not in correct format?
                isConnected = false;
            }
            catch (Exception)
            {
                isConnected = false;
            }

            return isConnected;
        }

        public bool Connect(IPAddress address, int portNumber)
        {
            bool isConnected = false;

            try
            {
                _clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // set up appropriate buffers for transfer protocol
                // Note this must correspond with code in Control.cs DataPacket handling
                _clientSocket.ReceiveBufferSize = ControlContext.BUFFER_SIZE; // waiting for 8k of data
                
                // Make the connection
                IPEndPoint serverEndPoint = new IPEndPoint(address, portNumber);
                _clientSocket.Connect(serverEndPoint);
                if (_clientSocket.Connected)
                {
                    isConnected = true;
                    WaitForData();
                }
            }
            catch (ObjectDisposedException)
            {
                // Couldn't connect
                isConnected = false;
            }
            catch (SocketException)
            {
                isConnected = false;
            }
            catch (Exception)
            {
                // Main application will deal with this
                isConnected = false;
            }

            return isConnected;
        }

        public bool Send(byte[] data)
        {
            bool isSent = false;

            try
            {
                if (_clientSocket != null)
                {
                    int numSent = _clientSocket.Send(data);
                    if (numSent <= 0)
                        isSent = false; // didn't send
                    else
                        isSent = true;
                }
            }
            catch (SocketException)
            {
                isSent = false;
            }
            catch (Exception)
            {
                isSent = false;
            }

            return isSent;
        }

        public void WaitForData()
        {
            if (_asyncCallBack == null)
                _asyncCallBack = new AsyncCallback(OnDataReceived);

            // Close may run on another thread and clear the field
            Socket clientSocket = _clientSocket;
            if (clientSocket == null)
                throw new ObjectDisposedException("_clientSocket");

            ControlContext dataContext = new ControlContext();
            dataContext.EndPoint = clientSocket;

            // Wait for data asynchronously 
            _asyncResult = clientSocket.BeginReceive(dataContext.DataBuffer, 0,
                                                    dataContext.DataBuffer.Length,
                                                    SocketFlags.None,
                                                    _asyncCallBack, dataContext);
        }

        // Receive callback handler
        public void OnDataReceived(IAsyncResult result)
        {
            try
            {
                ControlContext dataContext = result.AsyncState as ControlContext;

                // Get the number of bytes received
                int numBytesReceived = dataContext.EndPoint.EndReceive(result);
                if (numBytesReceived > 0)
                {
                    // Notify event watchers
                    if (OnNotifyDataReceived != null)
                        OnNotifyDataReceived(dataContext, numBytesReceived);
                }
                else
                {
                    // The server closed the connection
                    if (OnNotifyServerDisconnected != null)
                        OnNotifyServerDisconnected();
                    return;
                }

                // Yield thread to check for events
                Thread.Sleep(0);

                //Wait for receipt of next packet.
                WaitForData();
            }
            catch (ObjectDisposedException)
            {
                // 'Connection closed' exception / caused by call to close connection while waiting for data
                
                if(OnNotifyServerDisconnected != null)
                    OnNotifyServerDisconnected();
            }
            catch (SocketException sockErr)
            {

                SocketError err = sockErr.SocketErrorCode;

                switch (err)
                {
                    case SocketError.ConnectionReset:
                        
                        if(OnNotifyServerDisconnected != null)
                            OnNotifyServerDisconnected();
                        break;

                    default:
                        // two possible reasons for exceptions occuring here...
                        // 1) Exception is fatal - i.e. connection is gone or some network condition has happened
                        // 2) Exception is specific to a particular packet - i.e. user sent a bad packet is propagated through network stack
                        // and gets thrown here.
                        // Either way no further receive is posted, so the user must re-connect.
                        if(OnNotifyServerDisconnected != null)
                            OnNotifyServerDisconnected();
                        break;
                }
            }
        }
    }
}
