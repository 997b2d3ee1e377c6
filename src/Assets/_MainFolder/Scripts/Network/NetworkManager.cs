/*
 * Keeps one persistent component that talks to a game server over HTTP(S) through UnityWebRequest
 * coroutines. On Start it probes a health URL, optionally tries a plain-HTTP loopback fallback,
 * retries after a delay, and stores the scheme, host and port that answered. Get, Post, Put and
 * Delete wrap calls in NetworkRequest objects, and a single coroutine drains them in FIFO order,
 * one at a time. Before sending, each request reruns the connectivity test if the manager is not
 * marked connected. A successful response from an endpoint containing "/login" or "/auth" can
 * supply a bearer token, which is attached to later requests and raises OnAuthenticationSuccess.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Handles all communication with the game server
/// </summary>
public class NetworkManager : MonoBehaviour
{
    #region Singleton
    
    private static NetworkManager _instance;
    public static NetworkManager Instance
    {
        get
        {
            // Lookup order is the cached field, then any NetworkManager already in a loaded scene,
            // and only then a new GameObject. Code that reads Instance before any Awake still ends
            // up with one component.
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkManager>();
                
                if (_instance == null)
                {
                    // Awake runs inside AddComponent on this new active object, so it registers
                    // itself and is marked DontDestroyOnLoad before the assignment below repeats
                    // it.
                    GameObject go = new GameObject("NetworkManager");
                    _instance = go.AddComponent<NetworkManager>();
                }
            }
            
            return _instance;
        }
    }
    
    private void Awake()
    {
        // The first component to wake becomes the singleton and survives scene loads. A later
        // duplicate destroys its whole GameObject, not only this component, and returns before
        // logging.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }
        
        LogMessage("NetworkManager geïnitialiseerd");
    }
    
    #endregion
    
    #region Server Settings
    
    [Header("Server Settings")]
    [Tooltip("Het hoofddomein of IP-adres van de server")]
    public string serverAddress = "https://localhost"; // Gebruik HTTPS standaard
    
    [Tooltip("De poort waarop de server luistert")]
    public int serverPort = 8443; // Gebruik HTTPS poort
    
    [Tooltip("API pad prefix, bijvoorbeeld '/api/v1'")]
    public string apiPrefix = "/api/v1";
    
    /// <summary>
    /// Not serialized, so the token lives only in memory. It changes through SetAuthToken or a
    /// login/auth response, and while it is empty no Authorization header is sent.
    /// </summary>
    [Tooltip("Authentication token voor beveiligde endpoints")]
    private string authToken = "";
    
    /// <summary>
    /// Rounded to whole seconds for UnityWebRequest.timeout: 10f becomes 10, 2.6f becomes 3, and
    /// anything below 0.5f becomes 0, which UnityWebRequest treats as no timeout.
    /// </summary>
    [Tooltip("Timeout voor netwerkverzoeken in seconden")]
    public float requestTimeout = 10f;
    
    [Tooltip("Sta insecure HTTP verbindingen toe voor development (alleen localhost)")]
    public bool allowInsecureConnections = true; // Voor development met HTTPS
    
    [Tooltip("Automatisch terugvallen naar HTTP als HTTPS faalt (alleen localhost)")]
    public bool fallbackToHTTP = true;

    [Tooltip("Health endpoint pad (zonder apiPrefix tenzij healthUnderApiPrefix true is)")]
    public string healthEndpoint = "/health";

    /// <summary>
    /// With apiPrefix "/api/v1" and healthEndpoint "/health", the probe path is "/api/v1/health"
    /// when this is true and "/health" when false.
    /// </summary>
    [Tooltip("Voeg apiPrefix toe vóór healthEndpoint bij connectivity test")]
    public bool healthUnderApiPrefix = false;

    /// <summary>
    /// Read only by TestConnection; ProcessRequest applies its own 200–399 check regardless of this
    /// flag.
    /// </summary>
    [Tooltip("Behandel 2xx-3xx HTTP status codes (ook bij ProtocolError zoals 301) als succesvolle connectiviteit")]
    public bool treatHttpStatus200to399AsSuccess = true;
    
    #endregion
    
    #region Connection Settings
    
    [Header("Connection Settings")]
    [Tooltip("Automatisch opnieuw verbinden als de verbinding verbroken wordt")]
    public bool autoReconnect = true;
    
    /// <summary>
    /// Counts retries after a failed round. With 5 attempts and a 3 second delay, one
    /// TestConnection call runs at most 6 rounds with 15 seconds of waiting plus request timeouts.
    /// </summary>
    [Tooltip("Aantal pogingen om opnieuw te verbinden voordat er opgegeven wordt")]
    public int reconnectAttempts = 5;
    
    [Tooltip("Wachttijd tussen pogingen om opnieuw te verbinden (in seconden)")]
    public float reconnectDelay = 3f;
    
    // Huidige aantal reconnect pogingen
    private int currentReconnectAttempts = 0;
    
    // Is momenteel verbonden met de server
    private bool isConnected = false;
    
    // Wordt de verzoekwachtrij momenteel verwerkt
    private bool isProcessingQueue = false;
    
    // Loopt er momenteel een verbindingstest
    private bool isTestingConnection = false;
    
    /// <summary>
    /// Drained front to back by ProcessRequestQueue; requests added while it runs are picked up by
    /// the same loop.
    /// </summary>
    private Queue<NetworkRequest> requestQueue = new Queue<NetworkRequest>();
    
    #endregion
    
    #region Events
    
    /// <summary>
    /// Static, so handlers stay subscribed regardless of which instance raises it. It fires only
    /// when a login/auth response contains a "token" key.
    /// </summary>
    public static event Action OnAuthenticationSuccess;
    
    #endregion
    
    #region Debug Settings
    
    [Header("Debugging")]
    [Tooltip("Toon debug logs voor alle netwerkacties")]
    public bool debugMode = true;
    
    #endregion

    #region Unity Lifecycle
    
    /// <summary>
    /// Initialize the NetworkManager
    /// </summary>
    private void Start()
    {
        // Test connection when starting
        StartCoroutine(TestConnection());
    }
    
    /// <summary>
    /// Test connection to server
    /// </summary>
    public IEnumerator TestConnection()
    {
        // A caller arriving while a test runs only waits for it and returns without a result of
        // its own, so it must read isConnected afterwards, as ProcessRequest does.
        if (isTestingConnection)
        {
            // Wacht tot de lopende test klaar is
            while (isTestingConnection)
            {
                yield return null;
            }
            yield break;
        }
        isTestingConnection = true;

        // healthEndpoint is normalized in place below, so a missing leading slash is also fixed in
        // the field for later calls.
        bool connected = false;
        // Normaliseer endpoint zodat het met '/' begint
        if (!healthEndpoint.StartsWith("/")) healthEndpoint = "/" + healthEndpoint;
        string effectiveHealth = healthUnderApiPrefix ? (apiPrefix + healthEndpoint) : healthEndpoint;

        List<string> candidates = new List<string>();

        bool primaryHttps = serverAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        bool primaryOmitPort = (primaryHttps && serverPort == 443) || (!primaryHttps && serverPort == 80);
        string primaryUrl = primaryOmitPort ? serverAddress + effectiveHealth : $"{serverAddress}:{serverPort}{effectiveHealth}";
        candidates.Add(primaryUrl);

        // Alleen op localhost: anders zou het token onversleuteld over het netwerk gaan
        if (fallbackToHTTP && serverAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(serverAddress, UriKind.Absolute, out Uri primary) && primary.IsLoopback)
        {
            bool omitPort = (serverPort == 80);
            string host = serverAddress.Substring("https://".Length);
            string fallback = omitPort
                ? $"http://{host}{effectiveHealth}"
                : $"http://{host}:{serverPort}{effectiveHealth}";
            candidates.Add(fallback);
        }

        // Candidates are tried in order and the loop stops at the first success, so HTTPS is
        // preferred whenever it answers.
        foreach (var test in candidates)
        {
            LogMessage($"Verbinding testen met {test}");
            UnityWebRequest webRequest = UnityWebRequest.Get(test);
            webRequest.timeout = Mathf.RoundToInt(requestTimeout);
            if (allowInsecureConnections)
            {
                webRequest.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            yield return webRequest.SendWebRequest();

            long responseCode = webRequest.responseCode;
            // With the flag on, a 2xx or 3xx status counts as reachable even when the result is a
            // protocol error, such as a 301.
            bool statusInRange = treatHttpStatus200to399AsSuccess && responseCode >= 200 && responseCode < 400;

            if (webRequest.result == UnityWebRequest.Result.Success || statusInRange)
            {
                LogMessage($"Verbinding met server succesvol (status {responseCode}) via {test}");
                // Update huidige serverAddress / port als we via fallback zijn verbonden
                try
                {
                    // The URL that answered becomes the server setting. Uri.Port fills in the
                    // scheme default, so a URL without a port yields 443 or 80, which later URL
                    // building omits again. If parsing throws, the old values stay.
                    var url = new Uri(test);
                    serverAddress = url.Scheme + "://" + url.Host;
                    serverPort = url.Port;
                }
                catch {}
                // Success clears the retry counter, so a later failure gets the full number of
                // retries again.
                isConnected = true;
                connected = true;
                currentReconnectAttempts = 0;
                webRequest.Dispose();
                break; // stop met proberen
            }
            else
            {
                LogError($"Connectiviteit test mislukt: {webRequest.error} (status {responseCode})");
                webRequest.Dispose();
            }
        }

        if (!connected)
        {
            isConnected = false;
            // The counter is not reset on failure. Once retries are used up, later tests, such as
            // those started from ProcessRequest, run one round and stop until some test succeeds.
            if (autoReconnect && currentReconnectAttempts < reconnectAttempts)
            {
                currentReconnectAttempts++;
                LogMessage($"Opnieuw verbinden poging {currentReconnectAttempts}/{reconnectAttempts} over {reconnectDelay} seconden...");
                yield return new WaitForSeconds(reconnectDelay);
                // Cleared before the nested test starts. Otherwise the nested call would see a
                // test in progress and wait on the outer call, which is itself waiting on the
                // nested one.
                isTestingConnection = false;
                // Each retry is a nested coroutine awaited by the previous one, so the first
                // caller resumes only after the last attempt. The nested call resets the flag
                // itself, which is why yield break skips the reset below.
                yield return StartCoroutine(TestConnection());
                yield break;
            }
        }

        isTestingConnection = false;
    }
    
    #endregion

    #region Network Methods
    
    /// <summary>
    /// Send a GET request to the server
    /// </summary>
    public void Get(string endpoint, Dictionary<string, string> parameters = null, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest()
        {
            Method = "GET",
            Endpoint = endpoint,
            Parameters = parameters,
            Callback = callback
        };
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Send a POST request to the server
    /// </summary>
    public void Post<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        // Json.NET serializes the data at call time, so the queued body is a fixed string.
        NetworkRequest request = new NetworkRequest()
        {
            Method = "POST",
            Endpoint = endpoint,
            JsonData = JsonConvert.SerializeObject(data),
            Callback = callback
        };
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Send a PUT request to the server
    /// </summary>
    public void Put<T>(string endpoint, T data, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest()
        {
            Method = "PUT",
            Endpoint = endpoint,
            JsonData = JsonConvert.SerializeObject(data),
            Callback = callback
        };
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Send a DELETE request to the server
    /// </summary>
    public void Delete(string endpoint, Action<bool, string> callback = null)
    {
        NetworkRequest request = new NetworkRequest()
        {
            Method = "DELETE",
            Endpoint = endpoint,
            Callback = callback
        };
        EnqueueRequest(request);
    }
    
    /// <summary>
    /// Queue a network request for processing
    /// </summary>
    private void EnqueueRequest(NetworkRequest request)
    {
        requestQueue.Enqueue(request);
        
        // Only one queue coroutine runs at a time. If one is active, its loop will reach this
        // request, which keeps requests strictly sequential.
        if (!isProcessingQueue)
        {
            StartCoroutine(ProcessRequestQueue());
        }
    }
    
    /// <summary>
    /// Process queued network requests
    /// </summary>
    private IEnumerator ProcessRequestQueue()
    {
        isProcessingQueue = true;
        
        while (requestQueue.Count > 0)
        {
            NetworkRequest request = requestQueue.Dequeue();
            yield return StartCoroutine(ProcessRequest(request));
        }
        
        // There is no yield between the empty check and this line, so no request can be enqueued
        // in between; the next EnqueueRequest starts a fresh processor.
        isProcessingQueue = false;
    }
    
    /// <summary>
    /// Process a single network request
    /// </summary>
    private IEnumerator ProcessRequest(NetworkRequest request)
    {
        // Controleer of we verbonden zijn
        if (!isConnected)
        {
            // Runs the full test, including retries, before sending. If a test is already running,
            // this only waits for it.
            yield return StartCoroutine(TestConnection());
            
            if (!isConnected)
            {
                LogError("Geen verbinding met server (na verbindingspoging), verzoek overgeslagen");
                request.Callback?.Invoke(false, "Geen verbinding met server");
                yield break;
            }
        }
        
        bool isHttps = serverAddress.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        bool omitPort = (isHttps && serverPort == 443) || (!isHttps && serverPort == 80);
        string baseUrl = omitPort
            ? serverAddress + apiPrefix + request.Endpoint
            : $"{serverAddress}:{serverPort}{apiPrefix}{request.Endpoint}";
        
        // Voeg parameters toe aan GET verzoeken
        string url = baseUrl;
        // Only GET requests with at least one parameter get a query string; Parameters on other
        // methods are ignored.
        if (request.Method == "GET" && request.Parameters != null && request.Parameters.Count > 0)
        {
            url += "?";
            foreach (var param in request.Parameters)
            {
                // Keys and values are URL-escaped in dictionary enumeration order, so entries a=1
                // and b=2 become ?a=1&b=2 after the trailing & is trimmed.
                url += UnityWebRequest.EscapeURL(param.Key) + "=" + UnityWebRequest.EscapeURL(param.Value) + "&";
            }
            url = url.TrimEnd('&');
        }
        
        LogMessage($"Verzoek verzenden: {request.Method} {url}");
        
        UnityWebRequest webRequest = null;
        
        // Stel het juiste verzoektype in
        switch (request.Method)
        {
            // Method is always one of the four values set by Get, Post, Put or Delete, so one case
            // always assigns webRequest.
            case "GET":
                webRequest = UnityWebRequest.Get(url);
                break;
                
            case "POST":
                // A POST or PUT with empty JsonData gets no upload or download handler, so its
                // response text is read as empty below.
                webRequest = new UnityWebRequest(url, "POST");
                if (!string.IsNullOrEmpty(request.JsonData))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.JsonData);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
                
            case "PUT":
                webRequest = new UnityWebRequest(url, "PUT");
                if (!string.IsNullOrEmpty(request.JsonData))
                {
                    byte[] bodyRaw = Encoding.UTF8.GetBytes(request.JsonData);
                    webRequest.uploadHandler = new UploadHandlerRaw(bodyRaw);
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.SetRequestHeader("Content-Type", "application/json");
                }
                break;
                
            case "DELETE":
                // The download handler lets a DELETE pass its response body to the callback.
                webRequest = UnityWebRequest.Delete(url);
                webRequest.downloadHandler = new DownloadHandlerBuffer();
                break;
        }
        
        // Voeg authenticatie toe als we een token hebben
        if (!string.IsNullOrEmpty(authToken))
        {
            // The token is read at send time, so a token stored from a login response applies to
            // every request dequeued after it.
            webRequest.SetRequestHeader("Authorization", $"Bearer {authToken}");
        }
        
        // Stel timeout in
        webRequest.timeout = Mathf.RoundToInt(requestTimeout);
        
        // Voor HTTPS met self-signed certificates (alleen development)
        if (allowInsecureConnections)
        {
            webRequest.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
        }
        
        // Verstuur het verzoek
        yield return webRequest.SendWebRequest();
        
        long responseCode = webRequest.responseCode;
        // Any 2xx or 3xx status is treated as success here, even when UnityWebRequest reports a
        // protocol error.
        bool statusInRange = responseCode >= 200 && responseCode < 400;
        
        // Verwerk het antwoord
        if (webRequest.result == UnityWebRequest.Result.Success || statusInRange)
        {
            // Succes (ook bij 2xx/3xx)
            string responseText = webRequest.downloadHandler != null ? webRequest.downloadHandler.text : string.Empty;
            LogMessage($"Verzoek succesvol: {request.Method} {url} (status {responseCode})");
            
            // Update authenticatie token als dit een login is
            if (request.Endpoint.Contains("/login") || request.Endpoint.Contains("/auth"))
            {
                // Probeer JSON data te parsen
                try
                {
                    // Matching is by substring, so an endpoint such as /auth/refresh is inspected
                    // too. A body that is not a JSON object only logs in the catch, and the
                    // callback below still reports success.
                    var jsonObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseText);
                    if (jsonObj != null && jsonObj.ContainsKey("token"))
                    {
                        // The token value is stored via ToString, and the event fires before this
                        // request's own callback runs.
                        authToken = jsonObj["token"].ToString();
                        LogMessage("Authentication token opgeslagen");
                        
                        // Broadcast authentication success event
                        OnAuthenticationSuccess?.Invoke();
                    }
                }
                catch (Exception e)
                {
                    LogError($"Fout bij verwerken van authenticatie response: {e.Message}");
                }
            }
            
            request.Callback?.Invoke(true, responseText);
        }
        else
        {
            // Fout
            string body = webRequest.downloadHandler != null ? webRequest.downloadHandler.text : string.Empty;
            // Combines status, transport error and any body into one string; responseCode is 0
            // when no response arrived at all.
            string errorMessage = $"HTTP {responseCode} - {webRequest.error}" + (string.IsNullOrEmpty(body) ? string.Empty : $" | Body: {body}");
            LogError($"Verzoek mislukt: {request.Method} {url} - {errorMessage}");
            request.Callback?.Invoke(false, errorMessage);
        }
        
        // Vrijmaak het UnityWebRequest object
        webRequest.Dispose();
    }
    
    /// <summary>
    /// Handle authentication token for secure requests
    /// </summary>
    public void SetAuthToken(string token)
    {
        // Affects only requests sent after this call; null or empty stops the Authorization
        // header.
        authToken = token;
        LogMessage("Nieuw authentication token ingesteld");
    }
    
    /// <summary>
    /// Log a message if debug mode is enabled
    /// </summary>
    private void LogMessage(string message)
    {
        if (debugMode)
        {
            Debug.Log($"[NetworkManager] {message}");
        }
    }
    
    /// <summary>
    /// Log an error message (always logged)
    /// </summary>
    private void LogError(string message)
    {
        // Unlike LogMessage, errors are written regardless of debugMode.
        Debug.LogError($"[NetworkManager] {message}");
    }

    /// <summary>
    /// Programmatisch de server URL instellen en opnieuw testen
    /// </summary>
    public void SetServerUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            LogError("SetServerUrl: URL cannot be null or empty");
            return;
        }
        
        try
        {
            Uri uri = new Uri(url);
            serverAddress = uri.Scheme + "://" + uri.Host;
            serverPort = uri.Port;
            
            LogMessage($"Server URL updated to: {serverAddress}:{serverPort}");
            
            // Test connection to new URL
            if (gameObject.activeInHierarchy)
            {
                // Coroutines cannot start on an inactive object, so no test runs then. The next
                // request uses the new address directly and tests first only if isConnected is
                // false.
                StartCoroutine(TestConnection());
            }
        }
        catch (Exception ex)
        {
            LogError($"SetServerUrl: Invalid URL format - {ex.Message}");
        }
    }
    
    /// <summary>
    /// Get current authentication token
    /// </summary>
    public string GetAuthToken()
    {
        return authToken;
    }
    
    #endregion

    /// <summary>
    /// Represents a queued network request
    /// </summary>
    private class NetworkRequest
    {
        /// <summary>
        /// Method holds GET, POST, PUT or DELETE. Parameters is read only for GET, and JsonData
        /// only for POST and PUT.
        /// </summary>
        public string Method;
        public string Endpoint;
        public Dictionary<string, string> Parameters;
        public string JsonData;
        public Action<bool, string> Callback;
    }
}
