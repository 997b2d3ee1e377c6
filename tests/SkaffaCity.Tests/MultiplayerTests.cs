/*
 * Tests multiplayer against a real backend and separately launched dedicated servers. The test
 * side talks over UDP through Peer helpers and an in-process UDPGameClient with a
 * NetworkSyncManager. The first test follows the server's life: config taken from backend
 * settings, registration, tick rate, idle timeout, heartbeats and unregistration. Further tests
 * cover joining, moving, chatting, a full server, logging in, joining and loading the city, and a
 * server list that cannot be fetched. Static events are subscribed inside try and removed in
 * finally, and ClearPlayerInfo resets the static login, so handlers and the player do not leak
 * into later tests.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MultiplayerTests : World
{
    static Running DedicatedServer(Running backend, int port) => Running.Host(
        $"server -batchmode -port {port} -masterurl {backend.Url} -ip 127.0.0.1",
        new Dictionary<string, string> { ["MASTER_SERVER_URL"] = backend.Url, ["SKAFFA_SERVER_PORT"] = port.ToString() });

    [Fact]
    public void Dedicated_server_takes_its_config_registers_heartbeats_times_out_idle_players_and_unregisters()
    {
        // The backend gets MaxPlayers=2 and TickRate=10. The server prints "Max Players: 2", so it
        // takes these settings from the backend.
        using var backend = Running.Backend("GameServer:MaxPlayers=2", "GameServer:TickRate=10");
        int port = FreePort.Udp();
        using var server = DedicatedServer(backend, port);
        server.WaitForOutput("Max Players: 2");
        backend.WaitForOutput("POST /api/v1/servers/register -> 200");
        backend.WaitForOutput("POST /api/v1/internal/servers/register -> 200");
        var listed = JObject.Parse(new HttpClient().GetStringAsync(backend.Url + "/api/v1/servers/discover").Result)["servers"];
        // Single() also asserts that exactly one server is listed.
        Assert.Equal($"127.0.0.1:{port}", (string)listed.Single()["ip"] + ":" + (int)listed.Single()["port"]);

        // The "idle" peer joins and then sends nothing more, which is what lets the server time it
        // out.
        using var idle = new Peer(port, "idle");
        idle.Send("PLAYER_JOIN", new { username = "idle" });
        server.WaitForOutput("Player joined: idle");
        server.WaitForOutput("Server Stats - Players: 1/2", 15);
        // The loop runs at the configured 10 Hz, not the default 30 Hz (150 ticks in the first 5 s).
        int ticks = int.Parse(System.Text.RegularExpressions.Regex.Match(server.Output, @"Tick: (\d+)").Groups[1].Value);
        Assert.InRange(ticks, 1, 100);
        server.WaitForOutput("Player timed out: idle", 45);
        backend.WaitForOutput("POST /api/v1/servers/heartbeat -> 200", 15);
        backend.WaitForOutput("POST /api/v1/internal/servers/heartbeat -> 200", 15);

        server.Terminate();
        backend.WaitForOutput("POST /api/v1/internal/servers/unregister -> 200", 5);
        // After unregistering, the discover list no longer contains the server's port.
        Assert.DoesNotContain($"\"port\":{port}", new HttpClient().GetStringAsync(backend.Url + "/api/v1/servers/discover").Result);
    }

    [Fact]
    public void Client_joins_sees_the_other_move_chats_the_full_server_rejects_a_third_and_the_client_leaves()
    {
        using var backend = Running.Backend("GameServer:MaxPlayers=2");
        int port = FreePort.Udp();
        using var server = DedicatedServer(backend, port);
        server.WaitForOutput($"UDP Server started on port {port}");
        server.WaitForOutput("Configuration loaded from API");

        var go = new GameObject("UDPGameClient");
        go.SetActive(false);
        var client = go.AddComponent<UDPGameClient>();
        var sync = go.AddComponent<NetworkSyncManager>();
        sync.playerPrefab = new GameObject("RemotePlayer");
        sync.playerPrefab.transform.parent = new GameObject("Prefabs").transform;
        sync.playerPrefab.transform.parent.gameObject.SetActive(false);
        // The components and playerPrefab are set up while the object is inactive, so the prefab
        // is in place when the components activate.
        go.SetActive(true);
        // The local player is id "1"; bert later sees PLAYER_LEFT for this id.
        GameManager.SetPlayerInfo("1", "anna");
        string chat = null;
        Action<string, string> onChat = (from, text) => chat = from + ": " + text;
        UDPGameClient.OnChatMessage += onChat;
        int connects = 0;
        Action onConnected = () => connects++;
        UDPGameClient.OnConnected += onConnected;
        try
        {
            // The .invalid name is reserved and never resolves. The count of 1 a few frames after
            // the localhost connect shows the failed attempt raised no OnConnected and the
            // connection was reported only once.
            client.ConnectToServer("skaffa.invalid", port);
            Frames(2);
            client.ConnectToServer("localhost", port);
            Until(client.IsConnected, what: "connected after a host that does not resolve");
            Frames(5);
            Assert.Equal(1, connects);

            using var bert = new Peer(port, "2");
            bert.Send("PLAYER_JOIN", new { username = "bert" });
            Until(() => bert.Find("PLAYER_JOINED", p => (string)p["data"]["id"] == "2") != null, what: "bert joined");
            bert.Send("PLAYER_MOVE", new { position = new { x = 5, y = 0, z = 3 }, rotation = new { x = 0, y = 90, z = 0 } });
            // The remote object is named NetworkPlayer_ plus the username and id, and it is placed
            // at the position bert sent.
            Until(() => Active("NetworkPlayer_bert_2")?.transform.position == new Vector3(5, 0, 3), what: "bert's object at his position");
            Assert.Equal("bert", client.GetRemotePlayers()["2"].username);
            var bertView = Active("NetworkPlayer_bert_2").GetComponent<NetworkPlayer>();
            bertView.UpdateFaction(3);
            bert.Send("PLAYER_MOVE", new { position = new { x = 5, y = 0, z = 4 }, rotation = new { x = 0, y = 90, z = 0 } });
            Until(() => bertView.transform.position == new Vector3(5, 0, 4), what: "bert moved again");
            // The faction set locally survives bert's next move update.
            Assert.Equal(3, bertView.factionId);

            client.SendChatMessage("hallo");
            Until(() => bert.Find("CHAT_MESSAGE") != null, what: "chat at bert");
            Assert.Equal("hallo", (string)bert.Find("CHAT_MESSAGE")["data"]["message"]);
            bert.Send("CHAT_MESSAGE", new { message = "hoi" });
            Until(() => chat == "bert: hoi", what: "chat from bert");
            bert.Send("PING", new { timestamp = 1 });
            // A PING is answered with a PONG to the sender.
            Until(() => bert.Find("PONG") != null, what: "pong");

            // Another sender with bert's id can neither take his place nor make him leave.
            using var impostor = new Peer(port, "2");
            impostor.Send("PLAYER_LEAVE");
            bert.Send("CHAT_MESSAGE", new { message = "nog hier" });
            // The impostor's leave had no effect, since bert's later chat still reaches the
            // client.
            Until(() => chat == "bert: nog hier", what: "bert still in the game");

            using var carl = new Peer(port, "3");
            carl.Send("PLAYER_JOIN", new { username = "carl" });
            // With MaxPlayers 2, anna and bert fill the server, so carl's join is refused.
            Until(() => carl.Find("JOIN_REJECTED") != null, what: "third player rejected");
            Assert.Equal("Server is full", (string)carl.Find("JOIN_REJECTED")["data"]["reason"]);

            Assert.DoesNotContain("Received: 0 ", client.GetNetworkStats());
            sync.StopSyncing();
            Frames(1);
            bert.Send("PLAYER_MOVE", new { position = new { x = 6, y = 0, z = 3 }, rotation = new { x = 0, y = 90, z = 0 } });
            // Even with syncing stopped, the client still applies the world update, but the remote
            // object is removed and is recreated only after StartSyncing.
            Until(() => client.GetRemotePlayers()["2"].position == new Vector3(6, 0, 3), what: "world update after the sync stopped");
            Frames(2);
            Assert.Null(Active("NetworkPlayer_bert_2"));
            sync.StartSyncing();
            Until(() => Active("NetworkPlayer_bert_2") != null, what: "sync started again");
            client.Disconnect();
            // Disconnect sends a leave that reaches bert with anna's id "1".
            Until(() => bert.Find("PLAYER_LEFT", p => (string)p["playerId"] == "1") != null, what: "anna's leave at bert");
        }
        finally
        {
            UDPGameClient.OnChatMessage -= onChat;
            UDPGameClient.OnConnected -= onConnected;
            GameManager.ClearPlayerInfo();
        }
    }

    [Fact]
    public void Login_lists_servers_with_the_token_joins_one_and_loads_the_city()
    {
        using var backend = Running.Backend();
        int port = FreePort.Udp();
        using var server = DedicatedServer(backend, port);
        backend.WaitForOutput("POST /api/v1/servers/register -> 200");
        // The account is created through the API so that the login below can succeed.
        new HttpClient().PostAsync(backend.Url + "/api/v1/auth/register", new StringContent(
            "{\"username\":\"anna\",\"email\":\"anna@example.com\",\"password\":\"geheim1\"}", System.Text.Encoding.UTF8, "application/json")).Wait();

        Scenes.RegisterClientScenes(new Uri(backend.Url));
        SceneManager.LoadSceneNow("MainMenu");
        string error = null;
        Action<string> onError = e => error = e;
        GameServerManager.OnError += onError;
        int disconnects = 0;
        Action onDisconnected = () => disconnects++;
        try
        {
            Frames(2);
            UnityEngine.Object.FindObjectOfType<GameServerManager>().RefreshServerList();
            Until(() => error != null, what: "no-token error");
            // Before login, the refresh fails through OnError because no token is stored.
            Assert.Equal("Geen authenticatie token beschikbaar", error);

            ConsoleDevice.Execute("type loginUsernameField anna");
            ConsoleDevice.Execute("type loginPasswordField geheim1");
            ConsoleDevice.Execute("click loginButton");
            Until(() => Active("serverButton(Clone)") != null, what: "ServerListUI button");
            // This backend has no MaxPlayers override, and the button shows a capacity of 50.
            Assert.Equal($"SkaffaCity Server #{port} (0/50)", Active("serverButton(Clone)").GetComponent<UnityEngine.UI.Text>().text);
            // After login the client connects with no click of its own.
            Until(() => UDPGameClient.Instance.IsConnected(), what: "auto connect");
            server.WaitForOutput("Player joined: anna");
            backend.WaitForOutput("GET /api/v1/gameservers -> 200");
            backend.WaitForOutput("POST /api/v1/gameservers/join -> 200");

            Until(() => Active("playButton") != null, what: "main menu");
            ConsoleDevice.Execute("click playButton");
            Until(() => Active("serverListItem(Clone)") != null, what: "menu server list");
            Assert.StartsWith($"SkaffaCity Server #{port} (127.0.0.1:{port}) - ", Active("serverListItem(Clone)").GetComponent<TMPro.TextMeshProUGUI>().text);
            // The handler is attached only now, so it counts just the disconnects caused by
            // clicking the server and loading the city.
            UDPGameClient.OnDisconnected += onDisconnected;
            ConsoleDevice.Execute("click serverListItem(Clone)");
            Until(() => SceneManager.GetActiveScene().name == "SkaffaCity", what: "city loaded");
            Frames(2);
            Assert.Equal(0, disconnects); // the city's own copy of the client goes, the connection stays

            UnityEngine.Object.FindObjectOfType<GameServerManager>().LeaveServer();
            // Leaving disconnects the client and makes the backend record a leave call.
            Until(() => !UDPGameClient.Instance.IsConnected(), what: "left");
            backend.WaitForOutput("POST /api/v1/gameservers/leave -> 200");
        }
        finally { GameServerManager.OnError -= onError; UDPGameClient.OnDisconnected -= onDisconnected; GameManager.ClearPlayerInfo(); }
    }

    [Fact]
    public void A_server_list_that_cannot_be_fetched_shows_the_error_in_the_menu()
    {
        // Nothing listens on this free TCP port, so the server list fetch fails.
        Scenes.RegisterClientScenes(new Uri($"http://127.0.0.1:{FreePort.Tcp()}"));
        SceneManager.LoadSceneNow("MainMenu");
        Frames(2);
        UnityEngine.Object.FindObjectOfType<MainMenuManager>().ShowServerListPanel();
        Until(() => Active("serverListStatusText")?.GetComponent<TMPro.TextMeshProUGUI>().text.StartsWith("Fout bij ophalen serverlijst") == true,
            what: "fetch error");
    }
}
