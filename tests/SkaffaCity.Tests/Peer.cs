// Test helper: another game client on a raw UDP socket, speaking the dedicated server's JSON packets.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Another game client on its own loopback UDP port. A background loop parses each incoming
/// datagram as JSON into the received list under a lock. The loop ends when Dispose closes the
/// socket and the pending receive throws.
/// </summary>
sealed class Peer : IDisposable
{
    readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    readonly IPEndPoint server;
    readonly List<JObject> received = new List<JObject>();
    public readonly string Id;

    public Peer(int port, string id)
    {
        server = new IPEndPoint(IPAddress.Loopback, port);
        Id = id;
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync();
                    lock (received) received.Add(JObject.Parse(Encoding.UTF8.GetString(r.Buffer)));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        });
    }

    public void Send(string type, object data = null)
    {
        // Every packet has the shape {type, playerId, data}, with this peer's id filled in.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, playerId = Id, data }));
        socket.Send(bytes, bytes.Length, server);
    }

    /// <summary>
    /// Returns the latest packet of the type that the optional predicate accepts, or null; callers
    /// poll until it appears.
    /// </summary>
    public JObject Find(string type, Func<JObject, bool> match = null)
    {
        lock (received) return received.LastOrDefault(p => (string)p["type"] == type && (match == null || match(p)));
    }

    public void Dispose() => socket.Dispose();
}
