/*
 * Wraps the mining endpoints: listing locations, starting a session, completing one and reading
 * the active session. Each method sends one request through NetworkManager.Instance. It unwraps
 * the MiningResponse envelope by re-parsing its data as JSON text, then reports through the
 * callback. The flow is to start with a location id, keep the returned session id, and pass that
 * id to CompleteMining. GetMiningStatus can find the current session again if that id is lost.
 * Unlike the other methods, GetMiningStatus treats a server refusal as success without a session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// API voor mining system en locaties
/// </summary>
public static class MiningAPI
{
    /// <summary>
    /// Location record parsed from /mining/locations. base_reward and difficulty_multiplier are
    /// only passed to the caller; no reward is computed from them on the client.
    /// </summary>
    [Serializable]
    public class MiningLocation
    {
        public int id;
        public string name;
        public string resource_type;
        /// <summary>
        /// Not checked on the client before StartMining; the server's reply decides whether a
        /// low-level player may start.
        /// </summary>
        public int min_level_required;
        public int base_reward;
        public float difficulty_multiplier;
        public string description;
    }
    
    /// <summary>
    /// Session record. Its id is the value CompleteMining needs, so callers must keep it from
    /// StartMining or GetMiningStatus.
    /// </summary>
    [Serializable]
    public class MiningSession
    {
        public int id;
        public int player_id;
        public int location_id;
        public string status;
        public DateTime started_at;
        /// <summary>
        /// Nullable so a JSON null or missing key parses without throwing; callers must check it
        /// before use, as with the two reward fields below.
        /// </summary>
        public DateTime? completed_at;
        public int? skaff_reward;
        public int? xp_reward;
        /// <summary>
        /// Kept as a raw string; no item list is parsed out of it here.
        /// </summary>
        public string item_rewards;
    }
    
    /// <summary>
    /// Only the location id is sent; the player is not named in the body.
    /// </summary>
    [Serializable]
    public class StartMiningRequest
    {
        public int location_id;
    }
    
    /// <summary>
    /// Same envelope shape as the faction and shop replies. A null data with success true makes
    /// ToString throw, which ends in the catch.
    /// </summary>
    [Serializable]
    public class MiningResponse
    {
        public bool success;
        public string message;
        public object data;
    }
    
    /// <summary>
    /// Laadt alle beschikbare mining locaties
    /// </summary>
    public static void GetMiningLocations(Action<bool, List<MiningLocation>> callback)
    {
        NetworkManager.Instance.Get("/mining/locations", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        // An empty array gives (true, empty list) rather than null.
                        var locations = JsonConvert.DeserializeObject<List<MiningLocation>>(apiResponse.data.ToString());
                        callback(true, locations);
                    }
                    else
                    {
                        Debug.LogError($"Mining API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse mining locations: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting mining locations: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Start een mining sessie
    /// </summary>
    public static void StartMining(int locationId, Action<bool, MiningSession> callback)
    {
        var request = new StartMiningRequest
        {
            location_id = locationId
        };
        
        // The reply's data is parsed as the new session, whose id the caller needs for
        // CompleteMining.
        NetworkManager.Instance.Post<StartMiningRequest>("/mining/start", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        callback(true, session);
                    }
                    else
                    {
                        Debug.LogError($"Mining API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse mining session: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error starting mining: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Voltooi een mining sessie
    /// </summary>
    public static void CompleteMining(int sessionId, Action<bool, MiningSession> callback)
    {
        // The session id goes in the path, so 12 gives /mining/complete/12; an empty anonymous
        // object is the body.
        NetworkManager.Instance.Post($"/mining/complete/{sessionId}", new { }, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        // The completed session is the only place the rewards arrive. The caller
                        // reads skaff_reward and xp_reward from it, and EconomyManager's cache is
                        // not updated here.
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        callback(true, session);
                    }
                    else
                    {
                        Debug.LogError($"Mining API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse completed mining session: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error completing mining: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt actieve mining sessie op
    /// </summary>
    public static void GetMiningStatus(Action<bool, MiningSession> callback)
    {
        // Callbacks get three outcomes: (true, session) for an active session, (true, null) when
        // the server answers with success false, and (false, null) on a transport or parse
        // failure. Callers must null-check the session even when the flag is true.
        NetworkManager.Instance.Get("/mining/status", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<MiningResponse>(response);
                    if (apiResponse.success)
                    {
                        // If the server answers success true with null data, ToString throws and
                        // the caller gets (false, null), not the no-session result.
                        var session = JsonConvert.DeserializeObject<MiningSession>(apiResponse.data.ToString());
                        callback(true, session);
                    }
                    else
                    {
                        // Geen actieve sessie is normaal
                        callback(true, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse mining status: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting mining status: {response}");
                callback(false, null);
            }
        });
    }
}
