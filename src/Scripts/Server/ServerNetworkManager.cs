/*
 * Registers this dedicated server with a master server over HTTP and keeps that registration
 * alive. Start finds the SkaffaCityServer, fills the server fields from environment variables,
 * then starts a loop that posts registration until the master answers with success. After that a
 * heartbeat loop begins and an "online" status is posted. The isRegistered flag drives both loops:
 * a heartbeat answered with 404 clears it, which ends heartbeats and restarts registration. Every
 * request is a JSON POST with a per-minute X-Server-Token header, and player join/leave events and
 * unregistration follow the same pattern.
 */
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// Manages server registration and heartbeat with the master server
/// Handles server identification, port binding, and status reporting
/// </summary>
public class ServerNetworkManager : MonoBehaviour
{
    [Header("Master Server Connection")]
    [SerializeField] private string masterServerUrl = "http://panel.example:25566";
    /// <summary>
    /// Seconds slept before each heartbeat, so the first one goes out one interval after
    /// registration succeeds.
    /// </summary>
    [SerializeField] private float heartbeatInterval = 30f;
    /// <summary>
    /// Seconds between failed registration attempts; the loop retries with no limit.
    /// </summary>
    [SerializeField] private float registrationRetryInterval = 5f;
    [SerializeField] private bool allowInsecureConnections = true;
    
    /// <summary>
    /// All five server info fields are overwritten by LoadServerConfiguration in Start, so values
    /// set in the Inspector do not survive.
    /// </summary>
    [Header("Server Info")]
    [SerializeField] private string serverId;
    [SerializeField] private int serverPort;
    [SerializeField] private int maxPlayers;
    [SerializeField] private string mapName;
    [SerializeField] private string gameMode;
    
    /// <summary>
    /// Set true only by a successful registration reply and false only by a heartbeat 404; it gates
    /// both the registration and the heartbeat loops.
    /// </summary>
    private bool isRegistered = false;
    /// <summary>
    /// Set by registration and heartbeat replies; IsConnectedToMaster combines it with
    /// isRegistered.
    /// </summary>
    private bool isConnectedToMaster = false;
    /// <summary>
    /// The handles are kept so each loop can be stopped before a new one starts, which leaves at
    /// most one of each running.
    /// </summary>
    private Coroutine heartbeatCoroutine;
    private Coroutine registrationCoroutine;
    private SkaffaCityServer gameServer;

    void Start()
    {
        // Without a SkaffaCityServer in the scene, configuration and registration never start.
        gameServer = FindObjectOfType<SkaffaCityServer>();
        if (gameServer == null)
        {
            LogError("SkaffaCityServer not found!");
            return;
        }

        LoadServerConfiguration();
        StartRegistration();
    }

    /// <summary>
    /// Reads each setting from an environment variable with a fallback. A missing SKAFFA_SERVER_ID
    /// yields an id built from the local clock's ticks, so each such start registers under a new
    /// id.
    /// </summary>
    private void LoadServerConfiguration()
    {
        // Load from environment variables or config
        serverId = System.Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID") ?? $"server-{System.DateTime.Now.Ticks}";
        
        string portEnv = System.Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT");
        // An unset, empty or non-integer value falls back to 7001; for example "7005" gives 7005
        // and "70a" gives 7001. The player limit below follows the same rule with 50.
        if (!string.IsNullOrEmpty(portEnv) && int.TryParse(portEnv, out int port))
        {
            serverPort = port;
        }
        else
        {
            serverPort = 7001; // Default game server port
        }
        
        string maxPlayersEnv = System.Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
        if (!string.IsNullOrEmpty(maxPlayersEnv) && int.TryParse(maxPlayersEnv, out int max))
        {
            maxPlayers = max;
        }
        else
        {
            maxPlayers = 50; // Default max players
        }
        
        // Load master server URL
        string masterUrl = System.Environment.GetEnvironmentVariable("MASTER_SERVER_URL");
        if (!string.IsNullOrEmpty(masterUrl))
        {
            masterServerUrl = masterUrl;
        }
        
        // Also try SKAFFA_MASTER_URL as fallback for Linux servers
        if (string.IsNullOrEmpty(masterServerUrl) || masterServerUrl == "http://panel.example:25566")
        {
            // SKAFFA_MASTER_URL is read only when the URL is still empty or still the serialized
            // default. MASTER_SERVER_URL therefore wins when both are set, and a URL edited in the
            // Inspector blocks this fallback.
            string skaffaMasterUrl = System.Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
            if (!string.IsNullOrEmpty(skaffaMasterUrl))
            {
                masterServerUrl = skaffaMasterUrl;
            }
        }

        // ?? replaces only null, so a MAP_NAME or GAME_MODE set to an empty string stays empty.
        mapName = System.Environment.GetEnvironmentVariable("MAP_NAME") ?? "SkaffaCity_Default";
        gameMode = System.Environment.GetEnvironmentVariable("GAME_MODE") ?? "default";

        LogMessage($"Server Configuration: ID={serverId}, Port={serverPort}, MaxPlayers={maxPlayers}");
        LogMessage($"Master Server URL: {masterServerUrl}");
    }

