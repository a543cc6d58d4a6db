/*
 * Decrypts one half-open range of a shared array of encrypted files, writing each file's output
 * beside it under the same path minus its last extension. ProcessData picks the method by the
 * tries value: zero uses CryptoHelper.DecryptPgpData, and any other value runs GpgDecrypt from
 * GpgApi. A failure on one file is logged and the loop goes on to the next. The encrypted source
 * is deleted only when the output file exists afterwards, so a failed file stays in place. Nothing
 * is returned and nothing is thrown, so a caller learns of failures only from the logs and the
 * files left behind.
 */
using System;
using System.IO;
using Evmeria.Lornelin.Service.Logging;
using Evmeria.Lornelin.IM1.BaseControl;
using GpgApi;
using Evmeria.Lornelin.IM1.EMIS.Obfuscation;
using System.Threading;

namespace Evmeria.Lornelin.IM1.EMIS.Control
{
    /// <summary>
    /// This Class is used by Multi-threading to enable threads to decrypt
    /// all the Encrypted batch files. Threading is used to Speedup the decryption
    /// of all the batch files durring the Transfer. This prevents the process from
    /// being slown down and causing a blockage when more than one files are transferred
    /// </summary>
    internal class BlockManager
    {
        /*Private Members*/

        private int from;

        /// <summary>
        /// Exclusive end of the range; the loops run while the index is below it.
        /// </summary>
        private int to;

        private int threadIdentifier = -1;

        /// <summary>
        /// Base log source; every log entry appends the range to it.
        /// </summary>
        private string controlSource;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rangeFrom">
        /// The File index to start decrypting from.
        /// </param>
        /// <param name="rangeTo">
        /// The last file index to decrypt, i.e from the start index
        /// to the last index + 1.  eg startindex = 0, index+1
        /// </param>
        internal BlockManager(string src, int rangeFrom, int rangeTo)
        {
            // Example: from=0 and to=3 cover fls[0], fls[1] and fls[2].
            from = rangeFrom;
            to = rangeTo;
            threadIdentifier = from;
            this.controlSource = src;


            // The source built here, "src - DecryptionRange: from-to", is the one every later
            // entry uses, so entries from concurrent blocks can be told apart.
            LogWriter.LogInfomationMsg(string.Format("Entering BlockManager Construct: File Range: {0}-{1}", from.ToString(), to.ToString()), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()));
        }

        /// <summary>
        /// Calls the relevant function to decrypt all the file
        /// </summary>
        /// <param name="conf"></param>
        /// <param name="fls"></param>
        /// <param name="tries"></param>
        internal void ProcessData(Configuration conf, string[] fls, int tries)
        {
                // Only an exact zero takes the inline path; any other count, negative included,
                // goes to the gpg executable path.
                if(tries == 0)
                Decrypt(conf, fls);
            else
                BatchDecrypt(conf, fls);
        }

