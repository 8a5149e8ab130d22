// Stand-in for the game's UID: a string id with implicit conversions.
using System;

public struct UID : IEquatable<UID>
{
    private readonly string value;
    public UID(string value) { this.value = value; }
    public static UID Generate() { return new UID(Guid.NewGuid().ToString("N").Substring(0, 22)); }
    public bool IsNull { get { return string.IsNullOrEmpty(value); } }
    public static implicit operator string(UID u) { return u.value; }
    public static implicit operator UID(string s) { return new UID(s); }
    public bool Equals(UID other) { return value == other.value; }
    public override bool Equals(object obj) { return obj is UID u ? Equals(u) : obj is string s && s == value; }
    public override int GetHashCode() { return value?.GetHashCode() ?? 0; }
    public static bool operator ==(UID a, UID b) { return a.value == b.value; }
    public static bool operator !=(UID a, UID b) { return a.value != b.value; }
    public override string ToString() { return value ?? ""; }
}
