/*
 * Drives the main menu and other client-side components through text commands such as "click",
 * "type", "slide", "choose" and "toggle", and reads UI state by object name. Register and login
 * run against the shared backend. Engine.Reset with the DataFolder then acts as a restart, so the
 * saved session and options must still be there. Further tests cover the scene manager refusing
 * the city until a player is set, SceneConfiguration validation, LoadingScreen fades, and logout,
 * including logout caused by a token the backend rejects.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MenuTests : World
{
    /// <summary>
    /// The name is "u" plus 8 hex digits of a new GUID. Because the shared backend keeps its
    /// accounts between tests, each run needs an unused name, and the later "name taken" check
    /// depends on this one being new.
    /// </summary>
    static string NewName() => "u" + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public void Register_checks_then_login_shows_the_welcome_and_a_restart_remembers_it()
    {
        string name = NewName();
        Client(Running.SharedBackend);
        Assert.Equal("Version 1.0", Text("versionText"));
        Assert.Equal("Ready", Text("statusText"));
        // With only the username filled in, the empty-field check is the first to fail.
        Do("click showRegisterButton", $"type registerUsernameField {name}", "click registerButton");
        Assert.Equal("Please fill in all fields", Text("registerStatusText"));
        // geheim1 and geheim2 have the same length, so the mismatch message appears before any
        // length check.
        Do($"type registerEmailField {name}@example.com", "type registerPasswordField geheim1", "type registerConfirmPasswordField geheim2", "click registerButton");
        Assert.Equal("Passwords do not match", Text("registerStatusText"));
        // kort5 has 5 characters, one short of the 6-character minimum.
        Do("type registerPasswordField kort5", "type registerConfirmPasswordField kort5", "click registerButton");
        Assert.Equal("Password must be at least 6 characters", Text("registerStatusText"));
        // The email format is checked only after both password checks pass.
        Do("type registerPasswordField geheim1", "type registerConfirmPasswordField geheim1", "type registerEmailField geen-email", "click registerButton");
        Assert.Equal("Please enter a valid email address", Text("registerStatusText"));
        Do($"type registerEmailField {name}@example.com", "click registerButton");
        Until(() => Text("registerStatusText") == "Account created successfully! Please log in.", what: "registered");
        Until(() => Active("loginButton") != null, what: "login panel");

        // The same name is registered again; the refusal text comes from the backend, so only part
        // of it is matched.
        Do("click showRegisterButton", $"type registerUsernameField {name}", $"type registerEmailField {name}@example.com",
            "type registerPasswordField geheim1", "type registerConfirmPasswordField geheim1", "click registerButton");
        Until(() => Text("registerStatusText")?.Contains("Gebruikersnaam al in gebruik") == true, what: "name taken");

        Do("click showLoginButton", $"type loginUsernameField {name}", "type loginPasswordField fout", "click loginButton");
        Until(() => Text("loginStatusText")?.Contains("Ongeldige gebruikersnaam of wachtwoord") == true, what: "wrong password");
        Do("type loginPasswordField geheim1", "click loginButton");
        Until(() => Text("loginStatusText") == "Login successful!", what: "login");
        Until(() => Text("welcomeText") == $"Welcome back, {name}!", what: "welcome");

        // The restart keeps the DataFolder, and the welcome text is read without waiting, so the
        // saved login is restored when the menu starts.
        Engine.Reset(DataFolder);
        Client(Running.SharedBackend);
        Assert.Equal($"Welcome back, {name}!", Text("welcomeText"));
        Assert.Null(Active("loginPanel"));
    }

    [Fact]
    public void Options_are_applied_saved_and_there_again_after_a_restart()
    {
        Client(Running.SharedBackend);
        MainMenuManagerIn().ShowOptionsPanel();
        // As the assertion below shows, resolution option 4 is 1280×720; fullscreen off gives a
        // windowed screen.
        Do("slide masterVolumeSlider 0.4", "slide musicVolumeSlider 0.3", "choose qualityDropdown 1", "choose resolutionDropdown 4",
            "toggle fullscreenToggle off", "click applySettingsButton");
        // After a successful apply the button caption changes to "Applied!".
        Assert.Equal("Applied!", Text("applySettingsButton"));
        Assert.Equal(0.4f, AudioListener.volume, 3);
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        Assert.Equal((1280, 720, false), (Screen.width, Screen.height, Screen.fullScreen));

        // The engine starts at its own default quality; the saved level is applied and shown, and Apply keeps it.
        QualitySettings.SetQualityLevel(3);
        // The prefs are saved before the reset so that the restart reads them from the DataFolder.
        PlayerPrefs.Save();
        Engine.Reset(DataFolder);
        Client(Running.SharedBackend);
        MainMenuManagerIn().ShowOptionsPanel();
        // Apply is clicked while the engine runs at level 3, and QualityLevel stays 1, so the
        // dropdown shows the saved level, not the engine's current one.
        Do("click applySettingsButton");
        Assert.Equal(1, PlayerPrefs.GetInt("QualityLevel"));
        Assert.Equal(0.3f, Active("musicVolumeSlider").GetComponent<UnityEngine.UI.Slider>().value, 3);
        Assert.Equal(1, Active("qualityDropdown").GetComponent<TMPro.TMP_Dropdown>().value);
        Assert.Equal(4, Active("resolutionDropdown").GetComponent<TMPro.TMP_Dropdown>().value);
        Assert.False(Active("fullscreenToggle").GetComponent<UnityEngine.UI.Toggle>().isOn);
    }

    static MainMenuManager MainMenuManagerIn() => UnityEngine.Object.FindObjectOfType<MainMenuManager>();

    [Fact]
    public void Scene_manager_refuses_the_city_without_login_then_loads_it_and_returns_to_the_menu()
    {
        Client(Running.SharedBackend);
        var sceneManager = SkaffaCitySceneManager.Instance;
        sceneManager.LoadGameScene();
        Until(() => Log.Contains("Cannot load game scene: Player not logged in!"), what: "refusal");
        // The refused load must also clear IsLoading, and the active scene stays MainMenu.
        Until(() => !sceneManager.IsLoading(), what: "load given up");
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);

        GameManager.SetPlayerInfo("5", "carla");
        // These prefs are set before the load; the city applies them, as the volume 0.3 and
        // quality 2 check below shows.
        PlayerPrefs.SetFloat("MasterVolume", 0.3f);
        PlayerPrefs.SetInt("QualityLevel", 2);
        sceneManager.LoadGameScene();
        Until(() => Log.Contains("Finalizing... (100 %)"), what: "loading status");
        Until(() => Log.Contains("[GameScenePrefab] Game ready to play!"), what: "city set up");
        Assert.Equal("SkaffaCity", sceneManager.GetCurrentSceneName());
        Assert.Equal((0.3f, 2), (AudioListener.volume, QualitySettings.GetQualityLevel()));
        var scene = UnityEngine.Object.FindObjectOfType<GameScenePrefab>();
        // The camera's follow target is the player controller's own transform.
        Assert.Same(scene.playerController.transform, scene.mainCamera.GetComponent<CameraFollow>().target);
        Assert.False(scene.shopUI.activeSelf);
        scene.ShowUIPanel(UIPanel.Shop);
        Assert.True(scene.shopUI.activeSelf);
        Assert.False(scene.miningUI.activeSelf);

        // The reload is requested only after IsLoading reports false.
        Until(() => !sceneManager.IsLoading(), what: "load finished");
        sceneManager.ReloadCurrentScene();
        // Splitting on the text gives one piece more than it has occurrences, so 3 pieces means
        // two "ready" lines: the first load and the reload.
        Until(() => Log.Split("Game ready to play!").Length == 3, what: "reloaded");
        UnityEngine.Object.FindObjectOfType<GameScenePrefab>().ReturnToMainMenu();
        // The player is still logged in here, so the menu counts as reached once the welcome text
        // exists.
        Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Text("welcomeText") != null, what: "menu");
    }

    [Fact]
    public void Scene_configuration_finds_scenes_and_catches_a_duplicate_index()
    {
        // A new instance carries the default scene list, where build index 0 is MainMenu.
        var config = ScriptableObject.CreateInstance<SceneConfiguration>();
        Assert.Equal("Assets/Scenes/SkaffaCity.unity", config.GetScene("SkaffaCity").scenePath);
        Assert.Equal("MainMenu", config.GetScene(0).sceneName);
        Assert.True(config.ValidateConfiguration());
        // The second entry now has the build index that MainMenu already uses.
        config.buildScenes[1].buildIndex = 0;
        Assert.False(config.ValidateConfiguration());
        Assert.Contains("Duplicate build index 0", Log);
    }

    [Fact]
    public void Loading_screen_fades_in_shows_the_percentage_and_fades_out()
    {
        var go = new GameObject("loadingScreen");
        go.SetActive(false);
        var screen = go.AddComponent<LoadingScreen>();
        screen.percentageText = new GameObject("percentageText").AddComponent<TMPro.TextMeshProUGUI>();
        go.SetActive(true);
        // The component hides its own object when it activates, so the object is inactive right
        // after SetActive(true).
        Assert.False(go.activeSelf);
        screen.SetVisibility(true);
        // Progress 0.5 is shown as "50%".
        screen.UpdateProgress(0.5f, "Halverwege");
        Assert.Equal("50%", screen.percentageText.text);
        Until(() => go.GetComponent<UnityEngine.UI.CanvasGroup>().alpha == 1f, what: "faded in");
        screen.SetVisibility(false);
        Until(() => !go.activeSelf, what: "faded out");

        // Shown again while a fade-out runs: it stays shown.
        screen.SetVisibility(true);
        Until(() => go.GetComponent<UnityEngine.UI.CanvasGroup>().alpha == 1f, what: "shown again");
        screen.SetVisibility(false);
        Frames(5);
        // This call comes 5 frames into a fade-out; after 60 more frames the object is still
        // active at full alpha, so the fade-out was cancelled.
        screen.SetVisibility(true);
        Frames(60);
        Assert.True(go.activeSelf);
        Assert.Equal(1f, go.GetComponent<UnityEngine.UI.CanvasGroup>().alpha);
    }

    [Fact]
    public void Logout_clears_the_session_and_a_token_the_backend_does_not_know_logs_out_on_focus()
    {
        Client(Running.SharedBackend);
        GameManager.SetPlayerInfo("77", "dora", "onbekend.token.sig");
        // OnApplicationFocus(true) is sent directly and starts the token check; the backend does
        // not know this token.
        Engine.Send(GameManager.Instance, "OnApplicationFocus", true);
        Until(() => !GameManager.IsPlayerLoggedIn(), what: "logged out");
        Assert.Equal("Guest", GameManager.GetPlayerDisplayName());
        // Logging out resets the display name to Guest and deletes the stored AuthToken.
        Assert.False(PlayerPrefs.HasKey("AuthToken"));
        Until(() => Log.Contains("Auth token invalid, logging out"), what: "warning");

        GameManager.SetPlayerInfo("78", "eva", "x");
        SceneManager.LoadScene("SkaffaCity");
        Until(() => SceneManager.GetActiveScene().name == "SkaffaCity", what: "city");
        // Logging out from the city also returns to MainMenu with the login panel and removes
        // SavedPlayerId.
        GameManager.Logout();
        Until(() => SceneManager.GetActiveScene().name == "MainMenu" && Active("loginPanel") != null, what: "menu after logout");
        Assert.False(PlayerPrefs.HasKey("SavedPlayerId"));
    }
}
