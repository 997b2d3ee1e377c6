// Stand-in for the game's web backend: the state in memory and the rules the game's callers rest on.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

class User
{
    public int Id; public string Username, Email, PasswordHash, Role = "player";
    public int Level = 1, Xp; public long Skaff; public int? FactionId;
    public readonly Dictionary<int, int> Owned = new();
}
class Player
{
    public string Id, Username; public int? OwnerId;
    public float[] Position = { 0, 0, 0 }, Rotation = { 0, 0, 0 };
    public float Health = 100, MaxHealth = 100; public int FactionId; public DateTime LastSeen = DateTime.UtcNow;
}
class Faction { public int Id, LeaderId; public string Name, Description, Color; public DateTime CreatedAt = DateTime.UtcNow; }
class War { public int Id, Attacker, Defender; public string Status = "active"; public DateTime StartedAt = DateTime.UtcNow; }
class Territory { public int Id, FactionId; public float X, Z, Radius = 25f; public DateTime ClaimedAt = DateTime.UtcNow; }
class Kill { public int KillerId, VictimId, FactionId; public string Method; }
class ShopItem { public int id, price, level_required, stock_quantity; public string name, description, category, item_type, icon_url = ""; public bool is_available = true; }
class Transaction { public int id, player_id, item_id, quantity, price_per_unit, total_amount; public string transaction_type; public DateTime created_at = DateTime.UtcNow; public ShopItem item; }
class MiningLocation { public int id, min_level_required, base_reward; public string name, resource_type, description; public float difficulty_multiplier; }
class MiningSession { public int id, player_id, location_id; public string status = "active"; public DateTime started_at = DateTime.UtcNow; public DateTime? completed_at; public int? skaff_reward, xp_reward; }
class GameServer
{
    public readonly List<string> Ids = new(); public string Name, Ip, GameMode = "default", Region = "default", Status = "running";
    public int Port, CurrentPlayers, MaxPlayers; public DateTime LastHeartbeat = DateTime.UtcNow;
}
class Profile { public string playerId, username, lastOvenReset; public int factionId, health = 100, level = 1, xp = 0; public long skaff; }

/// <summary>Refused by a rule: the HTTP status and the message for the caller.</summary>
class Refusal : Exception { public readonly int Status; public Refusal(int status, string message) : base(message) { Status = status; } }

class Store
{
    public readonly object Gate = new();
    public readonly List<User> Users = new();
    public readonly Dictionary<string, Player> Players = new();
    public readonly List<Faction> Factions = new();
    public readonly List<War> Wars = new();
    public readonly List<Territory> Territories = new();
    public readonly List<Kill> Kills = new();
    public readonly List<ShopItem> Items = new();
    public readonly List<Transaction> Transactions = new();
    public readonly List<MiningLocation> Locations = new();
    public readonly List<MiningSession> Sessions = new();
    public readonly List<GameServer> Servers = new();
    public readonly Dictionary<string, Profile> Profiles = new();
    public readonly long StartingSkaff;
    readonly byte[] secret;
    int nextId = 1;
    public int NextId() => nextId++;

    public const float MinTerritoryDistance = 50f;
    public static readonly TimeSpan PlayerOnlineWindow = TimeSpan.FromSeconds(10);

