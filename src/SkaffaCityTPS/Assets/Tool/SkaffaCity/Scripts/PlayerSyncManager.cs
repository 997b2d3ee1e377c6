/*
 * Keeps the local player's state in step with a server and mirrors the other players the server
 * reports. Start registers the player and starts a one-second polling coroutine. Update uses two
 * timers to post position updates and health/faction updates through the shared NetworkManager.
 * Each poll response goes to ProcessPlayerData, which updates or spawns a NetworkPlayer for each
 * remote id in otherPlayers and destroys those no longer listed. Every outgoing payload carries
 * playerId as its "id", and positions and rotations travel as three-float arrays, with rotations
 * as Euler angles in degrees.
 */
using UnityEngine;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections;

public class PlayerSyncManager : MonoBehaviour
{
    [Header("Synchronization Settings")]
    [Tooltip("Hoe vaak positie-updates naar de server worden gestuurd (in seconden)")]
    public float positionSyncInterval = 0.2f;
    
    [Tooltip("Hoe vaak attributen zoals health worden gesynchroniseerd (in seconden)")]
    public float attributeSyncInterval = 1.0f;
    
    [Tooltip("Minimale afstand die een speler moet bewegen om een update te sturen")]
    public float minPositionDelta = 0.1f;
    
    [Header("Interpolation")]
    [Tooltip("Hoe soepel andere spelers bewegen (0 = geen interpolatie, 1 = maximale smoothing)")]
    [Range(0f, 1f)]
    public float positionInterpolation = 0.8f;
    
    // Lokale referenties
    private Vector3 lastSyncedPosition;
    private Quaternion lastSyncedRotation;
    private float positionSyncTimer = 0f;
    private float attributeSyncTimer = 0f;
    /// <summary>
    /// Holds remote players keyed by the server's id string. Only ProcessPlayerData adds or removes
    /// entries, and it destroys a value's GameObject when that id drops out of a poll.
    /// </summary>
    private Dictionary<string, NetworkPlayer> otherPlayers = new Dictionary<string, NetworkPlayer>();
    
    // Spelereigenschappen
    private string playerId;
    private NetworkManager networkManager;
    private SkaffaTPSController playerController;
    private Health healthComponent;
    
    // Player-referenties
    public GameObject playerModelPrefab;
    
    void Start()
    {
        // Read once here. RegisterPlayer waits on this field, and the sync methods call it without
        // a null check.
        networkManager = NetworkManager.Instance;
        playerController = GetComponent<SkaffaTPSController>();
        healthComponent = GetComponent<Health>();
        
        // Without a controller, playerId stays null, and that null is then sent as the id in every
        // payload and as the exclude value of each poll.
        if (playerController != null)
        {
            // Gebruik het apparaat-ID als unieke ID voor deze speler
            playerId = SystemInfo.deviceUniqueIdentifier;
        }
        else
        {
            Debug.LogError("[PlayerSyncManager] Geen SkaffaTPSController gevonden!");
        }
        
        // Initialiseer positie
        lastSyncedPosition = transform.position;
        // Starting from the current transform means Update posts no position until the player
        // moves more than minPositionDelta from the spawn point.
        lastSyncedRotation = transform.rotation;
        
        // Registreer speler bij server
        StartCoroutine(RegisterPlayer());
        
        // Start met het ophalen van andere spelers
        StartCoroutine(FetchOtherPlayers());
    }
    
    void Update()
    {
        // Tijdtelling voor synchronisatie
        positionSyncTimer += Time.deltaTime;
        attributeSyncTimer += Time.deltaTime;
        
        // Controleer of we positie moeten synchroniseren (alleen als bewegingsafstand significant is)
        if (positionSyncTimer >= positionSyncInterval && 
            Vector3.Distance(transform.position, lastSyncedPosition) > minPositionDelta)
        {
            SyncPosition();
            // The timer is only reset after a post, so it keeps growing while the player stands
            // still. After 3 seconds idle, the first frame that moves more than 0.1 units sends at
            // once instead of waiting another 0.2 seconds.
            positionSyncTimer = 0f;
        }
        
        // Controleer of we attributen moeten synchroniseren
        if (attributeSyncTimer >= attributeSyncInterval)
        {
            // Runs every attributeSyncInterval even if nothing changed. The timer is reset even
            // when SyncAttributes returns early because there is no Health component.
            SyncAttributes();
            attributeSyncTimer = 0f;
        }
    }
    
