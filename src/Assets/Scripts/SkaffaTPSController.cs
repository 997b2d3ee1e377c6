using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Skaffa TPS Character Controller met geavanceerde 3e-persoon camera, movement en Lumoverse integratie.
/// Gebruik: plaats op Player Root met CharacterController component.
/// Camera volgt achter de speler met collision-avoidance en lock-on support.
/// </summary>
[RequireComponent(typeof(CharacterController))]
[RequireComponent(typeof(Health))]
public class SkaffaTPSController : MonoBehaviour {
    // ========================================================
    // CAMERA & ORIENTATION
    // ========================================================
    [Header("Camera Target")]
    [Tooltip("Het object dat de camera moet volgen (meestal de speler root)")]
    public Transform cameraTarget;
    
    [Header("Offset & Distance")]
    [Tooltip("Lokale offset t.o.v. de target (bijv. (0,2,-4)).")]
    public Vector3 followOffset = new Vector3(0f, 2f, -4f);
    [Tooltip("Minimale afstand van de camera tot de target (collision-push-back).")]
    public float minDistance = 0.5f;
    [Tooltip("Maximale afstand (normale afstand wanneer er geen obstakel is).")]
    public float maxDistance = 4f;
    
    [Header("Camera Effects")]
    [Tooltip("Camera spring force voor bewegingseffecten.")]
    public float springForce = 10f;
    [Tooltip("Hoe sterk de recoil effect is.")]
    [Range(0, 1)]
    public float recoilAmount = 0.5f;
    [Tooltip("Maximale hoek voor camera recoil (graden).")]
    public float maxRecoilAngle = 2f;
    [Tooltip("Hoe snel de recoil terugkeert naar normaal.")]
    public float recoilRecoverySpeed = 5f;
    [Tooltip("Maximale intensiteit van camera shake.")]
    public float maxShakeIntensity = 0.5f;
    [Tooltip("Hoe snel camera shake vermindert.")]
    public float shakeDecaySpeed = 3f;
    [Tooltip("Maximale lean hoek (graden).")]
    public float maxLeanAngle = 15f;
    [Tooltip("Hoe snel de camera leant.")]
    public float leanSpeed = 5f;
    [Tooltip("Huidige lean hoek (-maxLeanAngle tot +maxLeanAngle).")]
    public float leanAngle = 0f;
    
    [Header("Aiming (TPS)")]
    [Tooltip("Activeer aiming mode met rechter muisknop.")]
    public bool enableAiming = true;
    [Tooltip("Offset tijdens aim mode (dichterbij, meer over schouder)")]
    public Vector3 aimOffset = new Vector3(0.5f, 1.7f, -2.2f);
    [Tooltip("Gevoeligheid tijdens aim mode.")]
    public float aimSensitivity = 0.5f;
    [Tooltip("Smoothing tijdens aim mode.")]
    [Range(0f, 1f)]
    public float aimPositionSmooth = 0.06f;
    [Tooltip("Crosshair offset (hoeveel camera uit het midden staat bij aim)")]
    public Vector3 crosshairOffset = new Vector3(0.5f, 0f, 0f);
    
    [Header("Rotation")]
    [Tooltip("Hoe snel de camera draait (graden per pixel of per joystick-unit).")]
    public float mouseSensitivity = 1f;
    [Tooltip("Verticale kijkhoek begrenzen (in graden).")]
    public float minPitch = -30f;
    [Tooltip("Verticale kijkhoek begrenzen (in graden).")]
    public float maxPitch = 45f;
    
    [Header("Smoothing")]
    [Tooltip("Hoe snel de positie naar de gewenste positie interpoleert.")]
    [Range(0f, 1f)]
    public float positionSmooth = 0.1f;
    [Tooltip("Hoe snel de rotatie naar de gewenste rotatie interpoleert.")]
    [Range(0f, 1f)]
    public float rotationSmooth = 0.08f;
    
    [Header("Collision")]
    [Tooltip("Schakel collision-avoidance in (sphere-cast).")]
    public bool enableCollision = true;
    [Tooltip("Straal van de sphere-cast (hoe dik de camera is).")]
    public float collisionRadius = 0.2f;
    [Tooltip("Layers die als obstakel gelden (bijv. Default, Environment).")]
    public LayerMask collisionMask = ~0; // standaard alles
    
    private float yaw;
    private float pitch;
    private bool isAiming = false;
    private Vector3 cameraVelocity; // voor SmoothDamp
    private Camera mainCamera;
    
    // Camera effects
    private float currentRecoil = 0f;
    private Vector3 currentShake = Vector3.zero;
    private float currentLean = 0f;
    private float targetLean = 0f;
    private float shakeIntensity = 0f;

    // ========================================================
    // MOVEMENT & STATE
    // ========================================================
    [Header("Movement")]
    public float walkSpeed = 4f;
    public float runSpeed = 7f;
    public float turnSmoothTime = 0.1f;
    public float gravity = -9.81f;
    public float jumpHeight = 1.6f;

    [Header("Safe-zone")]
    public LayerMask safeZoneMask;
    public float safeZoneCheckRadius = 0.5f;

    public CharacterController controller;
    private Vector3 velocity;
    private bool isGrounded;
    private float turnSmoothVelocity;

    // ========================================================
    // FACTION & PLAYER DATA
    // ========================================================
    [Header("Respawn")]
    public Transform[] spawnPoints;
    [Tooltip("Factie ID (0=Naamloos, 1=Revolutionairen, 2=Stadsraad, 3=Bandieten, 4=Handelsgilde)")]
    public int factionId = 0;
    /// <summary>
    /// Share of the SKAFF balance taken on death, rounded up in OnDeath.
    /// </summary>
    public int deathPenaltyPercent = 10;

