using UnityEngine;

/// <summary>
/// Basic mining UI controller with mining manager integration
/// </summary>
public class MiningUIController : MonoBehaviour
{
    private MiningManager miningManager;
    
    /// <summary>
    /// Set mining manager reference
    /// </summary>
    public void SetMiningManager(MiningManager manager)
    {
        miningManager = manager;
        Debug.Log("[MiningUIController] Mining manager linked");
    }
}
