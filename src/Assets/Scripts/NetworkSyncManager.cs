/*
 * Keeps remote player objects in the scene in step with player data from the network. A coroutine
 * asks the UDP client for the player list at a fixed interval, and world updates arrive through a
 * static event. Each update is turned into key-value dictionaries and fed, one player at a time,
 * into a shared create-or-update path. Players missing from the update are then destroyed. The
 * activePlayers dictionary maps player IDs to their spawned objects and is the state every step
 * reads or changes. Each frame, remote players beyond a set distance from the local player are
 * deactivated, and StopSyncing and StartSyncing pause and resume the whole cycle, including the
 * event subscription.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Synchroniseert spelers met de backend server
/// </summary>
public class NetworkSyncManager : MonoBehaviour
{
    [Header("Sync Settings")]
    [Tooltip("Tijd tussen updates van alle spelerdata (in seconden)")]
    public float playerSyncInterval = 1.0f;
    
    [Tooltip("Prefab voor het aanmaken van andere spelers")]
    public GameObject playerPrefab;
    
    /// <summary>
    /// Compared against the straight-line distance in UpdatePlayersVisibility; any value of zero or
    /// below turns distance hiding off completely.
    /// </summary>
    [Tooltip("Maximum afstand waarbij spelers worden getoond (0 = geen limiet)")]
    public float maxViewDistance = 0;
    
    /// <summary>
    /// Updates carrying this ID are skipped, so the local player is never spawned as a remote copy;
    /// Awake overwrites it at startup.
    /// </summary>
    [Tooltip("Eigen speler ID")]
    [HideInInspector]
    public string localPlayerId = "";
    
    // Singleton
    private static NetworkSyncManager _instance;
    /// <summary>
    /// Lazy accessor that returns the stored instance or else searches the scene, and only if none
    /// exists creates a new GameObject with this component.
    /// </summary>
    public static NetworkSyncManager Instance {
        get {
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkSyncManager>();
                if (_instance == null)
                {
                    GameObject obj = new GameObject("NetworkSyncManager");
                    _instance = obj.AddComponent<NetworkSyncManager>();
                }
            }
            return _instance;
        }
    }
    
    // Interne state
    private Dictionary<string, GameObject> activePlayers = new Dictionary<string, GameObject>();
    private SkaffaCityNetworkManager networkManager;
    private Transform localPlayerTransform;
    /// <summary>
    /// Time.time of the last processed update; StartSyncing resets it to 0.
    /// </summary>
    private float lastSyncTime = 0;
    /// <summary>
    /// The first instance registers itself and survives scene loads, while any later duplicate
    /// destroys its own GameObject and returns before setting references or the player ID.
    /// </summary>
    private void Awake()
    {
        // Singleton pattern
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        // Initialize local player ID
        localPlayerId = SystemInfo.deviceUniqueIdentifier;
        
        // Get references
        networkManager = SkaffaCityNetworkManager.Instance;
        
        // Get local player
        localPlayerId = networkManager.GetCurrentPlayerId();
    }
    
    private void Start()
    {
        // Find local player transform
        SkaffaTPSController localPlayer = FindObjectOfType<SkaffaTPSController>();
        // Without a local transform, UpdatePlayersVisibility returns early, so distance hiding
        // stays off but syncing still runs.
        if (localPlayer != null)
        {
            localPlayerTransform = localPlayer.transform;
        }
        else
        {
            Debug.LogError("[NetworkSync] Lokale speler niet gevonden!");
        }
        
        // Start sync coroutine
        StartCoroutine(SyncPlayersCoroutine());
    }
    
    private void Update()
    {
        // Update remote player visibility based on distance
        UpdatePlayersVisibility();
    }
    
    private IEnumerator SyncPlayersCoroutine()
    {
        // Vraag de spelerlijst op via UDPGameClient
        (UDPGameClient.Instance ?? FindObjectOfType<UDPGameClient>()).RequestPlayerList();
        
        // Abonneer op UDP events
        UDPGameClient.OnWorldUpdateReceived += OnWorldUpdateReceived;
        
        // Runs until StopAllCoroutines in StopSyncing; the subscription above happens once per
        // coroutine start and StopSyncing removes it, so a stop followed by a start leaves one
        // handler.
        while (true)
        {
            // Periodieke sync
            UDPGameClient.Instance.RequestPlayerList();
            yield return new WaitForSeconds(playerSyncInterval);
        }
    }
    
    /// <summary>
    /// Converts each RemotePlayer into the dictionary shape ProcessPlayerData expects, writing
    /// position and rotation as JSON arrays so ParsePosition and ParseRotation can read them back.
    /// No health or factionId keys are sent, so a new player spawns with health 100 and faction 0,
    /// while an existing player keeps both.
    /// </summary>
    private void OnWorldUpdateReceived(List<RemotePlayer> players)
    {
        HashSet<string> activePlayerIds = new HashSet<string>();
        foreach (var player in players)
        {
            activePlayerIds.Add(player.playerId);
            ProcessPlayerData(player.playerId, new Dictionary<string, object>
            {
                { "position", JsonConvert.SerializeObject(new[] { player.position.x, player.position.y, player.position.z }) },
                { "rotation", JsonConvert.SerializeObject(new[] { player.rotation.x, player.rotation.y, player.rotation.z }) },
                { "username", player.username }
            });
        }
        // Any ID that is tracked but absent from this update is treated as gone; for example,
        // tracked {A, B} and update {A} destroys B.
        CleanupInactivePlayers(activePlayerIds);
        lastSyncTime = Time.time;
    }
    
    /// <summary>
    /// Reads a JSON text response whose players array holds objects with an id field, passing each
    /// object straight to ProcessPlayerData so it may carry health and factionId. A failure flag
    /// returns before any change, while an exception is logged and skips the remaining players and
    /// the cleanup.
    /// </summary>
    private void HandlePlayersResponse(bool success, string response)
    {
        if (!success)
        {
            Debug.LogError("[NetworkSync] Fout bij ophalen spelers: " + response);
            return;
        }
        
        try
        {
            // Parse response
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
            
            if (data == null || !data.ContainsKey("players"))
            {
                Debug.LogError("[NetworkSync] Ongeldige spelerdata ontvangen");
                return;
            }
            
            // Parse players
            List<Dictionary<string, object>> players = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data["players"].ToString());
            
            // Keep track of active players
            HashSet<string> activePlayerIds = new HashSet<string>();
            
            // Update/create player representations
            foreach (var player in players)
            {
                string playerId = player["id"].ToString();
                activePlayerIds.Add(playerId);
                
                ProcessPlayerData(playerId, player);
            }
            
            // Remove inactive players
            CleanupInactivePlayers(activePlayerIds);
            
            lastSyncTime = Time.time;
        }
        catch (Exception e)
        {
            Debug.LogError("[NetworkSync] Fout bij verwerken spelers: " + e.Message);
        }
    }
    
    /// <summary>
    /// Creates the object the first time an ID appears and moves it afterwards; only the yaw of the
    /// rotation is applied, so [10, 90, 5] becomes Quaternion.Euler(0, 90, 0).
    /// </summary>
    private void ProcessPlayerData(string playerId, Dictionary<string, object> playerData)
    {
        // Skip local player
        if (playerId == localPlayerId)
            return;
            
        // Parse position and rotation
        Vector3 position = ParsePosition(playerData);
        Vector3 rotation = ParseRotation(playerData);
        float health = ParseFloat(playerData, "health", 100);
        int factionId = ParseInt(playerData, "factionId", 0);
        string username = ParseString(playerData, "username", "Onbekend");
        
        // Check if player already exists
        if (!activePlayers.TryGetValue(playerId, out GameObject playerObj))
        {
            // Create new player
            if (playerPrefab != null)
            {
                // A missing or malformed position falls back to Vector3.zero, so such a player
                // spawns at the origin.
                playerObj = Instantiate(playerPrefab, position, Quaternion.Euler(0, rotation.y, 0));
                playerObj.name = "NetworkPlayer_" + username + "_" + playerId;
                
                // Add components
                NetworkPlayer networkPlayer = playerObj.GetComponent<NetworkPlayer>() ?? playerObj.AddComponent<NetworkPlayer>();
                networkPlayer.Initialize(playerId, username, factionId);
                
                // Set health
                Health healthComp = playerObj.GetComponent<Health>();
                if (healthComp != null)
                {
                    healthComp.SetHealthFromNetwork((int)health);
                }
                
                // Store reference
                activePlayers[playerId] = playerObj;
                
                Debug.Log($"[NetworkSync] Nieuwe speler toegevoegd: {username} (ID: {playerId})");
            }
            else
            {
                // Without a prefab nothing is stored, so the same ID is tried again, and this
                // error logged, on every update.
                Debug.LogError("[NetworkSync] Player prefab is niet ingesteld!");
            }
        }
        else
        {
            // Update existing player
            playerObj.transform.position = position;
            playerObj.transform.rotation = Quaternion.Euler(0, rotation.y, 0);
            
            // Update health (alleen als de update die meestuurt)
            Health healthComp = playerObj.GetComponent<Health>();
            // Health and faction are overwritten only when the update carries them, so defaults
            // never replace real values.
            if (healthComp != null && playerData.ContainsKey("health"))
            {
                healthComp.SetHealthFromNetwork((int)health);
            }
            
            // Update network player component
            NetworkPlayer networkPlayer = playerObj.GetComponent<NetworkPlayer>();
            if (networkPlayer != null)
            {
                if (playerData.ContainsKey("factionId")) networkPlayer.factionId = factionId;
                // The username is reassigned on every update and falls back to Onbekend when the
                // key is absent.
                networkPlayer.username = username;
            }
        }
    }
    
    private void CleanupInactivePlayers(HashSet<string> activePlayerIds)
    {
        // Find players to remove
        List<string> toRemove = new List<string>();
        
        // IDs are collected first because removing dictionary entries while enumerating the
        // dictionary would throw.
        foreach (var kvp in activePlayers)
        {
            if (!activePlayerIds.Contains(kvp.Key))
            {
                toRemove.Add(kvp.Key);
            }
        }
        
        // Remove inactive players
        foreach (string id in toRemove)
        {
            if (activePlayers.TryGetValue(id, out GameObject playerObj))
            {
                Debug.Log($"[NetworkSync] Speler verwijderd: {playerObj.name}");
                Destroy(playerObj);
                activePlayers.Remove(id);
            }
        }
    }
    
    private void UpdatePlayersVisibility()
    {
        if (localPlayerTransform == null || maxViewDistance <= 0)
            return;
            
        // Hidden players still have their transform moved in ProcessPlayerData, so they reappear
        // on the first frame they are back in range; with a limit of 50, a player at distance 60
        // is hidden.
        foreach (var kvp in activePlayers)
        {
            GameObject player = kvp.Value;
            float distance = Vector3.Distance(player.transform.position, localPlayerTransform.position);
            
            // Update visibility based on distance
            bool shouldBeVisible = distance <= maxViewDistance;
            if (player.activeSelf != shouldBeVisible)
            {
                player.SetActive(shouldBeVisible);
            }
        }
    }
    
    private Vector3 ParsePosition(Dictionary<string, object> data)
    {
        try
        {
            // The value is read back through ToString and parsed as a float array; a missing key,
            // bad JSON or fewer than three values all fall into the catch.
            float[] values = JsonConvert.DeserializeObject<float[]>(data["position"].ToString());
            return new Vector3(values[0], values[1], values[2]);
        }
        catch
        {
            return Vector3.zero;
        }
    }
    
    private Vector3 ParseRotation(Dictionary<string, object> data)
    {
        try
        {
            float[] values = JsonConvert.DeserializeObject<float[]>(data["rotation"].ToString());
            return new Vector3(values[0], values[1], values[2]);
        }
        catch
        {
            return Vector3.zero;
        }
    }
    
    private float ParseFloat(Dictionary<string, object> data, string key, float defaultValue)
    {
        // Convert.ToSingle accepts boxed numbers as well as numeric strings, and a value that
        // cannot convert returns the default instead of throwing.
        if (data.ContainsKey(key))
        {
            try
            {
                return Convert.ToSingle(data[key]);
            }
            catch
            {
                return defaultValue;
            }
        }
        
        return defaultValue;
    }
    
    private int ParseInt(Dictionary<string, object> data, string key, int defaultValue)
    {
        if (data.ContainsKey(key))
        {
            try
            {
                // Convert.ToInt32 rounds fractional numbers, so 2.6 becomes 3; failures return the
                // default.
                return Convert.ToInt32(data[key]);
            }
            catch
            {
                return defaultValue;
            }
        }
        
        return defaultValue;
    }
    
    private string ParseString(Dictionary<string, object> data, string key, string defaultValue)
    {
        if (data.ContainsKey(key))
        {
            // Any present value is turned into text, so a numeric entry such as 7 becomes "7".
            return data[key].ToString();
        }
        
        return defaultValue;
    }
    
    /// <summary>
    /// Krijg aantal verbonden spelers
    /// </summary>
    public int GetPlayerCount()
    {
        // Counts only remote players, since the local ID is never added.
        return activePlayers.Count;
    }
    
    /// <summary>
    /// Start synchronisatie
    /// </summary>
    public void StartSyncing()
    {
        // Restarts the coroutine only when the component is disabled, which StopSyncing causes, so
        // calling this while already running does not start a second loop.
        if (!enabled) StartCoroutine(SyncPlayersCoroutine()); // na StopSyncing opnieuw starten
        enabled = true;
        lastSyncTime = 0;
    }
    
    /// <summary>
    /// Stop synchronisatie en verwijder alle remote spelers
    /// </summary>
    public void StopSyncing()
    {
        enabled = false;
        // Stopping coroutines ends the request loop, Update no longer runs while enabled is false,
        // and unsubscribing keeps world updates from respawning players.
        StopAllCoroutines();
        UDPGameClient.OnWorldUpdateReceived -= OnWorldUpdateReceived;
        
        // Remove all remote players
        foreach (var playerObj in activePlayers.Values)
        {
            // Entries may refer to objects already destroyed elsewhere, which Unity reports as
            // null.
            if (playerObj != null)
            {
                Destroy(playerObj);
            }
        }
        
        activePlayers.Clear();
    }
}