    // ========================================================
    // NETWORKING & STATE
    // ========================================================
    private string playerId;
    public string PlayerId { get => playerId; set => playerId = value; }
    /// <summary>
    /// A non-numeric string leaves the current faction unchanged.
    /// </summary>
    public string FactionId { get => factionId.ToString(); set => factionId = int.TryParse(value, out int id) ? id : factionId; }
    
    private Health healthComponent;
    private SkaffaCityNetworkManager networkManager;
    
    [Header("Networking")]
    [Tooltip("Hoe vaak de positie naar de server wordt gesynchroniseerd (in seconden)")]
    public float positionSyncInterval = 0.5f;
    [Tooltip("Hoe vaak health en andere attributen naar de server worden gesynchroniseerd (in seconden)")]
    public float attributeSyncInterval = 2f;
    [Tooltip("Gebruikersnaam die zichtbaar is voor andere spelers")]
    public string username = "Speler";
    
    private float lastPositionSyncTime = 0f;
    private float lastAttributeSyncTime = 0f;
    private bool isPlayerRegistered = false;

    // Safe zone detection
    private const string ENVIRONMENT_TAG = "Environment";
    private const float OBSTACLE_CHECK_DISTANCE = 0.2f;

    [Header("Dev Auth Config")] 
    [Tooltip("Schakel automatische dev login/registratie in (alleen development)")]
    public bool enableDevAutoAuth = true;
    [Tooltip("Overschrijf automatisch gegenereerde dev username (leeg = dev_<deviceId>)")]
    public string devOverrideUsername = "";
    [Tooltip("Overschrijf dev email (leeg = <username>@guest.local)")]
    public string devOverrideEmail = "";
    [Tooltip("Dev wachtwoord voor auto auth")]
    public string devPassword = "DevPass!123";
    private bool hasRetriedPlayerRegister = false;

    private void Awake() {
        controller = GetComponent<CharacterController>();
        healthComponent = GetComponent<Health>();
        networkManager = SkaffaCityNetworkManager.Instance;
        mainCamera = Camera.main;
        
        if (mainCamera == null) {
            Debug.LogError("[TPS] Geen Camera met tag MainCamera gevonden!");
        }
        
        if (cameraTarget == null) {
            cameraTarget = transform;
        }
        // Initialiseer yaw/pitch op basis van huidige camera rotatie (voorkomt sprong bij Start)
        if (mainCamera != null && cameraTarget != null) {
            Vector3 euler = mainCamera.transform.eulerAngles;
            yaw = euler.y;        // Y = horizontale draaiing
            // eulerAngles returns values in 0–360, so pitch starts in that range, not in
            // minPitch..maxPitch.
            pitch = euler.x;      // X = verticale kijk
        }
    }
    /// <summary>
    /// When a token already exists, the server flow runs. Otherwise dev auto-auth runs only when
    /// enabled; with neither, the player never becomes registered and no sync is sent.
    /// </summary>
    private void Start() { if (!string.IsNullOrEmpty(NetworkManager.Instance.GetAuthToken())) { StartCoroutine(EnsureAuthThenRegisterPlayer()); } else if (enableDevAutoAuth) { StartCoroutine(PureJwtAuthAndSyncFlow()); } }
    private IEnumerator PureJwtAuthAndSyncFlow() {
        // 1. Genereer overal consistente dev credentials
        string username = string.IsNullOrEmpty(devOverrideUsername) ? ("dev_" + SystemInfo.deviceUniqueIdentifier).Replace('-', '_') : devOverrideUsername;
        if (username.Length > 24) { username = username.Substring(0, 24); }
        string email = string.IsNullOrEmpty(devOverrideEmail) ? username + "@guest.local" : devOverrideEmail;
        string password = devPassword;
        bool authSuccess = false;
        string authResponse = null;
        // 2. Probeer te registreren
        networkManager.Register(username, email, password, (success, response) => {
            authSuccess = success;
            authResponse = response;
        });
        // This resumes on success, or on failure only when a response string came back.
        yield return new WaitUntil(() => authSuccess || authResponse != null);
        // 3. Als registreren faalt, probeer te loginnen
        if (!authSuccess && authResponse != null && authResponse.Contains("al in gebruik")) { 
            authSuccess = false; authResponse = null; 
            networkManager.Login(username, password, (success, response) => {
                authSuccess = success; authResponse = response;
            }); 
            yield return new WaitUntil(() => authSuccess || authResponse != null);
        }
        if (!authSuccess) { Debug.LogError("[TPS][Auth] Dev authenticatie volledig mislukt: " + authResponse); yield break; }
        // 4. Haal het profiel op om playerId te krijgen
        bool profileSuccess = false; string profileResponse = null;
        networkManager.GetUserProfile((success, response) => { profileSuccess = success; profileResponse = response; });
        yield return new WaitUntil(() => profileSuccess || profileResponse != null);
        if (!profileSuccess) { Debug.LogError("[TPS][Auth] Profiel ophalen mislukt: " + profileResponse); yield break; }
        string playerId = null;
        try {
            // The profile is expected to contain {"player": {"id": ...}}. A parse error is logged
            // and falls through to the empty-id check.
            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(profileResponse);
            if (json != null && json.ContainsKey("player")) {
                var playerObj = json["player"] as Newtonsoft.Json.Linq.JObject; if (playerObj != null && playerObj["id"] != null) { playerId = playerObj["id"].ToString(); }
            }
        } catch (Exception ex) { Debug.LogError("[TPS][Auth] Fout bij parsen playerId: " + ex.Message); }
        if (string.IsNullOrEmpty(playerId)) { Debug.LogError("[TPS][Auth] Geen playerId gevonden in profiel!"); yield break; }
        // The local playerId shadows the field, so the field is set explicitly here.
        this.playerId = playerId;
        // 5. Haal de volledige speler op
        bool playerSuccess = false; string playerResponse = null;
        networkManager.GetPlayerById(playerId, (success, response) => { playerSuccess = success; playerResponse = response; });
        yield return new WaitUntil(() => playerSuccess || playerResponse != null);
        if (!playerSuccess) { Debug.LogError("[TPS][Auth] Speler ophalen mislukt: " + playerResponse); yield break; }
        Debug.Log("[TPS][Auth] Dev gebruiker en speler klaar: " + playerId);
        // Marking the player registered here enables position and attribute sync without a
        // RegisterPlayer call, because the player already exists on the server.
        isPlayerRegistered = true;
    }
    private void Update() {
        // Camera input eerst verwerken
        HandleCameraInput();
        
        // Game UI inputs verwerken
        HandleGameInputs();
        
        // Movement verwerken
        GroundCheck();
        HandleMovement();
        HandleJump();
        // Gravity is applied after the jump so a new jump velocity moves the controller in the
        // same frame.
        ApplyGravity();
        
        // Netwerk synchronisatie afhandelen
        if (Time.time - lastPositionSyncTime > positionSyncInterval)
        {
            SyncPositionWithServer();
            lastPositionSyncTime = Time.time;
        }
        
        if (Time.time - lastAttributeSyncTime > attributeSyncInterval)
        {
            SyncAttributesWithServer();
            lastAttributeSyncTime = Time.time;
        }
    }

