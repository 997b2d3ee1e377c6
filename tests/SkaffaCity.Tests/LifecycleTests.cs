/*
 * Checks that a DatabaseManager coroutine sends a real HTTP GET and passes the parsed profile to
 * its callback. A one-shot HttpListener on a free TCP port records the requested path and answers
 * with fixed JSON, while the manager's BaseUrl is pointed at it before its object is activated.
 */
using System.Net;
using System.Text;
using UnityEngine;
using Xunit;

public class LifecycleTests : World
{
    [Fact]
    public void A_project_coroutine_waits_on_a_web_request_and_gets_the_reply()
    {
        using var listener = new HttpListener();
        int port = FreePort.Tcp();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string asked = null;
        // The background task serves exactly one request and then ends.
        _ = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            asked = ctx.Request.Url.PathAndQuery;
            var body = Encoding.UTF8.GetBytes("{\"playerId\":\"p 1\",\"health\":77,\"skaff\":500}");
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });

        var go = new GameObject("DatabaseManager");
        go.SetActive(false);
        var db = go.AddComponent<DatabaseManager>();
        Set(db, "BaseUrl", $"http://127.0.0.1:{port}/skaffacity/api/");
        go.SetActive(true);

        PlayerProfile profile = null;
        db.StartCoroutine(db.GetOrCreateProfile("p 1", p => profile = p, e => throw new Exception(e)));
        Until(() => profile != null, what: "profile");
        // The space in the player id "p 1" arrives encoded as "+" in the query string.
        Assert.Equal("/skaffacity/api/profile.php?player_id=p+1", asked);
        Assert.Equal(77, profile.health);
        Assert.Equal(500, profile.skaff);
    }
}