    public Store(long startingSkaff, string tokenSecret)
    {
        StartingSkaff = startingSkaff;
        secret = Encoding.UTF8.GetBytes(tokenSecret);
        string[] names = { "Naamloos", "Revolutionairen", "Stadsraad", "Bandieten", "Handelsgilde" };
        string[] colors = { "#B3B3B3", "#FF3333", "#3366FF", "#1ACC1A", "#E6E61A" };
        for (int i = 0; i < names.Length; i++)
            Factions.Add(new Faction { Id = i, Name = names[i], Color = colors[i], Description = "De " + names[i] + " van SkaffaCity" });
        Items.AddRange(new[]
        {
            new ShopItem { id = 1, name = "Energiedrank", description = "Herstelt je stamina", category = "consumables", item_type = "consumable", price = 25, level_required = 1, stock_quantity = 100 },
            new ShopItem { id = 2, name = "Medkit", description = "Herstelt 50 health", category = "consumables", item_type = "consumable", price = 50, level_required = 1, stock_quantity = 50 },
            new ShopItem { id = 3, name = "Pistoolkogels", description = "Een doos van 12 kogels", category = "ammo", item_type = "ammo", price = 10, level_required = 1, stock_quantity = -1 },
            new ShopItem { id = 4, name = "Kogelvrij vest", description = "Vangt de helft van de schade op", category = "armor", item_type = "armor", price = 300, level_required = 3, stock_quantity = 10 },
            new ShopItem { id = 5, name = "Sluipschuttersgeweer", description = "Voor de geduldige schutter", category = "weapons", item_type = "weapon", price = 900, level_required = 5, stock_quantity = 3 },
            new ShopItem { id = 6, name = "Gouden helm", description = "Glimt in de zon", category = "armor", item_type = "armor", price = 200, level_required = 1, stock_quantity = 0 },
            new ShopItem { id = 7, name = "Oude stadskaart", description = "Niet meer te koop", category = "misc", item_type = "misc", price = 5, level_required = 1, stock_quantity = 5, is_available = false },
        });
        Locations.AddRange(new[]
        {
            new MiningLocation { id = 1, name = "Verlaten mijnschacht", resource_type = "ijzer", min_level_required = 1, base_reward = 40, difficulty_multiplier = 1f, description = "Oude schacht onder de haven" },
            new MiningLocation { id = 2, name = "Skaff-ader", resource_type = "skaff", min_level_required = 1, base_reward = 60, difficulty_multiplier = 1.5f, description = "Een dunne ader SKAFF" },
            new MiningLocation { id = 3, name = "Kristalgrot", resource_type = "kristal", min_level_required = 3, base_reward = 120, difficulty_multiplier = 2f, description = "Diep onder de stadsraad" },
        });
    }

