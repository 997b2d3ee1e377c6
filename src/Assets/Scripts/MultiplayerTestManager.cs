/*
 * A test screen for logging into a game server and spawning one local player. Start fills the
 * input fields with defaults, wires the three buttons and finds or creates the network manager
 * components. Connect sets the server URL and logs in; only a successful login callback sets
 * isConnected, which unlocks spawning and starts syncing. Spawning instantiates the prefab and
 * registers it with the server. Disconnect stops syncing and destroys the player. UpdateUI
 * re-derives button states from isConnected and localPlayer after each change, and Update polls
 * the player count every frame.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Networking;

/// <summary>
/// Multiplayer Test Manager voor het testen van de Skaffa-City game server integratie
/// </summary>
public class MultiplayerTestManager : MonoBehaviour
{
    [Header("UI References")]
    public TMP_InputField serverUrlInput;
    public TMP_InputField usernameInput;
    public TMP_InputField passwordInput;
    public Button connectButton;
    public Button disconnectButton;
    public Button spawnPlayerButton;
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI playerCountText;
    
    [Header("Player Settings")]
    public GameObject playerPrefab;
    /// <summary>
    /// If this is null or empty, the player spawns at the world origin.
    /// </summary>
    public Transform[] spawnPoints;
    
    [Header("Network Managers")]
    public NetworkManager networkManager;
    public SkaffaCityNetworkManager skaffaNetworkManager;
    public NetworkSyncManager networkSyncManager;
    
    /// <summary>
    /// This is true only after a successful login callback. It is false again after a failed login
    /// or a disconnect, and it gates spawning and the button states.
    /// </summary>
    private bool isConnected = false;
    /// <summary>
    /// This is the single spawned instance. While it is non-null a second spawn is refused, and
    /// disconnecting destroys it.
    /// </summary>
    private GameObject localPlayer;
    
    void Start()
    {
        InitializeUI();
        SetupNetworkManagers();
    }
    
    void InitializeUI()
    {
        // Set default values
        if (serverUrlInput != null)
            serverUrlInput.text = "http://localhost:8000";
            
        // The integer Range excludes its maximum, so names run from TestPlayer_1000 to
        // TestPlayer_9998.
        if (usernameInput != null)
            usernameInput.text = "TestPlayer_" + UnityEngine.Random.Range(1000, 9999);
            
        if (passwordInput != null)
            passwordInput.text = "testpassword";
        
        // Setup button listeners
        if (connectButton != null)
            connectButton.onClick.AddListener(ConnectToServer);
            
        if (disconnectButton != null)
            disconnectButton.onClick.AddListener(DisconnectFromServer);
            
        if (spawnPlayerButton != null)
            spawnPlayerButton.onClick.AddListener(SpawnLocalPlayer);
        
        // This runs once here so the buttons start in the disconnected state: connect enabled,
        // disconnect and spawn disabled.
        UpdateUI();
    }
    
    /// <summary>
    /// Each manager is resolved in three steps: the Inspector reference, then the first one found
    /// in the scene, then a new GameObject built to hold it.
    /// </summary>
    void SetupNetworkManagers()
    {
        // Zoek of maak NetworkManager
        if (networkManager == null)
            networkManager = FindObjectOfType<NetworkManager>();
            
        if (skaffaNetworkManager == null)
            skaffaNetworkManager = FindObjectOfType<SkaffaCityNetworkManager>();
            
        if (networkSyncManager == null)
            networkSyncManager = FindObjectOfType<NetworkSyncManager>();
        
        // Als managers niet bestaan, maak ze aan
        if (networkManager == null)
        {
            GameObject nmGO = new GameObject("NetworkManager");
            networkManager = nmGO.AddComponent<NetworkManager>();
            DontDestroyOnLoad(nmGO);
        }
        
        if (skaffaNetworkManager == null)
        {
            GameObject snmGO = new GameObject("SkaffaCityNetworkManager");
            skaffaNetworkManager = snmGO.AddComponent<SkaffaCityNetworkManager>();
            DontDestroyOnLoad(snmGO);
        }
        
        // Unlike the other two managers, this one is not passed to DontDestroyOnLoad, so it
        // belongs to the current scene.
        if (networkSyncManager == null)
        {
            GameObject nsmGO = new GameObject("NetworkSyncManager");
            networkSyncManager = nsmGO.AddComponent<NetworkSyncManager>();
        }
    }
    
    public void ConnectToServer()
    {
        // All three fields must be non-empty before anything is sent; otherwise a red message is
        // shown and nothing changes.
        if (string.IsNullOrEmpty(serverUrlInput.text) ||
            string.IsNullOrEmpty(usernameInput.text) ||
            string.IsNullOrEmpty(passwordInput.text))
        {
            UpdateStatus("Vul alle velden in!", Color.red);
            return;
        }
        
        UpdateStatus("Verbinding maken...", Color.yellow);
        
        // Stel server URL in
        if (networkManager != null)
            networkManager.SetServerUrl(serverUrlInput.text);
        
        // Login
        if (skaffaNetworkManager != null)
        {
            // UI state is updated only inside this callback, so the buttons keep their old states
            // until the login result arrives.
            skaffaNetworkManager.Login(usernameInput.text, passwordInput.text, (success, message) =>
            {
                if (success)
                {
                    isConnected = true;
                    UpdateStatus("Verbonden als " + usernameInput.text, Color.green);
                    
                    // Start network sync
                    if (networkSyncManager != null)
                        networkSyncManager.StartSyncing();
                }
                else
                {
                    isConnected = false;
                    UpdateStatus("Verbinding mislukt: " + message, Color.red);
                }
                
                UpdateUI();
            });
        }
    }
    
    /// <summary>
    /// Only local state is reset here; no call is made on skaffaNetworkManager.
    /// </summary>
    public void DisconnectFromServer()
    {
        isConnected = false;
        
        // Stop network sync
        if (networkSyncManager != null)
            networkSyncManager.StopSyncing();
        
        // Verwijder lokale speler
        if (localPlayer != null)
        {
            // The field is cleared right after destroying the player so UpdateUI can re-enable the
            // spawn button.
            DestroyImmediate(localPlayer);
            localPlayer = null;
        }
        
        UpdateStatus("Verbinding verbroken", Color.gray);
        UpdateUI();
    }
    
    public void SpawnLocalPlayer()
    {
        // The checks run in this order: connected, not already spawned, prefab set. Each failure
        // shows its own message and returns before anything is created.
        if (!isConnected)
        {
            UpdateStatus("Eerst verbinden met server!", Color.red);
            return;
        }
        
        if (localPlayer != null)
        {
            UpdateStatus("Speler al gespawned!", Color.yellow);
            return;
        }
        
        if (playerPrefab == null)
        {
            UpdateStatus("Geen player prefab ingesteld!", Color.red);
            return;
        }
        
        // Kies random spawn point
        Vector3 spawnPosition = Vector3.zero;
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            // The integer Range excludes its maximum, so with 3 points the index is 0, 1 or 2.
            Transform spawnPoint = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
            spawnPosition = spawnPoint.position;
        }
        
        // Spawn speler
        localPlayer = Instantiate(playerPrefab, spawnPosition, Quaternion.identity);
        
        // Configureer als lokale speler
        SkaffaTPSController playerController = localPlayer.GetComponent<SkaffaTPSController>();
        if (playerController != null)
        {
            // The same device identifier is sent as playerId during registration, so the
            // controller and the server record share one id.
            playerController.PlayerId = SystemInfo.deviceUniqueIdentifier;
            playerController.FactionId = "1";
        }
        
        // Registreer bij server
        if (skaffaNetworkManager != null)
        {
            string playerId = SystemInfo.deviceUniqueIdentifier;
            Vector3 position = localPlayer.transform.position;
            Vector3 rotation = localPlayer.transform.eulerAngles;
            // The player registers with fixed starting values: 100 health and faction 1, matching
            // the "1" set on the controller.
            float health = 100f;
            int factionId = 1;
            string username = usernameInput.text;
            
            skaffaNetworkManager.RegisterPlayer(playerId, position, rotation, health, factionId, username, (success, response) =>
            {
                if (success)
                {
                    UpdateStatus("Speler geregistreerd: " + response, Color.green);
                }
                else
                {
                    UpdateStatus("Registratie mislukt: " + response, Color.red);
                }
            });
        }
        
        // This line runs after RegisterPlayer returns. If the callback has already fired, this
        // message replaces the registration result in statusText.
        UpdateStatus("Lokale speler gespawned", Color.green);
        UpdateUI();
    }
    
    /// <summary>
    /// spawn is enabled only when connected and no player exists.
    /// </summary>
    void UpdateUI()
    {
        if (connectButton != null)
            connectButton.interactable = !isConnected;
            
        if (disconnectButton != null)
            disconnectButton.interactable = isConnected;
            
        if (spawnPlayerButton != null)
            spawnPlayerButton.interactable = isConnected && localPlayer == null;
    }
    
    void UpdateStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
        }
        
        Debug.Log($"[MultiplayerTest] {message}");
    }
    
    /// <summary>
    /// The count is read every frame from networkSyncManager, so it also refreshes while
    /// disconnected.
    /// </summary>
    void Update()
    {
        // Update player count
        if (playerCountText != null && networkSyncManager != null)
        {
            int playerCount = networkSyncManager.GetPlayerCount();
            playerCountText.text = $"Spelers online: {playerCount}";
        }
    }
}
