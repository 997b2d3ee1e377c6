// The host: the short program that does Unity's part. It registers the scenes (built in code), loads the first one,
// runs the frame loop and passes the console to the engine stand-in's input device.
//   dotnet run --project host -- server -batchmode -port 7001 -masterurl http://127.0.0.1:8443
//   dotnet run --project host -- master -port 7002 -masterurl http://127.0.0.1:8443
//   dotnet run --project host -- client [--backend http://127.0.0.1:8443] [--data DIR] [MainMenu|SkaffaCity|NetworkUIDemo|NetworkExampleScript|MultiplayerTestManager]
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

// With no arguments the host starts as a client.
string mode = args.Length > 0 ? args[0] : "client";
string Arg(string name, string fallback)
{
    int i = Array.IndexOf(args, name);
    // A flag given as the last argument has no value, so the fallback is used.
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}

// By default each mode keeps its data in its own temp folder, such as skaffacity-server.
string data = Path.GetFullPath(Arg("--data", Path.Combine(Path.GetTempPath(), "skaffacity-" + mode)));
Engine.Reset(data);
// Setting Cancel stops the default termination on the signal, so Application.Quit can end the
// frame loop and Engine.Run returns.
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; Application.Quit(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; Application.Quit(); });

switch (mode)
{
    case "server":
        SceneManager.RegisterScene("Server", 0, () => Scenes.Add<HeadlessServerLauncher>("HeadlessServerLauncher"));
        SceneManager.LoadSceneNow("Server");
        break;
    case "master":
        Scenes.RegisterMasterScene(Arg("-port", null), Arg("-masterurl", null));
        SceneManager.LoadSceneNow("Master");
        break;
    case "client":
        var backend = new Uri(Arg("--backend", "http://127.0.0.1:8443"));
        string scene = "MainMenu";
        // The values of --backend and --data are skipped; any other argument names the scene, and
        // the last one wins.
        for (int i = 1; i < args.Length; i++) { if (args[i] == "--backend" || args[i] == "--data") i++; else scene = args[i]; }
        Scenes.RegisterClientScenes(backend);
        SceneManager.LoadSceneNow(scene);
        ConsoleDevice.Attach(Console.In);
        break;
    default:
        Console.Error.WriteLine("usage: host server|master|client [args]");
        return 2;
}
return Engine.Run();
