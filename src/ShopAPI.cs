/*
 * Wraps the shop endpoints: listing items (optionally by category), buying, selling, reading
 * transaction history and listing categories. Each method sends one request through
 * NetworkManager.Instance and parses the ShopResponse envelope. On success it re-parses the
 * envelope's data into the typed result. GetShopItems and GetShopHistory take an optional callback
 * and call it with ?.Invoke; the other methods call theirs directly. Price and balance checks are
 * left to the server, and EconomyManager's SKAFF cache is not touched by any method here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// API voor shop functionaliteit met SKAFF integratie
/// </summary>
public static class ShopAPI
{
    /// <summary>
    /// Shop item as listed by the server. price, stock_quantity and is_available are not checked on
    /// the client before BuyItem posts a request.
    /// </summary>
    [Serializable]
    public class ShopItem
    {
        public int id;
        public string name;
        public string description;
        public string category;
        public int price;
        public int level_required;
        public string item_type;
        public string icon_url;
        public int stock_quantity;
        public bool is_available;
    }
    
    /// <summary>
    /// Transaction record returned by buy, sell and history. total_amount is taken as sent: for
    /// quantity 3 at price_per_unit 20 nothing here checks that it equals 60.
    /// </summary>
    [Serializable]
    public class ShopTransaction
    {
        public int id;
        public int player_id;
        public int item_id;
        public string transaction_type;
        public int quantity;
        public int price_per_unit;
        public int total_amount;
        public DateTime created_at;
        /// <summary>
        /// The nested item is filled only when the reply includes it; otherwise it is null.
        /// </summary>
        public ShopItem item;
    }
    
    /// <summary>
    /// The quantity default of 1 only applies when this is built elsewhere, because BuyItem always
    /// overwrites it with its argument.
    /// </summary>
    [Serializable]
    public class BuyItemRequest
    {
        public int item_id;
        public int quantity = 1;
    }
    
    /// <summary>
    /// Unlike BuyItemRequest it has no default, so an unset quantity is 0.
    /// </summary>
    [Serializable]
    public class SellItemRequest
    {
        public int item_id;
        public int quantity;
    }
    
    /// <summary>
    /// Same envelope shape as in the other API classes; data becomes JSON text again via ToString
    /// before the second parse.
    /// </summary>
    [Serializable]
    public class ShopResponse
    {
        public bool success;
        public string message;
        public object data;
    }
    
    /// <summary>
    /// Laadt alle beschikbare shop items
    /// </summary>
    public static void GetShopItems(string category = null, Action<bool, List<ShopItem>> callback = null)
    {
        // Always a non-null dictionary, so Get receives an empty parameter set when no category is
        // given.
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        // Both null and "" leave the dictionary empty; "tools" gives the single entry
        // category=tools.
        if (!string.IsNullOrEmpty(category))
        {
            parameters["category"] = category;
        }
        
        NetworkManager.Instance.Get("/shop/items", parameters, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var items = JsonConvert.DeserializeObject<List<ShopItem>>(apiResponse.data.ToString());
                        // With the default null callback the request still runs, but the result
                        // only appears in the log.
                        callback?.Invoke(true, items);
                    }
                    else
                    {
                        Debug.LogError($"Shop API error: {apiResponse.message}");
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse shop items: {e.Message}");
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting shop items: {response}");
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Koopt een item met SKAFF
    /// </summary>
    public static void BuyItem(int itemId, int quantity, Action<bool, ShopTransaction> callback)
    {
        // quantity is sent without a range check, so 0 or a negative number reaches the server
        // unchanged.
        var request = new BuyItemRequest
        {
            item_id = itemId,
            quantity = quantity
        };
        
        NetworkManager.Instance.Post<BuyItemRequest>("/shop/buy", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transaction = JsonConvert.DeserializeObject<ShopTransaction>(apiResponse.data.ToString());
                        // Called directly rather than with ?.Invoke, so BuyItem needs a non-null
                        // callback, unlike GetShopItems.
                        callback(true, transaction);
                    }
                    else
                    {
                        Debug.LogError($"Shop API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse buy transaction: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error buying item: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Verkoopt een item voor SKAFF
    /// </summary>
    public static void SellItem(int itemId, int quantity, Action<bool, ShopTransaction> callback)
    {
        var request = new SellItemRequest
        {
            item_id = itemId,
            quantity = quantity
        };
        
        // Posts to /shop/sell with the same envelope handling as BuyItem; the reply's data becomes
        // the ShopTransaction.
        NetworkManager.Instance.Post<SellItemRequest>("/shop/sell", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transaction = JsonConvert.DeserializeObject<ShopTransaction>(apiResponse.data.ToString());
                        // Called directly like BuyItem's callback, so SellItem also needs a
                        // non-null callback.
                        callback(true, transaction);
                    }
                    else
                    {
                        Debug.LogError($"Shop API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse sell transaction: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error selling item: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt shop transactie historie op
    /// </summary>
    public static void GetShopHistory(int limit = 50, Action<bool, List<ShopTransaction>> callback = null)
    {
        // limit is sent as its decimal text: the default 50 becomes "50". Zero or negative values
        // are passed through unchanged.
        var parameters = new Dictionary<string, string>
        {
            ["limit"] = limit.ToString()
        };
        
        NetworkManager.Instance.Get("/shop/history", parameters, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        var transactions = JsonConvert.DeserializeObject<List<ShopTransaction>>(apiResponse.data.ToString());
                        // An empty history arrives as (true, empty list); with a null callback the
                        // result is dropped.
                        callback?.Invoke(true, transactions);
                    }
                    else
                    {
                        Debug.LogError($"Shop API error: {apiResponse.message}");
                        callback?.Invoke(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse shop history: {e.Message}");
                    callback?.Invoke(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting shop history: {response}");
                callback?.Invoke(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt beschikbare shop categorieën op
    /// </summary>
    public static void GetCategories(Action<bool, List<string>> callback)
    {
        // Passes a null parameter set; the categories are fetched in one request.
        NetworkManager.Instance.Get("/shop/categories", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<ShopResponse>(response);
                    if (apiResponse.success)
                    {
                        // Parsed as plain strings, so any of them can be passed back to
                        // GetShopItems as its category filter.
                        var categories = JsonConvert.DeserializeObject<List<string>>(apiResponse.data.ToString());
                        callback(true, categories);
                    }
                    else
                    {
                        Debug.LogError($"Shop API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse shop categories: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting shop categories: {response}");
                callback(false, null);
            }
        });
    }
}
