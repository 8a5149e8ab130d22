// Stand-in for the game's sky and day cycle: the hour of the day, set by the host's night and day commands.
using UnityEngine;

public class TOD_Sky : MonoBehaviour
{
    public static TOD_Sky Instance { get; private set; }
    public float Hour = 12f;
    public bool Initialized { get { return true; } }
    public bool IsNight { get { return Hour < 6f || Hour >= 19f; } }
    public bool IsDay { get { return !IsNight; } }

    private void Awake() { Instance = this; }
}
