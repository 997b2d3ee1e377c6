/*
 * Talks to a master server over HTTP to list game servers, get one assigned and release it, and
 * hands the assigned address to a UDP client. Each public action starts a coroutine that sends a
 * bearer-token request and reports results through static events. The token is read from
 * NetworkManager at Start and again on every authentication success, which can chain a list
 * refresh into an automatic join. availableServers and currentServer keep the last list and the
 * joined server between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// Game Server Manager - Handelt communicatie met de master server voor game server toewijzing
/// </summary>
public class GameServerManager : MonoBehaviour
{
    /// <summary>
    /// Endpoints are built by plain concatenation of base URL, apiPrefix and route, so the base
    /// should not end in a slash and the prefix should start with one, or the path gets a double or
    /// missing slash.
    /// </summary>
    [Header("Master Server Settings")]
    [SerializeField] private string masterServerUrl = "https://masterserver.example:25566";
    [SerializeField] private string apiPrefix = "/api/v1";
    [SerializeField] private bool autoConnectOnLogin = true;

    [Header("Game Server Connection")]
    [SerializeField] private UDPGameClient udpGameClient;
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    
    /// <summary>
    /// A null or empty token makes the list and join coroutines raise OnError and stop, and makes
    /// leave return silently.
    /// </summary>
    private string authToken;
    /// <summary>
    /// Rebuilt only after a successful response whose status is success; a failed request leaves
    /// the previous entries in place.
    /// </summary>
    private List<GameServerInfo> availableServers = new List<GameServerInfo>();
    /// <summary>
    /// Null until a join succeeds and again after a leave; a join fills only its id, ip, port and
    /// name.
    /// </summary>
    private GameServerInfo currentServer;
    
    // Events
    public static event Action<List<GameServerInfo>> OnServersUpdated;
    /// <summary>
    /// Static events are shared by all instances, so a handler hears from any GameServerManager and
    /// stays attached until it is removed.
    /// </summary>
    public static event Action<GameServerInfo> OnServerJoined;
    public static event Action OnServerLeft;
    public static event Action<string> OnError;

    private void Start()
    {
        // Get singleton instances
        if (NetworkManager.Instance != null)
        {
            authToken = NetworkManager.Instance.GetAuthToken();
        }
        
        if (udpGameClient == null)
        {
            // Falls back to the first UDPGameClient found in the scene when none was assigned; the
            // field can still be null afterwards.
            udpGameClient = FindObjectOfType<UDPGameClient>();
        }

        // Subscribe to NetworkManager events
        NetworkManager.OnAuthenticationSuccess += OnAuthenticationSuccess;
        
        LogMessage("Game Server Manager geïnitialiseerd");
    }

    private void OnAuthenticationSuccess()
    {
        authToken = NetworkManager.Instance.GetAuthToken();
        if (autoConnectOnLogin)
        {
            StartCoroutine(RefreshServerListAndConnect());
        }
    }

    /// <summary>
    /// Haalt lijst van beschikbare game servers op
    /// </summary>
    public void RefreshServerList()
    {
        StartCoroutine(RefreshServerListCoroutine());
    }

    private IEnumerator RefreshServerListCoroutine()
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }

        LogMessage("Server lijst ophalen...");

        string url = masterServerUrl + apiPrefix + "/gameservers";

        using (UnityWebRequest request = UnityWebRequest.Get(url))
        {
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    GameServerListResponse response = JsonConvert.DeserializeObject<GameServerListResponse>(request.downloadHandler.text);
                    // Status must equal success exactly, case-sensitive; anything else, or a body
                    // that deserializes to null, reports response?.message, which may be empty.
                    if (response != null && response.status == "success")
                    {
                        // Clearing happens only after deserializing succeeded, so a malformed body
                        // keeps the old list; a missing data or servers field throws on the next
                        // line, after the clear, and is reported as a parse error.
                        availableServers.Clear();
                        
                        foreach (var serverData in response.data.servers)
                        {
                            GameServerInfo serverInfo = new GameServerInfo
                            {
                                id = serverData.id,
                                name = serverData.name,
                                ip = serverData.ip,
                                port = serverData.port,
                                playerCount = serverData.playerCount,
                                maxPlayers = serverData.maxPlayers,
                                status = serverData.status
                            };
                            availableServers.Add(serverInfo);
                        }

                        // Listeners receive the internal list itself, not a copy, unlike
                        // GetAvailableServers.
                        OnServersUpdated?.Invoke(availableServers);
                        LogMessage($"✅ {availableServers.Count} game servers gevonden");
                    }
                    else
                    {
                        OnError?.Invoke("Server response error: " + (response?.message));
                    }
                }
                catch (Exception e)
                {
                    OnError?.Invoke("JSON parse error: " + e.Message);
                    LogError("Server list parse error: " + e.Message);
                }
            }
            else
            {
                OnError?.Invoke("Failed to get server list: " + request.error);
                LogError("Server list request failed: " + request.error);
            }
        }
    }

    /// <summary>
    /// Join een specifieke game server
    /// </summary>
    public void JoinServer(string serverId)
    {
        StartCoroutine(JoinServerCoroutine(serverId));
    }

    /// <summary>
    /// Join automatisch de beste beschikbare server
    /// </summary>
    public void JoinBestServer()
    {
        StartCoroutine(JoinServerCoroutine(null));
    }

    private IEnumerator JoinServerCoroutine(string preferredServerId)
    {
        if (string.IsNullOrEmpty(authToken))
        {
            OnError?.Invoke("Geen authenticatie token beschikbaar");
            yield break;
        }

        LogMessage($"Game server joinen... (Preferred: {preferredServerId ?? "auto"})");

        string url = masterServerUrl + apiPrefix + "/gameservers/join";
        
        Dictionary<string, object> requestData = new Dictionary<string, object>();
        // With no preferred id the body is the empty JSON object {}, so the request carries no
        // preference.
        if (!string.IsNullOrEmpty(preferredServerId))
        {
            requestData["preferredServerId"] = preferredServerId;
        }
        
        string jsonData = JsonConvert.SerializeObject(requestData);

        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 10;

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    JoinServerResponse response = JsonConvert.DeserializeObject<JoinServerResponse>(request.downloadHandler.text);
                    if (response != null && response.status == "success")
                    {
                        // playerCount, maxPlayers and status keep their defaults, so on this
                        // object IsFull is true (0 >= 0) and IsAvailable is false.
                        currentServer = new GameServerInfo
                        {
                            id = response.data.serverId,
                            ip = response.data.serverAddress,
                            port = response.data.serverPort,
                            name = "Game Server " + response.data.serverId
                        };

                        LogMessage($"✅ Server toegewezen: {currentServer.ip}:{currentServer.port}");

                        // Connect to UDP game client
                        if (udpGameClient != null)
                        {
                            // OnServerJoined fires as soon as the ConnectToServer call returns.
                            udpGameClient.ConnectToServer(currentServer.ip, currentServer.port);
                            OnServerJoined?.Invoke(currentServer);
                        }
                        else
                        {
                            // currentServer stays set although no UDP connection was made, so
                            // IsConnectedToGameServer still returns false.
                            OnError?.Invoke("UDP Game Client niet gevonden");
                        }
                    }
                    else
                    {
                        OnError?.Invoke("Join server error: " + (response?.message));
                    }
                }
                catch (Exception e)
                {
                    OnError?.Invoke("JSON parse error: " + e.Message);
                    LogError("Join server parse error: " + e.Message);
                }
            }
            else
            {
                OnError?.Invoke("Failed to join server: " + request.error);
                LogError("Join server request failed: " + request.error);
            }
        }
    }

    /// <summary>
    /// Verlaat huidige game server
    /// </summary>
    public void LeaveServer()
    {
        StartCoroutine(LeaveServerCoroutine());
    }

    private IEnumerator LeaveServerCoroutine()
    {
        // Without a token nothing happens: the UDP link stays up, currentServer is kept and
        // OnServerLeft is not raised.
        if (string.IsNullOrEmpty(authToken))
        {
            yield break;
        }

        LogMessage("Game server verlaten...");

        // Disconnect from UDP client first
        if (udpGameClient != null)
        {
            // Disconnecting before the request drops the game link even if the master server
            // cannot be reached.
            udpGameClient.Disconnect();
        }

        string url = masterServerUrl + apiPrefix + "/gameservers/leave";

        using (UnityWebRequest request = new UnityWebRequest(url, "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(new byte[0]);
            request.downloadHandler = new DownloadHandlerBuffer();

            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("Authorization", "Bearer " + authToken);
            request.timeout = 5;

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Server succesvol verlaten");
            }
            else
            {
                LogError("Leave server request failed: " + request.error);
            }
        }

        // Local state is cleared and OnServerLeft raised whether or not the leave request
        // succeeded.
        currentServer = null;
        OnServerLeft?.Invoke();
    }

    private IEnumerator RefreshServerListAndConnect()
    {
        // Yielding an IEnumerator runs the refresh as a nested coroutine and resumes only after it
        // ends, including its early exit on a missing token.
        yield return RefreshServerListCoroutine();
        
        // Wait a moment for servers to be logged
        yield return new WaitForSeconds(1f);
        
        // After a failed refresh this count comes from the previous list, so an earlier non-empty
        // result can still lead to a join.
        if (availableServers.Count > 0)
        {
            // JoinBestServer starts its own coroutine; this one ends without waiting for the join.
            JoinBestServer();
        }
        else
        {
            OnError?.Invoke("Geen beschikbare game servers gevonden");
        }
    }

    /// <summary>
    /// Krijg lijst van beschikbare servers
    /// </summary>
    public List<GameServerInfo> GetAvailableServers()
    {
        // A shallow copy: callers can change the list without touching availableServers, but the
        // GameServerInfo objects are shared.
        return new List<GameServerInfo>(availableServers);
    }

    /// <summary>
    /// Krijg huidige server info
    /// </summary>
    public GameServerInfo GetCurrentServer()
    {
        return currentServer;
    }

    /// <summary>
    /// Check if connected to a game server
    /// </summary>
    public bool IsConnectedToGameServer()
    {
        // All three conditions must hold; a joined server with a missing or disconnected UDP
        // client counts as not connected.
        return currentServer != null && udpGameClient != null && udpGameClient.IsConnected();
    }

    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[GameServerManager] {message}");
        }
    }

    private void LogError(string error)
    {
        Debug.LogError($"[GameServerManager] {error}");
    }

    private void OnDestroy()
    {
        NetworkManager.OnAuthenticationSuccess -= OnAuthenticationSuccess;
        
        // A leave request is started only when fully connected, so a manager without a working UDP
        // link sends none.
        if (IsConnectedToGameServer())
        {
            LeaveServer();
        }
    }
}

// Data classes voor game server communicatie

[System.Serializable]
public class GameServerInfo
{
    public string id;
    public string name;
    public string ip;
    public int port;
    public int playerCount;
    public int maxPlayers;
    public string status;

    /// <summary>
    /// With maxPlayers 0 and playerCount 0 the server counts as full, since 0 &gt;= 0.
    /// </summary>
    public bool IsFull => playerCount >= maxPlayers;
    /// <summary>
    /// Status must equal running exactly; 3 of 10 players with status running is available, while
    /// 10 of 10 is not.
    /// </summary>
    public bool IsAvailable => status == "running" && !IsFull;
    /// <summary>
    /// Returns a fraction, not a percent: 30 of 40 players gives 0.75, and a maxPlayers of 0 gives
    /// 0 instead of a division by zero.
    /// </summary>
    public float LoadPercentage => maxPlayers > 0 ? (float)playerCount / maxPlayers : 0f;
}

/// <summary>
/// Newtonsoft maps JSON properties onto these public fields by name, ignoring case by default;
/// absent properties leave fields null or 0.
/// </summary>
[System.Serializable]
public class GameServerListResponse
{
    public string status;
    public string message;
    public GameServerListData data;
}

[System.Serializable]
public class GameServerListData
{
    public GameServerResponseInfo[] servers;
    public int totalServers;
    public int availableSlots;
}

[System.Serializable]
public class GameServerResponseInfo
{
    public string id;
    public string name;
    public string ip;
    public int port;
    public int playerCount;
    public int maxPlayers;
    public string status;
}

[System.Serializable]
public class JoinServerResponse
{
    public string status;
    public string message;
    public JoinServerData data;
}

[System.Serializable]
public class JoinServerData
{
    public string serverId;
    public string serverAddress;
    public int serverPort;
    public int queuePosition;
    public int estimatedWaitTime;
}