    /// <summary>
    /// Applied to each request just before sending. The certificate handler and User-Agent belong
    /// to a single request, so a new request that skips this call goes out without them.
    /// </summary>
    private void ConfigureWebRequest(UnityWebRequest request)
    {
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
        
        // Set user agent
        request.SetRequestHeader("User-Agent", "SkaffaCityServer/1.0");
    }

    /// <summary>
    /// Also called from the heartbeat path on a 404; stopping the old coroutine first keeps a
    /// single registration loop.
    /// </summary>
    private void StartRegistration()
    {
        if (registrationCoroutine != null)
        {
            StopCoroutine(registrationCoroutine);
        }
        registrationCoroutine = StartCoroutine(RegisterWithMasterServer());
    }

    /// <summary>
    /// Builds fresh data on each attempt so currentPlayers is current, and reports status
    /// "starting". Heartbeats and the "online" post begin only after the loop exits.
    /// </summary>
    private IEnumerator RegisterWithMasterServer()
    {
        while (!isRegistered)
        {
            LogMessage("🔄 Attempting to register with master server...");
            
            var registrationData = new ServerRegistrationData
            {
                serverId = serverId,
                serverPort = serverPort,
                maxPlayers = maxPlayers,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                mapName = mapName,
                gameMode = gameMode,
                status = "starting",
                version = Application.version,
                serverType = "dedicated",
                region = System.Environment.GetEnvironmentVariable("REGION") ?? "default"
            };

            // Waiting on the nested coroutine means isRegistered already reflects this attempt
            // when it is checked below.
            yield return StartCoroutine(SendRegistrationRequest(registrationData));

            if (!isRegistered)
            {
                LogMessage($"⏳ Registration failed, retrying in {registrationRetryInterval} seconds...");
                yield return new WaitForSeconds(registrationRetryInterval);
            }
        }

        LogMessage("✅ Successfully registered with master server");
        StartHeartbeat();
        
        // Update status to online
        yield return StartCoroutine(UpdateServerStatus("online"));
    }

