using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace LanlaZa.ShadeMeasurement
{
    /// <summary>
    /// The protected file format of the shade-guide table: the XML document encrypted with AES,
    /// whose key is the SHA-256 hash of the key text, behind the fresh IV it was encrypted with.
    /// </summary>
    internal static class ProtectedXmlFile
    {
        /// <summary>
        /// Loads a protected document from a file.
        /// </summary>
        public static XDocument Load(String filename, String key)
        {
            using (var stream = File.OpenRead(filename))
            {
                return Load(stream, key);
            }
        }

        /// <summary>
        /// Loads a protected document from a stream; a wrong key or a damaged stream throws.
        /// </summary>
        public static XDocument Load(Stream stream, String key)
        {
            using (var aes = CreateAes(key))
            {
                var iv = new byte[aes.BlockSize / 8];
                stream.ReadExactly(iv);
                aes.IV = iv;
                using (var cryptoStream = new CryptoStream(stream, aes.CreateDecryptor(), CryptoStreamMode.Read, leaveOpen: true))
                {
                    return XDocument.Load(cryptoStream);
                }
            }
        }

        /// <summary>
        /// Saves the document to a file in the protected format, under a new IV each time.
        /// </summary>
        public static void Save(XDocument document, String filename, String key)
        {
            using (var aes = CreateAes(key))
            using (var stream = File.Create(filename))
            {
                stream.Write(aes.IV);
                using (var cryptoStream = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    document.Save(cryptoStream);
                }
            }
        }

        private static Aes CreateAes(String key)
        {
            var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return aes;
        }
    }
}
