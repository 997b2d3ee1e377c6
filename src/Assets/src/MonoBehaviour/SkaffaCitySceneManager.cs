using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Collections;

/// <summary>
/// SkaffaCity Scene Manager
/// Handles scene transitions and loading between Main Menu and Game Scene
/// </summary>
public class SkaffaCitySceneManager : MonoBehaviour
{
    public static SkaffaCitySceneManager Instance { get; private set; }
    
    [Header("Scene Configuration")]
    public SceneConfiguration sceneConfiguration;
    
    [Header("Transition Settings")]
    public float minLoadingTime = 1f; // Minimum time to show loading screen
    public bool showLoadingProgress = true;
    
    [Header("Loading UI")]
    public GameObject loadingScreen;
    public Slider loadingProgressBar;
    public TextMeshProUGUI loadingStatusText;
    
    // Tracking
    private bool isLoading = false;
    private string currentSceneName;
    
    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            currentSceneName = SceneManager.GetActiveScene().name;
        }
        else
        {
            Destroy(gameObject);
            return;
        }
        
        // Subscribe to scene events
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }
    
    void OnDestroy()
    {
        if (Instance == this)
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }
    }
    
    /// <summary>
    /// Load a scene by name
    /// </summary>
    /// <param name="sceneName">Name of the scene to load</param>
    public void LoadScene(string sceneName)
    {
        if (isLoading)
        {
            Debug.LogWarning($"[SkaffaCitySceneManager] Already loading a scene, ignoring request for {sceneName}");
            return;
        }
        
        SceneReference sceneRef = sceneConfiguration?.GetScene(sceneName);
        if (sceneRef == null)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene '{sceneName}' not found in configuration!");
            return;
        }
        
        StartCoroutine(LoadSceneCoroutine(sceneRef));
    }
    
    /// <summary>
    /// Load a scene by build index
    /// </summary>
    /// <param name="buildIndex">Build index of the scene</param>
    public void LoadScene(int buildIndex)
    {
        if (isLoading)
        {
            Debug.LogWarning($"[SkaffaCitySceneManager] Already loading a scene, ignoring request for index {buildIndex}");
            return;
        }
        
        SceneReference sceneRef = sceneConfiguration?.GetScene(buildIndex);
        if (sceneRef == null)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene with build index {buildIndex} not found in configuration!");
            return;
        }
        
        StartCoroutine(LoadSceneCoroutine(sceneRef));
    }
    
    /// <summary>
    /// Quick actions for common scenes
    /// </summary>
    public void LoadMainMenu()
    {
        if (sceneConfiguration != null)
        {
            LoadScene(sceneConfiguration.defaultStartScene);
        }
        else
        {
            SceneManager.LoadScene("MainMenu");
        }
    }
    
    public void LoadGameScene()
    {
        if (sceneConfiguration != null)
        {
            LoadScene(sceneConfiguration.defaultGameScene);
        }
        else
        {
            SceneManager.LoadScene("SkaffaCity");
        }
    }
    
    /// <summary>
    /// Quick load without configuration (direct Unity scene loading)
    /// </summary>
    /// <param name="sceneName">Scene name</param>
    public void QuickLoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName);
    }
    
    /// <summary>
    /// Reload current scene
    /// </summary>
    public void ReloadCurrentScene()
    {
        LoadScene(currentSceneName);
    }
    
    /// <summary>
    /// Get current scene name
    /// </summary>
    public string GetCurrentSceneName()
    {
        return currentSceneName;
    }
    
    /// <summary>
    /// Check if currently loading a scene
    /// </summary>
    public bool IsLoading()
    {
        return isLoading;
    }
    
    // ===== PRIVATE METHODS =====
    
    IEnumerator LoadSceneCoroutine(SceneReference sceneRef)
    {
        isLoading = true;
        
        Debug.Log($"[SkaffaCitySceneManager] Starting to load scene: {sceneRef.sceneName}");
        
        // Show loading screen
        ShowLoadingScreen(true);
        UpdateLoadingStatus($"Loading {sceneRef.sceneName}...", 0f);
        
        // Wait briefly for UI to update
        yield return new WaitForSeconds(0.1f);
        
        // Pre-load validation
        if (!ValidateSceneLoad(sceneRef))
        {
            UpdateLoadingStatus("Scene validation failed!", 0f);
            yield return new WaitForSeconds(2f);
            ShowLoadingScreen(false);
            isLoading = false;
            yield break;
        }
        
        // Update loading status
        UpdateLoadingStatus("Preparing scene...", 0.1f);
        yield return new WaitForSeconds(0.2f);
        
        // Start async loading
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(sceneRef.buildIndex);
        asyncLoad.allowSceneActivation = false;
        
        // Track loading progress
        float startTime = Time.time;
        while (!asyncLoad.isDone)
        {
            float progress = Mathf.Clamp01(asyncLoad.progress / 0.9f);
            UpdateLoadingStatus($"Loading {sceneRef.sceneName}...", progress);
            
            // Allow scene activation when fully loaded and minimum time has passed
            if (asyncLoad.progress >= 0.9f && (Time.time - startTime) >= minLoadingTime)
            {
                UpdateLoadingStatus("Finalizing...", 1f);
                yield return new WaitForSeconds(0.5f); // Brief pause to show completion
                asyncLoad.allowSceneActivation = true;
            }
            
            yield return null;
        }
        
        // Scene loaded successfully
        UpdateLoadingStatus("Loading complete!", 1f);
        yield return new WaitForSeconds(0.5f);
        
        ShowLoadingScreen(false);
        isLoading = false;
        
        Debug.Log($"[SkaffaCitySceneManager] Successfully loaded scene: {sceneRef.sceneName}");
    }
    
    bool ValidateSceneLoad(SceneReference sceneRef)
    {
        // Check if scene is enabled
        if (!sceneRef.isEnabled)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene '{sceneRef.sceneName}' is disabled!");
            return false;
        }
        
