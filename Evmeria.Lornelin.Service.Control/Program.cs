using System;
using System.Reflection;
using Evmeria.Lornelin.IM1.BaseControl;

namespace Evmeria.Lornelin.Service.Control
{
    /// <summary>
    /// The host's start of one control source: creates the loader's entry class with the source's
    /// name and SourceID and runs it once.
    /// </summary>
    public static class Program
    {
        /// <param name="args">loader assembly path, entry class, control source name, SourceID</param>
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Evmeria.Lornelin.Service.Control.exe <loader assembly path> <entry class> <control source name> <SourceID>");
                Environment.Exit(2);
            }
            Type entryClass = Assembly.LoadFrom(args[0]).GetType(args[1], true);
            Controller controller = (Controller)Activator.CreateInstance(entryClass, args[2], int.Parse(args[3]));
            controller.Run();
        }
    }
}
