/// <summary>
/// De overlay panels die GameScenePrefab.ShowUIPanel kan tonen
/// </summary>
public enum UIPanel
{
    Mining,
    Shop,
    Faction,
    Inventory,
    Settings
}
