using System.Net;
using System.Net.Sockets;

namespace Tests
{
    static class Loopback
    {
        /// <summary>A TCP port on 127.0.0.1 that nothing listens on now, for a stand-in a test starts.</summary>
        public static int FreePort()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }
    }
}
