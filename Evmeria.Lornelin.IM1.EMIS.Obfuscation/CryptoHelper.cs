/*
 * Decrypts PGP-encrypted files into plain output files, using a secret key ring read from disk.
 * The constructor decides which key file to use. It tries the configured path first, then that
 * path with the agreement GUID removed, and finally a key file copied from beside the configured
 * GpgExePath. Every later file-based decryption opens that one file. The file-based DecryptPgpData
 * opens both streams and passes them to the stream-based overload. That overload finds the
 * matching secret key, unwraps an optional compressed layer, writes the literal data through
 * IoHelper.WriteStream and then checks integrity.
 */
using System;
using System.IO;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.IO;
using Evmeria.Lornelin.IM1.EMIS.Common;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.IM1.EMIS.Obfuscation
{
    /// <summary>
    /// Provides methods for decrypting EMIS messages.
    /// </summary>
    public class CryptoHelper
    {
        /// <summary>
        /// Set once by the constructor and read by every file-based decryption, so each call opens
        /// the same key file.
        /// </summary>
        private string privateKeyOnlyPath;
        /// <summary>
        /// Instantiates a new instance of the <see cref="CryptoHelper"/> class.
        /// </summary>
        /// <param name="config"> The configuration holding the private key location. </param>
        public CryptoHelper(IConfiguration config)
        {
            privateKeyOnlyPath = config.GpgPrivateKeyPath;
            if (!File.Exists(privateKeyOnlyPath))
            {
                LogWriter.Log(String.Format("The private key file {0} did not exist.  Entering backward compatability mode - THIS WILL ONLY WORK FOR A SINGLE PRACTICE SETUP.", privateKeyOnlyPath), ToString(), EventLogEntryType.Warning);
                // Every occurrence of the agreement GUID text is removed from the configured path,
                // which turns a per-agreement key path into one shared by all agreements.
                privateKeyOnlyPath = config.GpgPrivateKeyPath.Replace(config.AgreementGUID, string.Empty); // dont need the trailing slash because it was pre agreement {guid} config
                if (!File.Exists(privateKeyOnlyPath))
                {
                    // Hack to get into appdata for this application.  If we are doing auto upgrade, we cant use an existing private key.  WE must use the newly downloaded one
                    lock (locker)
                    {
                        // The source path is GpgExePath upper-cased with ENC.BAT swapped for
                        // PrivateKey.gpg, so C:\App\enc.bat gives C:\APP\PrivateKey.gpg. An
                        // existing destination is overwritten, and the static lock stops two
                        // instances in this process from copying at the same time.
                        File.Copy(config.GpgExePath.ToUpper().Replace("ENC.BAT", "PrivateKey.gpg"), privateKeyOnlyPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the secret key whose ID matches the one the message was encrypted for. Null
        /// means the bundle holds no such key, so the caller moves on to the next recipient; a key
        /// that is found is unlocked with the pass phrase.
        /// </summary>
        private PgpPrivateKey FindSecretKey(PgpSecretKeyRingBundle pgpSec, long keyId, char[] pass)
        {
            PgpSecretKey pgpSecKey = pgpSec.GetSecretKey(keyId);
            if (pgpSecKey == null)
            {
                return null;
            }

            return pgpSecKey.ExtractPrivateKey(pass);
        }

        /// <summary>
        /// Only messages that carry a modification detection code are checked; other messages pass
        /// without a check. This runs after the output has been written, because the check covers
        /// the data read from the decrypted stream, so on failure the written file is deleted
        /// before the exception is thrown.
        /// </summary>
        private static void VerifyIntegrity(PgpPublicKeyEncryptedData encryptedData, string outputFile)
        {
            if (encryptedData.IsIntegrityProtected() && !encryptedData.Verify())
            {
                File.Delete(outputFile);
                throw new PgpException("Message failed integrity check.");
            }
        }

        /// <summary>
        /// Decrypts the PGP data.
        /// </summary>
        /// <param name="inputFile"> Input file. </param>
        /// <param name="outputfile"> Output file. </param>
        public void DecryptPgpData(string inputFile, string outputfile, IConfiguration conf)
        {
            // Both streams are disposed when the inner call returns or throws. The key file is the
            // one chosen by the constructor, and the pass phrase comes from the configuration
            // passed to this method.
            using (Stream inputStream = IoHelper.GetStream(inputFile))
                using (Stream privateKeyStream = File.OpenRead(privateKeyOnlyPath))
                {
                    DecryptPgpData(inputStream, outputfile, privateKeyStream, conf.PassPhrase);
                }
        }

        /// <summary>
        /// Decrypts the given PGP data to the given output file. 
        /// </summary>
        /// <param name="inputStream"> PGP input data stream. </param>
        /// <param name="outputFile"> The output file. </param>
        /// <param name="privateKeyStream"> PGP private key stream. </param>
        /// <param name="passPhrase"> The private key password. </param>
        public void DecryptPgpData(Stream inputStream, string outputFile, Stream privateKeyStream, string passPhrase)
        {
            PgpObjectFactory pgpFactory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(inputStream));
            // Either input may be ASCII-armoured or binary, because GetDecoderStream detects
            // armour and strips it.
            PgpSecretKeyRingBundle privateKeyBundle = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(privateKeyStream));

            PgpObject pgpObject = null;
            if (pgpFactory != null)
            {
                pgpObject = pgpFactory.NextPgpObject();
            }

            PgpEncryptedDataList pgpDataList = null;

            // Handle the first object.
            // If it is an encrypted data list, the key we need is first.  If it is anything else, then we need to get the next piece of data.
            if (pgpObject is PgpEncryptedDataList)
            {
                pgpDataList = (PgpEncryptedDataList)pgpObject;
            }
            else
            {
                // The first object may be something other than the list, such as a marker packet.
                // The next object is then cast to the list, and that cast fails if it is not one.
                pgpDataList = (PgpEncryptedDataList)pgpFactory.NextPgpObject();
            }

            PgpPrivateKey privateKey = null;
            PgpPublicKeyEncryptedData publicKeyEncryptedData = null;

            // Stops at the first recipient entry whose key ID is in the bundle, so a message
            // encrypted to several keys is decrypted with whichever of ours comes first.
            foreach (PgpPublicKeyEncryptedData encrypted in pgpDataList.GetEncryptedDataObjects())
            {
                privateKey = FindSecretKey(privateKeyBundle, encrypted.KeyId, passPhrase.ToCharArray());

                if (privateKey != null)
                {
                    publicKeyEncryptedData = encrypted;
                    break;
                }
            }

            // Validate secret key
            if (privateKey == null)
            {
                // Also reached when the recipient list is empty.
                throw new ArgumentException("Secret key for message not found.");
            }

            PgpObjectFactory decryptedDataFactory = null;
            // The factory reads the data stream as the message is read below; it ends with the input stream.
            decryptedDataFactory = new PgpObjectFactory(publicKeyEncryptedData.GetDataStream(privateKey));

            PgpObject actualMessage = decryptedDataFactory.NextPgpObject();

            if (actualMessage is PgpCompressedData)
            {
                PgpCompressedData compressedData = (PgpCompressedData)actualMessage;
                PgpObjectFactory decompressedDataFactory = null;
                // Read below as the data stream is; closing it first would close that stream too.
                decompressedDataFactory = new PgpObjectFactory(compressedData.GetDataStream());

                actualMessage = decompressedDataFactory.NextPgpObject();

                // A message that was signed and then compressed puts a one-pass signature list
                // before the literal data, so that list is skipped to reach the data that follows.
                if (actualMessage is PgpOnePassSignatureList)
                {
                    // Skip the one-pass signature list
                    actualMessage = decompressedDataFactory.NextPgpObject();
                }

                // The object should now be literal data
                using (Stream literalStream = ((PgpLiteralData)actualMessage).GetInputStream())
                {
                    IoHelper.WriteStream(literalStream, outputFile);
                }

                VerifyIntegrity(publicKeyEncryptedData, outputFile);
            }
            else if (actualMessage is PgpLiteralData)
            {
                using (Stream literalStream = ((PgpLiteralData)actualMessage).GetInputStream())
                {
                    IoHelper.WriteStream(literalStream, outputFile);
                }

                VerifyIntegrity(publicKeyEncryptedData, outputFile);
            }
            else if (actualMessage is PgpOnePassSignatureList)
            {
                // Without a compression layer, a signature list in front of the data is rejected
                // rather than skipped.
                throw new PgpException("Encrypted message contains a signed message - not literal data.");
            }
            else
            {
                throw new PgpException("Message is not a simple encrypted file - type unknown.");
            }
        }

        /// <summary>
        /// Decrypts the given PGP data to the given binary output file.
        /// </summary>
        /// <param name="inputStream"> PGP input data stream. </param>
        /// <param name="outputFile"> The output file. </param>
        /// <param name="privateKeyStream"> PGP private key stream. </param>
        /// <param name="passPhrase"> The private key password. </param>
        public void DecryptPgpDataToBinaryFile(Stream inputStream, string outputFile, Stream privateKeyStream, string passPhrase)
        {
            // Does the same work as DecryptPgpData, since that method already copies the literal
            // bytes unchanged through a binary writer.
            DecryptPgpData(inputStream, outputFile, privateKeyStream, passPhrase);
        }

        /// <summary>
        /// Static, so one lock is shared by every instance in the process.
        /// </summary>
        static object locker = new object();
    }
}