    // ---------- Accounts and tokens ----------
    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    public string IssueToken(User u)
    {
        string header = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        string payload = B64(JsonSerializer.SerializeToUtf8Bytes(new { userId = u.Id, playerId = u.Id.ToString(), username = u.Username, iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
        return header + "." + payload + "." + B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(header + "." + payload)));
    }

    /// <summary>The user a Bearer token names, when its signature holds and the user exists.</summary>
    public User UserFromToken(string token)
    {
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 3) return null;
        if (B64(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))) != parts[2]) return null;
        try
        {
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(Pad(parts[1].Replace('-', '+').Replace('_', '/'))));
            int id = JsonDocument.Parse(json).RootElement.GetProperty("userId").GetInt32();
            return Users.FirstOrDefault(u => u.Id == id);
        }
        catch (Exception) { return null; }
    }
    static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Pad(string s) => s + new string('=', (4 - s.Length % 4) % 4);

    public User Register(string username, string email, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new Refusal(400, "Gebruikersnaam, email en wachtwoord zijn verplicht");
        if (Users.Any(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            throw new Refusal(409, "Gebruikersnaam al in gebruik");
        var user = new User { Id = NextId(), Username = username, Email = email, PasswordHash = Hash(password), Skaff = StartingSkaff };
        Users.Add(user);
        Players[user.Id.ToString()] = new Player { Id = user.Id.ToString(), Username = username, OwnerId = user.Id };
        return user;
    }

    public User Login(string username, string password)
        => Users.FirstOrDefault(u => u.Username.Equals(username ?? "", StringComparison.OrdinalIgnoreCase) && u.PasswordHash == Hash(password ?? ""))
           ?? throw new Refusal(401, "Ongeldige gebruikersnaam of wachtwoord");

    /// <summary>The user behind a player id: the player's owner, or the user with that id.</summary>
    public User UserOfPlayer(string playerId)
    {
        if (string.IsNullOrEmpty(playerId)) return null;
        if (Players.TryGetValue(playerId, out var p) && p.OwnerId is int owner) return Users.FirstOrDefault(u => u.Id == owner);
        return int.TryParse(playerId, out int id) ? Users.FirstOrDefault(u => u.Id == id) : null;
    }

    // ---------- Economy ----------
    public void Pay(User from, long amount)
    {
        if (amount <= 0) throw new Refusal(400, "Bedrag moet positief zijn");
        if (from.Skaff < amount) throw new Refusal(400, "Onvoldoende SKAFF");
        from.Skaff -= amount;
    }

    // ---------- Shop ----------
    public Transaction Buy(User u, int itemId, int quantity)
    {
        var item = Items.FirstOrDefault(i => i.id == itemId) ?? throw new Refusal(404, "Item niet gevonden");
        if (!item.is_available) throw new Refusal(400, "Item is niet beschikbaar");
        if (quantity < 1) throw new Refusal(400, "Aantal moet minstens 1 zijn");
        if (item.stock_quantity >= 0 && quantity > item.stock_quantity) throw new Refusal(400, "Onvoldoende voorraad");
        if (u.Level < item.level_required) throw new Refusal(400, $"Level {item.level_required} vereist");
        Pay(u, (long)item.price * quantity);
        if (item.stock_quantity >= 0) item.stock_quantity -= quantity;
        u.Owned[itemId] = u.Owned.GetValueOrDefault(itemId) + quantity;
        return Record(u, item, "buy", quantity, item.price);
    }

    public Transaction Sell(User u, int itemId, int quantity)
    {
        var item = Items.FirstOrDefault(i => i.id == itemId) ?? throw new Refusal(404, "Item niet gevonden");
        if (quantity < 1) throw new Refusal(400, "Aantal moet minstens 1 zijn");
        if (u.Owned.GetValueOrDefault(itemId) < quantity) throw new Refusal(400, "Je bezit niet genoeg van dit item");
        int unit = item.price / 2;
        u.Owned[itemId] -= quantity;
        if (item.stock_quantity >= 0) item.stock_quantity += quantity;
        u.Skaff += (long)unit * quantity;
        return Record(u, item, "sell", quantity, unit);
    }

    Transaction Record(User u, ShopItem item, string type, int quantity, int unit)
    {
        var t = new Transaction { id = NextId(), player_id = u.Id, item_id = item.id, transaction_type = type, quantity = quantity, price_per_unit = unit, total_amount = unit * quantity, item = item };
        Transactions.Add(t);
        return t;
    }

    // ---------- Mining ----------
    public MiningSession StartMining(User u, int locationId)
    {
        var loc = Locations.FirstOrDefault(l => l.id == locationId) ?? throw new Refusal(404, "Mining locatie niet gevonden");
        if (u.Level < loc.min_level_required) throw new Refusal(400, $"Level {loc.min_level_required} vereist");
        if (ActiveSession(u) != null) throw new Refusal(400, "Je hebt al een actieve mining sessie");
        var s = new MiningSession { id = NextId(), player_id = u.Id, location_id = locationId };
        Sessions.Add(s);
        return s;
    }

    public MiningSession CompleteMining(User u, int sessionId)
    {
        var s = Sessions.FirstOrDefault(x => x.id == sessionId && x.player_id == u.Id) ?? throw new Refusal(404, "Mining sessie niet gevonden");
        if (s.status != "active") throw new Refusal(400, "Mining sessie is al voltooid");
        var loc = Locations.First(l => l.id == s.location_id);
        s.status = "completed";
        s.completed_at = DateTime.UtcNow;
        s.skaff_reward = (int)Math.Round(loc.base_reward * loc.difficulty_multiplier);
        s.xp_reward = (int)Math.Round(10 * loc.difficulty_multiplier);
        u.Skaff += s.skaff_reward.Value;
        u.Xp += s.xp_reward.Value;
        return s;
    }

    public MiningSession ActiveSession(User u) => Sessions.FirstOrDefault(s => s.player_id == u.Id && s.status == "active");

    // ---------- Factions ----------
    public Faction FactionOf(User u) => u.FactionId is int id ? Factions.FirstOrDefault(f => f.Id == id) : null;
    public int MemberCount(Faction f) => Users.Count(u => u.FactionId == f.Id);

    public Faction MemberFaction(User u) => FactionOf(u) ?? throw new Refusal(400, "Je bent geen lid van een factie");

    public void Join(User u, int factionId)
    {
        var f = Factions.FirstOrDefault(x => x.Id == factionId) ?? throw new Refusal(404, "Factie niet gevonden");
        if (u.FactionId != null) throw new Refusal(400, "Je bent al lid van een factie");
        u.FactionId = f.Id;
    }

    public Faction CreateFaction(User u, string name, string description)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new Refusal(400, "Naam is verplicht");
        if (u.FactionId != null) throw new Refusal(400, "Je bent al lid van een factie");
        if (Factions.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new Refusal(409, "Factienaam al in gebruik");
        var faction = new Faction { Id = Factions.Max(f => f.Id) + 1, Name = name, Description = description ?? "", Color = "#FFFFFF", LeaderId = u.Id };
        Factions.Add(faction);
        u.FactionId = faction.Id;
        return faction;
    }

    public void Leave(User u)
    {
        var f = MemberFaction(u);
        u.FactionId = null;
        if (f.LeaderId == u.Id) f.LeaderId = 0;
    }

    public War DeclareWar(User u, int targetId)
    {
        var own = MemberFaction(u);
        var target = Factions.FirstOrDefault(f => f.Id == targetId) ?? throw new Refusal(404, "Factie niet gevonden");
        if (target.Id == own.Id) throw new Refusal(400, "Je kunt je eigen factie niet de oorlog verklaren");
        if (ActiveWar(own.Id, target.Id) != null) throw new Refusal(400, "Jullie zijn al in oorlog");
        var war = new War { Id = NextId(), Attacker = own.Id, Defender = target.Id };
        Wars.Add(war);
        return war;
    }
    public War ActiveWar(int a, int b) => Wars.FirstOrDefault(w => w.Status == "active" && ((w.Attacker == a && w.Defender == b) || (w.Attacker == b && w.Defender == a)));

    public Territory Claim(User u, float x, float z)
    {
        var own = MemberFaction(u);
        foreach (var t in Territories)
            if (Math.Sqrt((t.X - x) * (t.X - x) + (t.Z - z) * (t.Z - z)) < t.Radius + MinTerritoryDistance)
                throw new Refusal(400, "Te dicht bij een bestaand territorium");
        var territory = new Territory { Id = NextId(), FactionId = own.Id, X = x, Z = z };
        Territories.Add(territory);
        return territory;
    }

    // ---------- Game servers ----------
    public GameServer Server(string id) => Servers.FirstOrDefault(s => s.Ids.Contains(id));

    /// <summary>A registration: one game server is one address and port, whichever route and id it registers with.</summary>
    public GameServer RegisterServer(string id, string ip, int port)
    {
        var server = Servers.FirstOrDefault(s => s.Ip == ip && s.Port == port) ?? Server(id);
        if (server == null) Servers.Add(server = new GameServer());
        if (!server.Ids.Contains(id)) server.Ids.Add(id);
        server.Ip = ip;
        server.Port = port;
        server.LastHeartbeat = DateTime.UtcNow;
        return server;
    }

    // ---------- Local DB ----------
    public Profile Profile(string playerId)
    {
        if (!Profiles.TryGetValue(playerId, out var p))
            Profiles[playerId] = p = new Profile { playerId = playerId, skaff = StartingSkaff, username = UserOfPlayer(playerId)?.Username ?? playerId };
        return p;
    }
}