        /// <summary>
        /// Decrypts all the batch files
        /// </summary>
        /// <param name="conf">
        /// Holds the Configuration setting of the Import connector
        /// </param>
        /// <param name="fls">All the EMIS batch files to be decrypted</param>
        private void BatchDecrypt(Configuration conf, string[] fls)
        {
            // Catches only what escapes the per-file try, such as an index outside fls, and that
            // ends the rest of this block.
            try
            {

                for (int idx = from; idx < to; idx++)
                {

                    LogWriter.LogInfomationMsg("Entering Batch DecryptPayload", string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()));
                    // ExePath is set through the type rather than on an instance, so all blocks
                    // share it; each iteration writes the same configured path.
                    GpgInterface.ExePath = conf.GpgExePath;

                    string src = fls[idx];
                    // A null extension strips only the last one, so "x.csv.gpg" becomes "x.csv". A
                    // name with no extension gives a dest equal to src.
                    string dest = Path.ChangeExtension(fls[idx], null);

                    GpgDecrypt decrypt = new GpgDecrypt(src, dest, conf.PassPhrase,conf.GpgPrivateKeyPath);
                    decrypt.SynchronizationContext = SynchronizationContext.Current;

                    GpgInterfaceResult result = null;

                    try
                    {
                        LogWriter.Log(string.Format("About to decrypt the file: {0} to {1}", src, dest), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Information);
                        // The result is read as soon as Execute returns, before the existence
                        // check.
                        result = decrypt.Execute();


                        // The output file is checked separately because a success status alone
                        // does not delete the source.
                        bool b_FileProcessed = false;

                        if (File.Exists(dest))
                        {
                            b_FileProcessed = true;
                        }


                        // The source is deleted only when both the status is success and dest
                        // exists. Otherwise it stays for a later attempt.
                        if (result.Status == GpgInterfaceStatus.success)
                        {
                            LogWriter.Log(string.Format("Successfully decrypted payload: \r\nMessage From Decrypt:{0}", result.Message), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.SuccessAudit);

                            if (b_FileProcessed)
                            {
                                LogWriter.Log(string.Format("About to delete the encrypted file: {0}", src), string.Format("{0} - DecryptionRange: {1}-{2}", this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.SuccessAudit);
                                File.Delete(src);
                            }
                            else
                            {
                                // Reached when gpg reports success but wrote no output; the
                                // encrypted file is kept.
                                LogWriter.Log(string.Format("The file: {0} did not exist when check carried out.  Possible Decryption Error.", dest), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Error);

                            }
                        }
                        else
                        {
                            // failure
                            LogWriter.Log(string.Format("Failed to decrypted payload {0}: \r\n{1}",
                                src,
                                result.Message), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Error);

                        }

                    }
                    catch (Exception ex)
                    {
                        // error occured decrypting payload
                        LogWriter.Log(string.Format("Failed to decrypted payload {0}.\r\nError is: {1}",
                            src,
                            ex.ToString()), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Warning);


                    }
                }
            }
            catch (Exception ex)
            {
                // Logged as an error, while per-file failures above are warnings.
                LogWriter.Log(string.Format("DECRYPTION ERROR: Not all files were decrypted. {0} ", ex.ToString()), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Error);

            }
        }


        /// <summary>
        /// Decrypts all the Inline files
        /// </summary>
        /// <param name="conf"></param>
        /// <param name="fls"></param>
        private void Decrypt(Configuration conf, string[] fls)
        {
            try
            {
                // One helper is built per block and reused for every file in the range. If its
                // constructor throws, no file in the range is tried.
                CryptoHelper cryptoHelper = new CryptoHelper(conf);
                for (int i = from; i < to; i++)
                {
                    LogWriter.LogInfomationMsg("Entering Inline DecryptPayload", string.Format("{0} - DecryptionRange: {1}-{2}", this.controlSource, from.ToString(), to.ToString()));

                    string src = fls[i];
                    string dest = Path.ChangeExtension(fls[i], null);

                    try
                    {
                        LogWriter.Log(string.Format("About to decrypt the file: {0} to {1}", src, dest), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Information);
                        // Here success means only that no exception was thrown; there is no status
                        // to check.
                        cryptoHelper.DecryptPgpData(src, dest, conf);


                        bool b_FileProcessed = false;

                        if (File.Exists(dest))
                        {
                            b_FileProcessed = true;
                        }

                        // This entry is written even when dest turns out to be missing just below,
                        // so it must be read together with the next entry.
                        LogWriter.Log(string.Format("Successfully decrypted payload"), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.SuccessAudit);

                        if (b_FileProcessed)
                        {
                            LogWriter.Log(string.Format("About to delete the encrypted file: {0}", src), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.SuccessAudit);
                            // Deletion depends on the output existing, as in the gpg path.
                            File.Delete(src);
                        }
                        else
                        {
                            LogWriter.Log(string.Format("The file: {0} did not exist when check carried out.  Possible Decryption Error.", dest), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Error);

                        }


                    }
                    catch (Exception ex)
                    {
                        // The loop continues with the next index and the encrypted file stays.
                        LogWriter.Log(string.Format("Failed to decrypted payload {0}.\r\nError is: {1}",
                            src,
                            ex.ToString()), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Warning);


                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the per-file try, such as building the helper or an
                // index outside fls.
                LogWriter.Log(string.Format("DECRYPTION ERROR: Not all files were decrypted. {0} ", ex.ToString()), string.Format("{0} - DecryptionRange: {1}-{2}",this.controlSource, from.ToString(), to.ToString()), EventLogEntryType.Error);

            }
        }


    }
}