    private void LateUpdate() {
        // Camera update na Update() voor betere synchronisatie met movement
        UpdateCamera();
    }
    
    /// <summary>
    /// Interne functie om spelersregistratie te doen bij de server
    /// </summary>
    private void RegisterPlayerWithServer()
    {
        if (networkManager == null) {
            Debug.LogError("[TPS] NetworkManager niet gevonden! Lokale modus actief.");
            Respawn(); // Fallback naar lokale spawn
            return;
        }
        // This guard prevents a second registration when an auth flow already marked the player
        // present.
        if (isPlayerRegistered) { return; }
        AttemptPlayerRegisterWithRetry();
    }

    /// <summary>
    /// Voert de player register API call uit en probeert (1x) user creation te triggeren bij 'Gebruiker niet gevonden'.
    /// </summary>
    private void AttemptPlayerRegisterWithRetry()
    {
        networkManager.RegisterPlayer(
            playerId,
            transform.position,
            transform.eulerAngles,
            healthComponent.CurrentHealth,
            factionId,
            username,
            (success, response) =>
            {
                if (success)
                {
                    Debug.Log("[TPS] Speler succesvol geregistreerd bij server.");
                    isPlayerRegistered = true;
                    // The faction is set locally only after the server accepted the player.
                    FactionManager.SetFaction(playerId, factionId);
                }
                else
                {
                    Debug.LogError("[TPS] Fout bij registreren bij server (na auth): " + response);
                    // Fallback: als backend aangeeft dat gebruiker niet bestaat in DB, probeer een keer expliciet user aan te maken/auth te verversen
                    if (!hasRetriedPlayerRegister && response != null && response.Contains("Gebruiker niet gevonden")) {
                        // The flag is set before retrying, so a second "not found" failure does
                        // not start another retry.
                        hasRetriedPlayerRegister = true;
                        Debug.LogWarning("[TPS] Backend meldt 'Gebruiker niet gevonden' – probeer user re-sync (me + herlogin) en retry.");
                        StartCoroutine(RetryUserCreationThenPlayerRegister());
                    }
                }
            }
        );
    }

    /// <summary>
    /// Probeer een /auth/me te forceren en bij falen registreren + login. Daarna retry van RegisterPlayer.
    /// Wordt maar 1 keer uitgevoerd (hasRetriedPlayerRegister).
    /// </summary>
    private IEnumerator RetryUserCreationThenPlayerRegister()
    {
        if (NetworkManager.Instance == null) { yield break; }
        // Gebruik dezelfde dev user strategie als EnsureAuthThenRegisterPlayer
        string devUser = !string.IsNullOrWhiteSpace(devOverrideUsername) ? devOverrideUsername.Trim() : ("dev_" + SystemInfo.deviceUniqueIdentifier).Replace('-', '_');
        if (devUser.Length > 24) { devUser = devUser.Substring(0, 24); }
        // An empty devPassword falls back to the built-in default.
        string devPass = string.IsNullOrEmpty(devPassword) ? "DevPass!123" : devPassword;
        string devEmail = !string.IsNullOrWhiteSpace(devOverrideEmail) ? devOverrideEmail.Trim() : (devUser + "@guest.local");

        bool meDone = false; bool meSuccess = false;
        SkaffaCityNetworkManager.Instance.GetUserProfile((ok, resp) => { meSuccess = ok; meDone = true; });
        // This waits for the callback regardless of its outcome, unlike the WaitUntil checks in
        // PureJwtAuthAndSyncFlow.
        while (!meDone) { yield return null; }
        if (!meSuccess) {
            bool regDone = false; bool regSuccess = false;
            SkaffaCityNetworkManager.Instance.Register(devUser, devEmail, devPass, (ok, resp) => { regSuccess = ok; regDone = true; });
            while (!regDone) { yield return null; }
            if (regSuccess) {
                bool loginDone = false; bool loginOk = false;
                SkaffaCityNetworkManager.Instance.Login(devUser, devPass, (ok, resp) => { loginOk = ok; loginDone = true; });
                while (!loginDone) { yield return null; }
            }
        }
        // This runs whether or not re-authentication succeeded. Because the retry flag is already
        // set, any failure now only logs.
        AttemptPlayerRegisterWithRetry();
    }
    
