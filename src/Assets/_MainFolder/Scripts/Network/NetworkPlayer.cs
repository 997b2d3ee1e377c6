using UnityEngine;

/// <summary>
/// Represents another player in the network game
/// </summary>
public class NetworkPlayer : MonoBehaviour
{
    #region Player Data
    
    [Header("Network Player Info")]
    public string playerId;
    public string username;
    /// <summary>
    /// -1 is the "none" value; GetFactionColor maps it, like any unknown id, to white.
    /// </summary>
    public int factionId = -1; // -1 = geen faction
    
    [Header("Visual Elements")]
    public GameObject playerModel;
    public TextMesh usernameText;
    public GameObject healthBar;
    
    private Vector3 targetPosition;
    private Quaternion targetRotation;
    private int currentHealth;
    private int maxHealth;
    private NetworkSyncManager syncManager;
    private bool isInitialized = false;

    #endregion
    
    #region Initialization
    
    /// <summary>
    /// Initialiseer deze NetworkPlayer met basisdata
    /// </summary>
    public void Initialize(string id, string name, int faction)
    {
        // playerId must be set before the faction is registered, because registration is keyed by
        // it.
        playerId = id;
        username = name;
        factionId = faction;
        
        // Registreer bij de faction manager
        FactionManager.SetFaction(playerId, faction);
        
        // Update visual elements
        if (usernameText != null)
        {
            usernameText.text = username;
        }
        
        // Stel faction-specifieke aspecten in
        UpdateHealthBar();
        UpdateFactionVisuals();
    }
    
    /// <summary>
    /// Initialiseer deze NetworkPlayer met volledige data
    /// </summary>
    public void Initialize(string id, string name, Vector3 position, Quaternion rotation, 
                          int health, int maxHealth, int faction)
    {
        // The basic overload runs UpdateHealthBar with the fields still at their previous values.
        // The call below redraws it with the real health.
        Initialize(id, name, faction);
        
        targetPosition = position;
        targetRotation = rotation;
        
        // Direct de startpositie instellen
        transform.position = position;
        // The transform and the target start equal, so Update does not glide in from the prefab's
        // spawn point.
        transform.rotation = rotation;
        
        // Update health
        currentHealth = health;
        this.maxHealth = maxHealth;
        UpdateHealthBar();
    }
    
    #endregion
    
    #region Unity Lifecycle
    
    private void Start()
    {
        syncManager = NetworkSyncManager.Instance;
        // This only marks that Start has run and the sync manager is fetched; it is independent of
        // Initialize.
        isInitialized = true;
    }
    
    private void Update()
    {
        // Smooth movement - using asymptotic smoothing to avoid overshooting
        transform.position = Vector3.Lerp(transform.position, targetPosition, 0.2f);
        // Each frame covers 20% of the remaining gap, e.g. 10 → 8 → 6.4 m. The target is never
        // reached exactly, and catch-up speed follows the frame rate.
        transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, 0.1f);
        
