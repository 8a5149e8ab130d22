// Stand-in for the game's DamageList: amounts by element, summed into TotalDamage.
using System;
using System.Collections.Generic;

[Serializable]
public class DamageList
{
    public List<DamageType> List = new List<DamageType>();

    public DamageList() { }
    public DamageList(DamageType.Types _type, float _damage) { Add(new DamageType(_type, _damage)); }
    public DamageList(DamageType _damage) { Add(_damage.Clone()); }
    public DamageList(DamageType[] _damages) { foreach (DamageType d in _damages) Add(d.Clone()); }

    public int Count { get { return List.Count; } }

    public float TotalDamage
    {
        get { float sum = 0f; foreach (DamageType d in List) sum += d.Damage; return sum; }
    }

    // The entry of that element; one is added with no damage when absent.
    public DamageType this[DamageType.Types _type]
    {
        get
        {
            foreach (DamageType d in List) if (d.Type == _type) return d;
            DamageType added = new DamageType(_type, 0f);
            List.Add(added);
            return added;
        }
    }

    public DamageType this[int _index] { get { return List[_index]; } }

    public void Add(DamageType _damage)
    {
        foreach (DamageType d in List)
            if (d.Type == _damage.Type) { d.Damage += _damage.Damage; return; }
        List.Add(_damage);
    }

    public void Add(DamageList _damages) { foreach (DamageType d in _damages.List) Add(d.Clone()); }

    public DamageList Clone()
    {
        DamageList copy = new DamageList();
        foreach (DamageType d in List) copy.List.Add(d.Clone());
        return copy;
    }

    public void Clear() { List.Clear(); }

    public static DamageList operator *(DamageList _list, float _mult)
    {
        DamageList copy = _list.Clone();
        foreach (DamageType d in copy.List) d.Damage *= _mult;
        return copy;
    }

    public override string ToString() { return string.Join(", ", List); }
}
