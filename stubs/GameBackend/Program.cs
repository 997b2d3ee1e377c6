// Stand-in for the game's web backend: the game API (/api/v1), the master server and the "local DB" API
// (/skaffacity/api), as the game's callers use them. One web app, state in memory, one stdout line per request.
// Run: dotnet run --project stubs/GameBackend -- --urls http://127.0.0.1:8443
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
var config = app.Configuration;
var store = new Store(config.GetValue("StartingSkaff", 1000L), config["TokenSecret"] ?? "skaffacity-dev-secret");
var json = new JsonSerializerOptions { PropertyNamingPolicy = null, IncludeFields = true };

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

IResult Reply(object body, int status = 200) => Results.Json(body, json, statusCode: status);
object Error(string message) => new { success = false, status = "error", message };
object Ok(object data, string message = "OK") => new { success = true, status = "success", message, data };

async Task Run(HttpContext ctx, bool needsUser, Func<JsonNode, User, object> work)
{
    JsonNode body = null;
    try { body = await JsonNode.ParseAsync(ctx.Request.Body); } catch (Exception) { }
    await Handle(ctx, body, needsUser, work).ExecuteAsync(ctx);
}

IResult Handle(HttpContext ctx, JsonNode body, bool needsUser, Func<JsonNode, User, object> work)
{
    lock (store.Gate)
    {
        string auth = ctx.Request.Headers.Authorization.ToString();
        var user = auth.StartsWith("Bearer ") ? store.UserFromToken(auth.Substring(7).Trim()) : null;
        if (needsUser && user == null) return Reply(Error("Niet geautoriseerd: geldig token vereist"), 401);
        try
        {
            var result = work(body as JsonObject ?? new JsonObject(), user);
            return result as IResult ?? Reply(result);
        }
        catch (Refusal r) { return Reply(Error(r.Message), r.Status); }
    }
}

