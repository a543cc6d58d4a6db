// Stand-in for the GpgApi library the EMIS controller (007 BatchDecrypt) calls: only the members it
// uses. GpgDecrypt runs the gpg program at GpgInterface.ExePath (Debian's gpg): it imports the
// private key into a temporary home, decrypts with the passphrase given through loopback pinentry,
// then removes the home.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GpgApi
{
    public enum GpgInterfaceStatus
    {
        success,
        error
    }

    public class GpgInterfaceResult
    {
        public GpgInterfaceResult(GpgInterfaceStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public GpgInterfaceStatus Status { get; private set; }
        public string Message { get; private set; }
    }

    public abstract class GpgInterface
    {
        /// <summary>Path of the gpg program.</summary>
        public static string ExePath { get; set; }

        /// <summary>Kept for callers that set it; Execute runs on the calling thread.</summary>
        public SynchronizationContext SynchronizationContext { get; set; }

        public abstract GpgInterfaceResult Execute();

        /// <summary>Runs gpg in the home given with the passphrase on its standard input; output is what it reports.</summary>
        protected static int Run(string home, string arguments, string passphrase, out string output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(ExePath, string.Format("--homedir \"{0}\" --no-permission-warning --batch --yes --pinentry-mode loopback --passphrase-fd 0 {1}", home, arguments));
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine(passphrase);
                p.StandardInput.Close();
                output = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }

    public class GpgDecrypt : GpgInterface
    {
        private readonly string source;
        private readonly string destination;
        private readonly string passphrase;
        private readonly string privateKeyPath;

        public GpgDecrypt(string src, string dest, string passphrase, string privateKeyPath)
        {
            source = src;
            destination = dest;
            this.passphrase = passphrase;
            this.privateKeyPath = privateKeyPath;
        }

        public override GpgInterfaceResult Execute()
        {
            // A short path: gpg-agent's socket lives in the home.
            string home = Path.Combine(Path.GetTempPath(), "gpgapi." + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(home);
            try
            {
                string output;
                int rc = Run(home, string.Format("--import \"{0}\"", privateKeyPath), passphrase, out output);
                if (rc == 0)
                {
                    rc = Run(home, string.Format("--output \"{0}\" --decrypt \"{1}\"", destination, source), passphrase, out output);
                }
                return new GpgInterfaceResult(rc == 0 ? GpgInterfaceStatus.success : GpgInterfaceStatus.error, output);
            }
            finally
            {
                string gpgconf = Path.Combine(Path.GetDirectoryName(ExePath), "gpgconf");
                using (Process kill = Process.Start(new ProcessStartInfo(gpgconf, string.Format("--homedir \"{0}\" --kill gpg-agent", home)) { UseShellExecute = false }))
                {
                    kill.WaitForExit();
                }
                Directory.Delete(home, true);
            }
        }
    }
}
