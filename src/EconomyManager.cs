using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

/// <summary>
/// Keeps a per-player SKAFF cache next to the database. Every write path refreshes both the value
/// and its timestamp, so HasEnoughSKAFF can answer without a round trip.
/// </summary>
public static class EconomyManager
{
    // Cache voor SKAFF om niet steeds naar de database te hoeven gaan
    private static readonly Dictionary<string, int> skaffCache = new Dictionary<string, int>();
    private static readonly Dictionary<string, float> lastCacheUpdate = new Dictionary<string, float>();
    /// <summary>
    /// The age limit is in seconds of Time.time. An entry stored at 42.0 is used while Time.time is
    /// below 52.0.
    /// </summary>
    private const float CACHE_TIMEOUT = 10f; // 10 seconden voordat cache wordt gereset

    // Voeg SKAFF toe aan speler
    public static void AddSKAFF(string playerId, int amount)
    {
        // Pak profiel, stel SKAFF bij en update DB
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId,
                profile => {
                    // Update profiel in geheugen en doe DB update
                    profile.skaff += amount;
                    // Update cache
                    skaffCache[playerId] = (int)profile.skaff;
                    // The cache is refreshed before UpdateSKAFF starts. For the next CACHE_TIMEOUT
                    // seconds HasEnoughSKAFF reads this total, whatever the write's outcome.
                    lastCacheUpdate[playerId] = Time.time;
                    
                    // Ook in database updaten
                    PelderaMonoBehaviour.Instance.StartCoroutine(
                        DatabaseManager.Instance.UpdateSKAFF(
                            playerId, profile.skaff,
                            () => Debug.Log($"[Economy] +{amount} SKAFF aan {playerId}"),
                            err => Debug.LogError($"[Economy] UpdateSKAFF error: {err}")
                        )
                    );
                },
                err => Debug.LogError($"[Economy] GetProfile error: {err}")
            )
        );
    }

    // Haal SKAFF af van speler (met minimum 0)
    public static void SubtractSKAFF(string playerId, int amount)
    {
        // Pak profiel, stel SKAFF bij en update DB
        PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId,
                profile => {
                    // Update profiel in geheugen en doe DB update
                    profile.skaff = System.Math.Max(profile.skaff - amount, 0);
                    // Update cache
                    skaffCache[playerId] = (int)profile.skaff;
                    // Because of the clamp above, 30 SKAFF minus 50 stores and caches 0, not -20.
                    lastCacheUpdate[playerId] = Time.time;
                    
                    // Ook in database updaten
                    PelderaMonoBehaviour.Instance.StartCoroutine(
                        DatabaseManager.Instance.UpdateSKAFF(
                            playerId, profile.skaff,
                            () => Debug.Log($"[Economy] -{amount} SKAFF van {playerId}"),
                            err => Debug.LogError($"[Economy] UpdateSKAFF error: {err}")
                        )
                    );
                },
                err => Debug.LogError($"[Economy] GetProfile error: {err}")
            )
        );
    }

    // Check of speler genoeg SKAFF heeft
    public static bool HasEnoughSKAFF(string playerId, int amount)
    {
        // Gebruik cache als deze nog actief is
        if (skaffCache.ContainsKey(playerId) && 
            lastCacheUpdate.ContainsKey(playerId) && 
            Time.time - lastCacheUpdate[playerId] < CACHE_TIMEOUT)
        {
            return skaffCache[playerId] >= amount;
        }
        
        // Anders haal uit database
        bool hasEnough = false;
        bool checkComplete = false;
        
        PelderaMonoBehaviour.Instance.StartCoroutine(
            CheckSkaffCoroutine(playerId, amount, result => {
                hasEnough = result;
                checkComplete = true;
            })
        );
        
        // Niet wachten: de coroutine loopt pas in een volgend frame verder, dus blokkeren levert niets op.
        // Fallback: de check is nog niet klaar, return false;
        // de coroutine vult de cache alsnog, zodat een volgende check slaagt
        if (!checkComplete) {
            return false;
        }
        
        // This is reached only if GetOrCreateProfile invoked its callback before its first yield.
        // StartCoroutine runs a coroutine synchronously up to that point.
        return hasEnough;
    }
    
    /// <summary>
    /// Invokes callback exactly once, on either success or error. On success it refills the cache
    /// as a side effect. The yield keeps this coroutine alive until the profile lookup finishes.
    /// </summary>
    private static System.Collections.IEnumerator CheckSkaffCoroutine(string playerId, int amount, System.Action<bool> callback)
    {
        bool hasEnough = false;
        
        yield return PelderaMonoBehaviour.Instance.StartCoroutine(
            DatabaseManager.Instance.GetOrCreateProfile(
                playerId,
                profile => {
                    // Update cache
                    skaffCache[playerId] = (int)profile.skaff;
                    lastCacheUpdate[playerId] = Time.time;
                    hasEnough = profile.skaff >= amount;
                    callback(hasEnough);
                },
                err => {
                    Debug.LogError($"[Economy] GetProfile error bij SKAFF check: {err}");
                    callback(false);
                }
            )
        );
    }
}