static string S(JsonNode n, string key) => n[key] is JsonValue v ? v.ToString() : null;
static int I(JsonNode n, string key, int fallback = 0) => float.TryParse(S(n, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? (int)f : fallback;
static float F(JsonNode n, string key, float fallback) => float.TryParse(S(n, key), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : fallback;
static float[] V(JsonNode n, string key) => n[key] is JsonArray a && a.Count >= 3 ? a.Select(x => (float)x.GetValue<double>()).Take(3).ToArray() : null;
string Q(HttpContext ctx, string key) => ctx.Request.Query[key].ToString();

object UserJson(User u) => new { id = u.Id.ToString(), username = u.Username, email = u.Email, displayName = u.Username, role = u.Role, skaff = u.Skaff, ovenSpins = 0, level = u.Level, xp = u.Xp, factionId = u.FactionId };
object PlayerJson(Player p) => new { id = p.Id, username = p.Username, position = p.Position, rotation = p.Rotation, health = p.Health, maxHealth = p.MaxHealth, factionId = p.FactionId, isAlive = p.Health > 0 };
object AuthReply(User u, string message)
{
    string token = store.IssueToken(u);
    var player = store.Players[u.Id.ToString()];
    return new
    {
        success = true, status = "success", message, token,
        player = new { id = u.Id.ToString(), username = u.Username, email = u.Email, level = u.Level, skaff = u.Skaff, health = (int)player.Health },
        data = new { user = UserJson(u), token }
    };
}
object FactionJson(Faction f, User caller)
{
    int members = store.MemberCount(f);
    bool member = caller != null && caller.FactionId == f.Id;
    return new
    {
        id = f.Id, factionId = f.Id, name = f.Name, description = f.Description, color = f.Color, leader_id = f.LeaderId,
        leader_username = store.Users.FirstOrDefault(u => u.Id == f.LeaderId)?.Username, member_count = members, memberCount = members,
        created_at = f.CreatedAt, is_member = member, role = member ? (f.LeaderId == caller.Id ? "leader" : "member") : null
    };
}
object WarJson(War w, User caller) => new
{
    id = w.Id, attacker_faction_id = w.Attacker, defender_faction_id = w.Defender, status = w.Status, started_at = w.StartedAt,
    attacker_faction = FactionJson(store.Factions.First(f => f.Id == w.Attacker), caller),
    defender_faction = FactionJson(store.Factions.First(f => f.Id == w.Defender), caller)
};
object TerritoryJson(Territory t, User caller) => new
{
    id = t.Id, faction_id = t.FactionId, x_coordinate = t.X, z_coordinate = t.Z, radius = t.Radius, claimed_at = t.ClaimedAt,
    faction = FactionJson(store.Factions.First(f => f.Id == t.FactionId), caller)
};
object ServerJson(GameServer s) => new
{
    id = s.Ids[0], name = s.Name, ip = s.Ip, port = s.Port, playerCount = s.CurrentPlayers, currentPlayers = s.CurrentPlayers,
    maxPlayers = s.MaxPlayers, gameMode = s.GameMode, region = s.Region, status = s.Status, lastHeartbeat = s.LastHeartbeat.ToString("o")
};
Player FindPlayer(string id) => id != null && store.Players.TryGetValue(id, out var p) ? p : throw new Refusal(404, "Speler niet gevonden");
GameServer FindServer(JsonNode b) => store.Server(S(b, "serverId") ?? S(b, "id") ?? "") ?? throw new Refusal(404, "Server niet geregistreerd");

app.MapGet("/health", () => Reply(new { success = true, status = "ok" }));
var api = app.MapGroup("/api/v1");

// ---------- Auth ----------
api.MapPost("/auth/register", ctx => Run(ctx, false, (b, _) =>
    AuthReply(store.Register(S(b, "username")?.Trim(), S(b, "email")?.Trim(), S(b, "password")), "Registratie gelukt")));
api.MapPost("/auth/login", ctx => Run(ctx, false, (b, _) => AuthReply(store.Login(S(b, "username")?.Trim(), S(b, "password")), "Inloggen gelukt")));
api.MapGet("/auth/me", ctx => Run(ctx, true, (b, u) => new
{
    success = true, status = "success", user = UserJson(u), player = PlayerJson(store.Players[u.Id.ToString()]), data = new { user = UserJson(u) }
}));

// ---------- Players ----------
api.MapPost("/players/register", ctx => Run(ctx, false, (b, u) =>
{
    string id = S(b, "id");
    if (string.IsNullOrEmpty(id)) throw new Refusal(400, "Speler id is verplicht");
    if (!store.Players.TryGetValue(id, out var p)) store.Players[id] = p = new Player { Id = id, OwnerId = u?.Id };
    p.Username = S(b, "username") ?? p.Username ?? id;
    p.Position = V(b, "position") ?? p.Position;
    p.Rotation = V(b, "rotation") ?? p.Rotation;
    p.Health = F(b, "health", p.Health);
    p.MaxHealth = F(b, "maxHealth", p.MaxHealth);
    p.FactionId = I(b, "factionId", p.FactionId);
    p.LastSeen = DateTime.UtcNow;
    return new { success = true, status = "success", message = "Speler geregistreerd", data = new { player = PlayerJson(p) } };
}));
api.MapPost("/players/position", ctx => Run(ctx, false, (b, u) =>
{
    var p = FindPlayer(S(b, "id"));
    p.Position = V(b, "position") ?? p.Position;
    p.Rotation = V(b, "rotation") ?? p.Rotation;
    p.LastSeen = DateTime.UtcNow;
    return Ok(PlayerJson(p), "Positie bijgewerkt");
}));
api.MapPost("/players/attributes", ctx => Run(ctx, false, (b, u) =>
{
    var p = FindPlayer(S(b, "id"));
    p.Health = F(b, "health", p.Health);
    p.MaxHealth = F(b, "maxHealth", p.MaxHealth);
    p.FactionId = I(b, "factionId", p.FactionId);
    p.LastSeen = DateTime.UtcNow;
    return Ok(PlayerJson(p), "Attributen bijgewerkt");
}));
api.MapGet("/players", ctx => Run(ctx, false, (b, u) => store.Players.Values
    .Where(p => p.Id != Q(ctx, "exclude") && DateTime.UtcNow - p.LastSeen <= Store.PlayerOnlineWindow).Select(PlayerJson).ToList()));
api.MapGet("/players/{id}", (HttpContext ctx, string id) => Run(ctx, false, (b, u) =>
{
    var p = FindPlayer(id);
    return new { success = true, status = "success", player = PlayerJson(p), data = new { player = PlayerJson(p) } };
}));

// ---------- Factions ----------
api.MapGet("/factions", ctx => Run(ctx, false, (b, u) => Ok(store.Factions.Select(f => FactionJson(f, u)).ToList())));
api.MapPost("/factions/join", ctx => Run(ctx, false, (b, u) =>
{
    int factionId = I(b, "factionId", -1);
    var f = store.Factions.FirstOrDefault(x => x.Id == factionId) ?? throw new Refusal(404, "Factie niet gevonden");
    if (S(b, "playerId") is string pid && store.Players.TryGetValue(pid, out var p)) p.FactionId = f.Id;
    if (u != null) u.FactionId = f.Id;
    return Ok(FactionJson(f, u), "Factie gekozen: " + f.Name);
}));
api.MapGet("/factions/relations", ctx => Run(ctx, false, (b, u) =>
{
    var own = u == null ? null : store.FactionOf(u);
    return Ok(store.Factions.Where(f => f != own).Select(f => new
    {
        factionId = f.Id, status = own == null ? "neutral" : store.ActiveWar(own.Id, f.Id) != null ? "war" : "neutral"
    }).ToList());
}));
api.MapPost("/factions/create", ctx => Run(ctx, true, (b, u) => Ok(FactionJson(store.CreateFaction(u, S(b, "name"), S(b, "description")), u), "Factie aangemaakt")));
api.MapPost("/factions/{id:int}/join", (HttpContext ctx, int id) => Run(ctx, true, (b, u) =>
{
    store.Join(u, id);
    return Ok(FactionJson(store.FactionOf(u), u), "Welkom bij " + store.FactionOf(u).Name);
}));
api.MapPost("/factions/leave", ctx => Run(ctx, true, (b, u) =>
{
    string name = store.MemberFaction(u).Name;
    store.Leave(u);
    return Ok(null, "Je hebt " + name + " verlaten");
}));
api.MapPost("/factions/declare-war", ctx => Run(ctx, true, (b, u) => Ok(WarJson(store.DeclareWar(u, I(b, "target_faction_id", -1)), u), "Oorlog verklaard")));
api.MapPost("/factions/register-kill", ctx => Run(ctx, true, (b, u) =>
{
    var own = store.MemberFaction(u);
    store.Kills.Add(new Kill { KillerId = u.Id, VictimId = I(b, "victim_id"), FactionId = own.Id, Method = S(b, "kill_method") ?? "combat" });
    return Ok(null, $"Kill geregistreerd voor {own.Name} ({store.Kills.Count(k => k.FactionId == own.Id)} totaal)");
}));
api.MapPost("/factions/claim-territory", ctx => Run(ctx, true, (b, u) =>
    Ok(TerritoryJson(store.Claim(u, F(b, "x_coordinate", 0), F(b, "z_coordinate", 0)), u), "Territorium geclaimd")));
api.MapGet("/factions/territory-map", ctx => Run(ctx, false, (b, u) => Ok(store.Territories.Select(t => TerritoryJson(t, u)).ToList())));
api.MapGet("/factions/wars", ctx => Run(ctx, false, (b, u) => Ok(store.Wars.Where(w => w.Status == "active").Select(w => WarJson(w, u)).ToList())));

// ---------- Economy ----------
api.MapGet("/economy/balance", ctx => Run(ctx, true, (b, u) => new
{
    success = true, status = "success", balance = u.Skaff, data = new { data = new { username = u.Username, skaff = u.Skaff } }
}));
api.MapPost("/economy/transfer", ctx => Run(ctx, true, (b, u) =>
{
    string to = S(b, "recipientId") ?? S(b, "toUsername");
    var recipient = to == "system" ? null
        : store.UserOfPlayer(to) ?? store.Users.FirstOrDefault(x => x.Username == to) ?? throw new Refusal(404, "Ontvanger niet gevonden");
    long amount = I(b, "amount");
    store.Pay(u, amount);
    if (recipient != null) recipient.Skaff += amount;
    return new { success = true, status = "success", message = $"{amount} SKAFF overgemaakt", balance = u.Skaff };
}));
api.MapPost("/economy/reward", ctx => Run(ctx, true, (b, u) =>
{
    string pid = S(b, "playerId");
    var target = string.IsNullOrEmpty(pid) ? u : store.UserOfPlayer(pid) ?? throw new Refusal(404, "Speler niet gevonden");
    int amount = I(b, "amount");
    if (amount <= 0) throw new Refusal(400, "Bedrag moet positief zijn");
    target.Skaff += amount;
    return new { success = true, status = "success", message = $"{amount} SKAFF beloning ({S(b, "reason")})", balance = target.Skaff };
}));

// ---------- Shop ----------
api.MapGet("/shop/items", ctx => Run(ctx, false, (b, u) =>
    Ok(store.Items.Where(i => string.IsNullOrEmpty(Q(ctx, "category")) || i.category == Q(ctx, "category")).ToList())));
api.MapGet("/shop/categories", ctx => Run(ctx, false, (b, u) => Ok(store.Items.Select(i => i.category).Distinct().ToList())));
api.MapPost("/shop/buy", ctx => Run(ctx, true, (b, u) => Ok(store.Buy(u, I(b, "item_id"), I(b, "quantity", 1)), "Aankoop gelukt")));
api.MapPost("/shop/sell", ctx => Run(ctx, true, (b, u) => Ok(store.Sell(u, I(b, "item_id"), I(b, "quantity", 1)), "Verkoop gelukt")));
api.MapGet("/shop/history", ctx => Run(ctx, true, (b, u) =>
{
    int limit = int.TryParse(Q(ctx, "limit"), out var l) ? l : 50;
    return Ok(store.Transactions.Where(t => t.player_id == u.Id).Reverse().Take(limit).ToList());
}));

// ---------- Mining ----------
api.MapGet("/mining/locations", ctx => Run(ctx, false, (b, u) => Ok(store.Locations)));
api.MapPost("/mining/start", ctx => Run(ctx, true, (b, u) => Ok(store.StartMining(u, I(b, "location_id")), "Mining gestart")));
api.MapPost("/mining/complete/{id:int}", (HttpContext ctx, int id) => Run(ctx, true, (b, u) => Ok(store.CompleteMining(u, id), "Mining voltooid")));
api.MapGet("/mining/status", ctx => Run(ctx, true, (b, u) =>
    store.ActiveSession(u) is MiningSession s ? Ok(s) : Error("Geen actieve mining sessie")));

// ---------- Master server ----------
api.MapGet("/gameservers", ctx => Run(ctx, true, (b, u) => new
{
    success = true, status = "success",
    data = new
    {
        servers = store.Servers.Select(ServerJson).ToList(), totalServers = store.Servers.Count,
        availableSlots = store.Servers.Sum(s => Math.Max(0, s.MaxPlayers - s.CurrentPlayers))
    }
}));
api.MapPost("/gameservers/join", ctx => Run(ctx, true, (b, u) =>
{
    var open = store.Servers.Where(s => s.CurrentPlayers < s.MaxPlayers).ToList();
    var server = (S(b, "preferredServerId") is string id ? open.FirstOrDefault(s => s.Ids.Contains(id)) : null)
        ?? open.OrderBy(s => s.CurrentPlayers).FirstOrDefault() ?? throw new Refusal(404, "Geen beschikbare game servers");
    return Ok(new { serverId = server.Ids[0], serverAddress = server.Ip, serverPort = server.Port, queuePosition = 0, estimatedWaitTime = 0 }, "Server toegewezen");
}));
api.MapPost("/gameservers/leave", ctx => Run(ctx, true, (b, u) => Ok(null, "Server verlaten")));
api.MapGet("/servers/discover", ctx => Run(ctx, false, (b, u) => new { success = true, servers = store.Servers.Select(ServerJson).ToList() }));
api.MapGet("/servers/config/{id}", (HttpContext ctx, string id) => Run(ctx, false, (b, u) =>
{
    var g = config.GetSection("GameServer");
    int maxPlayers = g.GetValue("MaxPlayers", 50), tickRate = g.GetValue("TickRate", 30);
    return new
    {
        success = true, message = "Configuratie voor " + id,
        config = new
        {
            masterServer = new { defaultUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}", enabled = true },
            network = new { tickRate, maxConnections = maxPlayers, port = g.GetValue("Port", 7001), allowInsecureConnections = true },
            game = new { maxPlayers, gameMode = g["GameMode"] ?? "default", mapName = g["MapName"] ?? "SkaffaCity_Default" },
            performance = new { targetFrameRate = tickRate, enablePerformanceLogging = false }
        }
    };
}));
api.MapPost("/servers/register", ctx => Run(ctx, false, (b, u) =>
{
    string id = S(b, "id") ?? throw new Refusal(400, "Server id is verplicht");
    var s = store.RegisterServer(id, S(b, "ipAddress") ?? ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString(), I(b, "port"));
    s.Name = S(b, "name") ?? s.Name ?? "Server " + id;
    s.MaxPlayers = I(b, "maxPlayers", s.MaxPlayers);
    s.GameMode = S(b, "gameMode") ?? s.GameMode;
    s.Region = S(b, "region") ?? s.Region;
    s.Status = "running";
    return new { success = true, message = "Server geregistreerd", serverId = id };
}));
IResult Heartbeat(JsonNode b)
{
    var s = FindServer(b);
    s.CurrentPlayers = I(b, "currentPlayers", s.CurrentPlayers);
    s.Status = S(b, "status") ?? s.Status;
    s.LastHeartbeat = DateTime.UtcNow;
    return Reply(new { success = true, message = "Heartbeat ontvangen" });
}
api.MapPost("/servers/heartbeat", ctx => Run(ctx, false, (b, u) => Heartbeat(b)));
api.MapPost("/internal/servers/register", ctx => Run(ctx, false, (b, u) =>
{
    string id = S(b, "serverId") ?? throw new Refusal(400, "serverId is verplicht");
    var s = store.RegisterServer(id, ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? IPAddress.Loopback.ToString(), I(b, "serverPort"));
    s.Name ??= "Server " + id;
    s.MaxPlayers = I(b, "maxPlayers", s.MaxPlayers);
    s.CurrentPlayers = I(b, "currentPlayers", s.CurrentPlayers);
    s.GameMode = S(b, "gameMode") ?? s.GameMode;
    s.Region = S(b, "region") ?? s.Region;
    return new { success = true, message = "Server geregistreerd", serverId = id };
}));
api.MapPost("/internal/servers/heartbeat", ctx => Run(ctx, false, (b, u) => Heartbeat(b)));
api.MapPost("/internal/servers/status", ctx => Run(ctx, false, (b, u) =>
{
    FindServer(b).Status = S(b, "status") ?? "online";
    return new { success = true, message = "Status bijgewerkt" };
}));
api.MapPost("/internal/servers/player-event", ctx => Run(ctx, false, (b, u) =>
{
    var s = FindServer(b);
    return new { success = true, message = $"{S(b, "playerName")} {S(b, "action")} op {s.Name}" };
}));
api.MapPost("/internal/servers/unregister", ctx => Run(ctx, false, (b, u) =>
{
    store.Servers.Remove(FindServer(b));
    return new { success = true, message = "Server afgemeld" };
}));

// ---------- Database API (the client's "local DB") ----------
var db = app.MapGroup("/skaffacity/api");
db.MapGet("/profile.php", ctx => Run(ctx, false, (b, u) =>
    string.IsNullOrEmpty(Q(ctx, "player_id")) ? Reply(new { ok = false, error = "player_id is verplicht" }, 400) : store.Profile(Q(ctx, "player_id"))));
IResult Mutate(JsonNode b, Action<Profile> change)
{
    string pid = S(b, "player_id");
    if (string.IsNullOrEmpty(pid)) return Reply(new { ok = false, error = "player_id is verplicht" }, 400);
    change(store.Profile(pid));
    return Reply(new { ok = true });
}
db.MapPost("/update_health.php", ctx => Run(ctx, false, (b, u) => Mutate(b, p => p.health = I(b, "new_health", p.health))));
db.MapPost("/update_skaff.php", ctx => Run(ctx, false, (b, u) => Mutate(b, p => p.skaff = I(b, "new_balance", (int)p.skaff))));
db.MapPost("/update_faction.php", ctx => Run(ctx, false, (b, u) => Mutate(b, p => p.factionId = I(b, "faction_id", p.factionId))));
db.MapPost("/update_oven.php", ctx => Run(ctx, false, (b, u) => Mutate(b, p => p.lastOvenReset = S(b, "last_oven_reset"))));

app.Run();