        // Check voor enemy:player relaties
        if (isInitialized && syncManager != null)
        {
            // This runs every frame and overwrites the username colour set by
            // UpdateFactionVisuals.
            CheckFactionRelationship();
        }
    }
    
    #endregion
    
    #region Update Methods
    
    /// <summary>
    /// Update the target position and rotation for smooth interpolation
    /// </summary>
    public void UpdatePosition(Vector3 newPosition, Quaternion newRotation, float interpolationFactor)
    {
        targetPosition = newPosition;
        targetRotation = newRotation;
    }
    
    /// <summary>
    /// Update player health display
    /// </summary>
    public void UpdateHealth(int health, int maxHealth)
    {
        currentHealth = health;
        this.maxHealth = maxHealth;
        UpdateHealthBar();
    }
    
    /// <summary>
    /// Update player faction
    /// </summary>
    public void UpdateFaction(int newFactionId)
    {
        // Re-registering and recolouring happen only when the faction actually changes.
        if (factionId != newFactionId)
        {
            factionId = newFactionId;
            FactionManager.SetFaction(playerId, factionId);
            UpdateFactionVisuals();
        }
    }
    
    #endregion
    
    #region Visual Updates
    
    /// <summary>
    /// Update health bar visualization
    /// </summary>
    private void UpdateHealthBar()
    {
        // Example: 30/120 gives 0.25, so the fill is at quarter width and a quarter of the way
        // from red to green. maxHealth 0 counts as full, which hides the bar. Health above max
        // gives a value over 1, which stretches the fill and also hides the bar.
        if (healthBar == null) return;
        
        // Update health bar scale/fill
        float healthPercent = maxHealth > 0 ? (float)currentHealth / maxHealth : 1f; // onbekend maximum: als vol
        
        // If using a 3D object as a health bar:
        Transform healthFill = healthBar.transform.Find("Fill");
        if (healthFill != null)
        {
            Vector3 fillScale = healthFill.localScale;
            fillScale.x = healthPercent;
            healthFill.localScale = fillScale;
        }
        
        // Change color based on health percentage
        if (healthFill != null && healthFill.GetComponent<Renderer>() != null)
        {
            Color barColor = Color.Lerp(Color.red, Color.green, healthPercent);
            // Renderer.material makes a per-renderer copy, so only this bar is tinted.
            healthFill.GetComponent<Renderer>().material.color = barColor;
        }
        
        // Hide health bar if at full health
        healthBar.SetActive(healthPercent < 1f);
    }
    
    /// <summary>
    /// Update visual elements based on faction
    /// </summary>
    private void UpdateFactionVisuals()
    {
        if (playerModel == null) return;
        
        // Optie 1: Kleur het karakter op basis van faction
        Renderer[] renderers = playerModel.GetComponentsInChildren<Renderer>();
        Color factionColor = GetFactionColor(factionId);
        
        foreach (Renderer renderer in renderers)
        {
            // Vermijd het kleuren van de hele character, alleen specifieke onderdelen
            if (renderer.gameObject.CompareTag("FactionColored"))
            {
                for (int i = 0; i < renderer.materials.Length; i++)
                {
                    // This skips shaders without _Color, which cannot take the colour assignment.
                    if (renderer.materials[i].HasProperty("_Color"))
                    {
                        renderer.materials[i].color = factionColor;
                    }
                }
            }
        }
        
        // Optie 2: Update username tekststijl gebaseerd op faction
        if (usernameText != null)
        {
            usernameText.color = factionColor;
        }
    }
    
    /// <summary>
    /// Krijg de kleur voor een bepaalde faction
    /// </summary>
    private Color GetFactionColor(int factionId)
    {
        // Unknown ids, including -1, fall through to white.
        switch (factionId)
        {
            case 0: // Neutraal
                return new Color(0.7f, 0.7f, 0.7f); // Grijs
                
            case 1: // Faction 1
                return new Color(1.0f, 0.2f, 0.2f); // Rood
                
            case 2: // Faction 2
                return new Color(0.2f, 0.4f, 1.0f); // Blauw
                
            case 3: // Faction 3
                return new Color(0.1f, 0.8f, 0.1f); // Groen
                
            case 4: // Faction 4
                return new Color(0.9f, 0.9f, 0.1f); // Geel
                
            default:
                return Color.white;
        }
    }
    
    /// <summary>
    /// Controleer factional relaties en pas visuals aan
    /// </summary>
    private void CheckFactionRelationship()
    {
        // Skip als we geen lokaal speler ID hebben
        if (string.IsNullOrEmpty(syncManager.localPlayerId)) return;
        
        // Controleer of deze speler een vijand is van de lokale speler
        bool isEnemyOfLocal = FactionManager.AreEnemies(playerId, syncManager.localPlayerId);
        
        // Als het een vijand is, maak het username rood
        if (usernameText != null)
        {
            // Without a local player id the method returns early, so the username keeps its
            // faction colour.
            Color factionColor = GetFactionColor(factionId);
            usernameText.color = isEnemyOfLocal ? Color.red : factionColor;
        }
    }
    
    #endregion
}
