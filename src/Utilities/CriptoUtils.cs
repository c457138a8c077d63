/*
 * Hashing and symmetric encryption helpers. MD5c gives the hex digests that SipPhone's digest
 * authentication builds on. EncryptString and DecryptString are an AES pair sharing CreateAes, so
 * text round-trips only under the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Utilities
{
    public static class CriptoUtils
    {
        /// <summary>
        /// Lowercase hex of the MD5 of the UTF-8 bytes, always 32 characters.
        /// </summary>
        public static string MD5c(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        // AES with a 256-bit key derived from key, a random IV before the cipher text, base64 out.
        public static string EncryptString(string text, string key)
        {
            using (Aes aes = CreateAes(key))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                // Output layout: the 16-byte IV, then the cipher text from the default CBC mode
                // with PKCS7 padding.
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        // Throws CryptographicException or FormatException when text was not encrypted under key.
        public static string DecryptString(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes(key))
            {
                // BlockSize is 128 bits, so the first 16 bytes are taken as the IV; shorter data
                // makes Array.Copy throw.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                }
            }
        }

        /// <summary>
        /// The key string is hashed with SHA-256, so any string yields a 32-byte AES key.
        /// </summary>
        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            return aes;
        }
    }
}
