/*
 * Drives the game's front-end menu. It switches between the login, register, main, options and
 * server-list panels, sends login and registration requests to an auth backend, and stores audio
 * and graphics settings in PlayerPrefs. It also connects to a UDP game server before loading the
 * city scene. Start applies saved settings, restores a saved login or shows the login form, fills
 * the dropdowns, and only then wires the button and slider listeners. Each network wait is a
 * coroutine that polls flags or connection state every frame and gives up after ten seconds of
 * frame time. Every panel switch hides all panels first, so at most one assigned panel is visible
 * at a time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.Text;
using TMPro;

/// <summary>
/// The inspector references below may be left unassigned; the methods null-check the fields they
/// touch, so a missing control disables that feature instead of throwing.
/// </summary>
public class MainMenuManager : MonoBehaviour
{
    [Header("Menu Panels")]
    public GameObject mainMenuPanel;
    public GameObject loginPanel;
    public GameObject registerPanel;
    public GameObject optionsPanel;
    public GameObject serverListPanel;

    [Header("Login UI")]
    public TMP_InputField loginUsernameField;
    public TMP_InputField loginPasswordField;
    public Button loginButton;
    public Button showRegisterButton;
    public TextMeshProUGUI loginStatusText;

    [Header("Register UI")]
    public TMP_InputField registerUsernameField;
    public TMP_InputField registerPasswordField;
    public TMP_InputField registerEmailField;
    public TMP_InputField registerConfirmPasswordField;
    public Button registerButton;
    public Button showLoginButton;
    public TextMeshProUGUI registerStatusText;


    [Header("Server List UI")]
    public Button refreshServerListButton;
    public Transform serverListContent;
    public GameObject serverListItemPrefab;
    public TextMeshProUGUI serverListStatusText;

    [Header("Main Menu UI")]
    public Button playButton;
    public Button optionsButton;
    public Button quitButton;
    public TextMeshProUGUI welcomeText;

    [Header("Options UI")]
    public Slider masterVolumeSlider;
    public Slider musicVolumeSlider;
    public Slider sfxVolumeSlider;
    public TMP_Dropdown qualityDropdown;
    public TMP_Dropdown resolutionDropdown;
    public Toggle fullscreenToggle;
    public Button applySettingsButton;
    public Button backToMenuButton;

    /// <summary>
    /// Scene loaded by WaitForConnectionAndLoadScene once the UDP client reports a connection.
    /// </summary>
    public string skaffaCitySceneName = "SkaffaCity";

    [Header("Scene Management")]
    public string gameSceneName = "GameScene";

    [Header("Server List")]
    public string serverListUrl = "https://api.gameservers.example/api/v1/servers/discover";

    /// <summary>
    /// Session state is set either from PlayerPrefs at startup or by a successful LoginCoroutine;
    /// isLoggedIn gates StartGame and the welcome text.
    /// </summary>
    private string currentUsername = "";
    private string currentPlayerId = "";
    private bool isLoggedIn = false;

    private AudioSource audioSource;

    void Start()
    {
        // Opgeslagen instellingen eerst toepassen, zodat de dropdowns ze tonen
        LoadSettings();
        InitializeMainMenu();
        // Listeners are attached once here; UnityEvent.AddListener does not remove duplicates, so
        // running this again would make every button fire its handler twice.
        SetupUICallbacks();
    }

    void InitializeMainMenu()
    {
        // Reuses an existing AudioSource or adds one, so the object carries one from here on.
        audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        // Both keys must exist for the user to count as logged in; this path makes no network call
        // and does not look at the stored AuthToken.
        if (PlayerPrefs.HasKey("SavedUsername") && PlayerPrefs.HasKey("SavedPlayerId"))
        {
            currentUsername = PlayerPrefs.GetString("SavedUsername");
            currentPlayerId = PlayerPrefs.GetString("SavedPlayerId");
            isLoggedIn = true;
            ShowMainMenu();
        }
        else
        {
            ShowLoginPanel();
        }

        SetupResolutionDropdown();
        SetupQualityDropdown();
    }

    void SetupUICallbacks()
    {
        // Login Panel
        if (loginButton != null)
        {
            loginButton.onClick.AddListener(AttemptLogin);
        }
        if (showRegisterButton != null)
        {
            showRegisterButton.onClick.AddListener(ShowRegisterPanel);
        }

        // Register Panel
        if (registerButton != null)
        {
            registerButton.onClick.AddListener(AttemptRegister);
        }
        if (showLoginButton != null)
        {
            showLoginButton.onClick.AddListener(ShowLoginPanel);
        }


        // Server List Panel
        if (refreshServerListButton != null)
        {
            refreshServerListButton.onClick.AddListener(RequestServerList);
        }

        // Main Menu Panel
        if (playButton != null)
        {
            playButton.onClick.AddListener(StartGame);

        }
        if (optionsButton != null)
        {
            optionsButton.onClick.AddListener(ShowOptionsPanel);
        }
        if (quitButton != null)
        {
            quitButton.onClick.AddListener(QuitGame);
        }

        // Options Panel
        if (applySettingsButton != null)
        {
            applySettingsButton.onClick.AddListener(ApplySettings);
        }
        if (backToMenuButton != null)
        {
            backToMenuButton.onClick.AddListener(ShowMainMenu);
        }

        // Volume sliders
        if (masterVolumeSlider != null)
        {
            masterVolumeSlider.onValueChanged.AddListener(OnMasterVolumeChanged);
        }
        if (musicVolumeSlider != null)
        {
            musicVolumeSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
        }
        if (sfxVolumeSlider != null)
        {
            sfxVolumeSlider.onValueChanged.AddListener(OnSFXVolumeChanged);
        }
    }

    /// <summary>
    /// Also clears both login fields and the status text, so returning from registration or a
    /// failed attempt shows an empty form.
    /// </summary>
    public void ShowLoginPanel()
    {
        HideAllPanels();
        if (loginPanel != null)
        {
            loginPanel.SetActive(true);
            ClearLoginFields();
        }
    }

    public void ShowRegisterPanel()
    {
        HideAllPanels();
        if (registerPanel != null)
        {
            registerPanel.SetActive(true);
            ClearRegisterFields();
        }
    }

    /// <summary>
    /// The welcome text is rewritten only while logged in; otherwise it keeps whatever text it
    /// already had.
    /// </summary>
    public void ShowMainMenu()
    {
        HideAllPanels();
        if (mainMenuPanel != null)
        {
            mainMenuPanel.SetActive(true);
            if (welcomeText != null && isLoggedIn)
            {
                welcomeText.text = $"Welcome back, {currentUsername}!";
            }
        }
    }

    /// <summary>
    /// Sliders are reloaded from PlayerPrefs on every open, so moves that were never applied are
    /// discarded. A changed master value also fires OnMasterVolumeChanged, which puts
    /// AudioListener.volume back to the saved level.
    /// </summary>
    public void ShowOptionsPanel()
    {
        HideAllPanels();
        if (optionsPanel != null)
        {
            optionsPanel.SetActive(true);
            LoadCurrentSettings();
        }
    }

    /// <summary>
    /// Opening the list always starts a fresh fetch.
    /// </summary>
    public void ShowServerListPanel()
    {
        HideAllPanels();
        if (serverListPanel != null)
        {
            serverListPanel.SetActive(true);
            RequestServerList();
        }
    }

    void HideAllPanels()
    {
        if (loginPanel != null) loginPanel.SetActive(false);
        if (registerPanel != null) registerPanel.SetActive(false);
        if (mainMenuPanel != null) mainMenuPanel.SetActive(false);
        if (optionsPanel != null) optionsPanel.SetActive(false);
        if (serverListPanel != null) serverListPanel.SetActive(false);
    }

    /// <summary>
    /// The username is trimmed but the password is sent exactly as typed, so leading or trailing
    /// spaces in a password count. The button stays disabled until LoginCoroutine finishes, which
    /// prevents overlapping login requests.
    /// </summary>
    void AttemptLogin()
    {
        if (loginUsernameField == null || loginPasswordField == null) return;

        string username = loginUsernameField.text.Trim();
        string password = loginPasswordField.text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            UpdateLoginStatus("Please fill in all fields", Color.red);
            return;
        }

        UpdateLoginStatus("Logging in...", Color.yellow);
        if (loginButton != null) loginButton.interactable = false;

        StartCoroutine(LoginCoroutine(username, password));
    }

    /// <summary>
    /// The NetworkManager callback stores the session and records the outcome in the captured
    /// locals loginSuccess and errorMessage. This coroutine polls those locals each frame and does
    /// the final UI work after the loop.
    /// </summary>
    IEnumerator LoginCoroutine(string username, string password)
    {
        bool loginSuccess = false;
        string errorMessage = "";

        var loginData = new { username = username, password = password };
        
        // The anonymous object is sent with username and password properties. The callback gets a
        // success flag and a response string, which holds the error text when success is false.
        NetworkManager.Instance.Post("/auth/login", loginData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    // A null or empty body, or a success reply with no player object, makes the
                    // call or the member access below throw. The catch turns any such exception
                    // into a parse-failure message.
                    LoginResponse login = JsonConvert.DeserializeObject<LoginResponse>(response);
                    if (login.success)
                    {
                        // Sla gebruiker lokaal op
                        currentUsername = login.player.username;
                        currentPlayerId = login.player.id.ToString();
                        // These keys are what InitializeMainMenu checks on the next launch to skip
                        // the login panel.
                        PlayerPrefs.SetString("SavedUsername", currentUsername);
                        PlayerPrefs.SetString("SavedPlayerId", currentPlayerId);
                        PlayerPrefs.SetString("AuthToken", login.token);
                        PlayerPrefs.Save();

                        // Maak PlayerProfile en sla deze op in GameManager
                        PlayerProfile profile = new PlayerProfile {
                            level = login.player.level,
                            xp = 0,
                            username = login.player.username
                        };

                        // GameManager receives the id, name and token plus a profile whose level
                        // comes from the reply and whose xp starts at 0.
                        GameManager.SetPlayerInfo(currentPlayerId, currentUsername, login.token, profile);

                        isLoggedIn = true;
                        loginSuccess = true;
                    }
                    else
                    {
                        errorMessage = string.IsNullOrEmpty(login.message) ? "Login failed" : login.message;
                    }
                }
                catch (System.Exception e)
                {
                    errorMessage = "Failed to parse login response: " + e.Message;
                }
            }
            else
            {
                // On transport failure the response text becomes the message. If that text is
                // empty, the loop below keeps waiting and the attempt ends as "Login timeout".
                errorMessage = response;
            }
        });

        // Wait for response
        float timeout = 10f;
        // elapsed sums Time.deltaTime, so the limit is ten seconds of scaled game time (about 600
        // frames at 60 fps) and never runs out while Time.timeScale is 0.
        float elapsed = 0f;
        // The loop ends on success, on any non-empty error, or on timeout, whichever comes first.
        while (!loginSuccess && string.IsNullOrEmpty(errorMessage) && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        // The button is re-enabled before branching so the user can retry after a failure.
        if (loginButton != null) loginButton.interactable = true;

        if (loginSuccess)
        {
            UpdateLoginStatus("Login successful!", Color.green);
            // The one-second pause lets the success message be read before ShowMainMenu hides the
            // login panel.
            yield return new WaitForSeconds(1f);
            
            ShowMainMenu();
        }
        else
        {
            UpdateLoginStatus(string.IsNullOrEmpty(errorMessage) ? "Login timeout" : errorMessage, Color.red);
        }
    }

    /// <summary>
    /// Checks run in order (empty fields, mismatch, length, email) and only the first failing one
    /// is reported. For example, "abc" typed in both password boxes passes the match check and
    /// stops at the length check.
    /// </summary>
    void AttemptRegister()
    {
        if (registerUsernameField == null || registerPasswordField == null ||
            registerEmailField == null || registerConfirmPasswordField == null) return;

        string username = registerUsernameField.text.Trim();
        string password = registerPasswordField.text;
        string email = registerEmailField.text.Trim();
        string confirmPassword = registerConfirmPasswordField.text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) ||
            string.IsNullOrEmpty(email) || string.IsNullOrEmpty(confirmPassword))
        {
            UpdateRegisterStatus("Please fill in all fields", Color.red);
            return;
        }

        if (password != confirmPassword)
        {
            UpdateRegisterStatus("Passwords do not match", Color.red);
            return;
        }

        // Length counts UTF-16 characters, so six characters here means six string chars.
        if (password.Length < 6)
        {
            UpdateRegisterStatus("Password must be at least 6 characters", Color.red);
            return;
        }

        if (!IsValidEmail(email))
        {
            UpdateRegisterStatus("Please enter a valid email address", Color.red);
            return;
        }

        UpdateRegisterStatus("Creating account...", Color.yellow);
        if (registerButton != null) registerButton.interactable = false;

        StartCoroutine(RegisterCoroutine(username, password, email));
    }

    /// <summary>
    /// Same poll-and-timeout pattern as LoginCoroutine. A successful registration stores nothing
    /// locally, and the user must log in afterwards.
    /// </summary>
    IEnumerator RegisterCoroutine(string username, string password, string email)
    {
        bool registerSuccess = false;
        string errorMessage = "";

        var registerData = new
        {
            username = username,
            password = password,
            email = email
        };

        NetworkManager.Instance.Post("/auth/register", registerData, (success, response) =>
        {
            if (success)
            {
                try
                {
                    RegisterResponse register = JsonConvert.DeserializeObject<RegisterResponse>(response);
                    if (register.success)
                    {
                        registerSuccess = true;
                    }
                    else
                    {
                        errorMessage = string.IsNullOrEmpty(register.message) ? "Registration failed" : register.message;
                    }
                }
                catch (System.Exception e)
                {
                    errorMessage = "Failed to parse register response: " + e.Message;
                }
            }
            else
            {
                // An empty failure text again falls through to the timeout and shows "Registration
                // timeout".
                errorMessage = response;
            }
        });

        // Wait for response
        float timeout = 10f;
        float elapsed = 0f;
        while (!registerSuccess && string.IsNullOrEmpty(errorMessage) && elapsed < timeout)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }

        if (registerButton != null) registerButton.interactable = true;

        if (registerSuccess)
        {
            UpdateRegisterStatus("Account created successfully! Please log in.", Color.green);
            // Two seconds let the confirmation be read; ShowLoginPanel then hides this panel and
            // clears the login form.
            yield return new WaitForSeconds(2f);
            ShowLoginPanel();
        }
        else
        {
            UpdateRegisterStatus(string.IsNullOrEmpty(errorMessage) ? "Registration timeout" : errorMessage, Color.red);
        }
    }

    /// <summary>
    /// Options come from a fixed list, not from the display. The current size is formatted the same
    /// way, so 1366 by 768 gives "1366x768" and selects index 3. A size not in the list leaves the
    /// dropdown's value untouched.
    /// </summary>
    void SetupResolutionDropdown()
    {
        if (resolutionDropdown == null) return;

        resolutionDropdown.ClearOptions();
        var resolutions = new List<string>
        {
            "1920x1080", "1680x1050", "1600x900", "1366x768", "1280x720", "1024x768"
        };
        resolutionDropdown.AddOptions(resolutions);

        // Set current resolution
        string currentRes = Screen.width + "x" + Screen.height;
        int index = resolutions.FindIndex(r => r == currentRes);
        if (index >= 0) resolutionDropdown.value = index;
    }

    /// <summary>
    /// QualitySettings.names is ordered by level index, so a dropdown index equals a quality level,
    /// and ApplySettings relies on this when it passes the value straight to SetQualityLevel.
    /// </summary>
    void SetupQualityDropdown()
    {
        if (qualityDropdown == null) return;

        qualityDropdown.ClearOptions();
        string[] qualityNames = QualitySettings.names;
        qualityDropdown.AddOptions(new List<string>(qualityNames));
        qualityDropdown.value = QualitySettings.GetQualityLevel();
    }

    /// <summary>
    /// Only the volumes and the fullscreen toggle are refreshed; the resolution and quality
    /// dropdowns keep their startup values or the last choice.
    /// </summary>
    void LoadCurrentSettings()
    {
        // Load volume settings
        if (masterVolumeSlider != null)
            masterVolumeSlider.value = PlayerPrefs.GetFloat("MasterVolume", 1f);
        if (musicVolumeSlider != null)
            musicVolumeSlider.value = PlayerPrefs.GetFloat("MusicVolume", 1f);
        if (sfxVolumeSlider != null)
            sfxVolumeSlider.value = PlayerPrefs.GetFloat("SFXVolume", 1f);

        // Load graphics settings
        if (fullscreenToggle != null)
            fullscreenToggle.isOn = Screen.fullScreen;
    }

    /// <summary>
    /// The default of 1 means full volume on first launch. Quality falls back to the current level
    /// when no preference has been saved.
    /// </summary>
    void LoadSettings()
    {
        // Apply saved settings on startup
        float masterVolume = PlayerPrefs.GetFloat("MasterVolume", 1f);
        float musicVolume = PlayerPrefs.GetFloat("MusicVolume", 1f);
        float sfxVolume = PlayerPrefs.GetFloat("SFXVolume", 1f);

        AudioListener.volume = masterVolume;

        int qualityLevel = PlayerPrefs.GetInt("QualityLevel", QualitySettings.GetQualityLevel());
        QualitySettings.SetQualityLevel(qualityLevel);
    }

    /// <summary>
    /// Volumes and quality level are written to PlayerPrefs. The resolution is applied through
    /// Screen.SetResolution and is not written to PlayerPrefs by this method.
    /// </summary>
    void ApplySettings()
    {
        // Save volume settings
        if (masterVolumeSlider != null)
        {
            PlayerPrefs.SetFloat("MasterVolume", masterVolumeSlider.value);
            AudioListener.volume = masterVolumeSlider.value;
        }
        if (musicVolumeSlider != null)
        {
            PlayerPrefs.SetFloat("MusicVolume", musicVolumeSlider.value);
        }
        if (sfxVolumeSlider != null)
        {
            PlayerPrefs.SetFloat("SFXVolume", sfxVolumeSlider.value);
        }

        // Apply quality settings
        if (qualityDropdown != null)
        {
            QualitySettings.SetQualityLevel(qualityDropdown.value);
            PlayerPrefs.SetInt("QualityLevel", qualityDropdown.value);
        }

        // Apply resolution settings
        if (resolutionDropdown != null)
        {
            // "1280x720".Split('x') gives two parts, parsed as width 1280 and height 720. Any
            // label that does not split into two integers is skipped without a message.
            string[] resolution = resolutionDropdown.options[resolutionDropdown.value].text.Split('x');
            if (resolution.Length == 2)
            {
                if (int.TryParse(resolution[0], out int width) && int.TryParse(resolution[1], out int height))
                {
                    // When no toggle is assigned, the current fullscreen state is kept.
                    bool fullscreen = fullscreenToggle != null ? fullscreenToggle.isOn : Screen.fullScreen;
                    Screen.SetResolution(width, height, fullscreen);
                }
            }
        }

        // One Save flushes all the keys written above.
        PlayerPrefs.Save();

        // Show confirmation
        StartCoroutine(ShowApplyConfirmation());
    }

    /// <summary>
    /// Relabels the first TextMeshProUGUI under the button as "Applied!" for one second, then
    /// restores the text and color captured before the change.
    /// </summary>
    IEnumerator ShowApplyConfirmation()
    {
        if (applySettingsButton != null)
        {
            TextMeshProUGUI originalText = applySettingsButton.GetComponentInChildren<TextMeshProUGUI>();
            if (originalText != null)
            {
                string original = originalText.text;
                Color originalColor = originalText.color;
                originalText.text = "Applied!";
                originalText.color = Color.green;
                yield return new WaitForSeconds(1f);
                originalText.text = original;
                originalText.color = originalColor;
            }
        }
    }

    /// <summary>
    /// Play does not load a scene directly: it opens the server list, and a scene loads only after
    /// a server connection succeeds.
    /// </summary>
    void StartGame()
    {
        if (!isLoggedIn)
        {
            ShowLoginPanel();
            return;
        }
        ShowServerListPanel();
    }

    void QuitGame()
    {
        // Application.Quit has no effect when running inside the Unity editor.
        Application.Quit();
    }

    /// <summary>
    /// Live preview: the master slider changes global volume at once, before Apply.
    /// AudioListener.volume uses 0 to 1, matching the stored default of 1.
    /// </summary>
    void OnMasterVolumeChanged(float value)
    {
        AudioListener.volume = value;
    }

    void OnMusicVolumeChanged(float value)
    {
    }

    void OnSFXVolumeChanged(float value)
    {
    }

    void ClearLoginFields()
    {
        if (loginUsernameField != null) loginUsernameField.text = "";
        if (loginPasswordField != null) loginPasswordField.text = "";
        if (loginStatusText != null) loginStatusText.text = "";
    }

    void ClearRegisterFields()
    {
        if (registerUsernameField != null) registerUsernameField.text = "";
        if (registerPasswordField != null) registerPasswordField.text = "";
        if (registerEmailField != null) registerEmailField.text = "";
        if (registerConfirmPasswordField != null) registerConfirmPasswordField.text = "";
        if (registerStatusText != null) registerStatusText.text = "";
    }

    void UpdateLoginStatus(string message, Color color)
    {
        if (loginStatusText != null)
        {
            loginStatusText.text = message;
            loginStatusText.color = color;
        }
    }

    void UpdateRegisterStatus(string message, Color color)
    {
        if (registerStatusText != null)
        {
            registerStatusText.text = message;
            registerStatusText.color = color;
        }
    }

    /// <summary>
    /// MailAddress throws on malformed input, which is caught as false. The equality check also
    /// rejects input that parses with a display name or angle brackets, because Address then holds
    /// only the bare address and differs from the whole string.
    /// </summary>
    bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }




    // --- Serverlijst ---
    [System.Serializable]
    public class ServerListResponse {
        /// <summary>
        /// Only servers is checked after parsing; success is deserialized but not consulted.
        /// </summary>
        public bool success;
        public List<GameServerInfo> servers;
    }

    // Vraag serverlijst van de server
    public void RequestServerList()
    {
        // Status text is set before the request starts; each refresh click starts its own
        // coroutine.
        if (serverListStatusText != null)
            serverListStatusText.text = "Ophalen van servers...";

        StartCoroutine(RequestServerListCoroutine());
    }

    private IEnumerator RequestServerListCoroutine()
    {
        string url = serverListUrl;

        // using disposes the request once the response has been handled, including when handling
        // throws.
        using (UnityWebRequest req = UnityWebRequest.Get(url))
        {
            yield return req.SendWebRequest();

            try
            {
                if (req.result == UnityWebRequest.Result.Success)
                {
                    // If the body has no servers array, OnServerListReceived is not called, so the
                    // old list items stay and the "none found" text is shown.
                    ServerListResponse response = JsonConvert.DeserializeObject<ServerListResponse>(req.downloadHandler.text);
                    if (response != null && response.servers != null)
                    {
                        OnServerListReceived(response.servers);
                    }
                    else if (serverListStatusText != null)
                    {
                        serverListStatusText.text = "Geen servers gevonden.";
                    }
                }
                else
                {
                    if (serverListStatusText != null)
                        serverListStatusText.text = "Fout bij ophalen serverlijst: " + req.error;
                }
            }
            catch (System.Exception ex)
            {
                if (serverListStatusText != null)
                    serverListStatusText.text = "Fout bij verwerken serverlijst: " + ex.Message;
            }
        }
    }

/// <summary>
/// Old items are removed first; Destroy is deferred to the end of the frame, so destroying children
/// while iterating the Transform works. Each new item's first text and first button are filled in.
/// </summary>
private void OnServerListReceived(List<GameServerInfo> servers)
{
    if (serverListContent == null || serverListItemPrefab == null)
        return;

    foreach (Transform child in serverListContent)
        Destroy(child.gameObject);

    if (servers == null || servers.Count == 0)
    {
        if (serverListStatusText != null)
            serverListStatusText.text = "Geen servers gevonden.";
        return;
    }

    if (serverListStatusText != null)
        serverListStatusText.text = $"{servers.Count} servers gevonden.";

    foreach (var server in servers)
    {
        GameObject item = Instantiate(serverListItemPrefab, serverListContent);
        TextMeshProUGUI text = item.GetComponentInChildren<TextMeshProUGUI>();
        if (text != null)
            text.text = $"{server.name} ({server.ip}:{server.port}) - {server.playerCount} spelers";
        Button btn = item.GetComponentInChildren<Button>();
        // The foreach variable is fresh on each iteration in C# 5 and later, so each button's
        // lambda connects to its own server.
        if (btn != null)
            btn.onClick.AddListener(() => {
                ConnectToServer(server);
            });
    }
}

/// <summary>
/// Only an empty ip is rejected; the port is passed through without checks.
/// </summary>
private void ConnectToServer(GameServerInfo server)
{
    string ip = server.ip;
    int port = server.port;

    Debug.Log($"[MainMenuManager] ConnectToServer aangeroepen voor {server.name} ({ip}:{port})");

    if (string.IsNullOrEmpty(ip))
    {
        if (serverListStatusText != null)
            serverListStatusText.text = "Server IP ontbreekt!";
        Debug.LogError("[MainMenuManager] Geen geldig server IP gevonden in server.ip");
        return;
    }

    if (serverListStatusText != null)
        serverListStatusText.text = $"Verbinden met {server.name}...";

    // The singleton starts the connection, and the coroutine then polls IsConnected until it
    // succeeds or times out.
    UDPGameClient.Instance.ConnectToServer(ip, port);
    StartCoroutine(WaitForConnectionAndLoadScene());
}

private IEnumerator WaitForConnectionAndLoadScene()
{
    Debug.Log($"[MainMenuManager] Wachten op verbinding met game server...");

    // Countdown example: after 2.3 seconds, CeilToInt(7.7) shows "8s".
    float timeout = 10f;
    float elapsed = 0f;

    while (!UDPGameClient.Instance.IsConnected() && elapsed < timeout)
    {
        elapsed += Time.deltaTime;
        if (serverListStatusText != null)
            serverListStatusText.text = $"Wachten op verbinding... ({Mathf.CeilToInt(timeout - elapsed)}s)";
        yield return null;
    }

    // The re-check after the loop tells a connection apart from a timeout; a connection made on
    // the last polled frame still counts.
    if (UDPGameClient.Instance.IsConnected())
    {
        Debug.Log("[MainMenuManager] Verbonden! Laden van de game scene...");
        if (serverListStatusText != null)
            serverListStatusText.text = "Verbonden! Laden...";
        yield return new WaitForSeconds(1f);
        // Loads by name, so skaffaCitySceneName must match a scene included in the build.
        SceneManager.LoadScene(skaffaCitySceneName);
    }
    else
    {
        Debug.LogWarning("[MainMenuManager] Verbinding met server mislukt!");
        if (serverListStatusText != null)
            serverListStatusText.text = "Verbinding met server mislukt.";
    }
}
}

/// <summary>
/// Shape of the /auth/login reply read by LoginCoroutine; token and player are read only when
/// success is true.
/// </summary>
[System.Serializable]
public class LoginResponse
{
    public bool success;
    public string message;
    public string token;
    public PlayerData player;
}

/// <summary>
/// Shape of the /auth/register reply; RegisterCoroutine reads only success and message.
/// </summary>
[System.Serializable]
public class RegisterResponse
{
    public bool success;
    public string message;
    public PlayerData player;
}

/// <summary>
/// Player record nested in both auth replies; LoginCoroutine reads id, username and level, and id
/// is kept as a string.
/// </summary>
[System.Serializable]
public class PlayerData
{
    public string id;
    public string username;
    public string email;
    public int level;
    public long skaff;
    public int health;
}
