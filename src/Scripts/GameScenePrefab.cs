/*
 * Sets up a game scene in two phases. Awake runs first: it creates the network manager from the
 * prefab when no instance exists, gives it the server URL and activates the game manager object.
 * Start then runs a coroutine that handles one stage per frame. The stages, in order, place the
 * player, aim the camera, reset the UI panels and link them to their managers, enable the
 * managers, set audio volumes and apply saved settings. After that, the public methods report
 * readiness, return managers by type, and switch the overlay panels so that at most one is shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GameScenePrefab : MonoBehaviour
{
    [Header("Core Managers")]
    public GameObject networkManagerPrefab;
    public GameObject gameManagerObject;
    public GameObject uiManagerObject;
    
    [Header("Game System Managers")]
    public MiningManager miningManager;
    public ShopManager shopManager;
    public FactionWarManager factionWarManager;
    
    [Header("Player Controllers")]
    public SkaffaTPSController playerController;
    public GameObject playerCharacterPrefab;
    
    [Header("UI Systems")]
    public GameObject gameHUD;
    public GameObject miningUI;
    public GameObject shopUI;
    public GameObject factionUI;
    public GameObject inventoryUI;
    public GameObject settingsUI;
    
    [Header("Audio Systems")]
    public AudioSource backgroundMusicSource;
    public AudioSource sfxAudioSource;
    
    [Header("Scene Settings")]
    public Transform playerSpawnPoint;
    public Camera mainCamera;
    public Light mainDirectionalLight;
    
    [Header("Network Settings")]
    public string serverUrl = "http://localhost:3000";
    
    /// <summary>
    /// Set to true only in FinalizeInitialization, so IsInitialized returns false for the frames
    /// the setup coroutine spans.
    /// </summary>
    private bool isInitialized = false;
    
    /// <summary>
    /// Awake runs before this object's Start, so the network manager is created and given its URL
    /// before the coroutine stages begin.
    /// </summary>
    private void Awake()
    {
        // Initialize core managers only once
        InitializeCoreManagers();
    }
    
    private void Start()
    {
        StartCoroutine(InitializeGameSystems());
    }
    
    private void InitializeCoreManagers()
    {
        // Initialize NetworkManager if it doesn't exist
        if (NetworkManager.Instance == null && networkManagerPrefab != null)
        {
            // A new copy is made only while Instance is null, and DontDestroyOnLoad keeps it alive
            // across scene loads, so reloading this scene should not add a second one.
            var networkManager = Instantiate(networkManagerPrefab);
            DontDestroyOnLoad(networkManager);
        }
        
        // Configure server URL
        if (NetworkManager.Instance != null)
        {
            // Instance is checked again after instantiating, so the URL is set only if an instance
            // is reachable at this point.
            NetworkManager.Instance.SetServerUrl(serverUrl);
        }
        
        // Activate GameManager if it is disabled
        if (gameManagerObject != null && !gameManagerObject.activeInHierarchy)
        {
            // activeInHierarchy is also false when a parent is inactive; SetActive(true) changes
            // only this object's own flag.
            gameManagerObject.SetActive(true);
        }
    }
    
    /// <summary>
    /// Each yield return null waits one frame, so the stages run on consecutive frames and
    /// FinalizeInitialization runs five frames after Start.
    /// </summary>
    private IEnumerator InitializeGameSystems()
    {
        Debug.Log("[GameScenePrefab] Starting game systems initialization...");
        
        // Wait one frame for all components to be ready
        yield return null;
        
        // Initialize player systems first
        InitializePlayer();
        yield return null;
        
        // Initialize UI systems
        InitializeUI();
        yield return null;
        
        // Initialize game managers
        InitializeGameManagers();
        yield return null;
        
        // Initialize audio
        InitializeAudio();
        yield return null;
        
        // Final setup
        FinalizeInitialization();
        
        Debug.Log("[GameScenePrefab] Game systems initialization complete!");
    }
    
    private void InitializePlayer()
    {
        Debug.Log("[GameScenePrefab] Initializing player systems...");
        
        // Set player spawn position
        if (playerController != null && playerSpawnPoint != null)
        {
            // The player is moved to the spawn point before the camera gets its target, so the
            // camera eases from its own position toward the spawn point.
            playerController.transform.position = playerSpawnPoint.position;
            playerController.transform.rotation = playerSpawnPoint.rotation;
        }
        
        // Set camera target
        if (mainCamera != null && playerController != null)
        {
            // The CameraFollow component must be on the same object as mainCamera, or the camera
            // keeps no target.
            var cameraFollow = mainCamera.GetComponent<CameraFollow>();
            if (cameraFollow != null)
            {
                cameraFollow.target = playerController.transform;
            }
        }
        
        // Configure player controller
        if (playerController != null)
        {
            // Log player ID if available from save data
            string playerId = GameManager.GetCurrentPlayerId();
            // The player ID is only logged here; it is not passed to the controller.
            if (!string.IsNullOrEmpty(playerId))
            {
                Debug.Log($"[GameScenePrefab] Player controller initialized for player: {playerId}");
            }
        }
    }
    
    private void InitializeUI()
    {
        Debug.Log("[GameScenePrefab] Initializing UI systems...");
        
        // Ensure proper UI canvas setup
        if (gameHUD != null)
        {
            // The HUD is turned on while every overlay panel below is turned off.
            gameHUD.SetActive(true);
        }
        
        // Hide all overlay UIs initially
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
        
        // Link UI elements to managers
        LinkUIToManagers();
    }
    
    private void InitializeGameManagers()
    {
        Debug.Log("[GameScenePrefab] Initializing game managers...");
        
        // Configure MiningManager
        if (miningManager != null)
        {
            // Setting enabled to true on a component that is already enabled changes nothing, so
            // repeating it is harmless.
            miningManager.enabled = true;
            Debug.Log("[GameScenePrefab] Mining Manager enabled");
        }
        
        // Configure ShopManager
        if (shopManager != null)
        {
            shopManager.enabled = true;
            Debug.Log("[GameScenePrefab] Shop Manager enabled");
        }
        
        // Configure FactionWarManager
        if (factionWarManager != null)
        {
            factionWarManager.enabled = true;
            Debug.Log("[GameScenePrefab] Faction War Manager enabled");
        }
    }
    
    private void InitializeAudio()
    {
        Debug.Log("[GameScenePrefab] Initializing audio systems...");
        
        if (backgroundMusicSource != null)
        {
            // Load music volume from settings
            float musicVolume = PlayerPrefs.GetFloat("MusicVolume", 0.8f);
            // The music volume is the music setting times the master setting; for example,
            // MusicVolume 0.5 and MasterVolume 0.8 give 0.4. With no saved keys it is 0.8 × 1 =
            // 0.8.
            backgroundMusicSource.volume = musicVolume * PlayerPrefs.GetFloat("MasterVolume", 1f);
            
            // Music that is already playing is left running rather than restarted.
            if (!backgroundMusicSource.isPlaying)
            {
                backgroundMusicSource.Play();
            }
        }
        
        if (sfxAudioSource != null)
        {
            // Load SFX volume from settings
            float sfxVolume = PlayerPrefs.GetFloat("SFXVolume", 1f);
            // The same product is used for sound effects; with no saved keys it is 1 × 1 = 1.
            sfxAudioSource.volume = sfxVolume * PlayerPrefs.GetFloat("MasterVolume", 1f);
        }
    }
    
    private void FinalizeInitialization()
    {
        Debug.Log("[GameScenePrefab] Finalizing initialization...");
        
        // Apply saved settings
        ApplySavedSettings();
        
        // Mark as initialized
        isInitialized = true;
        
        // Enable all activated systems
        EnableAllSystems();
        
        Debug.Log("[GameScenePrefab] Game ready to play!");
    }
    
    /// <summary>
    /// A null panel is skipped, so unassigned panel fields are ignored by every show and hide call.
    /// </summary>
    private void SetUIPanelActive(GameObject panel, bool active)
    {
        if (panel != null)
        {
            panel.SetActive(active);
        }
    }
    
    private void LinkUIToManagers()
    {
        // Link Mining UI to MiningManager
        if (miningManager != null && miningUI != null)
        {
            var miningUIController = miningUI.GetComponent<MiningUIController>();
            if (miningUIController != null)
            {
                miningUIController.SetMiningManager(miningManager);
            }
        }
        
        // Link Shop UI to ShopManager
        if (shopManager != null && shopUI != null)
        {
            var shopUIController = shopUI.GetComponent<ShopUIController>();
            if (shopUIController != null)
            {
                shopUIController.SetShopManager(shopManager);
            }
        }
        
        // Link Faction UI to FactionWarManager
        if (factionWarManager != null && factionUI != null)
        {
            var factionUIController = factionUI.GetComponent<FactionUIController>();
            if (factionUIController != null)
            {
                factionUIController.SetFactionWarManager(factionWarManager);
            }
        }
    }
    
    private void ApplySavedSettings()
    {
        // Apply graphics settings
        int qualityLevel = PlayerPrefs.GetInt("QualityLevel", QualitySettings.GetQualityLevel());
        // The default is the current quality level, so with no saved key the level is set again
        // unchanged.
        QualitySettings.SetQualityLevel(qualityLevel);
        
        // Apply audio settings
        float masterVolume = PlayerPrefs.GetFloat("MasterVolume", 1f);
        AudioListener.volume = masterVolume;
        
        // Apply display settings
        bool fullscreen = PlayerPrefs.GetInt("Fullscreen", Screen.fullScreen ? 1 : 0) == 1;
        if (Screen.fullScreen != fullscreen)
        {
            Screen.fullScreen = fullscreen;
        }
    }
    
    private void EnableAllSystems()
    {
        // Ensure all systems are enabled and active
        if (miningManager != null && !miningManager.enabled)
        {
            miningManager.enabled = true;
        }
        
        if (shopManager != null && !shopManager.enabled)
        {
            shopManager.enabled = true;
        }
        
        if (factionWarManager != null && !factionWarManager.enabled)
        {
            factionWarManager.enabled = true;
        }
        
        if (playerController != null && !playerController.enabled)
        {
            playerController.enabled = true;
        }
    }
    
    // Utility methods
    public bool IsInitialized()
    {
        return isInitialized;
    }
    
    public SkaffaTPSController GetPlayerController()
    {
        return playerController;
    }
    
    public T GetManager<T>() where T : MonoBehaviour
    {
        // The types are compared exactly. Asking for any other type, including a subclass, returns
        // null; GetManager<ShopManager>() returns the shopManager field, which is null if
        // unassigned.
        if (typeof(T) == typeof(MiningManager))
            return miningManager as T;
        
        if (typeof(T) == typeof(ShopManager))
            return shopManager as T;
        
        if (typeof(T) == typeof(FactionWarManager))
            return factionWarManager as T;
        
        return null;
    }
    
    /// <summary>
    /// Every panel is hidden first, so at most one stays visible; an enum value without a case
    /// below leaves all of them hidden.
    /// </summary>
    public void ShowUIPanel(UIPanel panelType)
    {
        // Hide all panels first
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
        
        // Show requested panel
        switch (panelType)
        {
            case UIPanel.Mining:
                SetUIPanelActive(miningUI, true);
                break;
            case UIPanel.Shop:
                SetUIPanelActive(shopUI, true);
                break;
            case UIPanel.Faction:
                SetUIPanelActive(factionUI, true);
                break;
            case UIPanel.Inventory:
                SetUIPanelActive(inventoryUI, true);
                break;
            case UIPanel.Settings:
                SetUIPanelActive(settingsUI, true);
                break;
        }
    }
    
    public void HideAllUIPanels()
    {
        // This hides the same five overlay panels that ShowUIPanel clears; the HUD stays as it is.
        SetUIPanelActive(miningUI, false);
        SetUIPanelActive(shopUI, false);
        SetUIPanelActive(factionUI, false);
        SetUIPanelActive(inventoryUI, false);
        SetUIPanelActive(settingsUI, false);
    }
    
    public void ReturnToMainMenu()
    {
        // The scene is loaded by name, so a scene called MainMenu must be in the build's scene
        // list; the network manager created in Awake survives the load through DontDestroyOnLoad.
        SceneManager.LoadScene("MainMenu");
    }
}
