using System.Collections.Generic;

public static class FactionManager
{
    // Beschikbare facties
    private static readonly string[] factionNames = new string[]
    {
        "Naamloos",
        "Revolutionairen",
        "Stadsraad",
        "Bandieten",
        "Handelsgilde"
    };

    // Opslag van speler→factie-index
    private static readonly Dictionary<string, int> playerFaction =
        new Dictionary<string, int>();

    // Zet speler in een bepaalde factie
    public static void SetFaction(string playerId, int factionId)
    {
        playerFaction[playerId] = factionId;
    }

    // Haal de factie-index van een speler op (−1 als niet gezet)
    public static int GetFaction(string playerId)
    {
        int factionId;
        return playerFaction.TryGetValue(playerId, out factionId) ? factionId : -1;
    }

    // Haal de factie-naam van een speler op
    public static string GetPlayerFaction(string playerId)
    {
        int factionId = GetFaction(playerId);
        if (factionId >= 0 && factionId < factionNames.Length)
            return factionNames[factionId];

        return factionNames[0]; // Default naamloos
    }

    // Check of twee spelers vijanden zijn
    public static bool AreEnemies(string idA, string idB)
    {
        int a = GetFaction(idA), b = GetFaction(idB);
        return a != -1 && b != -1 && a != b;
    }
}
