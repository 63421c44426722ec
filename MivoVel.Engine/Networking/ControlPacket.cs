/*
 * Defines each control message as a struct that holds a ControlPacketHeader plus its own fields
 * and implements IControlPacketSerializer. Every Initialize stamps the header with that struct's
 * MessageIdentifier and gives most fields starting values. Serialize then writes the header first
 * and the fields in declared order through a BinaryWriter, and Deserialize reads them back in the
 * same order. Strings go through the Serialization Unicode dynamic-string helpers, integers as
 * four-byte Int32, flags as one byte, and enums as a single Byte. The layout is purely positional,
 * so any change to a field's order or type must be made the same way in both Serialize and
 * Deserialize of that struct.
 */
using MivoVel.Engine.Utilities;
using System;
using System.IO;

namespace MivoVel.Engine.Networking
{
    /// <summary>
    /// Unlike most packets below it has no RequestId; after the header its body is four dynamic
    /// strings followed by a single Boolean byte.
    /// </summary>
    public struct ControlPacketCreateRequest : IControlPacketSerializer
    {
        public ControlPacketHeader  Header;
        public String               ParentContentID;
        public String               ContentID;
        public String               Version;
        public String               DownloadURL;
        public Boolean              bStartDownload;

        /// <summary>
        /// Sets member fields to default values.
        /// </summary>
        public void Initialize()
        {
            // Initialize is the only place in this struct that sets MessageId, so a packet built
            // without calling it goes out with whatever MessageId a fresh header holds, and its
            // string fields stay null.
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.CreateRequest;

            ParentContentID = String.Empty;
            ContentID = String.Empty;
            Version = String.Empty;
            DownloadURL = String.Empty;
            bStartDownload = false;
        }

        /// <summary>
        /// Serializes the members of this structure using a given binary writer.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            // The field order after the header is the wire format, because nothing tags the
            // fields. Deserialize reads them in the same sequence, so reordering one side alone
            // shifts every later read.
            Header.Serialize(writer);
            Serialization.UnicodeSerializeDynamicString(writer, ParentContentID);
            Serialization.UnicodeSerializeDynamicString(writer, ContentID);
            Serialization.UnicodeSerializeDynamicString(writer, Version);
            Serialization.UnicodeSerializeDynamicString(writer, DownloadURL);
            // BinaryWriter writes a Boolean as one byte, 1 for true and 0 for false.
            writer.Write(bStartDownload);
        }

        /// <summary>
        /// Deserializes this structure using a given binary reader.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            // The header is read here rather than by the caller, so the reader must be positioned
            // at the start of the packet, not just after an already-consumed header.
            Header.Deserialize(reader);
            ParentContentID = Serialization.UnicodeDeserializeDynamicString(reader);
            ContentID = Serialization.UnicodeDeserializeDynamicString(reader);
            Version = Serialization.UnicodeDeserializeDynamicString(reader);
            DownloadURL = Serialization.UnicodeDeserializeDynamicString(reader);
            // ReadBoolean treats any nonzero byte as true. If the stream ends early, BinaryReader
            // throws EndOfStreamException, and the fields assigned before that point keep their
            // new values.
            bStartDownload = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// After the header the body is a RequestId, three dynamic strings and four Int32 size
    /// counters, so apart from the strings it adds 4 + 16 = 20 bytes.
    /// </summary>
    public struct ControlPacketRequestProgress : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;
        public String              ParentContentId;
        public String              ContentID;
        public String              Version;
        /// <summary>
        /// The size counters are Int32, so no size above Int32.MaxValue (2,147,483,647) can be
        /// carried in this packet.
        /// </summary>
        public Int32               CurrentStreamSize;
        public Int32               TotalStreamSize;
        public Int32               CurrentFileSize;
        public Int32               TotalFileSize;
        
