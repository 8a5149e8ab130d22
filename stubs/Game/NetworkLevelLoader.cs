// Stand-in for the game's NetworkLevelLoader: whether the current scene has finished loading and whether gameplay is paused.
using UnityEngine;
using UnityEngine.SceneManagement;

public class NetworkLevelLoader : MonoBehaviour
{
    public static NetworkLevelLoader Instance
    {
        get
        {
            if (s_instance == null)
            {
                GameObject go = new GameObject("NetworkLevelLoader");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<NetworkLevelLoader>();
            }
            return s_instance;
        }
    }
    private static NetworkLevelLoader s_instance;

    // Loading is done once a scene is loaded; the host can pause gameplay.
    public bool IsOverallLoadingDone { get { return SceneManager.GetActiveScene().isLoaded; } }
    public bool IsGameplayPaused;
    public bool IsGameplayLoading { get { return !IsOverallLoadingDone; } }

    private void Awake() { if (s_instance == null) s_instance = this; }
}
