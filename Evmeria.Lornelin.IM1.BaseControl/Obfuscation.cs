using Evmeria.Business.Framework.Security;

namespace Evmeria.Lornelin.IM1.BaseControl.Utilities
{
    /// <summary>Decrypts the configuration secrets stored encrypted in the configuration database.</summary>
    public static class Obfuscation
    {
        // Same form as Encrypt.DecryptStringForThisMachineOnlyAES, which does the work; null gives null.
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (cipherText == null)
            {
                return null;
            }
            return Encrypt.DecryptStringForThisMachineOnlyAES(cipherText, sharedSecret);
        }
    }

    /// <summary>The shared secret the TPP configuration's database passwords are encrypted with.</summary>
    public static class Sensitive
    {
        public static readonly string passPhrase = "Lornelin-TPP-dev-secret";
    }
}