        /// <summary>
        /// Sets member fields to default values.
        /// </summary>
        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.RequestProgress;
            // -1 is the starting RequestId; BinaryWriter stores Int32 little-endian in two's
            // complement, so it goes out as the bytes FF FF FF FF.
            RequestId = -1;
            ParentContentId = String.Empty;
            ContentID = String.Empty;
            Version = String.Empty;
            CurrentStreamSize = 0;
            TotalStreamSize = 0;
            CurrentFileSize = 0;
            TotalFileSize = 0;
        }

        /// <summary>
        /// Serializes the members of this structure using a given binary writer.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            // Here RequestId comes straight after the header and before the strings; a reader
            // expecting the CreateRequest layout would misread these four bytes as string data.
            writer.Write(RequestId);
            Serialization.UnicodeSerializeDynamicString(writer, ParentContentId);
            Serialization.UnicodeSerializeDynamicString(writer, ContentID);
            Serialization.UnicodeSerializeDynamicString(writer, Version);
            writer.Write(CurrentStreamSize);
            writer.Write(TotalStreamSize);
            writer.Write(CurrentFileSize);
            writer.Write(TotalFileSize);
        }

        /// <summary>
        /// Deserializes this structure using a given binary reader.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            ParentContentId = Serialization.UnicodeDeserializeDynamicString(reader);
            ContentID = Serialization.UnicodeDeserializeDynamicString(reader);
            Version = Serialization.UnicodeDeserializeDynamicString(reader);
            CurrentStreamSize = reader.ReadInt32();
            TotalStreamSize = reader.ReadInt32();
            CurrentFileSize = reader.ReadInt32();
            TotalFileSize = reader.ReadInt32();
        }
    }

    /// <summary>
    /// After the header the body is a RequestId, three dynamic strings, then the manifest state
    /// narrowed to one byte.
    /// </summary>
    public struct ControlPacketContentManifestEntry : IControlPacketSerializer
    {
        public ControlPacketHeader          Header;
        public Int32                        RequestId;
        public String                       ParentContentId;
        public String                       ContentID;
        public String                       Version;
        public Content.ContentManifestState State;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ContentManifestEntry;
            RequestId = -1;
            ParentContentId = String.Empty;
            ContentID = String.Empty;
            Version = String.Empty;
            State = Content.ContentManifestState.Unknown;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
            Serialization.UnicodeSerializeDynamicString(writer, ParentContentId);
            Serialization.UnicodeSerializeDynamicString(writer, ContentID);
            Serialization.UnicodeSerializeDynamicString(writer, Version);
            // Only the low byte of the state is written, so only state values 0–255 survive a
            // round trip.
            writer.Write((Byte)State);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            ParentContentId = Serialization.UnicodeDeserializeDynamicString(reader);
            ContentID = Serialization.UnicodeDeserializeDynamicString(reader);
            Version = Serialization.UnicodeDeserializeDynamicString(reader);
            // The byte is cast straight back to the enum, so a byte that matches no defined state
            // produces an enum value with no named member.
            State = (Content.ContentManifestState)reader.ReadByte();
        }
    }

    /// <summary>
    /// Carries only a RequestId after the header, giving a fixed four-byte body.
    /// </summary>
    public struct ControlPacketExtractContent : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ExtractContent;
            RequestId = -1;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
        }

        /// <summary>
        /// These methods change the struct in place. Called through the IControlPacketSerializer
        /// interface on a boxed copy, they update the box, not the original variable.
        /// </summary>
        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// After the header the body is five bytes, RequestId then Forced. For example, RequestId 7
    /// with Forced true is written as 07 00 00 00 01.
    /// </summary>
    public struct ControlPacketConsumeContent : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;
        public Boolean             Forced;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ConsumeContent;
            RequestId = -1;
            Forced = false;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
            writer.Write(Forced);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            Forced = reader.ReadBoolean();
        }
    }

    /// <summary>
    /// Header-only message: Serialize and Deserialize touch nothing but the header, so the
    /// MessageId alone is the whole content.
    /// </summary>
    public struct ControlPacketRequestManifest : IControlPacketSerializer
    {
        public ControlPacketHeader Header;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.RequestManifest;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
        }
    }

    /// <summary>
    /// The cancel, pause and resume packets share one layout, the header then a four-byte
    /// RequestId. On the wire only the MessageId set in Initialize tells them apart.
    /// </summary>
    public struct ControlPacketCancelRequest : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.CancelRequest;
            RequestId = -1;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Same layout as the cancel packet; only the PauseRequest MessageId differs.
    /// </summary>
    public struct ControlPacketPauseRequest : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.PauseRequest;
            RequestId = -1;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Same layout as the cancel and pause packets; only the ResumeRequest MessageId differs.
    /// </summary>
    public struct ControlPacketResumeRequest : IControlPacketSerializer
    { 
        public ControlPacketHeader Header;
        public Int32 RequestId;
            
        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ResumeRequest;
            RequestId = -1;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
        }
            
        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
        }  
    }

     /// <summary>
     /// After the header the body is RequestId then the response value as one byte, five bytes in
     /// all.
     /// </summary>
     public struct ControlPacketRequestResponse : IControlPacketSerializer
    { 
        public ControlPacketHeader Header;
        public Int32 RequestId;
        public RequestResponse Response;
            
        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.RequestResponse;
            RequestId = -1;
            Response = RequestResponse.Unknown;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
            // Only the low byte of the response is written, so only response values 0–255 come
            // back unchanged through Deserialize.
            writer.Write((Byte)Response);
        }
            
        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            Response = (RequestResponse)reader.ReadByte();
        }  
    }

    /// <summary>
    /// Header-only message like the manifest request: no body follows the header, so the MessageId
    /// carries everything.
    /// </summary>
    public struct ControlPacketManifestReady : IControlPacketSerializer
    {
        public ControlPacketHeader Header;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ManifestReady;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
        }
    }

    /// <summary>
    /// The body is one dynamic string, MyDocumentsDAPath, with no RequestId.
    /// </summary>
    public struct ControlPacketConfigure : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public String              MyDocumentsDAPath;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.Configure;
            MyDocumentsDAPath = String.Empty;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            // An empty path still goes through the string helper, so Deserialize always reads one
            // string entry here whatever the value.
            Serialization.UnicodeSerializeDynamicString(writer, MyDocumentsDAPath);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            MyDocumentsDAPath = Serialization.UnicodeDeserializeDynamicString(reader);
        }
    }

    /// <summary>
    /// Same shape as the cancel, pause and resume packets: the header plus a four-byte RequestId.
    /// </summary>
    public struct ControlPacketRequestZipFilename : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.RequestZipFilename;
            RequestId = -1;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// After the header the body is RequestId then ZipFilename as a dynamic string, so the
    /// four-byte id always comes before the string data.
    /// </summary>
    public struct ControlPacketZipFilenameResponse : IControlPacketSerializer
    {
        public ControlPacketHeader Header;
        public Int32               RequestId;
        public String              ZipFilename;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ZipFilenameResponse;
            ZipFilename = String.Empty;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
            Serialization.UnicodeSerializeDynamicString(writer, ZipFilename);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            ZipFilename = Serialization.UnicodeDeserializeDynamicString(reader);
        }
    }

    /// <summary>
    /// After the header the body is RequestId then the manifest state as one byte, five bytes in
    /// all. This is the same trailing pair a manifest entry ends with, but without its strings.
    /// </summary>
    public struct ControlPacketExternalConsume : IControlPacketSerializer
    {
        public ControlPacketHeader  Header;
        public Int32                RequestId;
        public Content.ContentManifestState State;

        public void Initialize()
        {
            Header = new ControlPacketHeader();
            Header.MessageId = MessageIdentifier.ExternalConsume;
            RequestId = -1;
            State = Content.ContentManifestState.Unknown;
        }

        public void Serialize(BinaryWriter writer)
        {
            Header.Serialize(writer);
            writer.Write(RequestId);
            // As in the manifest entry, the state is narrowed to a Byte, so only state values
            // 0–255 round-trip.
            writer.Write((Byte)State);
        }

        public void Deserialize(BinaryReader reader)
        {
            Header.Deserialize(reader);
            RequestId = reader.ReadInt32();
            State = (Content.ContentManifestState)reader.ReadByte();
        }
    }
}
