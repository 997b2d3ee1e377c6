/*
 * Lets the player pick a faction from a row of buttons and keeps the local choice, a label and the
 * button highlights in step with the server. Start reads the player's current faction and wires
 * each button to SelectFaction with its own index, so a button's position in factionButtons is the
 * faction id it selects. SelectFaction applies the choice at once, then asks the network manager
 * to confirm it, and reverts to the previous faction if the server reports failure. Status
 * messages fade out on a coroutine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FactionSelectionUI : MonoBehaviour
{
    /// <summary>
    /// Indexed by faction id, with entry 0 as the no-faction choice; the order must match
    /// factionColors and the buttons.
    /// </summary>
    [Header("Faction Info")]
    public string[] factionNames = new string[] {
        "Naamloos", 
        "Revolutionairen", 
        "Stadsraad", 
        "Bandieten", 
        "Handelsgilde"
    };
    
    public Color[] factionColors = new Color[] {
        Color.gray,   // Geen factie
        Color.red,    // Revolutionairen
        Color.blue,   // Stadsraad
        Color.green,  // Bandieten
        Color.yellow  // Handelsgilde
    };
    
    /// <summary>
    /// Button i selects faction i, and UpdateUI tints it with factionColors[i].
    /// </summary>
    [Header("UI References")]
    public Button[] factionButtons;
    public TextMeshProUGUI currentFactionText;
    public TextMeshProUGUI statusText;
    
    // Referenties
    private SkaffaCityNetworkManager networkManager;
    private SkaffaTPSController playerController;
    
    // Huidige factie
    private int currentFactionId = 0;
    
    void Start()
    {
        // Find references
        networkManager = SkaffaCityNetworkManager.Instance;
        playerController = FindObjectOfType<SkaffaTPSController>();
        
        // Without a controller the id stays 0 and the label is not drawn until a selection is
        // made.
        if (playerController != null)
        {
            // Initialize with current faction
            currentFactionId = playerController.GetFactionId();
            UpdateUI();
        }
        
        // Set up faction buttons
        for (int i = 0; i < factionButtons.Length; i++)
        {
            // A copy per iteration is needed because the lambda would otherwise capture the shared
            // loop variable, and every button would pass factionButtons.Length.
            int factionId = i; // Capture for lambda
            
            if (factionButtons[i] != null)
            {
                factionButtons[i].onClick.AddListener(() => SelectFaction(factionId));
            }
        }
    }
    
    // Select a faction
    public void SelectFaction(int factionId)
    {
        if (playerController == null)
        {
            Debug.LogError("[FactionUI] Player controller not found");
            return;
        }
        
        // Update locally (terug naar de vorige factie als de server weigert)
        int previousFactionId = currentFactionId;
        // The change is applied before the server answers, so the UI responds at once.
        currentFactionId = factionId;
        playerController.SetFactionId(factionId);
        UpdateUI();
        
        // Update on server
        if (networkManager != null)
        {
            string playerId = playerController.GetPlayerId();
            networkManager.JoinFaction(playerId, factionId, (success, response) => {
                if (success)
                {
                    ShowStatus("Factie bijgewerkt: " + factionNames[factionId], Color.green);
                }
                else
                {
                    // Restores the id that was current when this request was sent.
                    currentFactionId = previousFactionId;
                    playerController.SetFactionId(previousFactionId);
                    UpdateUI();
                    ShowStatus("Fout bij bijwerken factie", Color.red);
                    Debug.LogError("[FactionUI] Failed to update faction: " + response);
                }
            });
        }
        else
        {
            // With no network manager, the local change stays in place and is not sent anywhere.
            Debug.LogError("[FactionUI] NetworkManager not found");
        }
    }
    
    // Update UI elements
    private void UpdateUI()
    {
        // Update current faction text
        if (currentFactionText != null && currentFactionId >= 0 && currentFactionId < factionNames.Length)
        {
            currentFactionText.text = "Huidige Factie: " + factionNames[currentFactionId];
            currentFactionText.color = factionColors[currentFactionId];
        }
        
        // Highlight selected faction button
        for (int i = 0; i < factionButtons.Length; i++)
        {
            if (factionButtons[i] != null)
            {
                bool isSelected = (i == currentFactionId);
                
                // Change button color based on selection
                var colors = factionButtons[i].colors;
                // The selected button gets its faction color at 0.8 alpha and the others get 0.3,
                // so red becomes (1, 0, 0, 0.8) when selected.
                colors.normalColor = isSelected ? 
                    new Color(factionColors[i].r, factionColors[i].g, factionColors[i].b, 0.8f) : 
                    new Color(factionColors[i].r, factionColors[i].g, factionColors[i].b, 0.3f);
                    
                factionButtons[i].colors = colors;
                
                // Optional: add border or other visual indicator
                Transform selectionIndicator = factionButtons[i].transform.Find("SelectionIndicator");
                if (selectionIndicator != null)
                {
                    selectionIndicator.gameObject.SetActive(isSelected);
                }
            }
        }
    }
    
    // Show status message
    private void ShowStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
            
            // Start coroutine to hide status after delay
            StopAllCoroutines();
            // Stopping all coroutines first cancels an earlier hide, so each new message stays the
            // full three seconds.
            StartCoroutine(HideStatusAfterDelay(3f));
        }
    }
    
    // Hide status after delay
    private System.Collections.IEnumerator HideStatusAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        
        if (statusText != null)
        {
            // Fade out
            float alpha = 1.0f;
            Color origColor = statusText.color;
            
            // Alpha starts at 1 regardless of the text color's own alpha and drops by frame time,
            // so the fade lasts about one second.
            while (alpha > 0)
            {
                alpha -= Time.deltaTime;
                statusText.color = new Color(origColor.r, origColor.g, origColor.b, alpha);
                yield return null;
            }
            
            // The color is left transparent here, and the next ShowStatus sets a fresh color that
            // makes the text visible again.
            statusText.text = "";
        }
    }
    
    // Get faction name by ID
    public string GetFactionName(int factionId)
    {
        // Out-of-range ids yield a fallback name instead of throwing.
        if (factionId >= 0 && factionId < factionNames.Length)
        {
            return factionNames[factionId];
        }
        return "Onbekend";
    }
    
    // Get faction color by ID
    public Color GetFactionColor(int factionId)
    {
        // Unknown ids map to white.
        if (factionId >= 0 && factionId < factionColors.Length)
        {
            return factionColors[factionId];
        }
        return Color.white;
    }
}
