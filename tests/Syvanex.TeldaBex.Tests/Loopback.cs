global using static Syvanex.TeldaBex.Tests.Loopback;
using System.Net;
using System.Net.Sockets;

namespace Syvanex.TeldaBex.Tests;

/// <summary>Loopback helpers the test classes share.</summary>
static class Loopback
{
    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
