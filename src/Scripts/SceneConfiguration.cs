/*
 * An editor-created asset that lists scene entries with name, path and build index, plus default
 * scene names, prefab references and server settings. Lookups by name or by index scan the array
 * and return the first match, or null if none matches. ValidateConfiguration checks that both
 * default names resolve and that no two entries share a build index. It logs every problem it
 * finds rather than stopping at the first. SceneReference loads its scene by build index and
 * refuses with a warning when it is disabled.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SceneConfiguration", menuName = "SkaffaCity/Scene Configuration")]
public class SceneConfiguration : ScriptableObject
{
    /// <summary>
    /// These defaults apply only when a new asset is created. Loading goes by buildIndex, so each
    /// index must match the project's Build Settings.
    /// </summary>
    [Header("Scene Build Settings")]
    [Tooltip("De volgorde waarin scenes worden toegevoegd aan Build Settings")]
    public SceneReference[] buildScenes = new SceneReference[]
    {
        new SceneReference { sceneName = "MainMenu", scenePath = "Assets/Scenes/MainMenu.unity", buildIndex = 0 },
        new SceneReference { sceneName = "SkaffaCity", scenePath = "Assets/Scenes/SkaffaCity.unity", buildIndex = 1 }
    };
    
    [Header("Default Scene Settings")]
    public string defaultStartScene = "MainMenu";
    public string defaultGameScene = "SkaffaCity";
    
    [Header("Prefab References")]
    public GameObject mainMenuPrefab;
    public GameObject gameScenePrefab;
    public GameObject networkManagerPrefab;
    
    [Header("Server Configuration")]
    public string serverUrl = "http://localhost:3000";
    public int serverPort = 3000;
    
    /// <summary>
    /// Names are compared case-sensitively, and the earliest entry wins when names repeat. Disabled
    /// entries are still returned.
    /// </summary>
    public SceneReference GetScene(string sceneName)
    {
        foreach (var scene in buildScenes)
        {
            if (scene.sceneName == sceneName)
                return scene;
        }
        return null;
    }
    
    /// <summary>
    /// Returns the first entry with this index, even a disabled one.
    /// </summary>
    public SceneReference GetScene(int buildIndex)
    {
        foreach (var scene in buildScenes)
        {
            if (scene.buildIndex == buildIndex)
                return scene;
        }
        return null;
    }
    
    public bool ValidateConfiguration()
    {
        bool isValid = true;
        
        // Validate default scenes exist
        if (GetScene(defaultStartScene) == null)
        {
            Debug.LogError($"[SceneConfiguration] Default start scene '{defaultStartScene}' not found in build scenes!");
            isValid = false;
        }
        
        if (GetScene(defaultGameScene) == null)
        {
            Debug.LogError($"[SceneConfiguration] Default game scene '{defaultGameScene}' not found in build scenes!");
            isValid = false;
        }
        
        // Validate build indices are unique
        for (int i = 0; i < buildScenes.Length; i++)
        {
            for (int j = i + 1; j < buildScenes.Length; j++)
            {
                if (buildScenes[i].buildIndex == buildScenes[j].buildIndex)
                {
                    Debug.LogError($"[SceneConfiguration] Duplicate build index {buildScenes[i].buildIndex} found!");
                    isValid = false;
                }
            }
        }
        
        return isValid;
    }
}

[System.Serializable]
public class SceneReference
{
    public string sceneName;
    public string scenePath;
    public int buildIndex;
    public bool isEnabled = true;
    
    public void LoadScene()
    {
        if (isEnabled)
        {
            // Loads by build index, so scenePath and sceneName play no part here.
            UnityEngine.SceneManagement.SceneManager.LoadScene(buildIndex);
        }
        else
        {
            Debug.LogWarning($"[SceneReference] Scene '{sceneName}' is disabled and cannot be loaded!");
        }
    }
    
    public AsyncOperation LoadSceneAsync()
    {
        if (isEnabled)
        {
            // Returns null when the entry is disabled, so callers must check before awaiting it or
            // reading its progress.
            return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(buildIndex);
        }
        else
        {
            Debug.LogWarning($"[SceneReference] Scene '{sceneName}' is disabled and cannot be loaded!");
            return null;
        }
    }
}
