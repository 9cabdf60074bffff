using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Nortatra.Loodsman.Common
{
    /// <summary>
    /// AES-256 (CBC, PKCS7) of a string: the key is the SHA-256 of the key text, the random IV is
    /// written before the cipher text, and the result is Base64. Without a key the product's own
    /// key is used, for passwords kept in settings files.
    /// </summary>
    public static class AesEx
    {
        private const string DEFAULT_KEY = "Nortatra.Loodsman.Common.AesEx";

        public static string EncryptAes(this string text) => EncryptAes(text, DEFAULT_KEY);

        public static string DecryptAes(this string text) => DecryptAes(text, DEFAULT_KEY);

        public static string EncryptAes(this string text, string key)
        {
            using (var aes = CreateAes(key))
            using (var stream = new MemoryStream())
            {
                stream.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(text);
                    crypto.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        public static string DecryptAes(this string text, string key)
        {
            var data = Convert.FromBase64String(text);
            using (var aes = CreateAes(key))
            {
                var iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            return aes;
        }
    }
}
