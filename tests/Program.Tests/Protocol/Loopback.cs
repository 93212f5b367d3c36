using System.Net;
using System.Net.Sockets;

namespace Program.Tests.Protocol;

/// <summary>Test helper, shared with the bridge tests: a free port on 127.0.0.1.</summary>
static class Loopback
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }
}
