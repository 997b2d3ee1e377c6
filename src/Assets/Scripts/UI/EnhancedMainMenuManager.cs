/*
 * Shows the build version, a status line and an optional loading overlay on the main menu, and
 * runs three optional setup steps chosen by Inspector flags. On Start it looks up a
 * MainMenuManager in the scene, warning if none is found, then fills the version and status labels
 * before checking each flag in turn. ShowLoadingOverlay and UpdateStatus can be called at any time
 * afterwards, and each does nothing while its UI reference is unassigned.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class EnhancedMainMenuManager : MonoBehaviour
{
    [Header("Enhanced Features")]
    public bool enableAnalytics = false;
    public bool enablePerformanceMonitoring = false;
    public bool enableAdvancedGraphics = true;
    
    [Header("UI Enhancement")]
    public GameObject loadingOverlay;
    public TextMeshProUGUI versionText;
    public TextMeshProUGUI statusText;
    
    /// <summary>
    /// Stays null when the scene has no MainMenuManager; Start only logs a warning and carries on.
    /// </summary>
    private MainMenuManager baseMainMenuManager;
    
    private void Start()
    {
        // Get reference to the base main menu manager
        baseMainMenuManager = FindObjectOfType<MainMenuManager>();
        
        if (baseMainMenuManager == null)
        {
            Debug.LogWarning("[EnhancedMainMenuManager] No MainMenuManager found in scene!");
        }
        
        // Initialize enhanced features
        InitializeEnhancedFeatures();
    }
    
    private void InitializeEnhancedFeatures()
    {
        // Set version text
        SetupVersionDisplay();
        
        // Performance monitoring
        if (enablePerformanceMonitoring)
        {
            SetupPerformanceMonitoring();
        }
        
        // Analytics
        if (enableAnalytics)
        {
            SetupAnalytics();
        }
        
        // Advanced graphics options
        if (enableAdvancedGraphics)
        {
            SetupAdvancedGraphicsOptions();
        }
    }
    
    private void SetupVersionDisplay()
    {
        if (versionText != null)
        {
            // For a build version of 1.2, the label reads "Version 1.2".
            versionText.text = "Version " + Application.version;
        }
        
        if (statusText != null)
        {
            // "Ready" stays until UpdateStatus replaces it.
            statusText.text = "Ready";
        }
    }
    
    private void SetupPerformanceMonitoring()
    {
        // Performance monitoring setup
        Debug.Log("[EnhancedMainMenuManager] Performance monitoring enabled");
    }
    
    private void SetupAnalytics()
    {
        // Analytics setup
        Debug.Log("[EnhancedMainMenuManager] Analytics enabled");
    }
    
    private void SetupAdvancedGraphicsOptions()
    {
        // Advanced graphics options setup
        Debug.Log("[EnhancedMainMenuManager] Advanced graphics options enabled");
    }
    
    public void ShowLoadingOverlay(bool show)
    {
        if (loadingOverlay != null)
        {
            // Toggling the overlay's GameObject also shows or hides all of its children.
            loadingOverlay.SetActive(show);
        }
    }
    
    public void UpdateStatus(string status)
    {
        if (statusText != null)
        {
            statusText.text = status;
        }
    }
}
