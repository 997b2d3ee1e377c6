/*
 * Wraps the server's faction endpoints as static methods: listing, creating, joining and leaving
 * factions, declaring war, registering kills, claiming territory, and reading the territory map
 * and active wars. Each method sends one request through NetworkManager.Instance and reports
 * through the caller's callback. A transport failure is logged and reported as failure. Otherwise
 * the body is parsed into the FactionResponse envelope, and its success flag decides the outcome.
 * Object-returning methods turn the envelope's untyped data back into JSON text and parse it again
 * into the typed class, while string-returning methods pass the envelope's message on. The class
 * keeps no state, so calls can be made in any order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// API voor factie oorlogen en territory systeem
/// </summary>
public static class FactionWarAPI
{
    /// <summary>
    /// Faction record as the server returns it. JsonConvert fills these public fields by matching
    /// JSON keys to field names, so the names follow the server's snake_case keys.
    /// </summary>
    [Serializable]
    public class Faction
    {
        public int id;
        public string name;
        public string description;
        public int leader_id;
        public int member_count;
        /// <summary>
        /// Newtonsoft reads this from the JSON date value. A null or unreadable value makes the
        /// whole DeserializeObject call throw, and the calling method's catch reports (false,
        /// null).
        /// </summary>
        public DateTime created_at;
        public string leader_username;
        /// <summary>
        /// A plain bool: when the key is missing it stays false, so false does not tell a missing
        /// key apart from a real false.
        /// </summary>
        public bool is_member;
        public string role;
    }
    
    /// <summary>
    /// War record. The two nested Faction objects are parsed in the same pass as the ids, so one
    /// DeclareWar or GetActiveWars reply gives the caller both sides without a further request.
    /// </summary>
    [Serializable]
    public class FactionWar
    {
        public int id;
        public int attacker_faction_id;
        public int defender_faction_id;
        public string status;
        public DateTime started_at;
        /// <summary>
        /// Nullable so a JSON null or missing key leaves it null instead of throwing, which a plain
        /// DateTime would do on null.
        /// </summary>
        public DateTime? ended_at;
        /// <summary>
        /// Nullable for the same reason as ended_at; callers must check HasValue before reading it.
        /// </summary>
        public int? winner_faction_id;
        public Faction attacker_faction;
        public Faction defender_faction;
    }
    
    /// <summary>
    /// Territory record. ClaimTerritory sends only two coordinates, so the id, radius, claimed_at
    /// and nested faction always come from the server's reply.
    /// </summary>
    [Serializable]
    public class Territory
    {
        public int id;
        public int faction_id;
        /// <summary>
        /// Together with z_coordinate this gives the position; radius arrives alongside and is not
        /// computed on the client.
        /// </summary>
        public float x_coordinate;
        public float z_coordinate;
        public float radius;
        public DateTime claimed_at;
        public Faction faction;
    }
    
    /// <summary>
    /// Body for /factions/create. CreateFaction fills it from its arguments without checks, so null
    /// or empty strings reach the server as given.
    /// </summary>
    [Serializable]
    public class CreateFactionRequest
    {
        public string name;
        public string description;
    }
    
    /// <summary>
    /// Names only the target faction; the attacker_faction_id in the returned FactionWar is filled
    /// in by the server's reply.
    /// </summary>
    [Serializable]
    public class DeclareWarRequest
    {
        public int target_faction_id;
    }
    
    /// <summary>
    /// Body for /factions/register-kill; RegisterKill passes victim_id and kill_method through
    /// unchanged.
    /// </summary>
    [Serializable]
    public class RegisterKillRequest
    {
        public int victim_id;
        public string kill_method;
    }
    
    /// <summary>
    /// Carries the claim position only; there is no faction id or radius in the body.
    /// </summary>
    [Serializable]
    public class ClaimTerritoryRequest
    {
        public float x_coordinate;
        public float z_coordinate;
    }
    
    /// <summary>
    /// Envelope that every faction reply is parsed into first. Because data is typed object,
    /// Newtonsoft leaves it as a JSON token, and ToString on it yields JSON text that the methods
    /// parse a second time. If success is true but data is null, ToString throws and the catch
    /// reports failure.
    /// </summary>
    [Serializable]
    public class FactionResponse
    {
        public bool success;
        public string message;
        public object data;
    }
    
    /// <summary>
    /// Laadt alle facties
    /// </summary>
    public static void GetFactions(Action<bool, List<Faction>> callback)
    {
        // Passes null as the parameter set. The whole result arrives in one callback with no
        // paging on this side.
        NetworkManager.Instance.Get("/factions", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // Example: data [{"id":1,...},{"id":2,...}] becomes a List<Faction> of
                        // two. An empty array gives an empty list, not null, so the caller
                        // receives (true, empty list).
                        var factions = JsonConvert.DeserializeObject<List<Faction>>(apiResponse.data.ToString());
                        // This call sits inside the try, so an exception thrown by the caller's
                        // own callback is caught below and the callback runs a second time with
                        // (false, null). The same holds for every method in this file.
                        callback(true, factions);
                    }
                    else
                    {
                        // On a server refusal only the log sees the server's message; the caller
                        // just gets false and null.
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse factions: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                // The response text is logged as-is and not parsed, since a failed request's body
                // need not be an envelope.
                Debug.LogError($"Network error getting factions: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Maakt een nieuwe factie
    /// </summary>
    public static void CreateFaction(string name, string description, Action<bool, Faction> callback)
    {
        var request = new CreateFactionRequest
        {
            name = name,
            description = description
        };
        
        // The request object is built above and handed to Post with an explicit type argument; no
        // field is validated first.
        NetworkManager.Instance.Post<CreateFactionRequest>("/factions/create", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // Parsed as a single object. If data held an array, DeserializeObject
                        // would throw and the caller would receive (false, null).
                        var faction = JsonConvert.DeserializeObject<Faction>(apiResponse.data.ToString());
                        callback(true, faction);
                    }
                    else
                    {
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse created faction: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error creating faction: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Treedt toe tot een factie
    /// </summary>
    public static void JoinFaction(int factionId, Action<bool, string> callback)
    {
        // The faction id travels in the path, so 7 gives /factions/7/join; an empty anonymous
        // object is sent as the body.
        NetworkManager.Instance.Post($"/factions/{factionId}/join", new { }, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    // Unlike the object-returning methods, a refusal is not logged. The server's
                    // success flag and message go straight to the caller, so a successful HTTP
                    // call can still yield (false, message).
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse join faction response: {e.Message}");
                    // A parse failure yields this fixed text, while a transport failure below
                    // yields the raw response. The caller can only tell these apart from a server
                    // refusal by the message text.
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError($"Network error joining faction: {response}");
                callback(false, response);
            }
        });
    }
    
    /// <summary>
    /// Verlaat huidige factie
    /// </summary>
    public static void LeaveFaction(Action<bool, string> callback)
    {
        // No faction id is sent, only an empty body; the path alone selects the action.
        NetworkManager.Instance.Post("/factions/leave", new { }, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse leave faction response: {e.Message}");
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError($"Network error leaving faction: {response}");
                callback(false, response);
            }
        });
    }
    
    /// <summary>
    /// Verklaart oorlog aan een andere factie
    /// </summary>
    public static void DeclareWar(int targetFactionId, Action<bool, FactionWar> callback)
    {
        var request = new DeclareWarRequest
        {
            target_faction_id = targetFactionId
        };
        
        // Same envelope handling as CreateFaction, with the reply's data parsed as a FactionWar.
        NetworkManager.Instance.Post<DeclareWarRequest>("/factions/declare-war", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // The nested attacker_faction and defender_faction are filled only if the
                        // reply contains them; otherwise they stay null.
                        var war = JsonConvert.DeserializeObject<FactionWar>(apiResponse.data.ToString());
                        callback(true, war);
                    }
                    else
                    {
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse war declaration: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error declaring war: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Registreert een kill als punt voor faction war
    /// </summary>
    public static void RegisterKill(int victimId, string killMethod, Action<bool, string> callback)
    {
        var request = new RegisterKillRequest
        {
            victim_id = victimId,
            kill_method = killMethod
        };
        
        // The reply carries only a message: no score or war state reaches the caller from this
        // call.
        NetworkManager.Instance.Post<RegisterKillRequest>("/factions/register-kill", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    // The server's success flag and message are forwarded unlogged, as in
                    // JoinFaction.
                    callback(apiResponse.success, apiResponse.message);
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse kill registration: {e.Message}");
                    callback(false, "Failed to parse response");
                }
            }
            else
            {
                Debug.LogError($"Network error registering kill: {response}");
                callback(false, response);
            }
        });
    }
    
    /// <summary>
    /// Claimt territory voor eigen factie
    /// </summary>
    public static void ClaimTerritory(float x, float z, Action<bool, Territory> callback)
    {
        var request = new ClaimTerritoryRequest
        {
            x_coordinate = x,
            z_coordinate = z
        };
        
        // Posts only x and z. The returned Territory supplies every other field, including which
        // faction now holds it.
        NetworkManager.Instance.Post<ClaimTerritoryRequest>("/factions/claim-territory", request, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // A successful reply with a data object missing fields still parses;
                        // numeric fields then stay 0 and references stay null.
                        var territory = JsonConvert.DeserializeObject<Territory>(apiResponse.data.ToString());
                        callback(true, territory);
                    }
                    else
                    {
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse territory claim: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error claiming territory: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt territory overzicht op
    /// </summary>
    public static void GetTerritoryMap(Action<bool, List<Territory>> callback)
    {
        // Passes a null parameter set, so the whole map is fetched in one request.
        NetworkManager.Instance.Get("/factions/territory-map", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // As in GetFactions, an empty array gives (true, empty list), not null.
                        var territories = JsonConvert.DeserializeObject<List<Territory>>(apiResponse.data.ToString());
                        callback(true, territories);
                    }
                    else
                    {
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse territory map: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting territory map: {response}");
                callback(false, null);
            }
        });
    }
    
    /// <summary>
    /// Haalt actieve oorlogen op
    /// </summary>
    public static void GetActiveWars(Action<bool, List<FactionWar>> callback)
    {
        // The list is forwarded as the server sends it; status and ended_at are not filtered on
        // the client.
        NetworkManager.Instance.Get("/factions/wars", null, (success, response) =>
        {
            if (success)
            {
                try
                {
                    var apiResponse = JsonConvert.DeserializeObject<FactionResponse>(response);
                    if (apiResponse.success)
                    {
                        // Each war's nullable ended_at and winner_faction_id may be null here, and
                        // callers must handle that.
                        var wars = JsonConvert.DeserializeObject<List<FactionWar>>(apiResponse.data.ToString());
                        callback(true, wars);
                    }
                    else
                    {
                        Debug.LogError($"Faction API error: {apiResponse.message}");
                        callback(false, null);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"Failed to parse active wars: {e.Message}");
                    callback(false, null);
                }
            }
            else
            {
                Debug.LogError($"Network error getting active wars: {response}");
                callback(false, null);
            }
        });
    }
}