    /// <summary>
    /// Zorgt dat er guaranteed een geldige auth JWT is voordat we registreren
    /// </summary>
    private IEnumerator EnsureAuthThenRegisterPlayer()
    {
        // Kleine wachttijd om base NetworkManager te laten starten
        yield return null;
        NetworkManager nm = NetworkManager.Instance;
        if (nm == null) { Debug.LogError("[TPS] Base NetworkManager niet gevonden"); yield break; }
        if (!string.IsNullOrEmpty(nm.GetAuthToken())) {
            // Player ID check uitvoeren (bestaat speler im backend?)
            string pid = SkaffaCityNetworkManager.Instance.GetCurrentPlayerId();
            if (!string.IsNullOrEmpty(pid)) {
                playerId = pid;
                bool checkDone = false; bool exists = false;
                SkaffaCityNetworkManager.Instance.GetPlayerById(playerId, (ok, resp) => { exists = ok; checkDone = true; });
                while (!checkDone) { yield return null; }
                if (exists) {
                    isPlayerRegistered = true;
                    Debug.Log($"[TPS] Player al aanwezig op server (id={playerId}), registratie overgeslagen.");
                    yield break;
                }
            }
            // This path is reached when there is no current player id, or when the server has no
            // player for it.
            RegisterPlayerWithServer();
            yield break;
        }
        // Dev auto auth indien enabled
        string devUser = !string.IsNullOrWhiteSpace(devOverrideUsername) ? devOverrideUsername.Trim() : ("dev_" + SystemInfo.deviceUniqueIdentifier).Replace('-', '_');
        if (devUser.Length > 24) { devUser = devUser.Substring(0, 24); }
        string devPass = string.IsNullOrEmpty(devPassword) ? "DevPass!123" : devPassword;
        string devEmail = !string.IsNullOrWhiteSpace(devOverrideEmail) ? devOverrideEmail.Trim() : (devUser + "@guest.local");
        // This flow tries login first and registers only if login fails, the reverse order of
        // PureJwtAuthAndSyncFlow.
        bool loginFinished = false; bool loginSuccess = false;
        SkaffaCityNetworkManager.Instance.Login(devUser, devPass, (success, response) => {
            loginSuccess = success; loginFinished = true;
            if (!success) {
                Debug.LogWarning($"[TPS][Auth] Login mislukt, probeer auto-registratie: {response}");
            } else {
                Debug.Log("[TPS][Auth] Login geslaagd voor dev user");
            }
        });
        while (!loginFinished) { yield return null; }
        if (!loginSuccess) {
            bool registerFinished = false; bool registerSuccess = false;
            SkaffaCityNetworkManager.Instance.Register(devUser, devEmail, devPass, (success, response) => {
                registerSuccess = success; registerFinished = true;
                if (success) Debug.Log("[TPS][Auth] Dev gebruiker aangemaakt"); else Debug.LogError($"[TPS][Auth] Dev registratie mislukt: {response}");
            });
            while (!registerFinished) { yield return null; }
            if (registerSuccess) {
                // Opnieuw inloggen na succesvolle registratie
                loginFinished = false; loginSuccess = false;
                SkaffaCityNetworkManager.Instance.Login(devUser, devPass, (success, response) => { loginSuccess = success; loginFinished = true; });
                while (!loginFinished) { yield return null; }
            }
        }
        if (!loginSuccess) {
            Debug.LogError("[TPS][Auth] Kan geen auth token verkrijgen; speler registratie wordt overgeslagen.");
            yield break;
        }
        // Direct na succesvolle login kun je /user/me al opvragen (hydrate user state)
        bool profileDone = false; bool profileOk = false;
        SkaffaCityNetworkManager.Instance.GetUserProfile((ok, resp) => { profileOk = ok; profileDone = true; });
        while (!profileDone) { yield return null; }
        // The outcome of this re-registration and login is not checked; the flow continues to the
        // player-id lookup either way.
        if (!profileOk) {
            // Als dit faalt kan user ontbreken in DB; forceer af/herregistratie en opnieuw inloggen
            Debug.LogWarning("[TPS][Auth] /auth/me faalt direct na login; probeer user re-registratie en herlogin.");
            // Registreer altijd (POST /user/register) en login opnieuw
            bool regDone = false; bool regOk = false;
            SkaffaCityNetworkManager.Instance.Register(devUser, devEmail, devPass, (ok, resp) => { regOk = ok; regDone = true; });
            while (!regDone) { yield return null; }
            if (regOk) {
                bool loginDone2 = false; bool loginOk2 = false;
                SkaffaCityNetworkManager.Instance.Login(devUser, devPass, (ok, resp) => { loginOk2 = ok; loginDone2 = true; });
                while (!loginDone2) { yield return null; }
            }
        }
        // Speler ID – in backend is Player.ID == user.id
        string currentPid = SkaffaCityNetworkManager.Instance.GetCurrentPlayerId();
        if (!string.IsNullOrEmpty(currentPid)) {
            playerId = currentPid;
            bool check2Done = false; bool exists2 = false;
            SkaffaCityNetworkManager.Instance.GetPlayerById(playerId, (ok, resp) => { exists2 = ok; check2Done = true; });
            while (!check2Done) { yield return null; }
            if (exists2) {
                isPlayerRegistered = true;
                Debug.Log($"[TPS] Player bestond al na login (id={playerId}), registratie overgeslagen.");
                yield break;
            }
        }
        RegisterPlayerWithServer();
    }
    
