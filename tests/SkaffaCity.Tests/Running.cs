// Test helpers: the backend stand-in and the host started as programs on free loopback ports, as a user starts them.
using System.Diagnostics;
using System.Text;

/// <summary>
/// A dotnet program started for a test. Its stdout and stderr are collected into one buffer. Every
/// instance is kept in a static list so that any left at process exit are killed.
/// </summary>
public sealed class Running : IDisposable
{
    static readonly List<Running> running = new List<Running>();
    /// <summary>
    /// Lazy, so the first test that asks for the shared backend starts it and every later test
    /// reuses it.
    /// </summary>
    static readonly Lazy<Running> shared = new Lazy<Running>(() => Backend());
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    public string Url { get; private set; }

    /// <summary>
    /// The list is copied first because Dispose removes each entry while the loop runs.
    /// </summary>
    static Running() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { foreach (var p in running.ToArray()) p.Dispose(); };

    /// <summary>One backend stand-in for the whole test run (tests use their own user names).</summary>
    public static string SharedBackend => shared.Value.Url;
    public static Running Shared => shared.Value;

    /// <summary>Registers a user on a backend and returns the reply's token.</summary>
    public static string Register(string backendUrl, string name, string password = "geheim1")
    {
        var reply = new HttpClient().PostAsync(backendUrl + "/api/v1/auth/register", new StringContent(
            $"{{\"username\":\"{name}\",\"email\":\"{name}@example.com\",\"password\":\"{password}\"}}", Encoding.UTF8, "application/json")).Result;
        // Returns null when the reply has no token field, as for a name that is already taken.
        return Newtonsoft.Json.Linq.JObject.Parse(reply.Content.ReadAsStringAsync().Result)["token"]?.ToString();
    }

    /// <summary>A JSON request with an optional Bearer token; the reply's body.</summary>
    public static string Call(string method, string url, string json = null, string token = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), url);
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        if (token != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return new HttpClient().SendAsync(request).Result.Content.ReadAsStringAsync().Result;
    }

    /// <summary>A backend stand-in of its own, with settings (for instance GameServer:MaxPlayers=2).</summary>
    public static Running Backend(params string[] settings)
    {
        int port = FreePort.Tcp();
        // {0} is filled with the build configuration, and each setting becomes an argument
        // prefixed with "--".
        var p = new Running("stubs/GameBackend/bin/{0}/net10.0/GameBackend.dll", $"--urls http://127.0.0.1:{port} " + string.Join(" ", settings.Select(s => "--" + s)), null);
        p.Url = $"http://127.0.0.1:{port}";
        // Polls /health until it succeeds; connection errors count as not ready yet.
        p.WaitFor(() => { try { return new HttpClient().GetAsync(p.Url + "/health").Result.IsSuccessStatusCode; } catch { return false; } }, "backend health");
        return p;
    }

    /// <summary>The host in a mode, with that mode's own arguments.</summary>
    public static Running Host(string arguments, Dictionary<string, string> environment = null)
        => new Running("host/bin/{0}/net10.0/host.dll", arguments, environment);

    Running(string dll, string arguments, Dictionary<string, string> environment)
    {
        // The parent of the test output folder gives the configuration, for example
        // bin/Debug/net10.0 gives "Debug".
        string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        var info = new ProcessStartInfo("dotnet", Path.Combine(Root, string.Format(dll, configuration)) + " " + arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false
        };
        foreach (var e in environment ?? new Dictionary<string, string>()) info.Environment[e.Key] = e.Value;
        process = Process.Start(info);
        // Output events come from other threads, so appends and the Output getter share the
        // buffer's lock.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        lock (running) running.Add(this);
    }

    public string Output { get { lock (output) return output.ToString(); } }
    public bool Exited => process.HasExited;

    public void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Fails early if the process has exited, and the exception carries the full output for
            // diagnosis.
            if (DateTime.UtcNow > until || process.HasExited) throw new TimeoutException($"waiting for {what}\n{Output}");
            Thread.Sleep(50);
        }
    }
    public void WaitForOutput(string text, int seconds = 30) => WaitFor(() => Output.Contains(text), "'" + text + "'", seconds);

    /// <summary>Stops it as a user does: SIGTERM, then waits for it to end.</summary>
    public void Terminate()
    {
        if (process.HasExited) return;
        // Sends SIGTERM through the kill command, then waits up to 15 seconds for the process to
        // end.
        Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
        process.WaitForExit(15000);
    }

    public void Dispose()
    {
        lock (running) running.Remove(this);
        // Kills the whole process tree. The exception is caught for the case where no process is
        // attached.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { }
    }

    static string Root
    {
        get
        {
            // Walks up from the test output folder to the first one that contains SkaffaCity.sln.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "SkaffaCity.sln"))) return dir.FullName;
            throw new DirectoryNotFoundException("SkaffaCity.sln");
        }
    }
}
