// Stand-in for the central configuration service (WCF, contract IConfigurationManager from 012's
// ConfigServiceReference1) on 127.0.0.1. IsConfigurationValid keeps one central configuration per
// practice code and control source name in <folder>/<practice code>.<control source name>.xml: a
// configuration sent is stored and answered as current, unless the stored file was changed since the
// stand-in last wrote it (edited as a central change, or there when it started). Then the sent one is
// compared with it, ignoring the isCurrent element, and answered with the stored configuration, its
// isCurrent set to whether they were equal; once they are, later ones are stored again. It works on
// the serialised text only (NetDataContractSerializer's, as both controllers send it) and answers
// lists in DataContractSerializer's form, which 012 reads back; 007 has none.
// Run: ConfigurationManager.exe <folder> [port, default 8732]
using Evmeria.Lornelin.IM1.TPP.Control.ConfigServiceReference1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ConfigurationManagerStandIn
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class ConfigurationManagerService : IConfigurationManager
    {
        private readonly string folder;
        // Each file's text as the stand-in last wrote or found it equal to a sent configuration.
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();

        public ConfigurationManagerService(string folder)
        {
            this.folder = folder;
        }

        public static ServiceHost Open(string folder, int port)
        {
            ServiceHost host = new ServiceHost(new ConfigurationManagerService(folder));
            host.AddServiceEndpoint(typeof(IConfigurationManager), new BasicHttpBinding(), "http://127.0.0.1:" + port + "/ConfigurationManager.svc");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 8732;
            Open(args[0], port);
            Console.WriteLine("Configuration manager stand-in keeping " + args[0] + " on http://127.0.0.1:" + port + "/ConfigurationManager.svc");
            Thread.Sleep(Timeout.Infinite);
        }

        public string IsConfigurationValid(ConfigurationMetaData localConfig)
        {
            string file = Path.Combine(folder, localConfig.PracticeCode + "." + localConfig.ControlSourceName + ".xml");
            string text = File.Exists(file) ? File.ReadAllText(file) : null, ours;
            if (text == null || written.TryGetValue(file, out ours) && ours == text)
                File.WriteAllText(file, text = localConfig.LocalConfigurationObject);
            XElement stored = XElement.Parse(text, LoadOptions.PreserveWhitespace);
            XElement sent = XElement.Parse(localConfig.LocalConfigurationObject, LoadOptions.PreserveWhitespace);
            IsCurrent(sent).Value = IsCurrent(stored).Value;
            bool equal = XNode.DeepEquals(stored, sent);
            if (equal) written[file] = text;
            IsCurrent(stored).Value = equal ? "true" : "false";
            // A List<T> field comes as its own fields (_items, _size, _version); a DataContractSerializer reads its items only.
            foreach (XElement list in stored.Descendants().Where(e => e.Elements().Any(i => i.Name.LocalName == "_items")).ToList())
                list.ReplaceNodes(list.Elements().First(i => i.Name.LocalName == "_items").Elements().Take(int.Parse(list.Elements().First(i => i.Name.LocalName == "_size").Value)));
            return stored.ToString(SaveOptions.DisableFormatting);
        }

        public Task<string> IsConfigurationValidAsync(ConfigurationMetaData localConfig)
        {
            return Task.FromResult(IsConfigurationValid(localConfig));
        }

        private static XElement IsCurrent(XElement configuration)
        {
            return configuration.Elements().Single(e => e.Name.LocalName == "isCurrent");
        }
    }
}