    /// <summary>
    /// Synchroniseer de positie van de speler met de server
    /// </summary>
    private void SyncPositionWithServer()
    {
        if (networkManager == null || !isPlayerRegistered) return;
        
        networkManager.UpdatePlayerPosition(
            playerId, 
            transform.position,
            transform.eulerAngles,
            null);
    }
    
    /// <summary>
    /// Synchroniseer spelerattributen met de server
    /// </summary>
    private void SyncAttributesWithServer()
    {
        if (networkManager == null || !isPlayerRegistered) return;
        
        networkManager.UpdatePlayerAttributes(playerId, healthComponent.CurrentHealth, factionId, null);
    }

    private void UpdateCamera() {
        // isAiming is updated here in LateUpdate, so HandleCameraInput in the next Update picks
        // sensitivity from the previous frame's aim state.
        if (mainCamera == null || cameraTarget == null) return;
        
        // Aiming input verwerken
        if (enableAiming)
            isAiming = Input.GetMouseButton(1); // Right mouse button
        else
            isAiming = false;
        
        // Update camera effects (recoil, shake, lean)
        UpdateCameraEffects();
        
        // Bereken gewenste positie
        Vector3 desiredPos = ComputeDesiredCameraPosition();
        
        // Collision-avoidance: haal camera bij obstakels
        Vector3 resolvedPos = ResolveCameraCollision(desiredPos);
        
        // Apply smoothing voor positie vanuit volger-perspectief
        float smoothValue = isAiming ? aimPositionSmooth : positionSmooth;
        // Shake is added after damping, so the shaken position is written back and becomes the
        // next frame's SmoothDamp start point. The smoothing value is a smooth time in seconds,
        // not a lerp factor.
        mainCamera.transform.position = Vector3.SmoothDamp(
            mainCamera.transform.position,
            resolvedPos,
            ref cameraVelocity,
            smoothValue
        ) + currentShake;
        
        // Bereken camera rotatie met effects (recoil, lean)
        Quaternion desiredRot = Quaternion.Euler(
            pitch - currentRecoil, // Recoil adds upward camera movement
            yaw,
            currentLean
        );
        
        // Slerp voor smooth rotatie
        mainCamera.transform.rotation = Quaternion.Slerp(
            mainCamera.transform.rotation,
            desiredRot,
            1f - Mathf.Pow(1f - rotationSmooth, Time.unscaledDeltaTime * 60f)
        );
    }
    
