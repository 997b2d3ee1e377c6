/*
 * Keeps a client-side cache of factions, the player's own faction, active wars and the territory
 * map, filled through asynchronous FactionWarAPI calls whose callbacks overwrite or extend the
 * cache and then raise the matching static event. Start fetches all three data sets once; after
 * that Update polls only the faction list on a timer, while wars and territories change only
 * through explicit refresh calls or local additions after a declaration or claim succeeds. The
 * player's faction is read from the faction list, and every membership-dependent action checks it
 * first, so those guards only work after a faction fetch has returned. Successful kills and
 * territory claims credit SKAFF through EconomyManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Centrale manager voor faction wars en territory management met API integratie
/// </summary>
public class FactionWarManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake; any later instance destroys its own GameObject, so
    /// one manager lives across scene loads.
    /// </summary>
    public static FactionWarManager Instance { get; private set; }

    [Header("Faction Settings")]
    [Tooltip("Update interval voor faction data in seconden")]
    public float updateInterval = 15f;

    [Header("Faction UI")]
    public GameObject factionUI;
    public GameObject territoryMapUI;

    [Header("Territory Settings")]
    [Tooltip("Minimum afstand tussen territory claims")]
    public float minTerritoryDistance = 50f;
    [Tooltip("Default territory radius")]
    public float defaultTerritoryRadius = 25f;

    // Current data
    private List<FactionWarAPI.Faction> allFactions = new List<FactionWarAPI.Faction>();
    private FactionWarAPI.Faction currentFaction;
    private List<FactionWarAPI.FactionWar> activeWars = new List<FactionWarAPI.FactionWar>();
    private List<FactionWarAPI.Territory> territoryMap = new List<FactionWarAPI.Territory>();
    /// <summary>
    /// Starts at 0, so the first timed refresh in Update happens once Time.time reaches
    /// updateInterval; the startup fetch comes from Start instead.
    /// </summary>
    private float lastUpdate;
    private bool isInitialized;

    // Events
    public static event Action<List<FactionWarAPI.Faction>> OnFactionsUpdated;
    public static event Action<FactionWarAPI.Faction> OnFactionJoined;
    public static event Action OnFactionLeft;
    public static event Action<List<FactionWarAPI.FactionWar>> OnWarsUpdated;
    public static event Action<List<FactionWarAPI.Territory>> OnTerritoryMapUpdated;
    public static event Action<FactionWarAPI.Territory> OnTerritoryClaimSuccessful;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void Start()
    {
        InitializeFactionSystem();
    }

    private void Update()
    {
        // Skips polling until InitializeFactionSystem has run. The flag is set right after the
        // requests are sent, not when their callbacks return.
        if (!isInitialized) return;

        // Auto-refresh faction data
        if (Time.time - lastUpdate >= updateInterval)
        {
            lastUpdate = Time.time;
            RefreshFactionData();
        }
    }

    /// <summary>
    /// Initialiseer faction systeem met API integratie
    /// </summary>
    public void InitializeFactionSystem()
    {
        // The three requests are independent and their callbacks may come back in any order; each
        // one fills only its own cache field.
        RefreshFactionData();
        RefreshTerritoryMap();
        RefreshActiveWars();
        isInitialized = true;
    }

    /// <summary>
    /// Refresh faction data van server
    /// </summary>
    public void RefreshFactionData()
    {
        // On failure or a null list the previous cache and currentFaction stay as they were and no
        // event fires.
        FactionWarAPI.GetFactions(delegate(bool success, List<FactionWarAPI.Faction> factions)
        {
            if (success && factions != null)
            {
                // The event receives this same list instance, so listeners and the AllFactions
                // property share the manager's list.
                allFactions = factions;
                
                // Vind current player's faction
                currentFaction = factions.Find(f => f.is_member);
                
                OnFactionsUpdated?.Invoke(factions);
                Debug.Log($"[FactionWarManager] Loaded {factions.Count} factions");
            }
        });
    }

    /// <summary>
    /// Refresh territory map van server
    /// </summary>
    public void RefreshTerritoryMap()
    {
        FactionWarAPI.GetTerritoryMap(delegate(bool success, List<FactionWarAPI.Territory> territories)
        {
            if (success && territories != null)
            {
                territoryMap = territories;
                OnTerritoryMapUpdated?.Invoke(territories);
                Debug.Log($"[FactionWarManager] Loaded {territories.Count} territories");
            }
        });
    }

    /// <summary>
    /// Refresh actieve wars van server
    /// </summary>
    public void RefreshActiveWars()
    {
        FactionWarAPI.GetActiveWars(delegate(bool success, List<FactionWarAPI.FactionWar> wars)
        {
            if (success && wars != null)
            {
                activeWars = wars;
                OnWarsUpdated?.Invoke(wars);
                Debug.Log($"[FactionWarManager] Loaded {wars.Count} active wars");
            }
        });
    }

    /// <summary>
    /// Maak nieuwe faction (player wordt leader)
    /// </summary>
    /// <param name="name">Faction naam</param>
    /// <param name="description">Faction beschrijving</param>
    public void CreateFaction(string name, string description)
    {
        // Uses the cached membership, so before the first faction fetch returns currentFaction is
        // null and this guard lets the call through.
        if (currentFaction != null)
        {
            Debug.LogWarning("[FactionWarManager] Already member of a faction");
            return;
        }

        FactionWarAPI.CreateFaction(name, description, delegate(bool success, FactionWarAPI.Faction faction)
        {
            if (success && faction != null)
            {
                currentFaction = faction;
                OnFactionJoined?.Invoke(faction);
                // Re-fetches the full list so allFactions includes the new faction and
                // currentFaction is replaced by the server's copy flagged is_member.
                RefreshFactionData();
                Debug.Log($"[FactionWarManager] Created faction: {faction.name}");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to create faction");
            }
        });
    }

    /// <summary>
    /// Join bestaande faction
    /// </summary>
    /// <param name="factionId">Faction ID om te joinen</param>
    public void JoinFaction(int factionId)
    {
        if (currentFaction != null)
        {
            Debug.LogWarning("[FactionWarManager] Already member of a faction");
            return;
        }

        // The callback returns only a message, so the joined faction object has to come from the
        // cached allFactions.
        FactionWarAPI.JoinFaction(factionId, delegate(bool success, string message)
        {
            if (success)
            {
                // Update current faction info
                FactionWarAPI.Faction faction = allFactions.Find(f => f.id == factionId);
                // If the faction isn't in the cache, OnFactionJoined is skipped, but the refresh
                // below still sets currentFaction from the server's is_member flag.
                if (faction != null)
                {
                    currentFaction = faction;
                    // Sets the flag on the shared cached object, so the entry in allFactions
                    // changes too.
                    currentFaction.is_member = true;
                    OnFactionJoined?.Invoke(faction);
                }
                RefreshFactionData();
                Debug.Log($"[FactionWarManager] Joined faction: {message}");
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to join faction: {message}");
            }
        });
    }

    /// <summary>
    /// Leave huidige faction
    /// </summary>
    public void LeaveFaction()
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Not member of any faction");
            return;
        }

        FactionWarAPI.LeaveFaction(delegate(bool success, string message)
        {
            if (success)
            {
                // Cleared before the refresh so IsInFaction reports false at once, without waiting
                // for the server list.
                currentFaction = null;
                OnFactionLeft?.Invoke();
                RefreshFactionData();
                Debug.Log($"[FactionWarManager] Left faction: {message}");
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to leave faction: {message}");
            }
        });
    }

    /// <summary>
    /// Verklaar oorlog tegen andere faction
    /// </summary>
    /// <param name="targetFactionId">Target faction ID</param>
    public void DeclareWar(int targetFactionId)
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to declare war");
            return;
        }

        FactionWarAPI.DeclareWar(targetFactionId, delegate(bool success, FactionWarAPI.FactionWar war)
        {
            if (success && war != null)
            {
                // Appends to the cached list rather than re-fetching, and the event receives that
                // same list instance.
                activeWars.Add(war);
                OnWarsUpdated?.Invoke(activeWars);
                Debug.Log($"[FactionWarManager] War declared against faction {targetFactionId}");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to declare war");
            }
        });
    }

    /// <summary>
    /// Registreer een kill voor je faction
    /// </summary>
    /// <param name="victimPlayerId">Player ID van het slachtoffer</param>
    /// <param name="killMethod">Kill methode (combat, stamina, etc.)</param>
    public void RegisterKill(int victimPlayerId, string killMethod = "combat")
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to register kills");
            return;
        }

        // On success the local player gets 50 SKAFF per registered kill, credited under the id
        // from GetCurrentPlayerId.
        FactionWarAPI.RegisterKill(victimPlayerId, killMethod, delegate(bool success, string message)
        {
            if (success)
            {
                Debug.Log($"[FactionWarManager] Kill registered: {message}");
                // Player krijgt bonus SKAFF
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), 50);
            }
            else
            {
                Debug.LogError($"[FactionWarManager] Failed to register kill: {message}");
            }
        });
    }

    /// <summary>
    /// Claim territory op huidige locatie
    /// </summary>
    /// <param name="position">Claim positie</param>
    public void ClaimTerritory(Vector3 position)
    {
        if (currentFaction == null)
        {
            Debug.LogWarning("[FactionWarManager] Must be member of faction to claim territory");
            return;
        }

        // Check minimum distance
        if (IsTooCloseToExistingTerritory(position))
        {
            Debug.LogWarning("[FactionWarManager] Too close to existing territory");
            return;
        }

        // Only x and z are sent; height plays no part in territory position.
        FactionWarAPI.ClaimTerritory(position.x, position.z, delegate(bool success, FactionWarAPI.Territory territory)
        {
            if (success && territory != null)
            {
                // Added locally instead of reloading the map, so the next distance check sees the
                // new claim at once. On success the player also gets 100 SKAFF.
                territoryMap.Add(territory);
                OnTerritoryClaimSuccessful?.Invoke(territory);
                OnTerritoryMapUpdated?.Invoke(territoryMap);
                
                // Player krijgt SKAFF voor territory claim
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), 100);
                Debug.Log($"[FactionWarManager] Territory claimed at ({position.x:F1}, {position.z:F1})");
            }
            else
            {
                Debug.LogError("[FactionWarManager] Failed to claim territory");
            }
        });
    }

    /// <summary>
    /// Check of positie te dicht bij bestaande territory is
    /// </summary>
    /// <param name="position">Te checken positie</param>
    /// <returns>True als te dicht bij bestaande territory</returns>
    private bool IsTooCloseToExistingTerritory(Vector3 position)
    {
        // Returns true at the first territory that is too close. An empty map always allows the
        // claim.
        foreach (FactionWarAPI.Territory territory in territoryMap)
        {
            float dist = Vector2.Distance(
                new Vector2(position.x, position.z), 
                new Vector2(territory.x_coordinate, territory.z_coordinate)
            );
            
            // Als binnen territory radius + minimum distance
            float combinedRadius = territory.radius + minTerritoryDistance;
            if (dist < combinedRadius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Check of speler in vijandelijke territory is
    /// </summary>
    /// <param name="position">Te checken positie</param>
    /// <returns>True als in vijandelijke territory</returns>
    public bool IsInEnemyTerritory(Vector3 position)
    {
        // A player without a faction never counts as inside enemy territory, even when standing
        // inside a claimed area.
        if (currentFaction == null) return false;

        foreach (FactionWarAPI.Territory territory in territoryMap)
        {
            // Any territory whose owner id differs from the player's faction counts as enemy; the
            // activeWars list is not consulted.
            if (territory.faction_id != currentFaction.id)
            {
                float dist = Vector2.Distance(
                    new Vector2(position.x, position.z), 
                    new Vector2(territory.x_coordinate, territory.z_coordinate)
                );
                
                // The boundary is inclusive: a point exactly radius away counts as inside.
                if (dist <= territory.radius)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Get territory op specifieke positie
    /// </summary>
    /// <param name="position">Te checken positie</param>
    /// <returns>Territory op die positie of null</returns>
    public FactionWarAPI.Territory GetTerritoryAtPosition(Vector3 position)
    {
        // Where territories overlap, the first match in list order is returned; null if the point
        // lies inside none.
        foreach (FactionWarAPI.Territory territory in territoryMap)
        {
            float dist = Vector2.Distance(
                new Vector2(position.x, position.z), 
                new Vector2(territory.x_coordinate, territory.z_coordinate)
            );
            
            if (dist <= territory.radius)
            {
                return territory;
            }
        }
        return null;
    }

    /// <summary>
    /// Toon faction UI
    /// </summary>
    public void ShowFactionUI()
    {
        if (factionUI != null)
        {
            factionUI.SetActive(true);
            // Showing the panel also requests a fresh faction list; hiding it sends no request.
            RefreshFactionData();
        }
    }

    /// <summary>
    /// Verberg faction UI
    /// </summary>
    public void HideFactionUI()
    {
        if (factionUI != null)
        {
            factionUI.SetActive(false);
        }
    }

    /// <summary>
    /// Toon territory map UI
    /// </summary>
    public void ShowTerritoryMapUI()
    {
        if (territoryMapUI != null)
        {
            territoryMapUI.SetActive(true);
            RefreshTerritoryMap();
        }
    }

    /// <summary>
    /// Verberg territory map UI
    /// </summary>
    public void HideTerritoryMapUI()
    {
        if (territoryMapUI != null)
        {
            territoryMapUI.SetActive(false);
        }
    }

    /// <summary>
    /// Get huidige player ID
    /// </summary>
    private string GetCurrentPlayerId()
    {
        // Searches the scene on each call; if no SkaffaTPSController exists, or it returns null,
        // the id falls back to "unknown".
        SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
        return playerController?.GetPlayerId() ?? "unknown";
    }

    // Public properties
    public List<FactionWarAPI.Faction> AllFactions => allFactions;
    public FactionWarAPI.Faction CurrentFaction => currentFaction;
    public List<FactionWarAPI.FactionWar> ActiveWars => activeWars;
    public List<FactionWarAPI.Territory> TerritoryMap => territoryMap;
    public bool IsInFaction => currentFaction != null;

    /// <summary>
    /// Check if two players are enemies (different factions)
    /// </summary>
    public bool AreEnemies(string playerIdA, string playerIdB)
    {
        // Delegates to FactionManager and does not use this manager's cached faction data.
        return FactionManager.AreEnemies(playerIdA, playerIdB);
    }
}
