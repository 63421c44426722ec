using System;
using System.Security.Cryptography;
using System.IO;

namespace MivoVel.Engine.Utilities
{
    public static class HashComputation
    {
        /// <summary>
        /// Converts a sequence of bytes in an MD5 hash into a readable string.
        /// The new string contains a sequence of hexidecimal characters.
        /// </summary>
        /// <param name="binaryData"></param>
        /// <returns></returns>
        public static string GenerateMD5(byte[] binaryData)
        {
            string sReturnString = string.Empty;

            try
            {
                MD5CryptoServiceProvider oMD5Hasher = new MD5CryptoServiceProvider();

                foreach (var hashByte in binaryData)
                {
                    if (hashByte < 16)
                    {
                        sReturnString += "0" + hashByte.ToString("x");
                    }
                    else
                    {
                        sReturnString += hashByte.ToString("x");
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing on a catch.
            }

            return sReturnString;
        }

        /// <summary>
        /// Attempts to calculate a hash for the file and return the value as a byte array.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="segmentSize"></param>
        /// <returns></returns>
        public static byte[] CalculateFileHash(FileInfo file, long segmentSize)
        {
            try
            {
                using (FileStream fs = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long bytesProcessed = 0;
                    byte[] buffer = new byte[segmentSize];

                    SHA1 hashComputeProvider = SHA1.Create();

                    while (bytesProcessed < file.Length)
                    {
                        uint segmentLength = (uint)Math.Min((file.Length - bytesProcessed), segmentSize);
                        int bytesRead = fs.Read(buffer, 0, (int)segmentLength);
                        if (bytesRead > 0)
                        {
                            bytesProcessed += bytesRead;
                            hashComputeProvider.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                        }
                        else
                        {
                            // The file ended early (truncated while hashing)
                            break;
                        }
                    }

                    hashComputeProvider.TransformFinalBlock(buffer, 0, 0);

                    byte[] hash = hashComputeProvider.Hash;
                    hashComputeProvider.Clear();
                    return hash;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
