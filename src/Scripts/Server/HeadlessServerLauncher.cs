/*
 * Decides at startup whether the process is a dedicated server and, if so, creates one persistent
 * SkaffaCityServer. Awake keeps only the first launcher and checks the graphics device, batch
 * mode, command-line flags and environment variables. It then either schedules InitializeServer or
 * deactivates its own GameObject. InitializeServer tries the assigned prefab, then a Resources
 * prefab, then builds the server by hand, with ValidateServerPrefab guarding both prefab paths.
 * serverInstance holds the created server and blocks a second creation.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The low order value makes this Awake run ahead of scripts with a higher execution order, so the
/// server decision is made early in scene load.
/// </summary>
[DefaultExecutionOrder(-2000)]
public class HeadlessServerLauncher : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private SkaffaCityServer serverPrefab;
    [SerializeField] private bool autoStartOnHeadless = true;
    /// <summary>
    /// Read only when no serverPrefab is assigned; with this false and no prefab set, the server is
    /// built by hand.
    /// </summary>
    [SerializeField] private bool loadServerPrefabFromResources = true;
    
    private SkaffaCityServer serverInstance;
    private static HeadlessServerLauncher instance;

    void Awake()
    {
        // Prevent multiple instances (the first one to wake stays)
        if (instance != null && instance != this)
        {
            Debug.LogWarning("⚠️ Multiple HeadlessServerLauncher instances detected, destroying duplicate");
            // Destroys the whole duplicate GameObject, not just this component, so anything else
            // on that object goes with it.
            Destroy(gameObject);
            return;
        }
        instance = this;
        
        // Check for headless mode or server arguments
        bool isHeadless = IsHeadlessMode();
        Debug.Log($"🔍 Server mode check: Headless={isHeadless}, HasServerArgs={HasServerArguments()}");
        Debug.Log($"🔍 Graphics Device: {SystemInfo.graphicsDeviceType}");
        Debug.Log($"🔍 Batch Mode: {Application.isBatchMode}");
        
        // Either signal is enough: a windowed build launched with -port still starts a server.
        if (isHeadless || HasServerArguments())
        {
            // The server is not built inside Awake; InitializeServer runs 0.1 seconds later
            // through Invoke.
            Debug.Log("🖥️ Headless server mode detected - starting SkaffaCity server...");
            // Add a small delay to prevent race conditions
            Invoke(nameof(DelayedInitializeServer), 0.1f);
        }
        else
        {
            Debug.Log("🎮 Client mode - server launcher disabled");
            // In client mode the launcher switches off its own GameObject, so any other component
            // on that object is switched off too.
            gameObject.SetActive(false);
        }
    }

    void DelayedInitializeServer()
    {
        InitializeServer();
    }

    private bool IsHeadlessMode()
    {
        // Any one of four checks marks headless: a null graphics device, Unity batch mode, a
        // literal -batchmode argument, or UNITY_HEADLESS equal to exactly "true" ("TRUE" or "1" do
        // not count).
        return SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
               Application.isBatchMode ||
               HasCommandLineArgument("-batchmode") ||
               System.Environment.GetEnvironmentVariable("UNITY_HEADLESS") == "true";
    }

    /// <summary>
    /// Only presence matters: flag values are not read here, and SKAFFA_SERVER_PORT counts even
    /// when set to an empty string, because only null is rejected.
    /// </summary>
    private bool HasServerArguments()
    {
        // Check for server-specific command line arguments
        return HasCommandLineArgument("-port") || 
               HasCommandLineArgument("-maxplayers") || 
               HasCommandLineArgument("-serverid") ||
               System.Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT") != null;
    }

    private bool HasCommandLineArgument(string argument)
    {
        // Matches whole arguments exactly and case-sensitively, so "-port" is found in ["-port",
        // "7001"] but not in ["-port=7001"] or ["-Port"].
        string[] args = System.Environment.GetCommandLineArgs();
        return System.Linq.Enumerable.Contains(args, argument);
    }

    private void InitializeServer()
    {
        // Each successful path leaves serverInstance set, so a later call returns early at the
        // check above instead of creating a second server.
        try
        {
            // Check if server is already initialized to prevent duplicates
            if (serverInstance != null)
            {
                Debug.LogWarning("⚠️ Server already initialized, skipping...");
                return;
            }

            Debug.Log("🚀 Starting server initialization...");

            if (serverPrefab != null)
            {
                Debug.Log("📦 Using assigned server prefab");
                
                // Validate prefab doesn't contain problematic components
                if (ValidateServerPrefab(serverPrefab))
                {
                    serverInstance = Instantiate(serverPrefab);
                    // Keeps the server across scene loads; the Resources and manual paths do the
                    // same.
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Server prefab validation failed, falling back to manual creation");
                    CreateServerManually();
                }
            }
            else if (loadServerPrefabFromResources)
            {
                Debug.Log("� Loading server prefab from Resources...");
                
                // The path is relative to a Resources folder and has no extension; a missing
                // asset, or one without a SkaffaCityServer component, gives null and falls through
                // to manual creation.
                var prefabFromResources = Resources.Load<SkaffaCityServer>("Server/SkaffaCityServerPrefab");
                if (prefabFromResources != null && ValidateServerPrefab(prefabFromResources))
                {
                    Debug.Log("📦 Server prefab loaded from Resources");
                    serverInstance = Instantiate(prefabFromResources);
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from Resources prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Could not load valid server prefab from Resources, creating manually");
                    CreateServerManually();
                }
            }
            else
            {
                Debug.Log("🔧 Creating server manually (no prefab specified)");
                CreateServerManually();
            }

            Debug.Log("✅ SkaffaCity Server initialized successfully");
        }
        catch (System.Exception e)
        {
            // The fallback runs only when no server was assigned before the exception; if the
            // failure came after serverInstance was set, that server is kept as it is.
            Debug.LogError($"❌ Failed to initialize server: {e.Message}");
            Debug.LogError($"Stack trace: {e.StackTrace}");
            
            // Try to continue with a basic server instance if possible
            if (serverInstance == null)
            {
                Debug.Log("🔄 Attempting fallback manual server creation...");
                try
                {
                    CreateServerManually();
                }
                catch (System.Exception fallbackEx)
                {
                    Debug.LogError($"❌ Fallback creation also failed: {fallbackEx.Message}");
                    // Exit code 1 reports the failure to whatever started the process;
                    // Application.Quit does nothing inside the Editor.
                    Application.Quit(1);
                }
            }
        }
    }

    /// <summary>
    /// Rejects a null prefab or one that carries a launcher. A launcher on the copy would wake,
    /// find the existing static instance and destroy the copy's whole GameObject, server included.
    /// </summary>
    private bool ValidateServerPrefab(SkaffaCityServer prefab)
    {
        if (prefab == null)
        {
            return false;
        }

        // Check for circular dependencies
        if (prefab.GetComponent<HeadlessServerLauncher>() != null)
        {
            Debug.LogError("❌ Server prefab contains HeadlessServerLauncher - circular reference detected!");
            return false;
        }

        // Check for other problematic components
        if (prefab.gameObject.GetComponent<SkaffaCityServer>() == null)
        {
            Debug.LogError("❌ Server prefab missing SkaffaCityServer component!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Used when no usable prefab exists. Only this path adds ServerNetworkManager, so prefab-based
    /// servers rely on whatever the prefab carries.
    /// </summary>
    private void CreateServerManually()
    {
        var serverObject = new GameObject("SkaffaCityServer");
        serverInstance = serverObject.AddComponent<SkaffaCityServer>();
        
        // Add ServerNetworkManager if not present
        if (serverObject.GetComponent<ServerNetworkManager>() == null)
        {
            // The check avoids a second ServerNetworkManager if the object already has one once
            // SkaffaCityServer has been added.
            serverObject.AddComponent<ServerNetworkManager>();
            Debug.Log("🌐 Added ServerNetworkManager component");
        }
        
        DontDestroyOnLoad(serverObject);
        Debug.Log("🔧 Server created manually (no prefab)");
    }

    void OnApplicationQuit()
    {
        if (serverInstance != null)
        {
            Debug.Log("🛑 Application quitting - stopping server...");
        }
    }
}
