// Stand-in for the game's Stat and StatStack: a base value plus flat stacks and percentage modifier stacks.
using System;
using System.Collections.Generic;

public class StatStack
{
    public string SourceID;
    public float Value;
    public Tag[] Tags;
    public StatStack(string _sourceID, float _value, Tag[] _tags = null) { SourceID = _sourceID; Value = _value; Tags = _tags ?? new Tag[0]; }
}

[Serializable]
public class Stat
{
    private float m_baseValue;
    private float m_currentValue;
    private readonly List<StatStack> m_rawStack = new List<StatStack>();
    private readonly List<StatStack> m_multiplierStack = new List<StatStack>();

    public Stat() { }
    public Stat(float _baseValue) { m_baseValue = _baseValue; m_currentValue = _baseValue; }

    public float BaseValue { get { return m_baseValue; } set { m_baseValue = value; Update(); } }
    public float CurrentValue { get { return m_currentValue; } }
    public float Value { get { return m_currentValue; } }

    // A modifier stack is a fraction: 0.5 adds 50 % of the base plus flat stacks.
    public void AddStack(StatStack _stack, bool _modifier)
    {
        (_modifier ? m_multiplierStack : m_rawStack).Add(_stack);
        Update();
    }

    public bool RemoveStack(string _sourceID, bool _modifier)
    {
        int removed = (_modifier ? m_multiplierStack : m_rawStack).RemoveAll(s => s.SourceID == _sourceID);
        Update();
        return removed > 0;
    }

    public void Update()
    {
        float raw = m_baseValue;
        foreach (StatStack s in m_rawStack) raw += s.Value;
        float mult = 1f;
        foreach (StatStack s in m_multiplierStack) mult += s.Value;
        m_currentValue = raw * mult;
    }
}
