/*
 * Keeps the player's hit points on the same GameObject as a SkaffaTPSController, starting at
 * MaxHealth in Awake and then replacing that with the stored profile value once the Start
 * coroutine finishes. TakeDamage, Heal and ResetHealth each change CurrentHealth locally first.
 * Each then sends the new value with the controller's faction id to the network manager, and falls
 * back to a local database write through DatabaseManager when there is no manager or the server
 * reports failure. The coroutines run on PelderaMonoBehaviour.Instance, so both loads and writes
 * finish some frames after the call.
 */
using UnityEngine;

[RequireComponent(typeof(SkaffaTPSController))]
public class Health : MonoBehaviour
{
    /// <summary>
    /// Upper bound used when clamping the loaded profile and in Heal, and the value ResetHealth
    /// restores.
    /// </summary>
    public int MaxHealth = 100;
    public int CurrentHealth { get; private set; }

    private SkaffaTPSController controller;
    /// <summary>
    /// The device identifier is the key for both the profile load and every sync, so the stored
    /// health belongs to the device rather than to a logged-in account.
    /// </summary>
    private string playerId;
    /// <summary>
    /// Read once in Awake; if the manager instance does not exist yet at that moment, every later
    /// change goes only to the local database.
    /// </summary>
    private SkaffaCityNetworkManager networkManager;

    /// <summary>
    /// Overwrites the value as given: no clamping to 0..MaxHealth, no sync back and no death check.
    /// </summary>
    public void SetHealthFromNetwork(int newHealth)
    {
        CurrentHealth = newHealth;
    }

    void Awake()
    {
        controller = GetComponent<SkaffaTPSController>();
        CurrentHealth = MaxHealth; // tot (of als) het profiel niet laadt
        playerId = SystemInfo.deviceUniqueIdentifier;
        networkManager = SkaffaCityNetworkManager.Instance;
    }

    void Start()
    {
        // Any damage or heal made before this load returns is overwritten by the profile value,
        // which is clamped: 150 with MaxHealth 100 becomes 100, and -5 becomes 0.
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId,
                profile=>{
                    CurrentHealth = Mathf.Clamp(profile.health,0,MaxHealth);
                },
                err => Debug.LogError("[Health] Load error: "+err)
            )
        );
    }

    public void TakeDamage(int amount, string attackerId = null)
    {
        // Zero or negative amounts return early, so they trigger no sync and no death check.
        if (amount <= 0) return;
        // Floors at 0: with 30 health, a hit of 50 gives 0, not -20.
        CurrentHealth = Mathf.Max(CurrentHealth - amount, 0);

        // Sync naar SERVER (veilig voor multiplayer)
        if (networkManager != null)
        {
            // The callback runs later, and the fallback writes whatever CurrentHealth is at that
            // time, which may already differ from the value sent here.
            networkManager.UpdatePlayerAttributes(
                playerId,
                CurrentHealth,
                controller.GetFactionId(),
                (success, response) =>
                {
                    if (!success)
                    {
                        Debug.LogError($"[Health] Server sync FAILED: {response}");
                        // FALLBACK: sync naar LOKALE DB zodat gameplay niet stopt
                        SyncHealthToLocalDB();
                    }
                }
            );
        }
        else
        {
            // Geen network manager = gebruik LOKALE DB
            SyncHealthToLocalDB();
        }

        // Runs right after the local change without waiting for any sync; a hit while already at 0
        // keeps the value at 0 and calls OnDeath again.
        if (CurrentHealth <= 0)
            controller.OnDeath(attackerId);
    }

    /// <summary>
    /// The value passed is read when this method runs, not when the server failure was first
    /// detected.
    /// </summary>
    private void SyncHealthToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Local DB sync OK"),
                err => Debug.LogError($"[Health] Local DB sync FAILED: {err}")
            )
        );
    }

    public void Heal(int amount)
    {
        if (amount <= 0) return;
        // Caps at MaxHealth: 90 plus 25 with MaxHealth 100 gives 100. There is no dead check, so
        // healing from 0 works.
        CurrentHealth = Mathf.Min(CurrentHealth + amount, MaxHealth);

        // Sync naar SERVER
        if (networkManager != null)
        {
            networkManager.UpdatePlayerAttributes(
                playerId,
                CurrentHealth,
                controller.GetFactionId(),
                (success, response) =>
                {
                    if (!success)
                    {
                        Debug.LogError($"[Health] Heal server sync FAILED: {response}");
                        SyncHealToLocalDB();
                    }
                }
            );
        }
        else
        {
            SyncHealToLocalDB();
        }
    }

    /// <summary>
    /// Same write as SyncHealthToLocalDB; only the log text differs.
    /// </summary>
    private void SyncHealToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Heal local DB sync OK"),
                err => Debug.LogError($"[Health] Heal local DB sync FAILED: {err}")
            )
        );
    }

    /// <summary>
    /// No early return, so a reset at full health still sends a sync.
    /// </summary>
    public void ResetHealth()
    {
        CurrentHealth = MaxHealth;

        // Sync naar SERVER
        if (networkManager != null)
        {
            networkManager.UpdatePlayerAttributes(
                playerId,
                CurrentHealth,
                controller.GetFactionId(),
                (success, response) =>
                {
                    if (!success)
                    {
                        Debug.LogError($"[Health] Reset server sync FAILED: {response}");
                        SyncResetToLocalDB();
                    }
                }
            );
        }
        else
        {
            SyncResetToLocalDB();
        }
    }

    private void SyncResetToLocalDB()
    {
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.UpdateHealth(
                playerId,
                CurrentHealth,
                () => Debug.Log("[Health] Reset local DB sync OK"),
                err => Debug.LogError($"[Health] Reset local DB sync FAILED: {err}")
            )
        );
    }
}
