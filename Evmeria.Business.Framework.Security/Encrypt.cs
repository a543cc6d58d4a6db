using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evmeria.Business.Framework.Security
{
    public static class Encrypt
    {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("o6806642kbM7c5");

        /// <summary>
        /// Decrypts base64 text of [16-byte IV][AES-256-CBC ciphertext] with a key derived from
        /// the key string (PBKDF2, fixed salt).
        /// </summary>
        public static string DecryptStringForThisMachineOnlyAES(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (var derive = new Rfc2898DeriveBytes(key, Salt))
            using (var aes = new RijndaelManaged())
            {
                aes.Key = derive.GetBytes(32);
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var reader = new StreamReader(new CryptoStream(new MemoryStream(data, 16, data.Length - 16), decryptor, CryptoStreamMode.Read)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
