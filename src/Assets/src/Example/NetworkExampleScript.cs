/*
 * Shows a player's SKAFF balance and grants a fixed reward through the network manager, with local
 * fallbacks when the server call fails. Start captures the network manager and a player id, wires
 * the two buttons and triggers one balance fetch. RefreshBalance parses the server's JSON for a
 * "balance" value, or on failure reads the profile through DatabaseManager. GiveReward asks the
 * server to credit rewardAmount, or on failure credits it locally through EconomyManager. Both
 * paths then schedule a refresh half a second later. Both actions rely on the networkManager and
 * playerId fields that Start sets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Voorbeeld script om te laten zien hoe je de netwerk functies gebruikt
/// Plaats dit op een GameObject in je scene om te testen
/// </summary>
public class NetworkExampleScript : MonoBehaviour
{
    [Header("UI Elements")]
    public TextMeshProUGUI statusText;
    public TextMeshProUGUI balanceText;
    public Button refreshButton;
    public Button rewardButton;
    
    [Header("Settings")]
    public int rewardAmount = 50;
    
    private SkaffaCityNetworkManager networkManager;
    private string playerId;
    
    void Start()
    {
        // Captured once. If the singleton does not exist yet when Start runs, this stays null, and
        // both actions only report that the manager was not found.
        networkManager = SkaffaCityNetworkManager.Instance;
        
        // Get player ID (in real app this would come from login)
        SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
        if (playerController != null)
        {
            playerId = playerController.GetPlayerId();
        }
        else
        {
            // Used when no SkaffaTPSController is in the scene. The server and the local fallbacks
            // then see a device-bound id instead of a player id.
            playerId = SystemInfo.deviceUniqueIdentifier; // Fallback
        }
        
        // Setup button listeners
        if (refreshButton != null)
        {
            refreshButton.onClick.AddListener(RefreshBalance);
        }
        
        if (rewardButton != null)
        {
            rewardButton.onClick.AddListener(GiveReward);
        }
        
        // Initial balance refresh
        RefreshBalance();
    }
    
    /// <summary>
    /// Haal saldo op van server
    /// </summary>
    public void RefreshBalance()
    {
        if (networkManager == null)
        {
            UpdateStatus("NetworkManager niet gevonden", Color.red);
            return;
        }
        
        UpdateStatus("Bezig met ophalen saldo...", Color.yellow);
        
        // The callback gets a success flag and the raw response text. On success the text must be
        // a JSON object with a "balance" key. On failure it is only logged.
        networkManager.GetBalance((bool success, string response) =>
        {
            if (success)
            {
                try
                {
                    // The result is an untyped dictionary, so the "balance" value arrives boxed
                    // with whatever type the parser chose for the JSON token.
                    var data = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(response);
                    if (data != null && data.ContainsKey("balance"))
                    {
                        // Convert.ToInt32 accepts several boxed types, for example a number 120
                        // becomes 120. A value outside int range or non-numeric text throws, and
                        // the catch below turns that into a status message.
                        int balance = System.Convert.ToInt32(data["balance"]);
                        UpdateBalance(balance);
                        UpdateStatus("Saldo bijgewerkt", Color.green);
                    }
                    else
                    {
                        UpdateStatus("Ongeldig antwoord van server", Color.red);
                    }
                }
                catch (System.Exception e)
                {
                    UpdateStatus($"Fout bij verwerken response: {e.Message}", Color.red);
                    Debug.LogError($"[NetworkExample] Parse error: {e.Message}");
                }
            }
            else
            {
                // This status is overwritten later if the local profile fallback succeeds or
                // fails. It stays visible if that fallback cannot run.
                UpdateStatus("Fout bij ophalen saldo", Color.red);
                Debug.LogError($"[NetworkExample] Failed to get balance: {response}");
                
                // Fallback to local balance
                FallbackToLocalBalance();
            }
        });
    }
    
    /// <summary>
    /// Geef beloning via netwerk
    /// </summary>
    public void GiveReward()
    {
        if (networkManager == null)
        {
            UpdateStatus("NetworkManager niet gevonden", Color.red);
            return;
        }
        
        UpdateStatus($"Bezig met toekennen {rewardAmount} SKAFF...", Color.yellow);
        
        // rewardAmount is read when the request is made. The success and fallback messages read it
        // again when the callback runs.
        networkManager.ReceiveReward(playerId, rewardAmount, "ui_reward_test", (bool success, string response) =>
        {
            if (success)
            {
                // The displayed balance is not changed here. Only the delayed refresh below shows
                // the new amount.
                UpdateStatus($"{rewardAmount} SKAFF ontvangen!", Color.green);
                
                // Refresh balance na succesvolle beloning
                StartCoroutine(RefreshAfterDelay(0.5f));
            }
            else
            {
                UpdateStatus("Fout bij toekennen beloning", Color.red);
                Debug.LogError($"[NetworkExample] Failed to give reward: {response}");
                
                // Fallback: geef lokaal
                FallbackToLocalReward();
            }
        });
    }
    
    /// <summary>
    /// Update status text
    /// </summary>
    void UpdateStatus(string message, Color color)
    {
        if (statusText != null)
        {
            statusText.text = message;
            statusText.color = color;
        }
    }
    
    /// <summary>
    /// Update balance display
    /// </summary>
    void UpdateBalance(int amount)
    {
        if (balanceText != null)
        {
            balanceText.text = $"SKAFF Saldo: {amount}";
        }
    }
    
    /// <summary>
    /// Coroutine om na vertraging het saldo te verversen
    /// </summary>
    System.Collections.IEnumerator RefreshAfterDelay(float delay)
    {
        yield return new WaitForSeconds(delay);
        RefreshBalance();
    }
    
    /// <summary>
    /// Fallback naar lokaal saldo ophalen
    /// </summary>
    void FallbackToLocalBalance()
    {
        // Runs only if both singletons exist. Otherwise nothing happens, and the "Fout bij ophalen
        // saldo" status remains.
        if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null)
        {
            // The coroutine runs on PelderaMonoBehaviour's instance rather than this component, so
            // destroying this object does not stop the request. The callbacks may then touch UI
            // fields of a destroyed component.
            PelderaMonoBehaviour.Instance.StartCoroutine(DatabaseManager.Instance.GetOrCreateProfile(playerId, profile =>
            {
                UpdateBalance((int)profile.skaff);
                UpdateStatus("Lokaal saldo opgehaald", Color.blue);
            },
            err =>
            {
                UpdateStatus("Kon geen saldo ophalen", Color.red);
                Debug.LogError($"[NetworkExample] Local balance error: {err}");
            }));
        }
    }
    
    /// <summary>
    /// Fallback naar lokaal beloning geven
    /// </summary>
    void FallbackToLocalReward()
    {
        // Credits the amount locally. The refresh that follows still asks the server first, and
        // falls back to the stored profile only if that call fails again.
        EconomyManager.AddSKAFF(playerId, rewardAmount);
        UpdateStatus($"{rewardAmount} SKAFF lokaal toegevoegd", Color.blue);
        StartCoroutine(RefreshAfterDelay(0.5f));
    }
}
