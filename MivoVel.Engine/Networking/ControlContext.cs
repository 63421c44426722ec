/*
 * Reassembles length-prefixed control packets from one socket's receive buffers and turns each
 * complete payload into a typed packet. AccumulateAndHandlePackets joins new bytes with any
 * leftover bytes stored for the same EndPoint, cuts off every whole frame and stores the remainder
 * back. After leaving the lock, it builds each packet with CreatePacket, deserializes it from the
 * full payload and raises it through the NotificationInterface. The leftover table is static and
 * keyed by Socket, so all ControlContext instances share it. An entry stays until a receive
 * consumes all of that socket's bytes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using MivoVel.Engine.Interface;

namespace MivoVel.Engine.Networking
{
    /// <summary>
    /// State of one receive on a control socket. Packets arrive as an Int32 payload length followed
    /// by the payload, whose first byte is the MessageIdentifier. Bytes of a packet that is not
    /// complete yet are kept per socket until the rest arrives.
    /// </summary>
    public class ControlContext
    {
        public const int BUFFER_SIZE = 8192;

        private static object _pendingLock = new object();
        /// <summary>
        /// Static so that a partial frame survives into the next receive on the same socket; one
        /// lock covers every socket.
        /// </summary>
        private static Dictionary<Socket, byte[]> _pendingData = new Dictionary<Socket, byte[]>();

        public Socket EndPoint;
        public byte[] DataBuffer = new byte[BUFFER_SIZE];
        public DateTime ReceivedTime;

        /// <summary>
        /// Adds received data to what is pending for this socket and raises a notification for each
        /// whole packet.
        /// </summary>
        public void AccumulateAndHandlePackets(NotificationInterface notificationInterface, byte[] data)
        {
            List<byte[]> payloads = new List<byte[]>();
            lock (_pendingLock)
            {
                byte[] pending;
                if (_pendingData.TryGetValue(EndPoint, out pending))
                {
                    byte[] joined = new byte[pending.Length + data.Length];
                    Array.Copy(pending, joined, pending.Length);
                    Array.Copy(data, 0, joined, pending.Length, data.Length);
                    data = joined;
                }

                int offset = 0;
                // The length prefix needs 4 bytes. With fewer left, even the length is incomplete,
                // so those bytes wait for the next receive.
                while (data.Length - offset >= 4)
                {
                    // BitConverter reads the length in the machine's own byte order.
                    int payloadLength = BitConverter.ToInt32(data, offset);
                    // For example, 10 bytes with a length of 8 at offset 0 leave 6 bytes after the
                    // prefix, which is short of 8, so all 10 bytes are kept for later.
                    if (data.Length - offset - 4 < payloadLength)
                    {
                        break;
                    }

                    byte[] payload = new byte[payloadLength];
                    Array.Copy(data, offset + 4, payload, 0, payloadLength);
                    payloads.Add(payload);
                    // For example, frames with 5 and 3 payload bytes in 16 bytes move offset from
                    // 0 to 9 to 16, which ends the loop with nothing left.
                    offset += 4 + payloadLength;
                }

                // A tail is stored for the socket. When nothing is left, the entry is removed, so
                // old bytes are not prepended to the next receive.
                if (offset < data.Length)
                {
                    byte[] rest = new byte[data.Length - offset];
                    Array.Copy(data, offset, rest, 0, rest.Length);
                    _pendingData[EndPoint] = rest;
                }
                else
                {
                    _pendingData.Remove(EndPoint);
                }
            }

            // Packets are built and raised after the lock is released, so notification handlers
            // don't hold up receives on other sockets.
            foreach (byte[] payload in payloads)
            {
                // An empty payload maps to Unknown, and an unlisted id gives null. In both cases
                // the payload is dropped without a notification.
                IControlPacketSerializer packet = CreatePacket(payload.Length > 0 ? (MessageIdentifier)payload[0] : MessageIdentifier.Unknown);
                if (packet != null)
                {
                    // The reader starts at byte 0, so Deserialize sees the identifier byte as well
                    // as the rest of the payload.
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(payload)))
                    {
                        packet.Deserialize(reader);
                    }
                    notificationInterface.RaiseNotification_PacketInterfaceReady(packet);
                }
            }
        }

        private static IControlPacketSerializer CreatePacket(MessageIdentifier messageId)
        {
            switch (messageId)
            {
                case MessageIdentifier.CreateRequest: return new ControlPacketCreateRequest();
                case MessageIdentifier.RequestProgress: return new ControlPacketRequestProgress();
                case MessageIdentifier.CancelRequest: return new ControlPacketCancelRequest();
                case MessageIdentifier.PauseRequest: return new ControlPacketPauseRequest();
                case MessageIdentifier.ResumeRequest: return new ControlPacketResumeRequest();
                case MessageIdentifier.RequestResponse: return new ControlPacketRequestResponse();
                case MessageIdentifier.ContentManifestEntry: return new ControlPacketContentManifestEntry();
                case MessageIdentifier.ConsumeContent: return new ControlPacketConsumeContent();
                case MessageIdentifier.RequestManifest: return new ControlPacketRequestManifest();
                case MessageIdentifier.ExtractContent: return new ControlPacketExtractContent();
                case MessageIdentifier.ManifestReady: return new ControlPacketManifestReady();
                case MessageIdentifier.Configure: return new ControlPacketConfigure();
                case MessageIdentifier.RequestZipFilename: return new ControlPacketRequestZipFilename();
                case MessageIdentifier.ZipFilenameResponse: return new ControlPacketZipFilenameResponse();
                case MessageIdentifier.ExternalConsume: return new ControlPacketExternalConsume();
                default: return null;
            }
        }
    }
}
