/*
 * Checks that the TPP and EMIS controllers, started through Program.Main, take their configuration
 * from a central configuration manager service and save it locally. The constructor hosts that
 * service on a free port over a temporary folder and redirects every client endpoint of its
 * contract there. Central writes a serialised configuration into the folder under a practice and
 * controller name. Saved reads a source's stored key and value rows back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using Evmeria.Lornelin.IM1.BaseControl.Utilities;
using Evmeria.Lornelin.Service.CommonData;
using Xunit;

namespace Tests
{
    public class CentralConfigTests : IDisposable
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "central-" + Guid.NewGuid())).FullName;
        readonly ServiceHost host;
        // An hour the controllers stand by in, so a run only configures and saves.
        readonly string otherHour = ((DateTime.Now.Hour + 12) % 24).ToString("00");

        public CentralConfigTests()
        {
            int port = Loopback.FreePort();
            host = ConfigurationManagerStandIn.ConfigurationManagerService.Open(folder, port);
            ClientSection client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            // Only endpoints of the IConfigurationManager contract move; others keep their
            // configured address.
            foreach (ChannelEndpointElement endpoint in client.Endpoints)
                if (endpoint.Contract == "ConfigServiceReference1.IConfigurationManager")
                    endpoint.Address = new Uri("http://127.0.0.1:" + port + "/ConfigurationManager.svc");
        }

        public void Dispose()
        {
            host.Close();
            Directory.Delete(folder, true);
        }

        // Stores the central configuration of a practice's control source as the controllers send it.
        void Central(string practice, string name, object configuration)
        {
            // The file name is <practice>.<controller name>.xml, for example
            // C12.CentralConfigTests TPP.xml in the TPP test.
            using (FileStream file = File.Create(Path.Combine(folder, practice + "." + name + ".xml")))
                new NetDataContractSerializer().WriteObject(file, configuration);
        }

        static Dictionary<string, string> Saved(int sourceID)
        {
            var rows = new Dictionary<string, string>();
            // Each row is a key and a value; if a key repeats, the last value wins.
            var reader = new CommonAccess().GetSourceConfiguration(sourceID);
            while (reader.Read())
                rows[reader.GetString(0)] = reader.GetString(1);
            reader.Close();
            return rows;
        }

        static void Start(Type controller, string name, int sourceID)
        {
            Evmeria.Lornelin.Service.Control.Program.Main(new[] { controller.Assembly.Location, controller.FullName, name, sourceID.ToString() });
        }

        [Fact]
        public void TppTakesTheCentralConfigurationAndSavesItWithItsPasswordEncrypted()
        {
            // Encrypt draws a new IV each time, so these two strings differ; saved can equal
            // central only if the exact central string was stored.
            string local = BaseTests.Encrypt("local", Sensitive.passPhrase), central = BaseTests.Encrypt("central", Sensitive.passPhrase);
            // NewSource takes the controller name and then key/value pairs; locally, RUNINHOUR is
            // -1 and the password is the local one.
            int source = CommonDataTests.NewSource("CentralConfigTests TPP", "PRACTICECODE", "C12", "RUNINHOUR", "-1", "BULKLOADDATABASEPASSWORDPOSTGRES", local, "ARCHIVEFILES", "False");
            Central("C12", "CentralConfigTests TPP", new Evmeria.Lornelin.IM1.TPP.Control.Configuration { PracticeCode = "C12", RunInHour = otherHour, BulkLoadDatabasePasswordPostgres = central });

            Start(typeof(Evmeria.Lornelin.IM1.TPP.Control.Controller), "CentralConfigTests TPP", source);

            var saved = Saved(source);
            Assert.Equal(otherHour, saved["RUNINHOUR"]);
            Assert.Equal(central, saved["BULKLOADDATABASEPASSWORDPOSTGRES"]);
            // ARCHIVEFILES keeps its local False, though the central object never sets
            // ArchiveFiles.
            Assert.Equal("False", saved["ARCHIVEFILES"]);
        }

        [Fact]
        public void EmisTakesTheCentralConfigurationAndSavesItWithItsPassPhraseEncrypted()
        {
            // EMIS pass phrases are encrypted with the empty secret, while the TPP password uses
            // Sensitive.passPhrase.
            string local = BaseTests.Encrypt("local", ""), central = BaseTests.Encrypt("central", ""), guid = Guid.NewGuid().ToString();
            int source = CommonDataTests.NewSource("CentralConfigTests EMIS", "PRACTICECODE", "C07", "AGREEMENTGUID", guid, "RUNINHOUR", "-1", "PASSPHRASE", local, "LOCALDESTINATIONDIRECTORY", folder + "/");
            Central("C07", "CentralConfigTests EMIS", new Evmeria.Lornelin.IM1.EMIS.Control.Configuration { PracticeCode = "C07", AgreementGUID = guid, RunInHour = otherHour, PassPhrase = central });

            Start(typeof(Evmeria.Lornelin.IM1.EMIS.Control.Controller), "CentralConfigTests EMIS", source);

            var saved = Saved(source);
            Assert.Equal(otherHour, saved["RUNINHOUR"]);
            Assert.Equal(central, saved["PASSPHRASE"]);
            // The local destination folder, which the central object does not set, stays as it
            // was.
            Assert.Equal(folder + "/", saved["LOCALDESTINATIONDIRECTORY"]);
        }
    }
}
