/*
 * Exercises the game's REST client, its SkaffaCity facade, certificate pinning, remote-player sync
 * and the login flows against test backend processes and in-process scene clients. Each test sends
 * requests or drives a scene, then polls with Until until a callback, log line or backend output
 * appears before it asserts. The shared backend is reused by every test that asks for it, so each
 * test registers its own random user name. Tests that need a server they can switch to, or state
 * no other test touches, start their own Running.Backend and dispose it at the end.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class NetworkTests : World
{
    /// <summary>
    /// Prefixes "n" to the first eight hex digits of a GUID, for example "n3f2a9c1b", so names are
    /// unique on the shared backend and registration does not collide with an earlier test's user.
    /// </summary>
    static string NewName() => "n" + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// The GameObject stays inactive while the component is added and configured, so the settings
    /// below are already in place when SetActive(true) runs the component's activation callbacks.
    /// </summary>
    static NetworkManager NewNetworkManager(string url, int attempts = 5)
    {
        var uri = new Uri(url);
        var go = new GameObject("NetworkManager");
        go.SetActive(false);
        var nm = go.AddComponent<NetworkManager>();
        // Only the host is kept and https is forced, whatever scheme the url has; the first test
        // relies on the manager falling back to http for a loopback host.
        nm.serverAddress = "https://" + uri.Host;
        nm.serverPort = uri.Port;
        nm.reconnectAttempts = attempts;
        // A short delay keeps the reconnect tests quick; the attempt count comes from the caller.
        nm.reconnectDelay = 0.1f;
        go.SetActive(true);
        return nm;
    }

    [Fact]
    public void Rest_client_falls_back_to_http_queues_in_order_keeps_the_token_and_reports_errors()
    {
        var backend = Running.Shared;
        string name = NewName();
        Running.Register(backend.Url, name);
        var nm = NewNetworkManager(backend.Url);
        bool authenticated = false;
        // The handler is kept in a variable so the finally block can unsubscribe it; the event is
        // static and would otherwise stay subscribed in later tests.
        Action onAuth = () => authenticated = true;
        NetworkManager.OnAuthenticationSuccess += onAuth;
        try
        {
            var order = new List<string>();
            string error = null;
            // The three requests are queued back to back; the order list shows that replies come
            // in send order, and /auth/me can only succeed if the login's token was stored before
            // that request went out.
            nm.Post("/auth/login", new { username = name, password = "geheim1" }, (ok, r) => order.Add("login " + ok));
            nm.Get("/auth/me", null, (ok, r) => order.Add("me " + ok));
            // An unknown player id gives a 404, and the callback's second argument carries the
            // formatted error text checked below.
            nm.Get("/players/onbekend", null, (ok, r) => { order.Add("player " + ok); error = r; });
            Until(() => order.Count == 3, what: "three replies");
            Assert.Equal(new[] { "login True", "me True", "player False" }, order);
            // This log line shows that the https attempt did not connect and the manager reached
            // the health endpoint over plain http on the same port.
            Assert.Contains($"Verbinding met server succesvol (status 200) via http://127.0.0.1:{new Uri(backend.Url).Port}/health", Log);
            Assert.True(authenticated);
            // A token of three dot-separated parts, as a JWT has.
            Assert.Equal(3, nm.GetAuthToken().Split('.').Length);
            Assert.StartsWith("HTTP 404 - ", error);
            // The error text is "HTTP <status> - ", then the message, then "| Body: " followed by
            // the raw JSON reply.
            Assert.EndsWith("| Body: {\"success\":false,\"status\":\"error\",\"message\":\"Speler niet gevonden\"}", error);

            // The facade is created after login and must report the id that the backend gives for
            // the manager's token, so it reads the existing session rather than starting its own.
            var skaffa = new GameObject("SkaffaCityNetworkManager").AddComponent<SkaffaCityNetworkManager>();
            string userId = Newtonsoft.Json.Linq.JObject.Parse(Running.Call("GET", backend.Url + "/api/v1/auth/me", token: nm.GetAuthToken()))["user"]["id"].ToString();
            Assert.Equal(userId, skaffa.GetCurrentUserId());
            Assert.Equal(userId, skaffa.GetCurrentPlayerId());
            var results = new List<bool>();
            Action<bool, string> done = (ok, r) => results.Add(ok);
            // A new account starts with 1000 SKAFF, so this callback counts as a success only if
            // that balance is in the reply.
            skaffa.GetBalance((ok, r) => results.Add(ok && r.Contains("\"balance\":1000")));
            skaffa.GetAllFactions(done);
            skaffa.GetFactionRelations(done);
            skaffa.JoinFaction(userId, 2, done);
            skaffa.RegisterPlayer(userId, Vector3.one, Vector3.zero, 100, 2, name, done);
            skaffa.UpdatePlayerAttributes(userId, 90, 2, done);
            skaffa.GetPlayerById(userId, done);
            skaffa.ReceiveReward(userId, 10, "test", done);
            skaffa.TransferSkaff("system", 5, "test", done);
            skaffa.GetUserProfile(done);
            // Ten callbacks are expected, one per facade call above, and every one must report
            // success.
            Until(() => results.Count == 10, what: "facade calls");
            Assert.All(results, Assert.True);
            // 1005 is the starting 1000 plus the reward of 10 minus the transfer of 5.
            Assert.Contains("\"balance\":1005", Running.Call("GET", backend.Url + "/api/v1/economy/balance", token: nm.GetAuthToken()));

            int replies = 0;
            // These replies are counted whether or not they succeed; the backend output then shows
            // that the PUT and DELETE verbs reached the server with the /api/v1 prefix added.
            nm.Put("/players/attributes", new { id = userId }, (ok, r) => replies++);
            nm.Delete($"/players/{userId}", (ok, r) => replies++);
            Until(() => replies == 2, what: "put and delete");
            backend.WaitForOutput("PUT /api/v1/players/attributes");
            backend.WaitForOutput($"DELETE /api/v1/players/{userId}");

            using var other = Running.Backend();
            // Switching the server url sends the next request to the second backend, whose own
            // output must log it.
            nm.SetServerUrl(other.Url);
            bool? health = null;
            nm.Get("/shop/categories", null, (ok, r) => health = ok);
            Until(() => health != null, what: "other backend");
            other.WaitForOutput("GET /api/v1/shop/categories -> 200");

            // A server that is not on this machine gets no plain-HTTP fallback (the token would go out unencrypted).
            nm.SetServerUrl($"https://skaffa.invalid:{new Uri(other.Url).Port}");
            // The .invalid host cannot be resolved, so the https attempt fails and a first
            // reconnect attempt is logged; waiting for it gives the manager time to try an http
            // test, which must not be logged.
            Until(() => Log.Contains("Opnieuw verbinden poging 1/5"), seconds: 30, what: "https attempt failed");
            Assert.DoesNotContain("Verbinding testen met http://skaffa.invalid", Log);
        }
        finally { NetworkManager.OnAuthenticationSuccess -= onAuth; }
    }

    [Fact]
    public void A_backend_that_is_down_is_retried_as_set_and_then_the_request_fails()
    {
        // Nothing answers on the free port, and two attempts bound the retries.
        var nm = NewNetworkManager($"http://127.0.0.1:{FreePort.Tcp()}", attempts: 2);
        string reply = null;
        bool retriedFirst = false;
        // The callback records at failure time whether the second of two attempts was already
        // logged, which shows that the queued request waited for every retry.
        nm.Get("/health", null, (ok, r) => { reply = r; retriedFirst = Log.Contains("Opnieuw verbinden poging 2/2"); });
        Until(() => reply != null, what: "failure");
        Assert.Equal("Geen verbinding met server", reply);
        Assert.True(retriedFirst, "the queued request waits for every reconnect attempt");
        // Sixty more frames leave room for a stray third attempt, which must not appear.
        Frames(60);
        Assert.DoesNotContain("poging 3/2", Log);
    }

    [Fact]
    public void The_pinned_key_handler_refuses_an_https_server_with_another_key()
    {
        // A throwaway 2048-bit RSA key and a self-signed certificate valid from yesterday to
        // tomorrow, so the clock does not make the certificate fail.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Port 0 lets the OS choose a free loopback port, which is read back from the listener.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Each connection gets a TLS handshake, one read of the request and a fixed 200 reply with
        // body "ok". Handshake errors are swallowed so that the pinned client's rejection does not
        // stop the loop. listener.Stop in the finally block makes the accept throw outside the
        // try, which ends the task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                try
                {
                    // The certificate goes through a PFX export and reload, so the server side
                    // gets a certificate with its private key for the handshake.
                    await ssl.AuthenticateAsServerAsync(X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null));
                    await ssl.ReadAsync(new byte[4096]);
                    await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok"));
                }
                catch (Exception) { }
            }
        });
        try
        {
            var pinned = UnityWebRequest.Get($"https://127.0.0.1:{port}/");
            // The game's pinned-key handler must reject this certificate, while TrustThisKey
            // accepts exactly this key. A Success for the second request shows the server works,
            // so the first request's ConnectionError comes from the key check.
            pinned.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            var trusting = UnityWebRequest.Get($"https://127.0.0.1:{port}/");
            trusting.certificateHandler = new TrustThisKey(cert.GetPublicKeyString());
            var a = pinned.SendWebRequest();
            var b = trusting.SendWebRequest();
            Until(() => a.isDone && b.isDone, what: "both requests");
            Assert.Equal(UnityWebRequest.Result.ConnectionError, pinned.result);
            Assert.Equal(UnityWebRequest.Result.Success, trusting.result);
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Accepts a server certificate only if its public key string is exactly the one given to the
    /// constructor.
    /// </summary>
    sealed class TrustThisKey : CertificateHandler
    {
        readonly string key;
        public TrustThisKey(string key) { this.key = key; }
        protected override bool ValidateCertificate(byte[] data) => X509CertificateLoader.LoadCertificate(data).GetPublicKeyString() == key;
    }

    [Fact]
    public void Dev_login_syncs_the_player_and_others_become_network_players_that_move_and_leave()
    {
        var backend = Running.Shared;
        string other = NewName();
        // The other user gets health 50 and faction 2 directly on the backend before the client
        // starts, so the remote player's first state is already known.
        string token = Running.Register(backend.Url, other);
        string otherId = Newtonsoft.Json.Linq.JObject.Parse(Running.Call("GET", backend.Url + "/api/v1/auth/me", token: token))["user"]["id"].ToString();
        Running.Call("POST", backend.Url + "/api/v1/players/attributes", $"{{\"id\":\"{otherId}\",\"health\":50,\"factionId\":2}}");
        Client(backend.Url, "SkaffaCity");
        Until(() => Log.Contains("Dev gebruiker en speler klaar"), what: "dev login");
        Until(() => Log.Contains("[PlayerSyncManager] Speler geregistreerd bij server"), what: "PlayerSyncManager registration");
        string dev = UnityEngine.Object.FindObjectOfType<SkaffaTPSController>().GetPlayerId();
        Until(() => backend.Output.Contains("POST /api/v1/players/attributes -> 200") && backend.Output.Contains("GET /api/v1/players/" + dev + " -> 200"),
            what: "attributes posted");

        // Looks up the remote player by id; it returns null before the player is spawned and again
        // after it has been removed.
        NetworkPlayer Remote() => UnityEngine.Object.FindObjectsOfType<NetworkPlayer>().FirstOrDefault(p => p.playerId == otherId);
        Until(() => Remote() != null, what: "network player");
        Assert.Equal(other, Remote().usernameText.text);
        // Health 50 shows as a fill scale of 0.5.
        Assert.Equal(0.5f, Remote().healthBar.transform.Find("Fill").localScale.x, 3);
        Assert.Equal(new Color(0.2f, 0.4f, 1.0f), Remote().usernameText.color);
        // With the local player in faction 1, the remote player in faction 2 counts as an enemy
        // and its name is drawn in red instead of the earlier blue.
        FactionManager.SetFaction("local-test", 1);
        NetworkSyncManager.Instance.localPlayerId = "local-test";
        Until(() => Remote().usernameText.color == Color.red, what: "enemy in red");
        // A faction change made only on the backend must reach FactionManager through the sync.
        Running.Call("POST", backend.Url + "/api/v1/players/attributes", $"{{\"id\":\"{otherId}\",\"factionId\":1}}");
        Until(() => FactionManager.GetFaction(otherId) == 1, what: "the other's faction change");

        // A position posted to the backend must move the remote player to within 0.05 of (7,0,2).
        Running.Call("POST", backend.Url + "/api/v1/players/position", $"{{\"id\":\"{otherId}\",\"position\":[7,0,2],\"rotation\":[0,0,0]}}");
        Until(() => Vector3.Distance(Remote().transform.position, new Vector3(7, 0, 2)) < 0.05f, what: "moved");
        // With no further updates, the remote player must disappear within 20 seconds.
        Until(() => Remote() == null, seconds: 20, what: "removed after leaving");
    }

    [Fact]
    public void City_plays_as_the_menu_login_and_the_dev_login_keeps_its_account_across_restarts()
    {
        using var backend = Running.Backend();
        string name = NewName();
        Running.Register(backend.Url, name);
        Client(backend.Url);
        // The user logs in through the menu fields, and the token from that login must survive the
        // switch to the game scene.
        Do($"type loginUsernameField {name}", "type loginPasswordField geheim1", "click loginButton");
        Until(() => Text("loginStatusText") == "Login successful!", what: "menu login");
        string token = NetworkManager.Instance.GetAuthToken();
        SkaffaCitySceneManager.Instance.LoadGameScene();
        Until(() => Log.Contains("[PlayerSyncManager] Speler geregistreerd bij server"), what: "synced player registered");
        Until(() => Find<SkaffaTPSController>()?.GetPlayerId() == GameManager.GetCurrentPlayerId(), what: "the city plays as the menu login");
        Assert.Equal(token, NetworkManager.Instance.GetAuthToken());
        // The player record is stored under the device id and carries the menu user's name.
        Assert.Contains($"\"username\":\"{name}\"", Running.Call("GET", $"{backend.Url}/api/v1/players/{SystemInfo.deviceUniqueIdentifier}"));

        // Both dev logins use the same fresh data folder with the saved player info cleared, so
        // the second City run must find the account made by the first. The 409 on register shows
        // that a second registration was attempted and refused, and the same id comes back.
        string folder = NewFolder();
        Engine.Reset(folder);
        GameManager.ClearPlayerInfo();
        string dev = City(backend.Url);
        Engine.Reset(folder);
        ClearLog();
        Assert.Equal(dev, City(backend.Url));
        Assert.Contains("POST /api/v1/auth/register -> 409", backend.Output);
    }

    [Fact]
    public void Network_demo_screens_log_in_show_the_account_fall_back_to_the_local_db_and_stand_on_the_floor()
    {
        string name = NewName();
        Client(Running.SharedBackend, "NetworkUIDemo");
        // Clicking login with empty fields must only log the validation message.
        Do("click loginButton");
        Assert.Contains("Gebruikersnaam en wachtwoord zijn vereist", Log);
        Do($"type usernameField {name}", "type passwordField geheim1", "click registerButton");
        Until(() => Text("userInfoText") == $"Gebruiker: {name}\nRole: player", what: "game panel");
        Until(() => Text("balanceText") == "SKAFF: 1000", what: "balance");
        // Five dropdown options are expected, and the option at index 2 must be faction 2's entry.
        Until(() => Active("factionDropdown").GetComponent<TMPro.TMP_Dropdown>().options.Count == 5, what: "factions");
        Assert.StartsWith("2: Stadsraad (", Active("factionDropdown").GetComponent<TMPro.TMP_Dropdown>().options[2].text);
        Until(() => Log.Contains("Speler geregistreerd met ID: " + name + "_"), what: "player registered");
        Do("choose factionDropdown 2", "click joinFactionButton");
        Until(() => Log.Contains("Lid geworden van factie 2"), what: "joined");
        Until(() => Text("playersText")?.StartsWith("Spelers online: ") == true, what: "players list");
        // After 60 frames the player has settled and must stand on the floor at y = 0.
        Frames(60);
        Assert.Equal(0f, Active("Player").transform.position.y, 2);
        Do("click logoutButton");
        Assert.NotNull(Active("loginButton"));

        // A token fetched straight from the backend is stored as the player info, so
        // NetworkExampleScript starts with a session that it checks against /auth/me.
        string token = Newtonsoft.Json.Linq.JObject.Parse(Running.Call("POST", Running.SharedBackend + "/api/v1/auth/login",
            $"{{\"username\":\"{name}\",\"password\":\"geheim1\"}}"))["token"].ToString();
        GameManager.SetPlayerInfo("1", name, token);
        Engine.Reset(DataFolder);
        ClearLog();
        Client(Running.SharedBackend, "NetworkExampleScript");
        Until(() => Text("balanceText") == "SKAFF Saldo: 1000", what: "server balance");
        Until(() => Log.Contains("/api/v1/auth/me (status 200)"), what: "session token checked");
        // An unreachable server with no reconnect attempts makes the reward use the local
        // database; its balance of 1050 is the starting 1000 plus 50.
        NetworkManager.Instance.SetServerUrl($"http://127.0.0.1:{FreePort.Tcp()}");
        NetworkManager.Instance.reconnectAttempts = 0;
        Do("click rewardButton");
        Until(() => Text("statusText") == "Lokaal saldo opgehaald", what: "local fallback");
        Assert.Equal("SKAFF Saldo: 1050", Text("balanceText"));

        Engine.Reset(DataFolder);
        Client(Running.SharedBackend, "MultiplayerTestManager");
        // Typing an empty username and connecting must be rejected before any request is made.
        Do("type usernameInput ", "click connectButton");
        Assert.Equal("Vul alle velden in!", Text("statusText"));
        Do($"type serverUrlInput {Running.SharedBackend}", $"type usernameInput {name}", "type passwordInput geheim1", "click connectButton");
        Until(() => Text("statusText") == "Verbonden als " + name, what: "connected");
        Do("click spawnPlayerButton");
        Until(() => Text("statusText")?.StartsWith("Speler geregistreerd: ") == true, what: "spawned and registered");
        // No other player is online, so the count is 0 even after spawning.
        Assert.Equal("Spelers online: 0", Text("playerCountText"));
        Frames(60);
        Assert.Equal(0f, Active("PlayerPrefab(Clone)").transform.position.y, 2);
        Do("click disconnectButton");
        Assert.Equal("Verbinding verbroken", Text("statusText"));
    }
}
