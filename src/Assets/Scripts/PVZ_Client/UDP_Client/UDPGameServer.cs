/*
 * UDP responder that polls a socket on listenPort once per frame and answers by request type.
 * GET_SERVER_LIST receives the cached list, which a second loop refreshes from an HTTP endpoint
 * every serverListRefreshInterval seconds. PLAYER_JOIN is answered at once with a PLAYER_JOINED
 * echoing the sender's playerId under "id", which is what UDPGameClient waits for before it counts
 * as connected. PLAYER_LEFT is only logged. OnDestroy closes the socket so the port can be bound
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// UDP master server: receives GET_SERVER_LIST requests and replies with a JSON server list.
/// Haalt de serverlijst op van een webserver via een API endpoint.
/// </summary>
public class UDPGameServer : MonoBehaviour
{
    [Header("UDP Server Settings")]
    public int listenPort = 7001; // UDP port for master server

    /// <summary>
    /// Checked once a second, so a refresh can start up to about a second after the interval has
    /// passed.
    /// </summary>
    public float serverListRefreshInterval = 15f; // seconds
    /// <summary>
    /// Fetched with HTTP GET; the response is read as JSON with "success" and "servers".
    /// </summary>
    public string masterServerUrl = "https://panel.gamehost.example:25566/api/v1/servers/discover"; // change to your API endpoint

    private UdpClient udpServer;
    /// <summary>
    /// Receive overwrites this with the sender of each datagram, and replies go back to it.
    /// </summary>
    private IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
    /// <summary>
    /// Empty until the first successful fetch, so early GET_SERVER_LIST requests receive an empty
    /// list.
    /// </summary>
    private List<GameServerInfo> cachedServerList = new List<GameServerInfo>();
    /// <summary>
    /// Starting at 0 means the first fetch waits until Time.time passes serverListRefreshInterval,
    /// about 15 seconds with the default.
    /// </summary>
    private float lastServerListUpdate = 0f;

    [Serializable]
    public class UDPRequest
    {
        /// <summary>
        /// Only the type is read from a request; other fields are taken from a second parse where
        /// needed.
        /// </summary>
        public string type;
    }

    [Serializable]
    public class UDPResponse
    {
        public string type;
        public List<GameServerInfo> servers;
    }

    [Serializable]
    public class ServerListResponse
    {
        public bool success;
        public List<GameServerInfo> servers;
    }

    [Serializable]
    public class GameServerInfo
    {
        public string id;
        public string name;
        public string ip;
        public int port;
        public int currentPlayers;
        public int maxPlayers;
        public string gameMode;
        public string region;
        public string status;
        public string lastHeartbeat;
    }

    void Start()
    {
        // Binding fails with a SocketException if the port is taken; Start then stops before the
        // loops are started.
        udpServer = new UdpClient(listenPort);
        remoteEP = new IPEndPoint(IPAddress.Any, 0);
        StartCoroutine(ListenLoop());
        StartCoroutine(ServerListRefreshLoop());
        Debug.Log($"[UDPGameServer] Luistert op UDP poort {listenPort}");
    }

    IEnumerator ListenLoop()
    {
        while (true)
        {
            // Checking Available first keeps the main thread from blocking; at most one datagram
            // is read per frame.
            if (udpServer.Available > 0)
            {
                // let op: synchroon, maar for demo prima
                try
                {
                    byte[] data = udpServer.Receive(ref remoteEP);
                    string json = Encoding.UTF8.GetString(data);
                    HandleMessage(json, remoteEP);
                }
                catch (SocketException ex)
                {
                    // bijv. connection reset van een client die zijn poort sloot: blijf luisteren
                    Debug.LogError("[UDPGameServer] Fout bij ontvangen: " + ex.Message);
                }
            }
            yield return null;
        }
    }

    void OnDestroy()
    {
        // Poort vrijgeven, zodat een nieuwe instantie (bijv. na het herladen van de scene) kan binden
        udpServer?.Close();
    }

    void HandleMessage(string msg, IPEndPoint sender)
    {
        try
        {
            // JSON that parses to null makes req null; the resulting exception is caught below.
            var req = JsonConvert.DeserializeObject<UDPRequest>(msg);

            if (req.type == "GET_SERVER_LIST")
            {
                var resp = new UDPResponse
                {
                    type = "SERVER_LIST",
                    servers = cachedServerList
                };
                string respJson = JsonConvert.SerializeObject(resp);
                byte[] respData = Encoding.UTF8.GetBytes(respJson);
                udpServer.Send(respData, respData.Length, sender);
                Debug.Log($"[UDPGameServer] SERVER_LIST verstuurd naar {sender}");
            }
            else if (req.type == "PLAYER_JOIN")
            {
                Debug.Log($"[UDPGameServer] PLAYER_JOIN ontvangen van {sender}");
                // extract player id
                string playerId = null;
                try
                {
                    // A request without a playerId sends back a null id.
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
                    if (dict != null && dict.ContainsKey("playerId"))
                        playerId = dict["playerId"].ToString();
                }
                catch { }

                // Stuur direct PLAYER_JOINED terug!
                string joinResp = JsonConvert.SerializeObject(new GamePacket
                {
                    type = "PLAYER_JOINED",
                    playerId = playerId,
                    data = new Dictionary<string, object>
                    {
                        { "message", "Welkom!" },
                        { "id", playerId }
                    }
                });
                byte[] respData = Encoding.UTF8.GetBytes(joinResp);
                udpServer.Send(respData, respData.Length, sender);
                Debug.Log($"[UDPGameServer] PLAYER_JOINED verstuurd naar {sender}");
            }
            else if (req.type == "PLAYER_LEFT")
            {
                Debug.Log($"[UDPGameServer] PLAYER_LEFT ontvangen van {sender}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[UDPGameServer] Fout bij verwerken bericht: " + ex.Message);
        }
    }

    IEnumerator ServerListRefreshLoop()
    {
        while (true)
        {
            if (Time.time - lastServerListUpdate > serverListRefreshInterval)
            {
                // Waits for the fetch to finish before recording the time, so the interval counts
                // from the end of the request. A failed fetch is also recorded and is retried only
                // after the full interval.
                yield return StartCoroutine(UpdateServerListFromMaster());
                lastServerListUpdate = Time.time;
            }
            yield return new WaitForSeconds(1.0f);
        }
    }

    IEnumerator UpdateServerListFromMaster()
    {
        // The using block disposes the request after it completes.
        using (UnityWebRequest req = UnityWebRequest.Get(masterServerUrl))
        {
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var parsed = JsonConvert.DeserializeObject<ServerListResponse>(req.downloadHandler.text);
                    // A parse error or a missing list keeps the previous cache.
                    if (parsed != null && parsed.servers != null)
                    {
                        cachedServerList = parsed.servers;
                        Debug.Log($"[UDPGameServer] Serverlijst vernieuwd ({cachedServerList.Count} servers)");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[UDPGameServer] JSON parse error: " + ex.Message);
                }
            }
            else
            {
                Debug.LogError("[UDPGameServer] Kan serverlijst niet ophalen: " + req.error);
            }
        }
    }
}
