/*
 * Singleton UDP client that joins a game server with JSON packets and keeps a table of the other
 * players. ConnectToServer resolves the address, opens a socket on a free local port, starts
 * polling for datagrams and sends PLAYER_JOIN. It then waits until a PLAYER_JOINED carrying the
 * client's own id sets isConnected, or until connectionTimeout runs out. After a successful join,
 * ping and position loops run for as long as isConnected stays true. Incoming packets are
 * dispatched on their "type" field to handlers that update remotePlayers and raise static events.
 * Disconnect closes the socket, clears that table and ends every loop; it also runs on destroy and
 * on application pause.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// UDP Game Client voor Skaffa City
/// </summary>
public class UDPGameClient : MonoBehaviour
{
    /// <summary>
    /// Set by Awake for the first instance, or by the Instance getter when none exists yet.
    /// </summary>
    private static UDPGameClient _instance;

    [Header("Player Settings")]
    [SerializeField] private string playerId;
    [SerializeField] private string playerUsername;

    private UdpClient udpClient;
    private IPEndPoint serverEndPoint;
    /// <summary>
    /// Set true only by HandlePlayerJoined on the client's own id; SendPacket, PingServer and
    /// SendPositionUpdates all depend on it.
    /// </summary>
    private bool isConnected = false;
    /// <summary>
    /// True while ConnectToServerCoroutine is running; Disconnect does not reset it.
    /// </summary>
    private bool isConnecting = false;

    [Header("UDP Connection Settings")]
    [SerializeField] private string gameServerAddress = "localhost";
    [SerializeField] private int gameServerPort = 7001;
    /// <summary>
    /// Seconds between PING packets.
    /// </summary>
    [SerializeField] private float pingInterval = 5f;
    /// <summary>
    /// Seconds ConnectToServerCoroutine waits for the own PLAYER_JOINED before giving up.
    /// </summary>
    [SerializeField] private float connectionTimeout = 10f;

    /// <summary>
    /// The last transform values sent by SendPositionUpdates; its movement thresholds are measured
    /// against them.
    /// </summary>
    private Vector3 lastSentPosition = Vector3.zero;
    private Vector3 lastSentRotation = Vector3.zero;
    private float lastPositionUpdate = 0f;

    /// <summary>
    /// Subscribers receive a new list each time, holding the same RemotePlayer objects as the
    /// dictionary.
    /// </summary>
    public static event Action<List<RemotePlayer>> OnWorldUpdateReceived;

    /// <summary>
    /// Keyed by player id; entries come from PLAYER_JOINED and WORLD_UPDATE, and Disconnect empties
    /// the table.
    /// </summary>
    private Dictionary<string, RemotePlayer> remotePlayers = new Dictionary<string, RemotePlayer>();

    [Header("Debug")]
    [SerializeField] private bool debugMode = true;

    /// <summary>
    /// These counters are reported only by GetNetworkStats.
    /// </summary>
    private int packetsSent = 0;
    private int packetsReceived = 0;
    /// <summary>
    /// Unix milliseconds of the most recent PING; HandlePong measures against it.
    /// </summary>
    private long lastPingTime = 0;
    /// <summary>
    /// Half the measured round trip, in milliseconds.
    /// </summary>
    private float currentPing = 0f;

    /// <summary>
    /// Uses an existing instance in the scene, or creates a new GameObject. AddComponent runs Awake
    /// at once, and Awake registers the new component and marks it DontDestroyOnLoad.
    /// </summary>
    public static UDPGameClient Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<UDPGameClient>();
                if (_instance == null)
                {
                    GameObject obj = new GameObject("UDPGameClient");
                    _instance = obj.AddComponent<UDPGameClient>();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// The first instance survives scene loads; any later one destroys its whole GameObject.
    /// </summary>
    private void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Sends straight through the socket, bypassing SendPacket, so it also works before isConnected
    /// and is not counted in packetsSent. It only needs the socket to exist.
    /// </summary>
    public void RequestPlayerList()
    {
        if (udpClient == null) return;

        var packet = new { type = "GET_PLAYER_LIST", playerId = playerId };
        string json = JsonConvert.SerializeObject(packet);
        byte[] data = Encoding.UTF8.GetBytes(json);
        udpClient.Send(data, data.Length, serverEndPoint);
        LogMessage("GET_PLAYER_LIST verzonden via UDP");
    }

    /// <summary>
    /// Sends on every call whenever connected, without the distance thresholds used by
    /// SendPositionUpdates.
    /// </summary>
    public void SendPlayerPosition(Vector3 position, Vector3 rotation)
    {
        if (udpClient == null || !isConnected) return;
        GamePacket packet = new GamePacket
        {
            type = "PLAYER_MOVE",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "position", new Dictionary<string, float> { { "x", position.x }, { "y", position.y }, { "z", position.z } } },
                { "rotation", new Dictionary<string, float> { { "x", rotation.x }, { "y", rotation.y }, { "z", rotation.z } } }
            }
        };
        SendPacket(packet);
    }

    /// <summary>
    /// Static events, so listeners subscribe without holding a reference to the instance.
    /// </summary>
    public static event Action OnConnected;
    public static event Action OnDisconnected;
    public static event Action<string, string> OnChatMessage;
    public static event Action<string, RemotePlayer> OnPlayerJoined;
    public static event Action<string> OnPlayerLeft;

    private void Start()
    {
        playerId = GameManager.GetCurrentPlayerId();
        playerUsername = GameManager.GetPlayerUsername();
        LogMessage("UDP Game Client geïnitialiseerd");
    }

    public void ConnectToServer(string serverAddress, int serverPort)
    {
        // A repeat call for the same player is ignored; a connection made under a different id,
        // for example from before login, is torn down and rebuilt.
        if ((isConnecting || isConnected) && playerId == GameManager.GetCurrentPlayerId())
        {
            LogMessage("Al verbonden of bezig met verbinden");
            return;
        }
        // Verbonden als een andere speler (van vóór de login): opnieuw verbinden
        StopAllCoroutines();
        if (isConnecting || isConnected) Disconnect();
        // Disconnect leaves this flag alone, so it is cleared here; otherwise the coroutine below
        // would start with a stale value.
        isConnecting = false;
        gameServerAddress = serverAddress;
        gameServerPort = serverPort;
        playerId = GameManager.GetCurrentPlayerId();
        playerUsername = GameManager.GetPlayerUsername();
        StartCoroutine(ConnectToServerCoroutine());
    }

    private IEnumerator ConnectToServerCoroutine()
    {
        isConnecting = true;
        LogMessage($"Verbinding maken met game server: {gameServerAddress}:{gameServerPort}");

        // Port 0 lets the operating system choose a free local port.
        udpClient = new UdpClient(0);

        // Hostname resolve
        string resolvedHost = ResolveHostname(gameServerAddress);
        // ResolveHostname returns its input unchanged when it cannot resolve it, so a failed parse
        // here means the address could not be turned into an IP.
        if (!IPAddress.TryParse(resolvedHost, out IPAddress serverIp))
        {
            LogError("❌ Onbekend server adres: " + gameServerAddress);
            Disconnect();
            isConnecting = false;
            yield break;
        }
        serverEndPoint = new IPEndPoint(serverIp, gameServerPort);

        // Receiving starts before JOIN is sent, so the PLAYER_JOINED reply is handled while the
        // wait loop below runs.
        StartCoroutine(ReceivePackets());

        // Stuur JOIN packet
        GamePacket joinPacket = new GamePacket
        {
            type = "PLAYER_JOIN",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "username", playerUsername },
                { "timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
            }
        };
        // SendPacket lets this type through even though isConnected is still false.
        SendPacket(joinPacket);

        // Counts down by frame time: 10 seconds at 60 frames per second is about 600 frames of
        // waiting.
        float timeout = connectionTimeout;
        while (timeout > 0 && !isConnected)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }

        if (isConnected)
        {
            LogMessage("✅ Succesvol verbonden met game server!");
            OnConnected?.Invoke();
            // Both loops end on their own once isConnected turns false.
            StartCoroutine(PingServer());
            StartCoroutine(SendPositionUpdates());
        }
        else
        {
            LogError("❌ Verbinding timeout!");
            Disconnect();
        }

        isConnecting = false;
    }

    /// <summary>
    /// "localhost" maps straight to the loopback address. Otherwise the first IPv4 result from DNS
    /// is used. When there is no IPv4 result or the lookup throws, the original string is returned.
    /// </summary>
    private string ResolveHostname(string hostname)
    {
        if (hostname == "localhost")
            return "127.0.0.1";

        try
        {
            IPAddress[] addresses = Dns.GetHostAddresses(hostname);
            // De UDP socket is IPv4: neem het eerste IPv4 adres
            IPAddress ipv4 = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null)
                return ipv4.ToString();
        }
        catch (Exception ex)
        {
            LogError("Hostname resolve fout: " + ex.Message);
        }
        return hostname;
    }

    /// <summary>
    /// ReceiveAsync is polled once per frame, so packets are handled on Unity's main thread. The
    /// loop ends once Disconnect sets udpClient to null.
    /// </summary>
    private IEnumerator ReceivePackets()
    {
        while (udpClient != null)
        {
            var receiveTask = udpClient.ReceiveAsync();
            while (!receiveTask.IsCompleted)
                yield return null;

            UdpReceiveResult result;
            try
            {
                result = receiveTask.Result;
            }
            catch (Exception ex)
            {
                LogError("UDP receive error: " + ex.Message);
                continue; // één fout stopt de ontvangst niet; na Disconnect is udpClient null
            }

            packetsReceived++;
            // Each datagram is decoded as exactly one UTF-8 JSON packet.
            string json = Encoding.UTF8.GetString(result.Buffer);
            HandleIncomingPacket(json);
        }
    }

    /// <summary>
    /// Parses twice: first into a dictionary just to read "type", then into GamePacket for the
    /// handler. An exception inside any handler is caught below and only logged.
    /// </summary>
    private void HandleIncomingPacket(string json)
    {
        try
        {
            var genericPacket = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            if (genericPacket == null || !genericPacket.ContainsKey("type")) return;

            string type = genericPacket["type"].ToString();

            switch (type)
            {
                case "WORLD_UPDATE":
                    GamePacket worldPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandleWorldUpdate(worldPacket);
                    break;

                case "PLAYER_MOVED":
                    GamePacket movedPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandlePlayerMoved(movedPacket);
                    break;

                case "PLAYER_JOINED":
                    GamePacket joinPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandlePlayerJoined(joinPacket);
                    break;

                case "PLAYER_LEFT":
                    GamePacket leftPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandlePlayerLeft(leftPacket);
                    break;

                case "CHAT_MESSAGE":
                    GamePacket chatPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandleChatMessage(chatPacket);
                    break;

                case "PONG":
                    GamePacket pongPacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandlePong(pongPacket);
                    break;

                default:
                    LogMessage("Onbekend UDP packet type: " + type);
                    break;
            }
        }
        catch (Exception ex)
        {
            LogError("Fout bij verwerken UDP packet: " + ex.Message);
        }
    }

    /// <summary>
    /// The joined id is read from data["id"], which is where the server puts it.
    /// </summary>
    private void HandlePlayerJoined(GamePacket packet)
    {
        if (packet.data == null)
            return;

        string joinedPlayerId = "";
        string joinedUsername = "Unknown";

        if (packet.data.ContainsKey("id"))
            joinedPlayerId = packet.data["id"].ToString();

        if (packet.data.ContainsKey("username"))
            joinedUsername = packet.data["username"].ToString();

        // Als HET IS MIJ ZELF — set isConnected TRUE
        if (joinedPlayerId == playerId && !isConnected)
        {
            isConnected = true;
            LogMessage($"Verbonden met game server als speler {joinedUsername} ({joinedPlayerId})");
            // OnConnected volgt in ConnectToServerCoroutine
            return;
        }

        // Andere spelers:
        if (joinedPlayerId != playerId && !remotePlayers.ContainsKey(joinedPlayerId))
        {
            // A new player is placed at the origin until a move or world update arrives for them.
            RemotePlayer newPlayer = new RemotePlayer
            {
                playerId = joinedPlayerId,
                username = joinedUsername,
                position = Vector3.zero,
                rotation = Vector3.zero,
                lastUpdate = Time.time
            };

            remotePlayers[joinedPlayerId] = newPlayer;
            OnPlayerJoined?.Invoke(joinedPlayerId, newPlayer);
            LogMessage("Speler joined: " + joinedUsername + " (" + joinedPlayerId + ")");
        }
    }

    private void HandlePlayerLeft(GamePacket packet)
    {
        if (packet.data == null) return;
        // The id is read from data, then from the top-level playerId, then set to empty. An
        // unknown id changes nothing, so a repeated leave raises no second event.
        string leftPlayerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : packet.playerId ?? "";

        if (remotePlayers.ContainsKey(leftPlayerId))
        {
            remotePlayers.Remove(leftPlayerId);
            OnPlayerLeft?.Invoke(leftPlayerId);
            LogMessage("Speler left: " + leftPlayerId);
        }
    }

    /// <summary>
    /// Moves from ids not yet in the table are ignored rather than added. Nested objects in the
    /// data dictionary come back from Newtonsoft as JObject. A missing axis goes through
    /// Convert.ToSingle as null and becomes 0.
    /// </summary>
    private void HandlePlayerMoved(GamePacket packet)
    {
        if (packet.data == null) return;
        string movedPlayerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";

        if (movedPlayerId != playerId)
        {
            if (remotePlayers.ContainsKey(movedPlayerId))
            {
                RemotePlayer player = remotePlayers[movedPlayerId];
                if (packet.data.ContainsKey("position"))
                {
                    var pos = packet.data["position"] as Newtonsoft.Json.Linq.JObject;
                    if (pos != null)
                    {
                        player.position = new Vector3(
                            Convert.ToSingle(pos["x"]), Convert.ToSingle(pos["y"]), Convert.ToSingle(pos["z"])
                        );
                    }
                }
                if (packet.data.ContainsKey("rotation"))
                {
                    var rot = packet.data["rotation"] as Newtonsoft.Json.Linq.JObject;
                    if (rot != null)
                    {
                        player.rotation = new Vector3(
                            Convert.ToSingle(rot["x"]), Convert.ToSingle(rot["y"]), Convert.ToSingle(rot["z"])
                        );
                    }
                }
                player.lastUpdate = Time.time;
            }
        }
    }

    private void HandleChatMessage(GamePacket packet)
    {
        if (packet.data == null) return;
        string from = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        string username = packet.data.ContainsKey("username") ? packet.data["username"].ToString() : "Unknown";
        string message = packet.data.ContainsKey("message") ? packet.data["message"].ToString() : "";

        // Listeners receive only the username and the text.
        OnChatMessage?.Invoke(username, message);
        LogMessage($"[CHAT] {username}: {message}");
    }

    private void HandlePong(GamePacket packet)
    {
        if (packet.data != null && packet.data.ContainsKey("timestamp"))
        {
            long serverTime = Convert.ToInt64(packet.data["timestamp"]);
            long currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Measured against the local clock only: a PING at 1000 ms and a PONG at 1080 ms give
            // 40 ms.
            currentPing = (currentTime - lastPingTime) / 2f;
        }
    }

    /// <summary>
    /// Packets are dropped silently when there is no socket, or when not connected unless the type
    /// is PLAYER_JOIN. Send errors are logged, not thrown.
    /// </summary>
    public void SendPacket(GamePacket packet)
    {
        if (udpClient == null)
            return;

        // Laat alle PLAYER_JOIN packets toe vóór isConnected
        if (!isConnected && packet.type != "PLAYER_JOIN")
        {
            return;
        }

        try
        {
            string json = JsonConvert.SerializeObject(packet);
            byte[] data = Encoding.UTF8.GetBytes(json);
            udpClient.Send(data, data.Length, serverEndPoint);
            packetsSent++;
            // PING and PLAYER_MOVE are left out of the log because they go out every few seconds
            // or every 0.05 s.
            if (debugMode && packet.type != "PING" && packet.type != "PLAYER_MOVE")
                LogMessage("Packet verzonden: " + packet.type);
        }
        catch (Exception ex)
        {
            LogError("Send packet error: " + ex.Message);
        }
    }

    /// <summary>
    /// Players unknown to the table are created here without raising OnPlayerJoined, unlike in the
    /// PLAYER_JOINED path. The explicit float casts throw on a missing axis. That exception is
    /// caught below and also skips the remaining players and the event.
    /// </summary>
    private void HandleWorldUpdate(GamePacket packet)
    {
        if (packet.data == null || !packet.data.ContainsKey("players"))
            return;

        try
        {
            // Get the players array
            var playersArr = packet.data["players"] as Newtonsoft.Json.Linq.JArray;
            if (playersArr == null) return;

            foreach (var playerToken in playersArr)
            {
                string pid = playerToken["playerId"]?.ToString();
                // Entries without an id and the client's own entry are skipped.
                if (string.IsNullOrEmpty(pid) || pid == playerId) continue;

                if (!remotePlayers.ContainsKey(pid))
                {
                    // Maak een nieuwe RemotePlayer aan als hij nog niet bestaat
                    remotePlayers[pid] = new RemotePlayer
                    {
                        playerId = pid,
                        username = playerToken["username"]?.ToString() ?? pid,
                        position = Vector3.zero,
                        rotation = Vector3.zero,
                        lastUpdate = Time.time
                    };
                }

                var player = remotePlayers[pid];
                var pos = playerToken["position"];
                var rot = playerToken["rotation"];

                if (pos != null)
                {
                    player.position = new Vector3(
                        (float)pos["x"], (float)pos["y"], (float)pos["z"]
                    );
                }
                if (rot != null)
                {
                    player.rotation = new Vector3(
                        (float)rot["x"], (float)rot["y"], (float)rot["z"]
                    );
                }
                player.lastUpdate = Time.time;
            }

            // Trigger UI Update
            OnWorldUpdateReceived?.Invoke(new List<RemotePlayer>(remotePlayers.Values));
        }
        catch (Exception ex)
        {
            LogError("WORLD_UPDATE parse error: " + ex.Message);
        }
    }

    private IEnumerator PingServer()
    {
        while (isConnected)
        {
            // The first PING goes out at once, and each later one after pingInterval seconds.
            lastPingTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            GamePacket pingPacket = new GamePacket
            {
                type = "PING",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    { "timestamp", lastPingTime }
                }
            };
            SendPacket(pingPacket);
            yield return new WaitForSeconds(pingInterval);
        }
    }

    /// <summary>
    /// Checks this component's own transform every 0.05 s, so at most 20 packets a second. It sends
    /// when the position moved more than 0.1 units or the Euler angles changed by more than 1.
    /// Wrapping counts as a large change: going from 359 to 1 degrees gives a distance of 358.
    /// </summary>
    private IEnumerator SendPositionUpdates()
    {
        while (isConnected)
        {
            if (Vector3.Distance(transform.position, lastSentPosition) > 0.1f
                || Vector3.Distance(transform.eulerAngles, lastSentRotation) > 1f)
            {
                GamePacket packet = new GamePacket
                {
                    type = "PLAYER_MOVE",
                    playerId = playerId,
                    data = new Dictionary<string, object>
                    {
                        { "position", new Dictionary<string, object> { { "x", transform.position.x }, { "y", transform.position.y }, { "z", transform.position.z } } },
                        { "rotation", new Dictionary<string, object> { { "x", transform.eulerAngles.x }, { "y", transform.eulerAngles.y }, { "z", transform.eulerAngles.z } } }
                    }
                };
                SendPacket(packet);
                // Stored even when SendPacket dropped the packet.
                lastSentPosition = transform.position;
                lastSentRotation = transform.eulerAngles;
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    public void SendChatMessage(string message)
    {
        if (!isConnected || string.IsNullOrEmpty(message)) return;
        GamePacket packet = new GamePacket
        {
            type = "CHAT_MESSAGE",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "message", message }
            }
        };
        SendPacket(packet);
    }

    public void Disconnect()
    {
        LogMessage("Disconnecting van game server...");
        // PLAYER_LEAVE must go out before isConnected is cleared, because SendPacket drops it
        // afterwards.
        if (isConnected) SendPacket(new GamePacket { type = "PLAYER_LEAVE", playerId = playerId });
        isConnected = false;
        if (udpClient != null)
        {
            udpClient.Close();
            // Setting this to null ends the ReceivePackets loop.
            udpClient = null;
        }
        remotePlayers.Clear();
        // Raised even when no connection existed, for example after a failed resolve or a timeout.
        OnDisconnected?.Invoke();
        LogMessage("✅ Disconnected van game server");
    }

    public Dictionary<string, RemotePlayer> GetRemotePlayers()
    {
        // Returns the live dictionary, not a copy.
        return remotePlayers;
    }

    public bool IsConnected()
    {
        return isConnected;
    }

    public float GetPing()
    {
        return currentPing;
    }

    public string GetNetworkStats()
    {
        return $"Ping: {currentPing:F0}ms | Sent: {packetsSent} | Received: {packetsReceived} | Players: {remotePlayers.Count}";
    }

    private void LogMessage(string message)
    {
        if (debugMode)
            Debug.Log($"[UDPGameClient] {message}");
    }

    private void LogError(string error)
    {
        Debug.LogError($"[UDPGameClient] {error}");
    }

    private void OnDestroy()
    {
        if (_instance != this) return; // een weggegooide dubbele instantie heeft geen verbinding
        Disconnect();
    }

    /// <summary>
    /// Pausing disconnects; nothing here reconnects on resume.
    /// </summary>
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus && isConnected)
        {
            Disconnect();
        }
    }
}

/// <summary>
/// The shape of every JSON packet in both directions. After deserialization, nested data values are
/// JObject, JArray or primitive values.
/// </summary>
[System.Serializable]
public class GamePacket
{
    public string type;
    public string playerId;
    public Dictionary<string, object> data;
}

[System.Serializable]
public class RemotePlayer
{
    public string playerId;
    public string username;
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// Time.time of the last join or update applied to this player.
    /// </summary>
    public float lastUpdate;
}