    /// <summary>
    /// Update camera effects zoals recoil, shake en lean
    /// </summary>
    private void UpdateCameraEffects()
    {
        // Recoil decay
        currentRecoil = Mathf.MoveTowards(currentRecoil, 0f, recoilRecoverySpeed * Time.deltaTime);
        
        // Shake decay
        shakeIntensity = Mathf.MoveTowards(shakeIntensity, 0f, shakeDecaySpeed * Time.deltaTime);
        if (shakeIntensity > 0f)
        {
            // A fresh random offset within ±intensity is picked per axis every frame.
            currentShake = new Vector3(
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity),
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity),
                UnityEngine.Random.Range(-shakeIntensity, shakeIntensity)
            );
        }
        else
        {
            currentShake = Vector3.zero;
        }
        
        // Lean smooth interpolatie
        currentLean = Mathf.MoveTowards(currentLean, targetLean, leanSpeed * Time.deltaTime);
    }
    
    /// <summary>
    /// Bereken ideale camera positie met offset/aim mode
    /// </summary>
    private Vector3 ComputeDesiredCameraPosition()
    {
        Quaternion camRot = Quaternion.Euler(pitch, yaw, 0f);
        
        // Kies offset op basis van aim mode
        Vector3 offset = (isAiming && enableAiming) ? aimOffset : followOffset;
        // The offset is rotated by both pitch and yaw, so the camera orbits the target. With zero
        // rotation, followOffset (0,2,-4) places it 2 up and 4 behind.
        Vector3 rotatedOffset = camRot * offset;
        
        // Camera target positie
        Vector3 desiredPos = cameraTarget.position + rotatedOffset;
        
        // Optioneel: crosshair offset als aiming
        if (isAiming && enableAiming && crosshairOffset != Vector3.zero)
        {
            // The crosshair offset is added on top of aimOffset. With zero rotation,
            // (0.5,1.7,-2.2) plus (0.5,0,0) places the camera at target + (1,1.7,-2.2).
            desiredPos += camRot * crosshairOffset;
        }
        
        return desiredPos;
    }
    
    /// <summary>
    /// Collision-avoidance: sphere-cast van target naar camera, zorg dat camera niet door obstakel gaat
    /// </summary>
    private Vector3 ResolveCameraCollision(Vector3 desiredPos)
    {
        if (!enableCollision || mainCamera == null || cameraTarget == null)
            return desiredPos;
        
        // Raycast richting: van target naar desired pos
        Vector3 direction = desiredPos - cameraTarget.position;
        float distance = direction.magnitude;
        
        // This guard prevents dividing by zero when the offset is zero.
        if (distance < 0.001f)
            return desiredPos;
        
        direction /= distance; // normalize
        
        // Sphere-cast: check voor obstakels tussen target en desired positie
        Vector3 rayOrigin = cameraTarget.position + Vector3.up * OBSTACLE_CHECK_DISTANCE;
        
        if (Physics.SphereCast(rayOrigin, collisionRadius, direction, out RaycastHit hit, distance, collisionMask, QueryTriggerInteraction.Ignore))
        {
            // Obstakel gedetecteerd: positioneer camera dicht bij obstakel
            float hitDistance = Mathf.Max(hit.distance - collisionRadius, minDistance);
            return rayOrigin + direction * hitDistance;
        }
        
        return desiredPos;
    }
    
    /// <summary>
    /// Publieke eventhandler voor recoil (aanroepen bij schieten, explosions, etc.)
    /// </summary>
    public void ApplyRecoil()
    {
        // Each call adds recoilAmount·maxRecoilAngle, capped at maxRecoilAngle. With 0.5 and 2°,
        // two shots reach the 2° cap, and at 5°/s it recovers in 0.4 s.
        currentRecoil += recoilAmount * maxRecoilAngle;
        currentRecoil = Mathf.Min(currentRecoil, maxRecoilAngle);
    }
    
    /// <summary>
    /// Publieke eventhandler voor camera shake
    /// </summary>
    public void ApplyShake(float intensity)
    {
        // A new shake replaces the current intensity instead of adding to it, and is capped at
        // maxShakeIntensity. A 0.5 shake at decay speed 3 fades out in about 0.17 s.
        shakeIntensity = Mathf.Min(intensity, maxShakeIntensity);
    }
    
    /// <summary>
    /// Publieke eventhandler voor lean (side-step aiming)
    /// </summary>
    public void SetLean(float direction) // -1 voor links, 1 voor rechts
    {
        // direction is not clamped here, so values beyond ±1 exceed maxLeanAngle. currentLean
        // approaches the target at leanSpeed degrees per second, so a full 15° lean at 5°/s takes
        // 3 s.
        leanAngle = direction * maxLeanAngle;
        targetLean = leanAngle;
    }

    /// <summary>
    /// Roteer de camera oorspronkelijke draaiin bewegingen.
    /// </summary>
    private void HandleCameraInput() {
        float mouseX = Input.GetAxis("Mouse X");
        float mouseY = Input.GetAxis("Mouse Y");
        
        // Gebruik aim sensitivity indien aiming mode actief is
        float sensitivity = (isAiming && enableAiming) ? aimSensitivity : mouseSensitivity;
        mouseX *= sensitivity;
        mouseY *= sensitivity;
        
        yaw += mouseX;
        pitch -= mouseY;
        pitch = Mathf.Clamp(pitch, minPitch, maxPitch);
    }
    
    /// <summary>
    /// Verwerk game UI input keys (PELDERA+, Skaffa, etc.)
    /// </summary>
    private void HandleGameInputs() {
        // M key - Open Lumoverse+ Mining UI
        if (Input.GetKeyDown(KeyCode.M) && MiningManager.Instance != null) {
            MiningManager.Instance.ShowMiningUI();
        }
        
        // B key - Open Skaffa Shop
        if (Input.GetKeyDown(KeyCode.B) && ShopManager.Instance != null) {
            ShopManager.Instance.ShowShopUI();
        }
        
        // F key - Open Faction War UI
        if (Input.GetKeyDown(KeyCode.F) && FactionWarManager.Instance != null) {
            FactionWarManager.Instance.ShowFactionUI();
        }
        
        // T key - Open Territory Map
        if (Input.GetKeyDown(KeyCode.T) && FactionWarManager.Instance != null) {
            FactionWarManager.Instance.ShowTerritoryMapUI();
        }
        
        // C key - Claim Territory (if in faction)
        if (Input.GetKeyDown(KeyCode.C) && FactionWarManager.Instance != null && FactionWarManager.Instance.IsInFaction) {
            FactionWarManager.Instance.ClaimTerritory(transform.position);
        }
        
        // Enter key - Complete Mining Session
        if (Input.GetKeyDown(KeyCode.Return) && MiningManager.Instance != null && MiningManager.Instance.HasActiveSession) {
            MiningManager.Instance.CompleteMining();
        }
        
        // Esc key - Close all UIs
        if (Input.GetKeyDown(KeyCode.Escape)) {
            CloseAllGameUIs();
        }
    }
    
    /// <summary>
    /// Sluit alle game UIs
    /// </summary>
    private void CloseAllGameUIs() {
        if (MiningManager.Instance != null)
            MiningManager.Instance.HideMiningUI();
        
        if (ShopManager.Instance != null)
            ShopManager.Instance.HideShopUI();
        
        if (FactionWarManager.Instance != null) {
            FactionWarManager.Instance.HideFactionUI();
            FactionWarManager.Instance.HideTerritoryMapUI();
        }
    }

    /// <summary>
    /// Controleer of we op de grond staan (volgens de CharacterController; een sphere cast over alle lagen raakt ook de eigen collider).
    /// </summary>
    private void GroundCheck() {
        // controller.isGrounded reflects the most recent Move call. Within a frame that is the
        // gravity Move in ApplyGravity, which is why GroundCheck runs before HandleMovement,
        // HandleJump and ApplyGravity.
        isGrounded = controller.isGrounded;
        if (isGrounded && velocity.y < 0f) {
            // A small constant downward speed keeps the controller touching the ground, so
            // isGrounded stays true on the next frame instead of flickering.
            velocity.y = -2f; // Kleine aanzet om grond vast te houden
        }
    }

    /// <summary>
    /// Verwerk horizontbeveging met directional detection.
    /// </summary>
    private void HandleMovement() {
        float horizontal = Input.GetAxisRaw("Horizontal");
        float vertical = Input.GetAxisRaw("Vertical");
        // Normalising keeps diagonal input from being faster. After this the magnitude is 0 or 1,
        // so the threshold below only filters out no input.
        Vector3 input = new Vector3(horizontal, 0f, vertical).normalized;
        if (input.magnitude < 0.1f) {
            return;
        }
        // The input angle is added to the camera yaw, so movement is camera-relative. For example,
        // input (1,0,0) gives Atan2 = 90°, and with camera yaw 30° the target angle is 120°. The
        // body turns smoothly, but it moves along the target angle immediately.
        float targetAngle = Mathf.Atan2(input.x, input.z) * Mathf.Rad2Deg + Camera.main.transform.eulerAngles.y;
        float angle = Mathf.SmoothDampAngle(transform.eulerAngles.y, targetAngle, ref turnSmoothVelocity, turnSmoothTime);
        transform.rotation = Quaternion.Euler(0f, angle, 0f);
        Vector3 moveDir = Quaternion.Euler(0f, targetAngle, 0f) * Vector3.forward;
        float speed = Input.GetKey(KeyCode.LeftShift) ? runSpeed : walkSpeed;
        
        // Check voor obstakels met capsule cast
        if (IsObstructed(moveDir, speed * Time.deltaTime)) {
            // A blocked path cancels the whole horizontal step for this frame. The character has
            // already turned toward the input.
            return;
        }
        controller.Move(moveDir.normalized * speed * Time.deltaTime);
    }
    
    /// <summary>
    /// Check of het pad is geblokkeerd door obstakels (capsule cast)
    /// </summary>
    private bool IsObstructed(Vector3 direction, float distance) {
        // CapsuleCast takes the centres of the two end spheres, not the capsule's tips. With
        // height 2, radius 0.5 and center (0,1,0), they sit 0.5 and 1.5 above the feet.
        Vector3 capsuleBottom = transform.position + controller.center - Vector3.up * (controller.height / 2f - controller.radius);
        Vector3 capsuleTop = capsuleBottom + Vector3.up * (controller.height - 2 * controller.radius);
        
        // The cast reaches one step plus a 0.2 margin. Only colliders tagged Environment block
        // movement; any other hit lets the move through.
        if (Physics.CapsuleCast(capsuleBottom, capsuleTop, controller.radius, direction, out RaycastHit hit, distance + OBSTACLE_CHECK_DISTANCE, ~0, QueryTriggerInteraction.Ignore)) {
            // Check of het object een environment object is
            if (hit.collider.CompareTag(ENVIRONMENT_TAG)) {
                return true;
            }
        }
        
        return false;
    }

    /// <summary>
    /// Verwerk jumping capabiliteit.
    /// </summary>
    private void HandleJump() {
        if (Input.GetButtonDown("Jump") && isGrounded && !IsInSafeZone()) {
            // v = sqrt(2·|g|·h) gives an apex of jumpHeight. With 1.6 and -9.81 this is
            // sqrt(31.39) ≈ 5.6 m/s. gravity must be negative, or the square root gets a negative
            // argument.
            velocity.y = Mathf.Sqrt(jumpHeight * -2f * gravity);
        }
    }

    /// <summary>
    /// Pas gravity toe op de speler-beweging.
    /// </summary>
    private void ApplyGravity() {
        velocity.y += gravity * Time.deltaTime;
        controller.Move(velocity * Time.deltaTime);
    }

    /// <summary>
    /// Controleer of de speler in een safe-zone is via sphere cast.
    /// </summary>
    public bool IsInSafeZone() {
        // Collide includes trigger volumes, so trigger-only safe zones count. With an empty
        // safeZoneMask this is always false.
        return Physics.CheckSphere(transform.position, safeZoneCheckRadius, safeZoneMask, QueryTriggerInteraction.Collide);
    }

    /// <summary>
    /// Ontvang schade met factieregels integratie.
    /// </summary>
    public void ReceiveDamage(int dmg, string attackerId) {
        // The safe-zone check comes before the faction check; a protected player takes no damage
        // even from enemies.
        if (IsInSafeZone()) {
            return; // Safe-zone beschermt de speler
        }
        
        // Check factieregels via FactionManager
        if (!FactionManager.AreEnemies(playerId, attackerId)) {
            return; // Niet vijandig, geen schade
        }
        
        healthComponent.TakeDamage(dmg, attackerId);
    }

    /// <summary>
    /// Verwerk de dood van de speler, deel beloning uit aan aanvaller.
    /// </summary>
    public void OnDeath(string killerId) {
        // Update territorium kill tracking indien aanvaller in territorium was
        if (!string.IsNullOrEmpty(killerId) && FactionWarManager.Instance != null) {
            int victimIdInt = GetPlayerIdFromString(playerId);
            // A result of 0 means no usable id, and the kill is not registered.
            if (victimIdInt > 0) {
                FactionWarManager.Instance.RegisterKill(victimIdInt, "combat");
            }
        }
        
        // Bereken beloning (tussen 50-100 SKAFF)
        if (networkManager != null && !string.IsNullOrEmpty(killerId)) {
            // Beloning via server (vereist server-side validatie)
            networkManager.ReceiveReward(killerId, UnityEngine.Random.Range(50, 101), "player_kill", null);
        } else if (!string.IsNullOrEmpty(killerId)) {
            // Fallback - lokale beloning via Lumoverse
            int rewardAmount = UnityEngine.Random.Range(50, 101);
            EconomyManager.AddSKAFF(killerId, rewardAmount);
        }
        
        // Apply death penalty - percentage van SKAFF balance
        if (networkManager != null) {
            networkManager.GetBalance((success, response) => {
                if (success) {
                    try {
                        var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
                        if (json != null && json.ContainsKey("balance")) {
                            int balance = Convert.ToInt32(json["balance"]);
                            // The penalty rounds up: a balance of 95 at 10% gives 9.5, which
                            // becomes 10. A zero balance gives 0.
                            int penalty = Mathf.CeilToInt(balance * deathPenaltyPercent / 100f);
                            networkManager.TransferSkaff("system", penalty, "death_penalty", (s, r) => {
                                if (s)
                                    Debug.Log($"[TPS] Death penalty applied: {penalty} SKAFF");
                                else
                                    Debug.LogError($"[TPS] Failed to apply death penalty: {r}");
                            });
                        }
                    } catch (Exception ex) {
                        Debug.LogError($"[TPS] Error parsing balance: {ex.Message}");
                        // Fallback to local
                        if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null) {
                            PelderaMonoBehaviour.Instance.StartCoroutine(DatabaseManager.Instance.GetOrCreateProfile(playerId,
                                (profile) => {
                                    int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                                    EconomyManager.SubtractSKAFF(playerId, penalty);
                                },
                                (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}")
                            ));
                        }
                    }
                } else {
                    Debug.LogError($"[TPS] Failed to get balance: {response}");
                    // Fallback to local
                    if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null) {
                        PelderaMonoBehaviour.Instance.StartCoroutine(DatabaseManager.Instance.GetOrCreateProfile(playerId,
                            (profile) => {
                                int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                                EconomyManager.SubtractSKAFF(playerId, penalty);
                            },
                            (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}")
                        ));
                    }
                }
            });
        } else if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null) {
            PelderaMonoBehaviour.Instance.StartCoroutine(DatabaseManager.Instance.GetOrCreateProfile(playerId,
                (profile) => {
                    int penalty = Mathf.CeilToInt(profile.skaff * deathPenaltyPercent / 100f);
                    EconomyManager.SubtractSKAFF(playerId, penalty);
                },
                (err) => Debug.LogError($"[TPS] Penalty GetProfile error: {err}")
            ));
        }
        
        // Respawn de speler op een random spawn point
        Respawn();
    }

    /// <summary>
    /// Respawn de speler op een van de spawn points.
    /// </summary>
    private void Respawn() {
        // With no spawn points, the player is neither moved nor healed.
        if (spawnPoints == null || spawnPoints.Length == 0) {
            Debug.LogError("[Respawn] Geen spawn-punten ingesteld!");
            return;
        }
        // The int Range excludes the upper bound, so every index in the array is valid.
        Transform chosen = spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)];
        transform.position = chosen.position;
        // Clearing velocity stops fall speed from carrying over into the new spawn.
        velocity = Vector3.zero;
        
        // Reset health
        if (healthComponent != null)
            healthComponent.ResetHealth();
        
        // Sync position to server na respawn
        if (networkManager != null && isPlayerRegistered)
        {
            SyncPositionWithServer();
            SyncAttributesWithServer(); // Sync health reset
        }
        
        // Reset daily oven cooldown at respawn
        DailyOvenReset();
    }

    /// <summary>
    /// Reset de dagelijkse oven cooldown bij respawn.
    /// </summary>
    private void DailyOvenReset() {
        // Update lastOvenReset timestamp in profile
        if (PelderaMonoBehaviour.Instance != null && DatabaseManager.Instance != null) {
            // The "o" format produces an ISO 8601 round-trip UTC timestamp.
            string timestamp = DateTime.UtcNow.ToString("o");
            PelderaMonoBehaviour.Instance.StartCoroutine(DatabaseManager.Instance.UpdateLastOvenReset(playerId, timestamp,
                () => Debug.Log("[Oven] Reset timestamp stored"),
                (err) => Debug.LogError($"[Oven] Reset error: {err}")
            ));
        }
    }

    void OnTriggerEnter(Collider other) {
        // Automatisch oppakken van items
        var item = other.GetComponent<Item>();
        if (item != null) {
            var invPlayer = GetComponent<Inventory>();
            // The item is destroyed only when the inventory accepted it, so items that do not fit
            // stay in the world.
            if (invPlayer != null && invPlayer.AddItem(item)) {
                Destroy(other.gameObject);
            }
        }
    }
    
    /// <summary>
    /// Optional debug helper: teken safe zone sphere in editor.
    /// </summary>
    void OnDrawGizmosSelected() {
        Gizmos.color = Color.cyan;
        // This draws the same radius used by IsInSafeZone.
        Gizmos.DrawWireSphere(transform.position, safeZoneCheckRadius);
    }
    
    // ========================================================
    // PUBLIC API FOR EXTERNAL SCRIPTS
    // ========================================================
    
    /// <summary>
    /// Check of speler momenteel aiming is (voor HUD crosshair, etc.)
    /// </summary>
    public bool IsAiming() => isAiming;
    
    /// <summary>
    /// Krijg speler ID (voor shop integratie etc.)
    /// </summary>
    public string GetPlayerId() => playerId;
    
    /// <summary>
    /// Krijg factie ID
    /// </summary>
    public int GetFactionId() => factionId;
    
    /// <summary>
    /// Wijzig factie ID en sync naar server
    /// </summary>
    public void SetFactionId(int newFactionId) {
        factionId = newFactionId;
        
        // Update FactionManager
        FactionManager.SetFaction(playerId, factionId);
        
        // Sync naar server
        if (networkManager != null && isPlayerRegistered)
        {
            networkManager.JoinFaction(playerId, factionId, (success, response) =>
            {
                if (success)
                {
                    Debug.Log($"[TPS] Factie bijgewerkt op server: {factionId}");
                }
                else
                {
                    Debug.LogError($"[TPS] Fout bij bijwerken factie op server: {response}");
                }
            });
        }
    }
    
    /// <summary>
    /// Converteer player ID string naar int (voor FactionWarManager)
    /// </summary>
    private int GetPlayerIdFromString(string playerIdStr) {
        if (string.IsNullOrEmpty(playerIdStr))
            return 0;
        
        // Probeer als int
        if (int.TryParse(playerIdStr, out int id))
            return id;
        
        // Fallback: hash
        return Mathf.Abs(playerIdStr.GetHashCode()) % 100000;
    }
}
