using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evmeria.Lornelin.Service.Logging;

namespace Evmeria.Lornelin.IM1.EMIS.Control
{
    /// <summary>
    /// Runs BlockManager.ProcessData on a thread-pool thread for one block of the *.gpg files.
    /// </summary>
    internal delegate void DecryptDel(Configuration conf, string[] fls, int tries);

    /// <summary>
    /// Manages the threads that decrypt the downloaded batch files: the *.gpg files of the local
    /// destination directory are split over conf.Blocks blocks, each decrypted on its own thread.
    /// </summary>
    internal class LocalThreadController
    {
        int numberOfReturnedThreads = 0;
        int threadCounter = 0;
        string controlSource = string.Empty;

        /// <summary>
        /// Indicates if every started thread has returned (true before Start and when there was
        /// nothing to decrypt).
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return Thread.VolatileRead(ref numberOfReturnedThreads) == threadCounter;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="src">the application name as passed to the constructor</param>
        public LocalThreadController(string src)
        {
            controlSource = src;
        }

        /// <summary>
        /// Starts the blocks of the decryption and returns without waiting for them.
        /// </summary>
        /// <param name="conf">The controller's configuration.</param>
        /// <param name="tries">The decryption attempt: 0 decrypts inline, later tries use gpg.</param>
        public void Start(Configuration conf, int tries)
        {
            string[] files = Directory.GetFiles(conf.LocalDestinationDirectory, "*.gpg", SearchOption.TopDirectoryOnly);
            //* As in the bulk loader: files / blocks in each block, the remainder in a last block.
            int processFiles = Math.Max(1, files.Length / Math.Max(1, conf.Blocks));
            List<BlockManager> blocks = new List<BlockManager>();
            for (int x = 0; x < files.Length; x += processFiles)
            {
                blocks.Add(new BlockManager(controlSource, x, Math.Min(x + processFiles, files.Length)));
            }
            // Set before any thread starts, so IsComplete cannot see 0 equal 0 while they run.
            threadCounter = blocks.Count;
            LogWriter.LogInfomationMsg(string.Format("There are {0} threads to be used to decrypt {1} files.", threadCounter, files.Length), controlSource);
            foreach (BlockManager b in blocks)
            {
                DecryptDel del = new DecryptDel(b.ProcessData);
                del.BeginInvoke(conf, files, tries, new AsyncCallback(Notify), del);
            }
        }

        private void Notify(IAsyncResult res)
        {
            try
            {
                ((DecryptDel)res.AsyncState).EndInvoke(res);
            }
            catch (Exception err)
            {
                LogWriter.Log(string.Format("ERROR: {0} ", err.ToString()), controlSource, EventLogEntryType.Error);
            }
            Interlocked.Increment(ref numberOfReturnedThreads);
        }
    }
}
