using UnityEngine;

/// <summary>
/// Basic shop UI controller with shop manager integration
/// </summary>
public class ShopUIController : MonoBehaviour
{
    private ShopManager shopManager;
    
    /// <summary>
    /// Set shop manager reference
    /// </summary>
    public void SetShopManager(ShopManager manager)
    {
        shopManager = manager;
        Debug.Log("[ShopUIController] Shop manager linked");
    }
}
