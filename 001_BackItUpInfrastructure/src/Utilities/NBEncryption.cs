/*
 * Turns a text and a passphrase into Base64 cipher text and back. Both directions derive the same
 * 256-bit AES key from the passphrase with PBKDF2 over a fixed salt and 1000 iterations.
 * EncrypteString writes the random IV in front of the cipher text, and DecryptString reads the
 * first block-size bytes back as the IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utilities.Common
{
    /// <summary>
    /// Encrypts a short text (an account password in a settings file) with a key: AES over the
    /// UTF-8 text, with a random IV written before the cipher text, as Base64.
    /// </summary>
    public static class NBEncryption
    {
        /// <summary>
        /// The salt is fixed, so one passphrase always yields the same key; changing the salt makes
        /// texts stored earlier unreadable.
        /// </summary>
        private static readonly byte[] salt = Encoding.UTF8.GetBytes("BackItUp.NBEncryption");

        public static string EncrypteString(string value, string key)
        {
            using (Aes aes = CreateAes(key))
            using (var output = new MemoryStream())
            {
                // The IV is stored unencrypted as the first bytes; DecryptString takes back
                // exactly BlockSize/8 of them, 16 for AES.
                output.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream flushes the last padded block into output, which is
                // why ToArray runs only after this block has closed.
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(value);
                    crypto.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        /// <summary>Null for a null, malformed or differently keyed text.</summary>
        public static string DecryptString(string value, string key)
        {
            try
            {
                // A null value throws ArgumentNullException here, an ArgumentException, so it is
                // caught by the filter and gives null like malformed Base64.
                byte[] data = Convert.FromBase64String(value);
                using (Aes aes = CreateAes(key))
                {
                    // AES has a 128-bit block, so 16 bytes; a decoded input shorter than that
                    // makes Array.Copy throw an ArgumentException, which also gives null.
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    using (var input = new MemoryStream(data, iv.Length, data.Length - iv.Length))
                    using (var crypto = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    using (var reader = new StreamReader(crypto, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                return null;
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(key, salt, 1000))
            {
                // 32 derived bytes give a 256-bit key; the IV that Aes.Create generated is left as
                // is for encryption and overwritten for decryption.
                aes.Key = derive.GetBytes(32);
            }
            return aes;
        }
    }
}
