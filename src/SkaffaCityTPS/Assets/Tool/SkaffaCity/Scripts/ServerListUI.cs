using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using Newtonsoft.Json;

public class ServerListUI : MonoBehaviour
{
    public GameObject serverButtonPrefab; // Button prefab met naam en connect-knop
    public Transform serverListContainer; // Waar de servers in komen te staan
    public GameServerManager gameServerManager; // Verwijzing naar GameServerManager
    
    private List<GameServerInfo> servers = new List<GameServerInfo>();
    
    void Start()
    {
        // Zoek GameServerManager als deze niet is toegewezen
        if (gameServerManager == null)
        {
            gameServerManager = FindObjectOfType<GameServerManager>();
        }
        GameServerManager.OnServersUpdated += OnServersUpdated;
    }
    
    void OnDestroy()
    {
        GameServerManager.OnServersUpdated -= OnServersUpdated;
    }
    
    // Callback voor wanneer nieuwe server-lijst ontvangen is
    private void OnServersUpdated(List<GameServerInfo> serverList)
    {
        servers = serverList;
        RenderServerList();
    }
    
    void RenderServerList()
    {
        // Oude knoppen opruimen
        foreach (Transform child in serverListContainer)
            Destroy(child.gameObject);

        // Nieuwe knoppen aanmaken
        foreach (var server in servers)
        {
            GameObject btn = Instantiate(serverButtonPrefab, serverListContainer);
            btn.GetComponentInChildren<Text>().text = $"{server.name} ({server.playerCount}/{server.maxPlayers})";
            btn.GetComponent<Button>().onClick.AddListener(() => OnConnectClicked(server));
        }
    }

    void OnConnectClicked(GameServerInfo server)
    {
        // UDP-gebaseerde verbinding met geselecteerde server
        Debug.Log($"Verbind met server {server.name} ({server.ip}:{server.port}) via UDP...");
        if (gameServerManager != null)
        {
            gameServerManager.JoinServer(server.id);
        }
        else
        {
            Debug.LogError("GameServerManager niet gevonden!");
        }
    }
} 
