/*
 * Drives a login/register panel and a game panel on top of SkaffaNetworkManager, switching between
 * them from its login-status event and filling text fields from its player-list and user-data
 * events. Button handlers call the manager with callbacks. The login, register, join-faction and
 * faction-list callbacks hand their UI work to UnityMainThreadDispatcher, which queues actions
 * under a lock and runs them in its Update. Dropdown entries are written as "id: name (count
 * leden)", and HandleJoinFaction reads the id back from the text before the first colon, so both
 * formats must change together.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

/// <summary>
/// Demo UI voor het testen van de netwerk functionaliteit
/// </summary>
public class NetworkUIDemo : MonoBehaviour
{
    [Header("Login UI")]
    [SerializeField] private TMP_InputField usernameField;
    [SerializeField] private TMP_InputField passwordField;
    [SerializeField] private Button loginButton;
    [SerializeField] private Button registerButton;
    [SerializeField] private GameObject loginPanel;
    
    [Header("Game UI")]
    [SerializeField] private GameObject gamePanel;
    [SerializeField] private TextMeshProUGUI userInfoText;
    [SerializeField] private TextMeshProUGUI balanceText;
    [SerializeField] private TextMeshProUGUI playersText;
    [SerializeField] private Button logoutButton;
    [SerializeField] private Button refreshButton;
    
    [Header("Faction UI")]
    [SerializeField] private TMP_Dropdown factionDropdown;
    [SerializeField] private Button joinFactionButton;
    
    /// <summary>
    /// Assigned only in Start, which is why OnDestroy checks it for null before unsubscribing.
    /// </summary>
    private SkaffaNetworkManager networkManager;
    
    /// <summary>
    /// Needs SkaffaNetworkManager.Instance to exist already. The three event subscriptions here are
    /// matched one for one in OnDestroy. The game panel stays hidden until OnLoginStatusChanged
    /// reports true.
    /// </summary>
    private void Start()
    {
        // Get network manager
        networkManager = SkaffaNetworkManager.Instance;
        
        // Setup button listeners
        SetupButtons();
        
        // Subscribe to events
        networkManager.OnLoginStatusChanged += HandleLoginStatusChanged;
        networkManager.OnPlayersUpdated += HandlePlayersUpdated;
        networkManager.OnUserDataUpdated += HandleUserDataUpdated;
        
        // Show login when starting
        loginPanel.SetActive(true);
        gamePanel.SetActive(false);
    }
    
    /// <summary>
    /// Removes exactly the handlers added in Start. If the component is destroyed before Start ran,
    /// networkManager is null and nothing is removed.
    /// </summary>
    private void OnDestroy()
    {
        // Unsubcribe from events
        if (networkManager != null)
        {
            networkManager.OnLoginStatusChanged -= HandleLoginStatusChanged;
            networkManager.OnPlayersUpdated -= HandlePlayersUpdated;
            networkManager.OnUserDataUpdated -= HandleUserDataUpdated;
        }
    }
    
    /// <summary>
    /// Listeners are added once here; calling this a second time would add duplicates, and each
    /// click would then run its handler twice.
    /// </summary>
    private void SetupButtons()
    {
        loginButton.onClick.AddListener(HandleLogin);
        registerButton.onClick.AddListener(HandleRegister);
        logoutButton.onClick.AddListener(HandleLogout);
        refreshButton.onClick.AddListener(HandleRefresh);
        joinFactionButton.onClick.AddListener(HandleJoinFaction);
    }
    
    private void HandleLogin()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        // Empty or null fields return before the button is disabled, so there is no button state
        // to restore.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Disable button while processing
        loginButton.interactable = false;
        // The label is found with GetComponentInChildren. The callback resets it to "Inloggen", so
        // both strings must stay in step.
        loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Inloggen...";
        
        // Login via network manager
        networkManager.Login(username, password, (success, userData) => {
            // All UI changes in the callback are deferred to the dispatcher's Update. The button
            // is re-enabled on both success and failure.
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                // Re-enable button
                loginButton.interactable = true;
                loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Inloggen";
                
                if (success && userData != null)
                {
                    Debug.Log($"Ingelogd als {userData.username}");
                    
                    // Register player after successful login
                    SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
                    // FindObjectOfType returns a single controller. If there is none, player
                    // registration is skipped but the faction list is still loaded.
                    if (playerController != null)
                    {
                        // The callback only logs. On failure the playerId argument is logged as it
                        // stands.
                        networkManager.RegisterPlayer(playerController, (registerSuccess, playerId) => {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Load faction list
                    LoadFactionData();
                }
                else
                {
                    // Show error message
                    Debug.LogError("Login mislukt");
                }
            });
        });
    }
    
    private void HandleRegister()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Generate email from username
        string email = username + "@players.example";
        
        // Disable button while processing
        registerButton.interactable = false;
        // Same flow as HandleLogin, but it calls RegisterUser with an email built from the
        // username plus a fixed domain suffix, and resets the label to "Registreren".
        registerButton.GetComponentInChildren<TextMeshProUGUI>().text = "Registreren...";
        
        // Register via network manager
        networkManager.RegisterUser(username, email, password, (success, userData) => {
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                // Re-enable button
                registerButton.interactable = true;
                registerButton.GetComponentInChildren<TextMeshProUGUI>().text = "Registreren";
                
                if (success && userData != null)
                {
                    Debug.Log($"Geregistreerd als {userData.username}");
                    
                    // Register player after successful registration
                    SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
                    if (playerController != null)
                    {
                        networkManager.RegisterPlayer(playerController, (registerSuccess, playerId) => {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Load faction list
                    LoadFactionData();
                }
                else
                {
                    // Show error message
                    Debug.LogError("Registratie mislukt");
                }
            });
        });
    }
    
    private void HandleLogout()
    {
        // Panels are not switched here; they change only when the manager raises
        // OnLoginStatusChanged.
        networkManager.Logout();
    }
    
    private void HandleRefresh()
    {
        // Get user profile
        networkManager.GetUserProfile((success, userData) => {
            if (success && userData != null)
            {
                Debug.Log($"Gebruikersprofiel bijgewerkt voor {userData.username}");
            }
        });
        
        // Get SKAFF balance
        networkManager.GetSkaffBalance((success, balance) => {
            if (success)
            {
                Debug.Log($"SKAFF balans bijgewerkt: {balance}");
            }
        });
        
        // Reload faction data
        LoadFactionData();
    }
    
    private void HandleJoinFaction()
    {
        // Get selected faction ID from dropdown
        if (factionDropdown.options.Count == 0 || factionDropdown.value < 0)
        {
            Debug.LogWarning("Geen facties beschikbaar");
            return;
        }
        
        int selectedIndex = factionDropdown.value;
        // Example: the entry "3: Miners (12 leden)" splits on ':' into "3" and the rest, and
        // int.Parse turns "3" into factionId 3.
        string selectedText = factionDropdown.options[selectedIndex].text;
        
        // Parse faction ID from selection (format: "1: The Mining Guild")
        int factionId = int.Parse(selectedText.Split(':')[0].Trim());
        
        // Join faction
        networkManager.JoinFaction(factionId, (success) => {
            // On success HandleRefresh runs again, which also rebuilds the dropdown with updated
            // member counts.
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                if (success)
                {
                    Debug.Log($"Lid geworden van factie {factionId}");
                    HandleRefresh(); // Refresh data to show changes
                }
                else
                {
                    Debug.LogError($"Kon niet bij factie {factionId} aansluiten");
                }
            });
        });
    }
    
    private void HandleLoginStatusChanged(bool isLoggedIn)
    {
        loginPanel.SetActive(!isLoggedIn);
        // The two panels are always set to opposite visibility.
        gamePanel.SetActive(isLoggedIn);
        
        if (isLoggedIn)
        {
            // Initial data load
            networkManager.GetSkaffBalance((success, balance) => {
                // Update will happen through the event
            });
        }
    }
    
    /// <summary>
    /// Rebuilds the whole text on each event: a header with the count, then one line per player.
    /// The position is formatted with F1, so (1.234, 0, -5.67) shows as "(1.2, 0.0, -5.7)".
    /// </summary>
    private void HandlePlayersUpdated(Dictionary<string, SkaffaNetworkManager.PlayerData> players)
    {
        // Update players list
        string playerList = $"Spelers online: {players.Count}\n\n";
        
        foreach (var player in players.Values)
        {
            Vector3 pos = player.GetPosition();
            playerList += $"{player.username} (Factie {player.factionId}) - Pos: ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})\n";
        }
        
        playersText.text = playerList;
    }
    
    private void HandleUserDataUpdated(SkaffaNetworkManager.UserData userData)
    {
        // A null userData is ignored, so the previous user and balance text stay on screen.
        if (userData != null)
        {
            userInfoText.text = $"Gebruiker: {userData.username}\nRole: {userData.role}";
            balanceText.text = $"SKAFF: {userData.skaff}";
        }
    }
    
    private void LoadFactionData()
    {
        // ClearOptions runs before AddOptions, so the dropdown shows only the latest list. Entries
        // follow the enumeration order of factions.Values, and the index in HandleJoinFaction
        // refers to that order.
        networkManager.GetFactions((factions) => {
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                // Clear dropdown
                factionDropdown.ClearOptions();
                
                // Add factions to dropdown
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                
                foreach (var faction in factions.Values)
                {
                    options.Add(new TMP_Dropdown.OptionData($"{faction.factionId}: {faction.name} ({faction.memberCount} leden)"));
                }
                
                factionDropdown.AddOptions(options);
            });
        });
    }
}

/// <summary>
/// Helper class to run code on Unity's main thread
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    /// <summary>
    /// Shared between callers of Enqueue and this object's Update. Every access takes a lock on the
    /// queue itself.
    /// </summary>
    private readonly Queue<System.Action> _executionQueue = new Queue<System.Action>();
    
    private static UnityMainThreadDispatcher _instance;
    
    /// <summary>
    /// Creates the dispatcher lazily on first use and keeps it across scene loads. Because this
    /// creates a GameObject, which is a Unity API call, the first call must come from the main
    /// thread.
    /// </summary>
    public static UnityMainThreadDispatcher Instance()
    {
        if (_instance == null)
        {
            GameObject obj = new GameObject("UnityMainThreadDispatcher");
            // AddComponent runs Awake at once, and Awake already sets _instance to this component.
            // This assignment stores the same reference.
            _instance = obj.AddComponent<UnityMainThreadDispatcher>();
            DontDestroyOnLoad(obj);
        }
        
        return _instance;
    }
    
    private void Awake()
    {
        // A dispatcher placed in the scene that wakes first becomes the instance. A later one
        // leaves _instance unchanged but still drains its own queue.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }
    
    private void Update()
    {
        lock (_executionQueue)
        {
            // Drains the whole queue each frame. The lock is reentrant on the same thread, so an
            // action that calls Enqueue adds work that runs in this same loop.
            while (_executionQueue.Count > 0)
            {
                _executionQueue.Dequeue().Invoke();
            }
        }
    }
    
    /// <summary>
    /// Queues an action to be executed on the main thread
    /// </summary>
    public void Enqueue(System.Action action)
    {
        lock (_executionQueue)
        {
            // Thread-safe through the shared lock. The action runs at the next Update, never
            // inside this call.
            _executionQueue.Enqueue(action);
        }
    }
}
