/*
 * Tests the three host modes, each started by registering scenes or launching a host process and
 * then judged by log lines, backend output or UDP replies. Client mode loads MainMenu against the
 * shared backend and checks the health-check log and which panel is open. Master mode first
 * registers a server at its own backend, then loads the Master scene on a free UDP port and
 * exchanges JSON datagrams with it over loopback, including after a scene reload. Server mode
 * checks that a launcher switches itself off outside batch mode, then runs a batch-mode host and
 * follows its registration, termination and unregistration.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class HostTests : World
{
    [Fact]
    public void Client_mode_opens_the_main_menu_on_the_login_panel_and_reaches_the_backend()
    {
        // The backend URI is registered before the scene loads, so the health check the menu runs
        // reaches the shared backend.
        Scenes.RegisterClientScenes(new Uri(Running.SharedBackend));
        SceneManager.LoadSceneNow("MainMenu");
        Until(() => Log.Contains("Verbinding met server succesvol"), what: "health check");
        // The success line alone does not rule out a failed attempt logged before it, so the
        // failure text is checked as well.
        Assert.DoesNotContain("Connectiviteit test mislukt", Log);
        Assert.NotNull(Active("loginUsernameField"));
        // The username field is active while the main menu panel is not, so the menu opened on the
        // login panel.
        Assert.Null(Active("mainMenuPanel"));
    }

    [Fact]
    public void Master_mode_answers_the_server_list_and_a_join()
    {
        using var backend = Running.Backend();
        // The server is registered directly at the backend, and Wait blocks until that is done, so
        // the master's first refresh already counts one server and the port 7777 can be found in
        // the list.
        new HttpClient().PostAsync(backend.Url + "/api/v1/servers/register", new StringContent(
            "{\"id\":\"s1\",\"name\":\"Test\",\"ipAddress\":\"127.0.0.1\",\"port\":7777,\"maxPlayers\":4}", Encoding.UTF8, "application/json")).Wait();
        int port = FreePort.Udp();
        Scenes.RegisterMasterScene(port.ToString(), backend.Url);
        SceneManager.LoadSceneNow("Master");
        Until(() => Log.Contains("Serverlijst vernieuwd (1 servers)"), what: "server list refresh");

        // Port 0 lets the system choose the local port; the master's replies come back to this
        // socket.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Send(Encoding.UTF8.GetBytes("{\"type\":\"GET_SERVER_LIST\"}"), new IPEndPoint(IPAddress.Loopback, port));
        // Receiving starts after the send; Result is read only once the task has completed.
        var reply = udp.ReceiveAsync();
        Until(() => reply.IsCompleted, what: "SERVER_LIST");
        string json = Encoding.UTF8.GetString(reply.Result.Buffer);
        Assert.Contains("\"type\":\"SERVER_LIST\"", json);
        Assert.Contains("\"port\":7777", json);

        udp.Send(Encoding.UTF8.GetBytes("{\"type\":\"PLAYER_JOIN\",\"playerId\":\"p9\"}"), new IPEndPoint(IPAddress.Loopback, port));
        reply = udp.ReceiveAsync();
        Until(() => reply.IsCompleted, what: "PLAYER_JOINED");
        Assert.Contains("\"type\":\"PLAYER_JOINED\",\"playerId\":\"p9\"", Encoding.UTF8.GetString(reply.Result.Buffer));
        udp.Send(Encoding.UTF8.GetBytes("{\"type\":\"PLAYER_LEFT\",\"playerId\":\"p9\"}"), new IPEndPoint(IPAddress.Loopback, port));
        // PLAYER_LEFT gets no reply that is read; only the master's log line shows it was handled.
        Until(() => Log.Contains("PLAYER_LEFT ontvangen"), what: "PLAYER_LEFT logged");

        // The scene loaded again: the new relay binds the same port and answers.
        SceneManager.LoadSceneNow("Master");
        Frames(2);
        udp.Send(Encoding.UTF8.GetBytes("{\"type\":\"GET_SERVER_LIST\"}"), new IPEndPoint(IPAddress.Loopback, port));
        reply = udp.ReceiveAsync();
        // Only a completed receive is checked: any reply proves the port answers again after the
        // reload.
        Until(() => reply.IsCompleted, what: "SERVER_LIST after the reload");
    }

    [Fact]
    public void Server_mode_starts_its_udp_server_registers_and_unregisters_on_SIGTERM()
    {
        // Two launchers in one scene: one of them stays (here, outside batch mode, it switches itself off).
        SceneManager.RegisterScene("Launchers", 0, () => { Scenes.Add<HeadlessServerLauncher>("L1"); Scenes.Add<HeadlessServerLauncher>("L2"); });
        SceneManager.LoadSceneNow("Launchers");
        // This line proves that at least one launcher ran and disabled itself, since the test is
        // not in batch mode.
        Assert.Contains("Client mode - server launcher disabled", Log);

        using var backend = Running.Backend();
        int port = FreePort.Udp();
        // The server network manager finds the master through the Linux fallback variable.
        using var server = Running.Host($"server -batchmode -port {port} -masterurl {backend.Url}",
            new Dictionary<string, string> { ["SKAFFA_MASTER_URL"] = backend.Url, ["SKAFFA_SERVER_PORT"] = port.ToString() });
        server.WaitForOutput($"UDP Server started on port {port}");
        backend.WaitForOutput("POST /api/v1/internal/servers/register -> 200");
        backend.WaitForOutput("POST /api/v1/servers/register -> 200");
        // The unregister call is awaited only after the process is known to have exited, so it has
        // to be sent while the host shuts down.
        server.Terminate();
        Assert.True(server.Exited);
        backend.WaitForOutput("POST /api/v1/internal/servers/unregister -> 200", 5);
    }
}
