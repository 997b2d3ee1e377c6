using UnityEngine;
using Xunit;

public class SessionTests : World
{
    [Fact]
    public void Session_is_saved_restored_on_next_start_and_cleared_on_logout()
    {
        new GameObject("GameManager").AddComponent<GameManager>();
        GameManager.SetPlayerInfo("42", "piet", "tok.en.sig");
        Assert.Equal("42", PlayerPrefs.GetString("SavedPlayerId"));
        Assert.Equal("tok.en.sig", PlayerPrefs.GetString("AuthToken"));
        GameManager.SetPlayerInfo("43", "klaas");
        Assert.False(PlayerPrefs.HasKey("AuthToken"));
        GameManager.SetPlayerInfo("42", "piet", "tok.en.sig");

        // Restart on a copy of this data folder: the saved session comes back through Awake.
        string restart = NewFolder();
        File.Copy(Path.Combine(DataFolder, "playerprefs.json"), Path.Combine(restart, "playerprefs.json"));
        bool loggedOut = false;
        Action onLogout = () => loggedOut = true;
        GameManager.OnPlayerLogout += onLogout;
        GameManager.ClearPlayerInfo();
        Assert.True(loggedOut);
        Assert.False(PlayerPrefs.HasKey("SavedPlayerId"));
        Assert.Equal("Guest", GameManager.GetPlayerDisplayName());

        Engine.Reset(restart);
        new GameObject("GameManager").AddComponent<GameManager>();
        Assert.Equal("42", GameManager.GetCurrentPlayerId());
        Assert.Equal("piet", GameManager.GetPlayerDisplayName());
        Assert.Equal("tok.en.sig", GameManager.AuthToken);
        GameManager.OnPlayerLogout -= onLogout;
        GameManager.ClearPlayerInfo();
    }
}
