// Stand-in for the game's effect presets: an id-keyed prefab; the imbue kind carries the weapon FX, icon and the effects it adds to hits.
using UnityEngine;

public class EffectPreset : MonoBehaviour
{
    [SerializeField] protected int m_presetID = -1;
    public int PresetID { get { return m_presetID; } set { m_presetID = value; } }
}

public class ImbueEffectPreset : EffectPreset
{
    public string Name = "";
    public string Description = "";
    public Transform ImbueFX;
    public Sprite ImbueStatusIcon;
    public bool UseEffectsOnce;
}
