using System;
using System.Security.Cryptography;
using System.Text;

namespace Nortatra.Loodsman.Common
{
    /// <summary>
    /// RSA (2048 bits, OAEP) over keys kept as XML strings and data as Base64, so that a public
    /// key can be handed to another process and the text it encrypts read back with the private key.
    /// </summary>
    public static class RSAUtils
    {
        public static (string PublicKey, string PrivateKey) GetKeyPair()
        {
            using (var rsa = RSA.Create())
            {
                rsa.KeySize = 2048;
                return (rsa.ToXmlString(false), rsa.ToXmlString(true));
            }
        }

        public static string Encrypt(string text, string publicKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKey);
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), RSAEncryptionPadding.OaepSHA1));
            }
        }

        public static string Decrypt(string text, string privateKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKey);
                return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text), RSAEncryptionPadding.OaepSHA1));
            }
        }
    }
}
