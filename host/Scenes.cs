// The host's scenes, built in code as Unity would load them: only the objects that the components look up,
// instantiate or are wired to, each named after the field it fills. A prefab is an object under the inactive "Prefabs".
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>
    /// Holder of the current scene's prefabs. Common clears it, so each client scene gets its own
    /// inactive holder.
    /// </summary>
    static Transform prefabs;

    public static void RegisterClientScenes(Uri backend)
    {
        // Build indexes follow this order, with MainMenu at 0. Each builder runs again on every
        // load, so a scene is rebuilt fresh each time.
        SceneManager.RegisterScene("MainMenu", 0, () => MainMenu(backend));
        SceneManager.RegisterScene("SkaffaCity", 1, () => SkaffaCity(backend));
        SceneManager.RegisterScene("NetworkUIDemo", 2, () => NetworkUIDemoScene(backend));
        SceneManager.RegisterScene("NetworkExampleScript", 3, () => NetworkExampleScene(backend));
        SceneManager.RegisterScene("MultiplayerTestManager", 4, () => MultiplayerTestScene(backend));
    }

    /// <summary>The master relay's scene: UDPGameServer with the port and the master's discover URL in its public fields.</summary>
    public static void RegisterMasterScene(string port, string masterUrl) => SceneManager.RegisterScene("Master", 0, () =>
    {
        var relay = Add<UDPGameServer>("UDPGameServer");
        // A missing -port keeps the component's default; a value that is not a number makes
        // int.Parse throw when the scene loads.
        if (port != null) relay.listenPort = int.Parse(port);
        if (masterUrl != null) relay.masterServerUrl = masterUrl.Contains("/api/") ? masterUrl : masterUrl.TrimEnd('/') + "/api/v1/servers/discover";
    });

    // ---------- MainMenu ----------
    static void MainMenu(Uri backend)
    {
        var s = Common(backend);
        var canvas = Obj("Canvas").transform;
        var mm = Add<MainMenuManager>("MainMenuManager");
        mm.serverListUrl = Api(backend) + "/servers/discover";

        var login = Obj("loginPanel", canvas).transform;
        mm.loginPanel = login.gameObject;
        mm.loginUsernameField = Add<TMP_InputField>("loginUsernameField", login);
        mm.loginPasswordField = Add<TMP_InputField>("loginPasswordField", login);
        mm.loginButton = Button("loginButton", login, "Login");
        mm.showRegisterButton = Button("showRegisterButton", login, "Register");
        mm.loginStatusText = Label("loginStatusText", login);

        var register = Obj("registerPanel", canvas).transform;
        mm.registerPanel = register.gameObject;
        mm.registerUsernameField = Add<TMP_InputField>("registerUsernameField", register);
        mm.registerEmailField = Add<TMP_InputField>("registerEmailField", register);
        mm.registerPasswordField = Add<TMP_InputField>("registerPasswordField", register);
        mm.registerConfirmPasswordField = Add<TMP_InputField>("registerConfirmPasswordField", register);
        mm.registerButton = Button("registerButton", register, "Create account");
        mm.showLoginButton = Button("showLoginButton", register, "Back to login");
        mm.registerStatusText = Label("registerStatusText", register);

        var menu = Obj("mainMenuPanel", canvas).transform;
        mm.mainMenuPanel = menu.gameObject;
        mm.welcomeText = Label("welcomeText", menu);
        mm.playButton = Button("playButton", menu, "Play");
        mm.optionsButton = Button("optionsButton", menu, "Options");
        mm.quitButton = Button("quitButton", menu, "Quit");

        var options = Obj("optionsPanel", canvas).transform;
        mm.optionsPanel = options.gameObject;
        mm.masterVolumeSlider = Slider("masterVolumeSlider", options, 0, 1);
        mm.musicVolumeSlider = Slider("musicVolumeSlider", options, 0, 1);
        mm.sfxVolumeSlider = Slider("sfxVolumeSlider", options, 0, 1);
        mm.qualityDropdown = Add<TMP_Dropdown>("qualityDropdown", options);
        mm.resolutionDropdown = Add<TMP_Dropdown>("resolutionDropdown", options);
        mm.fullscreenToggle = Add<Toggle>("fullscreenToggle", options);
        mm.applySettingsButton = Button("applySettingsButton", options, "Apply");
        mm.backToMenuButton = Button("backToMenuButton", options, "Back");

        var servers = Obj("serverListPanel", canvas).transform;
        mm.serverListPanel = servers.gameObject;
        mm.serverListStatusText = Label("serverListStatusText", servers);
        mm.refreshServerListButton = Button("refreshServerListButton", servers, "Refresh");
        mm.serverListContent = Obj("serverListContent", servers).transform;
        // The list item lives under the inactive Prefabs holder, so the template itself stays out
        // of the active scene.
        var item = Prefab("serverListItem");
        item.AddComponent<Button>();
        item.AddComponent<TextMeshProUGUI>();
        mm.serverListItemPrefab = item;

        var enhanced = Add<EnhancedMainMenuManager>("EnhancedMainMenuManager");
        enhanced.versionText = Label("versionText", canvas);
        enhanced.statusText = Label("statusText", canvas);
        enhanced.loadingOverlay = Obj("loadingOverlay", canvas);

        var sceneManager = Add<SkaffaCitySceneManager>("SkaffaCitySceneManager");
        var config = ScriptableObject.CreateInstance<SceneConfiguration>();
        config.serverUrl = backend.ToString().TrimEnd('/');
        // Uri.Port gives the scheme default when the URL has no port, for example 80 for plain
        // http.
        config.serverPort = backend.Port;
        sceneManager.sceneConfiguration = config;
        var loading = Add<LoadingScreen>("loadingScreen", sceneManager.transform);
        loading.backgroundImage = Add<Image>("loadingBackground", loading.transform);
        loading.progressBar = Slider("loadingProgressBar", loading.transform, 0, 1);
        // The fill is a child of the slider, and its Image sits on that same child.
        loading.progressBar.fillRect = Add<RectTransform>("loadingFill", loading.progressBar.transform);
        loading.progressBar.fillRect.gameObject.AddComponent<Image>();
        loading.statusText = Label("loadingStatusText", loading.transform);
        loading.percentageText = Label("loadingPercentageText", loading.transform);
        loading.loadingIcon = Obj("loadingIcon", loading.transform);
        sceneManager.loadingScreen = loading.gameObject;
        sceneManager.loadingProgressBar = loading.progressBar;
        sceneManager.loadingStatusText = loading.statusText;

        // On the NetworkManager object, which lives on across scenes, so the game server connection stays.
        var gsm = s.network.gameObject.AddComponent<GameServerManager>();
        // These fields are set by name through reflection. If one is renamed, scene load throws
        // MissingFieldException instead of failing to compile.
        Set(gsm, "masterServerUrl", backend.ToString().TrimEnd('/'));
        Set(gsm, "udpGameClient", s.udp);
        var list = Add<ServerListUI>("ServerListUI", canvas);
        list.gameServerManager = gsm;
        list.serverListContainer = Obj("serverListContainer", list.transform).transform;
        var serverButton = Prefab("serverButton");
        serverButton.AddComponent<Button>();
        serverButton.AddComponent<Text>();
        list.serverButtonPrefab = serverButton;
    }

    // ---------- SkaffaCity ----------
    static void SkaffaCity(Uri backend)
    {
        var s = Common(backend);
        // The GameManager object starts inactive. GameScenePrefab receives it through
        // gameManagerObject.
        s.gameManager.gameObject.SetActive(false);
        var canvas = Obj("Canvas").transform;
        var scene = Add<GameScenePrefab>("GameScenePrefab");
        scene.serverUrl = backend.ToString().TrimEnd('/');
        scene.gameManagerObject = s.gameManager.gameObject;

        var spawn1 = Obj("SpawnPoint1");
        spawn1.transform.position = new Vector3(0, 0, 0);
        var spawn2 = Obj("SpawnPoint2");
        spawn2.transform.position = new Vector3(-10, 0, -10);
        // The scene's spawn point is the origin. The controller below gets both points.
        scene.playerSpawnPoint = spawn1.transform;

        Ground();

        var item = Add<Item>("Item");
        item.transform.position = new Vector3(0, 1, 4);
        var pickup = item.gameObject.AddComponent<SphereCollider>();
        // This is a trigger, so the pickup reports overlaps and does not block movement.
        pickup.isTrigger = true;

        // The SafeZone's layer and both controllers' masks must agree: 1 << 8 is 256, which
        // selects layer 8 only.
        const int safeLayer = 8;
        var safe = Add<BoxCollider>("SafeZone");
        safe.gameObject.layer = safeLayer;
        safe.isTrigger = true;
        safe.transform.position = new Vector3(30, 0, 0);
        safe.size = new Vector3(10, 4, 10);

        var player = Obj("Player");
        player.tag = "Player";
        var body = player.AddComponent<CharacterController>();
        // Lifting the controller's centre by 1 keeps its base at the object's position, on the
        // ground's top face at y = 0.
        body.center = new Vector3(0, 1, 0);
        var tps = player.AddComponent<SkaffaTPSController>();
        tps.spawnPoints = new[] { spawn1.transform, spawn2.transform };
        tps.safeZoneMask = 1 << safeLayer;
        tps.username = "Speler";
        var weapon = player.AddComponent<PlayerWeapon>();
        weapon.tpsController = tps;
        player.AddComponent<Inventory>();
        scene.playerController = tps;
        var remote = RemotePlayerPrefab();
        player.AddComponent<PlayerSyncManager>().playerModelPrefab = remote;

        var cameraObject = Obj("mainCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.transform.position = new Vector3(0, 2, -4);
        scene.mainCamera = cameraObject.AddComponent<Camera>();
        // SkaffaTPSController drives this camera; CameraFollow is there for GameScenePrefab to wire, switched off.
        cameraObject.AddComponent<CameraFollow>().enabled = false;
        scene.mainDirectionalLight = Add<Light>("Directional Light");
        scene.backgroundMusicSource = Add<AudioSource>("BackgroundMusic");
        scene.sfxAudioSource = Add<AudioSource>("SFX");

        var target = Obj("TargetPlayer");
        target.transform.position = new Vector3(0, 0, 12);
        var targetBody = target.AddComponent<SkaffaTPSController>();
        // The target keeps its controller for faction, id, spawn and safe-zone data. While
        // disabled, the controller gets no per-frame updates.
        targetBody.enabled = false;
        targetBody.enableDevAutoAuth = false;
        // This faction 3 must match the last argument of Initialize below.
        targetBody.factionId = 3;
        targetBody.PlayerId = "target";
        targetBody.safeZoneMask = 1 << safeLayer;
        var targetSpawn = Obj("TargetSpawnPoint");
        // The target's only spawn point is its own start, so it always respawns at (0, 0, 12).
        targetSpawn.transform.position = target.transform.position;
        targetBody.spawnPoints = new[] { targetSpawn.transform };
        var bodyBox = Add<BoxCollider>("Body", target.transform);
        // The collider centres are local to their objects. The body box spans y 0 to 1.6 (0.8 ±
        // 0.8), and the head sphere spans 1.6 to 2.1 (1.85 ± 0.25), so the head rests on the body.
        bodyBox.transform.position = target.transform.position;
        bodyBox.center = new Vector3(0, 0.8f, 0);
        bodyBox.size = new Vector3(0.8f, 1.6f, 0.8f);
        var head = Add<SphereCollider>("Head", target.transform);
        head.transform.position = target.transform.position;
        head.center = new Vector3(0, 1.85f, 0);
        head.radius = 0.25f;
        target.AddComponent<NetworkPlayer>().Initialize("target", "Doelwit", target.transform.position, Quaternion.identity, 100, 100, 3);

        var sync = Add<NetworkSyncManager>("NetworkSyncManager");
        // PlayerSyncManager and NetworkSyncManager share this one RemotePlayer template.
        sync.playerPrefab = remote;

        scene.miningManager = Add<MiningManager>("MiningManager");
        scene.shopManager = Add<ShopManager>("ShopManager");
        scene.factionWarManager = Add<FactionWarManager>("FactionWarManager");
        scene.gameHUD = Obj("gameHUD", canvas);
        // The chained assignment gives the scene and the manager the same UI object.
        scene.miningUI = scene.miningManager.miningUI = Add<MiningUIController>("miningUI", canvas).gameObject;
        scene.miningManager.locationListParent = Obj("locationList", scene.miningUI.transform).transform;
        scene.shopUI = scene.shopManager.shopUI = Add<ShopUIController>("shopUI", canvas).gameObject;
        scene.shopManager.itemListParent = Obj("itemList", scene.shopUI.transform).transform;
        scene.factionUI = scene.factionWarManager.factionUI = Add<FactionUIController>("factionUI", canvas).gameObject;
        scene.factionWarManager.territoryMapUI = Obj("territoryMapUI", canvas);
        scene.inventoryUI = Obj("inventoryUI", canvas);
        scene.settingsUI = Obj("settingsUI", canvas);

        var crosshair = Add<CrosshairUI>("CrosshairUI", canvas);
        crosshair.crosshairImage = Add<Image>("crosshairImage", crosshair.transform);
        crosshair.tpsController = tps;

        var settings = Add<CameraSettingsMenu>("CameraSettingsMenu", canvas);
        settings.tpsController = tps;
        settings.menuPanel = Obj("cameraSettingsPanel", settings.transform);
        var panel = settings.menuPanel.transform;
        // Wired adds the listeners here, as a scene's serialized events would. The ranges bound
        // what each handler can receive.
        settings.sensitivitySlider = Wired("sensitivitySlider", panel, 0.1f, 5f, settings.OnSensitivityChanged);
        settings.aimSensitivitySlider = Wired("aimSensitivitySlider", panel, 0.1f, 5f, settings.OnAimSensitivityChanged);
        settings.smoothingSlider = Wired("smoothingSlider", panel, 0f, 1f, settings.OnSmoothingChanged);
        settings.aimSmoothingSlider = Wired("aimSmoothingSlider", panel, 0f, 1f, settings.OnAimSmoothingChanged);
        settings.springForceSlider = Wired("springForceSlider", panel, 0f, 50f, settings.OnSpringForceChanged);
        settings.recoilAmountSlider = Wired("recoilAmountSlider", panel, 0f, 1f, settings.OnRecoilAmountChanged);
        // Lean is the only range that goes below zero: -30 to 30.
        settings.leanAngleSlider = Wired("leanAngleSlider", panel, -30f, 30f, settings.OnLeanAngleChanged);
        settings.sensitivityText = Label("sensitivityText", panel);
        settings.aimSensitivityText = Label("aimSensitivityText", panel);
        settings.smoothingText = Label("smoothingText", panel);
        settings.aimSmoothingText = Label("aimSmoothingText", panel);
        settings.springForceText = Label("springForceText", panel);
        settings.recoilAmountText = Label("recoilAmountText", panel);
        settings.leanAngleText = Label("leanAngleText", panel);

        var factions = Add<FactionSelectionUI>("FactionSelectionUI", canvas);
        // One button is made per faction name, named factionButton0, factionButton1 and so on,
        // with the name as its label. The button count follows factionNames.
        factions.factionButtons = factions.factionNames.Select((n, i) => Button("factionButton" + i, factions.transform, n)).ToArray();
        factions.currentFactionText = Label("currentFactionText", factions.transform);
        factions.statusText = Label("factionStatusText", factions.transform);
    }

    // ---------- Network demo screens ----------
    static void NetworkUIDemoScene(Uri backend)
    {
        Common(backend);
        var canvas = Obj("Canvas").transform;
        var demo = Add<NetworkUIDemo>("NetworkUIDemo");
        var login = Obj("loginPanel", canvas).transform;
        // All NetworkUIDemo fields are set by name. A renamed or removed field throws
        // MissingFieldException when this scene loads.
        Set(demo, "loginPanel", login.gameObject);
        Set(demo, "usernameField", Add<TMP_InputField>("usernameField", login));
        Set(demo, "passwordField", Add<TMP_InputField>("passwordField", login));
        Set(demo, "loginButton", Button("loginButton", login, "Inloggen"));
        Set(demo, "registerButton", Button("registerButton", login, "Registreren"));
        var game = Obj("gamePanel", canvas).transform;
        Set(demo, "gamePanel", game.gameObject);
        Set(demo, "userInfoText", Label("userInfoText", game));
        Set(demo, "balanceText", Label("balanceText", game));
        Set(demo, "playersText", Label("playersText", game));
        Set(demo, "logoutButton", Button("logoutButton", game, "Uitloggen"));
        Set(demo, "refreshButton", Button("refreshButton", game, "Verversen"));
        Set(demo, "factionDropdown", Add<TMP_Dropdown>("factionDropdown", game));
        Set(demo, "joinFactionButton", Button("joinFactionButton", game, "Word lid"));
        Add<SkaffaNetworkManager>("SkaffaNetworkManager");
        Ground();
        var player = Obj("Player");
        player.AddComponent<CharacterController>().center = new Vector3(0, 1, 0);
        player.AddComponent<SkaffaTPSController>().enableDevAutoAuth = false;
        var cameraObject = Obj("mainCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
    }

    static void NetworkExampleScene(Uri backend)
    {
        Common(backend);
        var canvas = Obj("Canvas").transform;
        var example = Add<NetworkExampleScript>("NetworkExampleScript");
        example.statusText = Label("statusText", canvas);
        example.balanceText = Label("balanceText", canvas);
        example.refreshButton = Button("refreshButton", canvas, "Ververs saldo");
        example.rewardButton = Button("rewardButton", canvas, "Beloning");
        Add<SkaffaCityNetworkManager>("SkaffaCityNetworkManager");
    }

    static void MultiplayerTestScene(Uri backend)
    {
        var s = Common(backend);
        var canvas = Obj("Canvas").transform;
        var test = Add<MultiplayerTestManager>("MultiplayerTestManager");
        test.serverUrlInput = Add<TMP_InputField>("serverUrlInput", canvas);
        test.usernameInput = Add<TMP_InputField>("usernameInput", canvas);
        test.passwordInput = Add<TMP_InputField>("passwordInput", canvas);
        test.connectButton = Button("connectButton", canvas, "Verbinden");
        test.disconnectButton = Button("disconnectButton", canvas, "Verbreken");
        test.spawnPlayerButton = Button("spawnPlayerButton", canvas, "Spawn speler");
        test.statusText = Label("statusText", canvas);
        test.playerCountText = Label("playerCountText", canvas);
        // This is the NetworkManager built by Common for this scene.
        test.networkManager = s.network;
        test.skaffaNetworkManager = Add<SkaffaCityNetworkManager>("SkaffaCityNetworkManager");
        test.networkSyncManager = Add<NetworkSyncManager>("NetworkSyncManager");
        // The remote-player template, a separate object from the local PlayerPrefab below.
        test.networkSyncManager.playerPrefab = RemotePlayerPrefab();
        Ground();
        var spawn = Obj("SpawnPoint");
        test.spawnPoints = new[] { spawn.transform };
        var playerPrefab = Prefab("PlayerPrefab");
        playerPrefab.AddComponent<CharacterController>().center = new Vector3(0, 1, 0);
        playerPrefab.AddComponent<SkaffaTPSController>().enableDevAutoAuth = false;
        test.playerPrefab = playerPrefab;
        var cameraObject = Obj("mainCamera");
        cameraObject.tag = "MainCamera";
        cameraObject.AddComponent<Camera>();
    }

    // ---------- Shared objects ----------
    class Shared { public GameManager gameManager; public NetworkManager network; public UDPGameClient udp; }

    /// <summary>The managers every client scene holds (the first scene's copies live on; later copies remove themselves).</summary>
    static Shared Common(Uri backend)
    {
        // Without this reset, Prefab would keep parenting new templates under the previous scene's
        // holder.
        prefabs = null;
        var shared = new Shared();
        shared.gameManager = Add<GameManager>("GameManager");
        shared.gameManager.serverURL = backend.ToString().TrimEnd('/');
        shared.network = Add<NetworkManager>("NetworkManager");
        shared.network.serverAddress = backend.Scheme + "://" + backend.Host;
        shared.network.serverPort = backend.Port;
        shared.udp = Add<UDPGameClient>("UDPGameClient");
        Add<PelderaMonoBehaviour>("PelderaMonoBehaviour");
        Set(Add<DatabaseManager>("DatabaseManager"), "BaseUrl", backend.ToString().TrimEnd('/') + "/skaffacity/api/");
        return shared;
    }

    /// <summary>The floor a CharacterController stands on.</summary>
    static void Ground()
    {
        var ground = Add<BoxCollider>("Ground");
        // The box spans y -1 to 0, so its top face is y = 0. It covers x and z from -200 to 200.
        ground.center = new Vector3(0, -0.5f, 0);
        ground.size = new Vector3(400, 1, 400);
    }

    static GameObject RemotePlayerPrefab()
    {
        var remote = Prefab("RemotePlayer");
        var visuals = remote.AddComponent<NetworkPlayer>();
        visuals.playerModel = Obj("Model", remote.transform);
        // The body renderer carries the "FactionColored" tag. The health-bar fill below does not.
        Obj("Body", visuals.playerModel.transform).AddComponent<Renderer>().tag = "FactionColored";
        visuals.usernameText = Obj("Name", remote.transform).AddComponent<TextMesh>();
        visuals.healthBar = Obj("HealthBar", remote.transform);
        Obj("Fill", visuals.healthBar.transform).AddComponent<Renderer>();
        return remote;
    }

    static string Api(Uri backend) => backend.ToString().TrimEnd('/') + "/api/v1";

    static GameObject Obj(string name, Transform parent = null)
    {
        var go = new GameObject(name);
        // Without a parent the object stays at the scene root.
        if (parent != null) go.transform.parent = parent;
        return go;
    }
    /// <summary>
    /// Each call makes a new GameObject, so every component sits on its own object named after the
    /// field it fills.
    /// </summary>
    public static T Add<T>(string name, Transform parent = null) where T : Component => Obj(name, parent).AddComponent<T>();
    static GameObject Prefab(string name)
    {
        // The holder is created lazily on the first prefab of a scene and then reused by later
        // prefabs in that scene.
        if (prefabs == null)
        {
            prefabs = Obj("Prefabs").transform;
            // The holder is inactive, so every template under it is inactive in the hierarchy.
            prefabs.gameObject.SetActive(false);
        }
        return Obj(name, prefabs);
    }
    static TextMeshProUGUI Label(string name, Transform parent, string text = "")
    {
        var label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }
    static Button Button(string name, Transform parent, string label)
    {
        var button = Add<Button>(name, parent);
        // The label is a TextMeshProUGUI on the button's own object, not on a child.
        button.gameObject.AddComponent<TextMeshProUGUI>().text = label;
        return button;
    }
    static Slider Slider(string name, Transform parent, float min, float max)
    {
        var slider = Add<Slider>(name, parent);
        slider.minValue = min;
        slider.maxValue = max;
        return slider;
    }
    /// <summary>A slider whose onValueChanged is wired in the scene to a component's method.</summary>
    static Slider Wired(string name, Transform parent, float min, float max, UnityEngine.Events.UnityAction<float> handler)
    {
        var slider = Slider(name, parent, min, max);
        slider.onValueChanged.AddListener(handler);
        return slider;
    }
    /// <summary>Sets a serialized field, public or private, as Unity's scene loader does.</summary>
    static void Set(object target, string field, object value)
    {
        // The walk goes up one type at a time with DeclaredOnly, because GetField does not return
        // a base class's private fields. The first match, starting from the most derived type,
        // wins.
        for (var t = target.GetType(); t != null; t = t.BaseType)
            if (t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is FieldInfo f)
            {
                // The value must be assignable to the field's type, or SetValue throws.
                f.SetValue(target, value);
                return;
            }
        // Reached only when no type in the chain declares the field.
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