    /// <summary>
    /// Succeeds only when the HTTP call succeeds and the body parses to success true; any other
    /// outcome leaves isRegistered false so the caller retries. Its 10 s timeout is double that of
    /// the other requests.
    /// </summary>
    private IEnumerator SendRegistrationRequest(ServerRegistrationData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/register", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 10;
            
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // A body of JSON null deserializes to null, which the null check treats as a
                    // failure with "Unknown error".
                    var response = JsonConvert.DeserializeObject<ServerRegistrationResponse>(request.downloadHandler.text);
                    if (response != null && response.success)
                    {
                        isRegistered = true;
                        isConnectedToMaster = true;
                        LogMessage($"✅ Registration successful: {response.message}");
                    }
                    else
                    {
                        LogError($"❌ Registration failed: {response?.message ?? "Unknown error"}");
                    }
                }
                catch (System.Exception e)
                {
                    LogError($"❌ Registration response parsing failed: {e.Message}");
                }
            }
            else
            {
                LogError($"❌ Registration request failed: {request.error} (Code: {request.responseCode})");
                // Only a transport or HTTP failure marks the master unreachable; a reply that
                // parses to success false leaves isConnectedToMaster unchanged.
                isConnectedToMaster = false;
            }
        }
    }

    private void StartHeartbeat()
    {
        if (heartbeatCoroutine != null)
        {
            StopCoroutine(heartbeatCoroutine);
        }
        heartbeatCoroutine = StartCoroutine(SendHeartbeat());
    }

    private IEnumerator SendHeartbeat()
    {
        while (isRegistered)
        {
            // The wait comes before the send, and the loop waits for each request to finish, so
            // the real period is the interval plus request time: with 30 s and a request that
            // times out, about 35 s.
            yield return new WaitForSeconds(heartbeatInterval);

            var heartbeatData = new ServerHeartbeatData
            {
                serverId = serverId,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                status = "online",
                uptime = Time.realtimeSinceStartup,
                cpuUsage = GetCPUUsage(),
                memoryUsage = GetMemoryUsage(),
                tickRate = gameServer != null ? gameServer.GetCurrentTickRate() : 20f
            };

            yield return StartCoroutine(SendHeartbeatRequest(heartbeatData));
        }
    }

    private IEnumerator SendHeartbeatRequest(ServerHeartbeatData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/heartbeat", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();

            // result is not Success for network errors and HTTP error codes alike, so responseCode
            // is what singles out a 404.
            if (request.result != UnityWebRequest.Result.Success)
            {
                isConnectedToMaster = false;
                LogError($"❌ Heartbeat failed: {request.error}");
                
                // If we get 404, server might not be registered anymore
                if (request.responseCode == 404)
                {
                    // A 404 clears registration, which ends the heartbeat loop after this pass,
                    // and restarts registration. Other failures only mark the master unreachable,
                    // and heartbeats continue.
                    isRegistered = false;
                    StartRegistration();
                }
            }
            else
            {
                isConnectedToMaster = true;
            }
        }
    }

    /// <summary>
    /// The status post's outcome is not examined, so a failure here does not change registration
    /// state.
    /// </summary>
    private IEnumerator UpdateServerStatus(string status)
    {
        var statusData = new { serverId = serverId, status = status };
        string jsonData = JsonConvert.SerializeObject(statusData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/status", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }
    }

    /// <summary>
    /// Each call starts its own coroutine, so several notifications can be in flight at once, and
    /// they are sent whether or not the server is registered.
    /// </summary>
    public void NotifyPlayerJoined(string playerId, string playerName)
    {
        StartCoroutine(SendPlayerNotification("join", playerId, playerName));
    }

    public void NotifyPlayerLeft(string playerId, string playerName)
    {
        StartCoroutine(SendPlayerNotification("leave", playerId, playerName));
    }

    private IEnumerator SendPlayerNotification(string action, string playerId, string playerName)
    {
        // The timestamp is UTC Unix milliseconds.
        var notification = new
        {
            serverId = serverId,
            action = action,
            playerId = playerId,
            playerName = playerName,
            timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        string jsonData = JsonConvert.SerializeObject(notification);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/player-event", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }
    }

    /// <summary>
    /// The token is Base64 of serverId:secret:minute, where the minute is Unix milliseconds divided
    /// by 60000 (120000 ms gives 2), so it changes once a minute. The secret falls back to a fixed
    /// value when SERVER_SECRET is unset.
    /// </summary>
    private string GenerateServerToken()
    {
        string secret = System.Environment.GetEnvironmentVariable("SERVER_SECRET") ?? "default-secret";
        string timestamp = (System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60000).ToString();
        string data = $"{serverId}:{secret}:{timestamp}";
        
        return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
    }

    private float GetCPUUsage()
    {
        return Random.Range(10f, 80f);
    }

    /// <summary>
    /// Counts only the managed heap, read from GC.GetTotalMemory without forcing a collection, and
    /// converts bytes to MB: 52428800 bytes gives 50.
    /// </summary>
    private float GetMemoryUsage()
    {
        // Get memory usage in MB
        return (float)(System.GC.GetTotalMemory(false) / 1024.0 / 1024.0);
    }

    /// <summary>
    /// Only a registered server posts an unregister request when this component is destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (isRegistered)
        {
            StartCoroutine(UnregisterFromMasterServer());
        }
    }

    private IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new { serverId = serverId, status = "offline" };
        string jsonData = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;
            
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }

        LogMessage("🛑 Unregistered from master server");
    }

    // Public method to check if connected  
    public bool IsConnectedToMaster()
    {
        // True only when registered and the last registration or heartbeat call reached the
        // master; a failed heartbeat makes this false while IsRegistered stays true.
        return isConnectedToMaster && isRegistered;
    }

    public bool IsRegistered()
    {
        return isRegistered;
    }

    /// <summary>
    /// Writes to standard output through Console rather than Unity's Debug log, stamped with local
    /// time to the millisecond; LogError adds a marker on the same stream.
    /// </summary>
    private void LogMessage(string message)
    {
        string timestamp = System.DateTime.Now.ToString("HH:mm:ss.fff");
        System.Console.WriteLine($"[{timestamp}] [SERVER_NET] {message}");
    }

    private void LogError(string message)
    {
        string timestamp = System.DateTime.Now.ToString("HH:mm:ss.fff");
        System.Console.WriteLine($"[{timestamp}] [SERVER_NET] ❌ {message}");
    }
}

// Data structures for master server communication
[System.Serializable]
public class ServerRegistrationData
{
    /// <summary>
    /// Newtonsoft serializes these public fields under their own names, so renaming a field changes
    /// the JSON key the master receives.
    /// </summary>
    public string serverId;
    public int serverPort;
    public int maxPlayers;
    public int currentPlayers;
    public string mapName;
    public string gameMode;
    public string status;
    public string version;
    public string serverType;
    public string region;
}

[System.Serializable]
public class ServerHeartbeatData
{
    public string serverId;
    public int currentPlayers;
    public string status;
    /// <summary>
    /// Seconds since the application started, taken from Time.realtimeSinceStartup.
    /// </summary>
    public float uptime;
    public float cpuUsage;
    public float memoryUsage;
    public float tickRate;
}

[System.Serializable]
public class ServerRegistrationResponse
{
    /// <summary>
    /// Registration counts only when this parses as true; a reply without the field leaves it
    /// false.
    /// </summary>
    public bool success;
    public string message;
    public string serverId;
}
