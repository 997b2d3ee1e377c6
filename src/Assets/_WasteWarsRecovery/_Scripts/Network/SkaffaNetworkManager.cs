/*
 * Client-side wrapper around a REST backend for account login and registration, in-world player
 * position sync, faction lookup and an in-game currency balance. A single persistent component,
 * reached through Instance, holds the session state: the logged-in user, the player id, the latest
 * list of other players and a time-stamped faction cache. Each public call builds a request object
 * and hands it to NetworkManager.Get or Post with a path. In the callback it deserializes the JSON
 * with Newtonsoft, updates that state, raises the matching event and reports to the caller's
 * callback. A user must be set by RegisterUser, Login or GetUserProfile before RegisterPlayer, and
 * RegisterPlayer must run before JoinFaction works or either polling loop sends anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

public class SkaffaNetworkManager : MonoBehaviour
{
    // Singleton instance
    private static SkaffaNetworkManager _instance;
    /// <summary>
    /// Lazily resolves the singleton: the cached instance, else the first SkaffaNetworkManager
    /// found in loaded scenes, else a new persistent GameObject. Adding the component runs its
    /// Awake at once, and Awake already assigns _instance and marks the object persistent before
    /// the assignment here, so both paths end on the same component.
    /// </summary>
    public static SkaffaNetworkManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<SkaffaNetworkManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("SkaffaNetworkManager");
                    _instance = go.AddComponent<SkaffaNetworkManager>();
                    DontDestroyOnLoad(go);
                }
            }
            return _instance;
        }
    }

    // Configuratie
    [Header("Player Sync Settings")]
    [Tooltip("Hoe vaak de speler positie wordt gesynchroniseerd (in seconden)")]
    public float playerSyncInterval = 1.0f;
    
    /// <summary>
    /// Both intervals are read again on each loop iteration, so a change made at runtime takes
    /// effect after the wait already in progress.
    /// </summary>
    [Tooltip("Hoe vaak andere spelers worden opgevraagd (in seconden)")]
    public float otherPlayersSyncInterval = 2.0f;
    
    /// <summary>
    /// Cache age is measured against Time.time, which is scaled game time, so while the time scale
    /// is 0 a cached faction list does not age.
    /// </summary>
    [Header("Cache Settings")]
    [Tooltip("Hoe lang factie data wordt gecached (in seconden)")]
    public float factionCacheTime = 60.0f;

    // Events
    public event Action<bool> OnLoginStatusChanged;
    /// <summary>
    /// Subscribers receive the manager's own dictionary, not a copy; it is cleared and refilled in
    /// place on each poll and on Logout, so treat it as a live view.
    /// </summary>
    public event Action<Dictionary<string, PlayerData>> OnPlayersUpdated;
    /// <summary>
    /// Raised after a successful registration, login or profile fetch, and after a balance fetch
    /// while a user is set.
    /// </summary>
    public event Action<UserData> OnUserDataUpdated;

    // Privé velden
    private NetworkManager networkManager;
    /// <summary>
    /// Null until RegisterUser, Login or GetUserProfile succeeds; RegisterPlayer refuses to run
    /// while it is null, and Logout sets it back to null.
    /// </summary>
    private UserData currentUser;
    /// <summary>
    /// Empty means no player is registered; the other-players loop and JoinFaction both check this.
    /// RegisterPlayer first fills it locally and then replaces it with the id the server returns.
    /// </summary>
    private string currentPlayerId = "";
    private Dictionary<string, PlayerData> otherPlayers = new Dictionary<string, PlayerData>();
    /// <summary>
    /// Keyed by factionId; callers of GetFactions get this same instance.
    /// </summary>
    private Dictionary<int, FactionData> factions = new Dictionary<int, FactionData>();
    /// <summary>
    /// Zero together with an empty faction dictionary makes the first GetFactions call fetch from
    /// the server.
    /// </summary>
    private float lastFactionCacheTime = 0;
    /// <summary>
    /// Handle to the running position loop, kept so a new registration or Logout can stop it;
    /// Logout stops it but leaves the handle in place.
    /// </summary>
    private Coroutine positionSyncCoroutine;

    [System.Serializable]
    public class RegisterRequest
    {
        public string username;
        public string email;
        public string password;
    }

    [System.Serializable]
    public class LoginRequest
    {
        public string username;
        public string password;
    }

    /// <summary>
    /// Envelope shared by the register and login endpoints; status must equal "success" exactly for
    /// data to be read.
    /// </summary>
    [System.Serializable]
    public class AuthResponse
    {
        public string status;
        public string message;
        public AuthData data;
    }

    [System.Serializable]
    public class AuthData
    {
        public UserData user;
        public string token;
    }

    [System.Serializable]
    public class UserData
    {
        public string id;
        public string username;
        public string email;
        public string displayName;
        public string role;
        public int skaff;
        /// <summary>
        /// skaff holds the currency balance that GetSkaffBalance overwrites after each successful
        /// fetch.
        /// </summary>
        public int ovenSpins;
    }

    [System.Serializable]
    public class UserProfileResponse
    {
        public string status;
        public UserProfileData data;
    }

    [System.Serializable]
    public class UserProfileData
    {
        public UserData user;
    }

    [System.Serializable]
    public class ApiResponse
    {
        public string status;
        public string message;
    }

    /// <summary>
    /// Position and rotation are sent as three-element x, y, z arrays; rotation is Unity's Euler
    /// angles in degrees, in the 0 to 360 range. factionId stays null when the controller's faction
    /// id does not parse as an integer.
    /// </summary>
    [System.Serializable]
    public class RegisterPlayerRequest
    {
        public string id;
        public float[] position;
        public float[] rotation;
        public float health;
        public float maxHealth;
        public int? factionId;
        public string username;
    }

    [System.Serializable]
    public class UpdatePositionRequest
    {
        public string id;
        public float[] position;
        public float[] rotation;
    }

    /// <summary>
    /// maxHealth and factionId stay null when UpdatePlayerAttributes is called without them.
    /// </summary>
    [System.Serializable]
    public class UpdateAttributesRequest
    {
        public string id;
        public float health;
        public float? maxHealth;
        public int? factionId;
    }

    [System.Serializable]
    public class PlayerResponse
    {
        public string status;
        public string message;
        public PlayerResponseData data;
    }

    [System.Serializable]
    public class PlayerResponseData
    {
        public PlayerData player;
    }

    /// <summary>
    /// Also the element type of the bare JSON array that the player list endpoint returns.
    /// </summary>
    [System.Serializable]
    public class PlayerData
    {
        public string id;
        public string username;
        public float[] position;
        public float[] rotation;
        public float health;
        public float maxHealth;
        /// <summary>
        /// Unlike the request types, factionId is a plain int here, so a reply that omits it leaves
        /// 0.
        /// </summary>
        public int factionId;
        public bool isAlive;
        
        // Helper functies om arrays naar Vector3 te converteren
        public Vector3 GetPosition()
        {
            // Arrays shorter than three give the origin instead of throwing, and elements past the
            // third are ignored: [1, 2] yields (0, 0, 0) and [1, 2, 3, 4] yields (1, 2, 3).
            if (position == null || position.Length < 3)
                return Vector3.zero;
            return new Vector3(position[0], position[1], position[2]);
        }
        
        public Vector3 GetRotation()
        {
            if (rotation == null || rotation.Length < 3)
                return Vector3.zero;
            return new Vector3(rotation[0], rotation[1], rotation[2]);
        }
    }

    [System.Serializable]
    public class FactionsResponse
    {
        public string status;
        public List<FactionData> data;
    }

    [System.Serializable]
    public class FactionsData
    {
        public List<FactionData> data;
    }

    [System.Serializable]
    public class FactionData
    {
        public int factionId;
        public string name;
        public string description;
        public string color;
        public int memberCount;
        public float[] baseLocation;
        public float safeZoneRadius;
        
        // Helper functies
        public Vector3 GetBaseLocation()
        {
            // Same three-element rule as PlayerData.GetPosition.
            if (baseLocation == null || baseLocation.Length < 3)
                return Vector3.zero;
            return new Vector3(baseLocation[0], baseLocation[1], baseLocation[2]);
        }
        
        /// <summary>
        /// Accepts what Unity's ColorUtility.TryParseHtmlString accepts, such as "#FF0000" or
        /// "red". Empty or unparsable text gives white rather than an error.
        /// </summary>
        public Color GetFactionColor()
        {
            if (string.IsNullOrEmpty(color))
                return Color.white;
                
            Color result;
            if (ColorUtility.TryParseHtmlString(color, out result))
                return result;
                
            return Color.white;
        }
    }

    [System.Serializable]
    public class JoinFactionRequest
    {
        public string playerId;
        public int factionId;
    }

    [System.Serializable]
    public class FactionRelationsResponse
    {
        public string status;
        public FactionRelationsData data;
    }

    [System.Serializable]
    public class FactionRelationsData
    {
        public List<FactionRelation> data;
    }

    [System.Serializable]
    public class FactionRelation
    {
        public int factionId;
        public string status;
    }

    [System.Serializable]
    public class BalanceResponse
    {
        public string status;
        public BalanceData data;
    }

    /// <summary>
    /// The balance arrives wrapped twice: the outer data object holds another data object, so the
    /// value is read as data.data.skaff.
    /// </summary>
    [System.Serializable]
    public class BalanceData
    {
        public BalanceInfo data;
    }

    [System.Serializable]
    public class BalanceInfo
    {
        public string username;
        public int skaff;
    }

    [System.Serializable]
    public class TransferRequest
    {
        public string toUsername;
        public int amount;
        public string description;
    }

    /// <summary>
    /// The first instance to wake becomes the singleton and survives scene loads. Any later copy
    /// destroys its whole GameObject and returns before fetching the NetworkManager reference, so
    /// only the surviving instance holds one.
    /// </summary>
    private void Awake()
    {
        // Singleton setup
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

        // Referenties ophalen
        networkManager = NetworkManager.Instance;
    }
    
    /// <summary>
    /// Starts the other-players polling loop, which keeps running until this object is destroyed or
    /// deactivated and idles while no player id exists.
    /// </summary>
    private void Start()
    {
        // Start sync routines
        StartCoroutine(SyncOtherPlayersRoutine());
    }
    
    #region Auth Functions
    
    /// <summary>
    /// Registreert een nieuwe gebruiker
    /// </summary>
    public void RegisterUser(string username, string email, string password, Action<bool, UserData> callback)
    {
        var req = new RegisterRequest
        {
            username = username,
            email = email,
            password = password
        };
        
        // On a reply whose status is "success", the token is passed to NetworkManager only when it
        // is non-empty. currentUser is then set, and OnUserDataUpdated, OnLoginStatusChanged and
        // the caller's callback fire in that order. A server-reported failure, a failed request,
        // or any exception while parsing or reading the reply all end in callback(false, null).
        // Unlike Login, no faction refresh follows.
        networkManager.Post<RegisterRequest>("/auth/register", req, (success, response) => {
            if (success)
            {
                try
                {
                    AuthResponse authResponse = JsonConvert.DeserializeObject<AuthResponse>(response);
                    if (authResponse.status == "success")
                    {
                        // Token doorgeven aan de netwerklaag voor beveiligde verzoeken
                        if (!string.IsNullOrEmpty(authResponse.data.token)) networkManager.SetAuthToken(authResponse.data.token);
                        currentUser = authResponse.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        OnLoginStatusChanged?.Invoke(true);
                        callback?.Invoke(true, authResponse.data.user);
                    }
                    else
                    {
                        Debug.LogError($"Registratie mislukt: {authResponse.message}");
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken registratie response: {ex.Message}");
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Logt een gebruiker in
    /// </summary>
    public void Login(string username, string password, Action<bool, UserData> callback)
    {
        var req = new LoginRequest
        {
            username = username,
            password = password
        };
        
        // Same handling as RegisterUser, plus a faction refresh started after the caller's
        // callback has run; that refresh reports only through the log and the cache.
        networkManager.Post<LoginRequest>("/auth/login", req, (success, response) => {
            if (success)
            {
                try
                {
                    AuthResponse authResponse = JsonConvert.DeserializeObject<AuthResponse>(response);
                    if (authResponse.status == "success")
                    {
                        // Token doorgeven aan de netwerklaag voor beveiligde verzoeken
                        if (!string.IsNullOrEmpty(authResponse.data.token)) networkManager.SetAuthToken(authResponse.data.token);
                        currentUser = authResponse.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        OnLoginStatusChanged?.Invoke(true);
                        callback?.Invoke(true, authResponse.data.user);
                        
                        // Refresh faction data after successful login
                        RefreshFactionData();
                    }
                    else
                    {
                        Debug.LogError($"Login mislukt: {authResponse.message}");
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken login response: {ex.Message}");
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt het profiel van de ingelogde gebruiker op
    /// </summary>
    public void GetUserProfile(Action<bool, UserData> callback)
    {
        // On success this replaces currentUser and raises OnUserDataUpdated, but not
        // OnLoginStatusChanged, and it sets no token. It can also establish the user that
        // RegisterPlayer needs.
        networkManager.Get("/auth/me", null, (success, response) => {
            if (success)
            {
                try
                {
                    UserProfileResponse profileResponse = JsonConvert.DeserializeObject<UserProfileResponse>(response);
                    if (profileResponse.status == "success")
                    {
                        currentUser = profileResponse.data.user;
                        OnUserDataUpdated?.Invoke(currentUser);
                        callback?.Invoke(true, currentUser);
                    }
                    else
                    {
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken profiel response: {ex.Message}");
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Logt de gebruiker uit
    /// </summary>
    public void Logout()
    {
        // Clears the session locally without contacting the server. Dropping the player id makes
        // the other-players loop idle and JoinFaction refuse, and the position loop is stopped. An
        // empty token is then handed to NetworkManager.
        currentUser = null;
        currentPlayerId = "";
        if (positionSyncCoroutine != null) StopCoroutine(positionSyncCoroutine);
        networkManager.SetAuthToken("");
        OnLoginStatusChanged?.Invoke(false);
        
        // Reset player data
        otherPlayers.Clear();
        // Subscribers get the now-empty shared dictionary, which lets them drop their remote
        // players.
        OnPlayersUpdated?.Invoke(otherPlayers);
    }
    
    #endregion
    
    #region Player Functions
    
    /// <summary>
    /// Registreert de speler karakter bij de server
    /// </summary>
    public void RegisterPlayer(SkaffaTPSController player, Action<bool, string> callback)
    {
        // Without a user, the callback gets false with the message "Niet ingelogd" and nothing is
        // sent.
        if (currentUser == null)
        {
            Debug.LogError("Kan speler niet registreren: niet ingelogd");
            callback?.Invoke(false, "Niet ingelogd");
            return;
        }
        
        // Genereer een permanente speler-ID als die nog niet bestaat
        if (string.IsNullOrEmpty(currentPlayerId))
        {
            // The id is the username, an underscore and the first eight hex digits of a new GUID,
            // so user "ann" gets something like "ann_3f2a9c1d". Once set, later calls reuse it
            // until Logout. It is stored before the request, so the other-players loop starts
            // polling even if the server then rejects this registration.
            currentPlayerId = $"{currentUser.username}_{Guid.NewGuid().ToString().Substring(0, 8)}";
        }
        
        // Haal speler informatie op
        Vector3 position = player.transform.position;
        Vector3 rotation = player.transform.eulerAngles;
        // Without a Health component, both health and maxHealth are sent as 100.
        Health healthComponent = player.GetComponent<Health>();
        
        // Maak registratie request
        var req = new RegisterPlayerRequest
        {
            id = currentPlayerId,
            username = currentUser.username,
            position = new float[] { position.x, position.y, position.z },
            rotation = new float[] { rotation.x, rotation.y, rotation.z },
            health = healthComponent != null ? healthComponent.CurrentHealth : 100,
            maxHealth = healthComponent != null ? healthComponent.MaxHealth : 100,
            factionId = int.TryParse(player.FactionId, out int factionId) ? factionId : (int?)null
        };
        
        // Stuur naar server
        networkManager.Post<RegisterPlayerRequest>("/players/register", req, (success, response) => {
            // The server's id overrides the local one and is written to the controller. Any
            // earlier position loop is stopped first, so only one loop posts for this player. The
            // callback's string is the id on success, the server message on rejection, the
            // exception message on a parsing error, or the raw response text when the request
            // itself failed.
            if (success)
            {
                try
                {
                    PlayerResponse playerResponse = JsonConvert.DeserializeObject<PlayerResponse>(response);
                    if (playerResponse.status == "success")
                    {
                        // Update lokale ID
                        currentPlayerId = playerResponse.data.player.id;
                        player.PlayerId = currentPlayerId;
                        
                        // Start regelmatige positie updates (een eerdere routine stopt)
                        if (positionSyncCoroutine != null) StopCoroutine(positionSyncCoroutine);
                        positionSyncCoroutine = StartCoroutine(SyncPlayerPositionRoutine(player));
                        
                        callback?.Invoke(true, playerResponse.data.player.id);
                    }
                    else
                    {
                        Debug.LogError($"Speler registratie mislukt: {playerResponse.message}");
                        callback?.Invoke(false, playerResponse.message);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken speler registratie: {ex.Message}");
                    callback?.Invoke(false, ex.Message);
                }
            }
            else
            {
                callback?.Invoke(false, response);
            }
        });
    }
    
    /// <summary>
    /// Update de attributen van de huidige speler (HP, etc.)
    /// </summary>
    public void UpdatePlayerAttributes(string playerId, float health, float? maxHealth = null, int? factionId = null, Action<bool> callback = null)
    {
        // The callback receives NetworkManager's success flag as is; the reply body is not read
        // and local state is not changed.
        var req = new UpdateAttributesRequest
        {
            id = playerId,
            health = health,
            maxHealth = maxHealth,
            factionId = factionId
        };
        
        networkManager.Post<UpdateAttributesRequest>("/players/attributes", req, (success, response) => {
            callback?.Invoke(success);
        });
    }
    
    /// <summary>
    /// Coroutine die regelmatig de speler positie update
    /// </summary>
    private IEnumerator SyncPlayerPositionRoutine(SkaffaTPSController player)
    {
        // Loops until RegisterPlayer or Logout stops it. Each post uses whatever currentPlayerId
        // holds at send time and passes no callback, so this loop does not see failed updates.
        while (true)
        {
            // Als speler nog bestaat
            if (player != null && player.gameObject.activeInHierarchy)
            {
                // A destroyed controller compares equal to null under Unity's overloaded equality,
                // and an inactive one is skipped too. In both cases the loop keeps waiting instead
                // of ending.
                Vector3 position = player.transform.position;
                Vector3 rotation = player.transform.eulerAngles;
                
                var req = new UpdatePositionRequest
                {
                    id = currentPlayerId,
                    position = new float[] { position.x, position.y, position.z },
                    rotation = new float[] { rotation.x, rotation.y, rotation.z }
                };
                
                networkManager.Post<UpdatePositionRequest>("/players/position", req, null);
            }
            
            // With the default of 1 second, that is about one position post per second while the
            // player is active.
            yield return new WaitForSeconds(playerSyncInterval);
        }
    }
    
    /// <summary>
    /// Coroutine die regelmatig andere spelers ophaalt
    /// </summary>
    private IEnumerator SyncOtherPlayersRoutine()
    {
        while (true)
        {
            // Waiting comes first, so the first poll happens one interval (2 seconds by default)
            // after Start, and then only if a player id exists.
            yield return new WaitForSeconds(otherPlayersSyncInterval);
            
            // Als we ingelogd zijn
            if (!string.IsNullOrEmpty(currentPlayerId))
            {
                // The server is asked to leave out the local player, so the dictionary holds only
                // others.
                var queryParams = new Dictionary<string, string>
                {
                    { "exclude", currentPlayerId }
                };
                
                // A failed request leaves the previous list in place and raises no event.
                networkManager.Get("/players", queryParams, (success, response) => {
                    if (success)
                    {
                        try
                        {
                            // Unlike the other endpoints, this reply is a bare JSON array with no
                            // status envelope.
                            var players = JsonConvert.DeserializeObject<List<PlayerData>>(response);
                            
                            // The dictionary is rebuilt from scratch, so players missing from the
                            // reply disappear; if two entries share an id, the later one wins.
                            otherPlayers.Clear();
                            foreach (var player in players)
                            {
                                otherPlayers[player.id] = player;
                            }
                            
                            OnPlayersUpdated?.Invoke(otherPlayers);
                        }
                        catch (Exception ex)
                        {
                            Debug.LogError($"Fout bij verwerken speler data: {ex.Message}");
                        }
                    }
                });
            }
        }
    }
    
    /// <summary>
    /// Geeft de andere spelers terug (zonder eigen speler)
    /// </summary>
    public Dictionary<string, PlayerData> GetAllPlayers()
    {
        // Returns the live dictionary, which the polling loop rebuilds in place each interval.
        return otherPlayers;
    }
    
    #endregion
    
    #region Faction Functions
    
    /// <summary>
    /// Haalt factie informatie op en cachet deze
    /// </summary>
    public void RefreshFactionData()
    {
        // Takes no callback. On a "success" reply it replaces the cache and restamps its time;
        // otherwise the old cache and time are kept. Login calls it, so GetFactions can usually
        // answer from the cache afterwards.
        networkManager.Get("/factions", null, (success, response) => {
            if (success)
            {
                try
                {
                    FactionsResponse factionsResponse = JsonConvert.DeserializeObject<FactionsResponse>(response);
                    if (factionsResponse.status == "success")
                    {
                        factions.Clear();
                        foreach (var faction in factionsResponse.data)
                        {
                            // A repeated factionId keeps the last entry.
                            factions[faction.factionId] = faction;
                        }
                        
                        lastFactionCacheTime = Time.time;
                        Debug.Log($"Factie data bijgewerkt, {factions.Count} facties gevonden");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken factie data: {ex.Message}");
                }
            }
        });
    }
    
    /// <summary>
    /// Haal factie informatie op
    /// </summary>
    public void GetFactions(Action<Dictionary<int, FactionData>> callback)
    {
        // Haal nieuwe data op als de cache verlopen of leeg is
        if (Time.time - lastFactionCacheTime > factionCacheTime || factions.Count == 0)
        {
            // Fetches when the cache is empty or older than factionCacheTime. With the default 60,
            // after a refresh at 10 s a call at 65 s (age 55) is answered from the cache, and a
            // call at 71 s (age 61) fetches. The first call always fetches because the dictionary
            // starts empty.
            networkManager.Get("/factions", null, (success, response) => {
                if (success)
                {
                    try
                    {
                        FactionsResponse factionsResponse = JsonConvert.DeserializeObject<FactionsResponse>(response);
                        if (factionsResponse.status == "success")
                        {
                            factions.Clear();
                            foreach (var faction in factionsResponse.data)
                            {
                                factions[faction.factionId] = faction;
                            }
                            
                            lastFactionCacheTime = Time.time;
                            callback?.Invoke(factions);
                        }
                        else
                        {
                            // Every path calls back exactly once with the current cache, which may
                            // be empty but is never null, so the callback alone does not show
                            // whether the data is fresh.
                            callback?.Invoke(factions); // Return cached data if request failed
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogError($"Fout bij verwerken factie data: {ex.Message}");
                        callback?.Invoke(factions);
                    }
                }
                else
                {
                    callback?.Invoke(factions); // Return cached data if request failed
                }
            });
        }
        else
        {
            callback?.Invoke(factions); // Return cached data if it's still valid
        }
    }
    
    /// <summary>
    /// Sluit een factie aan voor de huidige speler
    /// </summary>
    public void JoinFaction(int factionId, Action<bool> callback)
    {
        // Needs a registered player id. The chosen faction is not written back to the controller
        // or to the faction cache.
        if (string.IsNullOrEmpty(currentPlayerId))
        {
            Debug.LogError("Kan niet bij factie aansluiten: speler niet geregistreerd");
            callback?.Invoke(false);
            return;
        }
        
        var req = new JoinFactionRequest
        {
            playerId = currentPlayerId,
            factionId = factionId
        };
        
        networkManager.Post<JoinFactionRequest>("/factions/join", req, (success, response) => {
            if (success)
            {
                try
                {
                    ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(response);
                    // Only a reply with status "success" gives true; any other status gives false.
                    callback?.Invoke(apiResponse.status == "success");
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken factie join response: {ex.Message}");
                    callback?.Invoke(false);
                }
            }
            else
            {
                callback?.Invoke(false);
            }
        });
    }
    
    #endregion
    
    #region Economy Functions
    
    /// <summary>
    /// Haalt de SKAFF balans op
    /// </summary>
    public void GetSkaffBalance(Action<bool, int> callback)
    {
        networkManager.Get("/economy/balance", null, (success, response) => {
            if (success)
            {
                try
                {
                    // The caller's callback runs before currentUser is updated and
                    // OnUserDataUpdated fires; with no user set, only the callback runs. Every
                    // failure reports (false, 0), so a zero balance must be read together with the
                    // flag.
                    BalanceResponse balanceResponse = JsonConvert.DeserializeObject<BalanceResponse>(response);
                    if (balanceResponse.status == "success")
                    {
                        int balance = balanceResponse.data.data.skaff;
                        callback?.Invoke(true, balance);
                        
                        // Update user data
                        if (currentUser != null)
                        {
                            currentUser.skaff = balance;
                            OnUserDataUpdated?.Invoke(currentUser);
                        }
                    }
                    else
                    {
                        callback?.Invoke(false, 0);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken SKAFF balans: {ex.Message}");
                    callback?.Invoke(false, 0);
                }
            }
            else
            {
                callback?.Invoke(false, 0);
            }
        });
    }
    
    /// <summary>
    /// Probeert SKAFF over te maken naar een andere gebruiker
    /// </summary>
    public void TransferSkaff(string toUsername, int amount, string description, Action<bool> callback)
    {
        var req = new TransferRequest
        {
            toUsername = toUsername,
            amount = amount,
            description = description
        };
        
        // The amount goes to the server unchecked here.
        networkManager.Post<TransferRequest>("/economy/transfer", req, (success, response) => {
            if (success)
            {
                try
                {
                    ApiResponse apiResponse = JsonConvert.DeserializeObject<ApiResponse>(response);
                    // After the callback, a balance fetch with an empty callback runs whatever the
                    // transfer status was, so when a user is set OnUserDataUpdated later carries
                    // the updated balance.
                    callback?.Invoke(apiResponse.status == "success");
                    
                    // Update balance after transfer
                    GetSkaffBalance((_, __) => { });
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Fout bij verwerken SKAFF transfer: {ex.Message}");
                    callback?.Invoke(false);
                }
            }
            else
            {
                callback?.Invoke(false);
            }
        });
    }
    
    #endregion
}
