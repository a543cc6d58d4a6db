// Stand-in for the ACS data service (WCF, contract IACSDataService from 003's Reference.cs) on
// 127.0.0.1: serves the files of <root>/<practice>/, oldest first, to the secret written in
// <root>/<practice>.secret (null when none is left), and moves a reported file to
// <root>/<practice>/done/ or failed/. A wrong secret faults; faults carry their message (exception detail).
// Run: AcsDataService.exe <root> [port, default 8733]
using Evmeria.API.ACS.ACSDataService;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace AcsDataService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class AcsDataService : IACSDataService
    {
        private readonly string root;

        public AcsDataService(string root)
        {
            this.root = root;
        }

        public static ServiceHost Open(string root, int port)
        {
            ServiceHost host = new ServiceHost(new AcsDataService(root));
            host.AddServiceEndpoint(typeof(IACSDataService), new BasicHttpBinding(), "http://127.0.0.1:" + port + "/ACSDataService.svc");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 8733;
            Open(args[0], port);
            Console.WriteLine("ACS data service stand-in serving " + args[0] + " on http://127.0.0.1:" + port + "/ACSDataService.svc");
            Thread.Sleep(Timeout.Infinite);
        }

        private string Folder(object practice, object secret)
        {
            if ((string)secret != File.ReadAllText(Path.Combine(root, practice + ".secret")).Trim())
                throw new FaultException("Wrong secret for practice " + practice);
            return Path.Combine(root, (string)practice);
        }

        public byte[] GetNextFileData(object practice, object secret)
        {
            throw new NotSupportedException();
        }

        public DataFile GetNextFileDataV2(object practice, object secret)
        {
            string file = Directory.GetFiles(Folder(practice, secret)).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).FirstOrDefault();
            return file == null ? null : new DataFile { Filename = Path.GetFileName(file), Data = File.ReadAllBytes(file) };
        }

        public bool Success(object practice, object secret, object file)
        {
            return Move(Folder(practice, secret), (string)file, "done");
        }

        public bool Failure(object practice, object secret, object file)
        {
            return Move(Folder(practice, secret), (string)file, "failed");
        }

        private static bool Move(string folder, string file, string to)
        {
            if (!File.Exists(Path.Combine(folder, file)))
                return false;
            Directory.CreateDirectory(Path.Combine(folder, to));
            File.Move(Path.Combine(folder, file), Path.Combine(folder, to, file));
            return true;
        }
    }
}
