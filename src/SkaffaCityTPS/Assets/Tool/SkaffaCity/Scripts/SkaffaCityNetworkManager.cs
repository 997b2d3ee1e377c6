/*
 * Wraps REST calls to the game backend in a persistent singleton component. Each public method
 * builds a payload, either an anonymous object or a dictionary, and passes it with the caller's
 * callback to NetworkManager.Instance's Post or Get, so results come back as a success flag and a
 * raw response string. Login stores the returned token on NetworkManager and clears the cached
 * claims. The user-id and player-id lookups decode the middle segment of that token once and share
 * the cached dictionary, and RegisterPlayer relies on the user-id lookup. Position updates go
 * through UDPGameClient instead of REST.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Security.Cryptography;

/// <summary>
/// Centrale netwerk manager voor SkaffaCity MMO
/// Implementatie van API client voor het SkaffaCity Game Server Control Panel
/// </summary>
public class SkaffaCityNetworkManager : MonoBehaviour
{
    // Singleton instance
    private static SkaffaCityNetworkManager _instance;
    /// <summary>
    /// Returns the existing instance, or finds one in the scene, or creates a new GameObject with
    /// this component; AddComponent runs Awake at once, so the new component registers itself and
    /// fetches NetworkManager before the getter returns.
    /// </summary>
    public static SkaffaCityNetworkManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<SkaffaCityNetworkManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("SkaffaCityNetworkManager");
                    _instance = go.AddComponent<SkaffaCityNetworkManager>();
                }
            }
            return _instance;
        }
    }
    
    /// <summary>
    /// Assigned only in Awake; the REST methods dereference it without a null check, so they depend
    /// on Awake having run.
    /// </summary>
    private NetworkManager networkManager;
    
    // Cache voor JWT payload (wordt gebruikt om user id te achterhalen zonder Base64-code opnieuw te moeten decoderen)
    private Dictionary<string, object> cachedJwtPayload = null;

    /// <summary>
    /// The first instance survives scene loads and later copies destroy themselves; the early
    /// return keeps a copy from touching networkManager.
    /// </summary>
    void Awake()
    {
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

        // Initialiseer NetworkManager component
        networkManager = NetworkManager.Instance;
    }
    
    // ===== AUTHENTICATIE METHODS =====
    
    public void Register(string username, string email, string password, Action<bool, string> callback)
    {
        var registerData = new
        {
            username = username,
            email = email,
            password = password
        };
        
        networkManager.Post("/auth/register", registerData, callback);
    }
    
    public void Login(string username, string password, Action<bool, string> callback)
    {
        var loginData = new
        {
            username = username,
            password = password
        };
        
        // The token is stored before the caller's callback runs, so requests made from inside that
        // callback already carry it.
        networkManager.Post("/auth/login", loginData, (success, response) => {
            if (success)
            {
                try
                {
                    var responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                    if (responseData != null && responseData.ContainsKey("token"))
                    {
                        string token = responseData["token"].ToString();
                        networkManager.SetAuthToken(token);
                        // Clearing the cache makes the next id lookup decode the new token instead
                        // of returning claims from an earlier login.
                        cachedJwtPayload = null;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError("[SkaffaCity] Error parsing login response: " + ex.Message);
                }
            }
            // Runs with the original success flag even if parsing failed, so a caller can see true
            // while no token was stored.
            callback?.Invoke(success, response);
        });
    }
    
    public void GetUserProfile(Action<bool, string> callback)
    {
        networkManager.Get("/auth/me", null, callback);
    }
    
    // ===== SPELER METHODS =====
    
    public void RegisterPlayer(string playerId, Vector3 position, Vector3 rotation, float health, int factionId, string username, Action<bool, string> callback)
    {
        // Haal de userId uit de JWT zodat ownership-validatie aan de serverkant niet faalt
        string userId = ExtractUserIdFromToken();
        
        // Position and rotation are sent as three-element arrays in x, y, z order, and maxHealth
        // is always 100 whatever health is passed.
        var playerData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "position", new float[] { position.x, position.y, position.z } },
            { "rotation", new float[] { rotation.x, rotation.y, rotation.z } },
            { "health", health },
            { "maxHealth", 100f },
            { "factionId", factionId },
            { "username", username }
        };

        // Without a user id the request is still posted, only without either user-id key.
        if (!string.IsNullOrEmpty(userId))
        {
            // backend kan zowel camelCase als snake_case accepteren; wij sturen beide voor maximale compat.
            if (!playerData.ContainsKey("user_id"))
                playerData["user_id"] = userId;
            if (!playerData.ContainsKey("userId"))
                playerData["userId"] = userId;
            Debug.Log($"[SkaffaCity] Player registratie payload bevat userId {userId}");
        }
        else
        {
            Debug.LogWarning("[SkaffaCity] Geen userId uit token kunnen halen; backend zal mogelijk 403 geven.");
        }
        
        networkManager.Post<Dictionary<string, object>>("/players/register", playerData, callback);
    }
    
    /// <summary>
    /// playerId is not used, and reporting true means only that the packet was handed to
    /// UDPGameClient, not that the server received it.
    /// </summary>
    public void UpdatePlayerPosition(string playerId, Vector3 position, Vector3 rotation, Action<bool, string> callback = null)
    {
        // Gebruik UDP-client voor positie-updates
        UDPGameClient.Instance.SendPlayerPosition(position, rotation);
        // Optioneel: callback met succes = true
        callback?.Invoke(true, "UDP packet verzonden");
    }
    
    public void UpdatePlayerAttributes(string playerId, float health, int factionId, Action<bool, string> callback = null)
    {
        var attributeData = new
        {
            id = playerId,
            health = health,
            factionId = factionId
        };
        
        networkManager.Post("/players/attributes", attributeData, callback);
    }
    
    /// <summary>
    /// Niet meer via REST beschikbaar; meldt een waarschuwing en roept de callback aan met een mislukking.
    /// </summary>
    public void GetAllPlayers(bool includeOffline = false, string excludePlayerId = null, Action<bool, string> callback = null)
    {
        Debug.LogWarning("GetAllPlayers: UDP implementatie vereist. Oude REST-call is verwijderd.");
        callback?.Invoke(false, "UDP implementatie vereist");
    }
    
    public void GetPlayerById(string playerId, Action<bool, string> callback)
    {
        networkManager.Get($"/players/{playerId}", null, callback);
    }
    
    /// <summary>
    /// Haalt de userId uit een geldig JWT (backend gebruikt userId claim)
    /// </summary>
    private string ExtractUserIdFromToken()
    {
        try
        {
            string token = networkManager != null ? networkManager.GetAuthToken() : null;
            // A missing token ends the lookup with null before any decoding or caching.
            if (string.IsNullOrEmpty(token)) return null;

            // Decoding happens only while the cache is empty; later calls reuse the dictionary
            // until Login clears it.
            if (cachedJwtPayload == null)
            {
                // Splits de token en decodeer het payload gedeelte (tweede deel)
                var parts = token.Split('.');
                if (parts.Length < 2) return null;

                // JWT segments are base64url, so '-' and '_' are mapped back to '+' and '/' and
                // padding is added to reach a multiple of four: a 10-character segment has
                // remainder 2 and gets "==" to make 12.
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                // A remainder of 1 gets no padding; FromBase64String then throws and the catch
                // turns that into null.
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }
                
                // Invalid base64 or invalid JSON throws here, and the catch below logs it and
                // returns null.
                byte[] bytes = Convert.FromBase64String(payload);
                string json = System.Text.Encoding.UTF8.GetString(bytes);
                cachedJwtPayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }

            // Covers a payload whose JSON is the literal null, which deserializes to a null
            // dictionary.
            if (cachedJwtPayload == null) return null;

            // backend gebruikt 'userId' claim in JWT
            if (cachedJwtPayload.ContainsKey("userId"))
                return cachedJwtPayload["userId"].ToString();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SkaffaCity] Kon user id niet uit token halen: " + ex.Message);
        }
        return null;
    }
    
    /// <summary>
    /// Public entry point to the same cached lookup, returning null when there is no token or no
    /// userId claim.
    /// </summary>
    public string GetCurrentUserId()
    {
        return ExtractUserIdFromToken();
    }
    
    /// <summary>
    /// Haal de player ID uit het huidige auth token (playerId of player_id claim in JWT)
    /// </summary>
    public string GetCurrentPlayerId()
    {
        // Uses the same decode-and-cache steps as ExtractUserIdFromToken, so whichever runs first
        // fills cachedJwtPayload for both.
        try
        {
            string token = networkManager != null ? networkManager.GetAuthToken() : null;
            if (string.IsNullOrEmpty(token)) return null;

            if (cachedJwtPayload == null)
            {
                var parts = token.Split('.');
                if (parts.Length < 2) return null;

                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                switch (payload.Length % 4)
                {
                    case 2: payload += "=="; break;
                    case 3: payload += "="; break;
                }
                
                byte[] bytes = Convert.FromBase64String(payload);
                string json = System.Text.Encoding.UTF8.GetString(bytes);
                cachedJwtPayload = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }

            if (cachedJwtPayload == null) return null;

            // The camelCase claim is checked first, so if both claims are present playerId wins
            // over player_id.
            if (cachedJwtPayload.ContainsKey("playerId"))
                return cachedJwtPayload["playerId"].ToString();
            if (cachedJwtPayload.ContainsKey("player_id"))
                return cachedJwtPayload["player_id"].ToString();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SkaffaCity] Kon player id niet uit token halen: " + ex.Message);
        }
        return null;
    }
    
    // ===== FACTIE METHODS =====
    
    public void GetAllFactions(Action<bool, string> callback)
    {
        // Sends no body or query, only the path; the response string goes to the callback
        // unparsed.
        networkManager.Get("/factions", null, callback);
    }
    
    public void JoinFaction(string playerId, int factionId, Action<bool, string> callback)
    {
        var joinData = new
        {
            playerId = playerId,
            factionId = factionId
        };
        
        networkManager.Post("/factions/join", joinData, callback);
    }
    
    public void GetFactionRelations(Action<bool, string> callback)
    {
        networkManager.Get("/factions/relations", null, callback);
    }
    
    // ===== ECONOMIE METHODS =====
    
    public void GetBalance(Action<bool, string> callback)
    {
        // Only the path is sent, with no player or user id in the request.
        networkManager.Get("/economy/balance", null, callback);
    }
    
    /// <summary>
    /// amount and recipientId are sent as given, without a local check of sign, range or emptiness.
    /// </summary>
    public void TransferSkaff(string recipientId, int amount, string reason, Action<bool, string> callback)
    {
        var transferData = new
        {
            recipientId = recipientId,
            amount = amount,
            reason = reason
        };
        
        networkManager.Post("/economy/transfer", transferData, callback);
    }
    
    /// <summary>
    /// The callback is optional here, so a reward can be posted without waiting on its result.
    /// </summary>
    public void ReceiveReward(string playerId, int amount, string reason, Action<bool, string> callback = null)
    {
        var rewardData = new
        {
            playerId = playerId,
            amount = amount,
            reason = reason
        };
        
        networkManager.Post("/economy/reward", rewardData, callback);
    }
} 
