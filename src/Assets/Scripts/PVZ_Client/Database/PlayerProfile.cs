/// <summary>
/// Plain serializable record of one player's stored values, held as public fields.
/// </summary>
[System.Serializable]
public class PlayerProfile
{
    public string playerId;
    public int factionId;
    public long skaff;
    public int health;
    public int level;
    public int xp;
    public string username;
    public string lastOvenReset;
}
