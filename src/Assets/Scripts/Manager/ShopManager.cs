using System.Collections.Generic;
using System;
using UnityEngine;

/// <summary>
/// Centrale manager voor shop systeem met API integratie
/// </summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager Instance { get; private set; }

    [Header("Shop Settings")]
    [Tooltip("Automatisch refresh interval voor shop items")]
    public float refreshInterval = 30f;

    [Header("Shop UI")]
    public GameObject shopUI;
    public Transform itemListParent;
    public GameObject shopItemPrefab;

    // Events
    public static event Action<List<ShopAPI.ShopItem>> OnShopItemsUpdated;
    public static event Action<ShopAPI.ShopTransaction> OnItemPurchased;
    public static event Action<ShopAPI.ShopTransaction> OnItemSold;
    public static event Action<List<ShopAPI.ShopTransaction>> OnTransactionHistoryUpdated;

    // Data
    private List<ShopAPI.ShopItem> availableItems = new List<ShopAPI.ShopItem>();
    private List<ShopAPI.ShopTransaction> transactionHistory = new List<ShopAPI.ShopTransaction>();
    private List<string> categories = new List<string>();
    private string currentCategory;
    private float lastRefresh;
    private bool isInitialized;

    private void Awake()
    {
        // The first instance survives scene loads. Any later copy destroys its whole GameObject.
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
        InitializeShop();
    }

    private void Update()
    {
        if (!isInitialized) return;

        // Auto-refresh shop items
        if (Time.time - lastRefresh >= refreshInterval)
        {
            lastRefresh = Time.time;
            RefreshShopItems();
        }
    }

    /// <summary>
    /// Initialiseer shop systeem met API integratie
    /// </summary>
    public void InitializeShop()
    {
        LoadCategories();
        RefreshShopItems();
        LoadTransactionHistory();
        // The flag is set before any of the three server calls answers, so Update can start
        // refreshing while they are pending. Because lastRefresh starts at 0, the first
        // auto-refresh comes about refreshInterval seconds after startup.
        isInitialized = true;
    }

    /// <summary>
    /// Laad beschikbare shop categorieën
    /// </summary>
    public void LoadCategories()
    {
        ShopAPI.GetCategories(delegate(bool success, List<string> cats)
        {
            if (success && cats != null)
            {
                // On failure the previous categories are kept. No event is raised either way.
                categories = cats;
                Debug.Log($"[ShopManager] Loaded {cats.Count} shop categories");
            }
        });
    }

    /// <summary>
    /// Refresh shop items van server
    /// </summary>
    public void RefreshShopItems()
    {
        // currentCategory stays null until FilterByCategory is called.
        ShopAPI.GetShopItems(currentCategory, delegate(bool success, List<ShopAPI.ShopItem> items)
        {
            if (success && items != null)
            {
                // On failure the previous items are kept and no event fires.
                availableItems = items;
                OnShopItemsUpdated?.Invoke(items);
                Debug.Log($"[ShopManager] Loaded {items.Count} shop items");
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to load shop items");
            }
        });
    }

    /// <summary>
    /// Filter items op categorie
    /// </summary>
    /// <param name="category">Categorie om op te filteren</param>
    public void FilterByCategory(string category)
    {
        currentCategory = category;
        RefreshShopItems();
    }

    /// <summary>
    /// Koop een item uit de shop
    /// </summary>
    /// <param name="itemId">Shop item ID</param>
    /// <param name="quantity">Aantal om te kopen</param>
    public void BuyItem(int itemId, int quantity = 1)
    {
        ShopAPI.ShopItem item = availableItems.Find(i => i.id == itemId);
        if (item == null)
        {
            Debug.LogError($"[ShopManager] Item {itemId} not found");
            return;
        }

        // Check player level
        PlayerProfile profile = GetCurrentPlayerProfile();
        // Without a profile, the level check is skipped and the purchase continues.
        if (profile != null && profile.level < item.level_required)
        {
            Debug.LogWarning($"[ShopManager] Player level {profile.level} too low for item (requires {item.level_required})");
            return;
        }

        // Check SKAFF balance
        int totalCost = item.price * quantity;
        // This is only a local pre-check. The server decides the actual result.
        if (!EconomyManager.HasEnoughSKAFF(GetCurrentPlayerId(), totalCost))
        {
            Debug.LogWarning($"[ShopManager] Not enough SKAFF. Need {totalCost}");
            return;
        }

        // The callback captures the item and quantity found before the call, so the log still
        // works after availableItems has been replaced.
        ShopAPI.BuyItem(itemId, quantity, delegate(bool success, ShopAPI.ShopTransaction transaction)
        {
            if (success && transaction != null)
            {
                // The balance changes by the server's total_amount, not the local totalCost, so
                // the two can differ. For example, price 40 × 3 gives 120 locally.
                OnItemPurchased?.Invoke(transaction);
                
                // Update local SKAFF balance
                EconomyManager.SubtractSKAFF(GetCurrentPlayerId(), transaction.total_amount);
                
                // Add to transaction history
                transactionHistory.Insert(0, transaction);
                
                Debug.Log($"[ShopManager] Purchased {quantity}x {item.name} for {transaction.total_amount} SKAFF");
                // The refresh uses whatever currentCategory is set to when the callback runs.
                RefreshShopItems(); // Refresh to update stock
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to purchase item");
            }
        });
    }

    /// <summary>
    /// Verkoop een item aan de shop
    /// </summary>
    /// <param name="itemId">Inventory item ID of shop item ID</param>
    /// <param name="quantity">Aantal om te verkopen</param>
    public void SellItem(int itemId, int quantity)
    {
        // Find the item to get details (an inventory item or one outside the current filter is not in this list)
        ShopAPI.ShopItem item = availableItems.Find(i => i.id == itemId);

        ShopAPI.SellItem(itemId, quantity, delegate(bool success, ShopAPI.ShopTransaction transaction)
        {
            if (success && transaction != null)
            {
                OnItemSold?.Invoke(transaction);
                
                // Update local SKAFF balance (sold items give SKAFF back)
                EconomyManager.AddSKAFF(GetCurrentPlayerId(), transaction.total_amount);
                
                // Add to transaction history
                transactionHistory.Insert(0, transaction);
                
                // The item is null when the id is not in the current filtered list. In that case
                // the raw id is logged instead.
                Debug.Log($"[ShopManager] Sold {quantity}x {item?.name ?? itemId.ToString()} for {transaction.total_amount} SKAFF");
                RefreshShopItems(); // Refresh to update stock
            }
            else
            {
                Debug.LogError("[ShopManager] Failed to sell item");
            }
        });
    }

    /// <summary>
    /// Laad transactie geschiedenis van server
    /// </summary>
    public void LoadTransactionHistory()
    {
        ShopAPI.GetShopHistory(50, delegate(bool success, List<ShopAPI.ShopTransaction> history)
        {
            if (success && history != null)
            {
                // This replaces the whole list with up to 50 server records, including any buy or
                // sell entries inserted before this returned.
                transactionHistory = history;
                OnTransactionHistoryUpdated?.Invoke(history);
                Debug.Log($"[ShopManager] Loaded {history.Count} transaction records");
            }
        });
    }

    /// <summary>
    /// Check of item gekocht kan worden
    /// </summary>
    /// <param name="itemId">Item ID</param>
    /// <param name="quantity">Gewenst aantal</param>
    /// <returns>True als item gekocht kan worden</returns>
    public bool CanBuyItem(int itemId, int quantity = 1)
    {
        ShopAPI.ShopItem item = availableItems.Find(i => i.id == itemId);
        // Only items in the currently loaded list can pass. A negative stock_quantity skips the
        // stock check, so there is no stock limit.
        if (item == null || !item.is_available) return false;

        // Check stock
        if (item.stock_quantity >= 0 && quantity > item.stock_quantity)
        {
            return false;
        }

        // Check player level
        PlayerProfile profile = GetCurrentPlayerProfile();
        if (profile != null && profile.level < item.level_required)
        {
            return false;
        }

        // Check SKAFF balance
        int totalCost = item.price * quantity;
        return EconomyManager.HasEnoughSKAFF(GetCurrentPlayerId(), totalCost);
    }

    /// <summary>
    /// Toon shop UI
    /// </summary>
    public void ShowShopUI()
    {
        if (shopUI != null)
        {
            shopUI.SetActive(true);
            RefreshShopItems();
        }
    }

    /// <summary>
    /// Verberg shop UI
    /// </summary>
    public void HideShopUI()
    {
        if (shopUI != null)
        {
            shopUI.SetActive(false);
        }
    }

    /// <summary>
    /// Zoek shop items op naam
    /// </summary>
    /// <param name="searchTerm">Zoekterm</param>
    /// <returns>Gevonden items</returns>
    public List<ShopAPI.ShopItem> SearchItems(string searchTerm)
    {
        if (string.IsNullOrEmpty(searchTerm))
        {
            // This returns the live list, not a copy, so changes by the caller affect
            // availableItems.
            return availableItems;
        }

        // The match ignores case because both sides are lowered. It checks both name and
        // description.
        return availableItems.FindAll(item => 
            item.name.ToLower().Contains(searchTerm.ToLower()) ||
            item.description.ToLower().Contains(searchTerm.ToLower())
        );
    }

    /// <summary>
    /// Get huidige player ID
    /// </summary>
    private string GetCurrentPlayerId()
    {
        SkaffaTPSController playerController = FindObjectOfType<SkaffaTPSController>();
        // Without a SkaffaTPSController in the scene, every SKAFF call uses the id "unknown".
        // FindObjectOfType runs on each call.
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
    public List<ShopAPI.ShopItem> AvailableItems => availableItems;
    /// <summary>
    /// These expose the live lists. Each load assigns a new list, so references held by callers can
    /// go stale.
    /// </summary>
    public List<ShopAPI.ShopTransaction> TransactionHistory => transactionHistory;
    public List<string> Categories => categories;
    public string CurrentCategory => currentCategory;
}
