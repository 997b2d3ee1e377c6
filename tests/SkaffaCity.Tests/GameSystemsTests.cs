/*
 * Drives the economy, shop, mining and faction systems end to end through the World and Running
 * helpers. Most tests start a backend, either the shared one or their own (disposed at the end),
 * and bring up a client. They then act through key and click commands or direct manager calls and
 * wait on conditions with Until before asserting. Outcomes are read from three places: the local
 * profile through Profile, the server through Running.Call with the player's token, and the text
 * in Log. Level gates are tested by setting a level 1 profile directly. Connection failures are
 * forced by pointing the client at a port that FreePort has just released.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class GameSystemsTests : World
{

    [Fact]
    public void Economy_changes_the_local_db_profile_and_answers_from_its_cache()
    {
        string backend = Running.SharedBackend;
        Client(backend, "MainMenu");
        string id = "eco-" + Guid.NewGuid().ToString("N");
        EconomyManager.AddSKAFF(id, 100);
        // The check assumes a fresh profile holds 1000 SKAFF, so 1000 + 100 = 1100.
        Until(() => (long)Profile(backend, id)["skaff"] == 1100, what: "added");
        EconomyManager.SubtractSKAFF(id, 5000);
        // Subtracting 5000 from 1100 would give -3900, so the expected 0 requires the balance to
        // stop at zero.
        Until(() => (long)Profile(backend, id)["skaff"] == 0, what: "never below zero");
        Assert.False(EconomyManager.HasEnoughSKAFF(id, 1));

        string fresh = "eco-" + Guid.NewGuid().ToString("N");
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // An unknown id must give false within 250 ms. A later call for 500 turns true once the
        // cache holds the starting 1000, while 5000 stays false.
        Assert.False(EconomyManager.HasEnoughSKAFF(fresh, 500));
        Assert.True(clock.ElapsedMilliseconds < 250, "a cold cache answers at once instead of blocking the frame");
        Until(() => EconomyManager.HasEnoughSKAFF(fresh, 500), what: "answer from the filled cache");
        Assert.False(EconomyManager.HasEnoughSKAFF(fresh, 5000));

        var db = DatabaseManager.Instance;
        int done = 0;
        // Each update counts one success. The error callbacks throw instead of passing silently.
        db.StartCoroutine(db.UpdateHealth(id, 42, () => done++, e => throw new Exception(e)));
        db.StartCoroutine(db.UpdateFaction(id, 3, () => done++, e => throw new Exception(e)));
        db.StartCoroutine(db.UpdateLastOvenReset(id, "2026-12-10T12:00:00Z", () => done++, e => throw new Exception(e)));
        Until(() => done == 3, what: "updates");
        PlayerProfile profile = null;
        db.StartCoroutine(db.GetOrCreateProfile(id, p => profile = p, e => throw new Exception(e)));
        Until(() => profile != null, what: "profile");
        // Reading the profile back proves that all three updates were stored, not just
        // acknowledged.
        Assert.Equal((42, 3, "2026-12-10T12:00:00Z"), (profile.health, profile.factionId, profile.lastOvenReset));

        // With BaseUrl on a port just released, the next request cannot connect, and onError
        // receives the transport's message.
        Set(db, "BaseUrl", $"http://127.0.0.1:{FreePort.Tcp()}/skaffacity/api/");
        string error = null;
        db.StartCoroutine(db.UpdateHealth(id, 1, () => { }, e => error = e));
        Until(() => error != null, what: "onError");
        Assert.Equal("Cannot connect to destination host", error);
    }

    [Fact]
    public void Shop_opens_filters_buys_sells_and_refuses_by_its_rules()
    {
        using var backend = Running.Backend();
        string id = City(backend.Url);
        string token = NetworkManager.Instance.GetAuthToken();
        var shop = ShopManager.Instance;
        // Frames(1) lets Update see the key press that opens the shop.
        Do("key B");
        Frames(1);
        Assert.True(shop.shopUI.activeSelf);
        Until(() => shop.Categories.Count == 5 && shop.AvailableItems.Count == 7, what: "categories and items");
        shop.FilterByCategory("consumables");
        Until(() => shop.AvailableItems.All(i => i.category == "consumables") && shop.AvailableItems.Count == 2, what: "filtered");

        Until(() => EconomyManager.HasEnoughSKAFF(id, 100), what: "SKAFF cache");
        // Buys two of item 2. The checks that follow imply a price of 50 each (1000 → 900) and a
        // stock of 50 → 48.
        shop.BuyItem(2, 2);
        Until(() => shop.TransactionHistory.Count > 0 && shop.TransactionHistory[0].item_id == 2, what: "bought");
        Until(() => shop.AvailableItems.First(i => i.id == 2).stock_quantity == 48, what: "stock down");
        // The server balance is checked separately from the local profile, and both must reach
        // 900.
        Assert.Equal(900, (long)JObject.Parse(Running.Call("GET", backend.Url + "/api/v1/economy/balance", token: token))["balance"]);
        Until(() => (long)Profile(backend.Url, id)["skaff"] == 900, what: "local balance down");

        shop.SellItem(2, 1);
        Until(() => shop.TransactionHistory[0].transaction_type == "sell", what: "sold");
        // Selling one returns 25, half the buy price: 900 + 25 = 925.
        Until(() => (long)Profile(backend.Url, id)["skaff"] == 925, what: "paid back");
        ShopAPI.GetShopItems();
        ShopAPI.GetShopHistory(10);
        shop.LoadTransactionHistory();
        // The two records are the buy and the sell made above.
        Until(() => Log.Contains("[ShopManager] Loaded 2 transaction records"), what: "history from the server");
        Assert.DoesNotContain("Object reference not set", Log);

        // The next calls are refusals: item 99 does not exist, and 200 of item 1 cost 5000 against
        // a balance of 925.
        shop.BuyItem(99);
        Assert.Contains("Item 99 not found", Log);
        shop.BuyItem(1, 200);
        Assert.Contains("Not enough SKAFF. Need 5000", Log);
        shop.FilterByCategory("armor");
        Until(() => shop.AvailableItems.All(i => i.category == "armor"), what: "armor");
        // Item 2 is not in the armor filter, yet the sale still goes through and becomes the third
        // record.
        shop.SellItem(2, 1);
        Until(() => shop.TransactionHistory.Count == 3, what: "sold an item outside the filtered list");
        // Level 1 is below the level 3 that item 4 requires.
        GameManager.SetPlayerProfile(new PlayerProfile { level = 1 });
        shop.BuyItem(4);
        Assert.Contains("Player level 1 too low for item (requires 3)", Log);
        Assert.False(shop.CanBuyItem(6));
        // The search ignores case, and "schade" is not in the vest's name, so it matches beyond
        // the name.
        Assert.Equal("Gouden helm", shop.SearchItems("HELM").Single().name);
        Assert.Equal("Kogelvrij vest", shop.SearchItems("schade").Single().name);
        shop.FilterByCategory("misc");
        Until(() => shop.AvailableItems.All(i => i.category == "misc"), what: "misc");
        Assert.False(shop.CanBuyItem(7));
        Do("key Escape");
        Frames(1);
        Assert.False(shop.shopUI.activeSelf);
    }

    [Fact]
    public void Mining_starts_one_session_completes_it_for_a_reward_and_polls_the_status()
    {
        using var backend = Running.Backend();
        string id = City(backend.Url);
        var mining = MiningManager.Instance;
        Do("key M");
        Frames(1);
        Assert.True(mining.miningUI.activeSelf);
        Until(() => mining.AvailableLocations.Count == 3, what: "locations");
        // Level 1 rules out location 3 but allows location 1.
        GameManager.SetPlayerProfile(new PlayerProfile { level = 1 });
        Assert.False(mining.CanMineAtLocation(3));
        Assert.True(mining.CanMineAtLocation(1));

        mining.StartMining(1);
        Until(() => mining.HasActiveSession, what: "session");
        // While a session runs, neither the same location nor a second StartMining is accepted.
        Assert.False(mining.CanMineAtLocation(1));
        mining.StartMining(2);
        Assert.Contains("Already have active mining session", Log);
        // Return completes the session, and its 40 SKAFF reward gives 1000 + 40 = 1040.
        Do("key Return");
        Until(() => !mining.HasActiveSession && Log.Contains("Rewards: 40 SKAFF, 10 XP"), what: "completed");
        Until(() => (long)Profile(backend.Url, id)["skaff"] == 1040, what: "reward in the local DB");

        // The session is started on the server behind the client's back, so only the status poll
        // can pick it up.
        Running.Call("POST", backend.Url + "/api/v1/mining/start", "{\"location_id\":2}", NetworkManager.Instance.GetAuthToken());
        Until(() => mining.HasActiveSession && mining.CurrentSession.location_id == 2, what: "status poll");
        Do("key Escape");
        Frames(1);
        Assert.False(mining.miningUI.activeSelf);
    }

    [Fact]
    public void Factions_follow_membership_rules_wars_kills_and_territory()
    {
        using var backend = Running.Backend();
        string id = City(backend.Url);
        var war = FactionWarManager.Instance;
        Do("key F");
        Frames(1);
        Assert.True(war.factionUI.activeSelf);
        Until(() => war.AllFactions.Count == 5, what: "factions");
        Assert.False(war.IsInFaction);

        // A player who is a member cannot create a faction, but after leaving, creating one makes
        // the player its leader.
        war.JoinFaction(2);
        Until(() => war.CurrentFaction?.name == "Stadsraad", what: "joined");
        war.CreateFaction("Havenbaronnen", "Aan de kade");
        Assert.Contains("Already member of a faction", Log);
        war.LeaveFaction();
        Until(() => !war.IsInFaction, what: "left");
        war.CreateFaction("Havenbaronnen", "Aan de kade");
        Until(() => war.CurrentFaction?.name == "Havenbaronnen" && war.CurrentFaction.role == "leader", what: "created");

        war.DeclareWar(3);
        Until(() => war.ActiveWars.Count == 1 && war.ActiveWars[0].defender_faction_id == 3, what: "war");
        // The kill pays 50 (1000 → 1050), and the first claim adds 100 more (→ 1150). A second
        // claim at the same spot is refused.
        war.RegisterKill(7);
        Until(() => (long)Profile(backend.Url, id)["skaff"] == 1050, what: "kill paid");
        Do("key C");
        Until(() => war.TerritoryMap.Count == 1 && (long)Profile(backend.Url, id)["skaff"] == 1150, what: "claimed");
        Do("key C");
        Frames(1);
        Assert.Contains("Too close to existing territory", Log);

        // A rival joins faction 3 and claims at x 200, giving the map a second, enemy territory.
        string other = Running.Register(backend.Url, "rival");
        Running.Call("POST", backend.Url + "/api/v1/factions/3/join", "{}", other);
        Running.Call("POST", backend.Url + "/api/v1/factions/claim-territory", "{\"x_coordinate\":200,\"z_coordinate\":0}", other);
        Do("key T");
        Frames(1);
        Assert.True(war.territoryMapUI.activeSelf);
        Until(() => war.TerritoryMap.Count == 2, what: "territory map");
        // Point 210,0 lies in the rival's claim, 0,5 in the player's own, and 100,0 in neither.
        Assert.True(war.IsInEnemyTerritory(new Vector3(210, 0, 0)));
        Assert.False(war.IsInEnemyTerritory(new Vector3(0, 0, 5)));
        Assert.Equal(3, war.GetTerritoryAtPosition(new Vector3(200, 0, 10)).faction_id);
        Assert.Null(war.GetTerritoryAtPosition(new Vector3(100, 0, 0)));

        Do("click factionButton3");
        Until(() => Text("factionStatusText") == "Factie bijgewerkt: Bandieten", what: "faction selected");
        Assert.Equal(3, Find<SkaffaTPSController>().GetFactionId());
        // The server moves to a free port and reconnecting is switched off, so the change to
        // faction 1 fails and the controller and text keep faction 3.
        NetworkManager.Instance.SetServerUrl($"http://127.0.0.1:{FreePort.Tcp()}");
        NetworkManager.Instance.reconnectAttempts = 0;
        Do("click factionButton1");
        Until(() => Text("factionStatusText") == "Fout bij bijwerken factie", what: "change refused");
        Assert.Equal(3, Find<SkaffaTPSController>().GetFactionId());
        Assert.Equal("Huidige Factie: Bandieten", Text("currentFactionText"));
        var ui = war.factionUI.GetComponent<FactionUIController>();
        ui.Hide();
        Assert.False(war.factionUI.activeSelf);
        ui.Show();
        Assert.True(war.factionUI.activeSelf);
    }

    [Fact]
    public void Faction_manager_names_factions_and_knows_enemies()
    {
        // No backend is used here. Players 1 and 3 share faction 1, an unknown id is named
        // "Naamloos", and an unknown id is nobody's enemy.
        FactionManager.SetFaction("fm-a", 1);
        FactionManager.SetFaction("fm-b", 2);
        FactionManager.SetFaction("fm-c", 1);
        Assert.Equal("Revolutionairen", FactionManager.GetPlayerFaction("fm-a"));
        Assert.Equal("Naamloos", FactionManager.GetPlayerFaction("fm-onbekend"));
        Assert.True(FactionManager.AreEnemies("fm-a", "fm-b"));
        Assert.False(FactionManager.AreEnemies("fm-a", "fm-c"));
        Assert.False(FactionManager.AreEnemies("fm-a", "fm-onbekend"));
    }
}
