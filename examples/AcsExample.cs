using System;
using System.IO;
using Evmeria.API.ACS;

namespace Examples
{
    /// <summary>003: fetches a practice's next file from the ACS data service, saves it in the current folder
    /// and reports success (first with a wrong secret), then fetches the next and reports failure;
    /// lastly lists the stand-in's folder for the practice.</summary>
    static class AcsExample
    {
        public static void Run(string[] args)
        {
            string practice = args[0], secret = args[1], standInRoot = args[2];
            ACSAccess acs = new ACSAccess();

            string first = Fetch(acs, practice, secret);
            try
            {
                acs.ReportSuccess(practice, "wrong-" + secret, first);
            }
            catch (Exception e)
            {
                Console.WriteLine("success with a wrong secret: {0}: {1}", e.GetType().Name, e.Message);
            }
            Console.WriteLine("success reported for {0}: {1}", first, acs.ReportSuccess(practice, secret, first));

            string second = Fetch(acs, practice, secret);
            Console.WriteLine("failure reported for {0}: {1}", second, acs.ReportFailure(practice, secret, second));

            foreach (string file in Directory.GetFiles(Path.Combine(standInRoot, practice), "*", SearchOption.AllDirectories))
                Console.WriteLine("stand-in holds " + file);
        }

        static string Fetch(ACSAccess acs, string practice, string secret)
        {
            string filename;
            byte[] data = acs.GetNextFile(practice, secret, out filename);
            File.WriteAllBytes(filename, data);
            Console.WriteLine("fetched {0} ({1} bytes), saved as {2}", filename, data.Length, Path.GetFullPath(filename));
            return filename;
        }
    }
}
