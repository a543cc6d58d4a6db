using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Tests.SoapCallersLast", "Tests")]

namespace Tests
{
    /// <summary>
    /// Under Mono, the first web service (SoapHttpClientProtocol) call of a process replaces its
    /// configuration system, after which the test assembly's connection strings and client endpoints
    /// read as missing; the test classes that make such calls in this process therefore run last.
    /// </summary>
    public class SoapCallersLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.Contains("WindowsShutdownDetection"));
        }
    }
}
