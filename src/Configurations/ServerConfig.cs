/*
 * Plain serializable classes group master-server, network and game settings under one
 * ServerConfig. The numeric and flag fields in NetworkConfig and GameConfig are nullable, so an
 * unset value stays distinct from zero or false.
 */
using System;
using UnityEngine;

[Serializable]
public class ServerConfig
{
    public MasterServerConfig masterServer;
    public NetworkConfig network;
    public GameConfig game;
    public PerformanceConfig performance;
}

[Serializable]
public class MasterServerConfig
{
    public string defaultUrl;
    public bool enabled;
}

[Serializable]
public class NetworkConfig
{
    public int? tickRate;
    public int? maxConnections;
    public int? port;
    public bool? allowInsecureConnections;
}

[Serializable]
public class GameConfig
{
    public int? maxPlayers;
    public string gameMode;
    public string mapName;
}
