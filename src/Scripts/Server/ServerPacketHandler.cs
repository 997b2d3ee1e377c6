/*
 * Looks up the scene's SkaffaCityServer on wake and exposes Process, which takes a packet and its
 * sender's endpoint.
 */
using System.Net;
using UnityEngine;

/// <summary>
/// Handles incoming packets on the server side
/// </summary>
public class ServerPacketHandler : MonoBehaviour
{
    private SkaffaCityServer server;
    
    void Awake()
    {
        server = FindObjectOfType<SkaffaCityServer>();
        // If no server is found, only an error is logged and the field stays null.
        if (server == null)
        {
            Debug.LogError("[ServerPacketHandler] SkaffaCityServer instance not found");
        }
    }

    public void Process(GamePacket packet, IPEndPoint endpoint)
    {
    }
}