#if UNITY_EDITOR
        // Check if scene exists in file system (project asset paths only exist in the editor, not in a built player)
        if (!System.IO.File.Exists(sceneRef.scenePath))
        {
            Debug.LogError($"[SkaffaCitySceneManager] Scene file not found: {sceneRef.scenePath}");
            return false;
        }
#endif
        
        // Check build index
        if (sceneRef.buildIndex < 0 || sceneRef.buildIndex >= SceneManager.sceneCountInBuildSettings)
        {
            Debug.LogError($"[SkaffaCitySceneManager] Invalid build index {sceneRef.buildIndex} for scene '{sceneRef.sceneName}'");
            return false;
        }
        
        // Scene-specific validation
        return ValidateSceneSpecific(sceneRef);
    }
    
    bool ValidateSceneSpecific(SceneReference sceneRef)
    {
        switch (sceneRef.sceneName)
        {
            case "MainMenu":
                // Check if we have basic requirements for main menu
                return ValidateMainMenuRequirements();
                
            case "SkaffaCity":
                // Check if we have basic requirements for game scene
                return ValidateGameSceneRequirements();
                
            default:
                return true;
        }
    }
    
    bool ValidateMainMenuRequirements()
    {
        // Main menu can load without special requirements
        // But we might want to ensure NetworkManager is available
        if (NetworkManager.Instance == null)
        {
            Debug.LogWarning("[SkaffaCitySceneManager] NetworkManager not found, will be created in MainMenu scene");
        }
        
        return true;
    }
    
    bool ValidateGameSceneRequirements()
    {
        // Game scene requires player to be logged in
        if (string.IsNullOrEmpty(GameManager.GetCurrentPlayerId()))
        {
            Debug.LogError("[SkaffaCitySceneManager] Cannot load game scene: Player not logged in!");
            return false;
        }
        
        // Check if player has a profile loaded
        if (GameManager.GetCurrentPlayerProfile() == null)
        {
            Debug.LogWarning("[SkaffaCitySceneManager] No player profile found, using defaults");
        }
        
        // Ensure NetworkManager exists for SKAFF transactions
        if (NetworkManager.Instance == null)
        {
            Debug.LogError("[SkaffaCitySceneManager] NetworkManager required for game scene!");
            return false;
        }
        
        return true;
    }
    
    void ShowLoadingScreen(bool show)
    {
        if (loadingScreen != null)
        {
            loadingScreen.SetActive(show);
        }
    }
    
    void UpdateLoadingStatus(string status, float progress)
    {
        if (loadingStatusText != null)
        {
            loadingStatusText.text = status;
        }
        
        if (loadingProgressBar != null && showLoadingProgress)
        {
            loadingProgressBar.value = progress;
        }
        
        Debug.Log($"[SkaffaCitySceneManager] {status} ({progress:P0})");
    }
    
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        currentSceneName = scene.name;
        Debug.Log($"[SkaffaCitySceneManager] Scene loaded: {scene.name}");
        
        // Scene-specific initialization
        InitializeLoadedScene(scene);
    }
    
    void OnSceneUnloaded(Scene scene)
    {
        Debug.Log($"[SkaffaCitySceneManager] Scene unloaded: {scene.name}");
        
        // Cleanup if needed
        CleanupUnloadedScene(scene);
    }
    
    void InitializeLoadedScene(Scene scene)
    {
        switch (scene.name)
        {
            case "MainMenu":
                InitializeMainMenuScene();
                break;
                
            case "SkaffaCity":
                InitializeGameScene();
                break;
        }
    }
    
    void InitializeMainMenuScene()
    {
        Debug.Log("[SkaffaCitySceneManager] Initializing MainMenu scene");
        
        // Ensure NetworkManager exists
        if (NetworkManager.Instance == null && sceneConfiguration != null && sceneConfiguration.networkManagerPrefab != null)
        {
            Instantiate(sceneConfiguration.networkManagerPrefab);
        }
    }
    
    void InitializeGameScene()
    {
        Debug.Log("[SkaffaCitySceneManager] Initializing SkaffaCity scene");
        
        // Look for GameScenePrefab
        GameScenePrefab gameScenePrefab = FindObjectOfType<GameScenePrefab>();
        if (gameScenePrefab != null)
        {
            Debug.Log("[SkaffaCitySceneManager] GameScenePrefab found and will initialize systems");
        }
    }
    
    void CleanupUnloadedScene(Scene scene)
    {
        // Garbage collection for memory management
        if (scene.name == "SkaffaCity")
        {
            // Clean up game-specific objects that might remain
            Resources.UnloadUnusedAssets();
            System.GC.Collect();
        }
    }
}
