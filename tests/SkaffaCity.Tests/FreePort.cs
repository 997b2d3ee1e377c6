/*
 * Binds a loopback TCP or UDP socket to port 0, reads the port the system assigned and releases
 * it, giving a port that was free a moment before.
 */
using System.Net;
using System.Net.Sockets;

static class FreePort
{
    public static int Tcp()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static int Udp()
    {
        using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)u.Client.LocalEndPoint).Port;
    }
}
