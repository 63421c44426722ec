/*
 * Helpers that turn byte arrays into lowercase hex text and convert between strings and UTF-8
 * bytes.
 */
using System;

namespace MivoVel.Engine.Utilities
{
    public static class StringFormatting
    {
        public static string FriendlyBinaryString(byte[] data)
        {
            string str = string.Empty;
            foreach (byte b in data)
            {
                // Bytes below 0x10 are padded to two digits, so every byte yields exactly two
                // characters. For example, { 0x0A, 0xFF } gives "0aff", and an empty array gives
                // an empty string.
                if (b < 0x10)
                {
                    str = str + "0" + b.ToString("x");
                }
                else
                {
                    str += b.ToString("x");
                }
            }

            return str;
        }

        public static string UTF8ByteArrayToString(byte[] input)
        {
            // This UTF8Encoding replaces invalid byte sequences with U+FFFD instead of throwing.
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            string constructedString = encoding.GetString(input);

            return (constructedString);
        }

        public static byte[] StringToUTF8ByteArray(string input)
        {
            System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding();
            Byte[] byteArray = encoding.GetBytes(input);

            return (byteArray);
        }
    }
}
