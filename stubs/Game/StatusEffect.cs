// Stand-in for the game's StatusEffect: a named, timed state on a character (a prefab from the native table, cloned when applied).
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : MonoBehaviour
{
    // The status's timing data: LifeSpan in seconds, 0 or less lasts until removed.
    [System.Serializable]
    public class TimingData
    {
        public float LifeSpan;
        public float EffectsDataInterval = 1f;
    }

    [SerializeField] protected string m_identifierName = "";
    [SerializeField] protected string m_nameLocKey = "";
    [SerializeField] protected string m_descriptionLocKey = "";
    [SerializeField] protected Sprite m_icon;
    [SerializeField] protected TimingData m_statusData = new TimingData();

    public Sprite OverrideIcon;
    public bool IsMalusEffect;
    public bool Purgeable = true;
    public bool DisplayInHud = true;
    public bool IsHidden;
    public bool PlayFXOnActivation;
    public bool PlaySpecialFXOnStop;
    public List<Tag> Tags = new List<Tag>();

    public string IdentifierName { get { return m_identifierName; } set { m_identifierName = value; } }
    public string StatusName { get { return m_nameLocKey; } set { m_nameLocKey = value; } }
    public string Description { get { return m_descriptionLocKey; } set { m_descriptionLocKey = value; } }
    public Sprite StatusIcon { get { return OverrideIcon != null ? OverrideIcon : m_icon; } set { m_icon = value; } }
    public TimingData StatusData { get { return m_statusData; } set { m_statusData = value; } }

    public Character AffectedChar { get; private set; }
    public Character SourceCharacter { get; private set; }
    public float Age { get; private set; }
    public bool IsActive { get; private set; }
    public float RemainingLifespan { get { return m_statusData.LifeSpan > 0f ? Mathf.Max(0f, m_statusData.LifeSpan - Age) : float.PositiveInfinity; } }
    public bool Expired { get { return m_statusData.LifeSpan > 0f && Age >= m_statusData.LifeSpan; } }

    private float m_tick;

    // Starts the status on a character (called by the StatusEffectManager on its clone).
    internal void Begin(Character _affected, Character _source)
    {
        AffectedChar = _affected;
        SourceCharacter = _source;
        Age = 0f;
        m_tick = 0f;
        IsActive = true;
    }

    // Restarts the lifespan when the same status is applied again.
    public void ResetLifespan() { Age = 0f; }

    // Advances the status by dt; its effects apply once a second while it lasts.
    internal void Tick(float _dt)
    {
        if (!IsActive) return;
        Age += _dt;
        m_tick += _dt;
        float interval = m_statusData.EffectsDataInterval > 0f ? m_statusData.EffectsDataInterval : 1f;
        while (m_tick >= interval && IsActive)
        {
            m_tick -= interval;
            ApplyEffects();
        }
    }

    // The status's effects (children of this object) act on the affected character.
    protected virtual void ApplyEffects()
    {
        if (AffectedChar == null) return;
        foreach (Effect effect in GetComponentsInChildren<Effect>(true))
            effect.Activate(AffectedChar);
    }

    internal void Stop()
    {
        IsActive = false;
        foreach (AffectStat stat in GetComponentsInChildren<AffectStat>(true)) stat.RemoveStack();
    }
}
