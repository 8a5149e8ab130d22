// Stand-in for the game's DamageType: one element and its amount.
using System;

[Serializable]
public class DamageType
{
    public enum Types { Physical = 0, Ethereal, Decay, Electric, Frost, Fire, Raw, Count }

    public Types Type;
    public float Damage;

    public DamageType() { }
    public DamageType(Types _type, float _damage) { Type = _type; Damage = _damage; }
    public DamageType Clone() { return new DamageType(Type, Damage); }
    public override string ToString() { return Type + " " + Damage; }
}
