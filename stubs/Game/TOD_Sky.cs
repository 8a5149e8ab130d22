// Stand-in for the game's sky and day cycle: the hour of the day, set by the host's night and day commands.
using UnityEngine;

public class TOD_Sky : MonoBehaviour
{
    public static TOD_Sky Instance { get; private set; }
    public float Hour = 12f;
    public bool Initialized { get { return true; } }
    public bool IsNight { get { return Hour < 6f || Hour >= 19f; } }
    public bool IsDay { get { return !IsNight; } }

    public TOD_CycleParameters Cycle { get { return m_cycle ?? (m_cycle = new TOD_CycleParameters(this)); } }
    private TOD_CycleParameters m_cycle;

    private void Awake() { Instance = this; }
}

// Stand-in for the sky's cycle parameters: its Hour is the sky's hour.
public class TOD_CycleParameters
{
    private readonly TOD_Sky m_sky;
    public TOD_CycleParameters(TOD_Sky _sky) { m_sky = _sky; }
    public float Hour { get { return m_sky.Hour; } set { m_sky.Hour = value; } }
}
