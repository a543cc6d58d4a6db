/*
 * Runs ACSAccess against a locally hosted ACS data service over HTTP. Each test gets its own
 * temporary root holding practice P1's secret file and a P1 folder with one XML file. It also gets
 * a service host on a free loopback port, with the client endpoint redirected there. Dispose
 * closes the host and deletes the root.
 */
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using Evmeria.API.ACS;
using Xunit;

namespace Tests
{
    public class AcsTests : IDisposable
    {
        /// <summary>
        /// A new Guid per instance, and xUnit builds one instance per test, so tests never share
        /// files.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "acs-" + Guid.NewGuid())).FullName;
        readonly string folder;
        readonly ServiceHost host;
        readonly ACSAccess acs = new ACSAccess();

        public AcsTests()
        {
            // The secret sits beside the practice folder as <practice>.secret; calls made with
            // "s1" match it.
            File.WriteAllText(Path.Combine(root, "P1.secret"), "s1");
            folder = Directory.CreateDirectory(Path.Combine(root, "P1")).FullName;
            File.WriteAllText(Path.Combine(folder, "a.xml"), "<a/>");
            int port = Loopback.FreePort();
            host = AcsDataService.AcsDataService.Open(root, port);
            ClientSection client = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");
            // Rewrites the first client endpoint in the loaded configuration so that ACSAccess
            // reaches this host, not the address in the config file.
            client.Endpoints[0].Address = new Uri("http://127.0.0.1:" + port + "/ACSDataService.svc");
        }

        public void Dispose()
        {
            // The host stops before the root is deleted, so the service is no longer serving those
            // files.
            host.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void NextFileComesWithItsName()
        {
            string name;
            Assert.Equal("<a/>", System.Text.Encoding.UTF8.GetString(acs.GetNextFile("P1", "s1", out name)));
            Assert.Equal("a.xml", name);
        }

        [Fact]
        public void SuccessMovesTheFileToDone()
        {
            // On success the file ends up in a done subfolder of the practice folder, and the call
            // returns true.
            Assert.True(acs.ReportSuccess("P1", "s1", "a.xml"));
            Assert.True(File.Exists(Path.Combine(folder, "done", "a.xml")));
        }

        [Fact]
        public void FailureMovesTheFileToFailed()
        {
            Assert.True(acs.ReportFailure("P1", "s1", "a.xml"));
            Assert.True(File.Exists(Path.Combine(folder, "failed", "a.xml")));
        }

        [Fact]
        public void WrongSecretOnSuccessReachesTheCaller()
        {
            // "s2" differs from the stored "s1"; the error reaches the client as a FaultException
            // carrying ExceptionDetail, not as a false return.
            Assert.Throws<FaultException<ExceptionDetail>>(() => acs.ReportSuccess("P1", "s2", "a.xml"));
        }
    }
}
