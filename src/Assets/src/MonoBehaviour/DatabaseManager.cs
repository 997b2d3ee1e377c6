/*
 * A single persistent component talks to a PHP web API under BaseUrl. GetOrCreateProfile sends a
 * GET with the escaped player id and parses the reply into a PlayerProfile. Each mutation builds
 * an anonymous payload and hands it to PostJson. PostJson reports success only when the transport
 * succeeds and the reply's "ok" field is true. Every method returns an IEnumerator that does
 * nothing until a caller runs it, for example with StartCoroutine.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class DatabaseManager : MonoBehaviour
{
    public static DatabaseManager Instance { get; private set; }

    [SerializeField] private string BaseUrl = "https://game-api.example/skaffacity/api/";

    void Awake()
    {
        // Any later copy, such as one in a reloaded scene, destroys itself, so the first instance
        // stays the one that Instance points to.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // ---------- Profile ----------
    public IEnumerator GetOrCreateProfile(string playerId, Action<PlayerProfile> onSuccess, Action<string> onError)
    {
        // Escaping keeps characters like spaces or '&' in the id from breaking the query string.
        string url = BaseUrl + $"profile.php?player_id={UnityWebRequest.EscapeURL(playerId)}";
        using (var www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();
            // On a transport or HTTP error only the error text reaches the caller, and onSuccess
            // is never invoked.
            if (www.result != UnityWebRequest.Result.Success) { onError?.Invoke(www.error); yield break; }

            // JsonUtility fills only fields whose names match the JSON keys. Missing keys keep
            // their default values.
            var profile = JsonUtility.FromJson<PlayerProfile>(www.downloadHandler.text);
            onSuccess?.Invoke(profile);
        }
    }

    // ---------- Mutations ----------
    public IEnumerator UpdateHealth(string playerId, int newHealth, Action onSuccess, Action<string> onError)
    {
        string url = BaseUrl + "update_health.php";
        var payload = new { player_id = playerId, new_health = newHealth };
        // PostJson's enumerator is returned unstarted, so nothing is sent until the caller
        // iterates it.
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateSKAFF(string playerId, long newBalance, Action onSuccess, Action<string> onError)
    {
        string url = BaseUrl + "update_skaff.php";
        var payload = new { player_id = playerId, new_balance = newBalance };
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateFaction(string playerId, int factionId, Action onSuccess, Action<string> onError)
    {
        string url = BaseUrl + "update_faction.php";
        var payload = new { player_id = playerId, faction_id = factionId };
        return PostJson(url, payload, onSuccess, onError);
    }

    public IEnumerator UpdateLastOvenReset(string playerId, string utcIso, Action onSuccess, Action<string> onError)
    {
        string url = BaseUrl + "update_oven.php";
        var payload = new { player_id = playerId, last_oven_reset = utcIso };
        return PostJson(url, payload, onSuccess, onError);
    }

    // ---------- Helpers ----------
    private IEnumerator PostJson(string url, object payload, Action onSuccess, Action<string> onError)
    {
        // Newtonsoft is used because JsonUtility cannot serialize anonymous types. For example,
        // this produces {"player_id":"p1","new_health":80}.
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
        byte[] body = Encoding.UTF8.GetBytes(json);

        using (var www = new UnityWebRequest(url, "POST"))
        {
            www.uploadHandler = new UploadHandlerRaw(body);
            www.downloadHandler = new DownloadHandlerBuffer();
            www.SetRequestHeader("Content-Type", "application/json");

            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success) { onError?.Invoke(www.error); yield break; }

            // A reply without an "ok" field parses as ok = false and is reported as an error.
            var resp = JsonUtility.FromJson<ApiResponse>(www.downloadHandler.text);
            if (resp.ok) onSuccess?.Invoke();
            else onError?.Invoke("Server returned ok:false");
        }
    }

    /// <summary>
    /// JsonUtility needs the Serializable attribute to populate this class.
    /// </summary>
    [System.Serializable]
    private class ApiResponse { public bool ok; }
}
