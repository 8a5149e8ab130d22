// Stand-in for the game's Global: the shared layer masks, the audio manager and whether gameplay input is allowed.
using UnityEngine;

public static class Global
{
    // Static geometry (the Default layer, where the host's ground and scene objects live).
    public static int GeneralEnvironmentMask { get { return 1 << 0; } }
    public static int LargeEnvironmentMask { get { return GeneralEnvironmentMask; } }
    public static int LockingPointsMask { get { return LayerBit("LockingPoints"); } }
    public static int DetectabilityEmittersMask { get { return LayerBit("DetectabilityEmitters"); } }
    public static int HitboxMask { get { return LayerBit("Hitbox"); } }
    public static bool GameplayInputAllowed = true;

    public static GlobalAudioManager AudioManager
    {
        get
        {
            if (s_audio == null)
            {
                GameObject go = new GameObject("GlobalAudioManager");
                Object.DontDestroyOnLoad(go);
                s_audio = go.AddComponent<GlobalAudioManager>();
            }
            return s_audio;
        }
    }
    private static GlobalAudioManager s_audio;

    private static int LayerBit(string _layer)
    {
        int layer = LayerMask.NameToLayer(_layer);
        return layer >= 0 ? 1 << layer : 0;
    }
}
