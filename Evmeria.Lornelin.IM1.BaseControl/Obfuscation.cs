using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evmeria.Lornelin.IM1.BaseControl.Utilities
{
    /// <summary>Decrypts the configuration secrets stored encrypted in the configuration database.</summary>
    public static class Obfuscation
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("Lornelin.IM1.Salt");

        // Format: base64 of [16-byte IV][AES-256-CBC, PKCS7 ciphertext of the UTF-8 text]; the key is
        // 32 bytes of Rfc2898DeriveBytes(sharedSecret, salt above, 1000 iterations). null gives null.
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (cipherText == null)
            {
                return null;
            }
            byte[] data = Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = new Rfc2898DeriveBytes(sharedSecret, salt, 1000).GetBytes(32);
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

    /// <summary>The shared secret the TPP configuration's database passwords are encrypted with.</summary>
    public static class Sensitive
    {
        public static readonly string passPhrase = "Lornelin-TPP-dev-secret";
    }
}
