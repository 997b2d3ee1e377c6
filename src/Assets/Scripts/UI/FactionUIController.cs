using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Basic faction UI controller with faction war manager integration
/// </summary>
public class FactionUIController : MonoBehaviour
{
    private FactionWarManager factionWarManager;
    
    /// <summary>
    /// Set faction war manager reference
    /// </summary>
    public void SetFactionWarManager(FactionWarManager manager)
    {
        factionWarManager = manager;
        Debug.Log("[FactionUIController] Faction war manager linked");
    }
    
    /// <summary>
    /// Basic UI show method
    /// </summary>
    public void Show()
    {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Basic UI hide method
    /// </summary>
    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
