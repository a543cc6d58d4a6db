/*
 * Picks an example by the first argument and passes it the remaining arguments. A missing or
 * unknown name prints the usage and returns 1, while each example that runs returns 0.
 */
using System;
using System.Linq;

namespace Examples
{
    /// <summary>Runs one example of the library parts, named by the first argument.</summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string[] rest = args.Skip(1).ToArray();
            switch (args.Length > 0 ? args[0] : "")
            {
                case "service": ServiceExample.Run(rest); return 0;
                case "openhr": OpenHRExample.Run(rest); return 0;
                case "acs": AcsExample.Run(rest); return 0;
                case "emisweb": EmisWebExample.Run(rest); return 0;
            }
            Console.WriteLine("usage: Examples.exe service|openhr|acs|emisweb [arguments]");
            return 1;
        }
    }
}
