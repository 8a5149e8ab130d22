// Stand-in for the game's Tag: a named tag (stat stacks, items and statuses carry them).
using System;

[Serializable]
public struct Tag : IEquatable<Tag>
{
    public string TagName;
    public Tag(string _name) { TagName = _name; }
    public static readonly Tag None = new Tag(null);
    public bool Equals(Tag other) { return TagName == other.TagName; }
    public override bool Equals(object obj) { return obj is Tag t && Equals(t); }
    public override int GetHashCode() { return TagName?.GetHashCode() ?? 0; }
    public override string ToString() { return TagName ?? ""; }
}
