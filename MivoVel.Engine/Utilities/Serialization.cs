/*
 * Writes and reads strings as length-prefixed byte runs on binary streams, in ASCII or UTF-16
 * form, and converts objects to and from XML text with XmlSerializer. Each Deserialize method must
 * be paired with the Serialize method of the same encoding, since the prefix counts bytes, not
 * characters. The XML methods swallow every exception and return an empty string or a default
 * value instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Xml;

using MivoVel.Engine.Diagnostics;

namespace MivoVel.Engine.Utilities
{
    /// <summary>
    /// Provides a variety of methods for serializing data.
    /// </summary>
    public static class Serialization
    {
        //-BinaryWriter Dynamic String Methods-
        public static void SerializeDynamicString(BinaryWriter writer, string input)
        {
            // input must not be null, as its Length is read first; a non-empty string is written
            // as a 4-byte byte count and then the bytes, e.g. "abc" as the int 3 and three bytes,
            // while an empty string writes only a zero count.
            if (input.Length > 0)
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                writer.Write(BitConverter.GetBytes(inputBytes.Length));
                writer.Write(inputBytes);
            }
            else
            {
                writer.Write(0);
            }
        }

        public static string DeserializeDynamicString(BinaryReader reader)
        {
            string output = string.Empty;

            // A zero or negative count gives an empty string without reading further.
            int nStringByteLength = reader.ReadInt32();
            if (nStringByteLength > 0)
            {
                byte[] strBytes = reader.ReadBytes(nStringByteLength);
                output = System.Text.Encoding.ASCII.GetString(strBytes);
            }

            return output;
        }

        public static void UnicodeSerializeDynamicString(BinaryWriter writer, string input)
        {
            if (input.Length > 0)
            {
                // Encoding.Unicode is UTF-16 little-endian, so "abc" takes two bytes per character
                // and gets a count of 6.
                byte[] inputBytes = System.Text.Encoding.Unicode.GetBytes(input);
                writer.Write(BitConverter.GetBytes(inputBytes.Length));
                writer.Write(inputBytes);
            }
            else
            {
                writer.Write(0);
            }
        }

        public static string UnicodeDeserializeDynamicString(BinaryReader reader)
        {
            string output = string.Empty;

            int nStringByteLength = reader.ReadInt32();
            if (nStringByteLength > 0)
            {
                byte[] strBytes = reader.ReadBytes(nStringByteLength);
                output = System.Text.Encoding.Unicode.GetString(strBytes);
            }

            return output;
        }

        //-Xml Serialization methods-
        public static string SerializeObjectToXml<T>(T serializable)
        {
            try
            {
                string strOut = string.Empty;

                using (MemoryStream ms = new MemoryStream())
                {
                    XmlSerializer xmlSer = new XmlSerializer(typeof(T));
                    XmlTextWriter xmlW = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
                    xmlSer.Serialize(xmlW, serializable);
                    // The bytes come from the writer's underlying MemoryStream and are turned back
                    // into text as UTF-8.
                    strOut = StringFormatting.UTF8ByteArrayToString(((MemoryStream)xmlW.BaseStream).ToArray());
                }

                return strOut;
            }
            catch
            { }

            return string.Empty;
        }

        /// <summary>
        /// Returns null on any failure, such as malformed XML or a root element that doesn't match
        /// T, since T is a class.
        /// </summary>
        public static T DeserializeObjectFromXml<T>(string deserializable) where T : class
        {
            try
            {
                T type = default(T);

                XmlSerializer xmlSer = new XmlSerializer(typeof(T));

                using (MemoryStream ms = new MemoryStream(StringFormatting.StringToUTF8ByteArray(deserializable)))
                {
                    XmlTextWriter xmlW = new XmlTextWriter(ms, System.Text.Encoding.UTF8);
                    // The serializer reads directly from the memory stream holding the UTF-8 bytes
                    // of the input string.
                    type = (T)xmlSer.Deserialize(ms);
                }
                return type;
            }
            catch
            { }

            return default(T);
        }
    }
}
