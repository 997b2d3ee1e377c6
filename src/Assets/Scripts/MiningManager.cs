/*
 * Keeps a cached list of mining locations and the player's current mining session, loaded through
 * asynchronous MiningAPI calls whose callbacks update the cache and raise static events. Start
 * loads locations and the session once; Update then re-polls the session status every
 * updateInterval seconds. Starting and completing a session go through the server, with SKAFF
 * subtracted or added through EconomyManager based on the session's skaff_reward. The checks
 * against starting a second session compare the cached status to "active", so they reflect the
 * state of the last server response.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// Centrale manager voor mining operaties met API integratie
/// </summary>
public class MiningManager : MonoBehaviour
{
    public static MiningManager Instance { get; private set; }

    [Header("Mining Settings")]
    [Tooltip("Tijd in seconden tussen mining updates")]
    public float updateInterval = 5f;

    [Header("Mining UI")]
    public GameObject miningUI;
    public Transform locationListParent;
    public GameObject locationItemPrefab;

    // Events
    public static event Action<List<MiningAPI.MiningLocation>> OnLocationsUpdated;
    public static event Action<MiningAPI.MiningSession> OnMiningStarted;
    public static event Action<MiningAPI.MiningSession> OnMiningCompleted;
    public static event Action<MiningAPI.MiningSession> OnMiningStatusUpdated;

    // Data
    private List<MiningAPI.MiningLocation> availableLocations = new List<MiningAPI.MiningLocation>();
    /// <summary>
    /// Null when there is no session. The status poll, a start and a completion all overwrite it.
    /// </summary>
    private MiningAPI.MiningSession currentSession;
    private float lastUpdate;
    private bool isInitialized;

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
        InitializeMining();
    }

    private void Update()
    {
        if (!isInitialized) return;

        // Auto-update mining status
        if (Time.time - lastUpdate >= updateInterval)
        {
            lastUpdate = Time.time;
            // Only the session status is polled on a timer; locations reload only through
            // RefreshMiningLocations or ShowMiningUI.
            UpdateMiningStatus();
        }
    }

    /// <summary>
    /// Initialiseer mining systeem met API integratie
    /// </summary>
    public void InitializeMining()
    {
        RefreshMiningLocations();
        UpdateMiningStatus();
        isInitialized = true;
    }

    /// <summary>
    /// Laad mining locaties van server
    /// </summary>
    public void RefreshMiningLocations()
    {
        MiningAPI.GetMiningLocations(delegate(bool success, List<MiningAPI.MiningLocation> locations)
        {
            if (success && locations != null)
            {
                availableLocations = locations;
                OnLocationsUpdated?.Invoke(locations);
                Debug.Log($"[MiningManager] Loaded {locations.Count} mining locations");
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to load mining locations");
            }
        });
    }

    /// <summary>
    /// Start mining op een locatie
    /// </summary>
    /// <param name="locationId">Mining locatie ID</param>
    public void StartMining(int locationId)
    {
        // A cached session in any status other than "active" does not block a new start.
        if (currentSession != null && currentSession.status == "active")
        {
            Debug.LogWarning("[MiningManager] Already have active mining session");
            return;
        }

        MiningAPI.StartMining(locationId, delegate(bool success, MiningAPI.MiningSession session)
        {
            if (success && session != null)
            {
                currentSession = session;
                OnMiningStarted?.Invoke(session);
                Debug.Log($"[MiningManager] Started mining at location {locationId}");
                
                // Update player SKAFF als er kosten zijn
                if (session.skaff_reward < 0)
                {
                    EconomyManager.SubtractSKAFF(GetCurrentPlayerId(), Mathf.Abs(session.skaff_reward.Value));
                }
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to start mining");
            }
        });
    }

    /// <summary>
    /// Voltooi huidige mining sessie
    /// </summary>
    public void CompleteMining()
    {
        if (currentSession == null)
        {
            Debug.LogWarning("[MiningManager] No active mining session to complete");
            return;
        }

        // The session id is read now, so the request targets the session cached at call time.
        MiningAPI.CompleteMining(currentSession.id, delegate(bool success, MiningAPI.MiningSession session)
        {
            if (success && session != null)
            {
                // Assigned so handlers see the final session through CurrentSession, then cleared
                // once the event and reward have run.
                currentSession = session;
                OnMiningCompleted?.Invoke(session);
                
                // Update player SKAFF
                if (session.skaff_reward > 0)
                {
                    EconomyManager.AddSKAFF(GetCurrentPlayerId(), session.skaff_reward.Value);
                }
                
                Debug.Log($"[MiningManager] Completed mining session. Rewards: {session.skaff_reward} SKAFF, {session.xp_reward} XP");
                
                // Reset current session after completion
                currentSession = null;
            }
            else
            {
                Debug.LogError("[MiningManager] Failed to complete mining");
            }
        });
    }

    /// <summary>
    /// Update huidige mining status
    /// </summary>
    public void UpdateMiningStatus()
    {
        MiningAPI.GetMiningStatus(delegate(bool success, MiningAPI.MiningSession session)
        {
            if (success)
            {
                // A successful response with no session clears the cache, which is how a finished
                // session disappears. A failed call keeps the previous session.
                currentSession = session;
                if (session != null)
                {
                    OnMiningStatusUpdated?.Invoke(session);
                }
            }
        });
    }

    /// <summary>
    /// Check of speler op locatie kan mijnen
    /// </summary>
    /// <param name="locationId">Te checken locatie ID</param>
    /// <returns>True als speler kan mijnen</returns>
    public bool CanMineAtLocation(int locationId)
    {
        // Uses the cached list, so an id not loaded yet returns false.
        MiningAPI.MiningLocation location = availableLocations.Find(l => l.id == locationId);
        if (location == null) return false;

        PlayerProfile profile = GetCurrentPlayerProfile();

        // Check level requirement
        if (profile != null && profile.level < location.min_level_required)
        {
            return false;
        }

        // Check if already mining
        if (currentSession != null && currentSession.status == "active")
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Toon mining UI
    /// </summary>
    public void ShowMiningUI()
    {
        if (miningUI != null)
        {
            miningUI.SetActive(true);
            RefreshMiningLocations();
        }
    }

    /// <summary>
    /// Verberg mining UI
    /// </summary>
    public void HideMiningUI()
    {
        if (miningUI != null)
        {
            miningUI.SetActive(false);
        }
    }

    /// <summary>
    /// Get huidige player ID
    /// </summary>
    private string GetCurrentPlayerId()
    {
        SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
        return playerController?.GetPlayerId() ?? "unknown";
    }

    /// <summary>
    /// Get huidige player profile
    /// </summary>
    private PlayerProfile GetCurrentPlayerProfile()
    {
        return GameManager.GetCurrentPlayerProfile();
    }

    // Public properties
    public List<MiningAPI.MiningLocation> AvailableLocations => availableLocations;
    public MiningAPI.MiningSession CurrentSession => currentSession;
    /// <summary>
    /// Same condition that StartMining and CanMineAtLocation use to block a second session.
    /// </summary>
    public bool HasActiveSession => currentSession != null && currentSession.status == "active";
}