    /// <summary>
    /// Sends one full snapshot (transform, health with 100 as fallback, faction, saved username) to
    /// /players/register. The result is only logged, and the posts from Update do not wait for it.
    /// </summary>
    private IEnumerator RegisterPlayer()
    {
        // Wacht tot NetworkManager instantie beschikbaar is
        yield return new WaitUntil(() => networkManager != null);
        
        // Maak speler-data klaar
        var playerData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "position", new float[] { transform.position.x, transform.position.y, transform.position.z } },
            { "rotation", new float[] { transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z } },
            { "health", healthComponent != null ? healthComponent.CurrentHealth : 100 },
            { "maxHealth", healthComponent != null ? healthComponent.MaxHealth : 100 },
            { "factionId", FactionManager.GetFaction(playerId) },
            { "username", PlayerPrefs.GetString("SavedUsername", "Unnamed Player") }
        };
        
        // Gebruik NetworkManager om speler te registreren
        networkManager.Post<Dictionary<string, object>>("/players/register", playerData, (success, response) => {
            if (success)
            {
                Debug.Log("[PlayerSyncManager] Speler geregistreerd bij server");
            }
            else
            {
                Debug.LogError($"[PlayerSyncManager] Fout bij registreren: {response}");
            }
        });
    }
    
    private void SyncPosition()
    {
        // Maak positie-data klaar
        var positionData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "position", new float[] { transform.position.x, transform.position.y, transform.position.z } },
            { "rotation", new float[] { transform.rotation.eulerAngles.x, transform.rotation.eulerAngles.y, transform.rotation.eulerAngles.z } }
        };
        
        // Gebruik NetworkManager om positie te updaten
        networkManager.Post<Dictionary<string, object>>("/players/position", positionData, null);
        
        // Updating the baseline after the post makes the next distance check in Update measure
        // movement since this send, not since the last frame.
        lastSyncedPosition = transform.position;
        lastSyncedRotation = transform.rotation;
    }
    
    private void SyncAttributes()
    {
        // Without a Health component no attribute post is made at all, so faction changes are not
        // sent either.
        if (healthComponent == null) return;
        
        // Maak attribuut-data klaar
        var attributeData = new Dictionary<string, object>
        {
            { "id", playerId },
            { "health", healthComponent.CurrentHealth },
            { "maxHealth", healthComponent.MaxHealth },
            { "factionId", FactionManager.GetFaction(playerId) }
        };
        
        // Gebruik NetworkManager om attributen te updaten
        networkManager.Post<Dictionary<string, object>>("/players/attributes", attributeData, null);
    }
    
    private IEnumerator FetchOtherPlayers()
    {
        // Unity stops this loop when the object is disabled or destroyed. A request goes out every
        // second whether or not the previous one has answered, and each answer is handled
        // separately by ProcessPlayerData.
        while (true)
        {
            yield return new WaitForSeconds(1.0f);
            
            var queryParams = new Dictionary<string, string>
            {
                { "exclude", playerId }
            };
            
            // Gebruik NetworkManager om andere spelers op te halen
            networkManager.Get("/players", queryParams, (success, response) => {
                if (success)
                {
                    ProcessPlayerData(response);
                }
            });
        }
    }
    
    private void ProcessPlayerData(string jsonData)
    {
        try
        {
            // Values come back as Json.NET types, so nested arrays are JArray and numbers are long
            // or double. The Convert calls below turn these into int and float.
            var players = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonData);
            
            // Houd bij welke spelers nog actief zijn
            HashSet<string> activePlayerIds = new HashSet<string>();
            
            foreach (var playerData in players)
            {
                // This local playerId shadows the field. An entry without an "id" key throws and
                // lands in the catch below.
                string playerId = playerData["id"].ToString();
                // The poll already excludes the device id sent as playerId. This line also skips
                // an entry whose id equals the controller's PlayerId.
                if (playerController != null && playerId == playerController.PlayerId) continue; // de lokale speler onder zijn account-id
                activePlayerIds.Add(playerId);
                
                Vector3 position = DeserializeVector3((Newtonsoft.Json.Linq.JArray)playerData["position"]);
                Quaternion rotation = DeserializeQuaternion((Newtonsoft.Json.Linq.JArray)playerData["rotation"]);
                
                // Example: with A and B stored and a response listing B and C, B is updated here,
                // C is spawned in the else branch, and A is destroyed by the removal pass.
                if (otherPlayers.ContainsKey(playerId))
                {
                    // Update bestaande speler
                    otherPlayers[playerId].UpdatePosition(position, rotation, positionInterpolation);
                    
                    // Update attributen als ze aanwezig zijn
                    if (playerData.ContainsKey("health") && playerData.ContainsKey("maxHealth"))
                    {
                        int health = Convert.ToInt32(playerData["health"]);
                        int maxHealth = Convert.ToInt32(playerData["maxHealth"]);
                        otherPlayers[playerId].UpdateHealth(health, maxHealth);
                    }
                    
                    // Update factie
                    if (playerData.ContainsKey("factionId"))
                    {
                        int factionId = Convert.ToInt32(playerData["factionId"]);
                        otherPlayers[playerId].UpdateFaction(factionId);
                    }
                }
                else
                {
                    // Maak nieuwe speler
                    GameObject playerObj = Instantiate(playerModelPrefab, position, rotation);
                    // Reuses a NetworkPlayer already on the prefab, otherwise adds one, so the
                    // prefab does not need the component.
                    NetworkPlayer networkPlayer = playerObj.GetComponent<NetworkPlayer>() ?? playerObj.AddComponent<NetworkPlayer>();
                    // Absent fields fall back to "Unnamed Player", 100/100 health and faction -1.
                    networkPlayer.Initialize(
                        playerId,
                        playerData.ContainsKey("username") ? playerData["username"].ToString() : "Unnamed Player",
                        position,
                        rotation, 
                        playerData.ContainsKey("health") ? Convert.ToInt32(playerData["health"]) : 100,
                        playerData.ContainsKey("maxHealth") ? Convert.ToInt32(playerData["maxHealth"]) : 100,
                        playerData.ContainsKey("factionId") ? Convert.ToInt32(playerData["factionId"]) : -1
                    );
                    
                    otherPlayers.Add(playerId, networkPlayer);
                }
            }
            
            // Verwijder spelers die niet meer actief zijn
            List<string> playersToRemove = new List<string>();
            // Ids are gathered first because removing from a dictionary while enumerating its Keys
            // throws InvalidOperationException.
            foreach (string id in otherPlayers.Keys)
            {
                if (!activePlayerIds.Contains(id))
                {
                    playersToRemove.Add(id);
                }
            }
            
            foreach (string id in playersToRemove)
            {
                // Unity's overloaded equality treats an already destroyed object as null, so an
                // entry whose object was destroyed elsewhere is just dropped from the dictionary.
                if (otherPlayers[id] != null && otherPlayers[id].gameObject != null)
                {
                    Destroy(otherPlayers[id].gameObject);
                }
                otherPlayers.Remove(id);
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as malformed JSON, an absent key or a short array, aborts the rest
            // of this batch. Players spawned before the error stay, and the removal pass waits for
            // the next successful poll.
            Debug.LogError($"[PlayerSyncManager] Fout bij verwerken speler data: {ex.Message}");
        }
    }
    
    private Vector3 DeserializeVector3(Newtonsoft.Json.Linq.JArray array)
    {
        // Reads the first three elements. A shorter array throws an out-of-range exception that
        // ProcessPlayerData catches.
        return new Vector3(
            Convert.ToSingle(array[0]),
            Convert.ToSingle(array[1]),
            Convert.ToSingle(array[2])
        );
    }
    
    /// <summary>
    /// Reverses how SyncPosition sends rotation: the three values are Euler angles in degrees,
    /// rebuilt with Quaternion.Euler.
    /// </summary>
    private Quaternion DeserializeQuaternion(Newtonsoft.Json.Linq.JArray array)
    {
        // Converteer euler angles naar quaternion
        return Quaternion.Euler(
            Convert.ToSingle(array[0]),
            Convert.ToSingle(array[1]),
            Convert.ToSingle(array[2])
        );
    }
} 
