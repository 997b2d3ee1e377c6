/*
 * Runs a headless multiplayer server that exchanges JSON packets over UDP and reports to a master
 * server over HTTP. Settings come from defaults, then command-line flags and environment
 * variables, then an HTTP config fetch that leads to registration and, on success, a 30-second
 * heartbeat. A background thread only receives datagrams and queues them under a lock. A repeating
 * ServerTick on the main thread drains the queue, dispatches by packet type, broadcasts throttled
 * world snapshots and drops players silent for 30 seconds. Each player is bound to the sender
 * endpoint it joined from.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.Networking;

/// <summary>
/// Dedicated SkaffaCity Game Server
/// Headless server implementation for real-time multiplayer
/// </summary>
public class SkaffaCityServer : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private int maxPlayers = 50;
    [SerializeField] private int serverPort = 7001;
    /// <summary>
    /// Left empty, ParseCommandLineArguments generates an id from SERVER_PORT or the clock.
    /// </summary>
    [SerializeField] private string serverId = "";
    [SerializeField] private string masterServerUrl = "http://master.example:25566";
    [SerializeField] private string serverIp = "203.0.113.10"; // Your server IP
    /// <summary>
    /// Sets the tick interval as 1 / tickRate (30 gives about 0.033 s), the frame rate cap and the
    /// stride between world updates.
    /// </summary>
    [SerializeField] private float tickRate = 30f;
    /// <summary>
    /// Read only in OnApplicationFocus, where it makes losing focus stop the server.
    /// </summary>
    [SerializeField] private bool headlessMode = true;
    [SerializeField] private bool allowInsecureConnections = true;
    
    [Header("Game Configuration")]
    [SerializeField] private string mapName = "SkaffaCity_Default";
    [SerializeField] private string gameMode = "default";
    [SerializeField] private Vector3 worldSize = new Vector3(2000, 2000, 2000);
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    /// <summary>
    /// When set, every received and sent packet type is written to the log.
    /// </summary>
    [SerializeField] private bool logPackets = false;
    
    // Server state
    private bool isRunning = false;
    /// <summary>
    /// Incremented once per ServerTick; SendWorldUpdates uses it to pick which ticks broadcast.
    /// </summary>
    private int tickCount = 0;
    /// <summary>
    /// Starts at 0, so the first tick's deltaTime equals the time since startup.
    /// </summary>
    private float lastTick = 0f;
    
    // Network
    private UdpClient udpServer;
    private Thread receiveThread;
    /// <summary>
    /// Keyed by playerId. Read and written by the tick, coroutines and Unity callbacks on the main
    /// thread, never by the receive thread.
    /// </summary>
    private Dictionary<string, ServerPlayer> connectedPlayers = new Dictionary<string, ServerPlayer>();
    private Dictionary<int, ServerGameObject> gameObjects = new Dictionary<int, ServerGameObject>();
    
    // Performance monitoring
    private float lastStatsUpdate = 0f;
    /// <summary>
    /// Counts packets taken off the queue, not datagrams arriving; LogServerStats resets both
    /// counters.
    /// </summary>
    private int packetsReceived = 0;
    private int packetsSent = 0;
    
    // Thread-safe packet queue
    private Queue<ReceivedPacket> packetQueue = new Queue<ReceivedPacket>();
    /// <summary>
    /// Guards packetQueue between ReceivePackets on the background thread and ProcessPacketQueue on
    /// the main thread.
    /// </summary>
    private readonly object packetQueueLock = new object();
    
    /// <summary>
    /// Parsing comes first so the logged id and port already reflect flags and environment
    /// variables.
    /// </summary>
    void Awake()
    {
        // Parse command line arguments first
        ParseCommandLineArguments();
        
        // Configure Unity for headless operation
        ConfigureUnityForServer();
        
        // Initialize server
        LogMessage("SkaffaCity Dedicated Server initializing...");
        LogMessage($"Server ID: {serverId}");
        LogMessage($"Port: {serverPort}");
        LogMessage($"Max Players: {maxPlayers}");
        LogMessage($"Tick Rate: {tickRate} Hz");
        LogMessage($"Map: {mapName}");
    }
    
    /// <summary>
    /// The config coroutine runs only until its request is sent, so StartServer still runs in this
    /// frame at the default tick rate. The tick is rescheduled once the config arrives.
    /// </summary>
    void Start()
    {
        // Parse command line arguments
        ParseCommandLineArguments();
        
        // Load configuration from API first
        LoadConfigurationFromAPI();
        
        // Start server (registration will happen after configuration is loaded)
        StartServer();
    }
    
    void ParseCommandLineArguments()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        
        // The loop stops one short so args[i + 1] always exists. A flag given as the last argument
        // is ignored, and a non-numeric -port value leaves the port unchanged.
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "-port":
                    if (int.TryParse(args[i + 1], out int port))
                        serverPort = port;
                    break;
                    
                case "-serverid":
                    serverId = args[i + 1];
                    break;
                    
                case "-masterurl":
                case "-masterServer":
                    masterServerUrl = args[i + 1];
                    break;
                    
                case "-ip":
                    serverIp = args[i + 1];
                    break;
            }
        }
        
        // Set defaults if not provided
        if (string.IsNullOrEmpty(serverId))
        {
            // Generate unique server ID using port in the name
            string envPort = System.Environment.GetEnvironmentVariable("SERVER_PORT");
            // With SERVER_PORT set, the id is "server-" plus that raw text, e.g. "server-7005".
            // Otherwise the current DateTime tick count is used.
            if (envPort != null)
                serverId = $"server-{envPort}";
            else
                serverId = $"server-{System.DateTime.Now.Ticks}";
        }
            
        // 7001 counts as unset, so SERVER_PORT replaces it even if -port 7001 was passed; an
        // unparsable SERVER_PORT keeps 7001.
        if (serverPort == 7001) // Only override if still default
        {
            string envPort = System.Environment.GetEnvironmentVariable("SERVER_PORT");
            if (!string.IsNullOrEmpty(envPort) && int.TryParse(envPort, out int port))
                serverPort = port;
        }
            
        if (string.IsNullOrEmpty(masterServerUrl))
            masterServerUrl = System.Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? "http://master.example:25566";
            
        // SERVER_IP is consulted only while the IP still equals its default.
        if (serverIp == "203.0.113.10") // Only override if still default
            serverIp = System.Environment.GetEnvironmentVariable("SERVER_IP") ?? serverIp;
    LogMessage($"� Basic configuration: Port={serverPort}, ServerID={serverId}");
    LogMessage($"🌐 Master Server: {masterServerUrl}");
    }
    
    void ConfigureUnityForServer()
    {
        // Disable graphics for headless operation
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // Unity ignores targetFrameRate while vSyncCount is above zero, so vSync is turned off for
        // the tick-based cap to apply; 30 Hz gives 30 fps.
        QualitySettings.vSyncCount = 0;
        
        // Minimal graphics settings for server
        QualitySettings.SetQualityLevel(0, true); // Lowest quality
        
        // Disable audio processing
        AudioListener.volume = 0f;
        
        // Configure for background operation
        Application.runInBackground = true;
        
        LogMessage("Unity configured for dedicated server mode");
    }
    
    void LoadConfigurationFromAPI()
    {
        LogMessage("🌐 Loading configuration from API...");
        StartCoroutine(LoadConfigFromAPI());
    }
    
    IEnumerator LoadConfigFromAPI()
    {
        // The path ends with serverId, so the id must already be settled by
        // ParseCommandLineArguments.
        string configUrl = $"{masterServerUrl}/api/v1/servers/config/{serverId}";
        LogMessage($"📡 Fetching configuration from: {configUrl}");
        
        using (UnityWebRequest request = UnityWebRequest.Get(configUrl))
        {
            // Handle SSL certificate issues for Pterodactyl panels
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // Timeout is in seconds. A timeout or HTTP error leads to the else branch, and the
            // current values stay.
            request.timeout = 10;
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonConvert.DeserializeObject<ServerConfigResponse>(request.downloadHandler.text);
                    
                    // Nothing is applied unless success is true and config is present. Each
                    // section and value is optional, and absent ones keep their current value.
                    if (response != null && response.success && response.config != null)
                    {
                        ServerConfig config = response.config;
                        
                        // Apply network configuration
                        if (config.network != null)
                        {
                            if (config.network.tickRate.HasValue)
                            {
                                tickRate = config.network.tickRate.Value;
                            }
                            if (config.network.maxConnections.HasValue)
                            {
                                maxPlayers = config.network.maxConnections.Value;
                            }
                        }
                        
                        // Apply game configuration
                        if (config.game != null)
                        {
                            if (config.game.maxPlayers.HasValue)
                            {
                                // Applied after network.maxConnections, so it wins when both are
                                // present; 64 and 40 leave maxPlayers at 40.
                                maxPlayers = config.game.maxPlayers.Value;
                            }
                            if (!string.IsNullOrEmpty(config.game.gameMode))
                            {
                                gameMode = config.game.gameMode;
                            }
                            if (!string.IsNullOrEmpty(config.game.mapName))
                            {
                                mapName = config.game.mapName;
                            }
                        }
                        
                        // Apply performance configuration
                        if (config.performance != null)
                        {
                            if (config.performance.targetFrameRate.HasValue)
                            {
                                // Applied after network.tickRate, so it overrides that value when
                                // both are sent.
                                tickRate = config.performance.targetFrameRate.Value;
                            }
                        }
                        
                        LogMessage("✅ Configuration loaded from API:");
                        LogMessage($"   Max Players: {maxPlayers}");
                        LogMessage($"   Tick Rate: {tickRate} Hz");
                        LogMessage($"   Game Mode: {gameMode}");
                        LogMessage($"   Map: {mapName}");
                        
                        // Apply the loaded tick rate to the running server loop
                        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
                        // StartServer has normally already run by now, so the repeating tick is
                        // cancelled and restarted at the new interval; 60 Hz gives 1/60 ≈ 0.0167
                        // s.
                        if (isRunning)
                        {
                            CancelInvoke(nameof(ServerTick));
                            InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
                        }
                    }
                    else
                    {
                        LogMessage("⚠️ API returned unsuccessful response, using defaults");
                    }
                }
                catch (Exception e)
                {
                    LogMessage($"⚠️ Failed to parse configuration from API: {e.Message}");
                    LogMessage("🔧 Using default configuration values");
                }
            }
            else
            {
                LogMessage($"⚠️ Failed to load configuration from API: {request.error}");
                LogMessage("🔧 Using default configuration values");
            }
        }
        
        // Register with master server after configuration is loaded
        StartCoroutine(RegisterWithMasterServer());
    }
    
    IEnumerator RegisterWithMasterServer()
    {
        string registerUrl = $"{masterServerUrl}/api/v1/servers/register";
        
        // Property names of this anonymous object become the JSON keys of the request body.
        var registrationData = new
        {
            id = serverId,
            name = $"SkaffaCity Server #{serverPort}", // Include port number in name
            ipAddress = serverIp, // Your server IP
            port = serverPort,
            maxPlayers = maxPlayers,
            gameMode = gameMode,
            region = "EU-West",
            gameVersion = "1.0.0"
        };
        
        string json = JsonConvert.SerializeObject(registrationData);
        
        // The empty form body is replaced by a raw UTF-8 upload handler and a JSON content type,
        // so the server receives JSON rather than form data.
        using (UnityWebRequest request = UnityWebRequest.PostWwwForm(registerUrl, ""))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            
            // Handle SSL certificate issues for Pterodactyl panels
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Successfully registered with master server");
                // Start ongoing heartbeat after successful registration
                StartCoroutine(SendHeartbeat());
            }
            else
            {
                LogMessage($"⚠️ Failed to register with master server: {request.error}");
            }
        }
    }
    
    IEnumerator SendHeartbeat()
    {
        // isRunning is checked before each 30-second wait, so stopping the server ends the loop at
        // the next check.
        while (isRunning)
        {
            yield return new WaitForSeconds(30); // Every 30 seconds
            
            string heartbeatUrl = $"{masterServerUrl}/api/v1/servers/heartbeat";
            
            var heartbeatData = new
            {
                serverId = serverId,
                currentPlayers = connectedPlayers.Count,
                status = "online",
                performance = new
                {
                    targetFrameRate = tickRate,
                    currentFrameRate = Time.realtimeSinceStartup // Using uptime as placeholder
                }
            };
            
            string json = JsonConvert.SerializeObject(heartbeatData);
            
            using (UnityWebRequest request = UnityWebRequest.PostWwwForm(heartbeatUrl, ""))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                
                // Handle SSL certificate issues for Pterodactyl panels
                if (masterServerUrl.StartsWith("https://"))
                {
                    request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
                }
                
                request.timeout = 5;
                
                yield return request.SendWebRequest();
                
                if (request.result != UnityWebRequest.Result.Success)
                {
                    LogMessage($"⚠️ Heartbeat failed: {request.error}");
                }
            }
        }
    }
    
    void StartServer()
    {
        try
        {
            // Start UDP server
            udpServer = new UdpClient(serverPort);
            // Set only after the socket bound. If the constructor throws, this is still false and
            // StopServer in the catch returns at once.
            isRunning = true;
            
            // Start receive thread
            receiveThread = new Thread(ReceivePackets);
            // As a background thread, it cannot keep the process alive on exit.
            receiveThread.IsBackground = true;
            receiveThread.Start();
            
            LogMessage($"✅ UDP Server started on port {serverPort}");
            
            // Registration with the master server follows once the configuration is loaded (LoadConfigFromAPI)
            
            // Start server loop
            InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
            
            // Start performance monitoring
            InvokeRepeating(nameof(LogServerStats), 5f, 30f);
        }
        catch (Exception e)
        {
            LogError($"Failed to start server: {e.Message}");
            // Releases whatever was started before the failure.
            StopServer();
        }
    }
    
    /// <summary>
    /// The queue is drained before the snapshot, so moves received since the last tick appear in
    /// this tick's broadcast. Timeouts are evaluated last.
    /// </summary>
    void ServerTick()
    {
        if (!isRunning) return;
        
        float currentTime = Time.realtimeSinceStartup;
        // Uses real time, so it is unaffected by Time.timeScale.
        float deltaTime = currentTime - lastTick;
        lastTick = currentTime;
        tickCount++;
        
        // Process received packets (thread-safe)
        ProcessPacketQueue();
        
        // Update game logic
        UpdateGameState(deltaTime);
        
        // Send world updates to players
        SendWorldUpdates();
        
        // Clean up disconnected players
        CleanupDisconnectedPlayers();
    }
    
    private void ProcessPacketQueue()
    {
        // The whole drain runs under the lock, so the receive thread waits to enqueue until it
        // ends. Packets are handled in arrival order.
        lock (packetQueueLock)
        {
            while (packetQueue.Count > 0)
            {
                var receivedPacket = packetQueue.Dequeue();
                ProcessIncomingPacket(receivedPacket.data, receivedPacket.endPoint);
                packetsReceived++;
            }
        }
    }
    
    /// <summary>
    /// Runs on the background thread and blocks in Receive. StopServer clears isRunning and closes
    /// the socket, which makes Receive throw. The catch then skips logging because isRunning is
    /// already false.
    /// </summary>
    void ReceivePackets()
    {
        try
        {
            while (isRunning)
            {
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);
                // Receive returns one whole datagram and overwrites clientEndPoint with the
                // sender's address and port.
                byte[] receivedData = udpServer.Receive(ref clientEndPoint);
                
                // Queue packet for main thread processing
                lock (packetQueueLock)
                {
                    packetQueue.Enqueue(new ReceivedPacket 
                    { 
                        data = receivedData, 
                        endPoint = clientEndPoint 
                    });
                }
            }
        }
        catch (Exception e)
        {
            if (isRunning)
                LogError($"Receive thread error: {e.Message}");
        }
    }

    
    /// <summary>
    /// Parse and handler exceptions are caught here, so one malformed packet is logged and the rest
    /// of the queue is still processed.
    /// </summary>
    void ProcessIncomingPacket(byte[] data, IPEndPoint clientEndPoint)
    {
        try
        {
            string json = System.Text.Encoding.UTF8.GetString(data);
            var packet = JsonConvert.DeserializeObject<GamePacket>(json);
            
            if (logPackets)
                LogMessage($"📦 Received: {packet.type} from {clientEndPoint}");
            
            // The sender's address-and-port text; handlers compare it with the key stored at join
            // to tie a playerId to one endpoint.
            string clientKey = clientEndPoint.ToString();
            
            // Matching is exact and case-sensitive; any other type is only logged.
            switch (packet.type)
            {
                case "PLAYER_JOIN":
                    HandlePlayerJoin(packet, clientEndPoint, clientKey);
                    break;
                    
                case "PLAYER_MOVE":
                    HandlePlayerMove(packet, clientKey);
                    break;
                    
                case "PLAYER_ACTION":
                    HandlePlayerAction(packet, clientKey);
                    break;
                    
                case "PING":
                    HandlePing(packet, clientEndPoint);
                    break;
                    
                case "PLAYER_LEAVE":
                    HandlePlayerLeave(packet, clientKey);
                    break;
                    
                case "CHAT_MESSAGE":
                    HandleChatMessage(packet, clientKey);
                    break;
                    
                default:
                    LogMessage($"Unknown packet type: {packet.type}");
                    break;
            }
        }
        catch (Exception e)
        {
            LogError($"Error processing packet: {e.Message}");
        }
    }
    
    void HandlePlayerJoin(GamePacket packet, IPEndPoint clientEndPoint, string clientKey)
    {
        // The count is checked before the id lookup, so at capacity even a rejoin from the same
        // endpoint is rejected.
        if (connectedPlayers.Count >= maxPlayers)
        {
            // Send rejection
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object>
                {
                    ["reason"] = "Server is full"
                }
            });
            return;
        }
        
        string playerId = packet.playerId;
        // Falls back to "Unknown" when data is null or the stored value is null.
        string username = packet.data?["username"]?.ToString() ?? "Unknown";
        
        // A connected player's id can only be taken over from the endpoint that player joined from
        if (connectedPlayers.TryGetValue(playerId, out var existing) && existing.clientKey != clientKey)
        {
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object>
                {
                    ["reason"] = "Player already connected"
                }
            });
            return;
        }
        
        // Create server player
        var serverPlayer = new ServerPlayer
        {
            playerId = playerId,
            username = username,
            endPoint = clientEndPoint,
            clientKey = clientKey,
            position = Vector3.zero,
            rotation = Vector3.zero,
            lastSeen = Time.realtimeSinceStartup,
            isConnected = true
        };
        
        // A rejoin from the same endpoint overwrites the entry, resetting position and rotation to
        // zero.
        connectedPlayers[playerId] = serverPlayer;
        
        LogMessage($"✅ Player joined: {username} ({playerId}) from {clientEndPoint}");
        
        // Send welcome packet
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "WELCOME",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["serverId"] = serverId,
                ["tickRate"] = tickRate,
                ["maxPlayers"] = maxPlayers,
                ["currentPlayers"] = connectedPlayers.Count,
                ["mapName"] = mapName,
                ["worldSize"] = new { x = worldSize.x, y = worldSize.y, z = worldSize.z }
            }
        });
        
        // Notify all players (the joiner learns it is connected)
        BroadcastToAll(new GamePacket
        {
            type = "PLAYER_JOINED",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["id"] = playerId,
                ["username"] = username,
                ["position"] = new { x = serverPlayer.position.x, y = serverPlayer.position.y, z = serverPlayer.position.z }
            }
        });
    }
    
    void HandlePlayerMove(GamePacket packet, string clientKey)
    {
        string playerId = packet.playerId;
        // Packets whose playerId is unknown or belongs to another endpoint are dropped silently.
        if (!connectedPlayers.ContainsKey(playerId) || connectedPlayers[playerId].clientKey != clientKey)
            return;
            
        var player = connectedPlayers[playerId];
        // Only join, move and action set lastSeen. A player who sends nothing but chat or pings is
        // timed out after 30 seconds.
        player.lastSeen = Time.realtimeSinceStartup;
        
        // Update player position and rotation
        if (packet.data != null)
        {
            if (packet.data.ContainsKey("position"))
            {
                // A position that is not a JSON object fails the cast and leaves the old position.
                // A missing axis gives a null token, which Convert.ToSingle turns into 0.
                var posData = packet.data["position"] as Newtonsoft.Json.Linq.JObject;
                if (posData != null)
                {
                    player.position = new Vector3(
                        Convert.ToSingle(posData["x"]),
                        Convert.ToSingle(posData["y"]),
                        Convert.ToSingle(posData["z"])
                    );
                }
            }
            
            if (packet.data.ContainsKey("rotation"))
            {
                var rotData = packet.data["rotation"] as Newtonsoft.Json.Linq.JObject;
                if (rotData != null)
                {
                    player.rotation = new Vector3(
                        Convert.ToSingle(rotData["x"]),
                        Convert.ToSingle(rotData["y"]),
                        Convert.ToSingle(rotData["z"])
                    );
                }
            }
        }
    }
    
    void HandlePlayerAction(GamePacket packet, string clientKey)
    {
        string playerId = packet.playerId;
        if (!connectedPlayers.ContainsKey(playerId) || connectedPlayers[playerId].clientKey != clientKey)
            return;
            
        var player = connectedPlayers[playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        
        // Broadcast action to other players
        BroadcastToOthers(playerId, packet);
    }
    
    void HandleChatMessage(GamePacket packet, string clientKey)
    {
        string playerId = packet.playerId;
        if (!connectedPlayers.ContainsKey(playerId) || connectedPlayers[playerId].clientKey != clientKey)
            return;
            
        var player = connectedPlayers[playerId];
        // An absent message key gives an empty string, and whitespace-only text is dropped before
        // broadcasting.
        string message = packet.data?.ContainsKey("message") == true ? packet.data["message"].ToString() : "";
        
        if (string.IsNullOrWhiteSpace(message))
            return;
            
        // Broadcast to all players
        BroadcastToAll(new GamePacket
        {
            type = "CHAT_MESSAGE",
            playerId = player.playerId,
            data = new Dictionary<string, object>
            {
                ["username"] = player.username,
                ["message"] = message,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }
        });
    }
    
    /// <summary>
    /// No membership check is made, so any sender gets a PONG carrying back its own data, for
    /// example a send time for measuring round trips.
    /// </summary>
    void HandlePing(GamePacket packet, IPEndPoint clientEndPoint)
    {
        // Respond to ping with pong
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "PONG",
            data = packet.data
        });
    }
    
    void HandlePlayerLeave(GamePacket packet, string clientKey)
    {
        string playerId = packet.playerId;
        // A leave counts only from the endpoint that owns the id. The entry is removed before the
        // broadcast, so the leaver gets no PLAYER_LEFT.
        if (connectedPlayers.ContainsKey(playerId) && connectedPlayers[playerId].clientKey == clientKey)
        {
            var player = connectedPlayers[playerId];
            connectedPlayers.Remove(playerId);
            
            LogMessage($"👋 Player left: {player.username} ({playerId})");
            
            // Notify other players
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    ["username"] = player.username
                }
            });
        }
    }
    
    void UpdateGameState(float deltaTime)
    {
        // Update game objects
        foreach (var gameObject in gameObjects.Values)
        {
        }
    }
    
    void SendWorldUpdates()
    {
        if (connectedPlayers.Count == 0)
            return;
            
        // Send world state to all players (optimize bandwidth)
        if (tickCount % Mathf.Max(1, (int)(tickRate / 10f)) != 0) // Only send every few ticks
            return;
            
        var updateData = new 
        {
            tick = tickCount,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            players = connectedPlayers.Values.Select(p => new 
            {
                playerId = p.playerId,
                username = p.username,
                position = new { x = p.position.x, y = p.position.y, z = p.position.z },
                rotation = new { x = p.rotation.x, y = p.rotation.y, z = p.rotation.z }
            }).ToArray()
        };
        
        BroadcastToAll(new GamePacket
        {
            type = "WORLD_UPDATE",
            data = updateData.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(updateData))
        });
    }
    
    void CleanupDisconnectedPlayers()
    {
        float currentTime = Time.realtimeSinceStartup;
        var disconnectedPlayers = new List<string>();
        
        // Ids are collected first because removing entries inside this foreach would invalidate
        // the enumerator.
        foreach (var kvp in connectedPlayers)
        {
            // A player is dropped once more than 30 seconds of real time pass since lastSeen.
            if (currentTime - kvp.Value.lastSeen > 30f) // 30 second timeout
            {
                disconnectedPlayers.Add(kvp.Key);
            }
        }
        
        foreach (var playerId in disconnectedPlayers)
        {
            var player = connectedPlayers[playerId];
            connectedPlayers.Remove(playerId);
            
            LogMessage($"⏰ Player timed out: {player.username} ({playerId})");
            
            // Notify other players
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    ["username"] = player.username,
                    ["reason"] = "timeout"
                }
            });
        }
    }
    
    void SendPacket(IPEndPoint endPoint, GamePacket packet)
    {
        try
        {
            // Each call serializes again, so a broadcast builds the JSON once per recipient.
            string json = JsonConvert.SerializeObject(packet);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
            udpServer.Send(data, data.Length, endPoint);
            // Counts only sends that did not throw. A failed send is logged and swallowed, so a
            // broadcast continues to the other players.
            packetsSent++;
            
            if (logPackets)
                LogMessage($"📤 Sent: {packet.type} to {endPoint}");
        }
        catch (Exception e)
        {
            LogError($"Error sending packet: {e.Message}");
        }
    }
    
    void BroadcastToAll(GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            SendPacket(player.endPoint, packet);
        }
    }
    
    void BroadcastToOthers(string excludePlayerId, GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            if (player.playerId != excludePlayerId)
            {
                SendPacket(player.endPoint, packet);
            }
        }
    }
    
    void LogServerStats()
    {
        float currentTime = Time.realtimeSinceStartup;
        float deltaTime = currentTime - lastStatsUpdate;
        
        // Counts since the last call divided by elapsed seconds; 300 packets over 30 s gives
        // 10.0/s. The first call, at 5 s, divides by the time since startup because
        // lastStatsUpdate starts at 0.
        float packetsReceivedPerSec = packetsReceived / deltaTime;
        float packetsSentPerSec = packetsSent / deltaTime;
        
        LogMessage($"📊 Server Stats - " +
                  $"Players: {connectedPlayers.Count}/{maxPlayers} | " +
                  $"Packets In: {packetsReceivedPerSec:F1}/s | " +
                  $"Packets Out: {packetsSentPerSec:F1}/s | " +
                  $"Tick: {tickCount} | " +
                  $"Uptime: {TimeSpan.FromSeconds(currentTime):hh\\:mm\\:ss}");
        
        packetsReceived = 0;
        packetsSent = 0;
        lastStatsUpdate = currentTime;
    }
    
    void StopServer()
    {
        // This guard makes repeated calls no-ops, such as OnDestroy after a pause or focus loss
        // has already stopped the server.
        if (!isRunning)
            return;
            
        LogMessage("🛑 Shutting down server...");
        isRunning = false;
        
        // Notify all players of shutdown
        BroadcastToAll(new GamePacket
        {
            type = "SERVER_SHUTDOWN",
            data = new Dictionary<string, object>
            {
                ["reason"] = "Server is shutting down"
            }
        });
        
        // Close network resources (closing the socket ends the blocking receive, so the thread can be joined)
        udpServer?.Close();
        udpServer?.Dispose();
        
        if (receiveThread != null && receiveThread.IsAlive)
        {
            // Waits at most one second for the receive thread to end.
            receiveThread.Join(1000);
        }
        
        // Unregister from master server
        StartCoroutine(UnregisterFromMasterServer());
        
        LogMessage("✅ Server stopped gracefully");
    }
    
    IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new
        {
            id = serverId,
            status = "offline"
        };
        
        string json = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
        
        // Posts the id with status offline to an internal path; the response is not checked.
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 5;
            
            yield return request.SendWebRequest();
        }
    }
    
    void OnDestroy()
    {
        StopServer();
    }
    
    void OnApplicationPause(bool pauseStatus)
    {
        // Pausing the application stops the server completely.
        if (pauseStatus)
        {
            StopServer();
        }
    }
    
    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus && headlessMode)
        {
            StopServer();
        }
    }
    
    void LogMessage(string message)
    {
        // Local time with milliseconds, e.g. [14:03:07.250], prefixed to every line.
        string logMsg = $"[{DateTime.Now:HH:mm:ss.fff}] [SERVER] {message}";
        Console.WriteLine(logMsg);
    }
    
    void LogError(string message)
    {
        string logMsg = $"[{DateTime.Now:HH:mm:ss.fff}] [SERVER ERROR] {message}";
        Console.WriteLine(logMsg);
    }
    
    // Public API for external monitoring
    public int GetPlayerCount() => connectedPlayers.Count;
    public float GetCurrentTickRate() => tickRate;
    /// <summary>
    /// A snapshot of current values; uptime is seconds since the application started.
    /// </summary>
    public ServerStatus GetServerStatus() => new ServerStatus
    {
        serverId = serverId,
        isRunning = isRunning,
        playerCount = connectedPlayers.Count,
        maxPlayers = maxPlayers,
        uptime = Time.realtimeSinceStartup,
        tickCount = tickCount,
        tickRate = tickRate,
        port = serverPort
    };
}

// Supporting classes
[System.Serializable]
public class ServerPlayer
{
    public string playerId;
    public string username;
    public IPEndPoint endPoint;
    /// <summary>
    /// The sender's address-and-port text at join; every later move, action, chat or leave must
    /// come from the same one.
    /// </summary>
    public string clientKey;
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// Real-time seconds since startup, compared with the 30-second timeout.
    /// </summary>
    public float lastSeen;
    public bool isConnected;
    public Dictionary<string, object> customData = new Dictionary<string, object>();
}

[System.Serializable]
public class ServerGameObject
{
    /// <summary>
    /// The key this object is stored under in the server's gameObjects map.
    /// </summary>
    public int objectId;
    public string objectType;
    public Vector3 position;
    public Vector3 rotation;
    public Dictionary<string, object> properties = new Dictionary<string, object>();
}

public class ReceivedPacket
{
    public byte[] data;
    public IPEndPoint endPoint;
}

[System.Serializable]
public class ServerStatus
{
    public string serverId;
    public bool isRunning;
    public int playerCount;
    public int maxPlayers;
    /// <summary>
    /// Seconds since application start, not since StartServer.
    /// </summary>
    public float uptime;
    public int tickCount;
    public float tickRate;
    public int port;
}

[System.Serializable]
public class ServerConfigResponse
{
    /// <summary>
    /// Must be true, with config present, for any setting to be applied.
    /// </summary>
    public bool success;
    public string message;
    public ServerConfig config;
}

[System.Serializable]
public class PerformanceConfig
{
    /// <summary>
    /// When present, it replaces tickRate and so overrides network.tickRate.
    /// </summary>
    public int? targetFrameRate;
    public bool? enablePerformanceLogging;
}
