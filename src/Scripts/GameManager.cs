/*
 * Keeps the logged-in player's id, username, auth token and cached profile in static properties,
 * and saves the first three to PlayerPrefs so Awake can restore them after a relaunch. One
 * instance survives scene loads, and later copies destroy themselves. SetPlayerInfo and
 * ClearPlayerInfo update the statics and PlayerPrefs together, then raise OnPlayerLogin or
 * OnPlayerLogout. When the app regains focus or resumes with a player logged in, the stored token
 * is passed to NetworkManager and checked with a profile request. A failed check calls Logout,
 * which clears everything and loads MainMenu.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake. The static player data works even while this is still
    /// null.
    /// </summary>
    public static GameManager Instance { get; private set; }
    
    // Player Data
    public static string CurrentPlayerId { get; private set; } = "";
    public static string CurrentUsername { get; private set; } = "";
    public static string AuthToken { get; private set; } = "";
    public static PlayerProfile CurrentPlayerProfile { get; private set; } = null;
    
    // Game Settings
    [Header("Game Settings")]
    public bool debugMode = false;
    public string serverURL = "http://localhost:8080";
    
    // Events
    public static Action<string, string> OnPlayerLogin;
    public static Action OnPlayerLogout;
    
    private void Awake()
    {
        // Only the kept instance restores saved player info. A copy placed in a later scene
        // destroys its own GameObject.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LoadPlayerInfo();
        }
        else
        {
            Destroy(gameObject);
        }
    }
    
    private void Start()
    {
        InitializeGameSystems();
    }
    
    /// <summary>
    /// Memory and PlayerPrefs are written before OnPlayerLogin fires, so listeners that read the
    /// static properties already see the new player.
    /// </summary>
    public static void SetPlayerInfo(string playerId, string username, string token = "")
    {
        CurrentPlayerId = playerId;
        CurrentUsername = username;
        AuthToken = token;
        
        // Save to PlayerPrefs for persistence
        PlayerPrefs.SetString("SavedPlayerId", playerId);
        PlayerPrefs.SetString("SavedUsername", username);
        if (!string.IsNullOrEmpty(token))
        {
            PlayerPrefs.SetString("AuthToken", token);
        }
        else
        {
            // Geen token bij deze login: het token van een vorige speler mag niet blijven staan
            PlayerPrefs.DeleteKey("AuthToken");
        }
        // Saves at once, so the login is on disk even if the app is killed before Unity's own save
        // on quit.
        PlayerPrefs.Save();
        
        // Trigger login event
        OnPlayerLogin?.Invoke(playerId, username);
        
        Debug.Log($"[GameManager] Player info set: {username} (ID: {playerId})");
    }
    
    /// <summary>
    /// The profile is set after the other overload has raised OnPlayerLogin, so login listeners
    /// still see the previous profile, which is null after a logout.
    /// </summary>
    public static void SetPlayerInfo(string playerId, string username, string token, PlayerProfile profile)
    {
        SetPlayerInfo(playerId, username, token);
        CurrentPlayerProfile = profile;
        
        // The null-conditionals let a null profile log empty fields instead of throwing.
        Debug.Log($"[GameManager] Player profile cached: Level {profile?.level}, SKAFF {profile?.skaff}");
    }
    
    /// <summary>
    /// A non-empty profile username replaces the login name and is saved. The id and token stay
    /// unchanged and no event is raised. A null profile only clears the cache.
    /// </summary>
    public static void SetPlayerProfile(PlayerProfile profile)
    {
        CurrentPlayerProfile = profile;
        
        // Update username display name if profile has different display name
        if (profile != null && !string.IsNullOrEmpty(profile.username) && 
            profile.username != CurrentUsername)
        {
            CurrentUsername = profile.username;
            PlayerPrefs.SetString("SavedUsername", profile.username);
            PlayerPrefs.Save();
        }
    }
    
    /// <summary>
    /// Everything is emptied before OnPlayerLogout fires, so listeners see a logged-out state.
    /// </summary>
    public static void ClearPlayerInfo()
    {
        CurrentPlayerId = "";
        CurrentUsername = "";
        AuthToken = "";
        CurrentPlayerProfile = null;
        
        // Clear saved data
        PlayerPrefs.DeleteKey("SavedPlayerId");
        PlayerPrefs.DeleteKey("SavedUsername");
        PlayerPrefs.DeleteKey("AuthToken");
        PlayerPrefs.Save();
        
        // Trigger logout event
        OnPlayerLogout?.Invoke();
        
        Debug.Log("[GameManager] Player info cleared");
    }
    
    /// <summary>
    /// Only the id, username and token are restored. The profile is not saved, so
    /// CurrentPlayerProfile stays null after a relaunch until it is set again.
    /// </summary>
    private void LoadPlayerInfo()
    {
        if (PlayerPrefs.HasKey("SavedPlayerId"))
        {
            CurrentPlayerId = PlayerPrefs.GetString("SavedPlayerId", "");
            CurrentUsername = PlayerPrefs.GetString("SavedUsername", "");
            AuthToken = PlayerPrefs.GetString("AuthToken", "");
            
            // A saved key that holds an empty id still loads, but IsPlayerLoggedIn then reports
            // false.
            if (!string.IsNullOrEmpty(CurrentPlayerId))
            {
                Debug.Log($"[GameManager] Loaded player info: {CurrentUsername} (ID: {CurrentPlayerId})");
            }
        }
    }
    
    private void InitializeGameSystems()
    {
        // Set game settings
        if (debugMode)
        {
            Debug.Log("[GameManager] Game systems initialized in debug mode");
        }
    }
    
    // Utility methods
    public static bool IsPlayerLoggedIn()
    {
        // Only the id decides this, so a player with an empty token still counts as logged in.
        return !string.IsNullOrEmpty(CurrentPlayerId);
    }
    
    public static string GetPlayerDisplayName()
    {
        // Falls back for both null and empty names. GetPlayerUsername falls back only for null, so
        // an empty name comes back as "".
        return string.IsNullOrEmpty(CurrentUsername) ? "Guest" : CurrentUsername;
    }
    
    public static PlayerProfile GetCurrentPlayerProfile()
    {
        return CurrentPlayerProfile;
    }
    
    public static string GetCurrentPlayerId()
    {
        return CurrentPlayerId;
    }
    
    public static string GetPlayerUsername()
    {
        return CurrentUsername ?? "Player";
    }
    
    public static void Logout()
    {
        ClearPlayerInfo();
        SceneManager.LoadScene("MainMenu");
    }
    
    // Handle app focus/pause for mobile
    private void OnApplicationFocus(bool hasFocus)
    {
        // Both this handler and the pause handler call ValidateAuthToken, so a resume that reaches
        // both sends two profile requests.
        if (hasFocus && IsPlayerLoggedIn())
        {
            ValidateAuthToken();
        }
    }
    
    private void OnApplicationPause(bool pauseStatus)
    {
        // A pauseStatus of false means the app is resuming.
        if (!pauseStatus && IsPlayerLoggedIn())
        {
            ValidateAuthToken();
        }
    }
    
    /// <summary>
    /// A logged-in player without a token is never checked. Otherwise the token is pushed to
    /// NetworkManager, then SkaffaCityNetworkManager is asked for the profile, and the result goes
    /// to OnTokenValidated.
    /// </summary>
    private void ValidateAuthToken()
    {
        if (string.IsNullOrEmpty(AuthToken))
            return;
        NetworkManager.Instance.SetAuthToken(AuthToken);
        SkaffaCityNetworkManager.Instance.GetUserProfile(OnTokenValidated);
    }
    
    private void OnTokenValidated(bool isValid, string response)
    {
        // Only a false result acts. The response text is ignored, and a valid result does not
        // refresh the cached profile.
        if (!isValid)
        {
            Debug.LogWarning("[GameManager] Auth token invalid, logging out");
            Logout();
        }
    }
}
