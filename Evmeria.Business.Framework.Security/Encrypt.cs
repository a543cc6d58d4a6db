using System;
using System.Security.Cryptography;
using System.Text;

namespace Evmeria.Business.Framework.Security
{
    public static class Encrypt
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("Lornelin.IM1.Salt");

        // Format (BaseControl's Obfuscation.DecryptStringAES reads it here too): base64 of [16-byte IV]
        // [AES-256-CBC, PKCS7 ciphertext of the UTF-8 text]; the key is 32 bytes of
        // Rfc2898DeriveBytes(key, salt above, 1000 iterations).
        public static string DecryptStringForThisMachineOnlyAES(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = new Rfc2898DeriveBytes(key, salt, 1000).GetBytes(32);
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
